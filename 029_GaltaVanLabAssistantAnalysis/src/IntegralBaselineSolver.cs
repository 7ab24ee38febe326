using System;
using GaltaVan.Util.StdMath;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis
{
    /// <summary>
    /// A class responsible for determining a solution to the integral baseline
    /// algorithms, given some input data.
    /// </summary>
    public class IntegralBaselineSolver
    {
        private readonly IDoubleArray m_xArray;
        private readonly IDoubleArray m_yArray;

        /// <summary>
        /// the solver itself
        /// </summary>
        private readonly NewtonRaphsonSolver m_solver = new NewtonRaphsonSolver(20);

        /// <summary>
        /// x-data for fitting, mangled so that the background is horizontal and has y=0 
        /// at the left side, and the right side has unit x.
        /// </summary>
        private double[] m_xData = new double[0];

        /// <summary>
        /// y-data for fitting, mangled in the same way as xData
        /// </summary>
        private double[] m_yData = new double[0];

        /// <summary>
        /// the absolute x-position for which y=0 in xData/yData
        /// </summary>
        private double m_x0;

        /// <summary>
        /// the absolute y-position for which y=0 in xData/yData
        /// </summary>
        private double m_y0;

        /// <summary>
        /// number of elements in xData/yData
        /// </summary>
        private int m_nData;

        /// <summary>
        /// the difference between the largest and smallest y-values
        /// </summary>
        private double m_yRange;

        /// <summary>
        /// the distance along the x-axis between the two largest x-values
        /// </summary>
        private double m_maxDeltaX;

        /// <summary>
        /// the difference between the calculated and actual background at the right side of the peak
        /// </summary>
        private double m_lastErr;

        private readonly IncrementalVectorScanner m_xVectorScanner;

        /// <summary>
        /// the function evaluator object
        /// </summary>
        private readonly Evaluator m_evaluator;


        /// <summary>
        /// Initializes this instance of the integral baseline solver.
        /// </summary>
        /// <param name="xArray">The array holding x-data (must be sorted)</param>
        /// <param name="yArray">The array holding y-data</param>
        public IntegralBaselineSolver(IDoubleArray xArray, IDoubleArray yArray) {
            m_xArray = xArray;
            m_yArray = yArray;
            m_xVectorScanner = new IncrementalVectorScanner(m_xArray);
            m_evaluator = new Evaluator(this);
        }

        /// <summary>
        /// A helper function that creates an independent copy of the data used
        /// to solve for the integral baseline, in such a way that it can be tested
        /// </summary>
        /// <param name="xStart">the left edge in the original data</param>
        /// <param name="xEnd">the right edge in the original data</param>
        /// <returns>returns true of the data could be solved</returns>
        private bool InitiateSolve(double xStart, double xEnd) {
            //Read the data into the x/y-data arrays, and calculate the highest deltaX & all temporary variables

            int indexStart = m_xVectorScanner.findFirstHigher(xStart);
            if (indexStart < 0) return false;
            int indexEnd = m_xVectorScanner.findLastLower(xEnd);
            if (indexEnd < 0) return false;

            // Room for the interior points plus the synthetic start and end points; the extra
            // slots act as a margin.
            int newDataLength = indexEnd - indexStart + 4;

            if (m_xData.Length < newDataLength) {
                // Grows with 25% headroom plus 20 so repeated solves rarely reallocate; for 100
                // points this gives 145. The buffer never shrinks.
                int newLength = newDataLength * 5 / 4 + 20;
                m_xData = new double[newLength];
                m_yData = new double[newLength];
            }


            double x0 = xStart;
            // Everything is shifted so that (xStart, interpolated y at xStart) becomes the origin,
            // which makes the first synthetic point exactly (0, 0).
            double y0 = m_xVectorScanner.interpolate(m_yArray, xStart);
            m_x0 = x0;
            m_y0 = y0;

            int data = 0;
            //set x and y to zero at the start
            m_xData[data] = 0;
            m_yData[data] = 0;
            data++;

            double yMin = 0;
            double yMax = 0;

            // The gap from the last sample to xEnd is the first candidate for the widest span.
            double xMaxSpan = xEnd - m_xArray[indexEnd];
            double lastX = 0;
            for (int idx = indexStart; idx <= indexEnd; idx++) {
                double xRaw = m_xArray[idx];
                double x = xRaw - x0;
                m_xData[data] = x;

                double deltaX = x - lastX;
                if (deltaX > xMaxSpan) {
                    xMaxSpan = deltaX;
                }

                double yRaw = m_yArray[idx];
                double y = yRaw - y0;
                m_yData[data] = y;

                // yMin and yMax start at 0, so m_yRange always includes the start level.
                if (y < yMin) {
                    yMin = y;
                } else if (y > yMax) {
                    yMax = y;
                }

                lastX = x;

                data++;
            }

            double lastSpanX = xEnd - x0;
            // The interpolated y at xEnd is the target that the integrated background must reach
            // on the right side.
            double lastSpanY = m_xVectorScanner.interpolate(m_yArray, xEnd) - y0;

            m_xData[data] = lastSpanX;
            m_yData[data] = lastSpanY;
            data++;

            m_nData = data;

            m_yRange = yMax - yMin;
            m_maxDeltaX = xMaxSpan;
            return true;
        }


       private ParameterEval EvaluateErrK(double k) {
            double lastX = m_xData[0];
            double lastY = m_yData[0];
            double lastIntegral = 0;
            double lastIntegralD = 0;

            //calculate the current backgound value at every data point
            for (int idx = 1; idx < m_nData; idx++) {
                double x = m_xData[idx];
                double y = m_yData[idx];
                double deltaX = x - lastX;
                double deltaXh = deltaX * 0.5;

                double kTimesDeltaXh = k * deltaXh;
                double d = 1 - kTimesDeltaXh;
                double s = 1 + kTimesDeltaXh;
                double invS = 1 / s;

                // Trapezoid step of the implicit form of b' = k(y − b) applied to the integral;
                // the 1 ± k·Δx/2 factors keep each step stable for large k.
                double integral = (lastIntegral * d + deltaXh * (y + lastY)) * invS;
                // The same recurrence differentiated with respect to k, giving Newton's method its
                // slope.
                double integralD = (lastIntegralD * d + integral - lastIntegral) * invS;

                lastIntegral = integral;
                lastIntegralD = integralD;

                lastX = x;
                lastY = y;
            }
            //evaluate the result
            double backDif = lastIntegral * k - m_yData[m_nData - 1];
            double backDifD = lastIntegralD;
            
            m_lastErr = backDif;
            return new ParameterEval(backDif, backDifD);
            
        }

        /// <summary>
        /// Attempts to solve for an integral baseline given the internal data and boundaries.
        /// </summary>
        /// <returns>the solution found, or null if none was found</returns>
       public Solution Solve(double xStart, double xEnd) {
           // Bounds given in either order are accepted.
           if (xEnd < xStart) {
               double tmp = xStart;
               xStart = xEnd;
               xEnd = tmp;
           }
            if (!InitiateSolve(xStart, xEnd)) {
                return null;
            }
            
            //Search for the root
            double parVal = m_solver.SolveCarefully(m_evaluator, 0);
            // The result is rejected unless the final mismatch is below one millionth of the
            // y-span; a flat segment with zero span therefore always fails.
            if (Math.Abs(m_lastErr) * 1E6 > Math.Abs(m_yRange)) {
                return null;
            }
            
            Input input = new Input(xStart, xEnd);
            // The correction is always 0 here.
            Solution solution = new Solution(input, m_x0, m_y0, parVal, 0);
            return solution;
        }

        /// <summary>
        /// Creates an integral evaluator for use in evaluating th eintegral baseline correctly over the data points.  See also
        /// <see cref="UpdateEvaluator" />.
        /// </summary>
        /// <param name="solution">a solution to the integral baseline.</param>
        public IntegralEvaluator CreateEvaluator(Solution solution) {
            IntegralEvaluator eval = new IntegralEvaluator(this);

            if (solution != null) {
                eval.SetSolution(solution);
            }
            return eval;
        }

       /// <summary>
       /// Updates an already-created integral evaluator with a new solution.
       /// </summary>
       public void UpdateEvaluator(IntegralEvaluator evaluator, Solution solution) {
           evaluator.SetSolution(solution);
       }

        /// <summary>
        /// internal structure for containing values while solving for a solution
        /// </summary>
        private struct ParameterEval {
            internal readonly double Value;
            internal readonly double DValueDPar;

            /// <summary>
            /// constructor
            /// </summary>
            internal ParameterEval(double value, double dValuedPar) {
                this.Value = value;
                this.DValueDPar = dValuedPar;
            }
        }

        private class Evaluator : NewtonEvaluator {
			private readonly IntegralBaselineSolver m_owner;
			/// <summary>
			/// A single evaluation object is reused and overwritten on every call, so the solver
			/// must not keep earlier results.
			/// </summary>
			private NewtonEvaluation m_tmpEvaluation = new NewtonEvaluation();
			internal Evaluator(IntegralBaselineSolver owner) {
				this.m_owner = owner;
			}

			public NewtonEvaluation evaluate(double x) {
				ParameterEval eval = m_owner.EvaluateErrK(x);
				//evaluate the calculated background and it's first order derivative
				m_tmpEvaluation.fn = eval.Value;
				m_tmpEvaluation.dFndX = eval.DValueDPar;
				return m_tmpEvaluation;
			}
		}

        /// <summary>
        /// A helper class for containing input data for the integral baseline algorithm
        /// </summary>
        public class Input {
            /// <summary>
            /// the left boundary in the original array
            /// </summary>
            public readonly double XStart;

            /// <summary>
            /// the right boundary in the original array
            /// </summary>
            public readonly double XEnd;

            /// <summary>
            /// The input constructor
            /// </summary>
            public Input(double xStart, double xEnd) {
                XStart = xStart;
                XEnd = xEnd;
            }
        }

        /// <summary>
        /// A helper class for containing a solution of an integral baseline
        /// </summary>
        public class Solution {
            /// <summary>
            /// the input data object
            /// </summary>
            public readonly Input Input;

            /// <summary>
            /// the left x-position of the y=0 point
            /// </summary>
            public readonly double X0;

            /// <summary>
            /// the left y-position of the y=0 point
            /// </summary>
            public readonly double Y0;

            /// <summary>
            /// the integral baseline parameter
            /// </summary>
            public readonly double k;

            /// <summary>
            /// the correction value
            /// </summary>
            public readonly double Correction;

            /// <summary>
            /// the solution constructor
            /// </summary>
            public Solution(Input input, double x0, double y0, double k_, double correction) {
                this.Input = input;
                this.X0 = x0;
                this.Y0 = y0;
                this.k = k_;
                this.Correction = correction;
            }
        }

        /// <summary>
        /// A helper class for evaluating an array of double values according to the calculated
        /// integral background.
        /// </summary>
        public class IntegralEvaluator {
            private IntegralBaselineSolver m_owner;
            private int m_indexFirst;
            private int m_nData;
            private double[] m_yData = new double[0];


            internal IntegralEvaluator(IntegralBaselineSolver owner) {
                this.m_owner = owner;
            }

            internal void SetSolution(Solution solution) {
                // Recomputes the window from the original arrays so results line up with indices
                // in the caller's data.
                int indexFirst = m_owner.m_xVectorScanner.findFirstHigher(solution.Input.XStart);
                int indexLast = m_owner.m_xVectorScanner.findLastLower(solution.Input.XEnd);
                int nData = indexLast + 1 - indexFirst;
                
                if (nData > m_yData.Length) {
                    // ensure there is available space for the output
                    int newLength = (m_yData.Length == 0) ? nData : nData * 5 / 4 + 20;
                    m_yData = new double[newLength];
                }
                
                m_indexFirst = indexFirst;
                m_nData = nData;
                
                double k = solution.k;
                double kh = k * 0.5;
                
                double y0Calc = solution.Y0;

                IDoubleArray xData = m_owner.m_xArray;
                IDoubleArray yData = m_owner.m_yArray;
                
                double x = solution.X0;
                // The start level is interpolated at X0 and shifted by Y0, so it is near zero
                // whenever X0 equals XStart.
                double y = m_owner.m_xVectorScanner.interpolate(yData, x) - y0Calc;
                double background = y;
                // if we use the optimal parameter, only the interval inside the selected data will actually have a 0 signal.
                for (int idx = 0; idx < nData; idx++) {
                    double xRaw = xData[indexFirst + idx];
                    double yRaw = yData[indexFirst + idx];
                    double yLocal = yRaw - y0Calc;
                    double xLocal = xRaw - x;
                    
                    double tmp = kh * xLocal;
                    // The same implicit trapezoid step the solver used, now applied to the raw
                    // points to produce the baseline at each index.
                    background = (background * (1 - tmp) + tmp * (yLocal + y)) / (1 + tmp);

                    m_yData[idx] = background + y0Calc;
                    x = xRaw;
                    y = yLocal;
                }
            }

            /// <summary>
            /// Evaluates the integral background for the given index
            /// </summary>
            /// <param name="index">The index to evaluate at</param>
            /// <returns>the estimated background</returns>
            public double Evaluate(int index) {
                int dindex = index - m_indexFirst;
                // Indices before or after the solved window are clamped to its first or last
                // background value.
                if (dindex < 0) {
                    dindex = 0;
                }
                if (dindex >= m_nData) {
                    dindex = m_nData - 1;
                    // NaN means no solution has been applied, or the window was empty.
                    if (dindex < 0)
                        return Double.NaN;
                }
                return m_yData[dindex];
            }
        }
    }

}
