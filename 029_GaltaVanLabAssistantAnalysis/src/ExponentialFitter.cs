/*
 * Fits y = A·exp(k·(x − xStart)) + C to the source points whose x lies in [xStart, xEnd], with C
 * either given or fitted. Only k is found by the Newton-Raphson solver. For each trial k, an
 * ErrorFunction calls EvaluateKnownYInf or EvaluateUnknownYInf, which solve A (and C) by linear
 * least squares, store them in lastA/lastC and return the residuals. Fit reads lastA/lastC after
 * the solver returns. InitiateFit must run first, because it sets the window fields (xStart,
 * indexStart, nData) and the residual buffer that every evaluation shares. EstimateErrors repeats
 * InitiateFit on the solution's range and derives standard errors from a covariance matrix of the
 * sum of squared residuals.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Data;

namespace GaltaVan.LabAssistant.Analysis {

  /// <summary>
  /// Fitter of exponential functions of the type
  /// y = A*exp(k*x) + C (i.e. f(xDelta) = YInf + (f(xStart) - YInf)*exp((xDelta-xStart)/TimeConstant) )
  /// </summary>
  public class ExponentialFitter  {

    /// <summary>
    /// Records the fitted range and whether C was optimized. EstimateErrors uses it to rebuild the
    /// same window and to pick a two- or three-parameter error model.
    /// </summary>
    public struct Input {
      internal double xStart;
      internal double xEnd;
      internal bool optimizedC;

      internal Input(double xStart, double xEnd, bool optimizedC) {
        this.xStart = xStart;
        this.xEnd = xEnd;
        this.optimizedC = optimizedC;
      }
    }


    public class Solution {
      internal Input input;
      public DoubleEx aVal;
      public DoubleEx kVal;
      public DoubleEx cVal;

      internal Solution(Input input, DoubleEx A, DoubleEx k) {
        this.input = input;
        this.aVal = A;
        this.kVal = k;
      }

      internal Solution(Input input, DoubleEx A, DoubleEx k, double C)
        : this(input, A, k) {

        this.cVal = C;
      }


      public DoubleEx A { get { return aVal; } }
      public DoubleEx k { get { return kVal; } }
      public DoubleEx C { get { return cVal; } }

    }

    /// <summary>
    /// Holds the error estimates for one Solution. When C was given, the five-argument constructor
    /// leaves cErr at the default DoubleEx value.
    /// </summary>
    public class EstimatedErrors {
      Solution solution;


      int nDF;
      double stdDev;
      DoubleEx aErr;
      DoubleEx kErr;
      DoubleEx cErr;

      internal EstimatedErrors(Solution solution, int NDF, double stdDev,
                               DoubleEx aErr, DoubleEx kErr) {

        this.solution = solution;
        this.nDF = NDF;
        this.stdDev = stdDev;
        this.aErr = aErr;
        this.kErr = kErr;
      }

      internal EstimatedErrors(Solution solution, int NDF, double stdDev,
      DoubleEx aErr, DoubleEx kErr, DoubleEx cErr)
        : this(solution, NDF, stdDev, aErr, kErr) {

        this.cErr = cErr;
      }

      /// <summary>
      /// Returns the number of degrees of freedom in the fit
      /// </summary>
      public int NDF { get { return nDF; } }
      /// <summary>
      /// Returns the estimated standard deviation of the input data
      /// </summary>
      public double StdDev { get { return stdDev; } }
      /// <summary>
      /// Returns the standard deviation of the fitted A value
      /// </summary>
      public DoubleEx AErr { get { return aErr; } }
      /// <summary>
      /// Returns the standard deviation of the fitted k value
      /// </summary>
      public DoubleEx KErr { get { return kErr; } }
      /// <summary>
      /// Returns the standard deviation of the fitted time constant value
      /// </summary>
      public DoubleEx TauErr {
        // Propagates the k error to the time constant 1/|k| using the derivative 1/k². For
        // example, k = −0.5 and kErr = 0.01 give 0.01 / 0.25 = 0.04.
        get {
          if (!solution.k.Valid || !KErr.Valid) {
            return DoubleEx.Undefined;
          } else {
            double val = kErr.Value / (solution.k.Value * solution.k.Value);
            return val;
          }
        }
      }
      /// <summary>
      /// Returns the standard deviation of the C value
      /// </summary>
      /// <remarks>
      /// For fits using estimated YInf (i.e. Fit(xStart, xEnd) overload) this error will
      /// be more or less undefined - it is recommended to estimated version of this
      /// error if necessary</remarks>
      public DoubleEx CErr { get { return cErr; } }
    }

    // private declarations...

    private double[] ySourceData;
    /// <summary>
    /// In incremental mode these source arrays are used directly as the working arrays. The x
    /// values are then searched by vectorScanner, so they are expected in ascending order.
    /// </summary>
    private double[] xSourceData;
    private int nSourceData;
    private bool isIncremental;
    /// <summary>
    /// When Valid, the known-C fit keeps k ≤ −1/cap, so |time constant| ≤ cap, and adds one penalty
    /// entry to the residual vector.
    /// </summary>
    private DoubleEx timeConstantUpperCap;

    // "working" arrays
    private double[] xData;
    private double[] yData;

    // private working
    private double avgDeltaX;
    /// <summary>
    /// twinFitter solves the two columns [exp(k·Δx), 1] for A and C. singleFitter solves a single
    /// column, either for A with C known or for the constant in the k = 0 case.
    /// </summary>
    private LeastSquareFitter twinFitter = new LeastSquareFitter(2);
    private LeastSquareFitter singleFitter = new LeastSquareFitter(1);

    private ErrorFunction twinFitFunction;
    private ErrorFunction singleFitFunction;

    private double xStart;
    private double xEnd;
    /// <summary>
    /// The window is xData/yData[indexStart .. indexStart + nData − 1]. In incremental mode it
    /// indexes into the source arrays; in copy mode the copied points start at 0.
    /// </summary>
    private int indexStart;
    private int nData;
    private bool isInterrupted = false;

    private double[] twinTmpLine = new double[2];
    private double[] singleTmpLine = new double[1];
    private double[] guess = new double[1];
    private double[] step = new double[1];

    /// <summary>
    /// Each evaluation overwrites these. Fit takes A (and C) from them, so they hold the linear
    /// solution for the solver's last evaluated k. lastC is also the input C for EvaluateKnownYInf.
    /// </summary>
    private double lastA;
    private double lastC;

    private MultiNewtonRaphsonSolver nonLinSolver = new MultiNewtonRaphsonSolver(15);

    private IncrementalVectorScanner vectorScanner;

    private MatrixUtilities matrixUtil = new MatrixUtilities();

    /// <summary>
    /// Caches exp(k·Δx) from the fitting pass so the residual pass needs no second Math.Exp call.
    /// Its size is nSourceData, and nData never exceeds that.
    /// </summary>
    private double[] tmpExpVec;

    /// <summary>
    /// This is a shared residual buffer resized with hysteresis in InitiateFit. m_returnVecSize is
    /// its logical length: nData, plus one penalty slot when the cap is Valid.
    /// </summary>
    double[] m_returnVec;
    int m_returnVecSize;

    
    /// <summary>
    /// Precomputes the mean absolute x spacing for guessing the time constant. For example, x = 0,
    /// 1, 3 gives (1 + 2) / 2 = 1.5.
    /// </summary>
    public ExponentialFitter(double[] xSourceData, double[] ySourceData, int nSourceData, bool isIncremental) {
      this.xSourceData = xSourceData;
      this.ySourceData = ySourceData;
      this.nSourceData = nSourceData;
      this.isIncremental = isIncremental;

      double avgDeltaX = 0;
      for (int i = 1; i < nSourceData; i++) {
        avgDeltaX += Math.Abs(xSourceData[i] - xSourceData[i - 1]);
      }
      this.avgDeltaX = avgDeltaX / (nSourceData - 1);

      // Incremental mode aliases the source arrays. Otherwise the buffers are refilled with the
      // in-range points on each InitiateFit.
      if (isIncremental) {
        this.xData = xSourceData;
        this.yData = ySourceData;
      } else {
        this.xData = new double[nSourceData];
        this.yData = new double[nSourceData];
      }

      ArrayDoubleVector tmpVec = new ArrayDoubleVector();
      tmpVec.Set(xSourceData, 0, nSourceData);
      this.vectorScanner = new IncrementalVectorScanner(tmpVec);

      this.tmpExpVec = new double[nSourceData];
    }

    public DoubleEx TimeConstantUpperCap {
      get { return timeConstantUpperCap; }
      set {
        // An undefined value removes the cap. A defined value must be positive, because its
        // reciprocal is used as a bound on k.
        if (value.Valid && value.Value <= 0) {
          throw new ArgumentException("Time constant cap must be positive");
        }
        timeConstantUpperCap = value;
      }
    }

    void InitiateFit(double xStart, double xEnd) {
      this.xStart = xStart;
      this.xEnd = xEnd;

      if (isIncremental) {
        // A negative index is treated as having no points in range. nData = 0 then makes both Fit
        // overloads throw.
        indexStart = vectorScanner.findFirstHigher(xStart);

        if (indexStart < 0) {
          nData = 0;
          return;
        }

        int indexEnd = vectorScanner.findLastLower(xEnd);
        // The count is inclusive of both end indices.
        nData = (indexEnd + 1) - indexStart;
      } else {
        // copy
        int j = 0;
        // Keeps the points with xStart ≤ x ≤ xEnd in source order. If xStart > xEnd, nothing is
        // kept.
        for (int i = 0; i < nSourceData; i++) {
          double xi = xSourceData[i];
          if (xi >= xStart && xi <= xEnd) {
            xData[j] = xi;
            yData[j++] = ySourceData[i];
          }
        }
        indexStart = 0;
        nData = j;
      }

      int returnArraySize = nData;

      // Reserves the extra residual slot that EvaluateKnownYInf fills with the cap penalty.
      if (timeConstantUpperCap.Valid) {
        returnArraySize++;
      }

      this.m_returnVecSize = returnArraySize;
      this.m_returnVec = ArraySizeHysteresis.EnsureSize(m_returnVec, returnArraySize);


    }

    /// <summary>
    /// Returns the larger of the range width and ten mean spacings. For example, range 0..2 with
    /// mean spacing 0.5 gives max(2, 5) = 5. A zero-width range throws.
    /// </summary>
    private double GuessAbsTimeConstant(double xStart, double xEnd) {
      double absDeltaX = Math.Abs(xEnd - xStart);
      if (absDeltaX == 0) {
        throw new CalculationFailedException("Illegal range");
      }

      double interval = absDeltaX;
      double resolution = avgDeltaX * 10;

      return Math.Max(interval, resolution);
    }

    /// <summary>
    /// Fits A and k with C fixed at yInf. At least two points are required for two unknowns.
    /// </summary>
    public Solution Fit(double xStart, double xEnd, double yInf) {
      InitiateFit(xStart, xEnd);

      if (nData < 2) {
        throw new CalculationFailedException("Insufficient input data");
      }

      double absTimeConstant = GuessAbsTimeConstant(xStart, xEnd);
      // The starting k is negative, so the model starts out as a decay toward yInf.
      double guessK = -1 / absTimeConstant;

      if (timeConstantUpperCap.Valid) {
        double upperKCap = 1 / timeConstantUpperCap.Value;
        // Starts the search within the cap. For example, cap 2 gives upperKCap 0.5, so a guess of
        // −0.2 becomes −0.5.
        if (guessK > -upperKCap) {
          guessK = -upperKCap;
        }
      }

      // Must be set before solving, because EvaluateKnownYInf fits A against y − lastC.
      this.lastC = yInf;

      if (singleFitFunction == null)
        singleFitFunction = new ErrorFunction(this, false);

      guess[0] = guessK;
      // The solver's step is relative: one millionth of the guess.
      step[0] = guessK * 1E-6;

      double[] solvedK = nonLinSolver.solve(singleFitFunction, guess, step);
      if (solvedK == null)
        throw new CalculationFailedException("Failed to find a solution");

      double k = solvedK[0];

      Input input = new Input(xStart, xEnd, false);
      Solution solution = new Solution(input, lastA, k, yInf);

      return solution;
    }

    /// <summary>
    /// Fits A, k and C together, so at least three points are needed. The cap is not applied on
    /// this path, and the starting k is positive.
    /// </summary>
    public Solution Fit(double xStart, double xEnd) {
      InitiateFit(xStart, xEnd);

      if (nData < 3) {
        throw new CalculationFailedException("Insufficient input data");
      }

      double absTimeConstant = GuessAbsTimeConstant(xStart, xEnd);
      double guessK = 1 / absTimeConstant;

      if (twinFitFunction == null)
        twinFitFunction = new ErrorFunction(this, true);

      guess[0] = guessK;
      step[0] = guessK * 1E-6;

      double[] result = nonLinSolver.solve(twinFitFunction, guess, step);
      if (result == null)
        throw new CalculationFailedException("Failed to find a solution");

      double k = result[0];

      Input input = new Input(xStart, xEnd, true);
      Solution solution = new Solution(input, lastA, k, lastC);

      return solution;
    }


    /// <summary>
    /// Adapts the solver's one-element parameter vector to the evaluation method that matches the
    /// fit mode.
    /// </summary>
    private class ErrorFunction : MultiParameterFunction {
      ExponentialFitter owner;
      private bool fitYInf;

      internal ErrorFunction(ExponentialFitter owner, bool fitYInf) {
        this.owner = owner;
        this.fitYInf = fitYInf;
      }

      public ErrorVector evaluate(double[] parameters) {
        if (fitYInf) {
          return owner.EvaluateUnknownYInf(parameters[0]);
        } else {
          return owner.EvaluateKnownYInf(parameters[0]);
        }
      }
    }

    /// <summary>
    /// Computes the sample standard deviation of y over the window, with an n − 1 denominator. For
    /// example, y = 1, 2, 3 gives (14 − 36/3) / 2 = 1, so the result is 1. EstimateErrors uses it
    /// to scale the step for A.
    /// </summary>
    private double CalculateYStdDev() {
      double n_x_2 = 0;
      double sx = 0;

      for (int i = 0; i < nData; i++) {
        double y = yData[i + indexStart];
        sx += y;
        n_x_2 += y * y;
      }

      int n1 = nData - 1;
      double n_x2_minus_xSum2 = n_x_2 - sx * sx / nData;
      double varY = n_x2_minus_xSum2 / (n1);
      double stdDev = Math.Sqrt(varY);

      return stdDev;
    }

    /// <summary>
    /// Computes the standard error of parameter i as sqrt(cov[i][i] · sqSum / NDF).
    /// </summary>
    private double[] CalculateErrors(double[][] covMat, double sqSum, int NDF) {
      double[] res = new double[covMat.Length];
      for (int i = 0; i < res.Length; i++) {
        res[i] = Math.Sqrt(covMat[i][i] * sqSum / NDF);
      }
      return res;
    }

    /// <summary>
    /// NaN or infinite errors, for example from NDF ≤ 0, are reported as Undefined instead.
    /// </summary>
    private DoubleEx ToDoubleEx(double val) {
      if (Double.IsNaN(val) || Double.IsInfinity(val))
        return DoubleEx.Undefined;
      else return (DoubleEx) val;
    }

    /// <summary>
    /// Estimates the errors in the solution.
    /// </summary>
    /// <param name="solution">To fit to use for error calculation. A recently calculated fit is recommended
    /// for accurate error estimation.</param>
    /// <returns>The estimated errors.</returns>
    /// <remarks>For accurate results the error estimation should only be used immediatly after
    /// the corresponding fit. I.e. immediatly after calling the corresponding Fit call.</remarks>
    public EstimatedErrors EstimateErrors(Solution solution) {
      // Rebuilds the window of the solution's range, so the residual sums below cover the same
      // points as the fit.
      InitiateFit(solution.input.xStart, solution.input.xEnd);

      // Sets the step sizes for the covariance calculation. The k step is relative to k, and the A
      // and C steps are scaled by the spread of y.
      double eps = 1e-6;
      double absDiffK = solution.k.Value * eps;
      double absDiffA = CalculateYStdDev() * eps;
      double sampleMapDistance = absDiffA;     // should be in the unit of y axis, arbitrary precise is enough.

      if (solution.input.optimizedC) {
        // Three parameters were fitted, so three degrees of freedom are used up.
        int NDF = nData - 3;

        double[] solution1 = { solution.A.Value, solution.k.Value, solution.C.Value };

        // This is the sum of squared residuals at the solution, not divided by anything.
        double initialRMS = CalculateVariance(solution.A.Value, solution.k.Value, solution.C.Value);

        double absDiffC = sampleMapDistance;

        double[] initialEstimate = { absDiffA, absDiffK, absDiffC };

        MultiVariableFunction function = new MultiVariableFunction(this);

        CovarianceCalculator covCalc = new CovarianceCalculator(function, initialEstimate);

        double[][] covMat1 = covCalc.calculateCovarianceMatrix(solution1);

        double[] errs1 = CalculateErrors(covMat1, initialRMS, NDF);

        DoubleEx AErr = ToDoubleEx(errs1[0]);
        DoubleEx kErr = ToDoubleEx(errs1[1]);
        DoubleEx CErr = ToDoubleEx(errs1[2]);

        // Estimates the residual standard deviation as sqrt(sum of squares / NDF).
        double stdDev = Math.Sqrt(initialRMS / NDF);

        return new EstimatedErrors(solution, NDF, stdDev, AErr, kErr, CErr);

      } else {
        int NDF = nData - 2;

        double[] solution1 = { solution.A.Value, solution.k.Value };

        double initialRMS = CalculateVariance(solution.A.Value, solution.k.Value, solution.C.Value);

        double[] initialEstimate = { absDiffA, absDiffK };

        // C stays fixed at the given value, so only A and k are varied.
        MultiVariableFunction function = new MultiVariableFunction(this, solution.C.Value);


        CovarianceCalculator covCalc = new CovarianceCalculator(function, initialEstimate);

        double[][] covMat1 = covCalc.calculateCovarianceMatrix(solution1);

        double[] errs1 = CalculateErrors(covMat1, initialRMS, NDF);

        DoubleEx AErr = ToDoubleEx(errs1[0]);
        DoubleEx kErr = ToDoubleEx(errs1[1]);

        double stdDev = Math.Sqrt(initialRMS / NDF);

        return new EstimatedErrors(solution, NDF, stdDev, AErr, kErr);
      }
    }

    /// <summary>
    /// Returns the sum of squared residuals for CovarianceCalculator. It varies C only when built
    /// without a fixed yInf.
    /// </summary>
    private class MultiVariableFunction : MinimizedFunction {
      ExponentialFitter owner;
      private bool varyYInf;
      private double yInf;

      internal MultiVariableFunction(ExponentialFitter owner, double yInf) {
        this.owner = owner;
        this.yInf = yInf;
        this.varyYInf = false;
      }

      internal MultiVariableFunction(ExponentialFitter owner) {
        this.owner = owner;
        this.varyYInf = true;
      }

      public double evaluate(double[] parameters) {
        if (varyYInf) {
          return owner.CalculateVariance(parameters[0], parameters[1], parameters[2]);
        } else {
          return owner.CalculateVariance(parameters[0], parameters[1], yInf);
        }
      }
    }



    /// <summary>
    /// Every evaluation loop and CalculateVariance checks this flag. It stays set until Reset, so
    /// later fits throw once they reach those loops.
    /// </summary>
    public void Interrupt() {
      isInterrupted = true;
    }

    public void Reset() {
      isInterrupted = false;
    }



    /// <summary>
    /// Handles k = 0, where exp(k·Δx) = 1 and both twinFitter columns would be identical. Only a
    /// constant is fitted, and A is set to 0.
    /// </summary>
    private ErrorVector EvaluateConstant() {
      // constant offset:

      singleFitter.beginFit();
      for (int i = 0; i < nData; i++) {
        if (isInterrupted)
          throw new CalculationInterruptedException();

        singleTmpLine[0] = 1.0;
        singleFitter.addLine(singleTmpLine, yData[i + indexStart]);
      }

      double[] res = singleFitter.solve();

      if (res == null)
        throw new ArgumentException("Insufficient input data");

      this.lastA = 0;
      this.lastC = res[0];

      for (int i = 0; i < nData; i++) {
        if (isInterrupted)
          throw new CalculationInterruptedException();

        // Each residual is the model value minus the data value. This sign convention is shared by
        // all evaluation methods.
        m_returnVec[i] = lastC - yData[i + indexStart];
      }
      // end constant offset

      return new ErrorVector(m_returnVec, this.m_returnVecSize);

    }


    /// <summary>
    /// The first pass adds one least-squares row [exp(k·Δx), 1] per point and caches the
    /// exponentials. The second pass forms residuals from the solved A and C.
    /// </summary>
    private ErrorVector EvaluateUnknownYInf(double k) {

      if (k == 0.0) {
        return EvaluateConstant();
      } else {
        twinFitter.beginFit();
        for (int i = 0; i < nData; i++) {
          if (isInterrupted)
            throw new CalculationInterruptedException();

          double xDelta = xData[i + indexStart] - xStart;

          double exp_k_xDelta = Math.Exp(xDelta * k);

          tmpExpVec[i] = exp_k_xDelta;

          twinTmpLine[0] = exp_k_xDelta;
          twinTmpLine[1] = 1;

          twinFitter.addLine(twinTmpLine, yData[i + indexStart]);
        }

        double[] result = twinFitter.solve();
        if (result == null)
          throw new CalculationFailedException("Insufficient input data");

        double A = result[0];
        double B = result[1];

        this.lastA = A;
        this.lastC = B;

        for (int i = 0; i < nData; i++) {
          if (isInterrupted)
            throw new CalculationInterruptedException();

          m_returnVec[i] = (B + A * (tmpExpVec[i])) - yData[i + indexStart];
        }

        return new ErrorVector(m_returnVec, this.m_returnVecSize);
      }
    }

    /// <summary>
    /// Clamps k to the cap before fitting. It then solves A for the fixed C = lastC and records
    /// whether the clamp was applied.
    /// </summary>
    private ErrorVector EvaluateKnownYInf(double k) {

      double actualK = k;
      bool addedError = false;

      if (timeConstantUpperCap.Valid) {
        double upperKCap = 1 / timeConstantUpperCap.Value;
        if (actualK > -upperKCap) {
          actualK = -upperKCap;
          addedError = true;
        }
      }

      singleFitter.beginFit();
      for (int i = 0; i < nData; i++) {
        if (isInterrupted)
          throw new CalculationInterruptedException();

        double xDelta = xData[i + indexStart] - xStart;

        double exp_k_xDelta = Math.Exp(xDelta * actualK);

        tmpExpVec[i] = exp_k_xDelta;

        singleTmpLine[0] = exp_k_xDelta;
        singleFitter.addLine(singleTmpLine, yData[i + indexStart] - lastC);
      }

      double[] result = singleFitter.solve();
      if (result == null)
        throw new CalculationFailedException("Insufficient input data");

      double A = result[0];

      this.lastA = A;

      for (int i = 0; i < nData; i++) {
        if (isInterrupted)
          throw new CalculationInterruptedException();

        m_returnVec[i] = (lastC + A * (tmpExpVec[i])) - yData[i + indexStart];
      }

      // When k was clamped, the extra entry grows with how far the solver's k overshoots the cap.
      // For example, cap 2 gives upperKCap 0.5; k = −0.3 clamps to −0.5, a difference of 0.2; with
      // sumDev = 1 the entry is 10 · 0.2 · 1 / 0.5 = 4. Otherwise the entry is zeroed so it
      // carries no value from an earlier evaluation.
      if (timeConstantUpperCap.Valid) {
        if (addedError) {

          double sumDev = 0;
          for (int i = 0; i < nData; i++) {
            sumDev += m_returnVec[i];
          }

          double upperKCap = 1 / timeConstantUpperCap.Value;

          m_returnVec[nData] = 10*Math.Abs(actualK - k) * sumDev / upperKCap;
        }else{
          m_returnVec[nData] = 0;
        }
      }

      return new ErrorVector(m_returnVec, this.m_returnVecSize);
    }

    /// <summary>
    /// Returns the sum of squared residuals over the current window, not divided by a count. It
    /// depends on InitiateFit having set the window.
    /// </summary>
    double CalculateVariance(double A, double k, double yInf) {
      double s = 0;
      for (int i = 0; i < nData; i++) {
        if (isInterrupted)
          throw new CalculationInterruptedException();

        double xDelta = xData[i + indexStart] - xStart;

        double exp_k_xDelta = Math.Exp(xDelta * k);

        double val = exp_k_xDelta * A + yInf;
        double err = yData[i + indexStart] - val;
        s += err * err;
      }
      return s;
    }
  }

}
