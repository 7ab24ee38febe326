/*
 * Switches a calorimeter's twin AD amplifier between a fixed high gain of 10000 and a low gain
 * read from the persistent loGainData set. A nested listener gets readouts from the RPC object,
 * merges differential readings and side powers converted to AD into the fresh value furthest from
 * mid-scale 0.5, and passes that to processAd. processAd runs the initial short-circuit procedure
 * while it is active and skips readouts during a countdown after each gain request. It then
 * applies auto, forced-high or forced-low mode, and registered overrides outrank setMode. start
 * must run before readouts are needed; stop unregisters the listener.
 */
using System;
using System.Collections;

using GaltaVan.Util;

using GaltaVan.DataSets;
using GaltaVan.InstrumentInterfaces.Core;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {

	internal class GainSelector {
		
		public const int MODE_AUTO = 0;
		public const int MODE_HI = 1;
		public const int MODE_LO = 2;
		
		/// <summary>
		/// Bit mux value restored when the short-circuit procedure ends.
		/// </summary>
		internal const int BitMuxDifferentialLoGain = 0x6c8b;

		/// <summary>
		/// Auto mode leaves high gain when the merged AD is below 0.1 or above 0.9.
		/// </summary>
		private double unstabilityMargin = 0.1;
		/// <summary>
		/// Auto mode enters high gain only if the reading, projected to high gain by isStable, lies
		/// strictly between 0.3 and 0.7.
		/// </summary>
		private double stabilityMargin = 0.3;
		/// <summary>
		/// IsSeparateOutOfRange reports true for a separate AD below 0.05 or above 0.95.
		/// </summary>
		private double outOfRangeMargin = 0.05;
		/// <summary>
		/// A stored reading this old or older, in readout time units, drops out of the merged
		/// maximum.
		/// </summary>
		private static int MAX_COLLECT_INTERVAL = 10;
		/// <summary>
		/// Number of readouts processAd skips after InitiateSetGain; the gain callback can end the
		/// wait early.
		/// </summary>
		private static int CHANGE_TIMEOUT = 30;
		/// <summary>
		/// Auto mode needs 60 consecutive stable readouts to go up but only 2 consecutive unstable
		/// ones to go down, so it drops fast and climbs slowly.
		/// </summary>
		private int nNeededStableReadouts = 60;
		private int nNeededUnstableReadouts = 2;

		/// <summary>
		/// A short circuit ends once readings stay within ±0.05, on the u_ST scale, for more than 5
		/// time units.
		/// </summary>
		private const double ShortCircuitZeroThreshold = 0.05;
		private const double ShortCircuitZeroDuration = 5.0;
		private CalorimeterServerDevice device;
		private TAM4CalorimeterRPC calorimeterRPC;
		private DataSet calorimeterData;
		private DataSet adCoefficients;

		private int mode;
		private bool isCurrentGainHi;
		private bool isWantedGainHi;
		private int nUnstableReadouts;
		private int nStableReadouts;
		private int changeCountdown;
		/// <summary>
		/// Starts true with a zero countdown, so the first readout only clears it and is still
		/// processed normally.
		/// </summary>
		private bool isGainBeingChanged = true;
		
		private bool isPerformingShort;
		/// <summary>
		/// Stays true after a short ends until a readout gets past the change countdown, so
		/// IsShortCircuiting also covers that period.
		/// </summary>
		private bool wasPerformingShort;
		/// <summary>
		/// Time of the first readout in the current run of near-zero readings; Undefined when no
		/// run is open.
		/// </summary>
		private DoubleEx timeFirstZeroReadout;

		/// <summary>
		/// Objects that force a gain. Any high-gain entry beats any low-gain entry, and either
		/// beats mode.
		/// </summary>
		private ArrayList hiGainOverrides = new ArrayList();
		private ArrayList loGainOverrides = new ArrayList();

		private Listener listener;

		/// <summary>
		/// The listener is created here but registered only in start.
		/// </summary>
		internal GainSelector(CalorimeterServerDevice device) {
			this.device = device;
			this.calorimeterRPC = device.calorimeterRPC;
			this.calorimeterData = device.calorimeterData;

			listener = new Listener(this);
		}

		public void start() {
			try {
				// A missing coefficient set is reported through Unexpected.exception, and start
				// carries on.
				adCoefficients = calorimeterData.getDataSet("persistentData.publicData.adCoefficients");
			}
			catch (DataSetException ex) {
				Unexpected.exception(ex);
			}

			// Local state assumes low gain before the request; an RPCException is ignored and both
			// flags stay low.
			isCurrentGainHi = false;
			isWantedGainHi = false;
			try {
				DataSet loGainData = calorimeterData.getDataSet("persistentData.publicData.adCoefficients.loGainData");
				double gain = loGainData.getRawFloat("gain");
				double adAdditionalOffset = loGainData.getRawFloat("adAdditionalOffset");
				calorimeterRPC.SetTwinAdGain(false, gain, adAdditionalOffset);
			}
			catch (RPCException) {
			}
			catch (DataSetException ex) {
				Unexpected.exception(ex);
			}

			calorimeterData.setBoolean("volatileData.publicData.stateData.isHiGain", false);
			calorimeterData.setBoolean("volatileData.publicData.stateData.isPerformingInitialShortCircuit", false);

			nStableReadouts = 0;

			// Registered last so that processAd sees no readout before the state above has been
			// reset.
			calorimeterRPC.addListener(listener);
		}

		public void stop() {
			calorimeterRPC.removeListener(listener);
		}

		public void setMode(int mode) {
			this.mode = mode;
		}
		
		public void addOverride(object _object, bool hiGain) {
			// Removing first keeps each object in at most one list, so adding it again with the
			// other flag moves it.
			removeOverride(_object);
			if (hiGain)
				hiGainOverrides.Add(_object);
			else
				loGainOverrides.Add(_object);
		}

		public void removeOverride(object _object) {
			hiGainOverrides.Remove(_object);
			loGainOverrides.Remove(_object);
		}

		internal void InitiateShortcircuitProcedure() {
			// The inhibit is keyed by this instance and removed again in
			// TerminateInitialShortCircuit.
			device.SupervisorServer.AddRegulationResendInhibit(this);
			timeFirstZeroReadout = DoubleEx.Undefined;
			isPerformingShort = true;
			wasPerformingShort = true;
			// Uses differential measurement and a separate bit mux while the short runs; processAd
			// ends the procedure once readings stay near zero.
			calorimeterRPC.SetDifferentialMeasurement(true);
			calorimeterRPC.SetBitMux(0x938d);
			calorimeterData.setBoolean("volatileData.publicData.stateData.isPerformingInitialShortCircuit", true);
		}

		internal void TerminateInitialShortCircuit() {
			// Does nothing unless a short is running, so a second call has no effect.
			if (!isPerformingShort)
				return;

			calorimeterRPC.SetBitMux(BitMuxDifferentialLoGain);
			// Must be cleared before InitiateSetGain, because setGain returns without acting while
			// isPerformingShort is true.
			isPerformingShort = false;
			// Requests again the gain the selector last held, with a fresh change countdown.
			InitiateSetGain(isCurrentGainHi);						
			device.SupervisorServer.RemoveRegulationResendInhibit(this);
			calorimeterData.setBoolean("volatileData.publicData.stateData.isPerformingInitialShortCircuit", false);
		}

		internal bool IsShortCircuiting
		{
			get {
				return isPerformingShort || wasPerformingShort;
			}
		}


		/// <summary>
		/// Ratio of the fixed high gain to the device's approximate low gain; for example, a low
		/// gain of 100 gives 100.
		/// </summary>
		private double ApproxHiGainOverLowGain {
			get {
				double lo = device.ApproxLoGain;
				return 10000f / lo;
			}
		}

		public bool getIsWantedGainHi() {
			return isWantedGainHi;
		}

		/// <summary>
		/// Any high override wins, then any low override; otherwise the mode set by setMode
		/// applies.
		/// </summary>
		private int getInternalMode() {
			if (hiGainOverrides.Count > 0)
				return MODE_HI;
			if (loGainOverrides.Count > 0)
				return MODE_LO;
			return mode;
		}
		
		/// <summary>
		/// For example, 0.95 counts as unstable and 0.5 does not.
		/// </summary>
		private bool isUnstable(double ad) {
			return ad < unstabilityMargin || ad > 1 - unstabilityMargin;
		}

		/// <summary>
		/// Projects a low-gain reading around mid-scale 0.5 to what high gain would show. With a
		/// ratio of 100, 0.501 maps to 0.6 and counts as stable, while 0.503 maps to 0.8 and does
		/// not.
		/// </summary>
		private bool isStable(double ad) {
			double hiLoFac = ApproxHiGainOverLowGain;
			double adHiGain = (ad - 0.5) * hiLoFac + 0.5;
			return adHiGain > stabilityMargin && adHiGain < 1 - stabilityMargin;
		}

		/// <summary>
		/// Only sends the request and records the wanted gain; isCurrentGainHi is set by callers or
		/// by the gain callback. During a short it sends nothing and leaves the wanted gain
		/// unchanged; RPC failures are ignored.
		/// </summary>
		private void setGain(bool hi) {
			try {
				if (isPerformingShort)
					return;

				isWantedGainHi = hi;
				if (hi) {
					calorimeterRPC.SetTwinAdGain(true, 10000, 0);
				}
				else {
					DataSet lowGainTable = device.calorimeterData.getDataSet("persistentData.publicData.adCoefficients.loGainData");
					double gain = lowGainTable.getRawFloat("gain");
					double adAdditionalOffset = lowGainTable.getRawFloat("adAdditionalOffset");
					calorimeterRPC.SetTwinAdGain(false, gain, adAdditionalOffset);
				}
			}
			catch (RPCException) {
			}
			catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}

		/// <summary>
		/// The countdown makes processAd skip the next CHANGE_TIMEOUT readouts unless
		/// SetTwinAdGainCallback clears it first.
		/// </summary>
		private void InitiateSetGain(bool hiGain) {
			isGainBeingChanged = true;
			changeCountdown = CHANGE_TIMEOUT;
			setGain(hiGain);
		}

		/// <summary>
		/// Handles an ad readout:
		/// For shortcircuit, uses it for automatically terminating.
		/// Otherwise, simply changes gain when needed
		/// </summary>
		private void processAd(double time, double ad) {

			// Non-finite readings are dropped before any state changes, including the
			// short-circuit timer.
			if (Double.IsInfinity(ad) || Double.IsNaN(ad))
				return;
			
			if (isPerformingShort) {

				// Reverses the /5 + 0.5 scaling used in pToAd. For example, 0.505 gives 0.025,
				// inside the zero band, which spans AD 0.49 to 0.51.
				double u_ST = (ad - 0.5) * 5;
				if (Math.Abs(u_ST) < ShortCircuitZeroThreshold) {
					// The first near-zero readout only stamps the time; later ones end the short
					// once more than ShortCircuitZeroDuration has passed since then.
					if (timeFirstZeroReadout.Valid) {
						double zeroDuration = time - timeFirstZeroReadout.Value;
						if (zeroDuration > ShortCircuitZeroDuration) {
							TerminateInitialShortCircuit();
							return;
						}
					}
					else {
						timeFirstZeroReadout = time;
						return;
					}
				}
				else {
					// Any reading outside the band restarts the wait for a zero run.
					timeFirstZeroReadout = DoubleEx.Undefined;
					return;
				}
				return;
			}

			if (isGainBeingChanged) {
				// With CHANGE_TIMEOUT at 30, readouts 1 to 30 after a request are consumed here
				// and the 31st is evaluated.
				if (this.changeCountdown > 0) {
					this.changeCountdown--;
					return;
				}
				isGainBeingChanged = false;
			}

			// The only place that clears wasPerformingShort.
			wasPerformingShort = false;

			int mode = getInternalMode();
			switch (mode) {

				case MODE_AUTO:
					// The counters count consecutive readings, and a reading of the other kind
					// resets them. isCurrentGainHi flips at once, and the callback later confirms
					// it.
					if (isCurrentGainHi) {
						if (isUnstable(ad)) {
							nUnstableReadouts++;
							if (nUnstableReadouts >= nNeededUnstableReadouts) {
								InitiateSetGain(false);
								nStableReadouts = 0;
								isCurrentGainHi = false;
							}
						}
						else {
							nUnstableReadouts = 0;
						}
					}
					else {

						if (isStable(ad)) {
							nStableReadouts++;
							if (nStableReadouts >= nNeededStableReadouts) {
								InitiateSetGain(true);
								nUnstableReadouts = 0;
								isCurrentGainHi = true;
							}
						}
						else {
							nStableReadouts = 0;
						}
					}
					break;

				case MODE_HI:
					// Forced modes send the request directly, without a change countdown, and only
					// when the gain differs.
					if (!isCurrentGainHi) {
						setGain(true);
						isCurrentGainHi = true;
					}
					break;

				case MODE_LO:
					if (isCurrentGainHi) {
						setGain(false);
						isCurrentGainHi = false;
					}
					break;
			}
		}

		/// <summary>
		/// Returns approximate value even before the first AD readout.
		/// </summary>
		internal double ApproximateGain {
			// Needs no readout because it follows isCurrentGainHi, which start sets to low.
			get {
				
				if (isCurrentGainHi)
					return 10000f;
				else
					return device.ApproxLoGain;
			}
		}

		/// <summary>
		/// Converts a power to the AD scale processAd uses: u = p / uToP, times gain, divided by 5,
		/// plus 0.5. For example, p 0.001, uToP 1 and gain 100 give 0.1, then 0.02, so AD 0.52. A
		/// DataSetException from the constants lookup yields NaN, which the caller drops.
		/// </summary>
		private double pToAd(double p, AbsTime time) {
			try {
				CalorimeterSupervisorServer.AdConstants adConstants = device.SupervisorServer.getADConstants(time);
				double _uToP = adConstants.uToP;
				double gain = ApproximateGain;
				double u = p / _uToP;
				double ad_dt = u * gain;
				double ad = ad_dt / 5 + 0.5;
				return ad;
			}
			catch (DataSetException) {
				return Double.NaN;
			}
		}

		internal BooleanEx IsSeparateOutOfRange {
			get {
				// Undefined until a separate reading has been stored since the last gain callback,
				// and again once getHighestRecentAd marks it stale.
				DoubleEx ad = listener.MaxRecentADSeparate;
				if (!ad.Valid)
					return BooleanEx.Undefined;

				if (ad.Value < outOfRangeMargin || ad.Value > 1 - outOfRangeMargin)
					return true;
				return false;
			}
		}

		internal bool IsCurrentGainHi {
			get {
				return isCurrentGainHi;
			}
		}

		#region Listener
		/// <summary>
		/// Keeps the latest differential and separate AD values with their times, and overrides
		/// only three callbacks of its adapter base.
		/// </summary>
		private class Listener : TAM4CalorimeterAdapter {
			private GainSelector owner;
			private bool hasTimeLastDifferential;
			private double timeLastDifferential;
			private double adLastDifferential;
			private bool hasTimeLastSeparate;
			private double timeLastSeparate;
			private double adLastSeparate;

			internal Listener(GainSelector owner) {
				this.owner = owner;
			}

			public override void SetTwinAdGainCallback(double _time, bool hiGain, double gain, double adAdditionalOffset) {				
				// Accepts the reported gain as current, ends any change countdown and forgets
				// stored readings, so values from before the change do not enter the merged
				// maximum.
				owner.isCurrentGainHi = hiGain;
				owner.isGainBeingChanged = false;
				owner.changeCountdown = 0;
				hasTimeLastDifferential = false;
				hasTimeLastSeparate = false;
				owner.calorimeterData.setBoolean("volatileData.publicData.stateData.isHiGain", hiGain);
			}

			internal DoubleEx MaxRecentADSeparate {
				get {
					if (!hasTimeLastSeparate)
						return DoubleEx.Undefined;

					return adLastSeparate;
				}
			}

			/// <summary>
			/// Starts at mid-scale 0.5 and keeps whichever fresh reading lies furthest from it,
			/// marking stale readings absent. For example, differential 0.55 and separate 0.42 give
			/// 0.42; if both are stale the result is 0.5.
			/// </summary>
			private double getHighestRecentAd(double time) {
				double maxAd = 0.5;
				if (hasTimeLastDifferential && time - timeLastDifferential < MAX_COLLECT_INTERVAL) {
					if (Math.Abs(adLastDifferential - 0.5) > Math.Abs(maxAd - 0.5))
						maxAd = adLastDifferential;
				}
				else
					hasTimeLastDifferential = false;

				if (hasTimeLastSeparate && time - timeLastSeparate < MAX_COLLECT_INTERVAL) {
					if (Math.Abs(adLastSeparate - 0.5) > Math.Abs(maxAd - 0.5))
						maxAd = adLastSeparate;
				}
				else
					hasTimeLastSeparate = false;

				return maxAd;
			}

			public override void TwinRaw(double time, double ad, double power, double heat) {

				if (Double.IsInfinity(ad) || Double.IsNaN(ad))
					return;

				adLastDifferential = ad;
				timeLastDifferential = time;
				hasTimeLastDifferential = true;

				double maxAd = getHighestRecentAd(time);
				owner.processAd(time, maxAd);
			}

			public override void TwinSeparateRaw(double time, double powerA, double powerB) {

				// The time is converted to AbsTime because pToAd looks up the AD constants by it.
				AbsTime t = owner.device.calorimeterRPC.toAbsTime(time);

				// Takes the side with the larger magnitude, converted at the current approximate
				// gain.
				double p = Math.Max(Math.Abs(powerA), Math.Abs(powerB));
				
				double ad = owner.pToAd(p, t);
				if (Double.IsInfinity(ad) || Double.IsNaN(ad))
					return;

				adLastSeparate = ad;
				timeLastSeparate = time;
				hasTimeLastSeparate = true;

				double maxAd = getHighestRecentAd(time);
				owner.processAd(time, maxAd);
			}
		}
		#endregion


	}
}
