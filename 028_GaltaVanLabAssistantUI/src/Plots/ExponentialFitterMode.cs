/*
 * Configures the exponential fit mode: it supplies the formula shown to the user, the list of
 * result parameters with units taken from the plot axes, and the interactor that does the fitting.
 * The constructor sets useTau to true and no shown code changes it, so the tau branches are the
 * ones taken. The fixed offset reaches the interactor only when it was valid at construction;
 * otherwise DoubleEx.Undefined is passed and C is fitted.
 */
using System.Windows.Forms;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class ExponentialFitterMode : InteractiveFitterMode
    {
        #region Member fields
        /// <summary>
        /// Rich-text formula strings; the time constant is written as t in font 1 of the rich text,
        /// and sub/super groups give x0 and the exponent.
        /// </summary>
        private const string FunctionDecayTau =
            @"y = A\bullet e{\super -(x-x{\sub 0})/{\f1 t}} + C";
        private const string FunctionGrowthTau =
            @"y = A\bullet e{\super (x-x{\sub 0})/{\f1 t}} + C";
        private const string FunctionGrowthK =
            @"y = A\bullet e{\super k\bullet (x-x{\sub 0})} + C";

        private ExponentialFitType exponentialFitType;
        private bool useTau;
        private DoubleEx fixedC;
        /// <summary>
        /// Captured once from fixedC.Valid and used in CreateFitInteractor to decide between the
        /// stored offset and DoubleEx.Undefined.
        /// </summary>
        private bool wantFixedC;
        #endregion
        internal ExponentialFitterMode(IPlotContainer plotContainer, Control control, ExponentialFitType exponentialFitType, DoubleEx fixedC)
            : base(plotContainer, control)
        {
            this.exponentialFitType = exponentialFitType;
            useTau = true; // Always true on interactive fit exponential
            this.wantFixedC = fixedC.Valid;
            this.fixedC = fixedC;
        }
        #region Members
        internal DoubleEx FixedC
        {
            get
            {
                return this.fixedC;
            }
        }

        internal bool UseTau
        {
            get
            {
                return this.useTau;
            }
        }

        internal ExponentialFitType ExponentialFitType
        {
            get
            {
                return exponentialFitType;
            }
        }
        #endregion

        #region Implementing InteractiveFitterMode
        // Overrides
        protected override RichTextString GetFunctionString()
        {
            string str = null;
            // Picks a formula for each combination of fit type and tau flag; the decay-with-k
            // combination has no formula string.
            if (this.exponentialFitType == ExponentialFitType.Decay && useTau) // Decay tau
            {
                str = ExponentialFitterMode.FunctionDecayTau;
            }
            else if (this.exponentialFitType == ExponentialFitType.Decay && !useTau) // Decay k
            {
                str = null;
            }
            else if (this.exponentialFitType == ExponentialFitType.Growth && useTau) // Growth tau
            {
                str = ExponentialFitterMode.FunctionGrowthTau;
            }
            else if (this.exponentialFitType == ExponentialFitType.Growth && !useTau) // Growth k
            {
                str = ExponentialFitterMode.FunctionGrowthK;
            }
            return RichTextString.FromRtf(str);
        }

        /// <summary>
        /// Units come from the curve's axes: A, C and the standard deviation use the y unit, and
        /// tau and x0 use the x unit. x0 also carries the x axis unit type. With no curve, the
        /// units stay null and the unit type stays AxisType. The keys match the names the
        /// interactor's background fitter writes.
        /// </summary>
        protected override InteractiveFitParameter[] GetFitParameters(XYCurve fitCurve)
        {
            Unit xUnit = null, yUnit = null, kUnit = null;
            AxisUnitType axisType = AxisUnitType.AxisType;
            if (fitCurve != null)
            {
                ScalarAxis xAxis = fitCurve.getXAxis();
                ScalarAxis yAxis = fitCurve.getYAxis();
                yUnit = Unit.Create(yAxis.getUnitStr());
                xUnit = Unit.Create(xAxis.getUnitStr());
                if (xUnit != null && yUnit != null)
                {
                    kUnit = Unit.DivideUnits(yUnit, xUnit);
                }
                axisType = xAxis.UnitType;
            }
            if (this.useTau)
            {
                return new InteractiveFitParameter[]
                {
                    new InteractiveFitParameter("A", RichTextString.FromPlainText("A"), yUnit),
                    new InteractiveFitParameter("kOrTau", RichTextString.FromRtf(@"{\f1 t}"), xUnit),
                    new InteractiveFitParameter("C", RichTextString.FromPlainText("C"), yUnit),
                    new InteractiveFitParameter("X0", RichTextString.FromRtf(@"x{\sub 0}"), xUnit, axisType),
                    new InteractiveFitParameter("stdDev", RichTextString.FromPlainText("Std. dev."), yUnit),
                    new InteractiveFitParameter("NDF", RichTextString.FromRtf("NDF"), null),
                };
            }
            else
            {
                // In k mode, the rate's unit is 1 divided by the x unit.
                return new InteractiveFitParameter[]
                {
                    new InteractiveFitParameter("A", RichTextString.FromPlainText("A"), yUnit),
                    new InteractiveFitParameter("kOrTau", RichTextString.FromPlainText("k"), Unit.DivideUnits(Unit.Create("1"), xUnit)),
                    new InteractiveFitParameter("C", RichTextString.FromPlainText("C"), yUnit),
                    new InteractiveFitParameter("X0", RichTextString.FromRtf(@"x{\sub 0}"), xUnit, axisType),
                    new InteractiveFitParameter("stdDev", RichTextString.FromPlainText("Std. dev."), yUnit),
                    new InteractiveFitParameter("NDF", RichTextString.FromRtf("NDF"), null),
                };
            }
        }

        /// <summary>
        /// Reads the fit curve's axis scalers and data array, so FitXyCurve must be set before the
        /// interactor is created.
        /// </summary>
        protected override InteractiveFitInteractor CreateFitInteractor()
        {
            return new ExponentialFitInteractor(PlotContainer, FitXyCurve.XAxisScaler, FitXyCurve.YAxisScaler, FitXyCurve.getPlotDataArray(), exponentialFitType, this.useTau, wantFixedC ? fixedC : DoubleEx.Undefined);
        }

        protected override Unit GetFunctionUnit()
        {
            // Returns the watt whatever the plot's axes are.
            return Unit.WATT;
        }

        protected override string Category
        {
            get
            {
                return "fitExp";
            }
        }

        /// <summary>
        /// True because ExponentialFitInteractor implements the subtraction extension that builds
        /// the residual table.
        /// </summary>
        internal override bool ImplementsSubtract
        {
            get
            {
                return true;
            }
        }
        #endregion
    }

}
