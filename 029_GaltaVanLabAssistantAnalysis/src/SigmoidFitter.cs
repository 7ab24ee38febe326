/*
 * Fits a step-shaped curve y = C + k·(x − xMid) + A·h((x − xMid)/tau) to the points m_indexStart
 * up to m_indexStart + m_nData, where h is a logistic or Pythagorean sigmoid that is 0 at the
 * centre and lies between −0.5 and 0.5 for nonzero tau. k is fitted only in sloped mode. Fit
 * builds starting values for xMid and tau from step-shaped least-squares fits (GuessXMid, then
 * GuessTau) and hands only those two parameters to MultiNewtonRaphsonSolver. Each solver
 * evaluation solves C, A and k by ordinary least squares and returns the residual vector, leaving
 * those coefficients in m_lastC, m_lastA and m_lastk for Fit to read. EstimateErrors takes a
 * finished Solution, recomputes its squared-error sum with EvaluateRaw and derives per-parameter
 * errors from a covariance matrix over all four or five parameters. Fitters and buffers are
 * instance fields, so one instance serves one computation at a time.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis
{
    public class SigmoidFitter: FitterBase
    {
        /// <summary>
        /// tmpExpVec is sized once here; the residual and sigmoid buffers are sized per fit in
        /// InitiateFit.
        /// </summary>
        public SigmoidFitter(double[] xSourceData, double[] ySourceData, int nSourceData) : base(xSourceData, ySourceData, nSourceData)
        {
            tmpExpVec = new double[nSourceData];
        }


        /// <summary>
        /// Optional upper bound on tau. When it is set, evaluations clamp tau to it and append one
        /// penalty residual. Set it before calling Fit, because InitiateFit sizes the residual
        /// buffer from it.
        /// </summary>
        private double? m_timeConstantUpperCap = null;
        public double? TimeConstantUpperCap
        {
            get
            {
                return m_timeConstantUpperCap;
            }
            set
            {
                // Null clears the cap. Zero or negative values are rejected because the penalty
                // divides by the cap.
                if (value.HasValue && value.Value <= 0)
                {
                    throw new ArgumentException("Time constant cap must be positive");
                }
                m_timeConstantUpperCap = value;
            }
        }

        /// <summary>
        /// Linear coefficients left by the most recent EvaluateFlatSigmoid or EvaluateSlopedSigmoid
        /// call; flat evaluations store 0 for m_lastk.
        /// </summary>
        double m_lastC;
        double m_lastA;
        double m_lastk;
        double[] tmpExpVec;
        /// <summary>
        /// Each evaluation fills m_returnVec and passes it to the returned ErrorVector with
        /// m_returnVecSize as the length.
        /// </summary>
        double[] m_returnVec;
        int m_returnVecSize;
        /// <summary>
        /// Buffer that CalculateSigmoid writes into and returns; every call overwrites it.
        /// </summary>
        double[] m_tmpSigmoidVec;


        /// <summary>
        /// Reused linear fitters: two columns (C, A) for the flat model and three (C, A, k) for the
        /// sloped one. The small arrays below are their row buffers.
        /// </summary>
        LeastSquareFitter twinFitter = new LeastSquareFitter(2);
        LeastSquareFitter tripleFitter = new LeastSquareFitter(3);
        double[] twinTmpLine = new double[2];
        double[] singleTmpLine = new double[1];
        double[] tripleTmpLine = new double[3];

        /// <summary>
        /// Starting point and step sizes for the solver, both in the order xMid, tau.
        /// </summary>
        double[] guess = new double[2];
        double[] step = new double[2];

        MultiNewtonRaphsonSolver nonLinSolver = new MultiNewtonRaphsonSolver(15);

        MatrixUtilities matrixUtil = new MatrixUtilities();

        protected override void InitiateFit(double xStart, double xEnd)
        {
            base.InitiateFit(xStart, xEnd);
            // c counts residual entries: one per data point, plus one penalty slot when
            // TimeConstantUpperCap is set. With 20 points and a cap that gives 21.
            int c = m_nData;
            if (m_timeConstantUpperCap.HasValue)
            {
                c += 1;
            }

            m_returnVecSize = c;

            m_returnVec = ArraySizeHysteresis.EnsureSize(m_returnVec, m_returnVecSize);
            m_tmpSigmoidVec = ArraySizeHysteresis.EnsureSize(m_tmpSigmoidVec, m_returnVecSize);
        }


        /// <summary>
        /// Estimates the step position with a two-level least-squares fit: column 0 is the level of
        /// one group, column 1 the level of the other, plus a shared slope column when sloped. All
        /// points start in column 0, and the loop moves them one at a time into column 1, so after
        /// pass i points 0..i form one level and the rest the other. The split with the smallest
        /// square error wins. For y = 0,0,0,1,1,1 the error reaches zero at i = 2, so x[2] is
        /// returned.
        /// </summary>
        private double GuessXMid(double xStart, double xEnd, bool sloped)
        {
            int np = sloped ? 3 : 2;

            LeastSquareFitter lsFitter = new LeastSquareFitter(np);

            double[] line = new double[np];
            for (int ci = 0; ci < m_nData; ci++)
            {
                line[0] = 1;
                line[1] = 0;
                if (sloped)
                {
                    double x = m_xData[ci + m_indexStart] - xStart;
                    line[2] = x;
                }
                lsFitter.addLine(line, m_yData[ci + m_indexStart]);
            }

            double minErr = double.PositiveInfinity;
            int minI = -1;
            // The loop stops two short of the end, so at least two points stay in column 0 on
            // every pass.
            for (int i = 0; i < m_nData - 2; i++)
            {
                double y = m_yData[i + m_indexStart];

                if (sloped)
                {
                    double x = m_xData[i + m_indexStart] - xStart;
                    line[2] = x;
                }
                line[0] = 1;
                line[1] = 0;
                lsFitter.subtractLine(line, y);

                line[0] = 0;
                line[1] = 1;
                lsFitter.addLine(line, y);

                LeastSquareFitter.RatedFit fit = lsFitter.solveAndRate();
                if (fit != null)
                {
                    double err = fit.squareError;
                    if (err < minErr)
                    {
                        minErr = err;
                        minI = i;
                    }
                }
            }

            // minI stays −1 only when every solveAndRate call returned null; the midpoint of the
            // range is then used.
            if (minI < 0)
            {
                return (xStart + xEnd) * 0.5;
            }
            else
            {
                return m_xData[minI + m_indexStart];
            }
        }

        /// <summary>
        /// Takes 30% of the distance from xMid to the nearer range edge, with a floor of five
        /// average sample spacings. With xStart 0, xEnd 10, xMid 4 and m_avgDeltaX 0.1, that is
        /// max(1.2, 0.5) = 1.2.
        /// </summary>
        private double FallbackGuessTau(double xStart, double xEnd, double xMid)
        {
            double l1 = Math.Min(xMid - xStart, xEnd - xMid);
            double v1 = l1 * 0.30; // Alow 30% overshoot
            double v2 = m_avgDeltaX * 5; // At least 5 samples
            return Math.Max(v1, v2);
        }

        /// <summary>
        /// Estimates the sigmoid half-width around a fixed xMid. A step fit starts with every
        /// point, using one level per side of the sample nearest xMid and a shared slope when
        /// sloped. The loop then peels points off outward, and the half-width with the least
        /// combined error is returned. FallbackGuessTau is used when no candidate gets rated.
        /// </summary>
        private double GuessTau(double xStart, double xEnd, double xMid, bool sloped)
        {
            int np = sloped ? 3 : 2;

            LeastSquareFitter lsFitter = new LeastSquareFitter(np);
            LeastSquareFitter rbLSFitter = new LeastSquareFitter(2);

            double minDiffX = double.PositiveInfinity;
            int? mindiffI = null;
            // mindiffI is an absolute array index. It stays null only when no distance beats
            // infinity, as with an empty range.
            for (int i = 0; i < m_nData; i++)
            {
                double x = m_xData[i + m_indexStart];
                double diffX = Math.Abs(x - xMid);
                if (diffX < minDiffX)
                {
                    minDiffX = diffX;
                    mindiffI = i + m_indexStart;
                }
            }
            if (!mindiffI.HasValue)
            {
                return FallbackGuessTau(xStart, xEnd, xMid);
            }
            int mdi = mindiffI.Value;

            double[] line = new double[np];
            // Points before mdi feed the first level column and points after it feed the second;
            // the slope column is measured from xMid.
            for (int ci = 0; ci < m_nData; ci++)
            {
                int i = ci + m_indexStart;
                double x = m_xData[i];
                if (i < mdi)
                {
                    line[0] = 1;
                    line[1] = 0;
                }
                if (i > mdi)
                {
                    line[0] = 0;
                    line[1] = 1;
                }

                if (sloped)
                {
                    line[2] = x - xMid;
                }
                lsFitter.addLine(line, m_yData[ci + m_indexStart]);
            }

            double[] rbLine = new double[2];

            double minErr = double.PositiveInfinity;
            double? minErrHalfWidth = null;
            // lowI and highI are the next unclaimed samples on each side; the loop ends once
            // either one runs past the data.
            int lowI = mdi - 1;
            int highI = mdi + 1;

            // Perform a spiralling iteration outwards from the x-value closest to xMid.
            // On each iteration one more value is subtracted from the main LS fitter,
            // and added to a secondary fitter that fits a straight line.
            // As the two fitter fit the same line, one from above and one from
            // below, this means that the LS from the two fitters defines the height
            // of the sigmoid step for a certain sigmoid width. The sigmoid which 
            // best fits a minimum amount of data on each side of xMid is returned.
            while (lowI >= m_indexStart && highI < m_indexStart + m_nData)
            {
                double lowX = m_xData[lowI];
                double highX = m_xData[highI];

                double lowHalfWidth = xMid - lowX;
                double highHalfWidth = highX - xMid;
                int i;

                // The nearer side is taken first and ties go to the high side, so the half-width
                // grows steadily. With xMid 5 and neighbours at 4.5 and 5.2, the point at 5.2 is
                // taken first.
                if (lowHalfWidth < highHalfWidth)
                {
                    i = lowI;
                    lowI--;
                    line[0] = 1;
                    line[1] = 0;
                }
                else
                {
                    i = highI;
                    highI++;
                    line[0] = 0;
                    line[1] = 1;
                }
                double x = m_xData[i];
                if (sloped)
                {
                    line[2] = x - xMid;
                }

                double y = m_yData[i];

                lsFitter.subtractLine(line, y);

                rbLine[0] = 1;
                rbLine[1] = x - xMid;
                rbLSFitter.addLine(rbLine, y);

                LeastSquareFitter.RatedFit fit = lsFitter.solveAndRate();
                LeastSquareFitter.RatedFit rbFit = rbLSFitter.solveAndRate();

                // A candidate counts only when both fits are solvable; the half-width recorded is
                // the distance of the point just moved.
                if (fit != null && rbFit != null)
                {
                    double err = fit.squareError + rbFit.squareError;

                    if (err < minErr)
                    {
                        minErr = err;
                        minErrHalfWidth = Math.Abs(x - xMid);
                    }
                }
            }
            if (!minErrHalfWidth.HasValue)
            {
                return FallbackGuessTau(xStart, xEnd, xMid);
            }
            else
            {
                return minErrHalfWidth.Value;
            }
        }

        /// <summary>
        /// Passes xStart and xEnd to InitiateFit, guesses xMid and tau, and solves for them. The
        /// returned Solution takes xMid and tau from the solver and C, A and k from the solver's
        /// last evaluation. Throws CalculationFailedException for fewer than five points or when
        /// the solver returns null.
        /// </summary>
        public Solution Fit(double xStart, double xEnd, bool sloped, StockSigmoidFunctionType stockFunction)
        {

            InitiateFit(xStart, xEnd);

            // Five equals the parameter count of the sloped model (C, A, k, xMid, tau).
            if (m_nData < 5)
            {
                throw new CalculationFailedException("Insufficient input data");
            }

            double totalX = Math.Abs(xEnd - xStart);


            double xMid = GuessXMid(xStart, xEnd, sloped);
            double tau = GuessTau(xStart, xEnd, xMid, sloped);

            ErrorFunction func = new ErrorFunction(this, sloped, stockFunction);
            guess[0] = xMid;
            guess[1] = tau;

            // Each step is a millionth of a scale. For xMid the scale is the mean spacing: xStart
            // 0, xEnd 10 and 100 points give 1e−7. For tau the scale is tau itself: 0.5 gives
            // 5e−7.
            step[0] = totalX / m_nData * 1e-6;
            step[1] = tau * 1e-6;

            // Every func.evaluate call inside the solver reruns the linear fit and overwrites
            // m_lastC, m_lastA and m_lastk.
            double[] sol = nonLinSolver.solve(func, guess, step);

            if (sol == null)
            {
                throw new CalculationFailedException("Failed to find a solution");
            }

            double xMidRet = sol[0];
            // Evaluations use |tau|, so the solver may settle on a negative value; its magnitude
            // is reported.
            double tauRet = Math.Abs(sol[1]);

            Input input = new Input(xStart, xEnd, sloped, stockFunction);

            // The constructor order is C, k, xMid, A, tau.
            Solution ret = new Solution(input, m_lastC, m_lastk, xMidRet, m_lastA, tauRet);

            return ret;
        }

        /// <summary>
        /// Computes parameter uncertainties for an earlier Solution. InitiateFit is rerun on the
        /// solution's range so the data window and buffers match it. Perturbation steps are 1e−6
        /// relative: tau scales with itself, C and k with the y standard deviation, and A uses an
        /// absolute 1e−6.
        /// </summary>
        public EstimatedErrors EstimateErrors(Solution solution)
        {
            InitiateFit(solution.Input.XStart, solution.Input.XEnd);

            double relFact = 1e-6;

            double tauAbs = solution.Tau.Value * relFact;
            double cStd = CalculateYStdDev();
            double CAbs = cStd * relFact;
            double kAbs = CAbs;
            double AAbs = 1 * relFact;
            // The y standard deviation is divided by the range width, with a floor of 1. With cStd
            // 2 and a range of 10 this gives 2e−7; a range of 0.5 counts as 1, giving 2e−6.
            double xMidAbs = cStd * relFact / Math.Max(Math.Abs(solution.Input.XEnd - solution.Input.XStart), 1);

            double errorSqrSum = EvaluateRaw(solution.C.Value, solution.k.Value, solution.A.Value, solution.XMid.Value, solution.Tau.Value, solution.Input.StockFunction);
            int NDF;
            double? CErr;
            double? AErr;
            double? xMidErr;
            double? tauErr;
            double? kErr = null;
            // The parameter order C, A, xMid, tau (then k) must match
            // MultiVariableFunction.evaluate, and the errors are read back by the same positions.
            // NDF is the point count minus the number of fitted parameters.
            if (solution.Input.Sloped)
            {
                NDF = m_nData - 5;

                double[] workSolution = { solution.C.Value, solution.A.Value, solution.XMid.Value, solution.Tau.Value, solution.k.Value };
                double[] step = { CAbs, AAbs, xMidAbs, tauAbs, kAbs };


                MultiVariableFunction func = new MultiVariableFunction(this, true, solution.Input.StockFunction);
                CovarianceCalculator covariance = new CovarianceCalculator(func, step);

                double[][] cMat = covariance.calculateCovarianceMatrix(workSolution);
                double[] errors = CalculateErrors(cMat, errorSqrSum, NDF);

                CErr = ToNullable(errors[0]);
                AErr = ToNullable(errors[1]);
                xMidErr = ToNullable(errors[2]);
                tauErr = ToNullable(errors[3]);
                kErr = ToNullable(errors[4]);
            }
            else
            {
                NDF = m_nData - 4;

                double[] workSolution = { solution.C.Value, solution.A.Value, solution.XMid.Value, solution.Tau.Value };
                double[] step = { CAbs, AAbs, xMidAbs, tauAbs };


                MultiVariableFunction func = new MultiVariableFunction(this, false, solution.Input.StockFunction);
                CovarianceCalculator covariance = new CovarianceCalculator(func, step);

                double[][] cMat = covariance.calculateCovarianceMatrix(workSolution);
                double[] errors = CalculateErrors(cMat, errorSqrSum, NDF);

                CErr = ToNullable(errors[0]);
                AErr = ToNullable(errors[1]);
                xMidErr = ToNullable(errors[2]);
                tauErr = ToNullable(errors[3]);
            }

            // Residual standard deviation from the raw squared error. For example, 100 points,
            // sloped, and an error sum of 9.5 give sqrt(9.5 / 95) ≈ 0.316.
            double stdDev = Math.Sqrt(errorSqrSum / NDF);

            EstimatedErrors ret = new EstimatedErrors(solution, NDF, stdDev, CErr, kErr, xMidErr, AErr, tauErr);
            return ret;
        }

        /// <summary>
        /// Fills m_tmpSigmoidVec with h for each point, 0 at x = xMid; callers must use the result
        /// before the next call. A zero tau gives a hard step: 1 where x is above xMid, otherwise
        /// 0.
        /// </summary>
        double[] CalculateSigmoid(double xMid, double tau, StockSigmoidFunctionType fn, bool throwOnInterrupt)
        {
            tau = Math.Abs(tau);
            double[] ret = m_tmpSigmoidVec;


            if (tau == 0)
            {
                for (int i = 0; i < m_nData; i++)
                {
                    double x = m_xData[i + m_indexStart] - xMid;
                    ret[i] = x > 0 ? 1 : 0;
                }
                return ret;
            }

            switch (fn)
            {
                case StockSigmoidFunctionType.Logistic:
                    for (int i = 0; i < m_nData; i++)
                    {
                        // An interrupt is raised here only when throwOnInterrupt is true;
                        // otherwise the loop carries on.
                        if (m_isInterrupted)
                        {
                            if (throwOnInterrupt)
                            {
                                throw new CalculationInterruptedException();
                            }
                        }
                        double x = m_xData[i + m_indexStart] - xMid;
                        double h;
                        double xc = -x / tau;
                        // 1/(1 + e^20) is about 2e−9, so beyond that point h is taken as exactly
                        // 0, giving −0.5 after centring. For example, x = −3 with tau 0.1 gives xc
                        // = 30.
                        if (xc > 20)
                        {
                            h = 0;
                        }
                        else
                        {
                            h = 1 / (1 + Math.Exp(xc));
                        }

                        ret[i] = h - 0.5;
                    }
                    break;
                // h = 0.5·x/√(tau² + x²). At x = tau this is 0.5/√2 ≈ 0.354, and it approaches
                // ±0.5 far from xMid.
                case StockSigmoidFunctionType.Pythagorean:
                    double rootStuff = tau * tau;

                    for (int i = 0; i < m_nData; i++)
                    {
                        if (m_isInterrupted)
                        {
                            if (throwOnInterrupt)
                            {
                                throw new CalculationInterruptedException();
                            }
                        }
                        double x = m_xData[i + m_indexStart] - xMid;
                        ret[i] = 0.5 * x / Math.Sqrt(rootStuff + x * x);
                    }
                    break;
                default:
                    // Any other enum value is treated as a programming error.
                    throw new InvalidProgramException();
            }

            return ret;
        }

        /// <summary>
        /// Residual function for the flat model. With xMid and tau fixed, the model is linear in C
        /// and A, so they are solved by least squares on rows (1, h[i]) and the residuals (model −
        /// data) are returned. The solver therefore varies only two parameters.
        /// </summary>
        ErrorVector EvaluateFlatSigmoid(double xMid, double tau, StockSigmoidFunctionType fn)
        {
            tau = Math.Abs(tau);

            double capError = 0.0;
            // Example: with cap 2 and tau 3, capError is 0.5 and tau is clamped to 2. The extra
            // residual is then 10 · 0.5 · (sum of squared residuals), which is 5 times that sum.
            if (m_timeConstantUpperCap.HasValue && tau > m_timeConstantUpperCap.Value)
            {
                capError = Math.Abs(tau - m_timeConstantUpperCap.Value) / m_timeConstantUpperCap.Value;
                tau = m_timeConstantUpperCap.Value;
            }

            double[] h = CalculateSigmoid(xMid, tau, fn, true);

            // beginFit comes before adding rows because the same fitter instance serves every
            // evaluation.
            twinFitter.beginFit();

            for (int i = 0; i < m_nData; i++)
            {
                if (m_isInterrupted) throw new CalculationInterruptedException();
                double x = m_xData[i + m_indexStart];

                twinTmpLine[0] = 1;
                twinTmpLine[1] = h[i];
                twinFitter.addLine(twinTmpLine, m_yData[i + m_indexStart]);
            }

            double[] sol = twinFitter.solve();
            // A null solution from the fitter is reported as CalculationFailedException.
            if (sol == null)
            {
                throw new CalculationFailedException("Insufficient input data");
            }

            double cSol = sol[0];
            double aSol = sol[1];
            double kSol = 0.0;
            m_lastC = cSol;
            m_lastA = aSol;
            m_lastk = kSol;
            for (int i = 0; i < m_nData; i++)
            {
                if (m_isInterrupted) throw new CalculationInterruptedException();
                double x = m_xData[i + m_indexStart];

                double y = cSol + aSol * h[i];

                double error = y - m_yData[i + m_indexStart];
                m_returnVec[i] = error;
            }

            // The penalty slot exists only when a cap is set. Within the cap it is written as 0,
            // so no value from an earlier evaluation lingers there.
            if (m_timeConstantUpperCap.HasValue)
            {
                if (capError != 0)
                {
                    double errSqrSum = 0;
                    for (int i = 0; i < m_nData; i++)
                    {
                        errSqrSum += m_returnVec[i] * m_returnVec[i];
                    }
                    m_returnVec[m_nData] = 10 * capError * errSqrSum;
                }
                else
                {
                    m_returnVec[m_nData] = 0;
                }
            }

            return new ErrorVector(m_returnVec, m_returnVecSize);
        }

        /// <summary>
        /// Works like EvaluateFlatSigmoid but adds a third linear column, x − xMid. k is therefore
        /// the slope about the sigmoid centre, and C is the model value at x = xMid, where h is 0.
        /// </summary>
        ErrorVector EvaluateSlopedSigmoid(double xMid, double tau, StockSigmoidFunctionType fn)
        {
            tau = Math.Abs(tau);

            double capError = 0.0;
            if (m_timeConstantUpperCap.HasValue && tau > m_timeConstantUpperCap.Value)
            {
                capError = Math.Abs(tau - m_timeConstantUpperCap.Value) / m_timeConstantUpperCap.Value;
                tau = m_timeConstantUpperCap.Value;
            }
            double[] h = CalculateSigmoid(xMid, tau, fn, true);

            tripleFitter.beginFit();

            for (int i = 0; i < m_nData; i++)
            {
                if (m_isInterrupted) throw new CalculationInterruptedException();
                double x = m_xData[i + m_indexStart] - xMid;

                tripleTmpLine[0] = 1;
                tripleTmpLine[1] = h[i];
                tripleTmpLine[2] = x;
                tripleFitter.addLine(tripleTmpLine, m_yData[i + m_indexStart]);
            }

            double[] sol = tripleFitter.solve();
            if (sol == null)
            {
                throw new CalculationFailedException("Insufficient input data");
            }

            double cSol = sol[0];
            double aSol = sol[1];
            double kSol = sol[2];
            m_lastC = cSol;
            m_lastA = aSol;
            m_lastk = kSol;
            for (int i = 0; i < m_nData; i++)
            {
                if (m_isInterrupted) throw new CalculationInterruptedException();
                double x = m_xData[i + m_indexStart] - xMid;

                double y = cSol + kSol * x + aSol * h[i];

                double error = y - m_yData[i + m_indexStart];
                m_returnVec[i] = error;
            }

            if (m_timeConstantUpperCap.HasValue)
            {
                if (capError != 0)
                {
                    double errSqrSum = 0;
                    for (int i = 0; i < m_nData; i++)
                    {
                        errSqrSum += m_returnVec[i] * m_returnVec[i];
                    }
                    m_returnVec[m_nData] = 10 * capError * errSqrSum;
                }
                else
                {
                    m_returnVec[m_nData] = 0;
                }
            }

            return new ErrorVector(m_returnVec, m_returnVecSize);
        }

        /// <summary>
        /// Returns the sum of squared residuals for a full parameter set, with no tau cap applied;
        /// flat models pass k = 0. EstimateErrors uses it for its error sum and, through
        /// MultiVariableFunction, for the covariance matrix.
        /// </summary>
        double EvaluateRaw(double C, double k, double A, double xMid, double tau, StockSigmoidFunctionType fn)
        {
            double[] h = CalculateSigmoid(xMid, tau, fn, true);

            double errSqrSum = 0;
            for (int i = 0; i < m_nData; i++)
            {
                if (m_isInterrupted) throw new CalculationInterruptedException();
                double x = m_xData[i + m_indexStart] - xMid;

                double y = C + k * x + A * h[i];

                double error = m_yData[i + m_indexStart] - y;
                errSqrSum += error * error;
            }
            return errSqrSum;
        }


        /// <summary>
        /// Adapter that the solver calls: parameters are (xMid, tau), and the result is the
        /// residual vector of the flat or sloped model.
        /// </summary>
        private class ErrorFunction : MultiParameterFunction
        {
            private readonly SigmoidFitter Owner;

            bool sloped;
            StockSigmoidFunctionType fn;

            internal ErrorFunction(SigmoidFitter owner, bool sloped, StockSigmoidFunctionType fn)
            {
                this.Owner = owner;
                this.sloped = sloped;
                this.fn = fn;
            }

            #region MultiParameterFunction Members

            public ErrorVector evaluate(double[] parameters)
            {
                double xMid = parameters[0];
                double tau = parameters[1];
                if (sloped)
                {
                    return Owner.EvaluateSlopedSigmoid(xMid, tau, fn);
                }
                else
                {
                    return Owner.EvaluateFlatSigmoid(xMid, tau, fn);
                }
            }

            #endregion
        }

        /// <summary>
        /// Scalar objective for CovarianceCalculator. Parameters are C, A, xMid, tau and, when
        /// m_varySlope is set, k; otherwise k is fixed at 0 and only four entries are read.
        /// </summary>
        private class MultiVariableFunction : MinimizedFunction
        {
            private readonly SigmoidFitter Owner;
            private readonly bool m_varySlope;
            private readonly StockSigmoidFunctionType m_fn;

            internal MultiVariableFunction(SigmoidFitter owner, bool varySlope, StockSigmoidFunctionType fn)
            {
                this.Owner = owner;

                this.m_varySlope = varySlope;
                this.m_fn = fn;
            }

            #region MinimizedFunction Members


            public double evaluate(double[] parameters)
            {
                double C = parameters[0];
                double A = parameters[1];
                double xMid = parameters[2];
                double tau = parameters[3];
                if (m_varySlope)
                {
                    double k = parameters[4];
                    double v = Owner.EvaluateRaw(C, k, A, xMid, tau, m_fn);
                    return v;

                }
                else
                {
                    double v = Owner.EvaluateRaw(C, 0, A, xMid, tau, m_fn);
                    return v;
                }
            }

            #endregion
        }

        /// <summary>
        /// Records the arguments of a Fit so EstimateErrors can rerun InitiateFit on the same range
        /// and pick the same model.
        /// </summary>
        public struct Input
        {
            internal readonly double XStart;
            internal readonly double XEnd;
            internal readonly bool Sloped;
            internal readonly StockSigmoidFunctionType StockFunction;

            internal Input(double xStart, double xEnd, bool sloped, StockSigmoidFunctionType stockFunction)
            {
                XStart = xStart;
                XEnd = xEnd;
                Sloped = sloped;
                StockFunction = stockFunction;
            }
        }

        /// <summary>
        /// Fit fills every field with a value; k is 0 for flat fits.
        /// </summary>
        public class Solution
        {
            internal readonly Input Input;

            readonly double? m_C;
            readonly double? m_k;
            readonly double? m_xMid;
            readonly double? m_A;
            readonly double? m_tau;

            internal Solution(SigmoidFitter.Input input, double? C, double? k, double? xMid, double? A, double? tau)
            {
                this.Input = input;

                m_C = C;
                m_k = k;
                m_xMid = xMid;
                m_A = A;
                m_tau = tau;
            }

            public double? C
            {
                get
                {
                    return m_C;
                }
            }

            public double? k
            {
                get
                {
                    return m_k;
                }
            }

            public double? XMid
            {
                get
                {
                    return m_xMid;
                }
            }

            public double? A
            {
                get
                {
                    return m_A;
                }
            }

            public double? Tau
            {
                get
                {
                    return m_tau;
                }
            }
        }


        /// <summary>
        /// Uncertainties for a Solution; kErr stays null for flat fits.
        /// </summary>
        public class EstimatedErrors
        {
            Solution m_solution;
            int m_nDF;
            double m_stdDev;

            double? m_CErr;
            double? m_kErr;
            double? m_xMidErr;
            double? m_AErr;
            double? m_tauErr;

            internal EstimatedErrors(Solution solution, int NDF, double stdDev, double? _CErr, double? kErr, double? xMidErr, double? _AErr, double? tauErr)
            {
                m_solution = solution;
                m_nDF = NDF;
                m_stdDev = stdDev;

                m_CErr = _CErr;
                m_kErr = kErr;
                m_xMidErr = xMidErr;
                m_AErr = _AErr;
                m_tauErr = tauErr;
            }

            public int NDF
            {
                get
                {
                    return m_nDF;
                }
            }

            public double StdDev
            {
                get
                {
                    return m_stdDev;
                }
            }

            public double? CErr
            {
                get
                {
                    return m_CErr;
                }
            }

            public double? kErr
            {
                get
                {
                    return m_kErr;
                }
            }

            public double? XMidErr
            {
                get
                {
                    return m_xMidErr;
                }
            }

            public double? AErr
            {
                get
                {
                    return m_AErr;
                }
            }

            public double? TauErr
            {
                get
                {
                    return m_tauErr;
                }
            }
        }
    }
}
