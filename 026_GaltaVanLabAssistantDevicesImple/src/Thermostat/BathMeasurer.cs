using System;
using System.Collections;
using System.Collections.Generic;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Keeps track of the bath temperature using RT calibration,
	/// RC filters and a drift-mode integrator.
	/// </summary>
	public class BathMeasurer {

		/// <summary>
		/// The inherent time constant of the bath.
		/// </summary>
		public const double BATH_TEMPERATURE_TIME_CONSTANT = 60;

		/// <summary>
		/// Default time constant, in seconds, for both noise measurers that yield the reported RT
		/// standard deviations; setStdDevTau can replace it at run time.
		/// </summary>
		private const double stdDevTimeConstant = 60; // For internal integral calc and reporting StdDevs. Fixed

		private const double postDetectorAdSafetyMargin = 0.25; // With GH13 this used to be 0.07. It appears to have changed. 

		// For gain = 2000, 125uA:
		// 5V corresponds to 125uA / 2000 * 32768 * ((2000 - x) / 2000) * R * 2^24 / 2.5 = 5 = R*2^24 * 1/film * (2000 - x) / 2000, where x is offset AD
		// => (5/(25 * 65536) * 2000 = (2000-x)/film
		// => film = 0.0000125 * 2000 / (2000 - x)
		// => x = (0.0000125 - 5/(25 * 65536)) * 2000 = 
		// film=2.5/65536*(1-2000/(2000-x))
		private const double ad24ToFloat = 5.96046447753906300000e-08; // Was 1 / 2^24

		// in case of film readback we don't want to have shortcircuits in the middle, so default offset is at 0.5 here
		private const double postDetectorDefaultAdOffset = 0.5;	// Use default because we don't know what current is going into the ADs

		/// <summary>
		/// Full-scale AD span in volts; postDetectorAdToU and postDetectorAd24ToU are derived from
		/// it in the gain callback.
		/// </summary>
		private const double postDetectorAdSpan = 5; // We will always have 5V anyway
		
		// For the slower feedback we'd get after hot flashes, auto-resetting the coupler tau actually throws us off track
		// because the heater has now little relation to the sensors...
		private const double SPED_UP_TIMECONSTANT = 60;

		private const bool HackResetEnabled = true;

		private BathSupervisorServer server;
		private SimpleRtCalibrator3 rtCalibrator;
		private RtIntegrator driftModeIntegrator;
		private DiffCoupler driftDiffCoupler;

		private RCFilter rtTFilter = new RCFilter(BATH_TEMPERATURE_TIME_CONSTANT);
		private double lastRtT;
		private AbsTime timeRtTFilter;

		// This number depends on the measurement delay times from the TAM.
		// Normally, this number is used to make sure we actually have good
		// measurements when we enable the coupler.
		private int ignoreChunks;

		/// <summary>
		/// Fraction of the AD range treated as zero volts. 0.5 matches the initial
		/// postDetectorAd24Offset of 2^23.
		/// </summary>
		private double postDetectorAdOffset = 0.5;	// should we call this ad23Offset?

		private double postDetectorGain = postDetectorDefaultGain;
		private double postDetectorAdToU = 5 / postDetectorDefaultGain;
		/// <summary>
		/// With an offset of 2^23, a 24-bit reading of 2^23 + 2^22 gives 2^22 * 5 * 2^-24 / gain =
		/// 1.25 / gain volts.
		/// </summary>
		private double postDetectorAd24ToU = postDetectorAdSpan * ad24ToFloat / postDetectorDefaultGain;	// Optimization of previous
		private double postDetectorAd24Offset = (1 << 23); // = postDetectorOffsetAd(50%) * (1 << 24)
		
		private bool hasGain;
		private bool hasGoodRts;
		private bool hasHadBadReadouts;

		private bool hasCouplerTau;
		private double couplerTau;
		private double maxCouplerTau;

		private SpikeFilter uRtSpikeFilter = new SpikeFilter(0.000125);	// a jump of 0.125 mV will be clamped. 
		private bool uRtSpikeFilterEnabled = true;

		/// <summary>
		/// True if the soft regulator should not dynamically tune its coupler parameter. Instead,
		/// a constant coupler tightness should be used. This is useful during hot flashes as
		/// we don't heat up much and the regulator might adjust its tightness due to that.
		/// </summary>
		private bool isDriftMode;

		private bool isSpeedupEnabled;

		private RCFilter ptTFilter = new RCFilter(BATH_TEMPERATURE_TIME_CONSTANT);

		private DoubleDelta stdDevTimeDelta = new DoubleDelta();
		private NoiseMeasurer stdDevMeasurerRtT = new NoiseMeasurer(stdDevTimeConstant);
		private NoiseMeasurer stdDevMeasurerFilteredRtT = new NoiseMeasurer(stdDevTimeConstant);
		private EventTimer rtReportTimer = new EventTimer(2);

		private ILogger logger;
		private BathListener bathListener;
		
		/// <summary>
		/// Every object in this list suppresses the speedup and max-tau limits on the coupler tau
		/// and drops the AD railing margin to zero. A duplicate add needs an equal number of
		/// removes.
		/// </summary>
		private ArrayList softResetInhibits = new ArrayList();

		// Old firmware (<65573) gets a one-time RT AD reset shortly after the first readings.
		private bool shouldHackReset = false;
		private bool hasTimeHackReset;
		private bool hasDoneHackReset;
		private double timeHackReset;


		/// <summary>
		/// Type initializers run in textual order, so the instance initializers above read this
		/// static only after it is set.
		/// </summary>
		private static readonly double postDetectorDefaultGain = BoardRevUtil.GetNanoApproxLowGain(null);


		/// <summary>
		/// Construct a new bath temperature measurer.
		/// </summary>
		/// <param name="server">The server we belong to.</param>
		internal BathMeasurer(BathSupervisorServer server, ILogger logger) {
			this.server = server;
			this.logger = logger;
			bathListener = new BathListener(this);
			rtCalibrator = new SimpleRtCalibrator3(server);

			// Reads the regulator's RPC version once at construction; lower versions get one RT AD
			// reset about 10 seconds after the first RT step.
			if (server.bathRegulator.getExtensiveRPCInfo().version < 65573) {
				shouldHackReset = true;
			}
		}

		internal void start() {
			driftModeIntegrator = new RtIntegrator(server.GainSelector);
			driftDiffCoupler = new DiffCoupler(driftModeIntegrator);
			server.bathRegulator.addListener(bathListener);
		}

		internal void stop() {
			server.bathRegulator.removeListener(bathListener);
		}

		internal ILogger Logger { get { return logger; } set { logger = value; } }

		private class BathListener : TAM3BathRegulatorAdapter {
			private BathMeasurer owner;

			internal BathListener(BathMeasurer owner) {
				this.owner = owner;
			}

			/// <summary>
			/// A gain change invalidates the unit conversion and the earlier readings. The next two
			/// chunks are dropped and hasGoodRts stays false until a finite temperature is
			/// produced.
			/// </summary>
			public override void setPostDetectorRtGainCallback(double _time, bool hi, double gain, double adOffset) {
				owner.postDetectorAdOffset = adOffset;
				owner.postDetectorGain = gain;
				owner.postDetectorAdToU = postDetectorAdSpan / gain;

				// Recomputes the cached offset and scale together with the gain, so
				// convertPostDetectorAdToU stays consistent with the new gain.
				owner.postDetectorAd24Offset = owner.postDetectorAdOffset * (1 << 24);
				owner.postDetectorAd24ToU = postDetectorAdSpan * ad24ToFloat / owner.postDetectorGain;

				owner.rtCalibrator.setGain(hi);
				owner.ignoreChunks = 2;
				owner.hasGain = true;
				owner.hasGoodRts = false;
			}

			private double getAdAvg(int ad0, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7) {
				double result = (((double)ad0 + ad1 + ad2 + ad3 + ad4 + ad5 + ad6 + ad7) / 8);
				return result;
			}

			public override void postDetectorDynCalData(double time,
			                                            int heater0, int post0,
			                                            int heater1, int post1,
			                                            int heater2, int post2,
			                                            int heater3, int post3,
			                                            int heater4, int post4,
			                                            int heater5, int post5,
			                                            int heater6, int post6,
			                                            int heater7, int post7)
			{
				// Marks the time of this dyn-cal chunk; postDetectorRt then skips readings
				// arriving close to it, so the same interval is not stepped twice.
				owner.rtReportTimer.trigEvent(time);
					
				if ( owner.ignoreChunks > 0) {
					// ignore a few chunks in case of gain switching
					owner.ignoreChunks--;
					return;
				}

				// Without a gain callback the AD-to-volt scale is only the default, so chunks are
				// dropped until the first gain arrives.
				if (!owner.hasGain) {
					//we don't KNOW how to calibrate unless we have gotten the gain yet
					return;
				}

				if (owner.server.GainSelector.IsShortCircuiting) {
					return;
				}
				// The eight post-detector samples are averaged into one reading. ad is that
				// average as a fraction of the 24-bit range, which the railing check in stepRt
				// uses.
				double refAd24 = getAdAvg(post0, post1, post2, post3, post4, post5, post6, post7);
				double ad = refAd24 * ad24ToFloat;
				double u = owner.convertPostDetectorAdToU(refAd24);

				owner.stepRt(time, ad, u);
			}

			public override void postDetectorRt(double time, double ad, double u) {
				if (owner.rtReportTimer.isEventRecent(time)) {
					return;
				}
							
				if (owner.ignoreChunks > 0) {
					// ignore a few chunks in case of gain switching
					owner.ignoreChunks--;
					return;
				}

				if (owner.server.GainSelector.IsShortCircuiting) {
					return;
				}

				owner.stepRt(time, ad, u);
			}
		}

		internal void setCouplerTau(double couplerTau) {
			this.couplerTau = couplerTau;
			hasCouplerTau = true;
			propagateCouplerTau();
		}

		private void propagateCouplerTau() {
			if (!hasCouplerTau) {
				return;
			}

			double tau = couplerTau;

			// While any soft-reset inhibit is held, the caller's tau is passed through unchanged.
			// The speedup value and the max-tau cap apply only when no inhibits are held.
			if (softResetInhibits.Count == 0) {
				if (isSpeedupEnabled) {
					tau = SPED_UP_TIMECONSTANT;
				}
				// A maxCouplerTau of zero or below means no cap.
				if (maxCouplerTau > 0 && tau > maxCouplerTau) {
					tau = maxCouplerTau;
				}
			}
			rtCalibrator.CouplerTau = tau;
		}

		internal void setStdDevTau(double stdDevTau) {
			stdDevMeasurerRtT.setTimeConstant(stdDevTau);
			stdDevMeasurerFilteredRtT.setTimeConstant(stdDevTau);
		}

		internal void trigFullReset() {
			rtCalibrator.trigFullReset();
		}

		internal void trigSoftReset() {
			rtCalibrator.trigSoftReset();
		}

		internal void setEnableTrainer(bool enable) {
			rtCalibrator.setTrainingEnabled(enable);
		}

		/// <summary>
		/// When enabled, the coupler tau is limited to a fixed, faster time constant
		/// unless soft reset inhibits are in effect.
		/// </summary>
		internal bool SpeedupEnable { 
			get {
				return isSpeedupEnabled;
			}
			set {
				if (value == isSpeedupEnabled) {
					return;
				}
				isSpeedupEnabled = value;
				propagateCouplerTau();
			}
		}

		internal double MaxCouplerTau {
			get {
				return maxCouplerTau;
			}
			set {
				maxCouplerTau = value;
				propagateCouplerTau();
			}
		}

		internal bool SpikeFilterEnable {
			get {
				return uRtSpikeFilterEnabled;
			}
			set {
				uRtSpikeFilterEnabled = value;
			}
		}

		internal double BathTemperatureFilterTimeConstant {
			get {
				return rtTFilter.TimeConstant;
			}
		}

		/**
		 * We will later wait for a push, which will guide us.
		 */
		internal void dbgTestShift() {
			rtCalibrator.shift();
		}

		/**
		 * Provides the estimated current temperature.
		 */
		internal double getTemperature() {
			lock(this) {
				return rtCalibrator.estimateTemperature();
			}
		}

		/**
		 * Provides the temperature, lowpass filtered at BATH_TEMPERATURE_TIME_CONSTANT = 60 seconds,
		 * extrapolated from the last RT reading to the given time.
		 */
		internal double getBathTemperature(AbsTime time) {
			// Without a valid request time or a valid time of the last RT, the plain filter output
			// is returned with no extrapolation.
			double bathTemperature = rtTFilter.Get();

			if (!time.Valid || !timeRtTFilter.Valid) {
				return bathTemperature;
			}

			double tRT = lastRtT;
			// Never extrapolate more than +/-20 seconds.
			double deltaTime = (time.ToDouble() - timeRtTFilter.ToDouble());
			const double maxTime = 20;

			if (deltaTime > maxTime)
				Console.WriteLine("deltaTime > " + maxTime + ": " + deltaTime + " <BathMeasurer.getBathTemperature>");
			if (deltaTime < -maxTime)
				Console.WriteLine("deltaTime < -" + maxTime + ": " + deltaTime + " <BathMeasurer.getBathTemperature>");

			deltaTime = DoubleUtilities.clamp(deltaTime, -maxTime, +maxTime);
			// A first-order RC filter moves at (input - output) / tau. Example: filter 25.000,
			// last RT 25.006, tau 60 gives 0.0001 K/s, so 10 s ahead adds 0.001 K.
			double derivative = (tRT - bathTemperature) / rtTFilter.TimeConstant;
			double result = bathTemperature + derivative * deltaTime;

			return result;
		}

		internal double getRtUOffset() {
			return rtCalibrator.getRtUOffset();
		}

		internal bool getHasGoodRt() {
			return hasGoodRts;
		}

		internal void addSoftResetInhibit(object _object) {
			softResetInhibits.Add(_object);
			propagateCouplerTau();
		}
	
		internal void removeSoftResetInhibit(object _object) {
			softResetInhibits.Remove(_object);
			propagateCouplerTau();
		}

		internal bool hasSoftResetInhibits() {
			return softResetInhibits.Count > 0;
		}

		internal void clearHasHadBadReadouts() {
			hasHadBadReadouts = false;
		}
	
		internal bool getHasHadBadReadouts() {
			return hasHadBadReadouts;
		}

		internal bool DriftModeEnable {
			get { return isDriftMode; }
			set {
				isDriftMode = value;
				driftModeIntegrator.setEnabled(value);
			}
		}

		internal bool DriftModeDiffCouplerEnable {
			get { return driftDiffCoupler.Enabled; }
			set { driftDiffCoupler.Enabled = value; }
		}

		internal DynamicParameters getDynamicParameters() {
			if (isDriftMode) {
				return driftModeIntegrator.getDynamicParameters();
			} else {
				return rtCalibrator.getDynamicParameters();
			}
		}

		internal SimpleRtCalibrator3 getRtCalibrator() {
			return rtCalibrator;
		}

		internal RtIntegrator getDriftModeIntegrator() {
			return driftModeIntegrator;
		}

		internal DiffCoupler getDriftDiffCoupler() {
			return driftDiffCoupler;
		}

		/// <summary>
		/// intAd24 is a raw 24-bit count, not a fraction. The offset is also in counts.
		/// </summary>
		private double convertPostDetectorAdToU(double intAd24) {
			return (intAd24 - postDetectorAd24Offset) * postDetectorAd24ToU;	// This is apparently called often
		}

		/// <summary>
		/// Filter and noise updates happen even when reporting fails. RPC errors are swallowed, so
		/// a dropped report does not interrupt the RT step.
		/// </summary>
		private void reportTemperature(double temperature, double time) {
			double filtT = rtTFilter.filterAbsolute(temperature, time);
			AbsTime realTime = server.ToAbsTime(time);
			timeRtTFilter = realTime;
			lastRtT = temperature;

			double tSample = server.getTargetTemperature(time);

			// Both noise figures measure deviation from the target temperature, not from the mean.
			double stdDev = stdDevMeasurerRtT.inputAbsolute(temperature - tSample, time);
			double filtStdDev = stdDevMeasurerFilteredRtT.inputAbsolute(filtT - tSample, time);

			try {
				server.reportRtT(time, temperature);
				server.reportBathT(time, filtT);
				server.ReportStdDev(time, stdDev, filtStdDev);
			} catch (RPCException) {}
		}

		private void stepRt(double time, double adRt, double uRt) {
			bool hackReset = false;
			lock(this) {
				// Note: Applying the spike filter in the RT collector would be more efficient
				if (uRtSpikeFilterEnabled) {
					double filteredUrt = uRtSpikeFilter.Filter(uRt);
					// Spikes within 10 seconds of a gain switch are still clamped but not logged.
					if (filteredUrt != uRt && !server.GainSelector.DidSwitchGainRecently(10)) {
						if (logger != null) logger.Warn("BathMeasurer: uRt Spike rejected. uRt: " + uRt + " adRt:" + adRt);
					}
					uRt = filteredUrt;
				}

				// RT integrator, needed for drift mode
				driftModeIntegrator.inputURt(time, uRt);
				driftDiffCoupler.inputURt(time, uRt);

				double adMargin = postDetectorAdSafetyMargin;

				if (softResetInhibits.Count != 0) {
					adMargin = 0; // allow railing if soft-reset inhibits are in effect (as during hot-flash)
				}

				// adRt is the fraction of AD range. With margin 0.25, readings at or below 0.25 or
				// at or above 0.75 count as railing. With margin 0, only the exact ends do.
				bool tooHigh = (adRt <= adMargin);
				bool tooLow = (adRt >= (1 - adMargin));

				// A railing post detector AD triggers a soft reset of the RT calibrator.
				if (tooHigh || tooLow) {
					rtCalibrator.trigSoftReset();
					hasHadBadReadouts = true;
				}
				/* Normal case */

				rtCalibrator.stepRt(uRt, time);

				double reportedTemperature;

				if (isDriftMode) {
					reportedTemperature = driftModeIntegrator.getRtT(); // Extra-smooth, uses energy integrator
				} else {
					reportedTemperature = rtCalibrator.estimateTemperature();
				}
				// A NaN or infinite estimate is neither reported nor marks the RT as good.
				if (!double.IsNaN(reportedTemperature) && !double.IsInfinity(reportedTemperature)) {
					hasGoodRts = true;
					reportTemperature(reportedTemperature, time);
				}
				
				if (!hasDoneHackReset && shouldHackReset) {
					// Old firmware: reset the RT AD once, 10 seconds after the first reading.
					if (!hasTimeHackReset) {
						timeHackReset = time + 10; // 10 seconds
						hasTimeHackReset = true;
					}
					if (time > timeHackReset) {
						hasDoneHackReset = true;
						hackReset = true;
					}
				}
			}

			// The RPC call is made outside the lock, and only if the regulator implements it.
			if (hackReset && server.bathRegulator.implements("ResetRTAD")) {
					server.bathRegulator.ResetRTAD(true);
			}
		}
		
		/// <summary>
		/// This is the main calibration method for the PT sensor.
		/// Every time we push the PT we guide the RT to track temperature too.
		/// </summary>
		internal void pushToPt(double time, double ptT) {
			double filtPt = ptTFilter.filterAbsolute(ptT, time);
			
			server.ReportFilteredPtT(time, filtPt);

			double reportURtOffset;
			DynamicParameters reportDynamicParameters;
			lock(this) {
				driftModeIntegrator.inputPtT(time, ptT);
				driftDiffCoupler.inputPtT(time, ptT);

				// When stepPt returns true, hasGoodRts is cleared. Outside drift mode, the PT
				// value itself is reported as the RT temperature for this step.
				if (rtCalibrator.stepPt(ptT, time)) {
					hasGoodRts = false;
					if (!isDriftMode) {
						reportTemperature(ptT, time); // Hack.
					}
				}

				if (isDriftMode) {
					reportURtOffset = driftModeIntegrator.getUOffset();
				} else {
					reportURtOffset = rtCalibrator.getRtUOffset();
				}
				if (!double.IsNaN(reportURtOffset)) {
					try {
						server.ReportRtUOffset(time, reportURtOffset);
					} catch (RPCException) {}
				}

				if (isDriftMode) {
					reportDynamicParameters = driftModeIntegrator.getDynamicParameters();
				} else {
					reportDynamicParameters = rtCalibrator.getDynamicParameters();
				}
				if (reportDynamicParameters != null) {
					server.ReportPostDetectorDynEstimate(time, reportDynamicParameters.seebeck, reportDynamicParameters.tau);
				}
				if (hasCouplerTau) {
					server.ReportCouplerTau(time, rtCalibrator.CouplerTau);
				}
			}
		}
	}

	/// <summary>
	/// Clamps a single jump larger than maxDelta by returning the last accepted value. The first
	/// sample is compared against 0.
	/// </summary>
	internal class SpikeFilter {
		private double maxDelta;
		private double lastReadout;
		private double lastGoodReadout;
		private bool isCalm = true;

		internal SpikeFilter(double maxDelta) {
			this.maxDelta = maxDelta;
		}

		public double Filter(double val) {
			double delta = Math.Abs(val - lastReadout);
			bool ok = true;

			if (delta <= maxDelta) {
				isCalm = true;
			} else {
				// Only the first large jump after a calm period is rejected. A further large jump
				// sets isCalm false, and later large jumps are then accepted until a small step
				// restores calm.
				if (isCalm) {
					ok = false;
					double delta2 = Math.Abs(val - lastGoodReadout);
					double delta3 = Math.Abs(lastGoodReadout - lastReadout);
					if ((delta3 > maxDelta) && (delta3 > maxDelta)) {
						isCalm = false;
					}
				}
			}
			if (ok) {
				lastGoodReadout = val;
			}
			lastReadout = val;
			return lastGoodReadout;
		}
	}

	/**
	 * Overrides the gain and switches the post detector bit mux for a while to reset the AD,
	 * then restores the bit mux and triggers a full RT reset.
	 */
	class ADResetter {
		private const int NUM_DATA_BEFORE_RESET = 1;
		private const double DURATION_SHORT_CIRCUIT = 60;
		private const double DURATION_RELEASE = 20;

		/// <summary>
		/// Sequence: after NUM_DATA_BEFORE_RESET inputs, switch the bit mux, hold it for 60 s,
		/// restore it, wait 20 s, then restore state and do a full RT reset.
		/// </summary>
		private BathSupervisorServer server;
		private bool isActive;
		private int countdown;
		private bool hasTimeStart;
		private double timeStart;
		private bool hasTimeRelease;
		private double timeRelease;

		internal ADResetter(BathSupervisorServer server) {
			this.server = server;
		}

		internal void startReset() {
			// The gain override stays in place until restoreState. abortReset does nothing unless
			// a reset is active.
			server.GainSelector.addOverride(this, false);

			isActive = true;
			hasTimeStart = false;
			hasTimeRelease = false;
			countdown = NUM_DATA_BEFORE_RESET;
		}

		internal void restoreState() {
			try {
				server.bathRegulator.dbgSetPostDetectorBitMux(0x6C8B);  
			} catch (RPCException) {}
			server.GainSelector.removeOverride(this);

			server.BathMeasurer.trigFullReset();

			isActive = false;
		}

		internal void abortReset() {
			if (!isActive) {
				return;
			}
			restoreState();
		}

		private void done() {
			restoreState();
		}

		internal void input(double time, double ad) {
			if (!isActive) {
				return;
			}

			if (countdown > 0) {
				countdown--;
				return;
			}

			if (!hasTimeStart) {
				timeStart = time;
				hasTimeStart = true;
				try {
					server.bathRegulator.dbgSetPostDetectorBitMux(0x932D);  
				} catch (RPCException) {}
				return;
			}
			if (hasTimeRelease) {
				if (time - timeRelease > DURATION_RELEASE) {
					done();
					return;
				}
			} else {
				if (time - timeStart > DURATION_SHORT_CIRCUIT) {
					hasTimeRelease = true;
					timeRelease = time;
					try {
						server.bathRegulator.dbgSetPostDetectorBitMux(0x6C8B);  
					} catch (RPCException) {}
				}
			}
		}
	}
}
