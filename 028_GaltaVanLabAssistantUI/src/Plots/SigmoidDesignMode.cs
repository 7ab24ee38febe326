/*
 * A fitting mode in which the user shapes a sigmoid, sloped or not, on the chosen curve through a
 * DesignedSigmoidalInteractor. The peak integral is shown in the info form's RTF label. When the
 * base class calls StartFitting, InitInteractor derives the integral unit, wires info and result
 * events back into the form, and installs the interactor as the container's only interactor. The
 * form's add-to-table button appends the current integral as a new row of a table the user picks,
 * and remembers that table for the next pick.
 */
using System;
using System.Windows.Forms;

using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Fitting;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

using DSValue = GaltaVan.DataSets.Value;


namespace GaltaVan.LabAssistant.UI.Plots {
	public class SigmoidDesignMode : InteractiveCurveBaseMode, IPosterityOutputMode {
		private bool m_sloped;
		private DesignedSigmoidalInteractor m_interactor;
		private GaltaVan.Util.Unit m_integralUnit;
		private RichTextLabel m_resultsRTF;
		private GaltaVan.DataSets.TableValue m_lastDestinationTable;

		internal SigmoidDesignMode(IPlotContainer plotContainer, Control control, bool sloped) : base(plotContainer, control) {
			this.m_sloped = sloped;
		}

		/// <summary>
		/// Keeps the form's RTF label so UpdateResults can write to it, and hooks the add-to-table
		/// button.
		/// </summary>
		protected override Form CreateInfoForm() {
			InteractionFormBase infoForm = new InteractionFormBase(this);
			m_resultsRTF = infoForm.FunctionRTFLabel;
			m_resultsRTF.Text = "";
			m_resultsRTF.Font = new System.Drawing.Font("Arial", 12, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			infoForm.Height = 90;
			infoForm.AddToTableButton.Click += new EventHandler(AddToTableButton_Click);
			IncludeControlFocus(infoForm.AddToTableButton);

			return infoForm;
		}

		/// <summary>
		/// Does nothing when there are no results or no integral, or when the user cancels the
		/// table choice. The last chosen table is passed back to the selector on the next click.
		/// </summary>
		private void AddToTableButton_Click(object sender, EventArgs e) {
			var results = m_interactor.CurrentResults;
			if(results == null)
				return;

			double? peakIntegral = results.PeakIntegral;
			if(peakIntegral == null)
				return;

			GaltaVan.DataSets.TableValue table;
			using (RetainFocus())
				table = AddToTableSelector.SelectTable(InfoForm, m_lastDestinationTable);
			if(table == null)
				return;

			m_lastDestinationTable = table;
			AddIntegralToTable(table, peakIntegral.Value);
		}

		private bool AddToTableAcceptor(GaltaVan.DataSets.TableValue table) {
			return true;
		}

		/// <summary>
		/// Makes sure the table has an "integral" column with quantity Heat and unit J, then
		/// appends one row holding only that value. TableAppender.EndAppend pads every other column
		/// to the new height with NaN, null or false.
		/// </summary>
		private static void AddIntegralToTable(GaltaVan.DataSets.TableValue table, double integral) {
				TableAppender appender = new TableAppender(table);
				appender.AddColumnIfMissing("integral", "Integral", "Heat", "J");
				appender.BeginAppend();
				appender.SetEntry("integral", integral);
				appender.EndAppend();
		}

		protected override void SetInfoText(Form form, string info) {
			((InteractionFormBase) form).msgLabel.Text = info;
		}

		protected override void SetPlotText(Form form, string curveName) {
			((InteractionFormBase) form).plotLabel.Text = curveName;
		}

		public bool WouldProducePosterity {
			get { return m_interactor.WouldProducePosterity; }
		}

		/// <summary>
		/// With a known unit the number uses the "00000. p" format followed by the unit's RTF
		/// symbol; without one it falls back to "00000e".
		/// </summary>
		private void AppendIntegralText(double integral, System.Text.StringBuilder buff) {
			if(m_integralUnit != null) {
				NumberConvert.DoubleToString(integral, "00000. p", buff);
				buff.Append(m_integralUnit.GetRtfSymbolString(false));
			}
			else
				NumberConvert.DoubleToString(integral, "00000e", buff);
		}

		/// <summary>
		/// Rewrites the whole label each time. It is left empty when the results carry no peak
		/// integral.
		/// </summary>
		private void UpdateResults(DesignedSigmoidalInteractor.Results results) {
			System.Text.StringBuilder buff = new System.Text.StringBuilder();

			if(results.PeakIntegral != null)
				AppendIntegralText((double) results.PeakIntegral, buff);
			
			m_resultsRTF.RTF = buff.ToString();
		}

		internal bool Sloped {
			get { return m_sloped; }
		}

		/// <summary>
		/// Time axes (Time or TimeToPowerOf4) always report seconds; any other axis reports its own
		/// unit string.
		/// </summary>
		private string GetCurveXUnit(XYCurve curve) {
			string s = null;

			if(s==null || s.Length == 0) {
				ScalarAxis axis = curve.getXAxis();
				if(axis.UnitType == AxisUnitType.Time || axis.UnitType == AxisUnitType.TimeToPowerOf4)
					s = "s";
				else
					s = curve.getXAxis().getUnitStr();
			}

			return s;
		}

		private string GetCurveYUnit(XYCurve curve) {
			string s = null;

			if(s==null || s.Length == 0)
				s = curve.getYAxis().getUnitStr();
			
			return s;
		}

		private DesignedSigmoidalInteractor CreateInteractor() {
			return new DesignedSigmoidalInteractor(
				PlotContainer, FitXyCurve.XAxisScaler, FitXyCurve.YAxisScaler, FitXyCurve.getPlotDataArray(),
				m_sloped);
		}

		/// <summary>
		/// The integral unit is the y unit times the x unit, so a W y axis over a time x axis gives
		/// W multiplied by s. If either unit is null, m_integralUnit is left as is.
		/// </summary>
		private void InitInteractor() {
			XYCurve curve = FitXYCurve;
			string xunit = GetCurveXUnit(curve);
			string yunit = GetCurveYUnit(curve);
			if(xunit != null && yunit != null)
				m_integralUnit = GaltaVan.Util.Unit.MultiplyUnits(yunit, xunit, UnitTransform.None);

			m_interactor = CreateInteractor();
			m_interactor.InfoChanged += new TextEventHandler(m_interactor_InfoChanged);
			m_interactor.ResultsChanged += new DesignedSigmoidalInteractor.ResultsHandler(m_interactor_ResultsChanged);

			
			// The current info and results are shown before the interactor is installed, so the
			// form matches it from the start.
			SetInfoText(m_interactor.Info);
			UpdateResults(m_interactor.CurrentResults);

			PlotContainer.SetInteractors(new IPlotInteractor[] { m_interactor });
		}

		private void m_interactor_ResultsChanged(object sender, DesignedSigmoidalInteractor.Results results) {
			UpdateResults(results);
		}

		private void m_interactor_InfoChanged(object sender, TextEventArgs e) {
			SetInfoText(m_interactor.Info);
		}

		protected override void StartFitting() {
			InitInteractor();
			ShowInfoForm();
		}

		/// <summary>
		/// Unit of the fitted function, reported to the base mode.
		/// </summary>
		protected override GaltaVan.Util.Unit GetFunctionUnit() {
			return GaltaVan.Util.Unit.WATT;
		}

		protected override string Category {
			get { return "fitSigmoid"; }
		}
	}
}
