/*
 * Sets up an interactive fit of the model y = A·e^(k·(x−x0)) + C to plot data, and can turn a
 * finished fit into a residual (subtraction) table. The base interactor asks
 * CreateBackgroundFitter for a BgFitter, which wraps an ExponentialFitter. Each fit fills a named
 * parameter set (A, k, kOrTau, C, X0, and with errors also stdDev and NDF). CreateFitFunction and
 * CreateResidualTable then read that parameter set back by the same names. The interactor's fit
 * type and tau setting are read by the background fitter through its owner reference when each fit
 * runs. The fixed offset is copied into the fitter when it is created.
 */
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Util;
using GaltaVan.UI.Plots;
using GaltaVan.Util.StdMath;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;

namespace GaltaVan.LabAssistant.UI.Plots
{
    /// <summary>
    /// The parameter names written by BgFitter must match the names read back in CreateFitFunction
    /// and CreateResidualTable, or those methods find invalid values and return null.
    /// </summary>
    public class ExponentialFitInteractor : InteractiveFitInteractor, IInteractiveFitSubtractionExtension
    {
        #region Member fields
        private ExponentialFitType fitType;
        private bool useTau;
        private DoubleEx fixedC;
        #endregion

        #region BG worker
        /// <summary>
        /// Runs the exponential fit for the base class and converts each ExponentialFitter.Solution
        /// into InteractiveFitResults under the shared parameter names.
        /// </summary>
        private class BgFitter : BackgroundFitter
        {
            private ExponentialFitInteractor owner;
            private ExponentialFitter fitter;
            private DoubleEx fixedC;
            /// <summary>
            /// Holds the solution from the most recent PerformFit so that PerformFitWithErrors can
            /// estimate errors for it without fitting again; ResetFitter clears it to null.
            /// </summary>
            private ExponentialFitter.Solution lastSolution;

            internal BgFitter(ExponentialFitInteractor owner, double[] xData, double[] yData, int nData, bool isIncremental, DoubleEx fixedC)
            {
                this.owner = owner;
                this.fitter = new ExponentialFitter(xData, yData, nData, isIncremental);
                this.fixedC = fixedC;
            }

            /// <summary>
            /// Fits over [xMin, xMax]. A failed calculation returns null, while an interrupted one
            /// returns an empty InteractiveFitResults, so callers can tell the two outcomes apart.
            /// </summary>
            protected override InteractiveFitResults PerformFit(double xMin, double xMax)
            {
                ExponentialFitter.Solution solution = null;
                try
                {
                    // With a valid fixed offset, the three-argument overload receives C, so only A
                    // and k come from the data.
                    if (this.fixedC.Valid)
                    {
                        solution = fitter.Fit(xMin, xMax, this.fixedC.Value);
                    }
                    else
                    {
                        solution = fitter.Fit(xMin, xMax);
                    }
                    this.lastSolution = solution;
                    InteractiveFitResults results = new InteractiveFitResults();
                    results.Parameters["A"].Value = solution.A;
                    results.Parameters["k"].Value = solution.k;
                    // In tau mode kOrTau holds a time constant with the sign turned positive for
                    // each type: a decay with k = −0.5 gives −1/−0.5 = 2, and a growth with k =
                    // 0.5 gives 1/0.5 = 2.
                    if (owner.useTau) // tau == -1/k
                    {
                        if (owner.fitType == ExponentialFitType.Growth)
                        {
                            results.Parameters["kOrTau"].Value = 1 / (solution.k.Value); //1 / tau is better than 1/k
                        }
                        else
                        {
                            results.Parameters["kOrTau"].Value = -1 / (solution.k.Value);
                        }
                    }
                    else
                    {
                        results.Parameters["kOrTau"].Value = solution.k;
                    }
                    results.Parameters["C"].Value = solution.C;
                    // The fit is referenced to the left edge of the range, so X0 equals xMin and A
                    // is the fitted value above C at that edge.
                    results.Parameters["X0"].Value = xMin;
                    return results;
                }
                catch (CalculationFailedException)
                {
                    return null;
                }
                catch (CalculationInterruptedException)
                {
                    return new InteractiveFitResults();
                }
            }

