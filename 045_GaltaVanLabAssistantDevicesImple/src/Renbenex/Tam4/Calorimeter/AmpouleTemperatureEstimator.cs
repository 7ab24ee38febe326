using System;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	/// <summary>
	/// Class used for running tempereature estimation algorithm.
	/// 
	/// All timestamps have units = seconds.
	/// </summary>
	public class AmpouleTemperatureEstimator {

        private const double DefaultDifferentialTimeConstant = 20;

        private const double DefaultNonDifferentialTimeConstant = 300;

        /// <summary>
		/// Time constant used for the heat capacity estimation and as the initial time constant
		/// of the heatsink filter.
		/// </summary>
		private const double DefaultHeatcapacityEstimationTimeConstant = 600;

		/// <summary>
		/// The threshold value used to decide wether to use temperature sensor data directly instead of the estimated
		/// heat sink temperature.
		/// </summary>
		private const double HeatsinkTimeConstantThreshold = 1000;

		private CalorimeterSupervisorServer server;

		private AmpouleBEstimator ampouleBEstimator;

		private TemperatureConstant DTBathToDTDtConstant;  // Model for changing bath temperature

		private TemperatureConstant uAToDTDtConstant;

		private TemperatureConstant uBToDTDtConstant;

		private TemperatureConstant uAToDTConstant;

		private TemperatureConstant uBToDTConstant;

		private ModeledFilter heatsinkFilter = new ModeledFilter(DefaultHeatcapacityEstimationTimeConstant);

		private double? m_tempBathLast_heatsinkFilt;

		private double? m_tempHeatsinkLast;

		private MultiSampler multiSampler;

		private MultiSampler diffMultiSampler;

		private bool isCollectingNonDiffSignal;

		private bool nonDiffOutOfRange;

		/// <summary>
		/// Create an instance for this server.
		/// </summary>
		/// <param name="server">The server.</param>
		internal AmpouleTemperatureEstimator(CalorimeterSupervisorServer server) {
			this.server = server;

			// The first four columns are marked true and bath is marked false; each sampler emits
			// a sample as inputs arrive.
			multiSampler = new MultiSampler(0);
			multiSampler.AddColumn("uA", true);
			multiSampler.AddColumn("uB", true);
			multiSampler.AddColumn("uAMinusB", true);
			multiSampler.AddColumn("temperatureHeatsink", true);
			multiSampler.AddColumn("temperatureBath", false);
			multiSampler.SampleOnInput = true;
			multiSampler.SampleAssembled += MultiSampler_SampleAssembled;

			// The differential sampler has no uA or uB columns, so it can assemble samples while
			// non-differential signals are absent.
			diffMultiSampler = new MultiSampler(0);
			diffMultiSampler.AddColumn("uAMinusB", true);
			diffMultiSampler.AddColumn("temperatureHeatsink", true);
			diffMultiSampler.AddColumn("temperatureBath", false);
			diffMultiSampler.SampleOnInput = true;
			diffMultiSampler.SampleAssembled += DiffMultiSampler_SampleAssembled;

			TemperatureDynamicsParameters dynPars = server.getTemperatureDynamicsParameters();

			DTBathToDTDtConstant = dynPars.DTBathToDTDt;
			uAToDTDtConstant = dynPars.uAToDTDt;
			uBToDTDtConstant = dynPars.uBToDTDt;
			uAToDTConstant = dynPars.uAToDT;
			uBToDTConstant = dynPars.uBToDT;

			ampouleBEstimator = new AmpouleBEstimator(this, dynPars);
		}

		internal void start() {
		}

		

		internal bool UsingDifferentialMeasurement {
			get {
				lock (this) {
					return !isCollectingNonDiffSignal;
				}
			}
			set {
				lock (this) {
					// History is cleared only on a real mode change, so samples from the old mode
					// never join a new sample.
					bool oldValue = isCollectingNonDiffSignal;
					isCollectingNonDiffSignal = !value;
					if (oldValue != isCollectingNonDiffSignal) {
						multiSampler.ClearHistory();
						diffMultiSampler.ClearHistory();
					}
				}
			}
		}

		private AbsTime ToAbsTime(double time) {
			return server.calorimeterRPC.toAbsTime(time);
		}

		internal void inputDifferentialSignal(double time, double uAMinusB) {
			lock (this) {
				AbsTime absTime = ToAbsTime(time);
				multiSampler.Input("uAMinusB", absTime, uAMinusB);
				diffMultiSampler.Input("uAMinusB", absTime, uAMinusB);
			}
		}

		internal void inputNonDifferentialSignal(double time, double uA, double uB, bool outOfRange) {
			lock (this) {
				// The out-of-range flag is latched from the latest input and gates processing of
				// the next assembled sample.
				nonDiffOutOfRange = outOfRange;
				AbsTime absTime = ToAbsTime(time);
				multiSampler.Input("uA", absTime, uA);
				multiSampler.Input("uB", absTime, uB);
			}
		}

		internal void InputHeatsinkTemperature(AbsTime time, double temperatureHeatsink) {
			lock (this) {
				multiSampler.Input("temperatureHeatsink", time, temperatureHeatsink);
				diffMultiSampler.Input("temperatureHeatsink", time, temperatureHeatsink);
			}
		}

		internal void InputBathTemperature(AbsTime time, double bathTemperature) {
			lock (this) {
				multiSampler.Input("temperatureBath", time, bathTemperature);
				diffMultiSampler.Input("temperatureBath", time, bathTemperature);
			}
		}


		private double FilterTempHeatsink(AbsTime time, double tempHeatsink, double uA, double uB, double tempBath) {
			double DTBathToDTDt = evaluateConstant(DTBathToDTDtConstant, 0, time);

			// If there is no change in the bath temperature we can just return the actual temperature
			if (DTBathToDTDt == 0) {
				return tempHeatsink;
			}

			double uAToDTDt = evaluateConstant(uAToDTDtConstant, 0, time);
			double uBToDTDt = evaluateConstant(uBToDTDtConstant, 0, time);

			// The first call seeds the previous values with the current ones, so the first gap
			// terms are zero.
			if (m_tempBathLast_heatsinkFilt == null) {
				m_tempBathLast_heatsinkFilt = tempBath;
			}

			if (m_tempHeatsinkLast == null) {
				m_tempHeatsinkLast = tempHeatsink;
			}

			// Modelled heat-sink slope: the bath coefficient times the bath minus previous
			// heat-sink gap, plus the uA and uB terms.
			double tempHeatsinkDerivativeNonfilt = DTBathToDTDt * (tempBath - m_tempHeatsinkLast.Value) + uAToDTDt * uA + uBToDTDt * uB;
			// Peek does not advance the timer; Filter advances it, so the step here equals the
			// step used by Filter below.
			double timeSinceLastSampleLAFilter = heatsinkFilter.PeekDeltaTime(time);

			double tempHeatsinkImprovedDerivativeNonfilt;
			// On the first sample, or when time does not advance, the raw modelled slope is used,
			// which avoids dividing by zero.
			if (timeSinceLastSampleLAFilter > 0) {
				//compute the heat sink temperature assuming the derivative is equal to the current SP derivative
				double expectedDSignalLAFilterUnfilt = tempHeatsinkDerivativeNonfilt * timeSinceLastSampleLAFilter;

				// calculate the improved derivative
				double improvedDiffDiff = DiffIteratorUtil.CalculateImprovedDState(timeSinceLastSampleLAFilter, expectedDSignalLAFilterUnfilt, m_tempHeatsinkLast.Value - m_tempBathLast_heatsinkFilt.Value, tempBath - m_tempBathLast_heatsinkFilt.Value, DTBathToDTDt);

				// if calorimeter is in thermal equilibrium it behaves like a first order system with inputs Ua and Ub
				tempHeatsinkImprovedDerivativeNonfilt = improvedDiffDiff / timeSinceLastSampleLAFilter;
			} else {
				tempHeatsinkImprovedDerivativeNonfilt = tempHeatsinkDerivativeNonfilt;
			}

			// The time constant of the estimation filter should principally be the same as 
			// the bath/heatsink. However, some usefulness of the estimation algorithm can 
			// be obtained if the estimation filter time constant is up to 1/100 of the 
			// bath/heatsink filter time constant.
			double bathTimeConstant = 1 / DTBathToDTDt;

			// The non-differential path uses a tenth of the bath time constant; e.g. a coefficient
			// of 0.002 1/s gives 500 s and a filter constant of 50 s.
			heatsinkFilter.TimeConstant = bathTimeConstant / 10d;

			double tempHeatsinkImprovedNonfilt = heatsinkFilter.Filter(time, tempHeatsink, tempHeatsinkImprovedDerivativeNonfilt);

			// Update the previous values only after filtering, because the improved derivative
			// above needs last sample's values.
			m_tempBathLast_heatsinkFilt = tempBath;
			m_tempHeatsinkLast = tempHeatsink;

			return tempHeatsinkImprovedNonfilt;
		}


		private double FilterTempHeatsink(AbsTime time, double tempHeatsink, double tempBath) {
			double DTBathToDTDt = evaluateConstant(DTBathToDTDtConstant, 0, time);

			// If there is no change in the bath temperature we can just return the actual temperature
			if (DTBathToDTDt == 0) {
				return tempHeatsink;
			}

			double timeSinceLastSampleLAFilter = heatsinkFilter.PeekDeltaTime(time);

			if (m_tempBathLast_heatsinkFilt == null) {
				m_tempBathLast_heatsinkFilt = tempBath;
			}

			if (m_tempHeatsinkLast == null) {
				m_tempHeatsinkLast = tempHeatsink;
			}

			// Same model without the uA and uB terms, as only the differential signal is
			// available.
			double tempHeatsinkDerivativeNonfilt = DTBathToDTDt * (tempBath - m_tempHeatsinkLast.Value);

			double tempHeatsinkImprovedDerivativeNonfilt;
			if (timeSinceLastSampleLAFilter > 0) {
				//compute the heat sink temperature assuming the derivative is equal to the current SP derivative
				double expectedDSignalLAFilterUnfilt = tempHeatsinkDerivativeNonfilt * timeSinceLastSampleLAFilter;

				// calculate the improved derivative
				double improvedDiffDiff = DiffIteratorUtil.CalculateImprovedDState(timeSinceLastSampleLAFilter, expectedDSignalLAFilterUnfilt, m_tempHeatsinkLast.Value - m_tempBathLast_heatsinkFilt.Value, tempBath - m_tempBathLast_heatsinkFilt.Value, DTBathToDTDt);

				// if calorimeter is in thermal equilibrium it behaves like a first order system with inputs Ua and Ub
				tempHeatsinkImprovedDerivativeNonfilt = improvedDiffDiff / timeSinceLastSampleLAFilter;
			} else {
				tempHeatsinkImprovedDerivativeNonfilt = tempHeatsinkDerivativeNonfilt;
			}

			// The time constant of the estimation filter should principally be the same as 
			// the bath/heatsink. However, some usefulness of the estimation algorithm can 
			// be obtained if the estimation filter time constant is up to 1/100 of the 
			// bath/heatsink filter time constant.
			double bathTimeConstant = 1 / DTBathToDTDt;

			// The differential path uses a hundredth of the bath time constant; e.g. 500 s gives 5
			// s, so this path follows the raw heat-sink value more closely.
			heatsinkFilter.TimeConstant = bathTimeConstant / 100d;

			double tempHeatsinkImprovedNonfilt = heatsinkFilter.Filter(time, tempHeatsink, tempHeatsinkImprovedDerivativeNonfilt);

			m_tempBathLast_heatsinkFilt = tempBath;
			m_tempHeatsinkLast = tempHeatsink;

			return tempHeatsinkImprovedNonfilt;
		}



        private bool ProcessNonDifferential {
			get {
				return isCollectingNonDiffSignal && !nonDiffOutOfRange;
			}
		}

		/// <summary>
		/// Runs on every assembled non-differential sample; it is ignored when differential mode is
		/// active or the last non-differential input was out of range.
		/// </summary>
		private void MultiSampler_SampleAssembled(object source, MultiSampleEventArgs e) {
			if (!ProcessNonDifferential) {
				return;
			}
			double uA = e.GetValueOf("uA");
			double uB = e.GetValueOf("uB");
			double uAMinusB = e.GetValueOf("uAMinusB");
			double tempHeatsink = e.GetValueOf("temperatureHeatsink");
			double bathTemperature = e.GetValueOf("temperatureBath");
			double tempHeatsinkImproved = FilterTempHeatsink(e.Time, tempHeatsink, uA, uB, bathTemperature);
			double latentAmpouleTemperature = ampouleBEstimator.Iterate(e.Time, uB, tempHeatsinkImproved);
			double factorUAToDT = evaluateConstant(uAToDTConstant, 0, e.Time);
			// Ampoule A is ampoule B plus the scaled A minus B signal.
			double latentAmpouleATemperature = latentAmpouleTemperature + uAMinusB * factorUAToDT;

			AmpouleTemperature t = new AmpouleTemperature(latentAmpouleATemperature, latentAmpouleTemperature);
			server.ReportAmpouleTemperatures(e.Time, tempHeatsinkImproved, t);
		}

		/// <summary>
		/// Exactly one of the two handlers reports for a given state, since each tests
		/// ProcessNonDifferential the other way round.
		/// </summary>
		private void DiffMultiSampler_SampleAssembled(object source, MultiSampleEventArgs e) {
			if (ProcessNonDifferential) {
				return;
			}
			double uAMinusB = e.GetValueOf("uAMinusB");
			double tempHeatsink = e.GetValueOf("temperatureHeatsink");
			double bathTemperature = e.GetValueOf("temperatureBath");
			double tempHeatsinkImproved = FilterTempHeatsink(e.Time, tempHeatsink, bathTemperature);
			// Without uB the ampoule B estimate is the filtered heat-sink temperature itself.
			double latentAmpouleTemperature = tempHeatsinkImproved;
			double factorUAToDT = evaluateConstant(uAToDTConstant, 0, e.Time);
			double latentAmpouleATemperature = latentAmpouleTemperature + uAMinusB * factorUAToDT;
			AmpouleTemperature t = new AmpouleTemperature(latentAmpouleATemperature, latentAmpouleTemperature);
			server.ReportAmpouleTemperatures(e.Time, tempHeatsinkImproved, t);
		}

		internal void resetHeatCapacity() {
			lock (this) {
				ampouleBEstimator.Reset();
			}
		}

		/// <summary>
		/// Only the non-differential history and the ampoule B estimator are reset here; the
		/// heat-sink filter keeps its state.
		/// </summary>
		internal void reset(bool fullyStable) {
			lock (this) {
				multiSampler.ClearHistory();
				ampouleBEstimator.Reset();
			}
		}

		/// <summary>
		/// Returns the default for a null constant or a NaN result, so callers see zero and take
		/// the pass-through paths.
		/// </summary>
		private static double evaluateConstant(TemperatureConstant constant, double defaultValue, AbsTime absTime){
			if (constant == null) {
				return defaultValue;
			}
			
			double result = constant.getCorrectedConstant(absTime);

			if (Double.IsNaN(result)) {
				return defaultValue;
			}

			return result;
		}


		/// <summary>
		/// Class to handle the essential temperature estimation algorithm for ampoule B.
		/// </summary>
		private class AmpouleBEstimator {

			private AmpouleTemperatureEstimator owner;

			private double timeConstantSolver = DefaultHeatcapacityEstimationTimeConstant;

			private double timeConstantFilter = DefaultNonDifferentialTimeConstant;

			private TemperatureConstant DTBathToDTDtConstant;  // Model for changing bath temperature

			private TemperatureConstant uBToDTDtConstant;

			internal double lastApproxTemperatureAmpouleB;

			private RCFilter filterTemperatureAmpouleB; // Used to filter release of heating approximation

			private DoubleDelta deltaTimer = new DoubleDelta();

			private LeastSquareFitter fitter = new LeastSquareFitter(1);

			private double[] tmpLine = new double[1];


			/// <summary>
			/// Note that Iterate reads the uB-to-temperature factor from the owner and not from the
			/// constants stored here.
			/// </summary>
			internal AmpouleBEstimator(AmpouleTemperatureEstimator owner, TemperatureDynamicsParameters tempDynPars) {
				this.owner = owner;
				this.DTBathToDTDtConstant = tempDynPars.DTBathToDTDt;
				this.uBToDTDtConstant = tempDynPars.uBToDTDt;

				filterTemperatureAmpouleB = new RCFilter(timeConstantFilter);
			}

			internal void Reset() {
				fitter.beginFit();
				deltaTimer.reset();
				filterTemperatureAmpouleB.resetFilter();
			}

			/// <summary>
			///  Iterates the temperature estimation filter
			/// </summary>
			/// <param name="temperatureHeatsink">
			///  Heat sink temperature estimate. Must have the same time reference as the
			///  ampoule B power estimate.
			/// </param>
			/// <returns>The filtered temperature of ampoule B.</returns>
			internal double Iterate(AbsTime absTime, double uB, double temperatureHeatsink) {
				// Assume that time is given in seconds
				double seconds = absTime.ToDouble();
				double deltaTime = deltaTimer.delta(seconds);
				double kUBToT = evaluateConstant(owner.uBToDTConstant, 0, absTime);
				double tempAmpouleB2 = uB * kUBToT;
				double temperatureAmpouleB = temperatureHeatsink + tempAmpouleB2;

				// Iterate can only advance the fit when time has moved forward; the first call
				// after Reset goes through the else branch.
				if (deltaTime > 0) {
					// D(Temp of Amp B)/Dt. Note that for a constant heat capacity, the ideal filter time constant is on the order of 10-100 times the system time constant
					double approxAmpouleBSlope = (temperatureAmpouleB - lastApproxTemperatureAmpouleB) / deltaTime;

					// Base for calculation of heat capacity is temperature difference between amp B and the measured temperature
					double heatRet = temperatureAmpouleB - owner.server.getTemperature(absTime);

					// A row is used for fitting only while the slope times 1000 s stays below the
					// offset from the measured temperature; e.g. slope 0.001 K/s against an offset
					// of 0.5 K gives 1.0 > 0.5, so the row is skipped as rapid dynamics.
					bool rapidDynamics = Math.Abs(approxAmpouleBSlope * HeatsinkTimeConstantThreshold) > Math.Abs(heatRet);

					if (!rapidDynamics) {
						tmpLine[0] = tempAmpouleB2;

						// Decay older rows by exp(-dt/600 s) before adding the new one, so the fit
						// weights the recent past; e.g. a 60 s step scales old rows by about
						// 0.905.
						fitter.scale(Math.Exp(-deltaTime / timeConstantSolver)); // Avoid division with time (deltaTime) which would increase the influence from a potential huge delta temperature over that same time
						fitter.addLine(tmpLine, approxAmpouleBSlope, deltaTime, false);
					}

					// The solve still runs on skipped rows, so the last fitted coefficient keeps
					// steering the filter during rapid dynamics.
					double[] stateArray = fitter.solve();
					if (stateArray != null && DoubleUtilities.IsValid(stateArray[0])) {
						// Calculate the dT/dt term from heat capacity estimated over the most recent period defined by the decay constant.
						double kTimesUB = stateArray[0] * tempAmpouleB2;

						// shift the filter in the direction of where it is heading
						double timeShiftingFilter = kTimesUB * deltaTime;

						// Shift before filtering so the RC filter output tracks the fitted slope
						// instead of lagging behind it.
						filterTemperatureAmpouleB.shift(timeShiftingFilter);

						filterTemperatureAmpouleB.filter(temperatureAmpouleB, deltaTime);
					} else {
						// With no usable fit the filter is forced to the raw estimate, so unfitted
						// startup output follows the input without lag.
						filterTemperatureAmpouleB.Set(temperatureAmpouleB);
					}
				} else {
					// A zero or negative step passes deltaTime unchanged to the filter; its
					// behaviour then depends on RCFilter.
					filterTemperatureAmpouleB.filter(temperatureAmpouleB, deltaTime);
				}

				// Stored unfiltered, because the next slope must be a derivative of the raw
				// estimate and not of the filter output.
				lastApproxTemperatureAmpouleB = temperatureAmpouleB;

				return filterTemperatureAmpouleB.Get();
			}

		}

		internal struct AmpouleTemperature {

			internal double temperatureAmpouleA;

			internal double temperatureAmpouleB;

			internal AmpouleTemperature(double temperatureAmpouleA, double temperatureAmpouleB) {
				this.temperatureAmpouleA = temperatureAmpouleA;
				this.temperatureAmpouleB = temperatureAmpouleB;
			}

		}

	}

	class ModeledFilter { 
		TwinRCFilter filter;

		DoubleDelta deltaTimer = new DoubleDelta();

		public ModeledFilter(double timeConstant) {
			filter = new TwinRCFilter(timeConstant);
		}

		public double TimeConstant {
			get {
				return filter.TimeConstant;
			}

			set {
				filter.TimeConstant = value;
			}
		}

		public double PeekDeltaTime(AbsTime time) {
			return deltaTimer.Peek(time.ToDouble());
		}

		/// <summary>
		/// The filter is shifted by the expected change over the step before filtering, so a steady
		/// slope produces no lag.
		/// </summary>
		public double Filter(AbsTime time, double val, double dValdt) {
			double deltaTime = deltaTimer.delta(time.ToDouble());
			filter.shift(deltaTime * dValdt);
			double res = filter.filter(val, deltaTime);
			return res;
		}
	}
}
