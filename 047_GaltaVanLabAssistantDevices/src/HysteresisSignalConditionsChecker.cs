/*
 * Decides whether a sampled signal is steady by fitting a straight line by least squares over a
 * sliding time window for each registered condition, then testing the residual variance and the
 * absolute slope against accept and reject thresholds with hysteresis. AddPoint averages samples
 * that arrive too close together, then InternalAddPoint stores each point in one shared
 * WindowHistory and updates every condition's running sums incrementally. ReverseFillWindow seeds
 * this state from a recorded series. Callers keep the HandleCondition returned by AddCondition and
 * pass it to GetFit and the flag getters.
 */
using System;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
    public class HysteresisSignalConditionsChecker
    {
        /// <summary>
        /// Conditions are only ever appended, so every handle returned by AddCondition stays valid
        /// for the checker's lifetime.
        /// </summary>
        private ConditionState[] conditions = new ConditionState[0];
        private double greatestWindowWidth = 0.0;
        /// <summary>
        /// Recomputes the widest window over all conditions and rebuilds the history only when that
        /// width changed; since conditions are never removed, the width can only grow.
        /// </summary>
        private void UpdateWindowWidth()
        {
            double greatestWidth = 0.0;

            for (int i = 0; i < conditions.Length; i++)
            {
                double width = conditions[i].windowWidth;
                if (width > greatestWidth)
                    greatestWidth = width;
            }
            if (greatestWidth != greatestWindowWidth)
                ReallocateHistory(greatestWidth);
        }

        /// <summary>
        /// The new ConditionState starts with zeroed sums and nData 0, and points already in the
        /// history are not fed into it, so it becomes saturated only after new points span its
        /// window width. The returned handle is the ConditionState object itself.
        /// </summary>
        public HandleCondition AddCondition(HysteresisCondition condition)
        {
            ConditionState conState = new ConditionState(condition.WindowWidth,
              condition.CondAccept, condition.CondReject);
            conditions = ArrayUtilities.Add(conditions, conState);
            UpdateWindowWidth();
            return conState;
        }

        /// <summary>
        /// Same as the HysteresisCondition overload but built from raw values; the standard
        /// deviations are squared here as well, so 0.5 becomes 0.25.
        /// </summary>
        public HandleCondition AddCondition(double windowWidth,
          double maxSlopeAccept, double maxStdDevAccept,
          double maxSlopeReject, double maxStdDevReject)
        {
            ConditionState conState = new ConditionState(windowWidth,
              new FlipCondition(maxStdDevAccept * maxStdDevAccept, maxSlopeAccept),
                new FlipCondition(maxStdDevReject * maxStdDevReject, maxSlopeReject));
            conditions = ArrayUtilities.Add(conditions, conState);
            UpdateWindowWidth();
            return conState;
        }

        private class ConditionState: HandleCondition
        {
            internal double windowWidth = 0.0;
            internal FlipCondition condAccept;
            internal FlipCondition condReject;

            /// <summary>
            /// Six running sums over the points in the window, indexed by the Index constants
            /// below; nData counts how many of the newest history points, ages 0 to nData - 1, they
            /// contain.
            /// </summary>
            internal double[] streamedMatrix = new double[6];
            internal int nData = 0;

            internal bool areConditionsSatisfied = false;
            /// <summary>
            /// Saturated means at least one point has already been dropped for being older than the
            /// window; until then the condition is reported as not satisfied.
            /// </summary>
            internal bool isWindowSaturated = false;

            internal ConditionState(double windowWidth, FlipCondition condAccept,
              FlipCondition condReject)
            {
                this.windowWidth = windowWidth;
                this.condAccept = condAccept;
                this.condReject = condReject;
            }
        }

        /// <summary>
        /// Layout of each streamed matrix: A11 is the point count, A12 the sum of t, A22 the sum of
        /// t squared, R1 the sum of y, R2 the sum of y times t, and SqRgt the sum of y squared. The
        /// first five form the 2x2 normal equations of the line fit; SqRgt is needed for the
        /// residual.
        /// </summary>
        private const int IndexA11 = 0;
        private const int IndexA12 = 1;
        private const int IndexR1 = 2;
        private const int IndexA22 = 3;
        private const int IndexR2 = 4;
        private const int IndexSqRgt = 5;

        /// <summary>
        /// History indexed by age, with 0 the newest point; every condition reads its in-window
        /// points from it, so it is sized from the widest window.
        /// </summary>
        private WindowHistory windowHistory;

        /// <summary>
        /// Starts with a capacity taken from greatestWindowWidth, which is 0.0 here; the first
        /// AddCondition with a positive width replaces this history through ReallocateHistory.
        /// </summary>
        internal HysteresisSignalConditionsChecker()
        {
            windowHistory = new WindowHistory(greatestWindowWidth);
        }


        /// <summary>
        /// Time of the first point since construction or Reset. The live sums use times relative to
        /// it, which keeps t and t squared small and limits cancellation in the determinant.
        /// </summary>
        private double timeOrigin = 0;
        private bool hasTimeOrigin = false;

        private double timeLastPoint = 0;
        private bool hasTimeLastPoint = false;

        private double yBunchedSum = 0;
        private int nBunched = 0;

        /// <summary>
        /// Samples closer than this to the last stored point are bunched instead of stored; in this
        /// class the flag is always true and the value 0.9.
        /// </summary>
        private bool hasMinAllowedDeltaTime = true;
        private double minAllowedDeltaTime = 0.9;

        private bool optimizeReverseAdd = true;
        public bool OptimizeReverseAdd
        {
            set
            {
                optimizeReverseAdd = value;
            }
            get
            {
                return optimizeReverseAdd;
            }
        }

        /// <summary>
        /// Copies the existing points into a new history sized to the window plus 10.0, oldest
        /// first (age Count - 1 down to 0), so every point keeps its age and each condition's nData
        /// still addresses the same points.
        /// </summary>
        private void ReallocateHistory(double windowWidth)
        {
            WindowHistory newHistory = new WindowHistory(windowWidth + 10.0);
            for (int i = windowHistory.Count; --i >= 0; )
            {
                DataPoint dataPoint = windowHistory.GetPoint(i);
                newHistory.AddPoint(dataPoint.Time, dataPoint.Y);
            }
            windowHistory = newHistory;
            greatestWindowWidth = windowWidth;
        }


        /// <summary>
        /// Accumulates one point into the six sums; SubtractPointFromMatrix is its exact inverse,
        /// so a removed point must use the same y and t it was added with.
        /// </summary>
        private void AddPointToMatrix(double y, double t, double[] streamedMatrix)
        {
            streamedMatrix[IndexA11]++;
            streamedMatrix[IndexA12] += t;
            streamedMatrix[IndexR1] += y;
            streamedMatrix[IndexA22] += t * t;
            streamedMatrix[IndexR2] += y * t;
            streamedMatrix[IndexSqRgt] += y * y;
        }

        private void AddPointToMatrix(int age, double[] streamedMatrix)
        {
            DataPoint point = windowHistory.GetPoint(age);
            double t = point.Time - timeOrigin;
            AddPointToMatrix(point.Y, t, streamedMatrix);
        }

        private void SubtractPointFromMatrix(double y, double t, double[] streamedMatrix)
        {
            streamedMatrix[IndexA11]--;
            streamedMatrix[IndexA12] -= t;
            streamedMatrix[IndexR1] -= y;
            streamedMatrix[IndexA22] -= t * t;
            streamedMatrix[IndexR2] -= y * t;
            streamedMatrix[IndexSqRgt] -= y * y;
        }

        private void SubtractPointFromMatrix(int age, double[] streamedMatrix)
        {
            DataPoint point = windowHistory.GetPoint(age);
            double t = point.Time - timeOrigin;
            SubtractPointFromMatrix(point.Y, t, streamedMatrix);
        }

        private struct Quality
        {
            internal double y;
            internal double slope;
            internal double squareErrSum;
            internal int ndf;

            internal Quality(double y, double slope, double squareErrSum, int ndf)
            {
                this.y = y;
                this.slope = slope;
                this.squareErrSum = squareErrSum;
                this.ndf = ndf;
            }
        }


        /// <summary>
        /// Solves the 2x2 normal equations for the line y = xi1 + xi2 * t by explicit inversion,
        /// then derives the sum of squared residuals from the sums alone. Example: points (0,1),
        /// (1,3) and (2,5) give A11 3, A12 3, A22 5, R1 9, R2 13 and SqRgt 35; det is 6, xi1 is 1,
        /// xi2 is 2, and the residual is 35 + 35 - 70 = 0.
        /// </summary>
        private Quality CalculateQuality(double[] streamedMatrix, int ndf, double time)
        {
            double A11 = streamedMatrix[IndexA11];
            double A12 = streamedMatrix[IndexA12];
            double A22 = streamedMatrix[IndexA22];

            // det is zero when all window points share one time, for example a single point, and
            // the fitted values then come out infinite or NaN.
            double det = A11 * A22 - A12 * A12;
            double detI = 1.0 / det;

            double ab11 = A22 * detI;
            double ab12 = -A12 * detI;
            double ab22 = A11 * detI;

            double R1 = streamedMatrix[IndexR1];
            double R2 = streamedMatrix[IndexR2];

            double xi1 = ab11 * R1 + ab12 * R2;
            double xi2 = ab12 * R1 + ab22 * R2;

            double tmp1 = A11 * xi1 + A12 * xi2;
            double tmp2 = A12 * xi1 + A22 * xi2;

            double tmp3 = xi1 * tmp1 + xi2 * tmp2;
            double tmp4 = xi1 * R1 + xi2 * R2;

            // Expands the sum of (y - xi1 - xi2 t) squared as SqRgt + xi'A xi - 2 xi'R; rounding
            // can push a perfect fit slightly below zero, hence the clamp.
            double squareErrSum = streamedMatrix[IndexSqRgt] + tmp3 - 2.0*tmp4;
            if (squareErrSum < 0.0)
                squareErrSum = 0.0;

            // Evaluates the line at the requested time in the timeOrigin base; the slope xi2 does
            // not depend on that time base.
            double y = xi1 + xi2 * (time - timeOrigin);
            return new Quality(y, xi2, squareErrSum, ndf);
        }

        /// <summary>
        /// Two fitted parameters leave nData - 2 degrees of freedom; the line is evaluated at the
        /// time of the last stored point.
        /// </summary>
        private Quality CalculateQuality(ConditionState conditionState)
        {
            int n = conditionState.nData;
            int ndf = n - 2;
            return CalculateQuality(conditionState.streamedMatrix, ndf, timeLastPoint);
        }

        /// <summary>
        /// Adds the newest point (age 0), then drops the oldest points while they are older than
        /// the newest time minus windowWidth. Example: with width 10, the newest point at 25 and
        /// the oldest at 14 and 16, the point at 14 is subtracted, 16 stays, and the condition
        /// becomes saturated. A point exactly on the boundary is kept.
        /// </summary>
        private void UpdateConditionMatrix(ConditionState conditionState)
        {
            AddPointToMatrix(/* age */ 0, conditionState.streamedMatrix);
            conditionState.nData ++;

            double latestTime = windowHistory.GetTime(0);
            double minTime = latestTime - conditionState.windowWidth;

            while (conditionState.nData > 0)
            {
                double t = windowHistory.GetTime(conditionState.nData - 1);
                if (t >= minTime)
                    break;

                SubtractPointFromMatrix(conditionState.nData - 1, conditionState.streamedMatrix);
                conditionState.nData--;
                conditionState.isWindowSaturated = true;
            }
        }

        /// <summary>
        /// Applies the hysteresis: an unsatisfied condition turns satisfied only when both
        /// reducedChi2 and the absolute slope are within the accept limits, and a satisfied one
        /// turns unsatisfied only when either exceeds its reject limit. With accept and reject
        /// standard deviations of 0.1 and 0.2 (squared 0.01 and 0.04), a reducedChi2 of 0.02 leaves
        /// either state unchanged.
        /// </summary>
        private void UpdateConditions(ConditionState conditionState)
        {
            if (!conditionState.isWindowSaturated)
            {
                conditionState.areConditionsSatisfied = false;
                return;
            }

            Quality quality = CalculateQuality(conditionState);
            // Fewer than three points leave no degrees of freedom, so the condition is forced to
            // unsatisfied.
            if (quality.ndf <= 0)
            {
                conditionState.areConditionsSatisfied = false;
                return;
            }

            double reducedChi2 = quality.squareErrSum / quality.ndf;
            double slope = Math.Abs(quality.slope);

            if (conditionState.areConditionsSatisfied)
            {
                if (reducedChi2 > conditionState.condReject.maxSqStdDev
                  || slope > conditionState.condReject.maxSlope)
                    conditionState.areConditionsSatisfied = false;
            }
            else
            {
                if (reducedChi2 <= conditionState.condAccept.maxSqStdDev
                  && slope <= conditionState.condAccept.maxSlope)
                    conditionState.areConditionsSatisfied = true;
            }
        }

        /// <summary>
        /// Fixes timeOrigin on the first point, stores the point, and updates every condition in
        /// registration order.
        /// </summary>
        private void InternalAddPoint(double timeNewPoint, double yNewPoint)
        {
            if (!hasTimeOrigin)
            {
                timeOrigin = timeNewPoint;
                hasTimeOrigin = true;
            }

            windowHistory.AddPoint(timeNewPoint, yNewPoint);
            for (int i = 0; i < conditions.Length; i++)
            {
                UpdateConditionMatrix(conditions[i]);
                UpdateConditions(conditions[i]);
            }

            // The history is trimmed only after every condition has read it for this point.
            windowHistory.Trim();
        }

        /// <summary>
        /// Add a new data point.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <param name="y">The y.</param>
        public void AddPoint(double time, double y)
        {
            // Every sample joins the running sum, but a point is stored only when at least
            // minAllowedDeltaTime has passed since the last stored one, using the mean of all
            // bunched samples as y. Example: with the last point stored at t 10, samples at 10.3
            // (y 2) and 10.6 (y 4) are held, and a sample at 11.0 (y 6) stores y 4 at t 11.0. The
            // very first sample is stored at once.
            yBunchedSum += y;
            nBunched++;
            if (hasMinAllowedDeltaTime && hasTimeLastPoint
                && time - timeLastPoint < minAllowedDeltaTime)
                return;

            double yNewPoint = yBunchedSum / nBunched;
            InternalAddPoint(time, yNewPoint);
            timeLastPoint = time;
            hasTimeLastPoint = true;
            yBunchedSum = 0.0;
            nBunched = 0;
        }

        /// <summary>
        /// Seeds the checker from a recorded series, treating the trailing run of entries whose
        /// connectVec value is true as one continuous stretch. Without optimization, every point of
        /// that run is replayed through AddPoint. With it, each condition is first decided by
        /// scanning backward from the newest point, only the recent part of the run is replayed to
        /// rebuild the live sums, and the decided flags then overwrite those the replay produced.
        /// </summary>
        public void ReverseFillWindow(IDoubleVector timeVec, IDoubleVector yVec, IBoolVector connectVec)
        {
            if (timeVec.Count == 0)
                return;

            // startIndex is the first index of the trailing connected run: for connectVec false,
            // true, true it stops at 1.
            int startIndex = timeVec.Count;
            while (startIndex > 0 && connectVec[startIndex - 1])
                startIndex--;

            if (!optimizeReverseAdd)
            {
                for (int i = startIndex; i < timeVec.Count; i++)
                {
                    double yNewPoint = yVec[i];
                    double timeNewPoint = timeVec[i];
                    AddPoint(timeNewPoint, yNewPoint);
                }
                return;
            }

            // Times in this scan are relative to the newest time, timeStart, so they are zero or
            // negative; each condition starts from its own empty sums.
            double timeStart = timeVec[timeVec.Count - 1];
            int lastIndex = timeVec.Count;
            bool[] isWindowSaturated = new bool[conditions.Length];
            bool[] areConditionsSatisfied = new bool[conditions.Length];
            for (int condIndex = 0; condIndex < conditions.Length; condIndex++)
            {
                ConditionState conditionState = conditions[condIndex];

                double[] streamedMatrix = new double[6];
                int windowLowIndex = timeVec.Count;
                int recentIndex = timeVec.Count;
                int foundLastIndex = startIndex;
                int windowPointCount = 0;
                bool isWindowSaturatedThis = false;
                // Walks backward one connected point at a time, adding it to a window whose newer
                // edge, windowLowIndex, slides back so the window never spans more than
                // windowWidth.
                while (recentIndex > 0)
                {
                    if (!connectVec[recentIndex - 1])
                        break;
                    recentIndex--;

                    double timeNewPoint = timeVec[recentIndex];
                    double yNewPoint = yVec[recentIndex];

                    AddPointToMatrix(yNewPoint, timeNewPoint - timeStart, streamedMatrix);
                    windowPointCount++;

                    // Drops points from the newer end while the window is too wide. Each drop
                    // marks the window as saturated, and foundLastIndex keeps the largest
                    // recentIndex at which a drop happened, the start of the newest full-width
                    // window.
                    while (timeVec[windowLowIndex - 1] - timeNewPoint
                      > conditionState.windowWidth)
                    {
                        windowLowIndex--;
                        isWindowSaturatedThis = true;

                        if (recentIndex > foundLastIndex)
                            foundLastIndex = recentIndex;
                        SubtractPointFromMatrix(yVec[windowLowIndex],
                          timeVec[windowLowIndex] - timeStart, streamedMatrix);
                        windowPointCount--;
                    }

                    if (!isWindowSaturatedThis)
                        continue;

                    // At least three points are needed so that ndf is positive.
                    if (windowPointCount <= 2)
                        continue;

                    int ndf = windowPointCount - 2;
                    Quality quality = CalculateQuality(streamedMatrix, ndf, timeStart);
                    double reducedChi2 = quality.squareErrSum / ndf;
                    double slope = Math.Abs(quality.slope);

                    // The scan stops at the newest window that decides the state: a result within
                    // the accept limits marks the condition satisfied, a result beyond a reject
                    // limit leaves it unsatisfied, and a result between the two keeps scanning
                    // older windows. If the run ends undecided, the condition stays unsatisfied.
                    if (reducedChi2 <= conditionState.condAccept.maxSqStdDev &&
                        slope <= conditionState.condAccept.maxSlope)
                    {
                        areConditionsSatisfied[condIndex] = true;
                        break;
                    }
                    else if (reducedChi2 > conditionState.condReject.maxSqStdDev ||
                        slope > conditionState.condReject.maxSlope)
                        break;
                }

                // lastIndex ends as the smallest foundLastIndex over all conditions, so the replay
                // covers the widest window found. A condition whose window never saturated leaves
                // foundLastIndex at startIndex, which forces a replay of the whole run.
                if (foundLastIndex < lastIndex)
                    lastIndex = foundLastIndex;

                isWindowSaturated[condIndex] = isWindowSaturatedThis;
            }

            // Extends the replay start by up to 10 more earlier connected points, stopping at a
            // break in connectVec or at index 0.
            for (int i = 0; i < 10; i++) {
                if (lastIndex > 0 && connectVec[lastIndex - 1])
                    lastIndex--;
                else
                    break;
            }

            // Replays from lastIndex through AddPoint, so bunching applies and the history and
            // live sums are built from these points on top of any existing state.
            for (int i = lastIndex; i < timeVec.Count; i++)
            {
                double yNewPoint = yVec[i];
                double timeNewPoint = timeVec[i];
                AddPoint(timeNewPoint, yNewPoint);
            }

            // Replaces the flags left by the replay with the results of the backward scan, which
            // looked further back than the replayed points.
            for (int condIndex = 0; condIndex < isWindowSaturated.Length; condIndex++)
            {
                conditions[condIndex].isWindowSaturated = isWindowSaturated[condIndex];
                conditions[condIndex].areConditionsSatisfied =
                  areConditionsSatisfied[condIndex];
            }
        }

        /// <summary>
        /// Reset.
        /// </summary>
        public void Reset()
        {
            // Clears the history, time origin, bunching and every condition's sums and flags, but
            // keeps all registered conditions and their handles; the next point becomes the new
            // time origin.
            windowHistory = new WindowHistory(greatestWindowWidth + 10.0);
            hasTimeLastPoint = false;
            hasTimeOrigin = false;
            for (int i = 0; i < conditions.Length; i++)
            {
                ConditionState conditionState = conditions[i];
                conditionState.isWindowSaturated = false;
                conditionState.areConditionsSatisfied = false;

                double[] streamedMatrix = conditionState.streamedMatrix;
                for (int im = 0; im < streamedMatrix.Length; im++)
                    streamedMatrix[im] = 0;
                conditionState.nData = 0;
            }
            yBunchedSum = 0;
            nBunched = 0;
        }

        /// <summary>
        /// Snapshot of one condition's fit, filled by SetFit: the line value Y0 at time T0, the
        /// slope, the residual standard deviation, the time span of the window, and the two flags.
        /// </summary>
        public class Fit
        {
            private double y0;
            private double t0;
            private double slope;
            private double stdDev;
            private double timeStart;
            private double timeEnd;
            private bool areConditionsSatisfied;
            private bool isWindowSaturated;

            internal void Set(double y0, double t0, double slope, double stdDev,
              double timeStart, double timeEnd, bool areConditionsSatisfied,
              bool isWindowSaturated)
            {
                this.y0 = y0;
                this.t0 = t0;
                this.slope = slope;
                this.stdDev = stdDev;
                this.timeStart = timeStart;
                this.timeEnd = timeEnd;
                this.areConditionsSatisfied = areConditionsSatisfied;
                this.isWindowSaturated = isWindowSaturated;
            }

            public double Y0
            {
                get
                {
                    return y0;
                }
            }

            public double T0
            {
                get
                {
                    return t0;
                }
            }

            public double Slope
            {
                get
                {
                    return slope;
                }
            }

            public double StdDev
            {
                get
                {
                    return stdDev;
                }
            }

            public double TimeStart
            {
                get
                {
                    return timeStart;
                }
            }

            public double TimeEnd
            {
                get
                {
                    return timeEnd;
                }
            }

            public bool AreConditionsSatisfied
            {
                get
                {
                    return areConditionsSatisfied;
                }
            }

            public bool IsWindowSaturated
            {
                get
                {
                    return isWindowSaturated;
                }
            }
        }

        private void SetFit(ConditionState conditionState, Fit dstFit)
        {
            // Prendo direttamente i valori di conditionState, evitando un'allocazione
            // inutile
            if (conditionState.nData < 2)
            {
                // Fewer than two points in the window give a fit of NaN values with both flags
                // false.
                dstFit.Set(double.NaN, double.NaN, double.NaN, double.NaN,
                  double.NaN, double.NaN, false, false);
                return;
            }

            Quality quality = CalculateQuality(conditionState);
            // The square root of the same residual variance that the conditions compare against
            // maxSqStdDev.
            double stdDev = Math.Sqrt(quality.squareErrSum / quality.ndf);
            // Age nData - 1 is the oldest point in the window, so this value is passed as the
            // fit's start time, while timeLastPoint serves as both T0 and the end time.
            double timeEnd = windowHistory.GetTime(conditionState.nData - 1);
            dstFit.Set(quality.y, timeLastPoint, quality.slope, stdDev, timeEnd,
              timeLastPoint, conditionState.areConditionsSatisfied,
              conditionState.isWindowSaturated);
        }

        /// <summary>
        /// One Fit instance reused by every GetFit call.
        /// </summary>
        private Fit tmpFit = new Fit();

        /// <summary>
        /// Gets the fit.
        /// </summary>
        /// <param name="hCondition">The handle condition.</param>
        /// <returns>
        /// The fit.
        /// </returns>
        public Fit GetFit(HandleCondition hCondition)
        {
            // The handle must be one returned by AddCondition; any other HandleCondition makes the
            // cast throw InvalidCastException. The returned Fit is the shared tmpFit, so the next
            // GetFit call overwrites values the caller may still hold.
            ConditionState conditionState = (ConditionState)hCondition;
            SetFit(conditionState, tmpFit);
            return tmpFit;
        }
        
        public bool GetAreConditionsSatisfied(HandleCondition hCondition)
        {
            ConditionState conditionState = (ConditionState)hCondition;
            return conditionState.areConditionsSatisfied;
        }

        public bool GetIsWindowSaturated(HandleCondition hCondition)
        {
            ConditionState conditionState = (ConditionState)hCondition;
            return conditionState.isWindowSaturated;
        }
    }
}
