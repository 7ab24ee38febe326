/*
 * Fits a sigmoid to the data range in the background and shows the result as three guide lines: a
 * left baseline, a right baseline and a vertical transition line at xMid. BgFitter runs
 * SigmoidFitter and fills parameters C, k, A, tau and xMid, keeping the raw solution in FitResults
 * for drawing. Interim results draw the lines with interactive painters. The final result hides
 * those and the fit plot, then adds the lines as plot parts. Solutions that fail
 * CheckSolutionValidity remove all lines.
 */
using System;

namespace GaltaVan.LabAssistant.UI.Plots {
    public class SigmoidalFitInteractor : InteractiveFitInteractor {

        private readonly GaltaVan.LabAssistant.Analysis.StockSigmoidFunctionType m_fitType;
        private readonly bool m_sloped;

        private bool m_started;
        private InteractiveLineManager m_leftBaselinePainter;
        private InteractiveLineManager m_rightBaselinePainter;
        private InteractiveLineManager m_transitionLinePainter;

        private LinePlotPartManager m_leftBaselinePlotPartManager;
        private LinePlotPartManager m_rightBaselinePlotPartManager;
        private LinePlotPartManager m_transitionLinePlotPartManager;

        public SigmoidalFitInteractor(GaltaVan.UI.Plots.IPlotContainer plotContainer,
            GaltaVan.UI.Plots.ScalarAxisScaler xAxisScaler, GaltaVan.UI.Plots.ScalarAxisScaler yAxisScaler,
            GaltaVan.UI.Plots.PlotDataArray dataArray,
            Analysis.StockSigmoidFunctionType fitType, bool sloped)
            : base(plotContainer, xAxisScaler, yAxisScaler, dataArray) {
            this.m_fitType = fitType;
            this.m_sloped = sloped;
            this.m_leftBaselinePainter = new InteractiveLineManager(plotContainer, xAxisScaler, yAxisScaler);
            this.m_rightBaselinePainter = new InteractiveLineManager(plotContainer, xAxisScaler, yAxisScaler);
            this.m_transitionLinePainter = new InteractiveLineManager(plotContainer, xAxisScaler, yAxisScaler);

            this.m_leftBaselinePlotPartManager = new LinePlotPartManager(plotContainer, xAxisScaler, yAxisScaler);
            this.m_rightBaselinePlotPartManager = new LinePlotPartManager(plotContainer, xAxisScaler, yAxisScaler);
            this.m_transitionLinePlotPartManager = new LinePlotPartManager(plotContainer, xAxisScaler, yAxisScaler);

        }

        public override GaltaVan.Util.StdMath.Function.SimpleFunction CreateFitFunction(
            double xMin, double xMax, InteractiveFitResults results) {
            // A fit function is built only when all five parameters convert to non-null values;
            // otherwise null is returned.
            double? C = results.Parameters["C"].Value.ToNullable();
            double? k = results.Parameters["k"].Value.ToNullable();
            double? A = results.Parameters["A"].Value.ToNullable();
            double? tau = results.Parameters["tau"].Value.ToNullable();
            double? xMid = results.Parameters["xMid"].Value.ToNullable();
            if (C != null && k != null && A != null && tau != null && xMid != null) {
                return new StockSigmoidalFunction(
                    (double)C, (double)k, (double)A, (double)tau, (double)xMid,
                    m_fitType, xMin, xMax);
            } else {
                return null;
            }
        }

        protected override BackgroundFitter CreateBackgroundFitter(double[] xData, double[] yData, 
            int nData, bool isIncremental) {
            return new BgFitter(this, xData, yData, nData, isIncremental);
        }

        private void RemovePlotParts() {
            m_leftBaselinePlotPartManager.RemovePlotPart();
            m_rightBaselinePlotPartManager.RemovePlotPart();
            m_transitionLinePlotPartManager.RemovePlotPart();
        }

        public override void Start() {
            if (!m_started) {
                m_started = true;
            }
            base.Start();
        }
        /// <summary>
        /// m_started ensures plot parts are removed and painters hidden only once per Start.
        /// </summary>
        public override void Stop() {
            if (m_started) {
                m_started = false;
                RemovePlotParts();
                m_leftBaselinePainter.Hide();
                m_rightBaselinePainter.Hide();
                m_transitionLinePainter.Hide();
            }
            base.Stop();
        }

        public System.Drawing.Color LineColor {
            get {
                return m_transitionLinePainter.Color;
            }
            // Applies the colour to the three painters only; the plot part managers are not
            // changed.
            set {
                m_transitionLinePainter.Color = value;
                m_leftBaselinePainter.Color = value;
                m_rightBaselinePainter.Color = value;
            }
        }

