using System;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary> 
	/// Checks whether the current window of measurement data satisfies given conditions.
	/// 
	/// Input points that arrive closer in time than a minimum interval are averaged into one point.
	/// 
	/// Conditions are specified in terms of maximum standard deviation and maximum slope of a 
	/// linear least-square fit of measurement data (as a function of time) within the window.
	/// 	
	/// This checker recalculates every fit from scratch for each added point.
	/// </summary>
	public class SlowSignalConditionsChecker
	{
		private double windowWidth;


		/// <summary> Square of condition <i>maximum standard deviation</i>. </summary>
		private double condSqStdDev;


		/// <summary> Condition <i>maximum slope</i>. </summary>
		private double condSlope;

		private WindowHistory windowHistory;

		/// <summary> The smallest difference in time t(k+1) - t(k) within the window history. </summary>
		private double minTimeStep;

		/// <summary> Time offset. Only used internally for numerical reasons. </summary>
		private double timeOrigin;
		/// <summary> Tells whether the time offset is set. </summary>
		private bool hasTimeOrigin;

		/// <summary> Tells whether the history spans more than half the window. </summary>
		private bool isHistoryFull;
		
		private double timeMostRecentPoint;
		private bool hasTimeMostRecentPoint;

		private double timeLastPoint;
		private bool hasTimeLastPoint;

		/// <summary> Added, but not flushed, input signal data. </summary>
		private double yBunchedSum;

		/// <summary> Number of yet not flushed input signal data. </summary>
		private int nBunched;

		/// <summary> Goes true when the conditions are satisfied. </summary>
		private bool areConditionsSatisfied;

		/// <summary> The best thinkable, but not necessarily satisfied, fit error measure of the window. </summary>
		private double bestSqStdDev;

		/// <summary> The best thinkable, but not necessarily satisfied, fit slope of the window. </summary>
		private double bestAbsSlope;

		private int ageSatisfaction;

		/// <summary> Minimum acceptable time between two measurement points. Flat condition. </summary>
		private double minAllowedDeltaTime = .9;
		private bool hasMinAllowedDeltaTime = true;

		internal SlowSignalConditionsChecker(double windowWidth)
		{
			this.windowWidth = windowWidth;
			// dump the window
			windowHistory = new WindowHistory(windowWidth);

			ConditionStdDev = 0.2e-6;
			ConditionSlope = 5.555555555555555e-7;
		}

		/// <summary> Condition <i>maximum standard deviation</i>. </summary>
		public double ConditionStdDev {
			// It is a square root because internally we need its square
			get {
				return Math.Sqrt(condSqStdDev);
			}
			set {
				condSqStdDev = value*value;
			}
		}

		/// <summary> Condition <i>maximum slope</i>. </summary>
		public double ConditionSlope {
			get {
				return condSlope;
			}
			set {
				condSlope = value;
			}
		}

		private void InternalAddPoint(double timeNewPoint, double yNewPoint)
		{
			// Set time origin
			if (!hasTimeOrigin) {
				timeOrigin = timeNewPoint;
				hasTimeOrigin = true;
			}

			// Store the smallest observed time interval between two points
			if (hasTimeMostRecentPoint) {
				double delta = timeNewPoint - timeMostRecentPoint;
				if (delta < minTimeStep) {
					minTimeStep = delta;
				}
			}

			// Store time of most recent point
			timeMostRecentPoint = timeNewPoint;
			hasTimeMostRecentPoint = true;


			// Add the point to the history
			windowHistory.AddPoint(timeNewPoint, yNewPoint);

			// Start time (relative to the time origin) of the latter half of the window
			double timeLimit = timeNewPoint - timeOrigin - windowWidth/2;

			areConditionsSatisfied = false;

			// No fit has been found, yet
			bestSqStdDev = Double.PositiveInfinity;
			bestAbsSlope = Double.PositiveInfinity;
			
			int count = windowHistory.Count;
				
			// Index count-1 is the oldest stored point.
			DataPoint p = windowHistory.GetPoint(count-1);

			// The history is full once its oldest point lies before the latter half of the window
			if (p.Time - timeOrigin < timeLimit)
			{
				isHistoryFull = true;
			}

			// do not search if time window is not full
			if (isHistoryFull)
			{
				// Search for the oldest age within the latter half of the window
				int k0 = 0;
				// Finds the highest age k0 still inside the half window. Fits are checked from
				// that age back to the oldest point.
				for (int k = 0; k < count; k++)
				{
					DataPoint point = windowHistory.GetPoint(k);
					if (point.Time - timeOrigin < timeLimit) 				
					{				
						break;				
					}	
					k0 = k;
				}

				double sum0 = 0,sum1 = 0,sum2 = 0,sum3 = 0,sum4 = 0,sum5 = 0;
				
				// Sums accumulate from the newest point outward, so at age k they cover ages 0..k,
				// that is k+1 points.
				for (int k = 0; k < count; k++)
				{
					DataPoint point = windowHistory.GetPoint(k);
					double y = point.Y;
					double x = point.Time - timeOrigin;

					// Streamed matrix
					sum0 += 1.0;
					sum1 += x;
					sum2 += y;
					sum3 += x*x;
					sum4 += x*y;
					sum5 += y*y;

					if (k >= k0)
					{
						// Solve the linear curve fit problem
						double det = sum0*sum3 - sum1*sum1;
						double dinv = 1.0/det;

						double dinvtt = sum3*dinv;
						double dinvnt = -sum1*dinv;
						double dinvnn = sum0*dinv;

						double yfit0 = dinvtt*sum2 + dinvnt*sum4;
						double slope = dinvnt*sum2 + dinvnn*sum4;

						double syyt = sum0*yfit0 + sum1*slope;
						double syyttt = sum1*yfit0 + sum3*slope;
						double x2 = yfit0*syyt + slope*syyttt;
						double syyn = yfit0*sum2 + slope*sum4;

						double squareErrSum = sum5 + x2 - 2*syyn;
						if (squareErrSum < 0) { squareErrSum = 0.0; } // round-off errors only

						// For k+1 points with two parameters, ndf = k - 1.
						int ndf = k-1;
						double squareErrAvg = squareErrSum/ndf;
						double absSlope = Math.Abs(slope);

						if (squareErrAvg < bestSqStdDev)
						{
							bestSqStdDev = squareErrAvg;
						}
						if (absSlope < bestAbsSlope)
						{
							bestAbsSlope = absSlope;
						}

						bool isCondStd = squareErrAvg <= condSqStdDev;
						bool isCondSlope = absSlope < condSlope;
						if (isCondStd && isCondSlope) 
						{
							if (!areConditionsSatisfied)
							{
								// The age is recorded only the first time a window passes; a
								// longer passing window later does not replace it.
								ageSatisfaction = k;
							}
							areConditionsSatisfied = true;
						}
					}
				}
			}

			windowHistory.Trim();
		}

		public void AddPoint(double time, double y)
		{
			// Add unflushed to current value
			yBunchedSum += y;
			nBunched++;

			// Decide whether to add the point or to wait for more points
			if (hasMinAllowedDeltaTime && hasTimeLastPoint && time - timeLastPoint < minAllowedDeltaTime) {
				return;
			}

			// Calculate average of bunched values
			double yNew = yBunchedSum / nBunched;

			// Add the averaged value
			InternalAddPoint(time, yNew);

			// Update last time of actual adding
			timeLastPoint = time;
			hasTimeLastPoint = true;

			// Reset to allow further bunchings
			yBunchedSum = 0.0;
			nBunched = 0;
		}

		/// <summary> Gets whether the conditions of slope and standard deviation are satisfied. </summary>
		public bool AreConditionsSatisfied { 
			get {
				return areConditionsSatisfied;
			}
		}

		/// <summary> Gets whether the history spans more than half the window. </summary>
		public bool IsHistoryFull { 
			get {
				return isHistoryFull;
			}
		}

		/// <summary> Gets the best linear fit error measure of the window. </summary>
		/// <returns>Best thinkable (but not necessarily satisfied) fit error measure of the window. </returns>
		public double BestStdDev { 
			get {
				// It is a square root because internally we need its square
				return Math.Sqrt(bestSqStdDev);
			}
		}

		/// <summary> Gets the best linear fit slope measure of the window. </summary>
		/// <returns>Best thinkable (but not necessarily satisfied) fit slope measure of the window. </returns>
		public double BestAbsSlope { 
			get {
				return bestAbsSlope;
			}
		}

		/// <summary> Gets the signal point age at which the conditions were first found satisfied. </summary>
		public int AgeSatisfaction { 
			get {
				return ageSatisfaction;
			}
		}
	}
}
