using System;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Chooses the gain of the bath's post detector (the thermopile between the regulated oil and
	/// the reference body) from its AD readings, as the calorimeter's gain selector does for its
	/// amplifier: hi gain resolves the small differences of a stable bath, lo gain keeps the
	/// reading in range while the temperature moves. Readings are fractions of full scale with
	/// zero volts at 0.5. At start the detector input is short circuited until it reads zero, so
	/// the AD offset is known; gain changes wait for the end of that procedure.
	/// </summary>
	internal class RtGainSelector
	{
		public const int MODE_AUTO = 0;
		public const int MODE_HI = 1;
		public const int MODE_LO = 2;

		internal const int BitMuxNormal = 0x6C8B;
		internal const int BitMuxShortCircuit = 0x932D;

		/// <summary>
		/// Hi gain falls back to lo once a reading comes within 0.1 of either end of the range.
		/// </summary>
		private const double UnstabilityMargin = 0.1;
		/// <summary>
		/// Lo gain steps up to hi only while the reading, projected to hi gain, lies between 0.3
		/// and 0.7; clampToStability bounds readings to the same range.
		/// </summary>
		private const double StabilityMargin = 0.3;
		private const int NeededStableReadouts = 60;
		private const int NeededUnstableReadouts = 2;
		/// <summary>
		/// Readings are used once a second, or all of them for a while after trigHighReportRate.
		/// </summary>
		private const double ReadoutInterval = 1.0;
		private const double HighReportRateDuration = 60.0;
		/// <summary>
		/// A bath whose detector reading and platinum reading differ by more than this (K) is not
		/// regulated in hi gain.
		/// </summary>
		private const double MaxRtPtDifference = 0.5;

		private const double ShortCircuitZeroThreshold = 0.05;
		private const double ShortCircuitZeroDuration = 5.0;

		private BathSupervisorServer server;
		private Listener listener;

		private int mode = MODE_AUTO;
		private bool isCurrentGainHi;
		private int nStableReadouts;
		private int nUnstableReadouts;
		private ArrayList hiGainOverrides = new ArrayList();
		private ArrayList loGainOverrides = new ArrayList();

		private double loGain;
		private bool isPerformingShort;
		private bool wasPerformingShort;
		private DoubleEx timeFirstZeroReadout = DoubleEx.Undefined;

		private bool hasTimeLastReadout;
		private double timeLastReadout;
		private double timeHighReportRateEnd = double.NegativeInfinity;
		private DoubleEx timeLastSwitch = DoubleEx.Undefined;
		private DoubleEx lastRtT = DoubleEx.Undefined;
		private DoubleEx lastPtT = DoubleEx.Undefined;

		internal RtGainSelector(BathSupervisorServer server)
		{
			this.server = server;
			listener = new Listener(this);
		}

		/// <summary>
		/// Always starts in lo gain. The lo gain is read here, before the listener is added: its
		/// first read asks the regulator for its boards' revisions, a call that cannot be answered
		/// from inside the regulator's own report that the listener handles.
		/// </summary>
		internal void start()
		{
			loGain = server.device.ApproxPostDetectorLowGain;
			lock (this)
			{
				isCurrentGainHi = false;
				nStableReadouts = 0;
				nUnstableReadouts = 0;
			}
			server.bathRegulator.addListener(listener);
		}

		internal void stop()
		{
			server.bathRegulator.removeListener(listener);
		}

		internal void setMode(int mode)
		{
			lock (this)
				this.mode = mode;
		}

		/// <summary>
		/// Each object holds at most one override; adding again replaces its earlier choice. A lo
		/// override beats a hi one, and either beats the mode.
		/// </summary>
		internal void addOverride(object _object, bool hiGain)
		{
			lock (this)
			{
				hiGainOverrides.Remove(_object);
				loGainOverrides.Remove(_object);
				if (hiGain)
					hiGainOverrides.Add(_object);
				else
					loGainOverrides.Add(_object);
			}
		}

		internal void removeOverride(object _object)
		{
			lock (this)
			{
				hiGainOverrides.Remove(_object);
				loGainOverrides.Remove(_object);
			}
		}

		private int getInternalMode()
		{
			if (loGainOverrides.Count > 0)
				return MODE_LO;
			if (hiGainOverrides.Count > 0)
				return MODE_HI;
			return mode;
		}

		internal bool getIsHiGain()
		{
			lock (this)
				return isCurrentGainHi;
		}

		internal void goLowGain()
		{
			lock (this)
			{
				if (!isCurrentGainHi)
					return;
				isCurrentGainHi = false;
				nStableReadouts = 0;
			}
			sendGain(false);
		}

		internal void resendGain()
		{
			sendGain(getIsHiGain());
		}

		/// <summary>
		/// Sends the gain and the AD offset that the conversions to volts use. Nothing is sent
		/// during the short circuit; its end sends the gain.
		/// </summary>
		private void sendGain(bool hi)
		{
			lock (this)
			{
				if (isPerformingShort)
					return;
				timeLastSwitch = hasTimeLastReadout ? (DoubleEx)timeLastReadout : DoubleEx.Undefined;
			}
			double gain = hi ? BathDefs.postDetectorRtData_hiGain : loGain;
			try
			{
				server.bathRegulator.setPostDetectorRtGain(hi, gain, 0.5);
			}
			catch (RPCException)
			{
			}
		}

		internal void InitiateShortcircuitProcedure()
		{
			lock (this)
			{
				timeFirstZeroReadout = DoubleEx.Undefined;
				isPerformingShort = true;
				// Stays set past the end until the first reading at the new setting, so that
				// IsShortCircuiting also covers the settling time.
				wasPerformingShort = true;
			}
			try
			{
				server.bathRegulator.dbgSetPostDetectorBitMux(BitMuxShortCircuit);
			}
			catch (RPCException)
			{
			}
		}

		private void TerminateShortCircuit()
		{
			lock (this)
			{
				if (!isPerformingShort)
					return;
				isPerformingShort = false;
			}
			try
			{
				server.bathRegulator.dbgSetPostDetectorBitMux(BitMuxNormal);
			}
			catch (RPCException)
			{
			}
			resendGain();
		}

		internal bool IsShortCircuiting
		{
			get { lock (this) return isPerformingShort || wasPerformingShort; }
		}

		/// <summary>
		/// True only while the input is shorted, not during the settling time after it.
		/// </summary>
		internal bool IsTrulyShortCircuiting
		{
			get { lock (this) return isPerformingShort; }
		}

		internal bool DidSwitchGainRecently(double seconds)
		{
			lock (this)
			{
				if (!timeLastSwitch.Valid || !hasTimeLastReadout)
					return false;
				return timeLastReadout - timeLastSwitch.Value < seconds;
			}
		}

		internal void trigHighReportRate()
		{
			lock (this)
				timeHighReportRateEnd = hasTimeLastReadout ? timeLastReadout + HighReportRateDuration : double.PositiveInfinity;
		}

		internal void inputRtT(double time, double rtT)
		{
			lock (this)
				lastRtT = rtT;
		}

		internal void inputPtT(double time, double ptT)
		{
			lock (this)
				lastPtT = ptT;
		}

		/// <summary>
		/// Bounds a reading, projected to hi gain, to the range in which the selector keeps or
		/// reaches hi gain.
		/// </summary>
		internal static double clampToStability(double ad)
		{
			return DoubleUtilities.clamp(ad, StabilityMargin, 1 - StabilityMargin);
		}

		private bool isUnstable(double ad)
		{
			return ad < UnstabilityMargin || ad > 1 - UnstabilityMargin;
		}

		/// <summary>
		/// Projects a lo gain reading to hi gain around mid scale.
		/// </summary>
		private bool isStable(double ad)
		{
			double hiOverLo = BathDefs.postDetectorRtData_hiGain / loGain;
			double adHiGain = (ad - 0.5) * hiOverLo + 0.5;
			return adHiGain > StabilityMargin && adHiGain < 1 - StabilityMargin;
		}

		private bool IsRtFarFromPt
		{
			get { return lastRtT.Valid && lastPtT.Valid && Math.Abs(lastRtT.Value - lastPtT.Value) > MaxRtPtDifference; }
		}

		private void processAd(double time, double ad)
		{
			if (Double.IsInfinity(ad) || Double.IsNaN(ad))
				return;

			bool? newGainHi = null;
			bool terminateShort = false;
			lock (this)
			{
				if (hasTimeLastReadout && time - timeLastReadout < ReadoutInterval && time > timeHighReportRateEnd)
					return;
				hasTimeLastReadout = true;
				timeLastReadout = time;

				if (isPerformingShort)
				{
					// The shorted input must read below the threshold (in volts) for 5 s in a row.
					double u = (ad - 0.5) * 5;
					if (Math.Abs(u) >= ShortCircuitZeroThreshold)
						timeFirstZeroReadout = DoubleEx.Undefined;
					else if (!timeFirstZeroReadout.Valid)
						timeFirstZeroReadout = time;
					else if (time - timeFirstZeroReadout.Value > ShortCircuitZeroDuration)
						terminateShort = true;
				}
				else
				{
					wasPerformingShort = false;
					switch (getInternalMode())
					{
						case MODE_AUTO:
							if (isCurrentGainHi)
							{
								nUnstableReadouts = isUnstable(ad) || IsRtFarFromPt ? nUnstableReadouts + 1 : 0;
								if (nUnstableReadouts >= NeededUnstableReadouts)
									newGainHi = false;
							}
							else
							{
								nStableReadouts = isStable(ad) && !IsRtFarFromPt ? nStableReadouts + 1 : 0;
								if (nStableReadouts >= NeededStableReadouts)
									newGainHi = true;
							}
							break;
						case MODE_HI:
							if (!isCurrentGainHi)
								newGainHi = true;
							break;
						case MODE_LO:
							if (isCurrentGainHi)
								newGainHi = false;
							break;
					}
					if (newGainHi.HasValue)
					{
						isCurrentGainHi = newGainHi.Value;
						nStableReadouts = 0;
						nUnstableReadouts = 0;
					}
				}
			}
			if (terminateShort)
				TerminateShortCircuit();
			else if (newGainHi.HasValue)
				sendGain(newGainHi.Value);
		}

		private class Listener : TAM3BathRegulatorAdapter
		{
			private RtGainSelector owner;

			internal Listener(RtGainSelector owner)
			{
				this.owner = owner;
			}

			public override void postDetectorRt(double time, double ad, double u)
			{
				owner.processAd(time, ad);
			}

			/// <summary>
			/// The regulator confirms each gain it is sent.
			/// </summary>
			public override void setPostDetectorRtGainCallback(double _time, bool hi, double gain, double adOffset)
			{
				lock (owner)
					owner.isCurrentGainHi = hi;
			}
		}
	}
}
