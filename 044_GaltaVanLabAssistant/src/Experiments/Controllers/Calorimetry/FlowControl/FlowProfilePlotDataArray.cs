/*
 * Builds the points of a humidity (RH) plot for a flow-control profile, read from either a
 * FlowProfile or a FlowProfileMatrix. Any change to the source, the iterator state or the RH table
 * sets shouldRebuild and calls DataChanged. The rebuild itself waits until doLock, which runs
 * UpdateData to refill the parallel arrays xData, yData and connectData. The plot then reads those
 * arrays through getNumData and getDataAt. Source subscriptions are attached only while the array
 * is Active, all through one inner Listener. When an iterator state is set, drawing starts at the
 * running entry, with x measured from the iterator's start time.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	public class FlowProfilePlotDataArray : PlotDataArray
	{
		/// <summary>
		/// Exactly one of matrix or profile is set, depending on the constructor; NumEntries and
		/// GetEntryAt pick the source by testing matrix for null.
		/// </summary>
		private FlowProfileMatrix matrix;
		private FlowProfile profile;
		/// <summary>
		/// Null when no run is in progress; then the whole profile is drawn from x = 0.
		/// </summary>
		private FlowProfileIterator.State iteratorState;
		/// <summary>
		/// When true, hold durations are shortened by how late each phase started compared with the
		/// durations already accumulated.
		/// </summary>
		private bool usingReferenceExperiment;

		public FlowProfilePlotDataArray(FlowProfile profile)
		{
			this.profile = profile;
			listener = new Listener(this);
		}

		public FlowProfilePlotDataArray(FlowProfileMatrix matrix)
		{
			this.matrix = matrix;
			// Both constructors create the listener, so any use of RHTable or a temperature table
			// while active passes a valid listener.
			listener = new Listener(this);
		}

		/// <summary>
		/// Setting a new state forces a rebuild, so the plot follows the run's progress.
		/// </summary>
		public FlowProfileIterator.State IteratorState {
			get { return iteratorState; }
			set {
				iteratorState = value;
				shouldRebuild = true;
				DataChanged();
			}
		}

		/// <summary>
		/// The subscription is moved to the new table only while Active; an inactive array
		/// subscribes later in OnActiveChanged.
		/// </summary>
		public TableValue RHTable {
			get { return temperatureTable; }
			set {
				if(temperatureTable != null && Active) {
					temperatureTable.unSubscribe(listener);
				}
				temperatureTable = value;
				if(temperatureTable != null && Active) {
					temperatureTable.subscribe(new MainThreadListener(listener));
				}

				shouldRebuild = true;
				DataChanged();
			}
		}

		public bool UsingReferenceExperiment {
			get { return usingReferenceExperiment; }
			set { usingReferenceExperiment = value; }
		}

		/// <summary>
		/// Starts true so the first doLock builds the data.
		/// </summary>
		private bool shouldRebuild = true;
		private Listener listener;
		/// <summary>
		/// Count of valid points; the arrays may be longer than this.
		/// </summary>
		private int nData;
		/// <summary>
		/// Initial capacity only; UpdateData grows the arrays and never shrinks them.
		/// </summary>
		private double[] xData = new double[10];
		private double[] yData = new double[10];
		private bool[] connectData = new bool[10];
		private TableValue temperatureTable;

		internal int NumEntries {
			get {
				if(matrix != null) {
					return matrix.InternalNumEntries;
				} else {
					return profile.Entries.Count;
				}
			}
		}

		internal FlowProfileEntry GetEntryAt(int index)
		{
			if(matrix != null) {
				return matrix.InternalGetEntry(index);
			} else {
				return profile.Entries[index];
			}
		}

		/// <summary>
		/// Makes two passes. The first averages RH, hold and scan durations over every entry, so
		/// blank entries have defaults. The second emits points from startIndex onward, advancing x
		/// by each entry's scan and hold time.
		/// </summary>
		private void UpdateData()
		{
			double x = 0;
			double y = 0;
			bool wasValid = false;

			FlowProfileEntry lastEntry = null;

			// Calculate an average RH and scan duration which we
			// can use for blank entries
			double totalScanDur = 0;
			int numScanDur = 0;
			double totalPreIsoDur = 0;
			int numPreIsoDur = 0;
			double totalRH = 0;
			int numRH = 0;
			int i;

			for(i = 0; i < NumEntries; i++) {
				FlowProfileEntry entry = GetEntryAt(i);

				if(entry.HasRH) {
					totalRH += entry.RH;
					numRH++;
				}

				// Isothermal and wait durations share one average and are counted separately. For
				// example, one entry with 600 and 200 adds 800 over 2 counts, giving 400.
				if(entry.HasIsoThermalDuration) {
					totalPreIsoDur += entry.IsoThermalDuration;
					numPreIsoDur++;
				}
				if(entry.HasWaitDuration) {
					totalPreIsoDur += entry.WaitDuration;
					numPreIsoDur++;
				}

				if(entry.HasExecutedScanDuration) {
					totalScanDur += entry.ExecutedScanDuration;
					numScanDur++;
				} else if(entry.CanCalculateScanDuration(lastEntry)) {
					totalScanDur += entry.GetScanDuration(lastEntry);
					numScanDur++;
				} else if(entry.UseFastestScanRate &&
					entry.CanApproximateScanDuration(lastEntry, null)) {
					double duration = entry.ApproximateScanDuration(lastEntry, null);
					totalScanDur += duration;
					numScanDur++;
				}
				lastEntry = entry;

			}

			// Falls back to 0 when no entry has an RH.
			double defaultRH = numRH > 0 ? totalRH / numRH : 0;

			// An arbitrary default RH duration (1h).
			double defaultRHDuration = 3600;

			// Calculate the default scan duration to use if we don't have a scan rate
			// for the scan.
			double defaultScanDuration = 3600;
			// Each default fills in for the other when it is missing. With no scan durations and
			// hold durations of 1200 and 2400, both defaults become 1800.
			if(numScanDur > 0) {
				defaultScanDuration = totalScanDur / numScanDur;

				if(numPreIsoDur == 0) {
					// Use the scan duration also as the RH duration
					defaultRHDuration = defaultScanDuration;
				}
			}

			if(numPreIsoDur > 0) {
				defaultRHDuration = totalPreIsoDur / numPreIsoDur;

				if(numScanDur == 0) {
					// Use the prehist duration also as the scan duration
					defaultScanDuration = defaultRHDuration;
				}
			}

			lastEntry = null;

			// One entry can write up to six points: three for a live scan, then up to three for
			// its hold.
			int nEntries = NumEntries * 6;
			if(xData.Length < nEntries) {
				xData = new double[nEntries];
				yData = new double[nEntries];
				connectData = new bool[nEntries];
			}

			nData = 0;

			int startIndex = 0;
			if(iteratorState != null) {
				// We're executing
				if(iteratorState.IsEnded) {
					nData = 0;
					shouldRebuild = false;
					return;
				} else if(iteratorState.IsStarted) {
					// Drawing resumes at the running entry; the previous entry becomes lastEntry
					// so the scan duration is computed from its RH.
					startIndex = iteratorState.CurrentIndex;
					if(startIndex > 0) {
						lastEntry = GetEntryAt(startIndex - 1);
					}
				}
			}

			// If this experiment is using a reference experiment, we must
			// keep track of the "real" time which is equal to the
			// acquisition time minus the actual time.
			// The adjusted time is the amount of time needed before performing this segment.
			double adjust = 0;
			// Sums the durations of the entries already executed, to be compared later with actual
			// phase start times.
			if(usingReferenceExperiment) {
				for(int t = 0; t < startIndex; t++) {
					FlowProfileEntry entry = GetEntryAt(t);
					if(entry.HasExecutedScanDuration) {
						adjust += entry.ExecutedScanDuration;
					}
					adjust += entry.IsoThermalDuration;
					if(entry.HasWaitDuration) {
						adjust += entry.WaitDuration;
					}
				}
			}

			for(i = startIndex; i < NumEntries; i++) {
				FlowProfileEntry entry = GetEntryAt(i);

				// Empty entries add no points and do not become lastEntry.
				if(!entry.IsEmpty) {
					bool hasRH = entry.HasRH;
					double rh = 0;

					if(hasRH) {
						rh = entry.RH;
					} else if(entry.UseInitialRH) {
						rh = defaultRH;
						hasRH = true;
					}
					// A wait duration counts toward the hold only when an isothermal duration is
					// also set.
					bool hasRHDuration = entry.HasIsoThermalDuration;
					double rhDuration = 0;
					if(hasRHDuration) {
						rhDuration = entry.IsoThermalDuration;
						if(entry.HasWaitDuration) {
							rhDuration += entry.WaitDuration;
						}
					}
					// scanDuration is the planned ramp length. nominalScanDuration is the executed
					// length when one exists, otherwise the planned one.
					bool scanDurationOk = entry.CanCalculateScanDuration(lastEntry);
					double scanDuration = 0;
					double nominalScanDuration = 0;
					if(entry.CanCalculateScanDuration(lastEntry)) {
						scanDuration = entry.GetScanDuration(lastEntry);
						scanDurationOk = true;
					} else if(entry.UseShortestScanDuration &&
						entry.CanApproximateScanDuration(lastEntry, null) &&
						!entry.HasExecutedScanDuration) {
						scanDuration = entry.ApproximateScanDuration(lastEntry, null);
						scanDurationOk = true;
					}

					// Example: planned 1800 and executed 2100 gives a ramp reaching RH at 1800,
					// followed by a flat line to 2100.
					if(entry.HasExecutedScanDuration) {
						nominalScanDuration = entry.ExecutedScanDuration;
						if(!scanDurationOk) {
							scanDurationOk = true;
							// Use the executed time instead
							scanDuration = nominalScanDuration;
						}
					} else {
						nominalScanDuration = scanDuration;
					}

					bool handled = false;
					// The running entry is drawn from the current clock instead of from planned
					// durations.
					if(iteratorState != null &&
						iteratorState.IsStarted &&
						i == iteratorState.CurrentIndex) {
						double now = AbsTime.GetDoubleAbsoluteTime();
						// Linear interpolation from the previous RH. With prevRH 20, rh 80,
						// scanDuration 3600 and rampTime 1800, y = 60/3600·1800 + 20 = 50. The
						// line then continues to rh at the planned end of the ramp.
						if(iteratorState.CurrentPhase == FlowProfilePhase.Scanning) {
							double prevRH = lastEntry.RH;
							double rampTime = now - iteratorState.CurrentPhaseStartTime;
							x = now - iteratorState.StartTime;
							y = (rh - prevRH) / scanDuration * rampTime + prevRH;
							if(rampTime <= scanDuration) {
								xData[nData] = x;
								yData[nData] = y;
								connectData[nData++] = false;
								x = scanDuration +
									iteratorState.CurrentPhaseStartTime - iteratorState.StartTime;
								y = rh;
								xData[nData] = x;
								yData[nData] = y;
								connectData[nData++] = true;
								if(nominalScanDuration > scanDuration) {
									x = nominalScanDuration +
										iteratorState.CurrentPhaseStartTime - iteratorState.StartTime;
									xData[nData] = x;
									yData[nData] = y;
									connectData[nData++] = true;
								}
								wasValid = true;
							} else {
								y = rh;
								xData[nData] = x;
								yData[nData] = y;
								connectData[nData++] = false;
								if(rampTime <= nominalScanDuration) {
									x = nominalScanDuration +
										iteratorState.CurrentPhaseStartTime - iteratorState.StartTime;
									xData[nData] = x;
									yData[nData] = y;
									connectData[nData++] = true;
								}
								wasValid = true;
							}
							handled = true;
						} else {
							// Hold phase: a flat line from now to the end of the hold, or a single
							// point if the hold has already elapsed.
							double rhTime = now - iteratorState.CurrentPhaseStartTime;
							x = now - iteratorState.StartTime;
							y = rh;
							if(hasRHDuration && usingReferenceExperiment) {
								// Adjust the duration
								double totalDuration = adjust + nominalScanDuration;
								// Example: adjust 5000 and nominal 1000 give 6000. A phase that
								// started 6500 after the run start loses 500 of its hold.
								rhDuration -= iteratorState.CurrentPhaseStartTime - iteratorState.StartTime - totalDuration;
								if(rhDuration < 0) {
									rhDuration = 0;
								}
							}

							if(hasRHDuration && rhTime < rhDuration) {
								xData[nData] = x;
								yData[nData] = y;
								connectData[nData++] = false;
								x = rhDuration +
									iteratorState.CurrentPhaseStartTime - iteratorState.StartTime;
								xData[nData] = x;
								yData[nData] = y;
								connectData[nData++] = true;
								wasValid = true;
							} else {
								xData[nData] = x;
								yData[nData] = y;
								connectData[nData++] = false;
								wasValid = true;
							}
							lastEntry = entry;

							if(usingReferenceExperiment) {
								if(entry.HasExecutedScanDuration) {
									adjust += entry.ExecutedScanDuration;
								}
								if(entry.HasWaitDuration) {
									adjust += entry.WaitDuration;
								}
								if(entry.HasIsoThermalDuration) {
									adjust += entry.IsoThermalDuration;
								}
							}


							// The point emission and duration bookkeeping for this entry are
							// finished here, so the generic path below is skipped.
							continue;
						}
					}

					if(hasRH) {
						y = rh;
						if(!handled) {
							// Ramp to new RH
							if(entry.HasScanData) {
								if(scanDurationOk) {
									x += scanDuration;
									xData[nData] = x;
									yData[nData] = y;
									connectData[nData++] = wasValid;
									wasValid = true;
									if(nominalScanDuration > scanDuration) {
										x += nominalScanDuration - scanDuration;
										xData[nData] = x;
										yData[nData] = y;
										connectData[nData++] = true;
									}
								} else {
									// Assume the scan has the width of the average scan duration
									x += defaultScanDuration;
									wasValid = false;
								}
							} else {
								// Without scan data, the hold starts at the current x as a new,
								// unconnected line.
								xData[nData] = x;
								yData[nData] = y;
								connectData[nData++] = false;
								wasValid = true;
							}
						}
						if(hasRHDuration) {
							if(usingReferenceExperiment) {
								// Adjust the duration
								double totalDuration = adjust + nominalScanDuration;
								// Same lateness correction as for a live entry, here using the
								// planned x reached so far.
								rhDuration -= x - totalDuration;
								if(rhDuration < 0) {
									rhDuration = 0;
								}
							}
							x += rhDuration;
							xData[nData] = x;
							yData[nData] = y;
							connectData[nData++] = wasValid;
							wasValid = true;
						} else {
							// With no hold duration, the default is split 35% / 30% / 35% and the
							// middle part is left undrawn. For 3600 this gives 1260, a gap of
							// 1080, then 1260.
							double rampHalf = defaultRHDuration * 0.3;
							x += (defaultRHDuration - rampHalf) / 2;
							xData[nData] = x;
							yData[nData] = y;
							connectData[nData++] = wasValid;
							x += rampHalf;
							xData[nData] = x;
							yData[nData] = y;
							connectData[nData++] = false;
							x += (defaultRHDuration - rampHalf) / 2;
							xData[nData] = x;
							yData[nData] = y;
							connectData[nData++] = true;
							wasValid = true;
						}
					} else {
						// Without an RH there is nothing to draw; only x advances, and the line
						// breaks.
						if(scanDurationOk) {
							x += nominalScanDuration;
						} else {
							x += defaultScanDuration;
						}
						if(hasRHDuration) {
							x += rhDuration;
						} else {
							x += defaultRHDuration;
						}
						wasValid = false;
					}

					lastEntry = entry;

					if(usingReferenceExperiment) {
						if(entry.HasExecutedScanDuration) {
							adjust += entry.ExecutedScanDuration;
						}
						if(entry.HasWaitDuration) {
							adjust += entry.WaitDuration;
						}
						if(entry.HasIsoThermalDuration) {
							adjust += entry.IsoThermalDuration;
						}
					}
				}
			}

			shouldRebuild = false;
		}

		/// <summary>
		/// Rebuilds lazily, only after something has set shouldRebuild.
		/// </summary>
		protected override void doLock()
		{
			if(shouldRebuild) {
				UpdateData();
			}
		}

		public override int getNumData()
		{
			return nData;
		}

		/// <summary>
		/// The return value tells the plot whether to connect this point to the previous one; pos
		/// must be below nData.
		/// </summary>
		public override bool getDataAt(int pos, PlotData plotData)
		{
			plotData.entries[0].val = xData[pos];
			plotData.entries[1].val = yData[pos];

			return connectData[pos];
		}

		public override PlotDataType[] getDataTypes()
		{
			PlotDataType[] res = new PlotDataType[2];
			res[1] = PlotDataType.Y;
			return res;
		}

		/// <summary>
		/// Subscribes to the source and RH table on activation, and forces a rebuild to catch
		/// changes missed while inactive; unsubscribes on deactivation.
		/// </summary>
		protected override void OnActiveChanged(EventArgs e)
		{
			if(Active) {
				if(matrix != null) {
					matrix.AddMatrixListener(listener);
				} else {
					profile.ElementAdded += new ElementEventHandler(profile_ElementAdded);
					profile.ElementRemoved += new ElementEventHandler(profile_ElementRemoved);
					profile.ElementSet += new ElementSetEventHandler(profile_ElementSet);
				}

				if(temperatureTable != null) {
					temperatureTable.subscribe(new MainThreadListener(listener));
				}
				shouldRebuild = true;
			} else {
				if(matrix != null) {
					matrix.RemoveMatrixListener(listener);
				} else {
					profile.ElementAdded -= new ElementEventHandler(profile_ElementAdded);
					profile.ElementRemoved -= new ElementEventHandler(profile_ElementRemoved);
					profile.ElementSet -= new ElementSetEventHandler(profile_ElementSet);
				}

				if(temperatureTable != null) {
					temperatureTable.unSubscribe(listener);
				}
			}
		}

		/// <summary>
		/// Every profile edit triggers a full rebuild.
		/// </summary>
		private void profile_ElementAdded(object source, ElementEventArgs e)
		{
			shouldRebuild = true;
			DataChanged();
		}

		private void profile_ElementRemoved(object source, ElementEventArgs e)
		{
			shouldRebuild = true;
			DataChanged();
		}

		private void profile_ElementSet(object source, ElementSetEventArgs e)
		{
			shouldRebuild = true;
			DataChanged();
		}

		/// <summary>
		/// Serves as the matrix listener and as the value subscriber of the RH table. Size, data
		/// and value changes trigger a rebuild; header, initial and write-locked notifications are
		/// ignored.
		/// </summary>
		private class Listener : IMatrixListener, ValueSubscriber, IEventListener
		{
			private FlowProfilePlotDataArray owner;

			internal Listener(FlowProfilePlotDataArray owner)
			{
				this.owner = owner;
			}

			public void sizeChanged()
			{
				owner.shouldRebuild = true;
				owner.DataChanged();
			}

			public void dataChanged(int startRow, int startColumn, int nRows, int nColumns)
			{
				owner.shouldRebuild = true;
				owner.DataChanged();
			}

			public void rowHeaderChanged(int startRow, int nRows)
			{
			}

			public void columnHeaderChanged(int startColumn, int nColumns)
			{
			}

			public void initialValue(Value value)
			{
			}

			public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time)
			{
			}

			public void valueChanged(Value value, ValueChange change, AbsTime time)
			{
				owner.shouldRebuild = true;
				owner.DataChanged();
			}
		}
	}
}
