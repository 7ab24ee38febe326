/*
 * Sets up an interactive fitter for a polynomial whose degree is fixed at construction. The degree
 * drives every override: the RTF formula that is shown, the fit parameters and their units, the
 * parameter names for the short and long lists, and which parameters are included by default.
 * Included parameters are stored in the "PolynomialFitter" user settings under a key per degree,
 * so each degree keeps its own choice. Only degrees 0 and 1 can create a fit interactor; higher
 * degrees throw when one is requested.
 */
using System;
using System.Text;
using System.Collections;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Results;


namespace GaltaVan.LabAssistant.Report.Graph {
	/// <summary>
	/// Line fitter for fitting a line to a XY-data curve.
	/// </summary>
	public class PolynomGraphFitterMode : InteractiveGraphFitterMode {

        private const string FunctionConstant = "y = C";
        private const string FunctionLine = "y = k\\bullet (x-x{\\sub 0}) + C";
		/// <summary>
		/// 0 gives a constant, 1 a line around x0, and 2 or more a general polynomial in (x-x0).
		/// </summary>
		private int polynomDegree;

		internal PolynomGraphFitterMode(
			ReportEditor reportEditor,
			int polynomDegree):base(reportEditor) {

			this.polynomDegree=polynomDegree;
		}


		private string GetFunctionRTF() {
			switch(polynomDegree) {
				case 0:
					return FunctionConstant;
				case 1:
					return FunctionLine;
				// Each term i appends C with subscript i; from i=1 it adds the factor (x-x0), and
				// from i=2 the superscript i. For example, degree 2 ends with C2, (x-x0) and
				// superscript 2.
				default:
					// Create polynom string
					StringBuilder buf=new StringBuilder();
					buf.Append("y = ");
					for(int i=0;i<=polynomDegree;i++) {
						buf.Append("C{\\sub "+i+"}");
						if(i!=0) {
							buf.Append("\\bullet (x-x{\\sub 0})");
							if(i!=1) {
								buf.Append("{\\super " + i + "}");
							}
						}
					}

					return buf.ToString();
			}
		}

		protected override RichTextString GetFunctionString() {
			string function=GetFunctionRTF();
			return RichTextString.FromRtf(function);
		}

		protected override InteractiveFitParameter[] GetFitParameters() {
			ArrayList parameters=new ArrayList();
            Unit xUnit = FitCurveXUnit;
            Unit xdUnit = FitCurveXDeltaUnit;
			// Time deltas in seconds are reported per hour, so slope and coefficient units use
			// hours; CreateFitInteractor passes a matching x scale of 3600.
			if(object.Equals(xdUnit,Unit.SECOND))
				xdUnit=Unit.HOUR;
			Unit yUnit = FitCurveYUnit;
			Unit ydUnit = FitCurveYDeltaUnit;
            

			if(polynomDegree<2) {
				parameters.Add(new InteractiveFitParameter("C",
				RichTextString.FromPlainText("C"),
				yUnit));

				if(polynomDegree==1)
					parameters.Add(new InteractiveFitParameter("k",
					RichTextString.FromPlainText("k"),
					Unit.DivideUnits(yUnit,xdUnit)));
			} else {
				// Coefficient i has the unit y divided i times by the x delta unit. For example,
				// with y in mV and hours, C2 is in mV/h².
				for(int i=0;i<=polynomDegree;i++) {
					Unit cunit=yUnit;
					for(int j=0;j<i;j++)
						cunit=Unit.DivideUnits(cunit,xdUnit);

					String name="C"+i;
					String label="C{\\sub "+i+"}";

					InteractiveFitParameter coefParam=new InteractiveFitParameter(
						name,
						RichTextString.FromRtf(label),
						cunit);

					parameters.Add(coefParam);
				}
			}

            // X0, stdDev and NDF follow the coefficients for every degree; NDF has a null unit.
            parameters.Add(new InteractiveFitParameter("X0",
                RichTextString.FromRtf("x{\\sub 0}"),
                xUnit));

            
			parameters.Add(new InteractiveFitParameter("stdDev",
				RichTextString.FromPlainText("Std. dev."),
                ydUnit));

			parameters.Add(new InteractiveFitParameter("NDF",
				RichTextString.FromRtf("NDF"),
				null));


			return (InteractiveFitParameter[])parameters.ToArray(typeof(InteractiveFitParameter));

		}
		/// <summary>
		/// The names must match those created in GetFitParameters. For degree 1, the short list is
		/// C, k, stdDev and the long list is C, k, X0, stdDev, NDF.
		/// </summary>
		private String[] GetParameters(bool more) {
			ArrayList res=new ArrayList();

			if(polynomDegree<2) {
				res.Add("C");
				if(polynomDegree>=1)
					res.Add("k");
			} else {
				for(int i=0;i<=polynomDegree;i++) {
					res.Add("C"+i);
				}
			}

			if(more)
				res.Add("X0");
            
			res.Add("stdDev");

			if(more)
				res.Add("NDF");

			return (String[])res.ToArray(typeof(string));
		}

		protected override String[] GetMoreParameters() {
			return GetParameters(true);
		}

		/// <summary>
		/// Used as the default included parameter: C for degree 0, k for degree 1, otherwise C
		/// followed by the degree.
		/// </summary>
		private string GetHighestOrderTermParameter() {
			switch(polynomDegree) {
				case 0: return "C";
				case 1: return "k";
				default: return "C" + polynomDegree;
			}
		}

		protected override String[] GetLessParameters() {
			return GetParameters(false);
		}

		protected override string[] GetIncludedParameters() {

			string[] defParams =
			          new string[] {
						  GetHighestOrderTermParameter(),"stdDev" 
			        };

			// The key carries the degree, for example "IncludeParameters_2", so a stored choice
			// for one degree never applies to another.
			string[] ret=LabAssistantSettings.GetUserSettings("PolynomialFitter").Get("IncludeParameters_" + polynomDegree,
				defParams);

			return ret;
		}

		protected override void SetIncludedParameters(string[] includedParameters) {
			LabAssistantSettings.GetUserSettings("PolynomialFitter").Set("IncludeParameters_" + polynomDegree,
				includedParameters);
		}

		internal int PolynomialDegree {
			get {
				return polynomDegree;
			}
		}



		protected override InteractiveFitInteractor CreateFitInteractor() {
			// Degrees 0 and 1 both use the linear interactor, differing only in the fit type
			// chosen below.
			if(polynomDegree<2) {
				// Transform curve
				double xscale=3600;
                LinearFitType linearFitType = (polynomDegree == 1) ? LinearFitType.Slope : LinearFitType.Constant;
				return new LinearFitInteractor(
					PlotContainer,
					FitXyCurve.XAxisScaler,
					FitXyCurve.YAxisScaler,
					FitXyCurve.getPlotDataArray(),
					linearFitType,
					xscale);
			} else {
               // Degrees of 2 or more have no interactor, so opening this mode for them fails
               // here.
               throw new System.NotSupportedException("Need PolynomialFitInteractor");
			}
		}

		protected override System.Windows.Forms.Control CreateSettingsControl() {
			// The same settings control is used for every degree.
			return new ConstantFitControl(this);
		}

		protected override Unit GetFunctionUnit() {
            return FitCurveYUnit;
		}

		protected override UserSettings GetUserSettings() {
			return LabAssistantSettings.GetUserSettings("PolynomialFitter");
		}
		protected override string Category {
			get {
				return "fitLinear";
			}
		}




	}
}
