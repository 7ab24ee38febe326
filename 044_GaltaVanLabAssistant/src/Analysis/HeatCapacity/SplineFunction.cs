/*
 * Evaluates a smoothed curve through table data at any time inside its range. Both time and the
 * first y column are treated as weighted sums of samples over a fractional sample index x.
 * SplineFunction builds one SplineInterval spanning every sample and hands it to the base class
 * through intervals. For a time t, SplineInterval.evaluate brackets t among the samples and takes
 * a linear guess for x. The shared NewtonRaphsonSolver then drives TimeEvaluator until the
 * weighted time equals t, and FnEvaluator weighs the y samples at that x. The solver and the
 * cached bracket index persist between calls, so each evaluation starts where the previous one
 * ended.
 */
using System;

using GaltaVan.DataSets;

using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Function;

using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity {
    public class SplineFunction : SimpleFunction {
        private TableRawData srcData;
        private ISplineWeight splineWeight;
        private int numWeightPoints;
        private int neighbourRadius;
        private SplineInterval[] splineIntervals;

        private NewtonRaphsonSolver solver = new NewtonRaphsonSolver(10);

        public SplineFunction(TableRawData srcData, ISplineWeight splineWeight) {
            this.srcData = srcData;
            this.splineWeight = splineWeight;
            this.numWeightPoints = splineWeight.NumPoints;
            // Half the weight's point count rounded up, used as the number of neighbours on each
            // side of x; e.g. 4 weight points give 2 and 5 give 3.
            this.neighbourRadius = (int)Math.Ceiling((double)numWeightPoints/2);
            // One interval from sample 0 covering all TimeData samples; the evaluators clamp
            // neighbour indices to this range.
            this.splineIntervals = new SplineInterval[] { new SplineInterval(this, 0, srcData.TimeData.Length) };
            this.intervals = this.splineIntervals;
        }

        private class SplineInterval: Interval {
            SplineFunction owner;
            int indexStart;
            int length;
            double timeLeftmost, timeRightmost;

            SplineInterval.TimeEvaluator timeEvaluator;
            SplineInterval.FnEvaluator fnEvaluator;

            /// <summary>
            /// Bracket index left by the previous evaluate call, used as the search start so nearby
            /// successive times need few steps.
            /// </summary>
            int lastIndex;

            internal SplineInterval(SplineFunction owner, int indexStart, int length)
                : base(owner.srcData.TimeData[indexStart], true, owner.srcData.TimeData[indexStart + length - 1], true) {
                this.owner = owner;
                this.indexStart = indexStart;
                this.length = length;
                this.timeLeftmost = owner.srcData.TimeData[indexStart];
                this.timeRightmost = owner.srcData.TimeData[indexStart + length - 1];
                this.timeEvaluator = new TimeEvaluator(this);
                this.fnEvaluator = new FnEvaluator(this);
            }

            public override double evaluate(double t) {
                // Times outside the first and last sample give NaN; both end samples themselves
                // are evaluated.
                if (t < timeLeftmost || t > timeRightmost)
                    return Double.NaN;

                int index = lastIndex;

                double[] data = owner.srcData.TimeData;

                int midIndex = data.Length/2;

                // For ascending times the four loops leave data[index] at or below t and
                // data[index + 1] at or above it. E.g. times 0,1,2,3,4,5, lastIndex 0, t 2.5:
                // midIndex is 3, the first loop stops at index 2, the others leave it, so tLeft is
                // 2 and tRight is 3.
                while (index + 1 < midIndex && data[index + 1] <= t)
                    index++;
                while (index + 1 < data.Length && data[index + 1] < t)
                    index++;

                while (index > midIndex && data[index] >= t)
                    index--;
                while (index > 0 && data[index] > t)
                    index--;

                lastIndex = index;

                double tLeft = data[index];
                double tRight = data[index + 1];

                double guess;
                // At or before the left sample, or across two equal times where the slope would
                // divide by zero, the guess is the bracket index itself.
                if (t <= tLeft || tRight == tLeft) {
                    guess = index;
                }
                else {
                    // Linear guess between neighbouring indices: index 2 with tLeft 2, tRight 3
                    // and t 2.5 gives 2.5.
                    guess = index + (t - tLeft)/(tRight - tLeft);
                }

                // The evaluator keeps the target as state, so it must be set before solve runs.
                timeEvaluator.targetTime = t;

                // Finds the fractional index whose weighted time equals t, starting from the
                // guess.
                double approxX = owner.solver.solve(timeEvaluator, guess);
                double value = fnEvaluator.Evaluate(approxX);

                return value;
            }

            private class TimeEvaluator: NewtonEvaluator {
                SplineInterval owner;
                internal double targetTime;
                /// <summary>
                /// The same result object is filled and returned on every call.
                /// </summary>
                NewtonEvaluation retVal = new NewtonEvaluation();

                internal TimeEvaluator(SplineInterval owner) {
                    this.owner = owner;
                }

                public NewtonEvaluation evaluate(double x) {
                    // Window of candidate sample indices around x; e.g. x 2.5 with radius 2 gives
                    // 0 to 5. The cast truncates toward zero, and samples whose weight and
                    // derivative are both zero are skipped.
                    int startIndex = (int)x - owner.owner.neighbourRadius;
                    int endIndex = (int)Math.Ceiling((double)x + owner.owner.neighbourRadius);

                    double valueSum = 0;
                    double derivSum = 0;

                    var tData = owner.owner.srcData.TimeData;

                    for (int i = startIndex; i <= endIndex; ++i) {
                        double weight = owner.owner.splineWeight.GetWeight(x, i);
                        double dWeight = owner.owner.splineWeight.GetDWeightDX(x, i);

                        if (weight != 0.0 || dWeight != 0.0) {
                            int actualIndex = i;
                            // Indices past either end of the interval reuse the end sample, so
                            // near the edges the first or last time is counted repeatedly.
                            if (actualIndex < owner.indexStart)
                                actualIndex = owner.indexStart;
                            if (actualIndex >= owner.indexStart + owner.length)
                                actualIndex = owner.indexStart + owner.length - 1;

                            var weightedValue = tData[actualIndex];

                            valueSum += weightedValue*weight;
                            derivSum += weightedValue*dWeight;
                        }
                    }

                    // Newton residual is the weighted time minus the target; its slope is the
                    // weighted derivative of the time.
                    retVal.fn = valueSum - targetTime;
                    retVal.dFndX = derivSum;

                    return retVal;
                }
            }

            private class FnEvaluator {
                SplineInterval owner;

                internal FnEvaluator(SplineInterval owner) {
                    this.owner = owner;
                }

                public double Evaluate(double x) {
                    int startIndex = (int)x - owner.owner.neighbourRadius;
                    int endIndex = (int)Math.Ceiling((double)x + owner.owner.neighbourRadius);

                    double valueSum = 0;

                    // Only the first y column is interpolated.
                    var yData = owner.owner.srcData.YDatas[0];

                    // Same window and edge clamping as TimeEvaluator, using the weights alone.
                    for (int i = startIndex; i <= endIndex; ++i) {
                        double weight = owner.owner.splineWeight.GetWeight(x, i);

                        if (weight != 0.0) {
                            int actualIndex = i;
                            if (actualIndex < owner.indexStart)
                                actualIndex = owner.indexStart;
                            if (actualIndex >= owner.indexStart + owner.length)
                                actualIndex = owner.indexStart + owner.length - 1;

                            var weightedValue = yData[actualIndex];

                            valueSum += weightedValue*weight;
                        }
                    }

                    return valueSum;
                }
            }
        }
    }
}
