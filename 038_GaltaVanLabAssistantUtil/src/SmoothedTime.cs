/*
 * Really smooths time over timescales relevant for LabAssistant clocking.
 */

using System;
using GaltaVan.WinInterop;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Class implementing high precision time based on system time + interpolated performance counter.
	/// Guaranteed to never jump time by more than 20 seconds (digitally enforced).
	/// </summary>
	public class SmoothedTime
	{
		/// <summary>
		/// Time constant in seconds for both offset filters, so the correction toward the system
		/// clock settles over hours rather than following every clock step.
		/// </summary>
		private const double TIMECONSTANT=43200; // 12 hour time constant

		// Please carefully consider before changing the following constant. This value
		// may be much smaller than you would think, but 20 seconds was actually well tested when using
		// high performance / precision time retrieving. You should think to ability to run dhm through hibernate
		// and also clock sync NTP servers. Most likely 4 seconds is way too small if you take NTP into consideration.
		// Just make sure you are more than 100% sure in case you change this. If some client does not work with this
		// value, consider increasing clock sync intervals rather than decreasing this value.
		private const double MAX_NUDGE = 20; // I.e. maximum precision correction in seconds.

		/// <summary>
		/// Epoch moved to local time, so every double time here is local seconds since 1.1.1970.
		/// </summary>
		private static readonly DateTime BaseTime = System.TimeZone.CurrentTimeZone.ToLocalTime(
			new DateTime(1970, 1, 1, System.Globalization.CultureInfo.InvariantCulture.Calendar));
		private static bool hasPerformanceCounter;
		private static double ooPerformanceFrequency;

		// Allows running time faster than real time.
		private static double speedUpFactor = 1;
		private static DateTime speedUpStartTime = DateTime.Now;
		private static bool timeRetrieved;
		private static double doubleSpeedUpStartTime;
		private static bool areSmoothTimesEnforced;

		private static double initialOffset;
		/// <summary>
		/// The target filter smooths the raw offset, and this filter smooths the target again,
		/// giving a second low pass stage.
		/// </summary>
		private static RCFilter offsetFilter=new RCFilter(TIMECONSTANT);
		private static RCFilter offsetTargetFilter=new RCFilter(TIMECONSTANT);
		/// <summary>
		/// Running sum of the jumps larger than MAX_NUDGE that were absorbed, so a clock step is
		/// not passed on to the filters.
		/// </summary>
		private static double intentionalError = 0;

		private static TimeRetriever timeRetriever = new TimeRetriever();
		private static RawTimeRetriever rawTimeRetriever = new RawTimeRetriever();

		private static double DoubleFromDateTime(DateTime dateTime)
		{
			return (dateTime - BaseTime).Ticks / 1e7;
		}

		private static double GetSystemDoubleTime(bool quiet)
		{
			if (!quiet)
				timeRetrieved = true;
			
			double systemTime = SystemTime.GetSystemDoubleTime();
			
			// Do the 'cheat'
			if (speedUpFactor == 1)
				return systemTime;

			// With speed-up, elapsed system seconds since the start time are scaled; factor 10 and
			// 60 s elapsed give start time plus 600 s.
			double speedUpCycles = systemTime - doubleSpeedUpStartTime;
			TimeSpan timeSpan = TimeSpan.FromSeconds(speedUpCycles);
			TimeSpan baseTimeWithSpeedUp = speedUpStartTime - BaseTime;
			double gameTime = (speedUpFactor * timeSpan.Ticks + baseTimeWithSpeedUp.Ticks) / 1e7;
			return gameTime;
		}

		static SmoothedTime()
		{
			long performanceFrequency;
			
			if (!Kernel.QueryPerformanceFrequency(out performanceFrequency))
				return;

			if (performanceFrequency == 0)
				return;

			ooPerformanceFrequency = 1.0 / performanceFrequency;
			hasPerformanceCounter = true;

			// Only set when a performance counter exists; without one speed-up has no start anchor
			// here.
			doubleSpeedUpStartTime = DoubleFromDateTime(speedUpStartTime);

			double performanceTime = getPerformanceTime();
			double systemTime = GetSystemDoubleTime(true);
			// Offset at startup is taken out so the filters only track drift near zero rather than
			// the whole epoch value.
			initialOffset = systemTime - performanceTime;
		}

		public static DateTime SpeedUpStartTime
		{
			get { return speedUpStartTime; }
			set {
				speedUpStartTime = value;
				doubleSpeedUpStartTime = DoubleFromDateTime(speedUpStartTime); 
			}
		}

		private static double getPerformanceTime()
		{
			long tick;
			Kernel.QueryPerformanceCounter(out tick);
			return tick * ooPerformanceFrequency;
		}

		private static double updateOffset()
		{
			// Bracketing the counter read with two system reads lets a preempted sample be
			// rejected by the 1 ms check below.
			double perfTimeA = GetSystemDoubleTime(false);
			double perfTime = getPerformanceTime();
			double perfTimeB = GetSystemDoubleTime(false);
			
			if(perfTimeB-perfTimeA<0.001)
			{
				// The midpoint of the two system reads is the best estimate of system time at the
				// moment of the counter read.
				double realOffset = (perfTimeA+perfTimeB)/2-initialOffset;
				double offset = realOffset+intentionalError-perfTime;
				double oldTargetOffset=offsetTargetFilter.Get();
				if(!double.IsNaN(oldTargetOffset))
				{
					double nudge=offset-oldTargetOffset;
					// A step larger than MAX_NUDGE, such as an NTP correction or a resume from
					// hibernate, is folded into intentionalError so smoothed time does not jump by
					// that amount.
					if(Math.Abs(nudge)>MAX_NUDGE)
					{
						intentionalError-=nudge;
						offset-=nudge;
					}
				}
				double newTargetOffset=offsetTargetFilter.filterAbsolute(offset,perfTime);
				if(!double.IsNaN(newTargetOffset))
					offsetFilter.filterAbsolute(newTargetOffset,perfTime);
			}
			return perfTime;
		}
		/// <summary>
		/// Returns current time as seconds since 1.1.1970 (local time).
		/// </summary>
		/// <returns></returns>
		/// <remarks>Current is a relative term, as it is often slightly older than the DateTime you will receive
		/// if you actually create a DateTime object.</remarks>
		public static double getCurrentDoubleTime()
		{
			lock(typeof(SmoothedTime))
			{
				double performanceTime=updateOffset();
				double offset=offsetFilter.Get();
                // The filter has no value before its first accepted sample, so plain system time
                // is returned until then.
                if (Double.IsNaN(offset))
                {
                    return GetSystemDoubleTime(false);
                }
				return performanceTime+offset+initialOffset;
			}
		}

		/// <summary>
		/// Class intended as a base class for classes needing to know about lab assistant time
		/// </summary>
		public SmoothedTime()
		{
		}

		public static double SpeedUpFactor
		{
			get { return speedUpFactor; }
			set {
				// Changing the factor after time has been read would make the time already handed
				// out inconsistent.
				if (timeRetrieved)
					throw new InvalidOperationException(
						"Cannot set speedup factor after time has been retrieved.");
				speedUpFactor = value;
			}
		}

		public static void enforceSmoothedTimes()
		{
			if (areSmoothTimesEnforced)
				return;
			if (timeRetrieved)
				throw new InvalidOperationException("Cannot set enforce smoothed times after time has been retrieved.");
			
			areSmoothTimesEnforced = true;
			
			if (!hasPerformanceCounter)
				return;

			double speedUpFactor = SpeedUpFactor;

			// Smoothing is only used at real-time speed; with speed-up the scaled system time is
			// used directly.
			if (speedUpFactor == 1)
				AbsTime.TimeRetriever = timeRetriever;

			else
				AbsTime.TimeRetriever = rawTimeRetriever;
		}

		private class TimeRetriever : AbsTime.ITimeRetriever
		{
			public double getTime()
			{
				return SmoothedTime.getCurrentDoubleTime();
			}
		}

		private class RawTimeRetriever : AbsTime.ITimeRetriever
		{
			public double getTime()
			{
				return SmoothedTime.GetSystemDoubleTime(false);
			}
		}
	}
}
