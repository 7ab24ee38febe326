/*
 * Turns a stream of raw heat-flow samples into PID settings for a calorimeter and sends them over
 * RPC, choosing the method by the current FeedbackMode. InputRaw is the driver: it updates a
 * quality monitor and three max filters, reports quality, and, once start has been called, sends
 * regulation for the mode. In Regulated mode the slow and fast PID sets are blended by a
 * twitchyness value made from the summed qualities. In Controlled mode they are blended by an
 * agitation value set from outside, and a regulation target is steered along a fitted baseline
 * using the last PID state from InputPIDState. Plain mode sends fixed settings. A baseline fit
 * runs from BeginBaselineFit to EndBaselineFit, fed by InputHeaterOutput and InputRaw.
 */
using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Util.Exceptions;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Instrument;
using GaltaVan.LabAssistant.Devices.DeviceTypes.DEIHHeatsinks;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using Util = GaltaVan.LabAssistant.Util;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter{
	
	/// <summary>
	/// This class is responsible for minimizing the deviation from the baseline
	/// in a calorimeter.
	/// </summary>
	public class FuzzyPIDRegulator {
		/// <summary>
		/// Within this many units of AbsTime.GetDoubleAbsoluteTime, transmitRegulation resends only
		/// when twitchyness rises.
		/// </summary>
		private static readonly double TransmitInterval = 2.0;
		/// <summary>
		/// In Controlled mode, agitation and baseline that were last set longer ago than this are
		/// dropped, and zero agitation with no baseline is sent.
		/// </summary>
		private static readonly TimeSpan ParameterTimeout = TimeSpan.FromSeconds(
			60.0);
	       
		// Regulation parameters
		private const double DEFAULT_THRESHOLD_MEAN = 3.0e-8;
		private const double DEFAULT_THRESHOLD_STDDEV = 4.0e-8;
		private const double DEFAULT_THRESHOLD_RAW = 1.0e-7;
		private const double DEFAULT_MAX_TIMECONSTANT = 5.0; // [s]
		private const double DEFAULT_ITERM_INHIBIT_TIMECONSTANT = 30.0; // [s]
		private const double DEFAULT_ITERM_INHIBIT_AMPLITUDE = 10000.0;
		private const double DEFAULT_QUALITY_TIMECONSTANT = 30.0; // [s]

		#region private fields

		private readonly CalorimeterSupervisorServer supervisorServer;
		private TAM4CalorimeterRPC calorimeterRPC;
		private bool started;

		// Regulation parameters
		private double meanThreshold = DEFAULT_THRESHOLD_MEAN;
		/// <summary>
		/// Each threshold is the input level at which its quality term a/(a+t) equals 0.5. For
		/// example, a heat flow of 1e-7 against a raw threshold of 1e-7 gives 0.5.
		/// </summary>
		private double stdDevThreshold = DEFAULT_THRESHOLD_STDDEV;
		private double rawThreshold = DEFAULT_THRESHOLD_RAW;
		/// <summary>
		/// Used only in Plain mode and changed through SetPIDPlain.
		/// </summary>
		private RegulationSetting m_plainPIDSettings = 
							 new RegulationSetting(8.0, 1.0, 6.0, 1.0);
		/// <summary>
		/// The constructor replaces these initial values with fast (20, 1, 0, filter 0) and slow
		/// (3, 0.01, 0, filter 1).
		/// </summary>
		private RegulationSetting fast = new RegulationSetting(8.0, 1.0, 6.0, 
			1.0);
		private RegulationSetting slow = new RegulationSetting(8.0, 1.0, 6.0, 
			1.0);
		private double iTermInhibitAmplitude = DEFAULT_ITERM_INHIBIT_AMPLITUDE;
		private QualityMonitor m_qualityMonitor = new QualityMonitor();

		/// <summary>
		/// These three filters hold recent peaks of the raw, mean and noise quality terms, each in
		/// the range 0–1. Their sum drives twitchyness in Regulated mode.
		/// </summary>
		private Util.Filter.MaxFilter m_rawMaxFilter = 
			new Util.Filter.MaxFilter(DEFAULT_MAX_TIMECONSTANT);
		private Util.Filter.MaxFilter m_meanMaxFilter = 
			new Util.Filter.MaxFilter(DEFAULT_MAX_TIMECONSTANT);
		private Util.Filter.MaxFilter m_noiseMaxFilter = 
			new Util.Filter.MaxFilter(DEFAULT_MAX_TIMECONSTANT);
		/// <summary>
		/// hintFast sets this to 1, and InputRaw then feeds it 0 on every sample, so it decays.
		/// transmitRegulation divides the integral gain by 1 + value × iTermInhibitAmplitude.
		/// </summary>
		private Util.Filter.RCFilter m_iTermInhibitFilter = 
			new Util.Filter.RCFilter(DEFAULT_ITERM_INHIBIT_TIMECONSTANT);
		private FeedbackMode m_mode;
		private Util.DoubleDelta m_regulationDoubleTimer = new Util.DoubleDelta();
		
		// Regulation out
		private bool m_rpcImplementsSetRegulationTarget;
		/// <summary>
		/// When true, the blended p, i and d are negated before sending. The input filter is never
		/// negated.
		/// </summary>
		private bool regulationFlip;
		private bool hasTimeLastTransmit;
		private double timeLastTransmit;
		/// <summary>
		/// Twitchyness of the last successful transmission. A higher value forces an immediate
		/// resend.
		/// </summary>
		private double twitchLastTransmit;
		/// <summary>
		/// Time left during which Regulated mode forces twitchyness to 1. It is set by hintFast and
		/// counted down by the regulation delta timer.
		/// </summary>
		private double m_remainingDurationBrace;

		// Baseline fitting
		private bool m_performBaselineFit;
		/// <summary>
		/// The slope fitters take rows [1, t − origin] and the offset fitters take rows [1]. The
		/// baseline fitters receive heater power and the raw fitters receive heat flow.
		/// </summary>
		private LeastSquareFitter m_baselineSlopeFitter = 
			new LeastSquareFitter(2);
		private LeastSquareFitter m_baselineOffsetFitter = 
			new LeastSquareFitter(1);
		private LeastSquareFitter m_rawSlopeFitter = 
			new LeastSquareFitter(2);
		private LeastSquareFitter m_rawOffsetFitter = 
			new LeastSquareFitter(1);
		private double m_durationBaselineFit;
		private double? m_timeOriginBaselineFit;
		/// <summary>
		/// Scratch rows reused for every addLine call.
		/// </summary>
		private double[] m_tmpLine1 = new double[1];
		private double[] m_tmpLine2 = new double[2];

		// Control algorithm
		private bool m_hasTimeLastParameterSet;
		/// <summary>
		/// Stamped by SetAgitation and SetPureBaseline and compared with ParameterTimeout.
		/// </summary>
		private AbsTime m_timeLastParameterSet;
		private double m_agitation;
		private bool m_pureBaseline;
		private Util.DoubleDelta m_targetFadeDeltaTimer = 
															 new Util.DoubleDelta();
		/// <summary>
		/// Smooths the regulation target in Controlled mode. It is shifted along the baseline slope
		/// and reset when no target is sent.
		/// </summary>
		private Util.Filter.RCFilter m_targetFilt = new Util.Filter.RCFilter();
		private FeedbackBaseline m_outputBaseline;
		private Util.DoubleDelta m_controlledPIDDeltaTimer = 
															 new Util.DoubleDelta();
		private double? m_lastTarget = null;
		private double? m_lastSentAgitation = null;
		/// <summary>
		/// Latest PID state from the device, kept only in Controlled mode.
		/// </summary>
		private PIDState m_currentPIDState = null;
		
		// Debugging
		public double nil;
		#endregion


		#region private classes
		
		/// <summary>
		/// Keeps an exponentially weighted mean and standard deviation of the filtered heat-flow
		/// error. InputRaw reads both to judge regulation quality.
		/// </summary>
		private class QualityMonitor {
			private Util.DoubleDelta m_deltaTimer = new Util.DoubleDelta();
			private double m_qualityTau = DEFAULT_QUALITY_TIMECONSTANT;
			private Util.Filter.RCFilter m_inputFilter = 
                                       new Util.Filter.RCFilter(0.0);
			private double m_sumErr = 0.0;
			private double m_sumSqErr = 0.0;
			private double m_filteredMean = 0.0;
			private double m_filteredStdDev = 0.0;

			internal double QualityTimeConstant {
				get { return m_qualityTau; }
				set {
					// Zero or a negative value is rejected, because the value divides timeDelta in
					// the weight below.
					if (value <= 0.0) {
						throw new ArgumentException(
							"Time constant greater than 0");
					}
					m_qualityTau = value;
				}
			}

			internal double InputFilterTimeConstant {
				get { return m_inputFilter.TimeConstant; }
				set { m_inputFilter.TimeConstant = value; }
			}

			internal void InputError(double time, double error) {
				double timeDelta = m_deltaTimer.delta(time);
				double filtError = m_inputFilter.filter(error, timeDelta);

				// This is how to update the running average
				double aEnv = Math.Exp(-timeDelta / m_qualityTau);
				double aVal = 1.0 - aEnv;
				m_sumErr = m_sumErr * aEnv + filtError * aVal;
				m_sumSqErr = m_sumSqErr * aEnv + (filtError * filtError) * aVal;
				m_filteredMean = m_sumErr;
				// The standard deviation comes from the weighted mean square minus the square of
				// the weighted mean.
				m_filteredStdDev = Math.Sqrt(m_sumSqErr - m_sumErr * m_sumErr);
			}

			internal double FilteredMean {
				get { return m_filteredMean; }
			}

			internal double FilteredStdDev {
				get { return m_filteredStdDev; }
			}

		}

		/// <summary>
		/// Pairs PID gains with the input filter value that is sent alongside them.
		/// </summary>
		private class RegulationSetting {
			internal Util.PidParameters pidParameters;
			internal double inputFilter;

			internal RegulationSetting(double p, double i, double d, 
				double filter) {
				pidParameters = new Util.PidParameters(p, i, d);
				inputFilter = filter;
			}
		}

		/// <summary>
		/// Snapshot of the device regulator reported through InputPIDState.
		/// TransmitControlledRegulation reads it to reconstruct the last error and the integral
		/// drift.
		/// </summary>
		private class PIDState {
			internal readonly double p;
			internal readonly double i;
			internal readonly double pOutput;
			internal readonly double iOutput;
			internal readonly double Target;

			internal PIDState(double p, double i, double pOutput, 
				double iOutput, double target) {
				this.p = p;
				this.i = i;
				this.pOutput = pOutput;
				this.iOutput = iOutput;
				Target = target;
			}
		}


		#endregion 
		
		#region constructor

		/// <summary>
		/// Takes the RPC channel from the supervisor. It seeds each max filter with 1.0, the top of
		/// the quality range, and the inhibit filter with 0.
		/// </summary>
		internal FuzzyPIDRegulator
			(CalorimeterSupervisorServer supervisorServer) {
			this.supervisorServer = supervisorServer;
			calorimeterRPC = supervisorServer.calorimeterRPC;

			m_rawMaxFilter.filter(1.0, 0.0);
			m_meanMaxFilter.filter(1.0, 0.0);
			m_noiseMaxFilter.filter(1.0, 0.0);
			m_iTermInhibitFilter.Set(0.0);

			fast = new RegulationSetting(20.0, 1.0, 0.0, 0.0);
			slow = new RegulationSetting(3.0, 0.01, 0.0, 1.0);

			// Checked once. The Plain and Controlled paths branch on this cached flag.
			m_rpcImplementsSetRegulationTarget = 
			  calorimeterRPC.implements("SetRegulationTarget");
		}
		#endregion  


		/// <summary>
		/// start and stop only gate whether InputRaw sends regulation and whether hintFast acts.
		/// </summary>
		internal void start() {
		  if (started) return;
		  started = true;
		}

		internal void stop() {
		  if (!started) return;
		  started = false;
		}

		
		#region Properties

		/// <summary>
		/// Acts only on an actual change of mode.
		/// </summary>
		internal FeedbackMode Mode {
			get { return m_mode; }
			set {
				if (m_mode == value) return;
				m_mode = value;
				switch (m_mode) {
					case FeedbackMode.Regulated :
						// Clears the brace and resets the delta timer, so the first regulated
						// delta does not span time spent in another mode.
						m_remainingDurationBrace = 0.0;
						m_regulationDoubleTimer.reset();
						break;
					case FeedbackMode.Controlled :
						m_lastSentAgitation = null;
                        // Has to run after m_mode is assigned, because SetAgitation ignores calls
                        // outside Controlled mode. It starts the timeout window with zero
                        // agitation and no baseline.
                        SetAgitation(0.0, null);
						break;
					case FeedbackMode.Plain :
						break;
				}
			}
		}

		internal void setRegulationFlip(bool flip) {
			regulationFlip = flip;
		}

		internal void setThresholds(double mean, double stdDev, 
			double raw) {
			meanThreshold = mean;
			stdDevThreshold = stdDev;
			rawThreshold = raw;
		}

		internal double QualityTimeConstant {
			get { return m_qualityMonitor.QualityTimeConstant; }
			set { m_qualityMonitor.QualityTimeConstant = value; }
		}

		private bool IsInvalid(double val) {
			if (double.IsNaN(val) || double.IsInfinity(val)) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Throws on NaN or infinity. setPIDFast and setPIDSlow, by contrast, silently ignore such
		/// input.
		/// </summary>
		internal void SetPIDPlain(double p, double i, double d, double filter) {
			if (IsInvalid(p)) {
				throw new ArgumentException("Invalid parameter", "p");
			}
			if (IsInvalid(i)) {
				throw new ArgumentException("Invalid parameter", "i");
			}
			if (IsInvalid(d)) {
				throw new ArgumentException("Invalid parameter", "d");
			}
			if (IsInvalid(filter)) {
				throw new ArgumentException("Invalid parameter", "filter");
			}
			m_plainPIDSettings.pidParameters.Set(p, i, d);
			m_plainPIDSettings.inputFilter = filter;
		}

		/// <summary>
		/// Edits the shared fast setting in place. It is used at twitchyness or agitation 1.
		/// </summary>
		internal void setPIDFast(double p, double i, double d, 
			double filter) {
			if (IsInvalid(p) || IsInvalid(i) || IsInvalid(d) || 
				IsInvalid(filter)) {
				return;
			}
			fast.pidParameters.p = p;
			fast.pidParameters.i = i;
			fast.pidParameters.d = d;
			fast.inputFilter = filter;
		}

		/// <summary>
		/// Edits the slow setting in place. It is used at twitchyness or agitation 0.
		/// </summary>
		internal void setPIDSlow(double p, double i, double d, 
			double filter) {
			if (IsInvalid(p) || IsInvalid(i) || IsInvalid(d) || 
				IsInvalid(filter)) {
				return;
			}
			slow.pidParameters.p = p;
			slow.pidParameters.i = i;
			slow.pidParameters.d = d;
			slow.inputFilter = filter;
		}

		/// <summary>
		/// Applies the same time constant to all three max filters.
		/// </summary>
		internal void setMaxTimeConstant(double maxTimeConstant) {
			m_rawMaxFilter.setTimeConstant(maxTimeConstant);
			m_meanMaxFilter.setTimeConstant(maxTimeConstant);
			m_noiseMaxFilter.setTimeConstant(maxTimeConstant);
		}

		internal void setIInhibit(double timeConstant, double amplitude) {
			m_iTermInhibitFilter.setTimeConstant(timeConstant);
			iTermInhibitAmplitude = amplitude;
		}

		#endregion

		#region twitchyness calculation

		/// <summary>
		/// Only acts in Regulated mode after start. It sets the inhibit to 1 and sends full
		/// twitchyness at once; with the default amplitude of 10000, i is divided by 10001. It then
		/// holds twitchyness at 1 for duration.
		/// </summary>
		internal void hintFast(double duration) {
			if (m_mode != FeedbackMode.Regulated) return;
			if (started) {
				m_iTermInhibitFilter.Set(1.0);
				transmitRegulation(1.0, m_iTermInhibitFilter.Get());
				m_remainingDurationBrace = duration;
				try {
					// If this RPC call succeeds, hasTimeLastTransmit is cleared, so the next
					// transmitRegulation sends regardless of the interval. If it fails, the
					// exception is swallowed and the flag is left unchanged.
					calorimeterRPC.GetADRegister(0,0,0);
					hasTimeLastTransmit = false;
				} catch (Exception) {
				}
			}
		}

		internal void hintSlow() {
			if (m_mode != FeedbackMode.Regulated) return;
		}

		/// <summary>
		/// Clears the time origin. The first InputHeaterOutput sample sets it, and InputRaw adds
		/// heat-flow rows only after that.
		/// </summary>
		internal void BeginBaselineFit() {
			m_baselineSlopeFitter.beginFit();
			m_baselineOffsetFitter.beginFit();
			m_rawSlopeFitter.beginFit();
			m_rawOffsetFitter.beginFit();
			m_durationBaselineFit = 0.0;
			m_timeOriginBaselineFit = null;
			m_performBaselineFit = true;
		}

		/// <summary>
		/// Returns null if no fit is running or any fitter cannot solve. Once a fit is running, the
		/// call ends it either way.
		/// </summary>
		internal FeedbackBaseline EndBaselineFit(
			FeedbackBaselineFitMethod method, bool zeroPMeasured,
			bool modelHeatsink) {

			if (!m_performBaselineFit) return null;
			m_performBaselineFit = false;

			double[] offsetSlope = m_baselineSlopeFitter.solve();
			double[] offsetOffset = m_baselineOffsetFitter.solve();
			double[] rawSlope = m_rawSlopeFitter.solve();
			double[] rawOffset = m_rawOffsetFitter.solve();
			if (offsetSlope == null || offsetOffset == null ||
				rawSlope == null || rawOffset == null) {
				return null;
			}
			double? time2TemperatureInv = null;
			// When heatsink modelling is requested and parameters exist, the baseline carries the
			// inverse of the corrected DTBathToDTDt constant at the current time.
			if (modelHeatsink) {
				TemperatureDynamicsParameters par;
				par = supervisorServer.getTemperatureDynamicsParameters();
				if (par != null) {
					double time2Temperature =
						par.DTBathToDTDt.getCorrectedConstant(
						GaltaVan.Util.AbsTime.Now);
					time2TemperatureInv = 1.0 / time2Temperature;
				}
			}
			// The one-column fit gives the mean heat flow, which stands for the middle of the
			// window. Stepping back half the duration along the slope gives the value at the
			// origin. For example, mean 10, slope 0.2 and duration 100 give an intercept of 0.
			double outerIntercept = rawOffset[0];
			double outerSlope = rawSlope[1];
			double outputIntercept = outerIntercept - outerSlope * 
											   m_durationBaselineFit * 0.5;
			return new FeedbackBaseline(m_timeOriginBaselineFit.Value,
				outputIntercept, outerSlope,
				time2TemperatureInv);
		}

		/// <summary>
		/// Ignored outside Controlled mode. Each call restarts the ParameterTimeout window.
		/// </summary>
		internal void SetAgitation(double agitation,
			FeedbackBaseline baseline) {
			if (m_mode != FeedbackMode.Controlled) return;
			m_agitation = agitation;
			m_outputBaseline = baseline;
			m_pureBaseline = false;
			m_timeLastParameterSet = AbsTime.Now;
			m_hasTimeLastParameterSet = true;
		}

		/// <summary>
		/// Like SetAgitation, but marks pure baseline, so zero PID gains are sent while the target
		/// still follows the baseline.
		/// </summary>
		internal void SetPureBaseline(FeedbackBaseline baseline) {
			if (m_mode != FeedbackMode.Controlled) return;
			m_agitation = 0.0;
			m_outputBaseline = baseline;
			m_pureBaseline = true;
			m_timeLastParameterSet = AbsTime.Now;
			m_hasTimeLastParameterSet = true;
		}

		/// <summary>
		/// Linear blend: weight 0 gives val1 and weight 1 gives val2. For example, slow p 3 and
		/// fast p 20 at weight 0.5 give 11.5.
		/// </summary>
		private double interpolate(double val1, double val2, double weight) {
			return val1 * (1.0 - weight) + val2 * weight ;
		}

		private double Fix(double val) {
			if (val == 0) return this.nil;
			return val;
		}

		private double interpolate(double val1, double val2, double weight, 
			bool flip) {
			double temp = interpolate(val1, val2, weight);
			return Fix(flip ? -temp : temp);
		}

		/// <summary>
		/// Transmit the regulation
		/// </summary>
		/// <param name="twitchyness">The twitchyness in the range 0-1</param>
		private void transmitRegulation(double twitchyness, 
			double iTermInhibit) {
			// Clamped here as well, because hintFast calls this directly.
			twitchyness = DoubleUtilities.clamp(twitchyness, 0.0, 1.0);

			Util.PidParameters slowPID = slow.pidParameters;
			Util.PidParameters fastPID = fast.pidParameters;

			double p = interpolate(slowPID.p, fastPID.p, twitchyness, 
				regulationFlip);
			double it = interpolate(slowPID.i, fastPID.i, twitchyness, 
				regulationFlip);
			double d = interpolate(slowPID.d, fastPID.d, twitchyness, 
				regulationFlip);
			double filter = interpolate(slow.inputFilter, fast.inputFilter, 
				twitchyness);
			// The inhibit only scales the integral gain; p and d are sent as blended.
			double inhibitFactor = 1.0 + iTermInhibit * iTermInhibitAmplitude;
			double i = it / inhibitFactor;

			p = Fix(p);
			i = Fix(i);
			d = Fix(d);
			filter = Fix(filter);	
			double time = AbsTime.GetDoubleAbsoluteTime();
			bool transmit = false;
			// A rise in twitchyness is sent at once, and anything else waits for TransmitInterval.
			// For example, after sending 0.8 at time 100, a value of 0.5 at 101 is held back,
			// while 0.5 at 102.5 is sent.
			if (twitchyness > twitchLastTransmit) {
				transmit = true;
			} else if ((!hasTimeLastTransmit) ||
				(time - timeLastTransmit > TransmitInterval)) {
				transmit = true;
			}
			if (transmit) {
				try {
					calorimeterRPC.SetRegulationPID(0, p, i, d);
					calorimeterRPC.SetRegulationInputFilter(filter);
					// The bookkeeping follows both RPC calls, so a failure in either keeps the old
					// values and the next call retries.
					timeLastTransmit = time;
					hasTimeLastTransmit = true;
					twitchLastTransmit = twitchyness;
				} catch (RPCException) {
					// This just means the receiving application did not 
					// decode the message in time --- not a big problem.
				}
			}
			// Updated on every call, even when nothing was sent.
			m_qualityMonitor.InputFilterTimeConstant = filter;
		}

		/// <summary>
		/// Clamps the twitchyness of the PID regulator, transmits the
		/// resulting regulation and reports the twitchyness.
		/// </summary>
		private void SetRegulation(double time, double twitchyness, 
			double iTermInhibit) {
			// Clamps before reporting, so the supervisor sees the value actually used.
			twitchyness = DoubleUtilities.clamp(twitchyness, 0.0, 1.0);
			transmitRegulation(twitchyness, iTermInhibit);
			supervisorServer.ReportTwitchyness(time, twitchyness);
		}

		/// <summary>
		/// Sends the plain gains on every sample. It zeroes the target when the peer supports
		/// SetRegulationTarget.
		/// </summary>
		private void SetPlainRegulation(double time) {
			double p = m_plainPIDSettings.pidParameters.p;
			double i = m_plainPIDSettings.pidParameters.i;
			double d = m_plainPIDSettings.pidParameters.d;
			double filter = m_plainPIDSettings.inputFilter;
			calorimeterRPC.SetRegulationPID(0, p, i, d);
			if (m_rpcImplementsSetRegulationTarget) {
				calorimeterRPC.SetRegulationTarget(0.0);
			}
		}

		private void CalculateAndSetRegulatedRegulation(double time) {
			double delta = m_regulationDoubleTimer.delta(time);
			double sumQuality = m_meanMaxFilter.Get() + m_noiseMaxFilter.Get() +
				m_rawMaxFilter.Get();
			// The summed qualities range from 0 to 3, so twitchyness runs from −0.5 to 2.5 before
			// clamping. For example, qualities 0.2, 0.1 and 0.3 give 0.1.
			double twitchyness = (sumQuality - 0.5) * 1.0;
			double iTermInhibit = m_iTermInhibitFilter.Get();
			if (m_remainingDurationBrace > 0.0) {
				twitchyness = 1.0;
				m_remainingDurationBrace -= delta;
				if (m_remainingDurationBrace < 0.0) {
					m_remainingDurationBrace = 0.0;
				}
			}
			// Skips sending when either value is NaN or infinite.
			if (DoubleUtilities.IsValid(twitchyness) && 
				DoubleUtilities.IsValid(iTermInhibit)) {
				SetRegulation(time, twitchyness, iTermInhibit);
			}
		}

		/// <summary>
		/// Sends gains blended by agitation, or zero gains for a pure baseline, together with a
		/// target or offset taken from the baseline.
		/// </summary>
		private void TransmitControlledRegulation(double agitation, 
			bool pureBaseline, FeedbackBaseline baseline, double time) {
			m_lastSentAgitation = agitation;
			Util.PidParameters slowPID = slow.pidParameters;
			Util.PidParameters fastPID = fast.pidParameters;
			double p;
			double i;
			double d;
			if (pureBaseline) {
				double z = 0.0;
				p = z; i = z; d = z;
			} else {
				p = interpolate(slowPID.p, fastPID.p, agitation, regulationFlip);
				i = interpolate(slowPID.i, fastPID.i, agitation, regulationFlip);
				d = interpolate(slowPID.d, fastPID.d, agitation, regulationFlip);
			}
			double filter = interpolate(slow.inputFilter, fast.inputFilter, 
				agitation);
			double timeDelta = m_controlledPIDDeltaTimer.delta(time);
			PIDState state = m_currentPIDState;
			if (m_rpcImplementsSetRegulationTarget) {
				if (baseline != null) {
					if (state != null) {
						double? target = null; // for debugging

						// lastError recovers the measured input as the target minus pOutput/p.
						// pSensitiveDrift expresses the integral output in input units and moves
						// the target by that amount.
						if (state.p != 0.0 && m_lastTarget.HasValue) {
							double lastError = -state.pOutput /
                                            state.p + state.Target;
							double pSensitiveDrift = -state.iOutput /
                                                            state.p;
							double tempTarget = state.Target + 
                                                         pSensitiveDrift;
							double dtoutdp = baseline.EvaluateSlopeAtP(
							                             lastError);
							// Shifts the filter by the baseline slope at lastError times the
							// elapsed time, so the smoothed target moves along the baseline.
							m_targetFilt.shift(dtoutdp * timeDelta);
							double? newTarget = null;
							if (state.i != 0.0) {
								// Time constant of 5·p/i. For example, p 2 and i 0.1 give 100.
								double newTC = 
									5.0 * state.p / state.i;
									m_targetFilt.TimeConstant = newTC;
								newTarget = 
									m_targetFilt.filterAbsolute(
									tempTarget, time);
							}
							target = newTarget;
						}
						// With no previous target, p = 0 or i = 0, the target falls back to the
						// baseline at this time and the filter is reset to it.
						if (!target.HasValue) {
							target = baseline.Evaluate(time);
							m_targetFilt.Set(target.Value);
						}
						calorimeterRPC.SetRegulationPID(0, p, i, d);
						calorimeterRPC.SetRegulationTarget(target.Value);
						m_lastTarget = target;
					} else {
						calorimeterRPC.SetRegulationPID(0, 0.0, 0.0, 0.0);
						calorimeterRPC.SetRegulationTarget(0.0);
						calorimeterRPC.SetRegulationOffset(0.0);
						m_lastTarget = null;
						m_targetFilt.resetFilter();
					}
				} else {
					calorimeterRPC.SetRegulationPID(0, 0.0, 0.0, 0.0);
					calorimeterRPC.SetRegulationTarget(0.0);
					calorimeterRPC.SetRegulationOffset(0.0);
					m_lastTarget = null;
					m_targetFilt.resetFilter();
				}
			} else {
				// Without SetRegulationTarget on the peer, the baseline value is sent as a
				// regulation offset instead.
				double? target = null; // for debugging
				if (baseline != null) {
					target = baseline.Evaluate(time);
				}
				if (target.HasValue) {
					calorimeterRPC.SetRegulationPID(0, p, i, d);
					calorimeterRPC.SetRegulationOffset(target.Value);
				} else {
					calorimeterRPC.SetRegulationPID(0, p, i, d);
				}
			}
		}
		private void CalculateAndSetControlledRegulation(double time) {
			// Once ParameterTimeout has passed since the last set, the stored agitation and
			// baseline are dropped for this and later samples.
			if (m_hasTimeLastParameterSet) {
				AbsTime t = AbsTime.Now;
				if (t - m_timeLastParameterSet > ParameterTimeout) {
					m_hasTimeLastParameterSet = false;
				}
			}
			double agitation = 0.0;
			bool pureBaseline = false;
			if (m_hasTimeLastParameterSet) {
				pureBaseline = m_pureBaseline;
				if (!m_pureBaseline) {
					agitation = m_agitation;
				}
				FeedbackBaseline baseline = m_outputBaseline;
				double? output = null;
				if (baseline != null) {
					output = baseline.Evaluate(time);
				}
			}
			TransmitControlledRegulation(agitation, pureBaseline, 
				m_hasTimeLastParameterSet ? m_outputBaseline : null, time);
		}

		private void CalculateAndSetRegulation(double time) {
			switch (m_mode) {
				case FeedbackMode.Plain:
					SetPlainRegulation(time);
					break;
				case FeedbackMode.Regulated:
					CalculateAndSetRegulatedRegulation(time);
					break;
				case FeedbackMode.Controlled:
					CalculateAndSetControlledRegulation(time);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Per-sample order: quality monitor, raw max filter, quality report, mean and noise
		/// filters with inhibit decay, regulation, then the raw baseline fit. Regulation therefore
		/// sees the freshly updated filters.
		/// </summary>
		internal void InputRaw(double time, double heatFlow) {
			m_qualityMonitor.InputError(time, heatFlow);
			double absHeatFlow = Math.Abs(heatFlow);
			
			// Noise will be amplified exponentially by the max-filter, so we
			// need to turn off controls when the signal is washed out.
			// Use: a / (a + t)
			double rawQuality = absHeatFlow / (absHeatFlow + rawThreshold);

			m_rawMaxFilter.filterAbsolute(rawQuality, time);

			double mean = m_qualityMonitor.FilteredMean;
			double stdDev = m_qualityMonitor.FilteredStdDev;
			supervisorServer.ReportQuality(time, mean, stdDev);
			double absMean = Math.Abs(mean);
			// Noise will be amplified exponentially by the max-filter, so we
			// need to turn off controls when the signal is washed out.
			// Use: a / (a + t)
			double meanQuality = absMean / (absMean + meanThreshold);
			double noise = stdDev / (stdDev + stdDevThreshold);

			if (DoubleUtilities.IsValid(meanQuality) && 
				DoubleUtilities.IsValid(noise)) {
				m_meanMaxFilter.filterAbsolute(meanQuality, time);
				m_noiseMaxFilter.filterAbsolute(noise, time);
				// Feeding 0 makes the inhibit set by hintFast decay with its time constant.
				m_iTermInhibitFilter.filterAbsolute(0.0, time);
			}

			if (started) {
				CalculateAndSetRegulation(time);
			}
			// Raw rows share the time origin set by the heater samples, so the raw and heater fits
			// line up.
			if (m_performBaselineFit && m_timeOriginBaselineFit.HasValue) {
				m_tmpLine1[0] = 1;
				m_rawOffsetFitter.addLine(m_tmpLine1, heatFlow);
				m_tmpLine2[0] = 1;
				m_tmpLine2[1] = time - m_timeOriginBaselineFit.Value;
				m_rawSlopeFitter.addLine(m_tmpLine2, heatFlow);
			}
		}

		/// <summary>
		/// The state is kept only in Controlled mode. Otherwise it is cleared, so stale values are
		/// not reused after a mode change.
		/// </summary>
		internal void InputPIDState(double time, double p, 
			double i, double d, double pOutput, double iOutput, 
			double target) {
			if (m_mode == FeedbackMode.Controlled) {
				m_currentPIDState = new PIDState(p, i, pOutput, iOutput, 
					target);
			} else {
				m_currentPIDState = null;
			}
		}

		/// <summary>
		/// The first heater sample sets the time origin. The duration ends at the latest heater
		/// sample and is used by EndBaselineFit to find the mid-window shift.
		/// </summary>
		private void FeedBaselineFitter(double time, double P_heater){
			if (m_performBaselineFit) {
				if (!m_timeOriginBaselineFit.HasValue) {
					m_timeOriginBaselineFit = time;
				}
				m_tmpLine1[0] = 1;
				m_baselineOffsetFitter.addLine(m_tmpLine1, P_heater);
				m_tmpLine2[0] = 1;
				m_tmpLine2[1] = time - m_timeOriginBaselineFit.Value;
				m_baselineSlopeFitter.addLine(m_tmpLine2, P_heater);
				m_durationBaselineFit = time - m_timeOriginBaselineFit.Value;
			}
		}

		internal void InputHeaterOutput(double time, double P_heater) {
			if (m_performBaselineFit) {
				FeedBaselineFitter(time, P_heater);
			}
		}

		#endregion

	}
}
