/*
 * Describes an exponential fit to the interactive fitter base class: the formula shown, the
 * parameters and their units, which parameters the short and long lists hold, and the interactor
 * created for the fit. Three settings drive all of this: growth or decay, the tau or k form, and
 * whether C is fixed. They change only through SetFitType and SetFixedC, which the settings
 * control from CreateSettingsControl calls. Each setter calls FitFunctionChanged only when a value
 * actually differs. Chosen parameter lists are kept in the "ExponentialFitter" user settings.
 */
#region Using directives

using System;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.WinInterop;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI.Plots;

#endregion

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Interactive fitter mode for exponential curves.
	/// </summary>
	public class ExponentialGraphFitterMode : InteractiveGraphFitterMode
	{
		/// <summary>
		/// RTF formula strings, one for each combination of fit type and form; the decay strings
		/// carry a minus sign in the exponent and the growth strings do not.
		/// </summary>
		private const string FunctionDecayTau = @"y = A\bullet e{\super -(x-x{\sub 0})/{\f1 t}} + C";
		private const string FunctionDecayK = @"y = A\bullet e{\super -k\bullet (x-x{\sub 0})} + C";
		private const string FunctionGrowthTau= @"y = A\bullet e{\super (x-x{\sub 0})/{\f1 t}} + C";
		private const string FunctionGrowthK = @"y = A\bullet e{\super k\bullet (x-x{\sub 0})} + C";

		private GaltaVan.LabAssistant.UI.Plots.ExponentialFitType exponentialFitType;
		private bool useTau;
		/// <summary>
		/// Holds the last C given to the constructor or to SetFixedC; it reaches the interactor
		/// only while wantFixedC is true.
		/// </summary>
		private DoubleEx fixedC;
		private bool wantFixedC;

		internal ExponentialGraphFitterMode(ReportEditor reportEditor,
			GaltaVan.LabAssistant.UI.Plots.ExponentialFitType exponentialFitType,
			DoubleEx fixedC)
			: base(reportEditor)
		{
			this.exponentialFitType = exponentialFitType;
			// Every instance starts in the tau form whatever fit type it is given; the k form is
			// reached only through SetFitType.
			useTau = true;
			wantFixedC = fixedC.Valid;
			this.fixedC = fixedC;
		}

		protected override RichTextString GetFunctionString()
		{
			String functionRtf = null;
			// Each fit type has a formula string for both the tau and the k form.
			if(exponentialFitType == ExponentialFitType.Decay && useTau)
				functionRtf = FunctionDecayTau;
			else if(exponentialFitType == ExponentialFitType.Decay && ! useTau)
				functionRtf = FunctionDecayK;
			else if(exponentialFitType == ExponentialFitType.Growth && useTau)
				functionRtf = FunctionGrowthTau;
			else if(exponentialFitType == ExponentialFitType.Growth && ! useTau)
				functionRtf = FunctionGrowthK;
			return RichTextString.FromRtf(functionRtf);
		}

		protected override InteractiveFitParameter[] GetFitParameters()
		{
			Unit xUnit = FitCurveXUnit;
			Unit xDeltaUnit = FitCurveXDeltaUnit;
			Unit yUnit = FitCurveYUnit;
			Unit yDeltaUnit = FitCurveYDeltaUnit;
			// Both branches list the same six keys in the same order. Only the label and unit of
			// kOrTau differ: tau takes the x delta unit, while k takes the unit "1" divided by
			// that unit.
			if(useTau) {
				return new InteractiveFitParameter[]{
					new InteractiveFitParameter(
						"A", RichTextString.FromPlainText("A"), yDeltaUnit),
					new InteractiveFitParameter(
						"kOrTau", RichTextString.FromRtf("{\\f1 t}"),
						xDeltaUnit),
					new InteractiveFitParameter(
						"C", RichTextString.FromPlainText("C"), yUnit),
					new InteractiveFitParameter(
						"X0", RichTextString.FromRtf("x{\\sub 0}"), xUnit),
					new InteractiveFitParameter(
						"stdDev", RichTextString.FromPlainText("Std. dev."),
						yDeltaUnit),
					new InteractiveFitParameter(
						"NDF", RichTextString.FromRtf("NDF"), null)};
			} else {
				return new InteractiveFitParameter[]{
					new InteractiveFitParameter(
						"A", RichTextString.FromPlainText("A"), yDeltaUnit),
					new InteractiveFitParameter(
						"kOrTau", RichTextString.FromPlainText("k"),
						Unit.DivideUnits(Unit.Create("1"), xDeltaUnit,
						UnitTransform.Divide)),
					new InteractiveFitParameter(
						"C", RichTextString.FromPlainText("C"), yUnit),
					new InteractiveFitParameter(
						"X0", RichTextString.FromRtf("x{\\sub 0}"), xUnit),
					new InteractiveFitParameter(
						"stdDev", RichTextString.FromPlainText("Std. dev."),
						yDeltaUnit),
					new InteractiveFitParameter(
						"NDF", RichTextString.FromRtf("NDF"), null)};
			}
		}

		protected override string[] GetMoreParameters()
		{
			return new string[]{"A", "kOrTau", "C", "X0", "stdDev", "NDF"};
		}

		protected override string[] GetLessParameters()
		{
			// With C locked, C is no longer a fitted value, so it drops out of the short parameter
			// list.
			if(wantFixedC)
				return new string[]{"kOrTau"};
			else
				return new string[]{"kOrTau", "C"};
		}

		protected override string[] GetIncludedParameters()
		{
			// Separate settings keys keep the choice made with C locked apart from the choice made
			// with C fitted, so toggling the lock overwrites neither. The defaults match
			// GetLessParameters.
			if(wantFixedC) {
				return GetUserSettings().Get("IncludeParametersFixedC",
					new string[]{"kOrTau"});
			} else {
				return GetUserSettings().Get("IncludeParameters",
					new string[]{"kOrTau", "C"});
			}
		}

		protected override void SetIncludedParameters(
			string[] includedParameters)
		{
			if(wantFixedC)
				GetUserSettings().Set("IncludeParametersFixedC", includedParameters);
			else
				GetUserSettings().Set("IncludeParameters", includedParameters);
		}

		internal DoubleEx FixedC
		{
			get
			{
				return fixedC;
			}
		}

		internal bool UseTau
		{
			get
			{
				return useTau;
			}
		}

		internal GaltaVan.LabAssistant.UI.Plots.ExponentialFitType ExponentialFitType
		{
			get
			{
				return exponentialFitType;
			}
		}

		internal void SetFitType(
			GaltaVan.LabAssistant.UI.Plots.ExponentialFitType fitType,
			bool useTau)
		{
			// The comparison means repeated clicks or unchanged text trigger no FitFunctionChanged
			// call.
			if(exponentialFitType != fitType || this.useTau != useTau) {
				exponentialFitType = fitType;
				this.useTau = useTau;
				FitFunctionChanged();
			}
		}

		internal void SetFixedC(bool wantFixedC, DoubleEx fixedC)
		{
			if(this.wantFixedC != wantFixedC || this.fixedC != fixedC) {
				this.wantFixedC = wantFixedC;
				this.fixedC = fixedC;
				FitFunctionChanged();
			}
		}

		protected override InteractiveFitInteractor CreateFitInteractor()
		{
			return new ExponentialFitInteractor(this.PlotContainer,
				this.FitXyCurve.XAxisScaler, this.FitXyCurve.YAxisScaler,
				this.FitXyCurve.getPlotDataArray(), exponentialFitType,
				this.useTau, wantFixedC ? fixedC : DoubleEx.Undefined);
		}

		protected override Control CreateSettingsControl()
		{
			ExponentialFitControl settingsControl =
				new ExponentialFitControl(this);
			return settingsControl;
		}

		protected override Unit GetFunctionUnit()
		{
			return FitCurveYUnit;
		}

		protected override UserSettings GetUserSettings()
		{
			return LabAssistantSettings.GetUserSettings("ExponentialFitter");
		}

		protected override string Category
		{
			get
			{
				return "fitExp";
			}
		}
	}


}
