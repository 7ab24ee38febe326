/*
 * Turns a temperature profile, read from either a TemperatureProfileMatrix or a
 * TemperatureProfile, into time/temperature points, each with a flag saying whether it joins the
 * previous point, for a plot. Changes to the source, the optional temperature table or the
 * iterator state only set shouldRebuild and raise DataChanged. The points are rebuilt lazily by
 * UpdateData when doLock runs. While active, the instance listens for change notifications through
 * the nested Listener or the profile events, and it detaches from them when it becomes inactive.
 * getNumData and getDataAt read the arrays filled by the last rebuild.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.DataSets;
using GaltaVan.UI.Plots;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal
{
	/// <summary>
	/// A GaltaVan.UI.Plots.PlotDataArray implementation that gives a plot 
	/// represenation of temperature as function of time
	/// for a predefined temperature profile.
	/// </summary>
	public class TemperatureProfilePlotDataArray : PlotDataArray
	{

		/// <summary>
		/// Each constructor sets only one of matrix and profile. NumEntries, GetEntryAt and
		/// OnActiveChanged check matrix first and fall back to profile.
		/// </summary>
		private TemperatureProfileMatrix matrix;
		private TemperatureProfile profile;
		/// <summary>
		/// Starts true so that the first doLock builds the points; every change notification sets
		/// it again.
		/// </summary>
		private bool shouldRebuild = true;

		private TemperatureProfileIterator.State iteratorState;
		private bool usingReferenceExperiment = false;
		/// <summary>
		/// Point buffers shared by UpdateData and getDataAt. Only the first nData entries are
		/// valid; the buffers grow in UpdateData but never shrink.
		/// </summary>
		private double[] xData = new double[10];
		private double[] yData = new double[10];
		private bool[] connectData = new bool[10];
		private int nData;

		private GaltaVan.DataSets.TableValue temperatureTable;

		private Listener listener;


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="profile"></param>
		/// <remarks>
		/// Temporary, as the TemperatureProfileMatrix lacks some support.
		/// </remarks>
		public TemperatureProfilePlotDataArray(TemperatureProfile profile) {
			this.profile = profile;
			this.listener = new Listener(this);
		}

		public TemperatureProfilePlotDataArray(TemperatureProfileMatrix matrix) {
			this.matrix = matrix;
			this.listener = new Listener(this);
		}

		/// <summary>
		/// Gets or sets the state of the calorimeter. Used to play back
		/// the data.
		/// </summary>
		public TemperatureProfileIterator.State IteratorState {
			get { return iteratorState; }
			set {
				// A new playback state changes which steps are plotted and where the current one
				// starts, so the points are marked stale.
				iteratorState = value;
				shouldRebuild = true;
				this.DataChanged();
			}
		}

		/// <summary>
		/// Gets or sets the optional temperature table, that if set will provide the
		/// calorimeter temperature shown in the plot.
		/// </summary>
		public GaltaVan.DataSets.TableValue TemperatureTable {
			get { return this.temperatureTable; }
			set {
				// Subscriptions follow the Active state. While inactive only the field changes,
				// and OnActiveChanged subscribes later.
				if (this.temperatureTable != null && this.Active)
					this.temperatureTable.unSubscribe(this.listener);

				this.temperatureTable = value;

				if (this.temperatureTable != null && this.Active)
					this.temperatureTable.subscribe(new MainThreadListener(this.listener));

				this.shouldRebuild = true;
				this.DataChanged();
			}
		}

		/// <summary>
		/// Gets or sets whether this temperature profile is used as a reference
		/// experiment for another experiment.
		/// </summary>
		public bool UsingReferenceExperiment {
			get { return usingReferenceExperiment; }
			set { usingReferenceExperiment = value; }
		}

		internal int NumEntries {
			get {
				if (matrix != null)
					return matrix.InternalNumEntries;
				else
					return this.profile.Entries.Count;
			}
		}

		internal TemperatureProfileEntry GetEntryAt(int index) {
			if (matrix != null)
				return matrix.InternalGetEntry(index);			
			else
				return this.profile.Entries[index];		
		}

		/// <summary>
		/// Builds up the data in the datasets used by the performance plot.
		/// </summary>
		private void UpdateData() {
			double plotTime = 0.0;
			double plotTemperature = 0.0;

			bool connectNext = false;

			TemperatureProfileEntry prevEntry = null;
			
			double totalIsoScanDuration = 0.0;
			int numIsoScanDuration = 0;

			double totalIsoTimeDuration = 0.0;
			int numIsoTimeDuration = 0;

			// The first pass over all entries gathers averages that stand in for steps lacking a
			// temperature, a scan time or an isothermal time.
			double totalTemp = 0.0;
			int numTemp = 0;

			for (int i = 0; i < NumEntries; i++) {
				TemperatureProfileEntry entry = GetEntryAt(i);

				if (entry.HasTemperature) {
					totalTemp += entry.Temperature;
					numTemp++;
				}

				if (entry.HasIsoThermalDuration) {
					totalIsoTimeDuration += entry.IsoThermalDuration;
					numIsoTimeDuration += 1;
				}

                // A wait duration counts as a separate isothermal sample, so an entry with both
                // durations adds two samples to the average.
                if (entry.HasWaitDuration) {
                    totalIsoTimeDuration += entry.WaitDuration;
                    numIsoTimeDuration += 1;
                }

				// Scan time is taken from the executed duration, else calculated from the previous
				// entry, else approximated for fastest-rate entries. Entries with none of these
				// add nothing.
				if (entry.HasExecutedScanDuration) {
					totalIsoScanDuration += entry.ExecutedScanDuration;
					numIsoScanDuration += 1;
				} else if (entry.CanCalculateScanDuration(prevEntry)) {
						totalIsoScanDuration += entry.GetScanDuration(prevEntry);
						numIsoScanDuration += 1;
				} else if (entry.UseFastestScanRate &&
					entry.CanApproximateScanDuration(prevEntry, null)) {

						double approxTime =
							entry.ApproximateScanDuration(prevEntry, null);

						totalIsoScanDuration += approxTime;
						numIsoScanDuration += 1;
				}

				prevEntry = entry;
			}

			// Example: temperatures 20 and 40 give 30; a profile with no temperatures falls back
			// to 25.0.
			double initialTemperature =
				(numTemp > 0) ? totalTemp/numTemp : 25.0;

			const double DefaultScanDuration = 60.0*60.0;
			const double DefaultIsoThermalDuration = 60.0*60.0;
				

			double isoScanDuration = DefaultScanDuration;
			double isoTimeDuration = DefaultIsoThermalDuration;

			// When only one kind of duration is known, its average stands in for the other; with
			// neither, both stay at 3600 s. Example: isothermal times 600 and 1200 with no scan
			// times give 900 for both.
			if (numIsoScanDuration > 0) {
				isoScanDuration = totalIsoScanDuration/numIsoScanDuration;

				if (numIsoTimeDuration == 0) {
					isoTimeDuration = isoScanDuration;
				}
			}

			if (numIsoTimeDuration > 0) {
				isoTimeDuration = totalIsoTimeDuration/numIsoTimeDuration;
				if (numIsoScanDuration == 0) {
					isoScanDuration = isoTimeDuration;
				}
			}

			prevEntry = null;

			// Six points per entry is the most the second pass adds. A current scanning step can
			// add three, then three more for an unknown isothermal time.
			int estimNumData = NumEntries*6;

			if (xData.Length < estimNumData) {
				xData = new double[estimNumData];
				yData = new double[estimNumData];
				connectData = new bool[estimNumData];
			}

			int nr = 0;

			int startIndex = 0;
			// An ended playback plots nothing. A started one plots only from the current step on,
			// with prevEntry set to the step before it so that scan durations can still be
			// derived.
			if (iteratorState != null) {

				if (iteratorState.IsEnded) {
					// Nothing to plot
					nData = 0;
					shouldRebuild = false;
					return;
				}

				if (iteratorState.IsStarted) {
					startIndex = iteratorState.CurrentIndex;
					if (startIndex > 0) {
						prevEntry = GetEntryAt(startIndex-1);
					}
				}
			}

			double referenceOffset = 0.0;
			// referenceOffset tracks the scheduled start of the next step in the reference run. It
			// is seeded with the durations of the skipped steps and grows with each plotted step.
			if (usingReferenceExperiment) {
				// sum up time for all previous steps.
				for (int i = 0; i < startIndex; i++) {
                    TemperatureProfileEntry entry = GetEntryAt(i);
					if (entry.HasExecutedScanDuration) {
						referenceOffset += entry.ExecutedScanDuration;
					}

					referenceOffset += entry.IsoThermalDuration;
                    if (entry.HasWaitDuration) {
                        referenceOffset += entry.WaitDuration;
                    }
				}
			}

			for (int i = startIndex; i < NumEntries; i++) {
				TemperatureProfileEntry entry = GetEntryAt(i);

				if (entry.IsEmpty)
					continue;

				bool hasTemp = entry.HasTemperature;
				double temp = 0.0;
				if (hasTemp) {
					temp = entry.Temperature;
				} else if (entry.UseInitialTemperature) {
					temp = initialTemperature;
					hasTemp = true;
				}

				bool hasIsoTime = entry.HasIsoThermalDuration;
                double isoTime = 0.0;
                double scanDuration = 0.0;
				// The isothermal time includes the wait duration, but only when an isothermal
				// duration is given.
				if (hasIsoTime) {
					isoTime = entry.IsoThermalDuration;
                    if (entry.HasWaitDuration) {
                        isoTime += entry.WaitDuration;
                    }
				} 
                bool hasEstimatedScanDuration = entry.CanCalculateScanDuration(prevEntry);

				bool hasScanTime = hasEstimatedScanDuration;

                // Scan time is calculated from the previous entry, else approximated for
                // shortest-duration steps without an executed duration, else set from the executed
                // duration below. executedDuration falls back to scanDuration, so later code can
                // use it in every case.
                if (entry.CanCalculateScanDuration(prevEntry)) {
                    scanDuration = entry.GetScanDuration(prevEntry);
                    hasScanTime = true;

                } else if (entry.UseShortestScanDuration &&
                    entry.CanApproximateScanDuration(prevEntry, null) &&
                    (!entry.HasExecutedScanDuration)) {

                        scanDuration =
                            entry.ApproximateScanDuration(prevEntry, null);
                        hasScanTime = true;
                }

                double executedDuration = 0.0;
				
                if (entry.HasExecutedScanDuration) {
                    executedDuration = entry.ExecutedScanDuration;
                    if (!hasScanTime) {
                        hasScanTime = true;
                        scanDuration = executedDuration;
                    }
                } else {
                    executedDuration = scanDuration;
                }
                

				bool ignoreRest = false;
				// The current step is plotted against the wall clock, with times measured from the
				// run's StartTime.
				if (iteratorState != null &&
					iteratorState.IsStarted &&
					i == iteratorState.CurrentIndex) {

					double absTime = AbsTime.GetDoubleAbsoluteTime();

					if (iteratorState.CurrentPhase == TemperatureProfilePhase.Scanning) {
						double startTemp = prevEntry.Temperature;

						double timeElapsed =
							absTime - iteratorState.CurrentPhaseStartTime;

						plotTime = absTime - iteratorState.StartTime;
						// During a scan the temperature is interpolated linearly from the previous
						// step's temperature. Example: going from 20 to 30 over a 600 s scan, 150
						// s elapsed gives 22.5.
						plotTemperature =
							( (temp - startTemp)*timeElapsed/scanDuration +
							startTemp );

						// While the scan is within its planned time, the step plots now and the
						// end of the scan, plus a flat segment to the executed end if that is
						// later. The first point is unconnected so the line starts at the present.
						if (timeElapsed <= scanDuration) { 
							xData[nr] = plotTime;
							yData[nr] = plotTemperature;
							connectData[nr++] = false;

							plotTime =
								scanDuration + iteratorState.CurrentPhaseStartTime - 
								iteratorState.StartTime;
							plotTemperature = temp;

							xData[nr] = plotTime;
							yData[nr] = plotTemperature;
							connectData[nr++] = true;

							if (executedDuration > scanDuration) {
								plotTime =
                                    executedDuration + iteratorState.CurrentPhaseStartTime -
								    iteratorState.StartTime;
								xData[nr] = plotTime;
								yData[nr] = plotTemperature;
								connectData[nr++] = true;
							}
							connectNext = true;
						} else {
							// The scan has run past its planned time, so the target temperature is
							// shown now and extended to the executed end if that is still ahead.
							plotTemperature = temp;
							xData[nr] = plotTime;
							yData[nr] = plotTemperature;
							connectData[nr++] = false;

							if (timeElapsed <= executedDuration) {
                                plotTime = executedDuration + iteratorState.CurrentPhaseStartTime -
								    iteratorState.StartTime;

								xData[nr] = plotTime;
								yData[nr] = plotTemperature;
								connectData[nr++] = true;
							}
							connectNext = true;
						}

						// The scan points are done, but the general code below still adds the
						// step's isothermal part, starting from the last plotted time.
						ignoreRest = true;
					} else {
						double timeElapsed =
							absTime - iteratorState.CurrentPhaseStartTime;

						plotTime = absTime - iteratorState.StartTime;
						plotTemperature = temp;

                        // In a reference run, isoTime is adjusted so that, measured from
                        // StartTime, the step ends at referenceOffset + executedDuration + the
                        // original isoTime. Negative results become zero. Example: referenceOffset
                        // 1000, executed 200 and a phase start 1300 s after StartTime shrink
                        // isoTime by 100.
                        if (hasIsoTime && usingReferenceExperiment) {
                            double myReferenceOffset =
                                referenceOffset + executedDuration;

                            isoTime -=
                                (iteratorState.CurrentPhaseStartTime - iteratorState.StartTime)-
                                myReferenceOffset;

                            if (isoTime < 0) {
                                isoTime = 0;
                            }
                        }

						// If isothermal time remains, a flat segment is drawn from now to its end;
						// otherwise only the current point is added.
						if (hasIsoTime && timeElapsed < isoTime) {
							xData[nr] = plotTime;
							yData[nr] = plotTemperature;
							connectData[nr++] = false;

                            plotTime =
                                isoTime +
                                iteratorState.CurrentPhaseStartTime -
                                iteratorState.StartTime;

							xData[nr] = plotTime;
							yData[nr] = plotTemperature;
							connectData[nr++] = true;
							
							connectNext = true;
						} else {
							xData[nr] = plotTime;
							yData[nr] = plotTemperature;
							connectData[nr++] = false;
							
							connectNext = true;
						}
							
						prevEntry = entry;


                        if (usingReferenceExperiment) {
                            if (entry.HasExecutedScanDuration) {
                                referenceOffset += entry.ExecutedScanDuration;
                            }
                            if (entry.HasWaitDuration) {
                                referenceOffset += entry.WaitDuration;
                            }
                            if (entry.HasIsoThermalDuration) {
                                referenceOffset += entry.IsoThermalDuration;
                            }
                        }

						// The isothermal current step is complete here. The general code below is
						// skipped once prevEntry and referenceOffset have been updated.
						continue;
					}
				}

                if (hasTemp) {
                    plotTemperature = temp;

                    if (!ignoreRest) {
                        if (entry.HasScanData) {
                            // For a future step with a known scan time, the scan is drawn as a
                            // line to the target temperature, joined to the previous point when
                            // connectNext allows it.
                            if (hasScanTime) {
                                plotTime += scanDuration;

                                xData[nr] = plotTime;
                                yData[nr] = plotTemperature;
                                connectData[nr++] = connectNext;
                                connectNext = true;

                                if (executedDuration > scanDuration) {
                                    plotTime +=
                                        (executedDuration-scanDuration);

                                    xData[nr] = plotTime;
                                    yData[nr] = plotTemperature;
                                    connectData[nr++] = true;
                                }
                            } else {
                                // With scan data but no known scan time, the average scan time is
                                // skipped without adding a point, and the next point is not
                                // joined, which leaves a gap.
                                plotTime += isoScanDuration;

                                connectNext = false;
                            }
                        } else {
                            // A step without scan data jumps to its temperature: an unconnected
                            // point at the current time.
                            xData[nr] = plotTime;
                            yData[nr] = plotTemperature;
                            connectData[nr++] = false;
                            connectNext = true;
                        }
                    }


                    if (hasIsoTime) {
                        if (usingReferenceExperiment) {
                            double myReferenceOffset =
                                referenceOffset + executedDuration;

                            // This is the same alignment as for the current step: the isothermal
                            // part ends at referenceOffset + executedDuration + the step's own
                            // isoTime. It shrinks when plotTime is ahead of that schedule and
                            // grows when behind. Example: plotTime 1500, referenceOffset 1000 and
                            // executed 200 shrink it by 300.
                            isoTime -= plotTime - myReferenceOffset;

                            if (isoTime < 0) {
                                isoTime = 0;
                            }
                        }

                        plotTime += isoTime;

                        xData[nr] = plotTime;
                        yData[nr] = plotTemperature;
                        connectData[nr++] = connectNext;
                        connectNext = true;
                    } else {
                        // An unknown isothermal time is drawn over the average duration with a
                        // break in the middle: 35%, a 30% gap, then 35%. Example: 3600 s gives
                        // 1260, a 1080 s gap, then 1260.
                        double firstPart = isoTimeDuration*0.3;
                        plotTime += (isoTimeDuration - firstPart)/2.0;

                        xData[nr] = plotTime;
                        yData[nr] = plotTemperature;
                        connectData[nr++] = connectNext;

                        plotTime += firstPart;

                        xData[nr] = plotTime;
                        yData[nr] = plotTemperature;
                        connectData[nr++] = false;

                        plotTime += (isoTimeDuration - firstPart)/2.0;

                        xData[nr] = plotTime;
                        yData[nr] = plotTemperature;
                        connectData[nr++] = true;
                        connectNext = true;
                    }

                } else {
                    // A step without a temperature only advances time, using the known durations
                    // or the averages, and the next point starts unconnected.
                    if (hasScanTime) {
                        plotTime += executedDuration;
                    } else {
                        plotTime += isoScanDuration;
                    }

                    if (hasIsoTime) {
                        plotTime += isoTime;
                    } else {
                        plotTime += isoTimeDuration;
                    }

                    connectNext = false;
                }
                prevEntry = entry;

                if (usingReferenceExperiment) {
                    if (entry.HasExecutedScanDuration) {
                        referenceOffset += entry.ExecutedScanDuration;
                    }
                    if (entry.HasWaitDuration) {
                        referenceOffset += entry.WaitDuration;
                    }
                    if (entry.HasIsoThermalDuration) {
                        referenceOffset += entry.IsoThermalDuration;
                    }
                }
            }

			nData = nr;
			shouldRebuild = false;
		}

		/// <summary>
		/// The points are recomputed only when a change has been flagged since the last build.
		/// </summary>
		protected override void doLock() {
			if (shouldRebuild) {
				this.UpdateData();
			}
		}


		public override int getNumData() {
			return nData;
		}


		/// <summary>
		/// pos must be below getNumData(). The returned flag is the one UpdateData stored for
		/// whether the point joins the previous one.
		/// </summary>
		public override bool getDataAt(int pos, PlotData plotData) {
			plotData.entries[0].val = xData[pos];
			plotData.entries[1].val = yData[pos];
			return connectData[pos];
		}


		public override PlotDataType[] getDataTypes() {
			return new PlotDataType[] {
										  PlotDataType.X,
										  PlotDataType.Y
									  };
		}

		protected override void OnActiveChanged(EventArgs e) {
			// Handlers are attached only while active. Removing a freshly created delegate with -=
			// works because delegates compare equal by target and method.
			if (this.Active) {
				if (this.matrix != null) {
					this.matrix.AddMatrixListener(this.listener);
				} else {
					this.profile.ElementAdded +=
                        new ElementEventHandler(profile_ElementAdded);

                    this.profile.ElementRemoved +=
                        new ElementEventHandler(profile_ElementRemoved);

                    this.profile.ElementSet +=
                        new ElementSetEventHandler(profile_ElementSet);
				}

				if (this.temperatureTable != null)
					this.temperatureTable.subscribe(new MainThreadListener(this.listener));

				this.shouldRebuild = true;
			} else {
				if (this.matrix != null) {
					this.matrix.RemoveMatrixListener(this.listener);
				} else {
					this.profile.ElementAdded -=
						new ElementEventHandler(profile_ElementAdded);

					this.profile.ElementRemoved -=
						new ElementEventHandler(profile_ElementRemoved);

                    this.profile.ElementSet -=
                        new ElementSetEventHandler(profile_ElementSet);
				}

				if (this.temperatureTable != null)
					this.temperatureTable.unSubscribe(this.listener);
			}
		}

		private void profile_ElementAdded(object source, ElementEventArgs e) {
			this.shouldRebuild = true;
			this.DataChanged();
		}

		private void profile_ElementRemoved(object source, ElementEventArgs e) {
			this.shouldRebuild = true;
			this.DataChanged();
		}

		private void profile_ElementSet(object source, ElementSetEventArgs e) {
			this.shouldRebuild = true;
			this.DataChanged();
		}


		/// <summary>
		/// Forwards matrix and table changes to the owner by flagging a rebuild. Header changes and
		/// the initial value are ignored.
		/// </summary>
		private class Listener : IMatrixListener, GaltaVan.DataSets.ValueSubscriber, IEventListener {

			private TemperatureProfilePlotDataArray owner;

			internal Listener(TemperatureProfilePlotDataArray owner) {
				this.owner = owner;
			}

			public void sizeChanged() {
				owner.shouldRebuild = true;
				owner.DataChanged();
			}

			public void dataChanged(int startRow, int startColumn,
				int nRows, int nColumns) {

				owner.shouldRebuild = true;
				owner.DataChanged();
			}

			public void rowHeaderChanged(int startRow, int nRows) {}
			public void columnHeaderChanged(int startColumn, int nColumns) {}


			public void initialValue(Value value) {}

			public void valueChangedWriteLocked(Value value, ValueChange change,
				AbsTime time) {}

			public void valueChanged(Value value, ValueChange change,
										   AbsTime time) {

				owner.shouldRebuild = true;
				owner.DataChanged();
			}

		}

	}
}