        /// <summary>
        /// Accepts only complete solutions whose xMid lies inside [xMin, xMax] and whose tau is no
        /// longer than the range. Example: with range 0 to 10, xMid 12 or tau 11 is rejected, while
        /// tau 10 passes.
        /// </summary>
        private static bool CheckSolutionValidity(Analysis.SigmoidFitter.Solution solution,
            double xMin, double xMax) {
            if (solution == null) return false;
            if (solution.A == null ||
                solution.C == null ||
                solution.k == null ||
                solution.Tau == null ||
                solution.XMid == null) return false;
            if (solution.XMid < xMin) return false;
            if (solution.XMid > xMax) return false;
            if (solution.Tau > xMax - xMin) return false;
            return true;
        }

        private void SetLine(LineManagerBase lineManager, double xLeft, double xRight, 
            Analysis.Line line) {
            double ya = line.Evaluate(xLeft);
            double yb = line.Evaluate(xRight);
            lineManager.SetLine(new GaltaVan.UI.PointD(xLeft, ya), new GaltaVan.UI.PointD(xRight, yb));
        }

        private void UpdateLines(Analysis.SigmoidFitter.Solution solution, double xLeft, double xRight,
            LineManagerBase leftBaselineLine,
             LineManagerBase rightBaselineLine,
            LineManagerBase transitionLine) {
            double xMid = (double)solution.XMid;        
            // Each baseline runs 5% of the range past xMid, so the two overlap around the step.
            // Example: xLeft 0, xRight 20, xMid 8 gives dX 1, left baseline 0 to 9 and right 7 to
            // 20; both use slope k, at levels C - A/2 and C + A/2.
            double dX = (xRight - xLeft) * 0.05;
            SetLine(leftBaselineLine, xLeft, xMid + dX,
               new Analysis.Line(xMid, solution.C.Value - solution.A.Value * 0.5, solution.k.Value)
               );
            SetLine(rightBaselineLine, xMid - dX, xRight,
               new Analysis.Line(xMid, solution.C.Value + solution.A.Value * 0.5, solution.k.Value)
               );
            // Vertical line at xMid from C + 0.6A to C - 0.6A, reaching 0.1A beyond each baseline
            // level.
            transitionLine.SetLine(new GaltaVan.UI.PointD(solution.XMid.Value, solution.C.Value + solution.A.Value * 0.6),
                new GaltaVan.UI.PointD(solution.XMid.Value, solution.C.Value - solution.A.Value * 0.6));
        }

        private void HideInteractives() {
            m_leftBaselinePainter.Hide();
            m_rightBaselinePainter.Hide();
            m_transitionLinePainter.Hide();
        }

        protected override void RemoveFitPlot() {
            base.RemoveFitPlot();
            HideInteractives();
            RemovePlotParts();
        }

        protected override void UpdateFitPlot(double xMin, double xMax, InteractiveFitResults interactiveFitResults, bool final) {
            // The cast requires results from this class's BgFitter; a null Solution, as after an
            // interruption, fails validity and removes all lines.
            FitResults results = (FitResults)interactiveFitResults;
            LabAssistant.Analysis.SigmoidFitter.Solution solution = results.Solution;
            if (CheckSolutionValidity(solution, xMin, xMax)) {
                // The final result replaces painters and the fit curve with persistent plot parts;
                // interim results do the reverse.
                if (final) {
                    HideInteractives();
                    HideFitPlot();
                    UpdateLines(solution, xMin, xMax,
                        m_leftBaselinePlotPartManager,
                        m_rightBaselinePlotPartManager,
                        m_transitionLinePlotPartManager);
                } else {
                    RemovePlotParts();
                    UpdateLines(solution, xMin, xMax,
                        m_leftBaselinePainter,
                        m_rightBaselinePainter,
                        m_transitionLinePainter);
                }
            } else {
                RemovePlotParts();
                HideInteractives();
            }
            // The base update runs in every case, after the lines are handled.
            base.UpdateFitPlot(xMin, xMax, interactiveFitResults, final);
        }

        protected override void HideIrrelevantFitPlot() {
            base.HideIrrelevantFitPlot();
            HideInteractives();
            RemovePlotParts();
        }

        public override bool mouseLeave(bool handled) {
            bool result = base.mouseLeave(handled);
            HideInteractives();
            return result;
        }

        public override void startScroll(GaltaVan.UI.Plots.AxisType axisType) {
            HideInteractives();
            base.startScroll(axisType);
        }

