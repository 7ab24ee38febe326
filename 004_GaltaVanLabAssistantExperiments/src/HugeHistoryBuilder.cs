/*
 * Streams a time/value table into a HugeHistoryAppender at a given location. Start locks the
 * source, picks its single type-18 column as time and the given column or the only column of type
 * id 1 as data, appends the rows the appender still lacks, and subscribes. The nested Subscriber
 * appends rows for modification type 3 and, on other changes, applies a time shift that Shift has
 * queued. Stop flags the subscriber and disposes the appender under its SyncRoot.
 */
using System;
using GaltaVan.LabAssistant.Util.HugeHistory;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Experiments
{
	public class HugeHistoryBuilder
	{
		private TableValue srcHistory;
		private string srcColumnKey;
		private HugeHistoryLocation destination;
		private SequentialWorker sequentialWorker;

		private HugeHistoryAppender appender;

		private IDoubleVector srcTimeColumn;
		private IDoubleVector srcYColumn;

		public HugeHistoryBuilder(TableValue srcHistory, string srcColumnKey,
		                          HugeHistoryLocation destination, SequentialWorker sequentialWorker)
		{
			this.srcHistory = srcHistory;
			this.srcColumnKey = srcColumnKey;
			this.destination = destination;
			this.sequentialWorker = sequentialWorker;

			PrepareDestination();
		}

		public HugeHistoryBuilder(TableValue srcHistory, HugeHistoryLocation destination, SequentialWorker sequentialWorker)
			: this(srcHistory, null, destination, sequentialWorker)
		{}

		public HugeHistoryLocation Destination
		{
			get { return destination; }
		}

		/// <summary>
		/// Creates the appender only once and adopts its stored shift when that shift is valid.
		/// </summary>
		private void PrepareDestination()
		{
			if (appender == null) {
				appender = new HugeHistoryAppender(destination);
			}
			DoubleEx tmpShift = appender.Shift;
			if (tmpShift.Valid) {
				shift = tmpShift.Value;
			}
		}

		/// <summary>
		/// Exactly one type-18 column is required; none or several throw.
		/// </summary>
		protected static string FindTimeColumn(TableValue srcHistory)
		{
			KeyEnumerator keys = srcHistory.enumerateKeys();
			string foundColKey = null;
			while (keys.hasMoreKeys()) {
				string colKey = keys.nextKey();
				DataType type = srcHistory.getColumnType(colKey);
				if (type.Type == 18) {
					if (foundColKey == null) {
						foundColKey = colKey;
					} else {
						throw new DataSetException("Too many time columns");
					}
				}
			}
			if (foundColKey == null) {
				throw new DataSetException("No time column exists");
			}
			return foundColKey;
		}

		/// <summary>
		/// A second Start is a no-op until Stop resets isStarted.
		/// </summary>
		public void Start()
		{
			if (isStarted) {
				return;
			}
			isStarted = true;
			using (AcquiredLock srcHistoryLock = srcHistory.Lock(1)) {
				PrepareDestination();

				string timeColKey = FindTimeColumn(srcHistory);
				srcTimeColumn = srcHistory.getTimeColumn(timeColKey);
				string colKey = this.srcColumnKey;
				if (colKey == null) {
					// With no column given, exactly one column of type id 1 must exist.
					foreach (string candidateColKey in srcHistory.GetKeys(false)) {
						int type = srcHistory.getColumnTypeId(candidateColKey);
						if (type == 1) {
							if (colKey != null) {
								// More than one data column
								throw new InvalidOperationException("The source table has more"
								+" than one data column");
							}
							colKey = candidateColKey;
						}
					}
				}
				if (colKey == null) {
					throw new InvalidOperationException("The source table"
					                                    +" has no data column");
				}
				this.srcYColumn = srcHistory.getDoubleColumn(colKey);

				// Append already existing points of srcTimeColumn and srcYColumn

				AbsTime absLastTime = appender.TimeAfterLastPoint;
				// Walks back from the end while the previous row's connection flag is set,
				// stopping at the first row at or before lastTime. Example: times 1..5 all
				// connected, lastTime 3.5 gives startIndex 2, so rows at 3, 4 and 5 are appended;
				// if the last row's flag is false, nothing is appended.
				if (absLastTime.Valid) {
					IBoolVector connectionColumn = srcHistory.getConnectionColumn();
					double lastTime = absLastTime.ToDouble();
					int startIndex = srcTimeColumn.Count;
					while (startIndex > 0 && connectionColumn[startIndex - 1]) {
						// We can assume that there must be at least
						// one disconnect! Thus, startIndex will run to 0 at most
						startIndex--;
						if (srcTimeColumn[startIndex] <= lastTime) {
							break;
						}
					}
					for (int index = startIndex; index <
					                             srcTimeColumn.Count; index++) {
						double tmpTime = srcTimeColumn[index];
						double tmpY = srcYColumn[index];
						appender.Append(AbsTime.FromDouble(tmpTime), tmpY);
					}
				}


				if (subscriber == null) {
					subscriber = new Subscriber(this);
					srcHistory.subscribe(subscriber);
				}
			}
		}

		private bool isStarted = false;

		private Subscriber subscriber = null;

		/// <summary>
		/// The subscriber is only flagged; it unsubscribes itself on its next notification. The
		/// appender is disposed under its SyncRoot, so an append running in the subscriber, which
		/// checks IsOpen under the same lock, finishes first.
		/// </summary>
		public void Stop()
		{
			if (isStarted) {
				isStarted = false;
				if (subscriber != null) {
					subscriber.Stop();
					subscriber = null;
				}
			}
			if (appender != null) {
				using (TrackedMonitorLock l = appender.SyncRoot.Lock()) {
					appender.Dispose();
					appender = null;
				}
			}
		}

		private double shift = 0.0;
		/// <summary>
		/// A shift queued by Shift waits here until a qualifying table change applies it.
		/// </summary>
		private bool hasPendingShift = false;
		private double pendingShift = 0.0;

		/// <summary>
		/// Only queues the value; the appender's shift changes later in the Subscriber, when the
		/// table is empty or its last connection flag is false.
		/// </summary>
		public void Shift(double delta)
		{
			using (TrackedMonitorLock l = appender.SyncRoot.Lock()) {
				pendingShift = delta;
				hasPendingShift = true;
			}
		}

		private class Subscriber : ValueSubscriberAdapter
		{
			private HugeHistoryBuilder owner;

			internal Subscriber(HugeHistoryBuilder owner)
			{
				this.owner = owner;
			}

			internal void Stop()
			{
				shouldStop = true;
			}

			private bool shouldStop = false;
			/// <summary>
			/// Notifications after Stop, or after the appender was cleared, do nothing.
			/// </summary>
			public override void valueChanged(Value value, ValueChange change, AbsTime absTimeOfChange)
			{
				if (shouldStop) {
					owner.srcHistory.unSubscribe(this);
					return;
				}
				HugeHistoryAppender appender = owner.appender;
				if (appender == null) {
					return;
				}
				if (value != owner.srcHistory) {
					return;
				}
				TableValue.TableValueChange srcHistoryChange = (TableValue.TableValueChange) change;
				if (srcHistoryChange.getModificationType() == 3) {
					int numberOfValuesInColumn = owner.srcTimeColumn.Count;
					// Appends every row from the first changed index to the current end, one lock
					// per row, skipping rows once the appender has closed.
					for (int index = srcHistoryChange.getIndexFirstChangedValue(); index < numberOfValuesInColumn;
					     index++) {
						double tmpY = owner.srcYColumn[index];
						double tmpTime = owner.srcTimeColumn[index];
						using (TrackedMonitorLock l = appender.SyncRoot.Lock()) {
							if (appender.IsOpen) {
								appender.Append(AbsTime.FromDouble(tmpTime), tmpY);
							}
						}
					}
				} else {
					IBoolVector connection = owner.srcHistory.getConnectionColumn();
					bool shouldShift = false;
					if (connection.Count == 0) {
						shouldShift = true;
					} else {
						if (!connection[connection.Count - 1]) {
							shouldShift = true;
						}
					}
					if (shouldShift) {
						using (TrackedMonitorLock l = appender.SyncRoot.Lock()) {
							if (owner.hasPendingShift) {
								appender.Shift = owner.pendingShift;
								owner.shift = owner.pendingShift;
								owner.hasPendingShift = false;
							}
						}
					}
				}
			}
		}
	}
}
