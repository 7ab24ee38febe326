/*
 * Estimates ampoule A, ampoule B and heatsink temperatures for one calorimeter from thermopile
 * voltages and the bath temperature. Inputs go into two MultiSamplers: one with uA, uB, the
 * A-minus-B signal and bath temperature, and one with only the A-minus-B signal and bath
 * temperature. UsingDifferentialMeasurement selects which sampler's handler does the work. Each
 * handled sample runs the heatsink estimator first, feeds its result to the ampoule B estimator,
 * derives A as B plus the scaled difference, and reports all three to the server. The nested
 * estimators share the owner's signal offsets and constants, and entry points take the server's
 * SyncRoot lock.
 */
using GaltaVan.LabAssistant.Util;
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Devices.Implementations;
using System.Data.SqlClient;
using System.Threading;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	// Calculates ampoule temperature from signal
	public class AmpouleTemperatureEstimator
	{
		private const double DefaultDifferentialTimeConstant = 20;
		private const double DefaultNonDifferentialTimeConstant = 300;
		private const double MaxHeatsinkDiffGuess = 5;

		/// <summary>
		/// The same column names are used for Input and for GetValueOf, so a mismatch would leave a
		/// column unfilled.
		/// </summary>
		private const string COLUMN_UA = "uA";
		private const string COLUMN_UB = "uB";
		private const string COLUMN_U_AMPOULE_A_MINUS_B = "uAMinusB";
		private const string COLUMN_TEMPERATURE_BATH = "temperatureBath";

		private MultiCalorimeterSupervisorServer server;
		private int indexCalorimeter;

		private HeatsinkTemperatureEstimator heatsinkEstimator;
		private AmpouleBEstimator ampouleBEstimator;

		private TemperatureConstant uAToDTConstant;
		private TemperatureConstant uBToDTConstant;

		private MultiSampler multiSampler;
		private MultiSampler diffMultiSampler;
		/// <summary>
		/// False by default, so the differential path handles samples until
		/// UsingDifferentialMeasurement is set to false.
		/// </summary>
		private bool isCollectingNonDiffSignal;

		/// <summary>
		/// Both offsets stay 0 until EstimateFullyStableState is called with sampleOffsets true.
		/// The nested estimators subtract them from uA and uB.
		/// </summary>
		private double uAmpouleAOffset;
		private double uAmpouleBOffset;

		internal AmpouleTemperatureEstimator(MultiCalorimeterSupervisorServer server, int indexCalorimeter) {
			this.server = server;
			this.indexCalorimeter = indexCalorimeter;

			multiSampler = new MultiSampler(0);
			multiSampler.AddColumn(COLUMN_UA, true);
			multiSampler.AddColumn(COLUMN_UB, true);
			multiSampler.AddColumn(COLUMN_U_AMPOULE_A_MINUS_B, true);
			multiSampler.AddColumn(COLUMN_TEMPERATURE_BATH, true);
			multiSampler.SampleOnInput = true;
			multiSampler.SampleAssembled += new MultiSampleEventHandler(MultiSampler_SampleAssembled);

			// This sampler has no uA or uB columns, so its handler has to rebuild those signals
			// from earlier estimates.
			diffMultiSampler = new MultiSampler(0);
			diffMultiSampler.AddColumn(COLUMN_U_AMPOULE_A_MINUS_B, true);
			diffMultiSampler.AddColumn(COLUMN_TEMPERATURE_BATH, true);
			diffMultiSampler.SampleOnInput = true;
			diffMultiSampler.SampleAssembled += new MultiSampleEventHandler(DiffMultiSampler_SampleAssembled);

			// The TemperatureConstant objects are captured once. Their values are evaluated at
			// each sample time through evaluateConstant.
			TemperatureDynamicsParameters tempDynPars = server.GetTemperatureDynamicsParameters(indexCalorimeter);

			uAToDTConstant = tempDynPars.uAToDT;
			uBToDTConstant = tempDynPars.uBToDT;

			heatsinkEstimator = new HeatsinkTemperatureEstimator(this, tempDynPars);
			ampouleBEstimator = new AmpouleBEstimator(this, tempDynPars);
		}


		TrackedMonitor SyncRoot { get { return server.SyncRoot; } }

		internal void start() {
		}

		private int IndexCalorimeter {
			get {
				return indexCalorimeter;
			}
		}

		internal bool UsingDifferentialMeasurement {
			get {
				using (TrackedMonitorLock threadLock = SyncRoot.Lock()) {
					return !isCollectingNonDiffSignal;
				}
			}
			// Both histories are cleared only when the mode actually changes, so samples taken
			// under the old mode are not combined with new ones.
			set {
				using (TrackedMonitorLock threadLock = SyncRoot.Lock()) {
					bool old = isCollectingNonDiffSignal;
					isCollectingNonDiffSignal = !value;
					if (old != isCollectingNonDiffSignal) {
						multiSampler.ClearHistory();
						diffMultiSampler.ClearHistory();
					}
				}
			}
		}

		internal void InputDifferentialSignal(AbsTime absTime, double uAMinusB) {
			using (TrackedMonitorLock threadLock = SyncRoot.Lock()) {
				// The difference signal is negated and sent to both samplers, so either handler
				// can use it.
				multiSampler.Input(COLUMN_U_AMPOULE_A_MINUS_B, absTime, -uAMinusB);
				diffMultiSampler.Input(COLUMN_U_AMPOULE_A_MINUS_B, absTime, -uAMinusB);
			}
		}

		internal void InputNonDifferentialSignal(AbsTime absTime, double uA, double uB) {
			using (TrackedMonitorLock threadLock = SyncRoot.Lock()) {
				// uA and uB reach only the non-differential sampler; the differential sampler has
				// no columns for them.
				multiSampler.Input(COLUMN_UA, absTime, -uA);
				multiSampler.Input(COLUMN_UB, absTime, -uB);
			}
		}

		internal void InputBathTemperature(AbsTime absTime, double temperatureBath) {
			// NaN and infinite bath readings are dropped before locking, so neither sampler ever
			// receives them.
			if (double.IsNaN(temperatureBath) || double.IsInfinity(temperatureBath)) {
				return;
			}

			using (TrackedMonitorLock threadLock = SyncRoot.Lock()) {
				multiSampler.Input(COLUMN_TEMPERATURE_BATH, absTime, temperatureBath);
				diffMultiSampler.Input(COLUMN_TEMPERATURE_BATH, absTime, temperatureBath);
			}
		}

		// Invoked by sampler, actual estimation method.
		private void MultiSampler_SampleAssembled(object source, MultiSampleEventArgs e) {
			// The non-differential sampler still receives the difference and bath columns in
			// differential mode; this guard discards its samples then.
			if (!isCollectingNonDiffSignal)
				return;

			double tempUA =            (e.GetValueOf(COLUMN_UA));
			double tempUB =            (e.GetValueOf(COLUMN_UB));
			double temperatureDiff =   (e.GetValueOf(COLUMN_U_AMPOULE_A_MINUS_B));
			double temperatureBath =   (e.GetValueOf(COLUMN_TEMPERATURE_BATH));

			// The heatsink is computed first because the ampoule B estimator takes its result as
			// input.
			double temperatureHeatsink = heatsinkEstimator.Iterate(e.Time, temperatureBath, tempUA, tempUB);

			// ampoule B slowly settles to the heatsink temperature if no heat flows
			double tempAmpouleB = ampouleBEstimator.Iterate(e.Time, tempUB, temperatureHeatsink);

			// fast-changing (direct) estimate of ampoule A temperature
			double uAToDT = evaluateConstant(uAToDTConstant, 0, (e.Time));
			// Example: B at 25.0, difference 0.002 and uAToDT 500 give A = 26.0. A missing
			// constant evaluates to 0, which makes A equal B.
			double tempAmpouleA = tempAmpouleB + temperatureDiff * uAToDT;

			AmpouleTemperature estimate = new AmpouleTemperature(tempAmpouleA, tempAmpouleB);

			server.ReportAmpouleTemperature(IndexCalorimeter, (e.Time), temperatureHeatsink, estimate);
		}

		// Invoked by sampler, actual estimation method.
		private void DiffMultiSampler_SampleAssembled(object source, MultiSampleEventArgs e) {
			if (isCollectingNonDiffSignal)
				return;

			double temperatureDiff = (e.GetValueOf(COLUMN_U_AMPOULE_A_MINUS_B));
			double temperatureBath = (e.GetValueOf(COLUMN_TEMPERATURE_BATH  ));

			// These are the estimates left by the previous sample, read before this sample updates
			// them.
			double tempAmpouleB =   ampouleBEstimator.Value;
			double temperatureHeatsink = heatsinkEstimator.HeatsinkTemperature;

			// The ampoule B signal is back-calculated from the last estimates,
			// since only the differential signal is measured.
			double uAB=0;
			// Example: B minus heatsink 0.01 with uBToDT 2 gives uAB 0.005. If uBToDT is not
			// positive, or the difference is invalid, uAB stays 0.
			double diffAB = tempAmpouleB - temperatureHeatsink;
			if (DoubleUtilities.IsValid(diffAB)) {
				double uBToDT = evaluateConstant(uBToDTConstant, 0, (e.Time));
				if (uBToDT > 0)
					uAB = diffAB / uBToDT;
			}

			// The A signal is rebuilt as the reconstructed B signal plus the measured difference
			// column.
			double signalUAToUB = uAB + temperatureDiff;
			double tempEstimatedHeatsink = heatsinkEstimator.Iterate(e.Time, temperatureBath, signalUAToUB, uAB);
			// The two-argument overload is used because no measured B signal exists in this mode.
			double tempEstimatedAmpouleB = ampouleBEstimator.Iterate(e.Time, tempEstimatedHeatsink);

			double uAToDT = evaluateConstant(uAToDTConstant, 0, (e.Time));
			double tempEstimatedAmpouleA = tempEstimatedAmpouleB + temperatureDiff * uAToDT;
			AmpouleTemperature estimate = new AmpouleTemperature(tempEstimatedAmpouleA, tempEstimatedAmpouleB);

			server.ReportAmpouleTemperature(IndexCalorimeter, (e.Time), tempEstimatedHeatsink, estimate);
		}


		// Estimates the heatsink temperature from the bath temperature and the thermopile signals.
		private class HeatsinkTemperatureEstimator
		{
			private AmpouleTemperatureEstimator owner;

			// Estimated heatsink temperature.
			private double heatsinkTemperature;

			private AbsTime timeLastEstimate;
			private bool hasEstimate = false;

			/// <summary>
			/// Nullable so that the first Iterate can seed it with the current bath temperature,
			/// which makes the first bath change zero.
			/// </summary>
			private double? m_lastBathTemperature;
			#region CalCalFactors
			private TemperatureConstant DTBathToDTDtConstant;
			private TemperatureConstant uAToDTDtConstant;
			private TemperatureConstant uBToDTDtConstant;
			private TemperatureConstant uBToDTConstant;
			private TemperatureConstant tauBConstant;
			#endregion

			private double bathTemperature;
			private double uAmpouleA;
			private double uAmpouleB;
			private bool hasInput = false;
			private double uADiff;
			private double uBDiff;

			#region fast updating variables
			private Differentiator uADifferentiator = new RCDifferentiator(120);
			private Differentiator uBDifferentiator = new RCDifferentiator(120);
			#endregion

			#region Constructors & Initialization
			internal HeatsinkTemperatureEstimator(AmpouleTemperatureEstimator owner, TemperatureDynamicsParameters tempDynPars) {
				this.owner = owner;

				DTBathToDTDtConstant = tempDynPars.DTBathToDTDt;
				uAToDTDtConstant     = tempDynPars.uAToDTDt;
				uBToDTDtConstant     = tempDynPars.uBToDTDt;
				uBToDTConstant       = tempDynPars.uBToDT;
				tauBConstant         = tempDynPars.tauB;
			}
			#endregion

			/// <summary>
			/// After clear, the next Iterate restarts the heatsink estimate at the bath
			/// temperature.
			/// </summary>
			internal void clear() {
				hasInput = false;
				hasEstimate = false;
			}

			internal double HeatsinkTemperature {
				get {
					return heatsinkTemperature;
				}
			}


			/// <summary>
			/// Takes the larger root TmHs of t² − q1·t + q2 = 0 and sets heatsink = bath +
			/// uB·uBToDT·(TmHs/tauB − 1). Example: DTBathToDTDt 0.001, tauB 100, uBToDTDt 0 give q1
			/// = 1100 and q2 = 100000, so TmHs = 550 + 450 = 1000 and the factor is 9. Constants
			/// are evaluated at the current clock time, not at the sample time.
			/// </summary>
			internal void EstimateSemiStableState() {
				if (hasInput == false)
					return;
				AbsTime timeNow =  AbsTime.Now;
				double DTBathToDTDt      = evaluateConstant(DTBathToDTDtConstant,       0, timeNow);
				double uBToDT            = evaluateConstant(uBToDTConstant,             0, timeNow);
				double uBToDTDt          = evaluateConstant(uBToDTDtConstant,           0, timeNow);
				double tauB              = evaluateConstant(tauBConstant,               0, timeNow);
				double quadocoeff1 = 1.0/DTBathToDTDt + tauB + 2*tauB*uBToDTDt/(uBToDT*DTBathToDTDt);
				double quadocoeff2 = tauB / DTBathToDTDt;
				double TmHs = quadocoeff1/2.0 + Math.Sqrt(quadocoeff1*quadocoeff1/4-quadocoeff2);
				// A NaN or non-positive root returns early and leaves the previous heatsink
				// estimate unchanged.
				if (double.IsNaN(TmHs) || TmHs <= 0)
					return;	// The quadratic formula has no sensible result,
							// so there is no estimate for the heat sink temperature.

				double Ouut     = uAmpouleB * uBToDT;
				double Hsc = Ouut*(TmHs/tauB-1);
				
				heatsinkTemperature = bathTemperature + Hsc;
				hasEstimate = true;
			}

			// fully stable means no thermal changes since long time back
			internal void EstimateFullyStableState(bool sampleOffsets) {
				// With sampleOffsets true, the current signals become the offsets, so the
				// corrected signals are zero and the heatsink equals the bath. Otherwise, for
				// example, uA minus offset 0.001, uAToDTDt 0.002, no B term and DTBathToDTDt 0.001
				// give bath + 0.002.
				if (hasInput == false)
					return;
				AbsTime timeNow =  AbsTime.Now;
				double uAToDTDt          = evaluateConstant(uAToDTDtConstant,           0, timeNow);
				double uBToDTDt          = evaluateConstant(uBToDTDtConstant,           0, timeNow);
				double DTBathToDTDt      = evaluateConstant(DTBathToDTDtConstant,       0, timeNow);

				if (sampleOffsets) {
					owner.uAmpouleAOffset = uAmpouleA;
					owner.uAmpouleBOffset = uAmpouleB;
				}

				if (DTBathToDTDt > 0)
					heatsinkTemperature = bathTemperature + (((uAmpouleA - owner.uAmpouleAOffset) * uAToDTDt + (uAmpouleB - owner.uAmpouleBOffset) * uBToDTDt) / DTBathToDTDt);
				else
					heatsinkTemperature = bathTemperature;
			}

			internal double Iterate(AbsTime time, double bathTemperature, double uA, double uB) {
				this.bathTemperature = bathTemperature;
				this.uAmpouleA = uA;
				this.uAmpouleB = uB;
				hasInput = true;

				// A NaN or infinite estimate is treated as no estimate and restarted from the bath
				// temperature.
				if (double.IsNaN(heatsinkTemperature) || double.IsInfinity(heatsinkTemperature)) {
					hasEstimate = false;
				}
				if (hasEstimate == false) {
					heatsinkTemperature = bathTemperature;
					timeLastEstimate    = time;
					hasEstimate         = true;
				}
				// If last bath temperature is unknown, it is set to current bath temperature.
				if (m_lastBathTemperature == null)
					m_lastBathTemperature = bathTemperature;
				
				double uAToDTDt          = evaluateConstant(uAToDTDtConstant,           0, time);
				double uBToDTDt          = evaluateConstant(uBToDTDtConstant,           0, time);
				double DTBathToDTDt      = evaluateConstant(DTBathToDTDtConstant,       0, time);

				// A non-positive DTBathToDTDt, including a missing constant evaluated as 0, makes
				// the heatsink follow the bath directly.
				if (DTBathToDTDt > 0) {
					Double deltaTime = time.ToDouble() - timeLastEstimate.ToDouble();
					// On the first call timeLastEstimate was just set to time, so deltaTime is 0
					// and the seeded value is kept. Repeated timestamps are also skipped.
					if (deltaTime > 0) {
						double signalHs = ((uAmpouleA - owner.uAmpouleAOffset) * uAToDTDt + (uAmpouleB - owner.uAmpouleBOffset) * uBToDTDt);
						// The drive is the previous bath-minus-heatsink gap times DTBathToDTDt
						// plus the offset-corrected signal. The step added is the helper's term
						// plus signalHs·deltaTime.
						double TmHs_Diff = ((m_lastBathTemperature.Value - heatsinkTemperature) * DTBathToDTDt + signalHs);
						double signalIntegral = TmHs_Diff*deltaTime;
						double termContribution= DiffIteratorUtil.CalculateTermContribution(deltaTime, signalIntegral,
                                                                                  heatsinkTemperature-m_lastBathTemperature.Value, bathTemperature-m_lastBathTemperature.Value,DTBathToDTDt);
						double estimationError = termContribution + signalHs * deltaTime;
						
						heatsinkTemperature += estimationError;
					}
				} else {
					heatsinkTemperature = bathTemperature;
				}

				// Time and bath are stored only after the update, so the next step measures its
				// interval and bath change from this sample.
				timeLastEstimate = time;
				m_lastBathTemperature = bathTemperature;

				uADiff = uADifferentiator.ExpandAbsolute(uAmpouleA, time).diff;
				uBDiff = uBDifferentiator.ExpandAbsolute(uAmpouleB, time).diff;

				return heatsinkTemperature;
			}

			internal double GetLastBathTemperature() {
				return bathTemperature;
			}

			internal double BathTemperature {
				get {
					return bathTemperature;
				}
			}

			internal double ApproxHeatsinkTemperature {
				get {
					return heatsinkTemperature;
				}
			}
		}

		// Estimates the temperature of ampoule B
		class AmpouleBEstimator
		{
			private double timeConstantFilter=300;
			private AmpouleTemperatureEstimator owner;
			#region CalCalFactors
			private TemperatureConstant DTBathToDTDtConstant;
			private TemperatureConstant uBToDTDtConstant;
			private TemperatureConstant tauBConstant;
			/// <summary>
			/// Holds the heatsink temperature of the previous call. It is seeded on the first call
			/// and is not cleared by Reset.
			/// </summary>
			private double? m_tempHeatsinkLast;
			private DoubleDelta deltaTimer = new DoubleDelta();
			private RCFilter filterTemperatureAmpouleB;
			#endregion

			internal AmpouleBEstimator(AmpouleTemperatureEstimator owner, TemperatureDynamicsParameters tempDynPars) {
				this.owner = owner;

				DTBathToDTDtConstant = tempDynPars.DTBathToDTDt;
				uBToDTDtConstant     = tempDynPars.uBToDTDt;
				tauBConstant         = tempDynPars.tauB;
				filterTemperatureAmpouleB = new RCFilter(timeConstantFilter);
			}
			/// <summary>
			/// Clears the time base and the filter. The next Iterate then sees a fresh interval and
			/// an empty filter, which takes the Set fallback.
			/// </summary>
			internal void Reset() {
				deltaTimer.reset();
				filterTemperatureAmpouleB.resetFilter();
			}
			internal double Value {
				get {
					return filterTemperatureAmpouleB.Get();
				}
			}
			// Method that iterates the estimated ampoule temperature.
			internal double Iterate(AbsTime absTime, double uB, double temperatureHeatsink) {
				double timeNow = absTime.ToDouble();
				double deltaTime = deltaTimer.delta(timeNow);
				double uBToDT = evaluateConstant(owner.uBToDTConstant, 0, absTime);

				if (m_tempHeatsinkLast == null)
					m_tempHeatsinkLast = temperatureHeatsink;

				// New estimate of temperature is sensed difference plus estimated heat sink temperature.
				double uBOffset = uB - owner.uAmpouleBOffset;
				double deltaSignalHeatSink= uBOffset * uBToDT;				
				double tempAmpouleB_calc = temperatureHeatsink + deltaSignalHeatSink;

				// Apply the new estimate by using filter.
				if (deltaTime > 0) {
					double currentTemperatureAmpouleB = filterTemperatureAmpouleB.Get();
					double tauB = evaluateConstant(tauBConstant, 0, absTime);
					bool sensibleSignal = (uBToDT != 0);

					if (!double.IsNaN(currentTemperatureAmpouleB) && tauB > 0 && sensibleSignal) {
						double userPath=(m_tempHeatsinkLast.Value-currentTemperatureAmpouleB)/tauB;
						double deltaTemperatureAmpouleB=userPath*deltaTime;
						double iteratedVariable=DiffIteratorUtil.CalculateImprovedDState(deltaTime,deltaTemperatureAmpouleB,
							currentTemperatureAmpouleB-m_tempHeatsinkLast.Value,temperatureHeatsink - m_tempHeatsinkLast.Value,1/tauB);
						filterTemperatureAmpouleB.shift(iteratedVariable); 

						filterTemperatureAmpouleB.FilterAbsolute(tempAmpouleB_calc, absTime);
					} else {
						filterTemperatureAmpouleB.Set(tempAmpouleB_calc);
					}
				} else {
					filterTemperatureAmpouleB.filter(tempAmpouleB_calc, deltaTime);
				}

				m_tempHeatsinkLast = temperatureHeatsink;
				return filterTemperatureAmpouleB.Get();
				
			}

			/// <summary>
			/// Has no B measurement, so only the modelled relaxation toward the heatsink moves the
			/// filter. The fallback sets it to the heatsink itself, and a non-positive interval
			/// leaves it untouched.
			/// </summary>
			internal double Iterate(AbsTime absTime, double temperatureHeatsink){
				double timeNow = absTime.ToDouble();
				double deltaTime = deltaTimer.delta(timeNow);
				double uBToDT = evaluateConstant(owner.uBToDTConstant, 0, absTime);

				if (m_tempHeatsinkLast == null)
					m_tempHeatsinkLast = temperatureHeatsink;


				if (deltaTime > 0) {
					double currentTemperatureAmpouleB = filterTemperatureAmpouleB.Get();
					double tauB = evaluateConstant(tauBConstant, 0, absTime);
					bool sensibleSignal = (uBToDT != 0);

					if (!double.IsNaN(currentTemperatureAmpouleB) && tauB > 0 && sensibleSignal)
					{
						double userPath=(m_tempHeatsinkLast.Value-currentTemperatureAmpouleB)/tauB;
						double deltaTemperatureAmpouleB=userPath*deltaTime;
						double iteratedVariable=DiffIteratorUtil.CalculateImprovedDState(deltaTime,deltaTemperatureAmpouleB,
							currentTemperatureAmpouleB-m_tempHeatsinkLast.Value,temperatureHeatsink - m_tempHeatsinkLast.Value,1/tauB);
						filterTemperatureAmpouleB.shift(iteratedVariable); 
					} else {
						filterTemperatureAmpouleB.Set(temperatureHeatsink);
					}
				}

				m_tempHeatsinkLast = temperatureHeatsink;
				return filterTemperatureAmpouleB.Get();
			}
		}

		/// <summary>
		/// A null constant or a NaN result returns the default. Infinity passes through unchanged.
		/// Callers pass 0, so guards such as "&gt; 0" downstream catch missing constants.
		/// </summary>
		private static double evaluateConstant(TemperatureConstant constant, double defaultValue, AbsTime time) {
			if (constant == null)
				return defaultValue;
			double result = constant.getCorrectedConstant(time);
			if (double.IsNaN(result))
				return defaultValue;
			else
				return result;
		}

		/// <summary>
		/// Calls EstimateFullyStableState with false, so the stored offsets are kept and only the
		/// heatsink is recomputed. The differential sampler's history is not cleared here.
		/// </summary>
		internal void Reset(bool fullyStable) {
			using (TrackedMonitorLock threadLock = SyncRoot.Lock()) {
				multiSampler.ClearHistory();
				ampouleBEstimator.Reset();
				if (fullyStable)
					heatsinkEstimator.EstimateFullyStableState(false);
			}
		}
		/// <summary>
		/// Sets a semi-stable heatsink estimate, then restarts the ampoule B filter so it rebuilds
		/// from that estimate.
		/// </summary>
		internal void TestEstimator() {
			using (TrackedMonitorLock threadLock = SyncRoot.Lock()) {
				heatsinkEstimator.EstimateSemiStableState();

				ampouleBEstimator.Reset();
			}
		}

		// The data structure that holds the state of the temperature estimation.
		internal struct AmpouleTemperature
		{
			internal double temperatureAmpouleA;
			internal double temperatureAmpouleB;
			internal AmpouleTemperature(double temperatureAmpouleA, double temperatureAmpouleB) {
				this.temperatureAmpouleA = temperatureAmpouleA;
				this.temperatureAmpouleB = temperatureAmpouleB;
}
		}
	}
}
