using System;
using System.Collections;

using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	// Controls the calorimeter for automatic determination of the bath/heatsink temperature, or rather
	// the PeltierUOffset primarily used to calculate the heatsink temperature during measurements.
	public class MetaPeltierRegulator {

		/// <summary>
		/// Phase lengths in seconds: 10 minutes regulating, 4 minutes waiting, 10 minutes
		/// measuring.
		/// </summary>
		private const double DurationRegulating = 10 * 60;
		private const double DurationWaiting = 4 * 60;
		private const double DurationMeasuring = 10 * 60;

		// How much the estimates can deviate before we consider the estimate unstable.
		private const double StabilityStdDevThreshold = 0.0000020;
		private const int EstimatesWindowWidth = 5;

		private CalorimeterSupervisorServer server;
		private bool isEnabled;
		private State state;

		private bool hasTimeNextSwitch = false;
		private AbsTime timeNextSwitch;

		private double[] tmpLine = new double[2];

		private LeastSquareFitter lineFitter = new LeastSquareFitter(2);

		// last n estimates of uOffset
		//
		private ArrayList estimatesWindow = new ArrayList();

		public MetaPeltierRegulator(CalorimeterSupervisorServer server) {
			this.server = server;
		}

		// True if regulator is enabled,
		//
		internal bool Enabled {
			get {
				lock (this) {
					return isEnabled;
				}
			}
			set {
				lock (this) {
					if (value == isEnabled) {
						return;
					}
					isEnabled = value;
					if (isEnabled) {
						GoState(State.Regulating);

						estimatesWindow.Clear();

						// While enabled, the Peltier regulator takes the offset override from
						// here.
						server.PeltierRegulator.AddUseUOffsetConstantOverride(this);
					} else {
						server.RemovePeltierModeOverride(this);

						server.PeltierRegulator.RemoveUseUOffsetConstantOverride(this);
					}
					server.ReportMetaPeltierRegulatorEnabledChanged();
				}
			}
		}



		// go to the new state and initialize the time of next state transition
		//
		private void GoState(State state) {
			this.state = state;
			hasTimeNextSwitch = false;

			// The Peltier is active only while regulating; while waiting and measuring it is
			// inactive, so its drift can be fitted.
			PeltierMode mode = (state == State.Regulating ? PeltierMode.Active : PeltierMode.Inactive);
			server.AddPeltierModeOverride(this, mode);

			if (state == State.Measuring) {
				lineFitter.beginFit();
			}
		}

		// Checks whether the estimates have stabilized
		//
		private bool IsStable() {
			lock (this) {
				// Stability needs a full window of 5 estimates, so at least five measuring cycles
				// run.
				if (estimatesWindow.Count < EstimatesWindowWidth) {
					return false;
				}

				double sum = 0;
				double sqSum = 0;

				for (int i = 0; i < estimatesWindow.Count; i++) {
					Estimate estimate = (Estimate) estimatesWindow[i];
					double v = estimate.U0;
					sum += v;
					sqSum += v*v;
				}

				int count = estimatesWindow.Count;
				// Sample standard deviation (n-1); count is at least 5 here, so there is no
				// division by zero.
				double stdDev = Math.Sqrt((sqSum - sum*sum/count)/(count - 1));

				return stdDev < StabilityStdDevThreshold;
			}
		}

		// Calculates the weighted average of the estimates in the window
		//
		private double CalculateWeightedEstimate() {
			lock (this) {
				double sumWeight = 0;
				double sum = 0;

				for (int i = 0; i < estimatesWindow.Count; i++) {
					Estimate estimate = (Estimate) estimatesWindow[i];
					double weight = estimate.Weight;
					// Later estimates weigh more: the window positions 0..4 get factors 5..9,
					// multiplied by the fit weight.
					double w = weight*(i + EstimatesWindowWidth);

					sumWeight += w;
					sum += estimate.U0*w;
				}

				return sum/sumWeight;
			}
		}

		// Adds an estimate and returns the updated weighted uOffset estimate
		//
		private double AddEstimate(Estimate estimate) {
			lock (this) {
				estimatesWindow.Add(estimate);
				// Keeps only the newest EstimatesWindowWidth entries.
				while (estimatesWindow.Count > EstimatesWindowWidth)
					estimatesWindow.RemoveAt(0);

				return CalculateWeightedEstimate();
			}
		}

		// Called when the uPeltier is obtained
		//
		internal void InputUPeltier(AbsTime time, double uPeltier) {
			lock (this) {
				if (! this.isEnabled) {
					return;
				}
				
				if (!hasTimeNextSwitch) {
					double length = 0;
					switch (state) {
						case State.Regulating:
							length = DurationRegulating;
							break;
						case State.Waiting:
							length = DurationWaiting;
							break;
						case State.Measuring:
							length = DurationMeasuring;
							break;
					}

					// The phase deadline is set from the first reading after a state change, not
					// from the change itself.
					timeNextSwitch = AbsTime.FromDouble(time.ToDouble() + length);
					hasTimeNextSwitch = true;
			    }

				// we are passed the time of next state switch, and initiate the next corresponding operation
				bool passedTimeNextSwitch = false;
				if (hasTimeNextSwitch && time.ToDouble() > timeNextSwitch.ToDouble()) {
					passedTimeNextSwitch = true;
				}

				switch (state) {
					case State.Regulating:
						if (passedTimeNextSwitch) {
							GoState(State.Waiting);
						}
						break;
					case State.Waiting:
						if (passedTimeNextSwitch) {
							GoState(State.Measuring);
						}
						break;
					case State.Measuring:
						// Measure the uPeltier values. Since we can't impose any regular relationship
						// between the time series of uPeltier readings, we'll perform linear regression,
						// reducing the problem to uPeltier(t) = c0 + c1(t - timeNextSwitch), since the relationship
						// between the constants will be deterministic on the TEC characteristics.
						//
						tmpLine[0] = 1;
						// Time is taken relative to the end of measuring, so c0 is the fitted
						// value at that moment.
						tmpLine[1] = time.ToDouble() - timeNextSwitch.ToDouble();
						lineFitter.addLine(tmpLine, uPeltier);

						if (passedTimeNextSwitch) {
							LeastSquareFitter.RatedFit rated = lineFitter.solveAndRate();

							// is data valid for estimations?
							if (rated != null && DoubleUtilities.IsValid(rated.vector[0]) && rated.ndf > 0) {
								double c0 = rated.vector[0];
								double c1 = rated.vector[1];

								// Get current bath temperature change
                                TemperatureDynamicsParameters tempDyPars = server.getTemperatureDynamicsParameters();
								TemperatureConstant DTBath_to_DT_dt_C = tempDyPars.DTBathToDTDt;
								double DTBath_to_DT_dt = DTBath_to_DT_dt_C.getCorrectedConstant(time);
								// 6000 s heatsink time constant is used when the bath coupling
								// constant is unusable.
								double tauH = 100 * 60;
								if (DoubleUtilities.IsValid(DTBath_to_DT_dt) && DTBath_to_DT_dt > 0) {
									tauH = 1.0 / DTBath_to_DT_dt;
								}

								double DTh_dt = -c1 * tauH;

								double tauC = 300;

								// Extrapolates the line back by tauC = 300 s from the end of
								// measuring.
								double differentialVoltage0 = c0 + c1*(-tauC);
								double suggestedPeltierVoltageOffset = differentialVoltage0 - DTh_dt;

								double estimatedError = Math.Sqrt(rated.squareError/rated.ndf);

								// we encounter that errors less than the parts in atto-whatever units just are random noise
								// and we don't want a possible error-free measurement to make us stand equally
								// firm as a measurement with a lots of noise.

								double m = Math.Pow(0.0000001, 2);
								// Near 1 for tiny errors and falling with noise, e.g. an error
								// equal to m = 1e-14 gives weight 0.5.
								double weight = m/(estimatedError + m);

								double avgEstimate = AddEstimate(new Estimate(suggestedPeltierVoltageOffset, weight));

								server.PeltierUInputOffset = avgEstimate;

                                if (IsStable())
                                {
                                    // Setting Enabled false also removes the overrides. Return
                                    // here so the state machine does not start again.
                                    Enabled = false;

                                    server.ActivateHeatsinkRegulator();

                                    server.PeltierRegulator.ForceUseUOffset(avgEstimate);
                                    return;
                                }
							}
							// Start a new cycle of regulating, waiting and measuring.
							GoState(State.Regulating);
						}
						break;
				}
			}
		}

		// The states of the state machine
		//
		private enum State {
			// waiting for first transition
			Regulating,

			// first phase: DT=0, waiting for convergence of uPeltier
			Waiting,

			// Estimate via linear regression of uPeltier as a function of time after timeNextSwitch
			Measuring
		}

		// Data structure for holding individual uOffset state estimates
		//
		private class Estimate {
			private double u0;
			private double weight;

			internal Estimate(double u0, double weight) {
				this.u0 = u0;
				this.weight = weight;
			}

			internal double U0 {
				get { return u0; }
			}

			internal double Weight {
				get { return weight; }
			}
		}
	}

}
