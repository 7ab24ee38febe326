/*
 * Sets up the interactive fitter for a sigmoid curve, where a stock function type and a sloped
 * flag together choose the displayed formula, the parameter list and the fit interactor. Parameter
 * units come from the fit curve's axes: the y unit for the offset, amplitude and deviation, the x
 * unit for the width and midpoint, and a ratio of the two for the slope. Without a fit curve the
 * parameter units stay null and the function unit falls back to watts.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.UI.Plots
{
	public class SigmoidFitterMode : InteractiveFitterMode
	{
		#region Fields

		StockSigmoidFunctionType m_stockFunctionType;
		/// <summary>
		/// When true, the formula gains a linear term and the parameter list gains k.
		/// </summary>
		bool m_sloped;

		#endregion

		#region Constants private and internal

		#region Private constants

		private const string FunctionSlopedLogistic = @"y = C + k\bullet (x-x{\sub 0}) + A(½ + 1/(1+e{\super -(x-x{\sub 0})/{\f1 t}}))";
		private const string FunctionFlatLogistic = @"y = C + A\bullet (½+1/(1+e{\super -(x-x{\sub 0})/{\f1 t}}))";
		private const string FunctionSlopedPythagorean = @"y = C + k\bullet (x-x{\sub 0}) + ½A/(x-x{\sub 0})/Sqrt({\f1 t}{\super 2}+(x-x{\sub 0}){\super 2})";
		private const string FunctionFlatPythagorean = @"y = C + ½A/(x-x{\sub 0})/Sqrt({\f1 t}{\super 2}+(x-x{\sub 0}){\super 2})";

		#endregion

		#endregion

		#region Internal constructors

		internal SigmoidFitterMode(IPlotContainer plotContainer, Control control, StockSigmoidFunctionType stockFunctionType, bool sloped)
			:
			base(plotContainer, control)
		{
			this.m_stockFunctionType = stockFunctionType;
			this.m_sloped = sloped;
		}

		#endregion

		#region Protected instance methods

		protected override GaltaVan.UI.RichTextString GetFunctionString()
		{
			string rtfFormula = null;
			// A function type not matched here leaves rtfFormula null.
			switch (m_stockFunctionType)
			{
				case StockSigmoidFunctionType.Logistic:
					if (m_sloped)
						rtfFormula = FunctionSlopedLogistic;
					else
						rtfFormula = FunctionFlatLogistic;
					break;
				case StockSigmoidFunctionType.Pythagorean:
					if (m_sloped)
						rtfFormula = FunctionSlopedPythagorean;
					else
						rtfFormula = FunctionFlatPythagorean;
					break;
			}

			return GaltaVan.UI.RichTextString.FromRtf(rtfFormula);
		}

		protected override InteractiveFitParameter[] GetFitParameters(XYCurve fitCurve)
		{
			
			GaltaVan.Util.Unit tauUnit = null;
			GaltaVan.Util.Unit xMidUnit = null;
			GaltaVan.Util.Unit kUnit = null;

			AxisUnitType xUnitType = AxisUnitType.AbsLinearOrscalar;

			if (fitCurve != null)
			{
				ScalarAxis tmpxAxis = fitCurve.getXAxis();
				ScalarAxis tmpyAxis = fitCurve.getYAxis();

				xMidUnit = GaltaVan.Util.Unit.Create(tmpxAxis.getUnitStr());
				tauUnit = GaltaVan.Util.Unit.Create(tmpyAxis.getUnitStr());

				if (xMidUnit != null && tauUnit != null)
				{
					// An x unit whose symbol is "s" makes k be formed with "h" instead of the x
					// unit; any other x unit is used directly. If either axis unit cannot be
					// created, k has no unit.
					if (xMidUnit.GetSymbolString(true) == "s")
						kUnit = GaltaVan.Util.Unit.DivideUnits(tauUnit, GaltaVan.Util.Unit.Create("h"), GaltaVan.Util.UnitTransform.InvertUnit);
					else
					    kUnit = GaltaVan.Util.Unit.DivideUnits(tauUnit, xMidUnit, GaltaVan.Util.UnitTransform.InvertUnit);
				}

				xUnitType = tmpxAxis.UnitType;
			}

			// Order is C, k (sloped only), A, tau, xMid, stdDev, NDF, giving 7 parameters when
			// sloped and 6 otherwise.
			List<InteractiveFitParameter> fitParameters = new List<InteractiveFitParameter>();
			fitParameters.Add(new InteractiveFitParameter("C", GaltaVan.UI.RichTextString.FromPlainText("C"), tauUnit));
			if (m_sloped)
				fitParameters.Add(new InteractiveFitParameter("k", GaltaVan.UI.RichTextString.FromPlainText("k"), kUnit));
			fitParameters.Add(new InteractiveFitParameter("A", GaltaVan.UI.RichTextString.FromPlainText("A"), tauUnit));
			fitParameters.Add(new InteractiveFitParameter("tau", GaltaVan.UI.RichTextString.FromRtf(@"{\f1 t}"), xMidUnit));
			// Only xMid is given the x axis unit type; the other parameters use the constructor
			// without one.
			fitParameters.Add(new InteractiveFitParameter("xMid", GaltaVan.UI.RichTextString.FromRtf(@"x{\sub 0}"), xMidUnit, xUnitType));
			fitParameters.Add(new InteractiveFitParameter("stdDev", GaltaVan.UI.RichTextString.FromPlainText("Std. dev."), tauUnit));
			// NDF carries no unit.
			fitParameters.Add(new InteractiveFitParameter("NDF", GaltaVan.UI.RichTextString.FromRtf("NDF"), null));

			return fitParameters.ToArray();
		}
		#endregion

		#region Internal properties

		internal bool Sloped
		{
			get
			{
				return m_sloped;
			}
		}

		internal StockSigmoidFunctionType StockFunctionType
		{
			get
			{
				return m_stockFunctionType;
			}
		}

		#endregion

		#region Protected instance methods

		protected override InteractiveFitInteractor CreateFitInteractor()
		{
			// Reads FitXyCurve without a null check, so it needs a fit curve to be attached when
			// called.
			return new SigmoidalFitInteractor(
						this.PlotContainer,
						this.FitXyCurve.XAxisScaler, this.FitXyCurve.YAxisScaler,
						this.FitXyCurve.getPlotDataArray(), m_stockFunctionType, m_sloped);
		}

		protected override GaltaVan.Util.Unit GetFunctionUnit()
		{
			if (this.FitXyCurve != null)
				return GaltaVan.Util.Unit.Create(this.FitXyCurve.getYAxis().getUnitStr());
			// Used only when no fit curve is attached.
			return GaltaVan.Util.Unit.WATT;
		}

		#endregion

		#region Protected instance properties

		protected override string Category
		{
			get
			{
				return "fitSigmoid";
			}
		}
		#endregion
	}
}
