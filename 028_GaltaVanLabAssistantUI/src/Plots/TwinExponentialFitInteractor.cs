/*
 * Drives an interactive twin-exponential fit on a plot. The base interactor supplies the data, and
 * a BgFitter created for each fit runs TwinExponentialFitter over the selected x range and writes
 * the solution into named result parameters. PerformFit caches its solution so that
 * PerformFitWithErrors can estimate errors for that same solution without refitting. The rates k1
 * and k2 are reported as time constants tau1 and tau2, and CreateFitFunction converts them back to
 * rates to rebuild a TwinExponentialFunction. The string parameter keys used here must match those
 * in the results objects.
 */
using System;
using System.Drawing;
using GaltaVan.Drawing;

using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class TwinExponentialFitInteractor : InteractiveFitInteractor
    {
        readonly TwinExponentialType m_functionType;
        bool m_started;

        public TwinExponentialFitInteractor(IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, PlotDataArray dataArray, 
                                            TwinExponentialType functionType)
            : base(plotContainer, xAxisScaler, yAxisScaler, dataArray)
        {
            m_functionType = functionType;
        }

        /// <summary>
        /// Inverse of CalculateTau: tau = 2 gives k = -1/2 = -0.5, and a missing tau gives null.
        /// </summary>
        double? CalculateK(double? tau)
        {
            if (!tau.HasValue)
                return null;
            double? tmp = tau;
            if (!tmp.HasValue)
                return null;
            return -1.0 / tmp;
        }

        /// <summary>
        /// Returns null when any of the seven parameters has no value, so an incomplete result
        /// yields no function.
        /// </summary>
        public override SimpleFunction CreateFitFunction(double xMin, double xMax, InteractiveFitResults results)
        {
            double? C = results.Parameters["C"].Value.ToNullable();
            double? k = results.Parameters["k"].Value.ToNullable();
            double? A1 = results.Parameters["A1"].Value.ToNullable();
            // Results hold time constants, so tau1 and tau2 are turned back into rates before the
            // function is built.
            double? k1 = CalculateK(results.Parameters["tau1"].Value.ToNullable());
            double? A2 = results.Parameters["A2"].Value.ToNullable();
            double? k2 = CalculateK(results.Parameters["tau2"].Value.ToNullable());
            double? x0 = results.Parameters["x0"].Value.ToNullable();

            if (C.HasValue && k.HasValue && A1.HasValue && k1.HasValue
                && A2.HasValue && k2.HasValue && x0.HasValue)
            {
                return new TwinExponentialFunction(C.Value, k.Value, x0.Value, A1.Value, k1.Value, A2.Value,
                                                   k2.Value, m_functionType, xMin, xMax);
            }
            return null;
        }

        /// <summary>
        /// Each returned BgFitter wraps its own TwinExponentialFitter, built over the given arrays
        /// and point count.
        /// </summary>
        protected override BackgroundFitter CreateBackgroundFitter(double[] xData, double[] yData, int nData, 
                                                                   bool isIncremental)
        {
            return new BgFitter(this, xData, yData, nData, isIncremental);
        }


        public override void Start()
        {
            if (!m_started)
            {
                m_started = true;
            }
            base.Start();
        }

        public override void Stop()
        {
            if (m_started)
            {
                m_started = false;
            }
            base.Stop();
        }

        /// <summary>
        /// A solution counts as valid only when it is non-null and all seven values (C, k, k1, k2,
        /// X0, A1 and A2) are present.
        /// </summary>
        static bool CheckSolutionValidity(TwinExponentialFitter.Solution solution, double xMin, double xMax)
        {
            bool validSol = false;
            if (!(solution == null))
            {
                double? C = solution.C;
                if (C.HasValue)
                {
                    double? k = solution.k;
                    if (k.HasValue)
                    {
                        double? k1 = solution.k1;
                        if (k1.HasValue)
                        {
                            double? k2 = solution.k2;
                            if (k2.HasValue)
                            {
                                double? x0 = solution.X0;
                                if (x0.HasValue)
                                {
                                    double? A1 = solution.A1;
                                    if (A1.HasValue)
                                    {
                                        validSol = solution.A2.HasValue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return validSol;
        }

        /// <summary>
        /// Runs the fit for one interactor. The solution from PerformFit is kept for the later
        /// error pass, and ResetFitter clears it along with the fitter's own state.
        /// </summary>
        private class BgFitter : BackgroundFitter
        {
            readonly TwinExponentialFitInteractor m_owner;
            readonly TwinExponentialFitter m_fitter;

            internal BgFitter(TwinExponentialFitInteractor owner, double[] xData, double[] yData, int nData, bool isIncremental)
            {
                m_owner = owner;
                m_fitter = new TwinExponentialFitter(xData, yData, nData);
            }

            /// <summary>
            /// tau = -1/k, so a decay rate of k = -0.5 gives tau = 2. A null k gives null.
            /// </summary>
            double? CalculateTau(double? k)
            {
                if (!k.HasValue)
                    return null;
                double? tmp = k;
                if (!tmp.HasValue)
                    return null;
                return -1.0 / tmp;
            }

            /// <summary>
            /// The relative error carries over from k to tau. With k = -0.5 and kErr = 0.05, tau =
            /// 2 and the result is |0.05 / -0.5 * 2| = 0.2.
            /// </summary>
            double? CalculateTauError(double? k, double? kErr)
            {
                if (!k.HasValue || !kErr.HasValue)
                    return null;

                double tau = -1.0 / k.Value;
                return Math.Abs((kErr.Value / k.Value * tau));
            }

            /// <summary>
            /// Written by PerformFit and read by PerformFitWithErrors. It is null after an
            /// interrupted fit or a reset.
            /// </summary>
            private TwinExponentialFitter.Solution m_lastSolution;

            protected override InteractiveFitResults PerformFit(double xMin, double xMax)
            {
                TwinExponentialFitter.Solution sol = null;
                try
                {
                    sol = m_fitter.Fit(xMin, xMax, m_owner.m_functionType);
                    // Stored before the validity check, so an incomplete solution is cached too.
                    // The error pass checks it again and returns null for it.
                    m_lastSolution = sol;

                    // Null here means the fitter returned a solution that lacks at least one
                    // value.
                    if (!CheckSolutionValidity(sol, xMin, xMax))
                        return null;

                    {
                        InteractiveFitResults results = new FitResults(sol);
                        results.Parameters["C"].Value = DoubleEx.FromNullable(sol.C);
                        results.Parameters["k"].Value = DoubleEx.FromNullable(sol.k);
                        results.Parameters["A1"].Value = DoubleEx.FromNullable(sol.A1);
                        results.Parameters["tau1"].Value = DoubleEx.FromNullable(CalculateTau(sol.k1));
                        results.Parameters["A2"].Value = DoubleEx.FromNullable(sol.A2);
                        results.Parameters["tau2"].Value = DoubleEx.FromNullable(CalculateTau(sol.k2));
                        results.Parameters["x0"].Value = DoubleEx.FromNullable(sol.X0);
                        return results;
                    }
                }
                catch (CalculationFailedException)
                { 
                }
                catch (CalculationInterruptedException)
                {
                    // An interrupted fit returns an empty FitResults with no parameter values
                    // written, rather than null. This keeps an interrupt distinct from a failure,
                    // and the cached solution is dropped.
                    InteractiveFitResults results = new FitResults(null);
                    m_lastSolution = null;
                    return results;
                }
                // Reached only after a CalculationFailedException.
                return null;
            }

            protected override InteractiveFitResults PerformFitWithErrors(double xMin, double xMax)
            {
                try
                {
                    // Reuses the cached solution instead of refitting, so it relies on PerformFit
                    // having run for the current data. With no cached solution, the validity check
                    // makes it return null.
                    TwinExponentialFitter.Solution sol = m_lastSolution;
                    if (!CheckSolutionValidity(sol, xMin, xMax))
                        return null;

                    {
                        TwinExponentialFitter.EstimatedErrors estErr = m_fitter.EstimateErrors(sol);

                        double? peakAmplitude = null;
                        double? peakLocation = null;
                        // Peak amplitude and location are computed only for the two
                        // peak-plus-constant types. For every other type both stay null.
                        if (m_owner.m_functionType == TwinExponentialType.GaussianPlusConstant || m_owner.m_functionType == TwinExponentialType.PositivePeakPlusConstant)
                        {
                          BriefPeakInfo peakInfo = m_fitter.CalculatePeakHeight( sol );
                          // CalculatePeakHeight can return null, which leaves both peak values
                          // null.
                          if( peakInfo != null )
                          {
                            peakAmplitude = peakInfo.Amplitude;
                            peakLocation = peakInfo.X;
                            }
                        }
                        InteractiveFitResults results = new FitResults(sol);
                        results.Parameters["peakAmplitude"].Value = DoubleEx.FromNullable(peakAmplitude);
                        results.Parameters["peakLocation"].Value = DoubleEx.FromNullable(peakLocation);
                        results.Parameters["C"].Value = DoubleEx.FromNullable(sol.C);
                        results.Parameters["C"].Error = DoubleEx.FromNullable(estErr.CErr);
                        results.Parameters["k"].Value = DoubleEx.FromNullable(sol.k);
                        results.Parameters["k"].Error = DoubleEx.FromNullable(estErr.kErr);
                        results.Parameters["A1"].Value = DoubleEx.FromNullable(sol.A1);
                        results.Parameters["A1"].Error = DoubleEx.FromNullable(estErr.A1Err);
                        results.Parameters["tau1"].Value = DoubleEx.FromNullable(CalculateTau(sol.k1));
                        // The tau errors are derived from the rate errors through
                        // CalculateTauError, not estimated directly.
                        results.Parameters["tau1"].Error = DoubleEx.FromNullable(CalculateTauError(sol.k1, estErr.k1Err));
                        results.Parameters["A2"].Value = DoubleEx.FromNullable(sol.A2);
                        results.Parameters["A2"].Error = DoubleEx.FromNullable(estErr.A2Err);
                        results.Parameters["tau2"].Value = DoubleEx.FromNullable(CalculateTau(sol.k2));
                        results.Parameters["tau2"].Error = DoubleEx.FromNullable(CalculateTauError(sol.k2, estErr.k2Err));
                        results.Parameters["x0"].Value = DoubleEx.FromNullable(sol.X0);
                        results.Parameters["x0"].Error = DoubleEx.FromNullable(estErr.X0Err);
                        // The standard deviation and degrees of freedom are cast directly, unlike
                        // the nullable fitted values above.
                        results.Parameters["stdDev"].Value = (DoubleEx)estErr.StdDev;
                        results.Parameters["NDF"].Value = (DoubleEx)estErr.NDF;
                        return results;
                    }
                }
                catch (CalculationFailedException)
                {
                }
                catch (CalculationInterruptedException)
                {
                    // Unlike PerformFit, an interrupt here keeps m_lastSolution, so a later error
                    // pass can still use it.
                    InteractiveFitResults results = new FitResults(null);
                    return results;
                }
                return null;
            }

            protected override void ResetFitter()
            {
                // Also clears the cached solution, so an error pass after a reset cannot use a
                // solution from before it.
                m_fitter.Reset();
                m_lastSolution = null;
            }

            protected override void InterruptFitter()
            {
                m_fitter.Interrupt();
            }
        }

        /// <summary>
        /// Carries the raw solution along with the results. It is null for an interrupted fit.
        /// </summary>
        private class FitResults : InteractiveFitResults
        {
            internal readonly TwinExponentialFitter.Solution Solution;

            internal FitResults(TwinExponentialFitter.Solution solution)
            {
                Solution = solution;
            }
        }

        public override bool mouseLeave(bool handled)
        {
            // Forwards to the base mouseLeave.
            bool result = base.mouseLeave(handled);
            return result;
        }

        public override void startScroll(AxisType axisType)
        {
            base.startScroll(axisType);
        }

        public override void Paint(HybridGraphics g, RectangleF paintRect)
        {
            base.Paint(g, paintRect);
        }
    }
}