        public override void Paint(GaltaVan.Drawing.HybridGraphics g, System.Drawing.RectangleF paintRect) {
            base.Paint(g, paintRect);
            // Painters are drawn after the base, so the guide lines appear on top.
            m_leftBaselinePainter.Paint(g);
            m_rightBaselinePainter.Paint(g);
            m_transitionLinePainter.Paint(g);
        }

        #region Inner types
        class BgFitter : BackgroundFitter {
            Analysis.SigmoidFitter fitter;
            Analysis.SigmoidFitter.Solution lastSolution;
            readonly SigmoidalFitInteractor Owner;
            internal BgFitter(SigmoidalFitInteractor owner, 
                double[] xData, double[] yData, int nData,
                bool isIncremental) {
                this.Owner = owner;
                fitter = new LabAssistant.Analysis.SigmoidFitter(xData, yData, nData);
            }
            protected override InteractiveFitResults PerformFit(
                double xMin, double xMax) {
                Analysis.SigmoidFitter.Solution solution = null;
                try {
                    // Caps the time constant at the range width but at least 1, e.g. range 0.4
                    // gives cap 1.
                    double tauUpper = Math.Max(xMax-xMin, 1);
                    fitter.TimeConstantUpperCap = tauUpper;
                    solution = fitter.Fit(xMin, xMax, Owner.m_sloped, Owner.m_fitType);
                    // Stored before the validity check so PerformFitWithErrors can reuse this
                    // solution without refitting; it checks validity again there.
                    lastSolution = solution;
                    if (!CheckSolutionValidity(solution, xMin, xMax)) return null;

                    FitResults result = new FitResults(solution);
                    result.Parameters["C"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.C);
                    result.Parameters["k"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.k);
                    result.Parameters["A"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.A);
                    result.Parameters["tau"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.Tau);
                    result.Parameters["xMid"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.XMid);
                    
                    return result;
                } catch (global::GaltaVan.Util.StdMath.CalculationFailedException) {
                } catch (global::GaltaVan.Util.StdMath.CalculationInterruptedException) {
                    FitResults result = new FitResults(null);
                    lastSolution = null;
                    return result;
                }
                return null;
        }

            protected override InteractiveFitResults PerformFitWithErrors(double xMin, double xMax) {
                try {
                    // Errors are estimated for the last solution, not a fresh fit; after
                    // ResetFitter it is null and null is returned.
                    Analysis.SigmoidFitter.Solution solution = lastSolution;
                    if (!CheckSolutionValidity(solution, xMin, xMax)) return null;

                    Analysis.SigmoidFitter.EstimatedErrors errors = this.fitter.EstimateErrors(solution);

                    FitResults result = new FitResults(solution);
                    result.Parameters["C"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.C);
                    result.Parameters["C"].Error = GaltaVan.Util.DoubleEx.FromNullable(errors.CErr);
                    result.Parameters["k"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.k);
                    result.Parameters["k"].Error = GaltaVan.Util.DoubleEx.FromNullable(errors.kErr);
                    result.Parameters["A"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.A);
                    result.Parameters["A"].Error = GaltaVan.Util.DoubleEx.FromNullable(errors.AErr);
                    result.Parameters["tau"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.Tau);
                    result.Parameters["tau"].Error = GaltaVan.Util.DoubleEx.FromNullable(errors.TauErr);
                    result.Parameters["xMid"].Value = GaltaVan.Util.DoubleEx.FromNullable(solution.XMid);
                    result.Parameters["xMid"].Error = GaltaVan.Util.DoubleEx.FromNullable(errors.XMidErr);
                    // Standard deviation and NDF are stored as extra named parameters, not in the
                    // StdDev and Ndf fields.
                    result.Parameters["stdDev"].Value = (GaltaVan.Util.DoubleEx)(double)errors.StdDev;
                    result.Parameters["NDF"].Value = (GaltaVan.Util.DoubleEx)errors.NDF;
                    return result;
                } catch (global::GaltaVan.Util.StdMath.CalculationFailedException) {
                } catch (global::GaltaVan.Util.StdMath.CalculationInterruptedException) {
                    FitResults result = new FitResults(null);
                    return result;
                }
                return null;
            }
            protected override void ResetFitter() {
                fitter.Reset();
                lastSolution = null;
            }
            protected override void InterruptFitter() {
                fitter.Interrupt();
            }
        }

        /// <summary>
        /// Carries the raw solution so UpdateFitPlot can draw the guide lines from it.
        /// </summary>
        class FitResults : InteractiveFitResults {
            internal readonly LabAssistant.Analysis.SigmoidFitter.Solution Solution;
            internal FitResults(LabAssistant.Analysis.SigmoidFitter.Solution solution) {
                this.Solution = solution;
            }
        }

        #endregion
    }
}
