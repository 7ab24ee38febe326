/*
 * Configures interactive fits with two exponentials in one of three shapes. Eternal is a sum of
 * two decays plus C. Pulse is the difference of two decays switched on at x0 by the step H, plus
 * C. Sloped pulse adds a linear term k·(x−x0) to the pulse. The stored function type chooses the
 * rich-text formula and the set and order of result parameters. The same type is handed to
 * TwinExponentialFitInteractor, which does the fitting. Units for the parameters come from the fit
 * curve's axes.
 */
using System.Collections.Generic;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class TwinExponentialFitterMode : InteractiveFitterMode
    {
        /// <summary>
        /// Rich-text formulas; index groups such as {\sub 1} label the two time constants and
        /// amplitudes.
        /// </summary>
        private const string FunctionEternalExponential =
            @"y = C + " +
            @"A{\sub 1}\bullet e{\super -(x-x{\sub 0})/{\f1 t}{\sub 1}} + " +
            @"A{\sub 2}\bullet e{\super -(x-x{\sub 0})/{\f1 t}{\sub 2}}" ;

        private const string FunctionSlopedPulse =
            @"y = C + k\bullet (x-x{\sub 0}) + H(x-x{\sub 0})\bullet A\bullet " +
            @"(e{\super -(x-x{\sub 0})/{\f1 t}{\sub 1}}-e{\super -(x-x{\sub 0})/{\f1 t}{\sub 2}})";

        private const string FunctionPulse =
            @"y = C + H(x-x{\sub 0})\bullet A\bullet " +
            @"(e{\super -(x-x{\sub 0})/{\f1 t}{\sub 1}}-e{\super -(x-x{\sub 0})/{\f1 t}{\sub 2}})";

        /// <summary>
        /// Fixed at construction; it is read by the formula, the parameter list and the interactor.
        /// </summary>
        private TwinExponentialType m_functionType;

        internal TwinExponentialFitterMode(IPlotContainer plotContainer, Control control, TwinExponentialType functionType)
            :base(plotContainer, control)
        {
            m_functionType = functionType;
        }

        #region Overridables
        protected override RichTextString GetFunctionString()
        {
            string funcStr = null;
            // A type outside the three cases leaves funcStr null before the conversion.
            switch (m_functionType)
            {
                case TwinExponentialType.Eternal:
                    funcStr = TwinExponentialFitterMode.FunctionEternalExponential;
                    break;
                case TwinExponentialType.Pulse:
                    funcStr = TwinExponentialFitterMode.FunctionPulse;
                    break;
                case TwinExponentialType.SlopedPulse:
                    funcStr = TwinExponentialFitterMode.FunctionSlopedPulse;
                    break;
            }
            return RichTextString.FromRtf(funcStr);
        }

        /// <summary>
        /// Units follow the axes. Amplitudes, C and the standard deviation use the y unit, and time
        /// constants and x0 use the x unit. x0 and the peak location also carry the x axis unit
        /// type.
        /// </summary>
        protected override InteractiveFitParameter[] GetFitParameters(XYCurve fitCurve)
        {
            Unit xUnit = null, yUnit = null, kUnit=null;
            AxisUnitType axisType = AxisUnitType.AxisType;
            if (fitCurve != null)
            {
                ScalarAxis xAxis = fitCurve.getXAxis();
                ScalarAxis yAxis = fitCurve.getYAxis();
                yUnit = Unit.Create(yAxis.getUnitStr());
                xUnit = Unit.Create(xAxis.getUnitStr());
                if (xUnit != null && yUnit != null)
                {
                    // The slope's unit is y per hour when x is in seconds, for example W/h for a y
                    // axis in W. For any other x unit it is y divided by x.
                    if (xUnit.GetSymbolString(true) == "s")
                    {
                        kUnit = Unit.DivideUnits(yUnit, Unit.Create("h"));
                    }
                    else
                    {
                        kUnit = Unit.DivideUnits(yUnit, xUnit);
                    }
                }
                axisType = xAxis.UnitType;
            }

            // The order here is the display order. Eternal yields 8 entries (C, x0, A1, tau1, A2,
            // tau2, stdDev, NDF). Pulse adds peakLocation and peakAmplitude in front and drops A2,
            // giving 9. Sloped pulse also adds k after C, giving 10.
            List<InteractiveFitParameter> parameters = new List<InteractiveFitParameter>();
            if (m_functionType == TwinExponentialType.Pulse || m_functionType == TwinExponentialType.SlopedPulse)
            {
                parameters.Add(new InteractiveFitParameter("peakLocation", RichTextString.FromRtf(@"{\b Peak}"), xUnit, axisType));
                parameters.Add(new InteractiveFitParameter("peakAmplitude", RichTextString.FromPlainText("Amplitude"), yUnit));
            }
            parameters.Add(new InteractiveFitParameter("C", RichTextString.FromPlainText("C"), yUnit));
            if (m_functionType == TwinExponentialType.SlopedPulse)
            {
                parameters.Add(new InteractiveFitParameter("k", RichTextString.FromPlainText("k"), kUnit));
            }
            parameters.Add(new InteractiveFitParameter("x0", RichTextString.FromRtf(@"x{\sub 0}"), xUnit, axisType));
            if (m_functionType == TwinExponentialType.Eternal)
            {
                parameters.Add(new InteractiveFitParameter("A1", RichTextString.FromRtf(@"A{\sub 1}"), yUnit));
            }
            else
            {
                // The pulse shapes have a single amplitude, shown as plain A but still stored
                // under the key A1.
                parameters.Add(new InteractiveFitParameter("A1", RichTextString.FromPlainText(@"A"), yUnit));
            }
            parameters.Add(new InteractiveFitParameter("tau1", RichTextString.FromRtf(@"{\f1 t}{\sub 1}"), xUnit));
            if (m_functionType == TwinExponentialType.Eternal)
            {
                parameters.Add(new InteractiveFitParameter("A2", RichTextString.FromRtf(@"A{\sub 2}"), yUnit));
            }
            parameters.Add(new InteractiveFitParameter("tau2", RichTextString.FromRtf(@"{\f1 t}{\sub 2}"), xUnit));
            
            
            parameters.Add(new InteractiveFitParameter("stdDev", RichTextString.FromPlainText("Std. dev."), yUnit));
            parameters.Add(new InteractiveFitParameter("NDF", RichTextString.FromRtf("NDF"), null));

            return parameters.ToArray();
        }

        internal TwinExponentialType FunctionType
        {
            get
            {
                return m_functionType;
            }
        }
        #endregion

        protected override InteractiveFitInteractor CreateFitInteractor()
        {
            // Needs FitXyCurve to be set, because its scalers and data array are passed to the
            // interactor together with the function type.
            return new TwinExponentialFitInteractor(PlotContainer, FitXyCurve.XAxisScaler, FitXyCurve.YAxisScaler, FitXyCurve.getPlotDataArray(), m_functionType);
        }

        protected override Unit GetFunctionUnit()
        {
            // Returns the watt whatever the axes are.
            return Unit.WATT;
        }

        protected override string Category
        {
            get
            {
                return "fitTwinExponential";
            }
        }
    }
}
