/*
 * Takes heat-flow/temperature pairs, an optional reference rate constant or enthalpy, and
 * temperatures for rate constants, fits them with ArrheniusCalculator, and shows the fit, the data
 * points and any calculated rate constants as text, a grid and a plot. Every edit to a table,
 * input box, checkbox, the normalization combo or a plot-mode radio ends in ValidateUIParameters.
 * That method either lists the missing inputs or runs PerformUICalculation, which redraws
 * everything from scratch. InitResultsPlotAxes rebuilds the axes when the mode or unit changes,
 * and UpdateUI matches controls to the two checkboxes. The report button repeats the calculation
 * on its own and hands the results to ArrheniusReportGenerator.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text;

using GaltaVan.LabAssistant.UI;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Analysis.Arrhenius
{
	/// <summary>
	/// Summary description for Arrhenius equation.
	/// </summary>
	public class ArrheniusAnalysisForm 
		: GaltaVan.UI.TopLevelForm
	{
		/// <summary>
		/// RTF prefix for the results text. \tqr makes the tab stop at 1250 twips right-aligned, so
		/// each value that AppendParameter writes after "\tab " lines up on its right edge, and the
		/// stop at 1270 starts the error and unit text.
		/// </summary>
		private const string ParameterLineStart = @"\tqr\tx1250\tx1270 ";

		private GaltaVan.UI.GridControl heatFlowGrid;
		/// <summary>
		/// User-entered p0 and temperature rows, and the only input to the regression. Its row
		/// count is checked by ValidateParameters, and every change reruns the whole calculation
		/// through ValueChanged.
		/// </summary>
		private GaltaVan.DataSets.TableValue heatFlowTable;
		private GaltaVan.LabAssistant.UI.TableMatrix heatFlowMatrix;
		/// <summary>
		/// Output cache behind calcedRateConstantsGrid. PerformUICalculation clears it under a
		/// write lock on every run and refills it only when rate constants are requested.
		/// </summary>
		private GaltaVan.DataSets.TableValue calcedRateConstantsTable;
		private GaltaVan.LabAssistant.UI.TableMatrix calcedRateConstantsMatrix;
		private GaltaVan.DataSets.TableValue rateConstantsTempTable;
		private GaltaVan.LabAssistant.UI.TableMatrix rateConstantsTempMatrix;

		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.CheckBox checkBox2;
		private System.Windows.Forms.ComboBox comboBox2;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Button calculateButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Label label4;
		private GaltaVan.UI.FormattedEdit refRateConstEdit;
		private System.Windows.Forms.Label refRateConstLabel;
		private System.Windows.Forms.CheckBox cbCalcRateConstants;
		private GaltaVan.UI.RichTextLabel richTextLabel3;
		private System.Windows.Forms.GroupBox groupBox2;
		private GaltaVan.UI.GridControl rateConstantsGrid;
		private GaltaVan.UI.RichTextLabel enthalpyLabel;
		private GaltaVan.UI.FormattedEdit enthalpyEdit;
		private GaltaVan.UI.GridControl calcedRateConstantsGrid;
		private System.Windows.Forms.RadioButton showRateConstantsRadio;
		private System.Windows.Forms.CheckBox cbRateConstantsKnown;
		private System.Windows.Forms.Label calcedRateConstsLabel;
		private GaltaVan.UI.Plots.PlotControl resultsPlot;
		private System.Drawing.Rectangle orgPlotBounds;
		private GaltaVan.UI.FormattedEdit refRateConstTempEdit;
		private System.Windows.Forms.Label refRateConstTempLabel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox comboNormalization;
		private GaltaVan.UI.RichTextLabel resultsLabel;
		/// <summary>
		/// Enlarged plot bounds for when rate constants are not calculated. The top is raised to
		/// showRateConstantsRadio and the right edge is extended to the end of
		/// calcedRateConstantsGrid, filling the space those hidden controls leave.
		/// </summary>
		private System.Drawing.Rectangle noRcPlotBounds;
		/// <summary>
		/// Current axis pair, replaced by InitResultsPlotAxes. New curves are bound to whichever
		/// pair is current, so the axes must be rebuilt before a calculation draws.
		/// </summary>
		private GaltaVan.UI.Plots.ScalarAxis xAxis;
		private System.Windows.Forms.RadioButton showFitLinearRadio;
		private System.Windows.Forms.RadioButton showFitNonLinearRadio;
		private GaltaVan.UI.Plots.ScalarAxis yAxis;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ArrheniusAnalysisForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The axes built here use the combo's still-empty text. They are built again when
			// index 0 is selected below.
			InitResultsPlotAxes();
			resultsPlot.setStandardAutoscaleX(GaltaVan.UI.Plots.StandardAutoscale.Both);
			resultsPlot.setStandardAutoscaleY(GaltaVan.UI.Plots.StandardAutoscale.Primary);

			orgPlotBounds = resultsPlot.Bounds;
			noRcPlotBounds = orgPlotBounds;
			GaltaVan.UI.RectangleUtil.setTop(ref noRcPlotBounds, showRateConstantsRadio.Top);
			GaltaVan.UI.RectangleUtil.setRight(ref noRcPlotBounds, calcedRateConstantsGrid.Right);

			// Setting the index fires comboNormalization_SelectedIndexChanged while heatFlowTable
			// is still null. It must come before InitData, which calls SelectedItem.ToString() to
			// form units such as "W/g", and SelectedItem would be null with nothing selected.
			this.comboNormalization.SelectedIndex = 0;
			InitData();
        }

		/// <summary>
		/// Builds the three tables and their grid matrices and subscribes to edits of the two input
		/// tables. The first validation then fills the results panel with the missing-input
		/// messages, because an empty heat-flow table has fewer than three rows.
		/// </summary>
		private void InitData() {
			heatFlowTable = new GaltaVan.DataSets.TableValue();
			heatFlowTable.addDoubleColumn("p0", "P0"
				, LabAssistantResources.GetDefaultString("heatFlow")
				, "W/"+this.comboNormalization.SelectedItem.ToString());
			heatFlowTable.addDoubleColumn("temperature"
				, LabAssistantResources.GetDefaultString("temperature")
				, LabAssistantResources.GetDefaultString("temperature")
				, "°C");

			heatFlowMatrix = new TableMatrix();
			heatFlowMatrix.addColumn(heatFlowTable
				, "temperature", false);
			heatFlowMatrix.addColumn(heatFlowTable, "p0"
				, GaltaVan.Util.RichString.FromRtf(@"P{\sub 0}")
				, false, GaltaVan.Util.Prefix.MICRO);
			heatFlowGrid.setMatrix(heatFlowMatrix);

			this.rateConstantsTempTable = new GaltaVan.DataSets.TableValue();
			this.rateConstantsTempTable.addDoubleColumn("temperature"
				, LabAssistantResources.GetDefaultString("temperature")
				, LabAssistantResources.GetDefaultString("temperature")
				, "°C");
			this.rateConstantsTempMatrix = new TableMatrix();
			this.rateConstantsTempMatrix.addColumn(this.rateConstantsTempTable
				, "temperature", false);
			this.rateConstantsGrid.setMatrix(this.rateConstantsTempMatrix);

			this.heatFlowTable.ValueChanged += 
				new GaltaVan.DataSets.ValueChangedEventHandler(heatFlowTable_ValueChanged);
			this.rateConstantsTempTable.ValueChanged += 
				new GaltaVan.DataSets.ValueChangedEventHandler(rateConstantsTempTable_ValueChanged);

            calcedRateConstantsTable = new GaltaVan.DataSets.TableValue();
			calcedRateConstantsTable.addDoubleColumn("temperature"
				, LabAssistantResources.GetDefaultString("temperature")
				, LabAssistantResources.GetDefaultString("temperature")
				, "°C");
			calcedRateConstantsTable.addDoubleColumn("rateConstants"
				, "Rate constants", "Rate", "1/s");
			calcedRateConstantsMatrix = new TableMatrix();
			calcedRateConstantsMatrix.addColumn(calcedRateConstantsTable, "temperature");
			calcedRateConstantsMatrix.addColumn(calcedRateConstantsTable, "rateConstants");
			calcedRateConstantsMatrix.setColumnBaseFormat(1, "#.###");
			calcedRateConstantsGrid.setMatrix(calcedRateConstantsMatrix);

			ValidateUIParameters();
		}

		/// <summary>
		/// Removes all curves and both axis sets, then builds an axis pair for the selected radio.
		/// Non-linear fit mode and rate-constant mode use a reciprocal x axis, where the 273.15
		/// offset turns °C into kelvin, together with a log y axis. Rate mode labels y "Rate" in
		/// 1/s to match CreatePlotDataArray. Linear mode uses plain axes starting at 10–100 °C and
		/// 1e-6 to 10e-6 W/unit.
		/// </summary>
		private void InitResultsPlotAxes() {
			resultsPlot.removeAllPlotParts();
			resultsPlot.removeAllAxes(GaltaVan.UI.Plots.AxisType.Primary);
			resultsPlot.removeAllAxes(GaltaVan.UI.Plots.AxisType.Secondary);
			GaltaVan.Util.Unit wUnit = 
				GaltaVan.Util.Unit.Create("W/"
					+this.comboNormalization.Text);
			if(this.showFitNonLinearRadio.Checked) {
				this.xAxis = new GaltaVan.UI.Plots.ReciprocalAxis(
					GaltaVan.UI.Plots.AxisType.Primary, "Temperature", "°C", 8);
				((GaltaVan.UI.Plots.ReciprocalAxis)this.xAxis).ReciprocalOffset = 273.15;
				this.yAxis = new GaltaVan.UI.Plots.LogAxis(
					GaltaVan.UI.Plots.AxisType.Secondary, "Heatflow"
					, wUnit.GetSymbolString(false), 8);
				((GaltaVan.UI.Plots.LogAxis)this.yAxis).BaseExponentFormUse = 
					GaltaVan.UI.Plots.BaseExponentFormUse.False;
			} else if(this.showFitLinearRadio.Checked) {
				this.xAxis = new GaltaVan.UI.Plots.LinearAxis(
					GaltaVan.UI.Plots.AxisType.Primary, "Temperature", "°C", 8);
                this.xAxis.setRange(new GaltaVan.Util.Range(10,100));
				this.yAxis = new GaltaVan.UI.Plots.LinearAxis(
					GaltaVan.UI.Plots.AxisType.Secondary, "Heatflow"
					, wUnit.GetSymbolString(false), 8);
                this.yAxis.setRange(new GaltaVan.Util.Range(1e-6, 10e-6));
			}
			else { // Use arhenius axes
				this.xAxis = new GaltaVan.UI.Plots.ReciprocalAxis(
					GaltaVan.UI.Plots.AxisType.Primary, "Temperature", "°C", 8);
				((GaltaVan.UI.Plots.ReciprocalAxis)this.xAxis).ReciprocalOffset = 273.15;
				this.yAxis = new GaltaVan.UI.Plots.LogAxis(
					GaltaVan.UI.Plots.AxisType.Secondary, "Rate"
					, "1/s", 8);
			}
			resultsPlot.setAxisProperties(this.xAxis);
			resultsPlot.setAxisProperties(this.yAxis);
			xAxis.setStandardAutoscale(GaltaVan.UI.Plots.StandardAutoscale.Both);
			yAxis.setStandardAutoscale(GaltaVan.UI.Plots.StandardAutoscale.Primary);

			resultsPlot.addAxis(xAxis);
			resultsPlot.addAxis(yAxis);
		}

		/// <summary>
		/// Trimming and plot fonts are applied once the window handle exists. Axis properties are
		/// reapplied so the axes take the new fonts, and UpdateUI sets the initial enabled state
		/// and plot bounds.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e) {
			base.OnHandleCreated (e);
			heatFlowGrid.trim();
			rateConstantsGrid.trim();
			calcedRateConstantsGrid.trimColumnHeaders();
			calcedRateConstantsGrid.Trim(GaltaVan.UI.TrimDirection.NegX);

			resultsPlot.TickFont = this.Font;
			resultsPlot.AxisTextFont = this.Font;
			if(this.xAxis != null) {
				resultsPlot.setAxisProperties(this.xAxis);
			}
			if(this.yAxis != null) {
				resultsPlot.setAxisProperties(this.yAxis);
			}

			UpdateUI();
		}

		protected override void OnHandleDestroyed(EventArgs e) {
			base.OnHandleDestroyed(e);
		}

		/// <summary>
		/// Builds a unit such as "mol/g/s" from the normalization choice.
		/// </summary>
		private GaltaVan.Util.Unit GetRateConstantUnit() {
			return GaltaVan.Util.Unit.Create("mol/" + comboNormalization.SelectedItem.ToString()
				+ "/s");
		}

		/// <summary>
		/// When "Rate constant known" is checked, ΔH is derived from the reference rate, so the
		/// enthalpy box is enabled only when calculation is on and the reference is off. Turning
		/// calculation off hides the result grid, its label and the rate radio, and switches the
		/// plot to the larger bounds.
		/// </summary>
		private void UpdateUI() {
			bool refRcEnabled = this.cbRateConstantsKnown.Checked;
			bool calhDHEnabled = this.cbCalcRateConstants.Checked;

			this.refRateConstLabel.Enabled = refRcEnabled;
			this.refRateConstEdit.Enabled = refRcEnabled;
			this.refRateConstTempLabel.Enabled = refRcEnabled;
			this.refRateConstTempEdit.Enabled = refRcEnabled;

			this.rateConstantsGrid.Enabled = calhDHEnabled;
			this.enthalpyLabel.Enabled = refRcEnabled ? false : calhDHEnabled;
			this.enthalpyEdit.Enabled = refRcEnabled ? false : calhDHEnabled;

			// Results related
			this.calcedRateConstantsGrid.Visible = calhDHEnabled;
			this.calcedRateConstsLabel.Visible = calhDHEnabled;
			this.showRateConstantsRadio.Visible = calhDHEnabled;
			this.showRateConstantsRadio.Enabled = calhDHEnabled;
			if(calhDHEnabled) {
				this.resultsPlot.Bounds = orgPlotBounds;
			} else {
				this.resultsPlot.Bounds = noRcPlotBounds;
			}
		}

		/// <summary>
		/// Reads both columns under a read lock on heatFlowTable. The array length follows the p0
		/// column and each temperature is taken at the same index, so both columns are expected to
		/// have equal length. The constructor order is (p0, temperature).
		/// </summary>
		private ArrheniusDataPair[] ExtractArrheniusData() {
			using(GaltaVan.DataSets.AcquiredLock accessor
				= heatFlowTable.Lock(LockType.READ)) {
				GaltaVan.Util.IDoubleVector p0DataVector
					= heatFlowTable.getDoubleColumn("p0");
				GaltaVan.Util.IDoubleVector temperatureDataVector
					= heatFlowTable.getDoubleColumn("temperature");
				ArrheniusDataPair[] pairs = new ArrheniusDataPair[p0DataVector.Count];
				for(int i = 0; i < p0DataVector.Count; i++) {
					pairs[i] = new ArrheniusDataPair(p0DataVector[i], temperatureDataVector[i]);
				}
				return pairs;
			}
		}

		/// <summary>
		/// Extracts the temperatures for which rate constants are calculated.
		/// </summary>
		/// <returns>An array containing the rate constant temperatures.</returns>
		private double[] ExtractRateTemps() {
			GaltaVan.Util.IDoubleVector tempVector
				= this.rateConstantsTempTable.getDoubleColumn("temperature");
			double[] retVal = new double[tempVector.Count];
			tempVector.CopyTo(retVal, 0);
			return retVal;
		}

		/// <summary>
		/// Returns one RTF line per problem, each ending in \line, and an empty string when
		/// PerformUICalculation can run. It requires at least three heat-flow rows and both
		/// reference values when the reference is known. When rate constants are requested, it also
		/// needs at least one temperature row, plus ΔH unless ΔH is derived from the reference.
		/// </summary>
		private string ValidateParameters() {
			StringBuilder sb = new StringBuilder();
			if(this.heatFlowTable.getHeight() < 3) {
				sb.Append(@"At least three heatflow/temperature data pairs are needed.\line ");
			}
			if(cbRateConstantsKnown.Checked) {
				if(this.refRateConstEdit.Undefined) {
					sb.Append(@"Missing value: Reference rate constant\line ");
				}
				if(this.refRateConstTempEdit.Undefined) {
					sb.Append(@"Missing value: Reference rate constant temperature\line ");
				}
			}
			if(cbCalcRateConstants.Checked) {
				if(this.rateConstantsTempTable.getHeight() == 0) {
					sb.Append(@"No temperatures are defined for rate constants.\line ");
				}
				if(! cbRateConstantsKnown.Checked 
					&& this.enthalpyEdit.Undefined) {
					sb.Append(@"Missing value: Entalphy {\f1 D}H\line ");
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// On any problem the messages replace the results text and all curves are removed, so no
		/// plot from older inputs remains.
		/// </summary>
		private void ValidateUIParameters() {
			string messages = ValidateParameters();
			if(messages.Length > 0) {
				    this.resultsLabel.RTF = messages;
					this.resultsPlot.removeAllPlotParts();
			} else {
				this.resultsLabel.RTF = "";
				PerformUICalculation();
			}
		}

		/// <summary>
		/// Writes one "name:\tab value\tab ±error unit\line" row, and an invalid value leaves only
		/// the name and colon. With a unit, CalcPrefix chooses a prefix and both value and error
		/// are scaled by its multiplier, so they share the prefixed unit. If the prefix is ERROR,
		/// or no unit is given as for Ndf, the exponent patterns are used instead, and in the ERROR
		/// case the unit is still appended.
		/// </summary>
		private void AppendParameter(StringBuilder sb, string name
			, GaltaVan.Util.DoubleEx value, GaltaVan.Util.DoubleEx err
			, GaltaVan.Util.Unit unit) {
			sb.Append(name);
			sb.Append(":\\tab ");
			if(value.Valid) {
				string valueStr = null;
				string errStr = null;
				string unitStr = null;

				if(unit != null) {
					GaltaVan.Util.Prefix prefix =
						GaltaVan.Util.Prefix.CalcPrefix(value.Value, unit);
					if(prefix != GaltaVan.Util.Prefix.ERROR) {
						valueStr = GaltaVan.Util.NumberConvert.DoubleToString(
							value.Value*GaltaVan.Util.Prefix.GetMultiplier(prefix)
							, "000###.");
						if(err.Valid) {
							errStr = GaltaVan.Util.NumberConvert.DoubleToString(
								err.Value*GaltaVan.Util.Prefix.GetMultiplier(prefix)
								, "0#.");
						}
						unitStr = " " + GaltaVan.Util.Prefix.GetStr(prefix)
							+ unit.GetRtfSymbolString(false);
					} else {
						unitStr = unit.GetRtfSymbolString(true);
					}
				}
				if(valueStr == null) {
					valueStr = GaltaVan.Util.NumberConvert.DoubleToString(
						value.Value
						, "000###e");

					if(err.Valid) {
						errStr = GaltaVan.Util.NumberConvert.DoubleToString(
							err.Value
							, "0#e");
					}
				}

				sb.Append(valueStr);
				sb.Append("\\tab ");
				if(errStr != null) {
					sb.Append("±");
					sb.Append(errStr);
				}
				if(unitStr != null) {
					sb.Append(unitStr);
				}
			}
			sb.Append("\\line ");
		}

		/// <summary>
		/// In rate-constant mode each p0 is divided by ΔH, for example p0 = 2e-6 W/g with ΔH = 400
		/// J/g gives 5e-9 1/s. The results go into a new table, so the source is only read, and
		/// null is returned without a valid ΔH. In the fit modes the given table's temperature and
		/// p0 columns are plotted directly.
		/// </summary>
		private GaltaVan.LabAssistant.UI.Plots.TablePlotDataArray 
			CreatePlotDataArray(GaltaVan.DataSets.TableValue p0VsTTable
			, GaltaVan.Util.DoubleEx enthalpyEx) {
			if(this.showRateConstantsRadio.Checked) { // Display rate constants
				if(! enthalpyEx.Valid) return null;
				double enthalpy = enthalpyEx.Value;
				GaltaVan.DataSets.TableValue rateTable = new GaltaVan.DataSets.TableValue();
				using(GaltaVan.DataSets.AcquiredLock accessLock = rateTable.lockNonRecursive(
						  GaltaVan.DataSets.LockType.WRITE)) {
					GaltaVan.DataSets.TableValue.CopyColumn(p0VsTTable, "temperature"
						, rateTable, "temperature", false);
					GaltaVan.Util.IDoubleVector rateVector = rateTable.addDoubleColumn(
						"rate", "Rate", "Rate", "1/s");
					GaltaVan.Util.IDoubleVector p0Vector = p0VsTTable.getDoubleColumn("p0");
					for(int i = 0; i < p0Vector.Count; i++) {
						double p0 = p0Vector[i];
						double rate = p0 / enthalpy;
						rateVector.Add(rate);
					}
				}
				return new GaltaVan.LabAssistant.UI.Plots.TablePlotDataArray(
						   rateTable, "temperature", "rate");
			} else {
				return new GaltaVan.LabAssistant.UI.Plots.TablePlotDataArray(
						   p0VsTTable, "temperature", "p0");
			}
		}

		/// <summary>
		/// Converts calculated rate constants back to heat flow, p0 = k·ΔH, so they pass through
		/// CreatePlotDataArray like the other curves. For example k = 5e-9 1/s with ΔH = 400 J/g
		/// gives 2e-6 W/g, which rate mode divides back to 5e-9. The copied columns only supply
		/// their definitions and are then cleared. Invalid k values are skipped, and an invalid ΔH
		/// gives an empty table.
		/// </summary>
		private GaltaVan.DataSets.TableValue GenerateRateTable(
			ArrheniusCalculator.RateConstants rateConstants
			, GaltaVan.DataSets.TableValue srcTable
			, GaltaVan.Util.DoubleEx enthalpy) {
			GaltaVan.DataSets.TableValue retVal = new GaltaVan.DataSets.TableValue();
			using(GaltaVan.DataSets.AcquiredLock accessLock = retVal.lockNonRecursive(
					  GaltaVan.DataSets.LockType.WRITE)) {
				GaltaVan.DataSets.TableValue.CopyColumn(srcTable, "temperature"
					, retVal, "temperature", false);
				GaltaVan.DataSets.TableValue.CopyColumn(srcTable, "p0"
					, retVal, "p0", false);

				GaltaVan.Util.IDoubleVector tempVector
					= retVal.getDoubleColumn("temperature");
				GaltaVan.Util.IDoubleVector p0Vector
					= retVal.getDoubleColumn("p0");
				tempVector.Clear();
				p0Vector.Clear();

				if(enthalpy.Valid) {
					for(int i = 0; i < rateConstants.temperatures.Length; i++) {
						if(rateConstants.rateConstants[i].Value.Valid) {
							double rateConstant = rateConstants.rateConstants[i].Value.Value;
							double p0 = rateConstant * enthalpy.Value;
							tempVector.Add(rateConstants.temperatures[i]);
							p0Vector.Add(p0);
						}
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Performs the Arrhenius calculation from the UI settings and shows the results.
		/// </summary>
		private void PerformUICalculation() {
			ArrheniusCalculator calculator = new ArrheniusCalculator();
			ArrheniusDataPair[] heatFlowData = 
				this.ExtractArrheniusData();
			ArrheniusCalculator.RegressionResult regressionResult
				= calculator.Calculate(heatFlowData);

			StringBuilder sb = new StringBuilder();
			sb.Append(ParameterLineStart);
			AppendParameter(sb, "E{\\sub A}", regressionResult.EA,
				regressionResult.EAErr, 
				GaltaVan.Util.Unit.Create("J/mol"));

			// Stays Undefined when neither the reference nor the enthalpy box supplies ΔH. In rate
			// mode CreatePlotDataArray then returns null and GenerateRateTable returns an empty
			// table.
			GaltaVan.Util.DoubleEx enthalpyEx 
				= GaltaVan.Util.DoubleEx.Undefined;
			if(cbRateConstantsKnown.Checked) {
				ArrheniusCalculator.EnthalpyFromRefRate enthalpyCalc
					= calculator.CalculateEnthalpy(regressionResult
					  , this.refRateConstEdit.Value
					  , this.refRateConstTempEdit.Value);
				AppendParameter(sb, "{\\f1 D}H", enthalpyCalc.dH.Value
					, enthalpyCalc.dH.Error, 
					GaltaVan.Util.Unit.Create("J/"+this.comboNormalization.SelectedItem.ToString()));
				enthalpyEx = enthalpyCalc.dH.Value;
			} else {
				AppendParameter(sb, @"{\f1 D}H\bullet A", regressionResult.DHA,
					regressionResult.DHAErr, 
					GaltaVan.Util.Unit.Create("W/"+this.comboNormalization.SelectedItem.ToString()));
				if(!this.enthalpyEdit.Undefined) {
					enthalpyEx = this.enthalpyEdit.Value;
				}
			}
			AppendParameter(sb, "Std. dev.", regressionResult.StdDev,
				GaltaVan.Util.DoubleEx.Undefined, 
				GaltaVan.Util.Unit.Create("W/"+this.comboNormalization.SelectedItem.ToString()));
			AppendParameter(sb, "Ndf", regressionResult.NDF,
				GaltaVan.Util.DoubleEx.Undefined, null);

			this.resultsLabel.RTF = sb.ToString();

			ArrheniusCalculator.RateConstants calcedRateConstants = null;
			// The cache is cleared before the checkbox test so that an unchecked "Calculate rate
			// constants" also empties the grid from an earlier run.
			using(GaltaVan.DataSets.AcquiredLock accessor
					  = this.calcedRateConstantsTable.Lock(LockType.WRITE)) {
				GaltaVan.Util.IDoubleVector cachedRcTempVector
					= calcedRateConstantsTable.getDoubleColumn("temperature");
				GaltaVan.Util.IDoubleVector cachedRcVector = 
					calcedRateConstantsTable.getDoubleColumn("rateConstants");
				cachedRcVector.Clear();
				cachedRcTempVector.Clear();

				if (this.cbCalcRateConstants.Checked) {
					if(cbRateConstantsKnown.Checked) {
						calcedRateConstants 
							= calculator.CalculateRateConstants(regressionResult
									, this.refRateConstEdit.Value
									, this.refRateConstTempEdit.Value
									, this.ExtractRateTemps());
					} else {
						calcedRateConstants 
							= calculator.CalculateRateConstants(regressionResult
							  , this.enthalpyEdit.Value, this.ExtractRateTemps());
					}
					for(int i = 0; i < calcedRateConstants.rateConstants.Length; i++) {
						cachedRcVector.Add(calcedRateConstants.rateConstants[i].Value.Value);
						cachedRcTempVector.Add(calcedRateConstants.temperatures[i]);
					}
				}
			}
			calcedRateConstantsGrid.trimColumnHeaders();
			calcedRateConstantsGrid.Trim(GaltaVan.UI.TrimDirection.NegX);

			GaltaVan.Util.Unit p0Unit = 
				GaltaVan.Util.Unit.Create("W/"+this.comboNormalization.Text);

			// Adds the fitted curve from GenerateRegressionTable, the measured points as cyan
			// circles, and, when rate constants exist, magenta stars, all on the current
			// xAxis/yAxis.
			this.resultsPlot.removeAllPlotParts();

			GaltaVan.DataSets.TableValue regressionTable 
				= ArrheniusAnalyser.GenerateRegressionTable(
					regressionResult, p0Unit
					, calcedRateConstants, 500);
			GaltaVan.LabAssistant.UI.Plots.TablePlotDataArray plotDataArray
				= this.CreatePlotDataArray(regressionTable, enthalpyEx);

			GaltaVan.UI.Plots.XYCurve curve = 
				new GaltaVan.UI.Plots.XYCurve(this.xAxis, this.yAxis, plotDataArray);
			this.resultsPlot.addPlotPart(curve);

			// The measured points are drawn from a clone of heatFlowTable rather than from the
			// live table.
			GaltaVan.DataSets.TableValue dataTableClone
				= (GaltaVan.DataSets.TableValue)heatFlowTable.Clone();

			plotDataArray = CreatePlotDataArray(dataTableClone, enthalpyEx);

			GaltaVan.UI.Plots.XYCurve dataCurve = 
				new GaltaVan.UI.Plots.XYCurve(this.xAxis, this.yAxis, plotDataArray);
			dataCurve.curveAppearance.dataConnect = 
				GaltaVan.UI.Plots.DataConnect.NoneHorDrop;
			dataCurve.curveAppearance.symbol = 
				new GaltaVan.UI.Plots.DataSymbol(
				GaltaVan.UI.Plots.SymbolType.Circle,
				new Size(4,4),
				new GaltaVan.UI.Plots.PenDescr(
					System.Drawing.Color.Cyan,1.0f,System.Drawing.GraphicsUnit.Point));
			resultsPlot.addPlotPart(dataCurve);
			if(calcedRateConstants != null) { // Also plot calculated rate constants
				GaltaVan.DataSets.TableValue rcTable
					= GenerateRateTable(calcedRateConstants, regressionTable, enthalpyEx);
				plotDataArray = CreatePlotDataArray(rcTable, enthalpyEx);

				GaltaVan.UI.Plots.XYCurve rateCurve = 
					new GaltaVan.UI.Plots.XYCurve(this.xAxis, this.yAxis, plotDataArray);
				rateCurve.curveAppearance.dataConnect = 
					GaltaVan.UI.Plots.DataConnect.NoneHorDrop;
				rateCurve.curveAppearance.symbol = 
					new GaltaVan.UI.Plots.DataSymbol(
					GaltaVan.UI.Plots.SymbolType.Star,
					new Size(4,4),
					new GaltaVan.UI.Plots.PenDescr(
						System.Drawing.Color.Magenta,1.0f,System.Drawing.GraphicsUnit.Point));
				resultsPlot.addPlotPart(rateCurve);
			}
		}

		/// <summary>
		/// Mirrors the font steps of OnHandleCreated so the plot follows later font changes.
		/// </summary>
		protected override void OnFontChanged(EventArgs e) {
			base.OnFontChanged (e);

			// Set the plot to the new font
			resultsPlot.TickFont = this.Font;
			resultsPlot.AxisTextFont = this.Font;
			if(this.xAxis != null) {
				resultsPlot.setAxisProperties(this.xAxis);
			}
			if(this.yAxis != null) {
				resultsPlot.setAxisProperties(this.yAxis);
			}

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.comboNormalization = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.richTextLabel3 = new GaltaVan.UI.RichTextLabel();
			this.cbCalcRateConstants = new System.Windows.Forms.CheckBox();
			this.refRateConstTempEdit = new GaltaVan.UI.FormattedEdit();
			this.refRateConstTempLabel = new System.Windows.Forms.Label();
			this.refRateConstEdit = new GaltaVan.UI.FormattedEdit();
			this.refRateConstLabel = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.heatFlowGrid = new GaltaVan.UI.GridControl();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.enthalpyLabel = new GaltaVan.UI.RichTextLabel();
			this.enthalpyEdit = new GaltaVan.UI.FormattedEdit();
			this.rateConstantsGrid = new GaltaVan.UI.GridControl();
			this.cbRateConstantsKnown = new System.Windows.Forms.CheckBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.showFitLinearRadio = new System.Windows.Forms.RadioButton();
			this.showRateConstantsRadio = new System.Windows.Forms.RadioButton();
			this.showFitNonLinearRadio = new System.Windows.Forms.RadioButton();
			this.calcedRateConstsLabel = new System.Windows.Forms.Label();
			this.resultsLabel = new GaltaVan.UI.RichTextLabel();
			this.calcedRateConstantsGrid = new GaltaVan.UI.GridControl();
			this.resultsPlot = new GaltaVan.UI.Plots.PlotControl();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.checkBox2 = new System.Windows.Forms.CheckBox();
			this.comboBox2 = new System.Windows.Forms.ComboBox();
			this.label8 = new System.Windows.Forms.Label();
			this.calculateButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.comboNormalization);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.richTextLabel3);
			this.groupBox1.Controls.Add(this.cbCalcRateConstants);
			this.groupBox1.Controls.Add(this.refRateConstTempEdit);
			this.groupBox1.Controls.Add(this.refRateConstTempLabel);
			this.groupBox1.Controls.Add(this.refRateConstEdit);
			this.groupBox1.Controls.Add(this.refRateConstLabel);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.heatFlowGrid);
			this.groupBox1.Controls.Add(this.groupBox2);
			this.groupBox1.Controls.Add(this.cbRateConstantsKnown);
			this.groupBox1.Location = new System.Drawing.Point(10, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(700, 186);
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Input";
			// 
			// comboNormalization
			// 
			this.comboNormalization.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboNormalization.Items.AddRange(new object[] {
															"g",
															"l",
															"mol"});
			this.comboNormalization.Location = new System.Drawing.Point(372, 50);
			this.comboNormalization.Name = "comboNormalization";
			this.comboNormalization.Size = new System.Drawing.Size(58, 21);
			this.comboNormalization.TabIndex = 94;
			this.comboNormalization.SelectedIndexChanged += new System.EventHandler(this.comboNormalization_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(224, 52);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 14);
			this.label1.TabIndex = 93;
			this.label1.Text = "Heatflow normalization unit:";
			// 
			// richTextLabel3
			// 
			this.richTextLabel3.Location = new System.Drawing.Point(350, 98);
			this.richTextLabel3.Name = "richTextLabel3";
			this.richTextLabel3.RTF = "({\\f1 D}H calculated)";
			this.richTextLabel3.Size = new System.Drawing.Size(94, 14);
			this.richTextLabel3.TabIndex = 90;
			// 
			// cbCalcRateConstants
			// 
			this.cbCalcRateConstants.Location = new System.Drawing.Point(522, 10);
			this.cbCalcRateConstants.Name = "cbCalcRateConstants";
			this.cbCalcRateConstants.Size = new System.Drawing.Size(146, 16);
			this.cbCalcRateConstants.TabIndex = 86;
			this.cbCalcRateConstants.Text = "Calculate rate constants";
			this.cbCalcRateConstants.CheckedChanged += new System.EventHandler(this.cbCalcRateConstants_CheckedChanged);
			// 
			// refRateConstTempEdit
			// 
			this.refRateConstTempEdit.Enabled = false;
			this.refRateConstTempEdit.Format = "#.###";
			this.refRateConstTempEdit.Location = new System.Drawing.Point(372, 142);
			this.refRateConstTempEdit.Name = "refRateConstTempEdit";
			this.refRateConstTempEdit.Size = new System.Drawing.Size(58, 20);
			this.refRateConstTempEdit.TabIndex = 82;
			this.refRateConstTempEdit.UsePrefix = true;
			this.refRateConstTempEdit.WantedUnit = "°C";
			this.refRateConstTempEdit.TextChanged += new System.EventHandler(this.input_TextChanged);
			// 
			// refRateConstTempLabel
			// 
			this.refRateConstTempLabel.Enabled = false;
			this.refRateConstTempLabel.Location = new System.Drawing.Point(240, 144);
			this.refRateConstTempLabel.Name = "refRateConstTempLabel";
			this.refRateConstTempLabel.Size = new System.Drawing.Size(100, 16);
			this.refRateConstTempLabel.TabIndex = 81;
			this.refRateConstTempLabel.Text = "Ref. temperature:";
			// 
			// refRateConstEdit
			// 
			this.refRateConstEdit.Enabled = false;
			this.refRateConstEdit.Format = "#.###e";
			this.refRateConstEdit.Location = new System.Drawing.Point(372, 120);
			this.refRateConstEdit.Name = "refRateConstEdit";
			this.refRateConstEdit.ParsePrefix = false;
			this.refRateConstEdit.Size = new System.Drawing.Size(58, 20);
			this.refRateConstEdit.TabIndex = 80;
			this.refRateConstEdit.WantedUnit = "1/s";
			this.refRateConstEdit.TextChanged += new System.EventHandler(this.input_TextChanged);
			// 
			// refRateConstLabel
			// 
			this.refRateConstLabel.Enabled = false;
			this.refRateConstLabel.Location = new System.Drawing.Point(240, 122);
			this.refRateConstLabel.Name = "refRateConstLabel";
			this.refRateConstLabel.Size = new System.Drawing.Size(100, 16);
			this.refRateConstLabel.TabIndex = 79;
			this.refRateConstLabel.Text = "Ref. rate constant:";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 20);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 77;
			this.label4.Text = "Heat flow data:";
			// 
			// heatFlowGrid
			// 
			this.heatFlowGrid.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.heatFlowGrid.Location = new System.Drawing.Point(10, 44);
			this.heatFlowGrid.Name = "heatFlowGrid";
			this.heatFlowGrid.Size = new System.Drawing.Size(202, 128);
			this.heatFlowGrid.TabIndex = 8;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.enthalpyLabel);
			this.groupBox2.Controls.Add(this.enthalpyEdit);
			this.groupBox2.Controls.Add(this.rateConstantsGrid);
			this.groupBox2.Location = new System.Drawing.Point(512, 12);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(178, 164);
			this.groupBox2.TabIndex = 91;
			this.groupBox2.TabStop = false;
			// 
			// enthalpyLabel
			// 
			this.enthalpyLabel.Enabled = false;
			this.enthalpyLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.enthalpyLabel.Location = new System.Drawing.Point(14, 140);
			this.enthalpyLabel.Name = "enthalpyLabel";
			this.enthalpyLabel.RTF = "Enthalpy {\\f1 D}H:";
			this.enthalpyLabel.Size = new System.Drawing.Size(66, 16);
			this.enthalpyLabel.TabIndex = 90;
			this.enthalpyLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			// 
			// enthalpyEdit
			// 
			this.enthalpyEdit.Enabled = false;
			this.enthalpyEdit.Format = "#.####";
			this.enthalpyEdit.Location = new System.Drawing.Point(88, 136);
			this.enthalpyEdit.Name = "enthalpyEdit";
			this.enthalpyEdit.Size = new System.Drawing.Size(54, 20);
			this.enthalpyEdit.TabIndex = 89;
			this.enthalpyEdit.UsePrefix = true;
			this.enthalpyEdit.WantedUnit = "J/g";
			this.enthalpyEdit.TextChanged += new System.EventHandler(this.input_TextChanged);
			// 
			// rateConstantsGrid
			// 
			this.rateConstantsGrid.Enabled = false;
			this.rateConstantsGrid.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.rateConstantsGrid.Location = new System.Drawing.Point(12, 18);
			this.rateConstantsGrid.Name = "rateConstantsGrid";
			this.rateConstantsGrid.Size = new System.Drawing.Size(142, 110);
			this.rateConstantsGrid.TabIndex = 88;
			// 
			// cbRateConstantsKnown
			// 
			this.cbRateConstantsKnown.Location = new System.Drawing.Point(222, 98);
			this.cbRateConstantsKnown.Name = "cbRateConstantsKnown";
			this.cbRateConstantsKnown.Size = new System.Drawing.Size(130, 16);
			this.cbRateConstantsKnown.TabIndex = 92;
			this.cbRateConstantsKnown.Text = "Rate constant known";
			this.cbRateConstantsKnown.CheckedChanged += new System.EventHandler(this.cbRateConstantsKnown_CheckedChanged);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.showFitLinearRadio);
			this.groupBox3.Controls.Add(this.showRateConstantsRadio);
			this.groupBox3.Controls.Add(this.showFitNonLinearRadio);
			this.groupBox3.Controls.Add(this.calcedRateConstsLabel);
			this.groupBox3.Controls.Add(this.resultsLabel);
			this.groupBox3.Controls.Add(this.calcedRateConstantsGrid);
			this.groupBox3.Controls.Add(this.resultsPlot);
			this.groupBox3.Location = new System.Drawing.Point(10, 204);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(702, 204);
			this.groupBox3.TabIndex = 73;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Results";
			// 
			// showFitLinearRadio
			// 
			this.showFitLinearRadio.Location = new System.Drawing.Point(344, 16);
			this.showFitLinearRadio.Name = "showFitLinearRadio";
			this.showFitLinearRadio.Size = new System.Drawing.Size(128, 16);
			this.showFitLinearRadio.TabIndex = 80;
			this.showFitLinearRadio.Text = "Show fit (linear axes)";
			this.showFitLinearRadio.CheckedChanged += new System.EventHandler(this.showFitLinearRadio_CheckedChanged);
			// 
			// showRateConstantsRadio
			// 
			this.showRateConstantsRadio.Enabled = false;
			this.showRateConstantsRadio.Location = new System.Drawing.Point(198, 36);
			this.showRateConstantsRadio.Name = "showRateConstantsRadio";
			this.showRateConstantsRadio.Size = new System.Drawing.Size(128, 16);
			this.showRateConstantsRadio.TabIndex = 78;
			this.showRateConstantsRadio.Text = "Show rate constants";
			this.showRateConstantsRadio.CheckedChanged += new System.EventHandler(this.showRateConstantsRadio_CheckedChanged);
			// 
			// showFitNonLinearRadio
			// 
			this.showFitNonLinearRadio.Checked = true;
			this.showFitNonLinearRadio.Location = new System.Drawing.Point(198, 16);
			this.showFitNonLinearRadio.Name = "showFitNonLinearRadio";
			this.showFitNonLinearRadio.Size = new System.Drawing.Size(150, 16);
			this.showFitNonLinearRadio.TabIndex = 77;
			this.showFitNonLinearRadio.TabStop = true;
			this.showFitNonLinearRadio.Text = "Show fit (non-linear axes)";
			this.showFitNonLinearRadio.CheckedChanged += new System.EventHandler(this.showFitNonLinearRadio_CheckedChanged);
			// 
			// calcedRateConstsLabel
			// 
			this.calcedRateConstsLabel.Location = new System.Drawing.Point(510, 14);
			this.calcedRateConstsLabel.Name = "calcedRateConstsLabel";
			this.calcedRateConstsLabel.Size = new System.Drawing.Size(156, 16);
			this.calcedRateConstsLabel.TabIndex = 76;
			this.calcedRateConstsLabel.Text = "Calculated rate constants:";
			// 
			// resultsLabel
			// 
			this.resultsLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.resultsLabel.Location = new System.Drawing.Point(12, 20);
			this.resultsLabel.Name = "resultsLabel";
			this.resultsLabel.RTF = "E{\\sub A}:\\tab 123.45\\line {\\f1 D}H\\bullet A:\\tab 567.89";
			this.resultsLabel.Size = new System.Drawing.Size(172, 164);
			this.resultsLabel.TabIndex = 75;
			this.resultsLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.resultsLabel.WordWrap = true;
			// 
			// calcedRateConstantsGrid
			// 
			this.calcedRateConstantsGrid.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.calcedRateConstantsGrid.Location = new System.Drawing.Point(514, 32);
			this.calcedRateConstantsGrid.Name = "calcedRateConstantsGrid";
			this.calcedRateConstantsGrid.Size = new System.Drawing.Size(174, 162);
			this.calcedRateConstantsGrid.TabIndex = 74;
			// 
			// resultsPlot
			// 
			this.resultsPlot.BackColor = System.Drawing.Color.Black;
			this.resultsPlot.BoundingRectColor = System.Drawing.Color.White;
			this.resultsPlot.Location = new System.Drawing.Point(196, 56);
			this.resultsPlot.MajorGridLineColor = System.Drawing.Color.Green;
			this.resultsPlot.MajorTickColor = System.Drawing.Color.White;
			this.resultsPlot.MinorGridLineColor = System.Drawing.Color.Green;
			this.resultsPlot.MinorTickColor = System.Drawing.Color.White;
			this.resultsPlot.Name = "resultsPlot";
			this.resultsPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.SemiLogPlot;
			this.resultsPlot.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.resultsPlot.Size = new System.Drawing.Size(306, 140);
			this.resultsPlot.TabIndex = 73;
			this.resultsPlot.TickTextColor = System.Drawing.Color.White;
			this.resultsPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.resultsPlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.checkBox2);
			this.groupBox4.Controls.Add(this.comboBox2);
			this.groupBox4.Controls.Add(this.label8);
			this.groupBox4.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupBox4.Location = new System.Drawing.Point(10, 412);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(576, 60);
			this.groupBox4.TabIndex = 76;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Report settings";
			// 
			// checkBox2
			// 
			this.checkBox2.Enabled = false;
			this.checkBox2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.checkBox2.Location = new System.Drawing.Point(386, 28);
			this.checkBox2.Name = "checkBox2";
			this.checkBox2.Size = new System.Drawing.Size(144, 16);
			this.checkBox2.TabIndex = 27;
			this.checkBox2.Text = "Overwrite current report";
			// 
			// comboBox2
			// 
			this.comboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox2.Enabled = false;
			this.comboBox2.ItemHeight = 13;
			this.comboBox2.Items.AddRange(new object[] {
														   "Simple compatibility analysis report",
														   "Extensive compatibility analysis report"});
			this.comboBox2.Location = new System.Drawing.Point(102, 24);
			this.comboBox2.Name = "comboBox2";
			this.comboBox2.Size = new System.Drawing.Size(276, 21);
			this.comboBox2.TabIndex = 26;
			// 
			// label8
			// 
			this.label8.Enabled = false;
			this.label8.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label8.Location = new System.Drawing.Point(12, 28);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(90, 14);
			this.label8.TabIndex = 25;
			this.label8.Text = "Report template:";
			// 
			// calculateButton
			// 
			this.calculateButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.calculateButton.Location = new System.Drawing.Point(592, 418);
			this.calculateButton.Name = "calculateButton";
			this.calculateButton.Size = new System.Drawing.Size(118, 23);
			this.calculateButton.TabIndex = 74;
			this.calculateButton.Text = "Generate report";
			this.calculateButton.Click += new System.EventHandler(this.calculateButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelButton.Location = new System.Drawing.Point(592, 446);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(118, 23);
			this.cancelButton.TabIndex = 75;
			this.cancelButton.Text = "Close";
			// 
			// ArrheniusAnalysisForm
			// 
			this.AcceptButton = this.calculateButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(720, 476);
			this.Controls.Add(this.groupBox4);
			this.Controls.Add(this.calculateButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ArrheniusAnalysisForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Arrhenius Analysis";
			this.Load += new System.EventHandler(this.ArrheniusAnalysisForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void groupBox2_Enter(object sender, System.EventArgs e) {
		}

		private void ArrheniusAnalysisForm_Load(object sender, System.EventArgs e) {
		
		}

		/// <summary>
		/// The checkbox changes which inputs are required, so enabled states are refreshed before
		/// the results are recomputed.
		/// </summary>
		private void cbRateConstantsKnown_CheckedChanged(object sender, System.EventArgs e) {
			this.UpdateUI();
			this.ValidateUIParameters();
		}

		private void cbCalcRateConstants_CheckedChanged(object sender, System.EventArgs e) {
			this.UpdateUI();
			this.ValidateUIParameters();
		}

		/// <summary>
		/// Reruns the regression from the current inputs. It returns without a message when the
		/// regression is null, a reference value is missing, or ΔH is missing on the rate-constant
		/// path. On success the report opens in a document form and DialogResult becomes OK, which
		/// closes a modally shown form. Any exception goes to Unexpected.exception.
		/// </summary>
		private void calculateButton_Click(object sender, System.EventArgs e) {
			try {
				ArrheniusDataPair[] heatFlowData = 
					this.ExtractArrheniusData();
				ArrheniusCalculator calculator = new ArrheniusCalculator();
				ArrheniusCalculator.RegressionResult regressionResult
					= calculator.Calculate(heatFlowData);
				if(regressionResult == null) return;
				ArrheniusCalculator.EnthalpyFromRefRate enthalpyCalc = null;
				if(this.cbRateConstantsKnown.Checked) {
					if(this.refRateConstEdit.Undefined
						|| this.refRateConstTempEdit.Undefined) {
						return;
					}
					double refRate = this.refRateConstEdit.Value;
					double refRateTemp = this.refRateConstTempEdit.Value;
					enthalpyCalc
						= calculator.CalculateEnthalpy(regressionResult
						  , refRate, refRateTemp);
				}
				ArrheniusCalculator.RateConstants calcedRateConstants = null;
				if(this.cbCalcRateConstants.Checked) {
					double[] temperatures = this.ExtractRateTemps();
					if(this.cbRateConstantsKnown.Checked) {
						// Already known to be defined, because the earlier branch under the same
						// checkbox returns otherwise.
						double refRate = this.refRateConstEdit.Value;
						double refRateTemp = this.refRateConstTempEdit.Value;
						calcedRateConstants 
							= calculator.CalculateRateConstants(regressionResult
							  , refRate, refRateTemp, temperatures);
					} else {
						if(this.enthalpyEdit.Undefined) return;
						double enthalpy = this.enthalpyEdit.Value;
						calcedRateConstants 
							= calculator.CalculateRateConstants(regressionResult
							  , enthalpy, temperatures);
					}
				}

				GaltaVan.Util.Unit p0Unit = 
					GaltaVan.Util.Unit.Create("W/"+this.comboNormalization.Text);
				ArrheniusReportGenerator reportGenerator
					= new ArrheniusReportGenerator();
				GaltaVan.LabAssistant.Report.ReportDocument doc
					= reportGenerator.GenerateReport(regressionResult, p0Unit
						, enthalpyCalc, calcedRateConstants);
				if(doc == null) return;
				BaseUIProvider.DocumentFormShower.ShowDocumentForm(
					new GaltaVan.LabAssistant.Report.ReportForm(doc));
				this.DialogResult = DialogResult.OK;
			}
			catch(Exception ex) {
				GaltaVan.Util.Unexpected.exception(ex);
			}

		}

		/// <summary>
		/// Any edit to the heat-flow rows recomputes the results.
		/// </summary>
		private void heatFlowTable_ValueChanged(object source
			, GaltaVan.DataSets.ValueChangedEventArgs e) {
			ValidateUIParameters();
		}

		private void rateConstantsTempTable_ValueChanged(object source
			, GaltaVan.DataSets.ValueChangedEventArgs e) {
			ValidateUIParameters();
		}

		/// <summary>
		/// Shared by the reference rate, reference temperature and enthalpy boxes.
		/// </summary>
		private void input_TextChanged(object sender, System.EventArgs e) {
			ValidateUIParameters();
		}

		/// <summary>
		/// Switches the p0 column to W/choice, refreshes its grid header and sets the enthalpy unit
		/// to J/choice. The null checks cover the constructor's SelectedIndex = 0, which runs
		/// before InitData creates the table.
		/// </summary>
		private void comboNormalization_SelectedIndexChanged(object sender, System.EventArgs e) {
			if(this.heatFlowTable != null) {
				heatFlowTable.setColumnUnit("p0", 
					"W/"+this.comboNormalization.SelectedItem.ToString());
				heatFlowMatrix.HackUpdateHeader(this.heatFlowTable, "p0");
				this.heatFlowGrid.Invalidate();
			}
			this.enthalpyEdit.WantedUnit = "J/"+this.comboNormalization.SelectedItem.ToString();
			// The heat flow axes carry the normalization unit, so they are rebuilt here.
			InitResultsPlotAxes();
			if(this.heatFlowTable != null) {
				ValidateUIParameters();
			}
		}

		/// <summary>
		/// CheckedChanged fires for the radio being cleared as well as the one being set. Testing
		/// Checked makes only the newly chosen mode rebuild the axes and recalculate, once.
		/// </summary>
		private void showFitLinearRadio_CheckedChanged(object sender, System.EventArgs e) {
			if(this.showFitLinearRadio.Checked) {
				InitResultsPlotAxes();
				ValidateUIParameters();
			}
		}

		private void showFitNonLinearRadio_CheckedChanged(object sender, System.EventArgs e) {
			if(this.showFitNonLinearRadio.Checked) {
				InitResultsPlotAxes();
				ValidateUIParameters();
			}
		}

		private void showRateConstantsRadio_CheckedChanged(object sender, System.EventArgs e) {
			if(this.showRateConstantsRadio.Checked) {
				InitResultsPlotAxes();
				ValidateUIParameters();
			}
		}
	}
}
