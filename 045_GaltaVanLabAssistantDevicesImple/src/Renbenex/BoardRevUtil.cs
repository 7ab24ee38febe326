using System;
using GaltaVan.Services.Scripting;
using GaltaVan.Text;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations.Calorimetry;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
	/// <summary>
	/// Utilities for BoardRevisions.
	/// </summary>
	internal class BoardRevUtil
  {
		public const double NanoVer01Rev1_ApproxLowGain =  300.0;
		public const double NanoVer01Rev3_ApproxLowGain =  120.0;
		public const double MultiCal_FallbackGain		    =  150.0;

    private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(BoardRevUtil));
    
		// Returns the version number, Undefined if not available or erranous.
		private static IntEx GetVersionNumber(string strRev)
		{
			// A null or short string gives Undefined; at least 11 characters are needed so the
			// two-digit version at positions 9 and 10 exists.
			if (strRev == null)
				return IntEx.Undefined;
			if (strRev.Length < 11)
				return IntEx.Undefined;
			// 320102_91_rev_1
			// 0123456789_12345
			if (strRev[6] != '_')
				return IntEx.Undefined;

			// For "320102_91_rev_1" this reads "_r", which int.Parse rejects, so that form yields
			// Undefined.
			string s = strRev.Substring(9, 2); //Version.
			try
			{
				int i = int.Parse(s);
				return (IntEx)i;
			}
			catch (Exception )
			{
			}
			return IntEx.Undefined;
		}
    
		// Returns the revision number, Undefined if not available.
		private static IntEx GetRevisionNumber(string strRev)
		{
			if (strRev == null)
				return IntEx.Undefined;
			// Everything after the first "rev" is parsed, with a leading underscore skipped,
			// so "320102_91_rev_1" gives "1".
			int i = strRev.IndexOf("rev");
			if (i < 0)
				// Old nano boards has no rev, default 0.
        return (IntEx)0;
			string s = strRev.Substring(i + 3).TrimStart('_');
			try
			{
				int ii = int.Parse(s);
				return (IntEx)ii;
			}
			catch (Exception )
			{
			}

			return IntEx.Undefined;
		}
    
    internal static bool IsBoardNano(string rev)
		{
			if (rev == null)
				return false;
			// 0123456
			// 320102_...
			//
			if (rev.StartsWith("320102_91"))
				return true;
			return false;
		}

		// HasNanoVeryLowGain / approxLowGain.
		internal static bool HasNanoVeryLowGain(string rev)
		{
			// Only boards whose revision starts with "320102_91" can report the very low gain.
			if (!IsBoardNano(rev))
				return false;
			/*
			* 320_102_rev_2: No lowgain (full gain), i.e 300 uV/ADU.
			* 320_102_rev_1: Low gain of $\approx 300$.
			* 320_101_rev_3: Low gain of $\approx 120$.
			* 320_101_rev_3, ver2: No lowgain (full gain), i.e 300 uV/ADU.
			*/
			IntEx ver = GetVersionNumber(rev);
			IntEx location = GetRevisionNumber(rev);
			// If either number is Undefined the board is treated as having no very low gain.
			if (!ver.Valid || !location.Valid)
				return false;
			if (ver.Value >= 2)
				return true;
			if (location.Value >= 2)
				return true;

			return false;
		}

		/// <summary>
		/// What the hardware people calls the "rough" low gain.
		/// Only valid if HasNanoVeryLowGain is true.
		/// </summary>
		internal static double GetNanoApproxLowGain(string rev)
		{
			// Bail if we don't look like a Nano.
			if (!IsBoardNano(rev))
				return NanoVer01Rev1_ApproxLowGain;
			// The rest is as above.
			IntEx ver = GetVersionNumber(rev);
			IntEx location = GetRevisionNumber(rev);
			// Falls back to the 300 gain when either number cannot be parsed, matching the
			// non-Nano case.
			if (!ver.Valid || !location.Valid)
				return NanoVer01Rev1_ApproxLowGain;
			// 120	 Ver2 and later.
			// 120	 Ver1, location 3 and later.
			if (ver.Value >= 2)
				return NanoVer01Rev3_ApproxLowGain;
			// With version 1, location 2 gives 300 and location 3 or later gives 120.
			if (location.Value >= 3)
				return NanoVer01Rev3_ApproxLowGain;
			return NanoVer01Rev1_ApproxLowGain;
		}

		internal static double GetMiniCalADApproxGain(string info, string type)
		{
			// The looked-up revision is discarded; only the "gain" entry of type affects the
			// result.
			if (info != null)
				DeviceUtil.lookupInfoData(info, "rev");
			if (type == null)
				return MultiCal_FallbackGain;
			// A missing or unparseable "gain" entry falls back to 150.
			string strgain = DeviceUtil.lookupInfoData(type, "gain");
			if (strgain == null)
				return MultiCal_FallbackGain;
			try
			{
				double d = double.Parse(strgain);
				return d;
			}
      catch (Exception e)
      {
        dbgLogger.Error("Failed to parse \"gain\" info", e);
      }
			return MultiCal_FallbackGain;
		}
	}
}
