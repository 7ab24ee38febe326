/*
 * Fits either a constant or a straight line over the range the user marks, choosing the formula
 * text and the list of result parameters from linearFitType. Parameter units come from the curve's
 * axes. When the x axis is in seconds, the interactor gets a scaling of 3600 and the slope unit is
 * built per hour, so slope values read as per hour.
 */
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.AnalysisCore;

namespace GaltaVan.LabAssistant.UI.Plots
{
    /// <summary>
    /// Interactive fitting of a constant or a straight line.
    /// </summary>
    public class LinearFitterMode : InteractiveFitterMode
    {

        private const string FunctionConstant = "y = C";
        private const string FunctionSlope = "y = k\\bullet x + C";

        private LinearFitType linearFitType;


        internal LinearFitterMode(IPlotContainer plotContainer, 
            Control control,
            LinearFitType linearFitType)
            : base(plotContainer, control)
        {
            this.linearFitType = linearFitType;
        }

        protected override RichTextString GetFunctionString()
        {
            string functionRtf = null;
            switch (linearFitType)
            {
                case LinearFitType.Constant:
                    functionRtf = FunctionConstant;
                    break;
                case LinearFitType.Slope:
                    functionRtf = FunctionSlope;
                    break;
            }

            return RichTextString.FromRtf(functionRtf);
        }

        /// <summary>
        /// Parameter ids are the keys CreateParameterResult looks up in the fit results. The slope
        /// unit is y unit over x unit, except over hours when the x symbol is s; for example, a mV
        /// curve against s gives k in mV/h. Without a curve, every unit is null and X0 keeps the
        /// Scalar unit type.
        /// </summary>
        protected override InteractiveFitParameter[] GetFitParameters(XYCurve fitCurve)
        {
            InteractiveFitParameter[] fitParameters;

            Unit xUnit = null;
            Unit yUnit = null;
            Unit matchingRatioUnit = null;

            AxisUnitType xAxisUnitType = AxisUnitType.Scalar; 
            if ( fitCurve != null )
            {
                
                ScalarAxis xAxis = fitCurve.getXAxis();
                ScalarAxis yAxis = fitCurve.getYAxis();

                yUnit = Unit.Create(yAxis.getUnitStr());

                xUnit = Unit.Create(xAxis.getUnitStr());

                if (xUnit != null && yUnit != null)
                {
                    // Special for "s"
                    if (xUnit.GetSymbolString(true) == "s")
                        // Match for h
                        matchingRatioUnit = Unit.DivideUnits(yUnit, Unit.Create("h"), UnitTransform.NONE);
                    else
                        matchingRatioUnit = Unit.DivideUnits(yUnit, xUnit, UnitTransform.NONE);
                }

                xAxisUnitType = xAxis.UnitType;
            }


            // Constant yields C, standard deviation and NDF; every other type falls to the
            // straight-line set, which adds k and X0. X0 carries the x axis unit type, so an
            // absolute-time axis makes it print as a time distance.
            switch (linearFitType)
            {
                case LinearFitType.Constant:
                    fitParameters = new InteractiveFitParameter[] {
                        new InteractiveFitParameter(
                            "C", RichTextString.FromPlainText("C"), yUnit ),
                        new InteractiveFitParameter(
                            "stdDev", RichTextString.FromPlainText("Std. dev."), yUnit ),
                        new InteractiveFitParameter(
                            "NDF", RichTextString.FromRtf("NDF"), null )
                    };
                    break;
                default:
                    fitParameters = new InteractiveFitParameter[] {
                        new InteractiveFitParameter(
                            "k", RichTextString.FromPlainText("k"), matchingRatioUnit ),
                        new InteractiveFitParameter(
                            "C", RichTextString.FromPlainText("C"), yUnit ),
                        new InteractiveFitParameter(
                            "X0", RichTextString.FromRtf("x{\\sub 0}"), xUnit, xAxisUnitType ),
                        new InteractiveFitParameter(
                            "stdDev", RichTextString.FromPlainText("Std. dev."), yUnit ),
                        new InteractiveFitParameter(
                            "NDF", RichTextString.FromRtf("NDF"), null )
                    };
                    break;
            }

            return fitParameters;
        }

        internal LinearFitType LinearFitType
        {
            get { return linearFitType; }
        }

        protected override InteractiveFitInteractor CreateFitInteractor()
        {
            // Assumes FitXyCurve is set. Only the exact unit string s selects the 3600 factor that
            // matches the per-hour slope unit.
            ScalarAxis xAxis = FitXyCurve.getXAxis();
            double timeScaling = 1;
            if (xAxis.getUnitStr() == "s")
                timeScaling = 3600; // Scale to hours

            return new LinearFitInteractor(PlotContainer, FitXyCurve.XAxisScaler, FitXyCurve.YAxisScaler, FitXyCurve.getPlotDataArray(),
                linearFitType, timeScaling );
        }

        protected override Unit GetFunctionUnit()
        {
            // The function's unit is the y axis unit, or null when no curve is being fitted.
            return FitXyCurve != null ? Unit.Create(FitXyCurve.getYAxis().getUnitStr()) : null;
        }

        protected override string Category
        {
            get { return "fitLinear"; }
        }

        internal override bool ImplementsSubtract
        {
            // Tells the base mode that this fitter offers subtraction.
            get
            {
                return true;
            }
        }
    }
}
