using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Com.Socket;
using GaltaVan.Com;
using GaltaVan.LabAssistant.DataSets; 
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc{
	/// <summary>
	/// Description of TimeSynchronizer.
	/// </summary>
	public class TimeSynchronizer {
		private int id = ++counter;
		private static int counter;
		/// <summary>
		/// Shared origin for all instances: the first local time seen becomes 0, keeping fitted
		/// values small relative to absolute times.
		/// </summary>
		private static double timeLocalRelativeOrigin;
		private static bool hasLocalRelativeOrigin;
		private static bool remoteTimesAreAbsolutes;
		private AbsTime initialOffsetGuess;
		private double quickOffsetGuess;
		private bool hasQuickOffsetGuess;
		private bool hasRemoteEstimate;
		private double remoteOffsetEstimate;
		private double dLocalDRemote;
		private bool hasDecentPoint;
		private double localTimeLastDecentPoint;
		private double remoteTimeLastDecentPoint;
		private double remoteTimeFirstPoint;
		private bool hasRemoteTimeFirstPoint;
		/// <summary>
		/// A slope of remote over local time below 1 - 0.001 marks a point as not decent and it is
		/// skipped.
		/// </summary>
		private const double MAX_DECENT_PITCH=0.001; // 1 ppt
		private const double PITCH_TIMECONSTANT=10000; // seconds
		private const double SMOOTHER_TIMECONSTANT=100; // seconds
		private const double MAX_REASONABLE_PITCH=0.1;
		private const double DurationInitialReject = 600; // seconds

		private int decencyCountdown = 10;

		private StdMath.LeastSquareFitter solver = new StdMath.LeastSquareFitter(2);
		private Smoother remoteToLocalSmoother = new Smoother(TimeSynchronizer.SMOOTHER_TIMECONSTANT);
		private TimeMatcher timeMatcher = new TimeMatcher(20);
		private double[] tmpLine = new double[2];

		public static bool RemoteTimesAreAbsolutes {
			get { return remoteTimesAreAbsolutes; }
			set { remoteTimesAreAbsolutes = value; }
		}
		
		private static double toLocalRelative(double localTime)
		{
			lock (typeof(TimeSynchronizer)) {
				if (!hasLocalRelativeOrigin)
				{
					TimeSynchronizer.timeLocalRelativeOrigin = localTime;
					hasLocalRelativeOrigin = true;
				}
				return localTime - TimeSynchronizer.timeLocalRelativeOrigin;
			}
		}
		private static double toLocalNonRelative(double localRelative)
		{
			lock (typeof(TimeSynchronizer)) {
					return localRelative + TimeSynchronizer.timeLocalRelativeOrigin;
			}
		}
		private bool isDecent(double dRemoteDLocal)
		{
			return (dRemoteDLocal > (double)(1 - TimeSynchronizer.MAX_DECENT_PITCH));
		}
		
		private bool isOk(double val)
		{
			return (!Double.IsNaN(val) && !Double.IsInfinity(val));
		}
		
		internal void updatePresent(double remoteTime)
		{
			// The quick guess keeps the smallest local-minus-remote difference, since transport
			// delay only makes the difference larger.
			double timeLocal = TimeSynchronizer.toLocalRelative(AbsTime.GetDoubleAbsoluteTime());
			double remoteTimeDifference = timeLocal - remoteTime;
				// declare that the difference is the minimum of the estimates
			if (!hasQuickOffsetGuess || remoteTimeDifference < quickOffsetGuess)
			{
				quickOffsetGuess = remoteTimeDifference;
			}
			hasQuickOffsetGuess = true;
			// ignore points in the first few minutes, because some devices have startup overhead
			if (!hasRemoteTimeFirstPoint)
			{
				remoteTimeFirstPoint = remoteTime;
				hasRemoteTimeFirstPoint = true;
			}
			// Points in the first 600 seconds of remote time are ignored; the quick guess is still
			// updated before this return.
			if (remoteTime - remoteTimeFirstPoint < TimeSynchronizer.DurationInitialReject)
			{
				return;
			}
			// require that the pitch is small initially, so that the post-reboot fiddling gets ignored
			if (hasDecentPoint)
			{
				double dRemoteDLocal = (remoteTime - remoteTimeLastDecentPoint) / (timeLocal - localTimeLastDecentPoint);
				if (!isDecent(dRemoteDLocal))
					return;
			}
			// require that the pitch is small for a while initially, so that the post-reboot fiddling gets ignored
			if (this.decencyCountdown > 0)
			{
				this.decencyCountdown--;
				return;
			}
			// Elapsed local time since the previous decent point, used as the decay step for older
			// fit data.
			double pitchFilterTimeConstant = timeLocal - this.localTimeLastDecentPoint;
			remoteTimeLastDecentPoint = remoteTime;
			localTimeLastDecentPoint = timeLocal;

			// require a second point, so we can calculate an initial pitch.
			bool prevHadDecentPoint = hasDecentPoint;
			hasDecentPoint = true;
			if (!prevHadDecentPoint)
				return;

			// forget about older data
			double forget = Math.Exp(-pitchFilterTimeConstant / TimeSynchronizer.PITCH_TIMECONSTANT);
			solver.scale(forget);
			// add remoteTime - remoteTimeFirstPoint = localTime - localTimeOffset
			tmpLine[0] = 1; tmpLine[1] = remoteTime - remoteTimeFirstPoint;
			solver.addLine(tmpLine, timeLocal);
			// get solution
			double[] soln = solver.solve();
			if (soln == null)
				return;	// Underdetermined system.
			if (!isOk(soln[0]) || !isOk(soln[1]))
				return;
			
			// get offset estimate
			double localOffsetEstimate = soln[0] + soln[1] * (remoteTime - remoteTimeFirstPoint);
			
			// reject implausible solutions
			if (Math.Abs(soln[1] - 1) > TimeSynchronizer.MAX_REASONABLE_PITCH)
				return;

			// accept solution
			remoteOffsetEstimate = soln[0];
			dLocalDRemote = soln[1];
			hasRemoteEstimate = true;
			remoteToLocalSmoother.setGuideDYDX(dLocalDRemote);
		}

		internal TimeSynchronizer(AbsTime offset)
		{
			initialOffsetGuess = new AbsTime(offset);
			LabAssistant.Util.SmoothedTime.enforceSmoothedTimes();
		}

		internal AbsTime toAbsTime(double remoteTime)
		{
			if (remoteTimesAreAbsolutes)
			{
				return AbsTime.FromDouble(remoteTime);
			}

			double val;
			// Repeated queries for a remote time already answered return the same local value,
			// keeping results consistent.
			if (timeMatcher.hasMatch(remoteTime))
			{
				// sensed exact match from previously tested time
				val = timeMatcher.match(remoteTime);
			}
			else if (hasRemoteEstimate)
			{
				// use remote estimator, with this first point as the local origin
				double localWithFirstPointOffset = remoteOffsetEstimate + 
					(remoteTime - remoteTimeFirstPoint) * dLocalDRemote;
				
				// smooth it so the time never goes backwards at present
				double smoothed = remoteToLocalSmoother.filter(localWithFirstPointOffset, remoteTime);
				
				// transform it back to absolute coordinates
				val = toLocalNonRelative(smoothed);
				
				// then memorize that time so we can return the same value for it next time
				timeMatcher.store(remoteTime, val);
			}
			else if (hasQuickOffsetGuess)
			{
				// use quick offset guess - ignore relative durations, but get they are close
				double local = remoteTime + quickOffsetGuess;
				val = toLocalNonRelative(local);
			}
			else
			{
				// use fixed offset
				double offset = initialOffsetGuess.ToDouble();
				val = remoteTime + offset;
			}
			return new AbsTime(val);
		}

		internal double getDTDT()
		{
			if (remoteTimesAreAbsolutes)
				return 1;
			return remoteToLocalSmoother.getDYDX();
		}

		internal double toRemoteTime(AbsTime absTime)
		{
			if (remoteTimesAreAbsolutes)
			{
				return absTime.ToDouble();
			}

			if (hasRemoteEstimate)
			{
				double localAbs = toLocalRelative(absTime.ToDouble());
				// Inverse of the fitted model; it depends on dLocalDRemote being non-zero, which
				// the 0.9 to 1.1 pitch check ensures.
				double remote = (localAbs - remoteOffsetEstimate) / dLocalDRemote + remoteTimeFirstPoint;
				return remote;
			}
			else
			if (hasQuickOffsetGuess)
			{
				double localAbs = toLocalRelative(absTime.ToDouble());
				double remote = localAbs - quickOffsetGuess;
				return remote;
			}
			else
			{
				return absTime.ToDouble() - initialOffsetGuess.ToDouble();
			}
		}
		
		/// <summary>
		/// Follows a target curve with a rate-limited slope so the output tracks the fit without
		/// jumping.
		/// </summary>
		private class Smoother {
			private double timeConstant;

			private LabAssistant.Util.Filter.RCFilter dydxFilter;
			private LabAssistant.Util.Filter.RCFilter dydxWeightFilter;

			private double x;
			private double y = Double.NaN;

			private double guideDYDX = 1.0;

			internal Smoother(double timeConstant)
			{
				this.timeConstant = timeConstant;
				dydxFilter = new LabAssistant.Util.Filter.RCFilter(timeConstant);
				dydxWeightFilter = new LabAssistant.Util.Filter.RCFilter(timeConstant);
				dydxWeightFilter.Set(0.0);
			}

			internal void setGuideDYDX(double dydx)
			{
				this.guideDYDX = dydx;
			}

			internal double filter(double yTarget, double xTarget)
			{
				if (y == Double.NaN)
				{
					y = yTarget;
					x = xTarget;
					return yTarget;
				}
				double deltaX = xTarget - x;
				double dydxWeight = dydxWeightFilter.Get();
				double dydx = dydxFilter.Get();
				if (dydxWeight == 0 || Double.IsNaN(dydx))
				{
					if (deltaX > 0)
					{
						double newDydx = (yTarget - y) / deltaX;
						if (!Double.IsNaN(newDydx))
						{
							dydxFilter.filter(newDydx, deltaX);
							dydxWeightFilter.filter(1, deltaX);
						}
					}
					y = yTarget;
					x = xTarget;
					return y;
				}
				else
				{
					double yPredictedCurrent = y + dydx * deltaX;
					double truYError = yTarget - yPredictedCurrent;
					// The prediction error is spread over twice the time constant as a slope
					// correction added to the guide slope.
					double truDydx = truYError / (2 * this.timeConstant);
					double refDydx = guideDYDX + truDydx;
					// ignore negative timechanges (esp for filter weights!?, maybe we should just clear the filters in that case)
					if (deltaX > 0 && !Double.IsNaN(refDydx))
					{
						dydxFilter.filter(refDydx, deltaX);
						dydxWeightFilter.filter(1, deltaX);
					}
					double predictDyDx = dydxFilter.Get();
					// A query behind the last point is extrapolated without moving the stored
					// state.
					if (deltaX < 0)
					{
						// predict from the current values instead of truesource
						if (!Double.IsNaN(predictDyDx))
							return y + predictDyDx * deltaX;
						else
							return y;
					}
					else
					{
						if (!Double.IsNaN(predictDyDx))
							y += predictDyDx * deltaX;
						else
							y = yTarget;
						x = xTarget;
						return y;
					}
				}

			}

			internal double getDYDX()
			{
				return dydxFilter.Get();
			}
		}
	}
}
