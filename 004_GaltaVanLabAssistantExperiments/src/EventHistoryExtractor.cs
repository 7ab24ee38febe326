/*
 * Copies DataSet rows, each holding a "time" entry, from a source history vector into a
 * destination vector and keeps them in step. Start copies once from a start time onward, then
 * subscribes. The nested Subscriber clones each new source row into the destination on every
 * append notification. currentIndex marks how far the source has been copied. Stop only
 * unsubscribes and leaves copied rows in place.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments {
	public sealed class EventHistoryExtractor : IHistoryExtractor {
		private Subscriber subscriber = null;
		private VectorValue dstVector;
		private VectorValue srcHistoryVector;
		private bool hasCopied = false;
		private int currentIndex;
		private bool flushDestination;

		public EventHistoryExtractor(VectorValue srcHistory, VectorValue dst,
		                             bool flushDestination) {
			srcHistoryVector = srcHistory;
			dstVector = dst;
			this.flushDestination = flushDestination;
		}

		/// <summary>
		/// Example: times 1,2,3 and fromTime 2.5 give 1, the last row at or before fromTime;
		/// fromTime 0.5 gives 0; fromTime 5 gives Count, so nothing is copied. Every row is
		/// scanned, so any decreasing time throws.
		/// </summary>
		private int getStartIndex(double fromTime) {
			int index = -1;
			double last = 0;
			for (int i = 0; i < srcHistoryVector.Count; i++) {
				DataSet ds = (DataSet) srcHistoryVector[i];
				double t = ds.getFloat("time").doubleValue();
				if (i > 0) {
					if (t < last) {
						throw new DataSetException(
							"Time column is not incremental");
					}
					if (t > fromTime && index < 0) {
						index = i - 1;
					}
				} else {
					if (t > fromTime) {
						index = i;
					}
				}
				last = t;
			}

			if (index >= 0) {
				return index;
			} else {
				return srcHistoryVector.Count;
			}
		}

		public void FlushDestination() {
			using (AcquiredLock l =
				dstVector.lockNonRecursive(3)) {
				dstVector.Clear();
			}
		}

		/// <summary>
		/// Rows are cloned, so the destination never shares Value objects with the source.
		/// </summary>
		private void copyVector(int startIndex) {
			if (startIndex >= 0) {
				for (int i = startIndex; i < srcHistoryVector.Count; i++) {
					Value src = srcHistoryVector[i];
					Value copy = (Value) src.Clone();
					dstVector.Add(copy);
				}
			}
		}

		public void Start(AbsTime startTime) {
			AcquiredLock srcLock = srcHistoryVector.Lock(1);
			AcquiredLock dstLock = dstVector.Lock(3);
			try {
				// The initial copy happens only on the first Start. A later Start just
				// resubscribes, and the next append catches up from currentIndex, including rows
				// added while stopped.
				if (!hasCopied) {
					if (flushDestination) {
						FlushDestination();
					}

					// A non-empty destination moves the start to its last row's time, or to the
					// later of that time and the given start, so existing rows are not copied
					// twice.
					if (dstVector.Count > 0) {
						if (startTime.Valid) {
							// Use max time of destination vector and given
							// start time as new start time
							startTime =
								AbsTime.FromDouble(
									Math.Max((
										         (DataSet)
										         dstVector.lastElement()).getTime(
										         "time").doubleValue(),
									         startTime.ToDouble()));
						} else {
							// Use max time of destination vector as new
							// start time
							startTime =
								AbsTime.FromDouble(
									(
										(DataSet)
										dstVector.lastElement()).getTime("time").
										doubleValue());
						}
					}

					int startIndex;
					if (startTime.Valid) {
						startIndex = getStartIndex(startTime.ToDouble());
					} else {
						// With no valid start time and an empty destination, nothing old is
						// copied; only later appends arrive.
						startIndex = srcHistoryVector.Count;
					}

					// Example: destination ends at time 7 and the source row at startIndex is also
					// at 7; that row is skipped.
					if (dstVector.Count > 0 &&
					    startIndex < srcHistoryVector.Count &&
					    ((DataSet)srcHistoryVector[startIndex]).getTime("time").
						    doubleValue() == startTime.ToDouble()) {
						// The first src element might have the same time as
						// the last dst element. Skip this one in this case.
						startIndex++;
					}

					copyVector(startIndex);

					currentIndex = srcHistoryVector.Count;

					hasCopied = true;
				}

				if (subscriber == null) {
					subscriber = new Subscriber(this);
					srcHistoryVector.subscribe(subscriber);
				}
			} finally {
				dstLock.Unlock();
				srcLock.Unlock();
			}
		}

		public void Stop() {
			if (subscriber != null) {
				srcHistoryVector.unSubscribe(subscriber);
				subscriber = null;
			}
		}

		private class Subscriber : ValueSubscriberAdapter {
			private EventHistoryExtractor owner;

			internal Subscriber(EventHistoryExtractor owner) {
				this.owner = owner;
			}

			#region ValueSubscriberAdapter Member

			public override void
				valueChanged(Value value, ValueChange change,
				             AbsTime time) {
				// Only the source vector counts. Non-append changes just move currentIndex to the
				// end, so those rows are never copied.
				if (value == owner.srcHistoryVector) {
					VectorValue.VectorValueChange vc =
						(VectorValue.VectorValueChange) change;
					if (vc == null) {
						return;
					}

					if (vc.append) {
						using (AcquiredLock acquiredDestinationLock =
							owner.dstVector.Lock(3)) {
							while (owner.srcHistoryVector.Count >
							       owner.currentIndex) {
								Value src =
									owner.srcHistoryVector[owner.currentIndex];
								Value copy = (Value) src.Clone();
								owner.dstVector.Add(copy);
								owner.currentIndex++;
							}
						}
					}
					owner.currentIndex = owner.srcHistoryVector.Count;
				}
			}

			#endregion
		}
	}
}