            /// <summary>
            /// Depends on PerformFit having stored lastSolution first. Values are copied from that
            /// solution and the errors are taken from EstimateErrors. kOrTau takes TauErr in tau
            /// mode and KErr otherwise.
            /// </summary>
            protected override InteractiveFitResults PerformFitWithErrors(double xMin, double xMax)
            {
                try
                {
                    ExponentialFitter.Solution sol = this.lastSolution;
                    ExponentialFitter.EstimatedErrors err = fitter.EstimateErrors(sol);
                    InteractiveFitResults results = new InteractiveFitResults();
                    results.Parameters["A"].Value = sol.A;
                    results.Parameters["A"].Error = err.AErr;
                    results.Parameters["k"].Value = sol.k;
                    results.Parameters["k"].Error = err.KErr;
                    if (owner.useTau) // tau == -1/k
                    {
                        if (owner.fitType == ExponentialFitType.Growth)
                        {
                            results.Parameters["kOrTau"].Value = 1 / (sol.k.Value); //1 / tau is better than 1/k
                        }
                        else
                        {
                            results.Parameters["kOrTau"].Value = -1 / (sol.k.Value);
                        }
                        results.Parameters["kOrTau"].Error = err.TauErr;
                    }
                    else
                    {
                        results.Parameters["kOrTau"].Value = sol.k;
                        results.Parameters["kOrTau"].Error = err.KErr;
                    }
                    results.Parameters["C"].Value = sol.C;
                    results.Parameters["C"].Error = err.CErr;
                    results.Parameters["X0"].Value = xMin;
                    results.Parameters["stdDev"].Value = err.StdDev;
                    results.Parameters["NDF"].Value = err.NDF;
                    return results;
                }
                catch (CalculationFailedException)
                {
                    return null;
                }
                catch (CalculationInterruptedException)
                {
                    return new InteractiveFitResults();
                }
            }

            /// <summary>
            /// Both the fitter state and the cached solution are cleared, so a later error estimate
            /// cannot pair a new fitter state with an old solution.
            /// </summary>
            protected override void ResetFitter()
            {
                fitter.Reset();
                this.lastSolution = null;
            }

            protected override void InterruptFitter()
            {
                fitter.Interrupt();
            }
        }
        #endregion

        /// <summary>
        /// The stored fit type, tau flag and fixed offset are read later by BgFitter and
        /// CreateBackgroundFitter, not used here.
        /// </summary>
        public ExponentialFitInteractor(IPlotContainer plotContainer,
                                ScalarAxisScaler xAxisScaler,
                                ScalarAxisScaler yAxisScaler,
                                PlotDataArray dataArray,
                                ExponentialFitType fitType, bool useTau, DoubleEx fixedC)
            : base(plotContainer, xAxisScaler, yAxisScaler, dataArray)
        {
            this.fitType = fitType;
            this.useTau = useTau;
            this.fixedC = fixedC;
        }

        #region Overrides
        /// <summary>
        /// The curve is built from k rather than kOrTau, so the drawn function does not depend on
        /// whether tau is displayed. If any of A, k, C or X0 is invalid, for example after an
        /// interrupted fit, no function is returned.
        /// </summary>
        public override SimpleFunction CreateFitFunction(double xMin, double xMax, InteractiveFitResults results)
        {
            DoubleEx a = results.Parameters["A"].Value;
            DoubleEx k = results.Parameters["k"].Value;
            DoubleEx c = results.Parameters["C"].Value;
            DoubleEx x0 = results.Parameters["X0"].Value;
            if (!a.Valid || !k.Valid || !c.Valid || !x0.Valid)
            {
                return null;
            }
            else
            {
                return new ExponentialFunction(x0.Value, a.Value, k.Value, c.Value, xMin, xMax);
            }
        }

        protected override BackgroundFitter CreateBackgroundFitter(double[] xData, double[] yData, int nData, bool isIncremental)
        {
            // Each background fitter gets the fixed offset as it stands now; a DoubleEx.Undefined
            // value means C is fitted freely.
            return new BgFitter(this, xData, yData, nData, isIncremental, fixedC);
        }
        #endregion
        #region Implementing IInteractiveFitSubtractionExtension
        /// <summary>
        /// Builds an exponential-offset table value from the fit parameters and wraps it as a
        /// residual table. It returns null when any parameter is invalid.
        /// </summary>
        public ResidualTable CreateResidualTable(
            Analysis.TableAlgebra.TableSourcePair source, 
            InteractiveFitResults results)
        {
            DoubleEx A = results.Parameters["A"].Value;
            DoubleEx k = results.Parameters["k"].Value;
            DoubleEx c = results.Parameters["C"].Value;
            DoubleEx x0 = results.Parameters["X0"].Value;
            if (!A.Valid || !k.Valid || !c.Valid || !x0.Valid)
            {
                return null;
            }
            // Always computes the time constant as −1/k, so k = −0.5 gives tau = 2.
            double tau = -1/k.Value;

            GaltaVan.DataSets.TableValue subtResultTableValue = ExpOffsetFactory.CreateExpOffset(source);
            ExpOffsetFactory.SetOffset(subtResultTableValue, c.Value);
            ExpOffsetFactory.SetTimeConstant(subtResultTableValue, tau);
            ExpOffsetFactory.SetAmplitude(subtResultTableValue, A.Value);
            ExpOffsetFactory.SetCoordOrigin(subtResultTableValue, x0.Value);
            return new ResidualTable(subtResultTableValue);
        }
        #endregion
    }
}
