/*
 * Reduces one y column of a sampled curve to fewer points and shapes the result as a spline. In
 * that spline both time and y are weighted sums of control values taken at a fractional index x.
 * Each source sample is mapped back to its x by a Newton solve on the time spline, and the spline
 * y there is compared with the sample's y. The protected overrides score a pair of adjacent points
 * and build their merged point, each inside a local window of 24 or 25 control points.
 * ReduceAndLinOptimize refits every y value through FullYSolver, and ReduceAndOptimize also moves
 * interior times through TimeOptimizeEvaluator. The nested helpers reach splineWeight,
 * neighbourRadius and the shared Newton solver through their owner reference.
 */
using System;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity
{
    public class AdaptiveSplineReducer : GeneralAdaptiveReducer
    {
        /// <summary>
        /// Evaluates the y spline at a fractional control index: the sum of control y values times
        /// the spline weight for that index.
        /// </summary>
        class FnSpliner
        {
            AdaptiveSplineReducer owner;
            /// <summary>
            /// One control y value per control index, where index i is spline parameter x = i.
            /// </summary>
            double[] yPoints;

            /// <summary>
            /// Reads the configured y column from the current reduced points at the given point
            /// indices, in that order.
            /// </summary>
            internal FnSpliner(AdaptiveSplineReducer owner, int[] indexPoints)
            {
                this.owner = owner;
                this.yPoints = new double[indexPoints.Length];

                for(int i = 0; i < indexPoints.Length; i++)
                {
                    yPoints[i] = owner.GetPoint(indexPoints[i]).YData[owner.indexYColumn];
                }
            }
            /// <summary>
            /// Keeps the array reference without copying, so later changes to the array show in
            /// Evaluate; null is accepted here and the array is set later through YPoints.
            /// </summary>
            internal FnSpliner(AdaptiveSplineReducer owner, double[] yPoints)
            {
                this.owner = owner;
                this.yPoints = yPoints;
            }

            internal double[] YPoints
            {
                get { return this.yPoints; }
                set { this.yPoints = value; }
            }

            /// <summary>
            /// Sums only indices within neighbourRadius of x, since weights outside that range are
            /// not read. Indices past either end are clamped, so the end control values repeat.
            /// </summary>
            public double Evaluate(double x)
            {
                // For example, neighbourRadius 2 and x = 3.4 give lower = 1 and upper = ceil(5.4)
                // = 6, so indices 1 through 6 are tried.
                int lower = (int)x - owner.neighbourRadius;
                int upper = (int)Math.Ceiling(x + owner.neighbourRadius);

                double retVal = 0;
                for(int i = lower; i <= upper; i++)
                {
                    double weight = owner.splineWeight.GetWeight(x, i);
                    if(weight != 0)
                    {
                        int index = i;
                        // Clamping makes an index of -1 reuse yPoints[0], and an index of Length
                        // reuse the last value.
                        if(index < 0)
                            index = 0;
                        if(index >= yPoints.Length)
                            index = yPoints.Length - 1;
                        retVal += yPoints[index] * weight;
                    }
                }
                return retVal;
            }
        }
        /// <summary>
        /// Time spline over control indices. Besides plain evaluation, it gives the Newton solver
        /// time(x) minus TargetTime and the derivative of that, so the root is the x where the
        /// spline passes a given time.
        /// </summary>
        class TimeSpliner : NewtonEvaluator
        {
            AdaptiveSplineReducer owner;
            double[] timePoints;
            /// <summary>
            /// When false, indices are not clamped, and the caller's array must cover every index
            /// from lower to upper that has a nonzero weight.
            /// </summary>
            bool capBounds;
            double targetTime;

            /// <summary>
            /// A single result object is reused, so each evaluate call overwrites the values
            /// returned by the previous call.
            /// </summary>
            NewtonEvaluation retVal = new NewtonEvaluation();

            internal TimeSpliner(AdaptiveSplineReducer owner, int[] indexPoints, bool capBounds)
            {
                this.owner = owner;
                this.timePoints = new double[indexPoints.Length];
                this.capBounds = capBounds;
                for(int i = 0; i < indexPoints.Length; i++)
                {
                    timePoints[i] = owner.GetPoint(indexPoints[i]).Time;
                }
            }
            internal TimeSpliner(AdaptiveSplineReducer owner, double[] timePoints, bool capBounds)
            {
                this.owner = owner;
                this.timePoints = timePoints;
                this.capBounds = capBounds;
            }

            internal double[] TimePoints
            {
                get { return this.timePoints; }
                set { this.timePoints = value; }
            }

            /// <summary>
            /// Same weighted sum as FnSpliner.Evaluate over time values, with clamping only when
            /// capBounds is set.
            /// </summary>
            public double Evaluate(double x)
            {
                int lower = (int)x - owner.neighbourRadius;
                int upper = (int)Math.Ceiling(x + owner.neighbourRadius);

                double retVal = 0;
                for(int i = lower; i <= upper; i++)
                {
                    double weight = owner.splineWeight.GetWeight(x, i);
                    if(weight != 0)
                    {
                        int index = i;
                        if(capBounds)
                        {
                            if(index < 0)
                                index = 0;
                            if(index >= timePoints.Length)
                                index = timePoints.Length - 1;
                        }
                        retVal += timePoints[index] * weight;
                    }
                }
                return retVal;
            }

            /// <summary>
            /// Time whose spline parameter is searched; it must be set before the solver calls
            /// evaluate.
            /// </summary>
            internal double TargetTime
            {
                get { return this.targetTime; }
                set { this.targetTime = value; }
            }

            /// <summary>
            /// Returns fn = sum((t_i - TargetTime) * w_i(x)) and dFndX = sum((t_i - TargetTime) *
            /// dw_i/dx). The derivative comes from GetDWeightDX, so Newton steps use the analytic
            /// slope.
            /// </summary>
            public NewtonEvaluation evaluate(double x)
            {
                int lower = (int)x - owner.neighbourRadius;
                int upper = (int)Math.Ceiling(x + owner.neighbourRadius);

                double retVal = 0;
                double dRetVal = 0;
                double d2RetVal = 0;
                double delta = 1e-7;
                for(int i = lower; i <= upper; i++)
                {
                    double weight = owner.splineWeight.GetWeight(x, i);
                    double weightDel = owner.splineWeight.GetWeight(x + delta, i);
                    double dWeightDX = owner.splineWeight.GetDWeightDX(x, i);
                    double numCheckdWeightDX = (weightDel - weight) / delta;
                    // A term counts when its weight or its derivative is nonzero, so indices at
                    // the edge of the support still add to the slope.
                    if((weight != 0) || (dWeightDX != 0) || (weightDel != 0))
                    {
                        int index = i;
                        if(capBounds)
                        {
                            if(index < 0)
                                index = 0;
                            if(index >= timePoints.Length)
                                index = timePoints.Length - 1;
                        }
                        // Subtracting TargetTime from each control time shifts the weighted sum by
                        // TargetTime times the weight total.
                        double timeInfluence = timePoints[index] - targetTime;
                        retVal += timeInfluence * weight;
                        dRetVal += timeInfluence * dWeightDX;
                        d2RetVal += timeInfluence * weightDel;
                    }
                }
                this.retVal.fn = retVal;
                this.retVal.dFndX = dRetVal;
                double num2DRetVal = (d2RetVal - retVal) / delta;
                return this.retVal;
            }
        }

        /// <summary>
        /// Finds the y control values that best fit all source samples in a least-squares sense,
        /// with the reduced times held fixed. Between calls it caches the spline x of every source
        /// sample, so only samples near changed times are solved again.
        /// </summary>
        class FullYSolver
        {
            AdaptiveSplineReducer owner;

            TableRawData sourceData;
            TimeSpliner timeSpliner;
            /// <summary>
            /// Reduced times seen by the last UpdateCache call; the time spliner reads this same
            /// array.
            /// </summary>
            double[] cacheSourceTimes;
            /// <summary>
            /// Per reduced point: whether its time changed on the last call, and whether it lies
            /// within two points of such a change.
            /// </summary>
            bool[] wasModified;
            bool[] needRecalc;
            /// <summary>
            /// Spline parameter x for each source sample, kept across calls and rewritten only
            /// where needed.
            /// </summary>
            double[] cachedXVals;

            LeastSquareFitter fitter;
            /// <summary>
            /// Row buffer for the fitter, with one coefficient per reduced point; it is zeroed
            /// after each row is added.
            /// </summary>
            double[] tmpLine;

            internal FullYSolver(AdaptiveSplineReducer owner, TableRawData sourceData, int numReducedPoints)
            {
                this.owner = owner;

                this.sourceData = sourceData;
                this.timeSpliner = new TimeSpliner(owner, (double[])null, true); // (double[])null is intentional (data set by first call to UpdateCache).

                this.fitter = new LeastSquareFitter(numReducedPoints, true);
                this.tmpLine = new double[numReducedPoints];

                this.cacheSourceTimes = new double[numReducedPoints];
                this.wasModified = new bool[numReducedPoints];
                this.needRecalc = new bool[numReducedPoints];

                for(int i = 0; i < numReducedPoints; i++)
                {
                    // NegativeInfinity differs from every real time, so the first UpdateCache
                    // marks all points as modified and solves every source sample.
                    cacheSourceTimes[i] = double.NegativeInfinity;
                }

                // One cached x per source sample.
                this.cachedXVals = new double[sourceData.TimeData.Length];
            }

            internal TableRawData SourceData
            {
                get { return this.sourceData; }
            }

            /// <summary>
            /// Compares the new reduced times with the cache and marks which points need a
            /// recalculation. It then re-solves x for each source sample whose bracketing reduced
            /// points are marked. The times array must be as long as the reduced point count.
            /// </summary>
            void UpdateCache(double[] times)
            {
                for(int i = 0; i < times.Length; i++)
                {
                    double newTime = times[i];
                    bool mod = (cacheSourceTimes[i] != newTime);

                    wasModified[i] = mod;
                    cacheSourceTimes[i] = newTime;
                    needRecalc[i] = mod;
                }

                // Value changes could affect untill 2 points away (due to 3rd grade spline).
                //  Exception near ends, but we don't mind recalc too many...

                int lookForward = 2;
                // Sliding window count of modified points within two places of i: index i+2 is
                // added before the check and i-2 is removed after it. For example, if only point 5
                // changed, sum is 1 for i = 3 through 7, so points 3 to 7 are marked.
                int sum = 0;
                for(int i = -lookForward; i < times.Length; i++)
                {
                    int iPlus = i + lookForward;
                    if((iPlus < wasModified.Length) && wasModified[iPlus])
                        sum++;

                    if((i >= 0) && (sum > 0))
                        needRecalc[i] = true;

                    int iMinus = i - lookForward;
                    if((iMinus >= 0) && wasModified[iMinus])
                        sum--;
                }

                // Points the spliner at the cache array itself, so it always uses the latest
                // times.
                timeSpliner.TimePoints = this.cacheSourceTimes;

                double[] allSourceTimes = this.sourceData.TimeData;

                // The bracket index only moves forward, so source times and reduced times are both
                // taken as ascending; each source time ends up between cacheSourceTimes[k] and
                // [k+1].
                int indexClosestTime = 0;
                for(int i = 0; i < allSourceTimes.Length; i++)
                {
                    double timeStest = allSourceTimes[i];
                    for(; indexClosestTime + 1 < cacheSourceTimes.Length && cacheSourceTimes[indexClosestTime + 1] < timeStest; indexClosestTime++)
                    {
                    }

                    // Samples whose two bracket points are both unmarked keep their x from the
                    // previous call.
                    if(this.needRecalc[indexClosestTime] || this.needRecalc[indexClosestTime + 1])
                    {
                        double minTime = cacheSourceTimes[indexClosestTime];
                        double maxTime = cacheSourceTimes[indexClosestTime + 1];
                        // The start guess interpolates linearly inside the bracket. With bracket
                        // times 10 and 20 at index 3 and a source time of 12, startX = 3 + 2/10 =
                        // 3.2.
                        double startX = indexClosestTime + (timeStest - minTime) / (maxTime - minTime);
                        timeSpliner.TargetTime = timeStest;
                        double tmp = owner.solver.solve(timeSpliner, startX);

                        cachedXVals[i] = tmp;
                    }
                }
            }

            /// <summary>
            /// Returns the live cache array, which is valid for the times passed to the latest
            /// Solve.
            /// </summary>
            internal double[] GetCachedXVals()
            {
                return this.cachedXVals;
            }

            /// <summary>
            /// Builds one least-squares row per source sample, made of the spline weights of its
            /// cached x over the reduced points, with the sample's y as the target. The fitter's
            /// solution is one y value per reduced point.
            /// </summary>
            internal double[] Solve(double[] times)
            {
                UpdateCache(times);
                fitter.beginFit();

                double[] allSourceTimes = this.sourceData.TimeData;
                double[] allSourceYVals = this.sourceData.YDatas[this.owner.indexYColumn];

                int radius = this.owner.neighbourRadius;
                for(int i = 0; i < sourceData.TimeData.Length; i++)
                {
                    double timeStest = allSourceTimes[i];
                    double yAct = allSourceYVals[i];

                    double times0 = cachedXVals[i];
                    int indTimes0 = (int)Math.Floor(times0);

                    int indicesLowerWeight = indTimes0 - radius;
                    // The row covers floor(x) - radius up to floor(x) + radius + 1. For x = 7.3
                    // and radius 2 that is indices 5 through 8.
                    int indicesTop = indTimes0 + radius + 2;
                    for(int nextInd = indicesLowerWeight; nextInd < indicesTop; nextInd++)
                    {
                        double weight = owner.splineWeight.GetWeight(times0, nextInd);

                        if(weight != 0)
                        {
                            int ind = nextInd;

                            // Clamped indices add their weight to the first or last column, which
                            // matches the end repetition in FnSpliner.Evaluate.
                            if(ind < 0)
                                ind = 0;
                            if(ind >= cacheSourceTimes.Length)
                                ind = cacheSourceTimes.Length - 1;
                            tmpLine[ind] += weight;
                        }
                    }

                    fitter.addLine(tmpLine, yAct);
                    // Clears only the clamped range that the row could have written, so the buffer
                    // is all zeros again for the next sample.
                    if(indicesLowerWeight < 0)
                        indicesLowerWeight = 0;
                    if(indicesTop > cacheSourceTimes.Length)
                        indicesTop = cacheSourceTimes.Length;
                    for(int nextInd = indicesLowerWeight; nextInd < indicesTop; nextInd++)
                    {
                        tmpLine[nextInd] = 0;
                    }
                }

                double[] retVal = fitter.solve();

                return retVal;
            }
        }
        /// <summary>
        /// Error function for the multi-parameter Newton solve. Its parameters are the interior
        /// reduced times; for each set it refits y by least squares and returns the spline's
        /// residual at every source sample.
        /// </summary>
        class TimeOptimizeEvaluator : MultiParameterFunction
        {
            AdaptiveSplineReducer owner;
            FullYSolver ySolver;
            TableRawData sourceData;
            FnSpliner fnSpliner;
            double[] timeVec;

            double[] retVal;

            internal TimeOptimizeEvaluator(AdaptiveSplineReducer owner, FullYSolver ySolver, double[] initialTimeVec)
            {
                this.owner = owner;
                this.ySolver = ySolver;
                this.sourceData = ySolver.SourceData;
                // Cloning keeps the caller's time array unchanged while the parameters are written
                // in.
                this.timeVec = (double[])initialTimeVec.Clone();

                this.fnSpliner = new FnSpliner(owner, (double[])null);
                this.retVal = new double[sourceData.TimeData.Length];
            }
            /// <summary>
            /// The first and last times stay fixed, so parameter i goes into timeVec[i + 1].
            /// </summary>
            public GaltaVan.Util.StdMath.ErrorVector evaluate(double[] parameters)
            {
                for(int i = 0; i < parameters.Length; i++)
                {
                    timeVec[i + 1] = parameters[i];
                }
                // Solve also refreshes the cached x values that are read below, so it must run
                // before GetCachedXVals.
                double[] yVec = ySolver.Solve(timeVec);
                fnSpliner.YPoints = yVec;

                double[] cachedXVals = ySolver.GetCachedXVals();
                double[] dataYVals = sourceData.YDatas[owner.indexYColumn];

                for(int i = 0; i < dataYVals.Length; i++)
                {
                    double xIndex = cachedXVals[i];
                    double yVal = fnSpliner.Evaluate(xIndex);
                    // The residual is spline minus data, one entry per source sample.
                    double err = yVal - dataYVals[i];
                    retVal[i] = err;
                }
                return new ErrorVector(retVal);
            }
        }

        /// <summary>
        /// Weight function that all nested spliners use.
        /// </summary>
        ISplineWeight splineWeight;
        int indexYColumn;
        int numWeightPoints;
        /// <summary>
        /// Half the weight support, rounded up; it sets how far from x the evaluation loops and the
        /// error windows reach.
        /// </summary>
        int neighbourRadius;

        /// <summary>
        /// One Newton solver shared by SolveX and FullYSolver, each of which sets the target time
        /// before calling it.
        /// </summary>
        NewtonRaphsonSolver solver = new NewtonRaphsonSolver(10);
        public AdaptiveSplineReducer(IAbortQuerier abortQuerier, ISplineWeight splineWeight, int indexYColumn)
            : base(3, abortQuerier)
        {
            this.splineWeight = splineWeight;
            this.numWeightPoints = splineWeight.NumPoints;
            // For example, 4 weight points give radius 2 and 5 give radius 3.
            this.neighbourRadius = (int)Math.Ceiling(numWeightPoints / 2.0);

            this.indexYColumn = indexYColumn;
        }

        /// <summary>
        /// A negative index from GetIndexNextPoint is treated as "no next point", and the same
        /// index is returned, so repeated steps stop at the last point.
        /// </summary>
        int GetCappedIndexNextPoint(int indexPoint)
        {
            int retVal = GetIndexNextPoint(indexPoint);
            if(retVal < 0)
                return indexPoint;
            return retVal;
        }
        int GetCappedIndexPreviousPoint(int indexPoint)
        {
            int retVal = GetIndexPreviousPoint(indexPoint);
            if(retVal < 0)
                return indexPoint;
            return retVal;
        }
        /// <summary>
        /// Takes |relative| capped steps forward or backward, so a request past an end lands on
        /// that end point.
        /// </summary>
        int GetCappedIndexNeighbourPoint(int indexPoint, int relative)
        {
            for(; relative > 0; relative--)
            {
                indexPoint = GetCappedIndexNextPoint(indexPoint);
            }
            for(; relative < 0; relative++)
            {
                indexPoint = GetCappedIndexPreviousPoint(indexPoint);
            }
            return indexPoint;
        }

        DataPointData GetCappedNeighbourPoint(int indexPoint, int relative)
        {
            int tmp = GetCappedIndexNeighbourPoint(indexPoint, relative);
            return GetPoint(tmp);
        }

        /// <summary>
        /// Finds the spline parameter x whose spline time equals targetTime, starting from a linear
        /// interpolation inside the bracketing control times.
        /// </summary>
        double SolveX(TimeSpliner timeSpliner, double targetTime)
        {
            double[] timePoints = timeSpliner.TimePoints;

            // From findCollapsedLine: the beginning of the curve is oversampled, 
            //  so to avoid heavy search let's assume given y-vals are more likely
            //  for large indices.
            int i = 0;
            int middle = timePoints.Length / 2;
            // The scan stops at the first i whose next time is greater than the target. With times
            // 0, 10, 20 and target 15 it stops at i = 1.
            for(; i + 1 < timePoints.Length; i++)
            {
                double nextTime = timePoints[i + 1];
                if(nextTime > targetTime)
                    break;

                if(i <= middle)
                {
                    if(nextTime > targetTime)
                        break;
                }
                else
                {
                    if(nextTime >= targetTime)
                        break;
                }
            }

            // An exact hit on a control time returns its integer index without running Newton.
            double minTime = timePoints[i];
            if(minTime == targetTime)
                return i;

            double maxTime = timePoints[i + 1];
            double startX;
            // A target before the bracket, or a zero-width bracket, starts at i, which avoids a
            // division by zero.
            if((targetTime <= minTime) || (maxTime == minTime))
            {
                startX = i;
            }
            else
            {
                startX = i + (targetTime - minTime) / (maxTime - minTime);
            }
            if(targetTime == 999)
            {
                Console.WriteLine("ldskhf");
            }
            timeSpliner.TargetTime = targetTime;
            double tmp = solver.solve(timeSpliner, startX);
            // A NaN result from the solver becomes a CalculationFailedException, so a failed merge
            // is reported instead of spreading NaN.
            if(double.IsNaN(tmp))
                throw new CalculationFailedException("AdaptiveSplineReducer failed");
            return tmp;
        }

        /// <summary>
        /// Merges two adjacent points into one placed at their mid time. The merged y is the single
        /// value that minimises the squared error against the source samples near the pair, while
        /// all neighbouring points stay fixed.
        /// </summary>
        protected override DataPointData CalculateCollapsedLine(int indexLeftPoint, int indexRightPoint)
        {
            DataPointData leftData = GetPoint(indexLeftPoint);
            DataPointData rightData = GetPoint(indexRightPoint);

            double collapsedLineTime = (leftData.Time + rightData.Time) / 2;

            // Twelve neighbours on each side plus the merged point give 25 control points, with
            // the merged point at index 12.
            int radius = 12;
            int diameter = radius * 2;

            double[] xPoints = new double[diameter + 1];
            // yPyy1 and yPoints differ only at the centre (0 against 1). Because the spline is
            // linear in its y values, the difference of their splines is the centre point's weight
            // curve, and yPyy1 alone is the curve with the centre set to zero.
            double[] yPyy1 = new double[diameter + 1];
            double[] yPoints = new double[diameter + 1];

            xPoints[radius] = collapsedLineTime;
            yPyy1[radius] = 0; // Temporary store fixed y-vals.
            yPoints[radius] = 1; // Temporary store fixed y-vals.

            int indexPrevSource = indexLeftPoint;
            DataPointData pointData;
            // The first step already moves off the left point, so the window leaves out both
            // points being merged and the merged point takes their place.
            for(int i = radius; --i >= 0; )
            {
                indexPrevSource = GetCappedIndexPreviousPoint(indexPrevSource);
                pointData = GetPoint(indexPrevSource);
                xPoints[i] = pointData.Time;
                yPyy1[i] = yPoints[i] = pointData.YData[indexYColumn];
            }
            int indexNextSource = indexRightPoint;
            for(int i = radius; ++i < xPoints.Length; )
            {
                indexNextSource = GetCappedIndexNextPoint(indexNextSource);
                pointData = GetPoint(indexNextSource);
                xPoints[i] = pointData.Time;
                yPyy1[i] = yPoints[i] = pointData.YData[indexYColumn];
            }
            // Unclamped, since the 25 real times cover the indices used when x stays near the
            // centre.
            TimeSpliner timeSpliner = new TimeSpliner(this, xPoints, false);
            FnSpliner yySpliner = new FnSpliner(this, yPyy1);
            FnSpliner y1Spliner = new FnSpliner(this, yPoints);

            // Only source samples between the points neighbourRadius steps beyond the pair are
            // used, where the merged point's weight can reach.
            DataPointData leftNeighbour = GetCappedNeighbourPoint(indexLeftPoint, -neighbourRadius);
            double minTime = leftNeighbour.Time;
            double maxTime = GetCappedNeighbourPoint(indexRightPoint, neighbourRadius).Time;

            // Walks back from the approximate source index until the previous sample is at or
            // before minTime, so no sample inside the window is skipped.
            int i0 = leftNeighbour.ApproxIndexSourceData;
            while(i0 > 0)
            {
                DataPointData sourcePoint = GetSourcePoint(i0 - 1);
                if(sourcePoint.Time <= minTime)
                    break;
                i0--;
            }
            int indexSource = i0;

            double xx = 0;
            double yy = 0;

            while(true)
            {
                if(indexSource >= NumSourcePoints)
                    break;

                DataPointData sourcePoint = GetSourcePoint(indexSource);
                double sourceTime = sourcePoint.Time;
                if(sourceTime > maxTime)
                    break;

                if(sourceTime >= minTime)
                {
                    double yAct = sourcePoint.YData[indexYColumn];

                    double xTest = SolveX(timeSpliner, sourceTime);
                    double yTest1 = yySpliner.Evaluate(xTest);
                    double yTest2 = y1Spliner.Evaluate(xTest);

                    // yRel2 is the merged point's weight at this sample, and yRelAct is what
                    // remains of the sample's y after the fixed neighbours' share.
                    double yRel2 = yTest2 - yTest1;
                    double yRelAct = yAct - yTest1;

                    // Sums for the one-variable normal equation newY * sum(b^2) = sum(b * r).
                    xx += yRel2 * yRel2;
                    yy += yRel2 * yRelAct;
                }

                indexSource++;
            }

            // For example, weights 1 and 1 with remainders 0.5 and 1.5 give xx = 2, yy = 2 and
            // newY = 1.
            double newY = yy / xx;

            // The clone keeps every other y column from the left point; only the fitted column
            // changes.
            double[] newYData = (double[])leftData.YData.Clone();
            newYData[indexYColumn] = newY;
            DataPointData retVal = new DataPointData(collapsedLineTime, newYData, true, leftData.ApproxIndexSourceData);
            return retVal;
        }

        /// <summary>
        /// Sum of squared differences between source y and the spline y at each source sample whose
        /// time lies in [timeStart, timeEnd].
        /// </summary>
        double CalculateError(TimeSpliner timeSpliner, FnSpliner fnSpliner, int approxIndexSourceStart, double timeStart, double timeEnd)
        {
            // Same backward walk as in CalculateCollapsedLine, so the sum starts at the first
            // sample inside the window.
            while(approxIndexSourceStart > 0)
            {
                DataPointData sourcePoint = GetSourcePoint(approxIndexSourceStart - 1);
                if(sourcePoint.Time <= timeStart)
                    break;
                approxIndexSourceStart--;
            }

            int indexSource = approxIndexSourceStart;
            double retVal = 0;
            while(true)
            {
                if(indexSource >= NumSourcePoints)
                    break;

                DataPointData sourcePoint = GetSourcePoint(indexSource);

                double sourceTime = sourcePoint.Time;
                if(sourceTime > timeEnd)
                    break;

                if(sourceTime >= timeStart)
                {
                    double yAct = sourcePoint.YData[indexYColumn];

                    double xTest = SolveX(timeSpliner, sourceTime);
                    double yTest1 = fnSpliner.Evaluate(xTest);

                    double err = yAct - yTest1;
                    retVal += err * err;
                }

                indexSource++;
            }

            return retVal;
        }
        /// <summary>
        /// Error of the curve as it stands: 12 points ending at the left point and 12 starting at
        /// the right point, scored over the same source window as CalculateCollapsedError, so the
        /// two results can be compared.
        /// </summary>
        protected override double CalculateError(int indexLeftPoint, int indexRightPoint)
        {
            int radius = 12;

            int[] indices = new int[radius * 2];

            int tmpInd = indexLeftPoint;
            // The index is stored before stepping, so indices[11] is the left point and
            // indices[12] is the right point; this differs from the merge windows, which leave
            // both out.
            for(int i = radius; --i >= 0; )
            {
                indices[i] = tmpInd;
                tmpInd = GetCappedIndexPreviousPoint(tmpInd);
            }
            tmpInd = indexRightPoint;
            for(int i = radius; i < indices.Length; i++)
            {
                indices[i] = tmpInd;
                tmpInd = GetCappedIndexNextPoint(tmpInd);
            }

            // Both spliners read the same 24 points, time from one and y from the other.
            TimeSpliner timeSpliner = new TimeSpliner(this, indices, false);
            FnSpliner fnSpliner = new FnSpliner(this, indices);

            DataPointData leftNeighbour = GetCappedNeighbourPoint(indexLeftPoint, -neighbourRadius);
            double minTime = leftNeighbour.Time;
            double maxTime = GetCappedNeighbourPoint(indexRightPoint, neighbourRadius).Time;

            int approxIndexSource = leftNeighbour.ApproxIndexSourceData;

            double retVal = CalculateError(timeSpliner, fnSpliner, approxIndexSource, minTime, maxTime);

            return retVal;
        }
        /// <summary>
        /// Error of the curve after the merge: the same 12 neighbours on each side with mergedPoint
        /// in the centre, scored over the same source window as CalculateError.
        /// </summary>
        protected override double CalculateCollapsedError(int indexLeftPoint, int indexRightPoint, DataPointData mergedPoint)
        {
            int radius = 12;

            double[] xPoints = new double[radius * 2 + 1];
            double[] yPoints = new double[radius * 2 + 1];

            xPoints[radius] = mergedPoint.Time;
            yPoints[radius] = mergedPoint.YData[indexYColumn];

            int tmpIndSource = indexLeftPoint;
            DataPointData pointData;
            for(int i = radius; --i >= 0; )
            {
                tmpIndSource = GetCappedIndexPreviousPoint(tmpIndSource);
                pointData = GetPoint(tmpIndSource);
                xPoints[i] = pointData.Time;
                yPoints[i] = pointData.YData[indexYColumn];
            }
            tmpIndSource = indexRightPoint;
            for(int i = radius; ++i < xPoints.Length; )
            {
                tmpIndSource = GetCappedIndexNextPoint(tmpIndSource);
                pointData = GetPoint(tmpIndSource);
                xPoints[i] = pointData.Time;
                yPoints[i] = pointData.YData[indexYColumn];
            }

            TimeSpliner timeSpliner = new TimeSpliner(this, xPoints, false);
            FnSpliner fnSpliner = new FnSpliner(this, yPoints);

            DataPointData leftNeighbour = GetCappedNeighbourPoint(indexLeftPoint, -neighbourRadius);
            double minTime = leftNeighbour.Time;
            double maxTime = GetCappedNeighbourPoint(indexRightPoint, neighbourRadius).Time;

            int approxIndexSource = leftNeighbour.ApproxIndexSourceData;

            double retVal = CalculateError(timeSpliner, fnSpliner, approxIndexSource, minTime, maxTime);

            return retVal;
        }

        /// <summary>
        /// Reduces the data, keeps the reduced times and replaces the y values with the global
        /// least-squares fit over all source samples. Only the fitted y column is returned, and the
        /// connect flags come from the reduction.
        /// </summary>
        public TableRawData ReduceAndLinOptimize(TableRawData sourceData, int numRequiredPoints, IProgressListener progressListener)
        {
            TableRawData reducedData = Reduce(sourceData, numRequiredPoints, progressListener);

            int numWhich = reducedData.TimeData.Length;
            FullYSolver fullYSolver = new FullYSolver(this, sourceData, numWhich);
            double[] lastOptimized = fullYSolver.Solve(reducedData.TimeData);

            TableRawData retVal = new TableRawData(reducedData.TimeData, new double[][] { lastOptimized }, reducedData.ConnectData);

            return retVal;
        }

        /// <summary>
        /// Reduces the data, then uses a multi-parameter Newton solve to move the interior times so
        /// that the residual at every source sample shrinks, refitting y at each step. The first
        /// and last reduced times stay fixed.
        /// </summary>
        public TableRawData ReduceAndOptimize(TableRawData sourceData, int numRequiredPoints, IProgressListener progressListener)
        {
            TableRawData reducedData = Reduce(sourceData, numRequiredPoints, progressListener);

            int numWhich = reducedData.TimeData.Length;
            FullYSolver fullYSolver = new FullYSolver(this, sourceData, numWhich);

            // Interior times only, so at least two reduced points are needed; fewer would give a
            // negative array length.
            double[] parameters = new double[numWhich - 2];
            for(int i = 0; i < parameters.Length; i++)
                parameters[i] = reducedData.TimeData[i + 1];
            double[] parameterStepSizes = new double[parameters.Length];
            for(int i = 0; i < parameterStepSizes.Length; i++)
                parameterStepSizes[i] = 1e-2;

            TimeOptimizeEvaluator timeOptimizeEvaluator = new TimeOptimizeEvaluator(this, fullYSolver, reducedData.TimeData);

            MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver(20);
            double[] lastOptimized = solver.solve(timeOptimizeEvaluator, parameters, parameterStepSizes);

            // Rebuilds the full time vector with the end times unchanged and the optimised
            // interior times in between.
            double[] fullTimes = (double[])reducedData.TimeData.Clone();
            for(int i = 0; i < lastOptimized.Length; i++)
            {
                fullTimes[i + 1] = lastOptimized[i];
            }
            // A final least-squares solve at the optimised times gives the y values that match
            // them.
            double[] lastOptimizedFullY = fullYSolver.Solve(fullTimes);

            TableRawData retVal = new TableRawData(fullTimes, new double[][] { lastOptimizedFullY }, reducedData.ConnectData);

            return retVal;
        }

        /// <summary>
        /// Builds 1000 samples of a sine wave plus a bump at the middle, reduces them to 30 points
        /// in three ways (plain, y-refit and time-optimised) and sums the squared spline error of
        /// each against the samples.
        /// </summary>
        public static void Test()
        {
            int numPoints = 1000;
            double[] xvec = new double[numPoints];
            double[] yvec = new double[numPoints];
            bool[] connect = new bool[numPoints];

            SmoothBumpFunction weightFunc = new SmoothBumpFunction();
            for(int i = 0; i < numPoints; i++)
            {
                double x = i;
                xvec[i] = x;
                yvec[i] = Math.Sin(x * 0.01) + weightFunc.Evaluate((x - numPoints / 2) / 10);
                connect[i] = true;
            }

            TableRawData sourceData = new TableRawData(xvec, new double[][] { yvec }, connect);
            // The weight function is built by two integrations of the bump function and then
            // passed through OrderAddSplineWeight, the same chain as in Test2.
            IntegralSplineWeight weight1 = new IntegralSplineWeight(weightFunc);
            IntegralSplineWeight weight2 = new IntegralSplineWeight(weight1);
            OrderAddSplineWeight weight3 = new OrderAddSplineWeight(weight2);
            ISplineWeight weightFunction = weight3;
            // A null abort querier and a null progress listener are passed, so these test runs
            // report no progress.
            AdaptiveSplineReducer adaptiveReducer = new AdaptiveSplineReducer(null, weightFunction, 0);

            TableRawData reducedData = adaptiveReducer.Reduce(sourceData, 30, null);

            TableRawData reducedOptimizedData = adaptiveReducer.ReduceAndLinOptimize(sourceData, 30, null);

            TableRawData fullOptimizedData = adaptiveReducer.ReduceAndOptimize(sourceData, 30, null);
            SplineFunction redSpline = new SplineFunction(reducedData, weightFunction);
            SplineFunction redOptSpline = new SplineFunction(reducedOptimizedData, weightFunction);
            SplineFunction redFullSpline = new SplineFunction(fullOptimizedData, weightFunction);

            double[] redY = new double[numPoints];
            double[] redOptY = new double[numPoints];
            double[] redFullY = new double[numPoints];
            double[] redErr = new double[numPoints];
            double[] redOptErr = new double[numPoints];
            double[] redFullErr = new double[numPoints];

            double redSumSq = 0;
            double redOptSumSq = 0;
            double redFullSumSq = 0;

            // Evaluates the three reduced splines at each original x and accumulates their squared
            // errors in redSumSq, redOptSumSq and redFullSumSq.
            for(int i = 0; i < numPoints; i++)
            {
                double x = i;
                double redVal = redSpline.evaluate(x);
                redY[i] = redVal;
                double redOptVal = redOptSpline.evaluate(x);
                redOptY[i] = redOptVal;
                double redFullVal = redFullSpline.evaluate(x);
                redFullY[i] = redFullVal;

                double redErrVal = redVal - yvec[i];
                redErr[i] = redErrVal;
                redSumSq += (redErrVal) * (redErrVal);

                double redOptErrVal = redOptVal - yvec[i];
                redOptErr[i] = redOptErrVal;
                redOptSumSq += (redOptErrVal) * (redOptErrVal);

                double redFullErrVal = redFullVal - yvec[i];
                redFullErr[i] = redFullErrVal;
                redFullSumSq += (redFullErrVal) * (redFullErrVal);
            }
            Console.WriteLine("Häppo");
        }

        /// <summary>
        /// Probes the weight function at 1000 x values: it prints the weight sum, the weighted
        /// index sum and the squared gap between GetDWeightDX and a forward difference.
        /// </summary>
        public static void Test2()
        {
            SmoothBumpFunction weightFunc = new SmoothBumpFunction();
            IntegralSplineWeight weight1 = new IntegralSplineWeight(weightFunc);
            IntegralSplineWeight weight2 = new IntegralSplineWeight(weight1);
            OrderAddSplineWeight weight3 = new OrderAddSplineWeight(weight2);
            ISplineWeight weightFunction = weight3;

            // A fixed seed makes the sampled x values repeat from run to run.
            Random random = new Random(123);
            for(int i = 0; i < 1000; i++)
            {
                double testX = random.NextDouble();

                // Covers integer indices within 4 of x, so every index with a nonzero weight is
                // taken to lie in this range.
                int xWithWeight = (int)Math.Floor(testX - 4);
                int endWithWeight = (int)Math.Ceiling(testX + 4);

                double sum = 0;
                double sumX = 0;
                double sum2 = 0;
                double sum3 = 0;
                double sumdWeightCDX = 0;
                double dt = 0.001;
                double errDiff = 0;
                for(; xWithWeight <= endWithWeight; xWithWeight++)
                {
                    double x = weightFunction.GetWeight(testX, xWithWeight);
                    sum += x;
                    sumX += xWithWeight * x;

                    double delta = 0.00001;
                    double weightAtX = x;
                    double weightAtXDif = weightFunction.GetWeight(testX + delta, xWithWeight);
                    // Forward difference with step 1e-5 is compared with the analytic derivative,
                    // and the squared gaps are summed in errDiff.
                    double dWeight_dX_by_Dif = (weightAtXDif - weightAtX) / delta;

                    double dWeight_dX = weightFunction.GetDWeightDX(testX, xWithWeight);
                    double dWeightDif = dWeight_dX - dWeight_dX_by_Dif;
                    errDiff += dWeightDif * dWeightDif;

                    // The values at x + dt and x - dt feed a central second difference of sum(i^2
                    // * w_i) in tstr, with dt = 0.001.
                    double weightAtXpd = weightFunction.GetWeight(testX + dt, xWithWeight);
                    double weightAtXmd = weightFunction.GetWeight(testX - dt, xWithWeight);

                    double i3 = xWithWeight * xWithWeight;
                    sum2 += i3 * weightAtX;
                    sum3 += i3 * weightAtXpd;
                    sumdWeightCDX += i3 * weightAtXmd;
                }
                double tstr = (sum3 + sumdWeightCDX - 2 * sum2) / (dt * dt);
                Console.WriteLine("x: " + testX + "  Sum weight: " + sum + "  Sum x*weight: " + sumX + " errDiff:" + errDiff);
            }
            Console.WriteLine("dksjf");
        }
    }
}
