/*
 * Lets the user pick a results file, a heat flow column and a temperature column, then checks each
 * temperature step's mean apparent heat capacity against an expected value. Open results documents
 * fill the file list at start, and Browse adds more. Choosing a file rebuilds the two column lists
 * from its data series. Calculate parses the expected value and the tolerance, calls Validate and
 * lists each step with its deviation and a pass or fail. Validate runs the heat capacity
 * calculator over the chosen columns and averages the finite values of each step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Analysis.HeatCapacity;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacityValidation
{
	/// <summary>
	/// Validates a calorimeter with a heat capacity measurement of a reference sample: the
	/// apparent heat capacity measured over each temperature step of a results file is compared
	/// with the reference's known heat capacity, within a tolerance.
	/// </summary>
	internal class HeatCapacityValidationForm : Form
	{
		private ComboBox resultsCombo;
		private Button browseButton;
		private ComboBox heatflowCombo;
		private ComboBox temperatureCombo;
		private TextBox expectedEdit;
		private TextBox toleranceEdit;
		private Button calculateButton;
		private Button closeButton;
		private ListView resultList;
		private Label verdictLabel;

		/// <summary>
		/// Kept in the same order as the items of resultsCombo, so the selected index picks the
		/// document.
		/// </summary>
		private readonly List<ResultsDocument> m_documents = new List<ResultsDocument>();
		/// <summary>
		/// Each entry pairs a data set path with a column key, in the same order as the heat flow
		/// combo's items; the temperature list matches its combo in the same way.
		/// </summary>
		private readonly List<string[]> m_heatflowColumns = new List<string[]>();
		private readonly List<string[]> m_temperatureColumns = new List<string[]>();

		public HeatCapacityValidationForm()
		{
			InitializeComponent();
			foreach (IDocument document in DocumentManager.Documents)
			{
				if (document is ResultsDocument)
					AddDocument((ResultsDocument)document);
			}
			// Selecting the first file raises SelectedIndexChanged, which fills the column lists.
			if (resultsCombo.Items.Count > 0)
				resultsCombo.SelectedIndex = 0;
		}

		/// <summary>
		/// Lays out the input rows 28 pixels apart from the top, with the tolerance starting at 5
		/// percent.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.resultsCombo = AddCombo("Results file", 8, 260);
			this.browseButton = new Button();
			this.browseButton.Text = "Browse...";
			this.browseButton.SetBounds(414, 8, 80, 23);
			this.Controls.Add(this.browseButton);
			this.heatflowCombo = AddCombo("Heat flow", 36, 340);
			this.temperatureCombo = AddCombo("Temperature", 64, 340);
			this.expectedEdit = AddEdit("Heat capacity of the reference (J/K)", 92);
			this.toleranceEdit = AddEdit("Tolerance (%)", 120);
			this.toleranceEdit.Text = "5";
			this.calculateButton = new Button();
			this.calculateButton.Text = "Calculate";
			this.calculateButton.SetBounds(8, 148, 90, 23);
			this.Controls.Add(this.calculateButton);

			this.resultList = new ListView();
			this.resultList.View = View.Details;
			this.resultList.FullRowSelect = true;
			this.resultList.SetBounds(8, 180, 486, 140);
			this.resultList.Columns.Add("Temperatures (°C)", 130);
			this.resultList.Columns.Add("Heat capacity (J/K)", 130);
			this.resultList.Columns.Add("Deviation (%)", 110);
			this.resultList.Columns.Add("Result", 90);
			this.Controls.Add(this.resultList);
			this.verdictLabel = new Label();
			this.verdictLabel.SetBounds(8, 328, 380, 20);
			this.Controls.Add(this.verdictLabel);
			this.closeButton = new Button();
			this.closeButton.Text = "Close";
			this.closeButton.SetBounds(414, 326, 80, 23);
			this.closeButton.DialogResult = DialogResult.Cancel;
			this.Controls.Add(this.closeButton);
			this.CancelButton = this.closeButton;

			this.resultsCombo.SelectedIndexChanged += resultsCombo_SelectedIndexChanged;
			this.browseButton.Click += browseButton_Click;
			this.calculateButton.Click += calculateButton_Click;
			this.ClientSize = new Size(502, 358);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Heat Capacity Validation";
			this.ResumeLayout(false);
		}

		private Label AddLabel(string text, int y)
		{
			Label label = new Label();
			label.Text = text + ":";
			label.SetBounds(8, y + 3, 140, 18);
			this.Controls.Add(label);
			return label;
		}

		private ComboBox AddCombo(string text, int y, int width)
		{
			AddLabel(text, y);
			ComboBox combo = new ComboBox();
			combo.DropDownStyle = ComboBoxStyle.DropDownList;
			combo.SetBounds(154, y, width, 21);
			this.Controls.Add(combo);
			return combo;
		}

		private TextBox AddEdit(string text, int y)
		{
			Label label = AddLabel(text, y);
			label.Width = 200;
			TextBox edit = new TextBox();
			edit.SetBounds(214, y, 100, 20);
			this.Controls.Add(edit);
			return edit;
		}

		private void AddDocument(ResultsDocument document)
		{
			m_documents.Add(document);
			resultsCombo.Items.Add(document.Name);
		}

		private void browseButton_Click(object sender, EventArgs e)
		{
			ResultsDocument document = (ResultsDocument)BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(
				this, new Type[] { typeof(ResultsDocument) }, "ResultsBrowser");
			if (document == null)
				return;
			// A document already in the list is only selected, never added twice.
			if (!m_documents.Contains(document))
				AddDocument(document);
			// Setting the index raises SelectedIndexChanged, which refreshes the column lists for
			// the chosen document.
			resultsCombo.SelectedIndex = m_documents.IndexOf(document);
		}

		/// <summary>
		/// Lists the heat flow (W) and temperature columns of the data series of the chosen file.
		/// </summary>
		private void resultsCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The combos and the pair lists are cleared together so their indices stay aligned.
			heatflowCombo.Items.Clear();
			temperatureCombo.Items.Clear();
			m_heatflowColumns.Clear();
			m_temperatureColumns.Clear();
			if (resultsCombo.SelectedIndex < 0)
				return;
			DataSet dataSeries = m_documents[resultsCombo.SelectedIndex].RootData.getDataSet("dataSeries");
			foreach (string key in dataSeries.getKeys())
			{
				TableValue table = dataSeries.getValue(key) as TableValue;
				if (table == null)
					continue;
				foreach (string column in table.ColumnKeys)
				{
					// Only numeric columns can serve as heat flow or temperature.
					if (table.getColumnTypeId(column) != TableValue.TYPE_DOUBLE)
						continue;
					// The display name joins the series and column names, as in "Series [Column]".
					string name = dataSeries.getLocalizedName(key) + " [" + table.getLocalizedName(column) + "]";
					string unit = table.getColumnUnit(column);
					// Units must match exactly: a column in W is heat flow and one in °C is
					// temperature, and any other unit is left out.
					if (unit == "W")
					{
						m_heatflowColumns.Add(new string[] { "dataSeries." + key, column });
						heatflowCombo.Items.Add(name);
					}
					else if (unit == "°C")
					{
						m_temperatureColumns.Add(new string[] { "dataSeries." + key, column });
						temperatureCombo.Items.Add(name);
					}
				}
			}
			if (heatflowCombo.Items.Count > 0)
				heatflowCombo.SelectedIndex = 0;
			if (temperatureCombo.Items.Count > 0)
				temperatureCombo.SelectedIndex = 0;
		}

		private static double ParseNumber(string text, string what)
		{
			double value;
			// Parsed with the user's culture; an empty or unreadable entry throws, and the message
			// reads "... not specified".
			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
				throw new AnalysisException(what + " not specified");
			return value;
		}

		/// <summary>
		/// The mean apparent heat capacity over each temperature step, with its deviation from the
		/// expected heat capacity; the verdict passes only when every step is within the tolerance.
		/// </summary>
		private void calculateButton_Click(object sender, EventArgs e)
		{
			resultList.Items.Clear();
			verdictLabel.Text = "";
			try
			{
				// Without both columns there is nothing to analyse, so this is reported as a
				// message.
				if (heatflowCombo.SelectedIndex < 0 || temperatureCombo.SelectedIndex < 0)
					throw new AnalysisException("Choose a results file with a heat flow and a temperature");
				double expected = ParseNumber(expectedEdit.Text, "The heat capacity of the reference");
				double tolerance = ParseNumber(toleranceEdit.Text, "The tolerance");
				DataSet resultsData = m_documents[resultsCombo.SelectedIndex].RootData;
				string[] heatflow = m_heatflowColumns[heatflowCombo.SelectedIndex];
				string[] temperature = m_temperatureColumns[temperatureCombo.SelectedIndex];

				ValidationStep[] steps = Validate(resultsData, heatflow[0], heatflow[1], temperature[0], temperature[1], expected);
				bool passed = true;
				foreach (ValidationStep step in steps)
				{
					// The tolerance is in percent and is compared with the absolute deviation.
					// With 10 J/K expected, a step mean of 10.3 deviates 3 % and passes a 5 %
					// tolerance, while 9.4 deviates -6 % and fails.
					bool stepPassed = Math.Abs(step.Deviation) <= tolerance;
					// One failing step makes the whole validation fail.
					passed &= stepPassed;
					resultList.Items.Add(new ListViewItem(new string[] {
						step.StartTemperature.ToString("0.0") + " - " + step.EndTemperature.ToString("0.0"),
						step.HeatCapacity.ToString("G5"), step.Deviation.ToString("0.00"), stepPassed ? "Passed" : "Failed" }));
				}
				verdictLabel.Text = passed ? "The calorimeter passed the validation." : "The calorimeter failed the validation.";
			}
			catch (AnalysisException ex)
			{
				// Only AnalysisException is caught here; Validate wraps calculator errors in it.
				MessageBox.Show(this, ex.Message, LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		internal class ValidationStep
		{
			internal double StartTemperature;
			internal double EndTemperature;
			internal double HeatCapacity;
			internal double Deviation;
		}

		/// <summary>
		/// Analyses the heat flow over the temperature steps as the heat capacity analysis does, and
		/// gives for each step the mean apparent heat capacity and its deviation (%) from the
		/// expected one. Throws AnalysisException when the file has no step to analyse.
		/// </summary>
		internal static ValidationStep[] Validate(DataSet resultsData, string heatflowPath, string heatflowColumn,
			string temperaturePath, string temperatureColumn, double expected)
		{
			ApparentHeatCapacityCalculator calculator = new ApparentHeatCapacityCalculator(0.1);
			AnalysisResults results;
			try
			{
				Signal signal = calculator.GetSignal(resultsData, heatflowPath, heatflowColumn);
				results = calculator.performAnalysis(resultsData, signal, temperaturePath, temperatureColumn,
					HeatCapacityResultsAnalyser.FindBathTemperature(resultsData));
			}
			catch (Exception ex)
			{
				// Any failure of the calculator becomes an AnalysisException that carries its
				// message, so the form can show it.
				throw new AnalysisException("The heat capacity could not be calculated: " + ex.Message);
			}
			List<ValidationStep> steps = new List<ValidationStep>();
			foreach (HeatCapacityData data in results.heatCapacityDatas)
			{
				double sum = 0;
				int count = 0;
				foreach (double value in data.apparentHeatCapacity)
				{
					// NaN and infinite values are left out of the mean: values 2.0, NaN and 4.0
					// average to 3.0.
					if (!double.IsNaN(value) && !double.IsInfinity(value))
					{
						sum += value;
						count++;
					}
				}
				// A step with no finite value produces no row.
				if (count == 0)
					continue;
				ValidationStep step = new ValidationStep();
				step.StartTemperature = data.startTemperature;
				step.EndTemperature = data.endTemperature;
				step.HeatCapacity = sum / count;
				// The deviation is relative to the expected heat capacity, in percent.
				step.Deviation = (step.HeatCapacity - expected) / expected * 100;
				steps.Add(step);
			}
			if (steps.Count == 0)
				throw new AnalysisException("The results file has no temperature step to analyse");
			return steps.ToArray();
		}
	}
}
