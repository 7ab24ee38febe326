/*
 * Collects the test site and propellant details in labelled text and date fields, plus a grid of
 * measurements, then makes reports from them. Add measurement lets the user pick an ampoule
 * signal, fills empty propellant fields from its sample and adds a grid row for the user to
 * complete. GetPropellantData reads the fields and rows into a PropellantData in report units.
 * Make reports turns that into data sheets plus one heat flow plot per distinct temperature.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Analysis.StandardCompliance.STANAG4582
{
	/// <summary>
	/// The STANAG 4582 analysis: the test site and propellant information and the measurements of
	/// the propellant (an ampoule signal each, with its temperature, sample weight and vessel),
	/// from which it makes the data sheets and, for each temperature, the heat flow plot.
	/// </summary>
	internal class StanagForm : Form
	{
		/// <summary>
		/// Keyed by the field's label text, and every lookup uses the same strings, so renaming a
		/// label means changing all of them.
		/// </summary>
		private readonly Dictionary<string, TextBox> m_texts = new Dictionary<string, TextBox>();
		/// <summary>
		/// A cleared checkbox on a picker means no date.
		/// </summary>
		private readonly Dictionary<string, DateTimePicker> m_dates = new Dictionary<string, DateTimePicker>();
		/// <summary>
		/// Parallel to the grid rows, so row i describes signal i. Adding and removing always
		/// change both lists, and users cannot add grid rows themselves.
		/// </summary>
		private readonly List<AmpouleAnalysisSignal> m_signals = new List<AmpouleAnalysisSignal>();
		private DataGridView measurementGrid;
		private Button addButton;
		private Button removeButton;
		private Button reportButton;
		private Button closeButton;
		/// <summary>
		/// Remembered so the next signal selection opens on the same results file.
		/// </summary>
		private ResultsDocument m_lastResultsFile;

		public StanagForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Fields are 24 pixels apart from 8. The 15 fields end at 368, the grid starts at 376 and
		/// is 150 high, and the buttons sit at 534, which makes the client area 566 high.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			string[] textFields = { "Laboratory", "Point of contact", "Type of calorimeter", "Sample preparation",
				"Moisture content", "Propellant type", "Identification", "Manufacturer", "Lot/batch", "Composition", "Comments" };
			string[] dateFields = { "Date of form", "Test start", "Test end", "Date of manufacture" };
			int y = 8;
			foreach (string field in textFields)
			{
				AddLabel(field, y);
				TextBox box = new TextBox();
				box.SetBounds(140, y, 300, 20);
				this.Controls.Add(box);
				m_texts[field] = box;
				y += 24;
			}
			foreach (string field in dateFields)
			{
				AddLabel(field, y);
				DateTimePicker picker = new DateTimePicker();
				picker.ShowCheckBox = true;
				picker.Checked = false;
				picker.SetBounds(140, y, 200, 20);
				this.Controls.Add(picker);
				m_dates[field] = picker;
				y += 24;
			}

			this.measurementGrid = new DataGridView();
			this.measurementGrid.SetBounds(8, y + 8, 624, 150);
			this.measurementGrid.AllowUserToAddRows = false;
			this.measurementGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.measurementGrid.Columns.Add("signal", "Signal");
			this.measurementGrid.Columns.Add("temperature", "Temperature (°C)");
			this.measurementGrid.Columns.Add("sampleWeight", "Sample weight (g)");
			this.measurementGrid.Columns.Add("vesselVolume", "Vessel volume (ml)");
			this.measurementGrid.Columns.Add("vesselMaterial", "Vessel material");
			this.measurementGrid.Columns.Add("calibrationRange", "Calibration range (µW)");
			this.measurementGrid.Columns[0].ReadOnly = true;
			this.measurementGrid.Columns[0].Width = 160;
			this.Controls.Add(this.measurementGrid);

			int buttonY = y + 166;
			this.addButton = AddButton("Add measurement...", 8, buttonY, 130);
			this.removeButton = AddButton("Remove", 146, buttonY, 80);
			this.reportButton = AddButton("Make reports", 446, buttonY, 100);
			this.closeButton = AddButton("Close", 554, buttonY, 78);
			this.closeButton.DialogResult = DialogResult.Cancel;
			this.CancelButton = this.closeButton;
			this.addButton.Click += addButton_Click;
			this.removeButton.Click += removeButton_Click;
			this.reportButton.Click += reportButton_Click;

			this.ClientSize = new Size(640, buttonY + 32);
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "STANAG 4582";
			this.ResumeLayout(false);
		}

		private void AddLabel(string text, int y)
		{
			Label label = new Label();
			label.Text = text + ":";
			label.SetBounds(8, y + 3, 130, 18);
			this.Controls.Add(label);
		}

		private Button AddButton(string text, int x, int y, int width)
		{
			Button button = new Button();
			button.Text = text;
			button.SetBounds(x, y, width, 23);
			button.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.Controls.Add(button);
			return button;
		}

		/// <summary>
		/// Picks an ampoule signal of a results file; the propellant fields that are still empty
		/// take what its sample says.
		/// </summary>
		private void addButton_Click(object sender, EventArgs e)
		{
			StanagSignalSelector selector = new StanagSignalSelector(false);
			using (SelectSignalForm form = new SelectSignalForm(selector, m_signals.ToArray(), null))
			{
				foreach (ColumnInfo column in selector.GetColumns())
					form.AddSignalColumn(column);
				if (m_lastResultsFile != null)
					form.ResultsFile = m_lastResultsFile;
				// Cancelling leaves the form unchanged; the results file is only remembered after
				// OK.
				if (form.ShowDialog(this) != DialogResult.OK)
					return;
				m_lastResultsFile = form.ResultsFile;
				AmpouleAnalysisSignal signal = form.GetSelectedSignal();
				// Pressing OK with no signal chosen adds nothing.
				if (signal == null)
					return;
				SignalAndInfo info = SignalAndInfo.Create(signal);
				FillIfEmpty("Propellant type", info.PropellantType);
				FillIfEmpty("Identification", info.Identification);
				FillIfEmpty("Manufacturer", info.Manufacturer);
				FillIfEmpty("Lot/batch", info.LotBatchConsignmentNo);
				FillIfEmpty("Composition", info.Composition);
				// The manufacture date is only taken when the user has not set one.
				if (info.DateManufacture.HasValue && !m_dates["Date of manufacture"].Checked)
				{
					m_dates["Date of manufacture"].Value = info.DateManufacture.Value;
					m_dates["Date of manufacture"].Checked = true;
				}
				m_signals.Add(signal);
				// The measurement cells start empty for the user to fill.
				measurementGrid.Rows.Add(signal.ToString(), "", "", "", "", "");
			}
		}

		private void FillIfEmpty(string field, string value)
		{
			// A field the user already typed into is kept, and a null value leaves the field as it
			// is.
			if (value != null && m_texts[field].Text.Length == 0)
				m_texts[field].Text = value;
		}

		private void removeButton_Click(object sender, EventArgs e)
		{
			if (measurementGrid.CurrentRow == null)
				return;
			// The row index is also the signal's index, which keeps the two lists aligned.
			int index = measurementGrid.CurrentRow.Index;
			m_signals.RemoveAt(index);
			measurementGrid.Rows.RemoveAt(index);
		}

		private string FieldText(string field)
		{
			// Blank or whitespace-only text counts as missing and becomes null.
			string text = m_texts[field].Text.Trim();
			return text.Length == 0 ? null : text;
		}

		private DateTime? Date(string field)
		{
			DateTimePicker picker = m_dates[field];
			return picker.Checked ? picker.Value : (DateTime?)null;
		}

		private double? Cell(int row, string column, double scale)
		{
			object value = measurementGrid.Rows[row].Cells[column].Value;
			double number;
			// An empty or unreadable cell gives null rather than zero; otherwise the number is
			// multiplied by scale.
			if (value != null && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.CurrentCulture, out number))
				return number * scale;
			return null;
		}

		/// <summary>
		/// The propellant data that the form holds, in the report's units (g, l, W).
		/// </summary>
		internal PropellantData GetPropellantData()
		{
			PropellantInfo info = new PropellantInfo();
			info.Laboratory = FieldText("Laboratory");
			info.PointOfContact = FieldText("Point of contact");
			info.TypeOfCalorimeter = FieldText("Type of calorimeter");
			info.SamplePreparation = FieldText("Sample preparation");
			info.MoistureContent = FieldText("Moisture content");
			info.PropellantType = FieldText("Propellant type");
			info.Identification = FieldText("Identification");
			info.Manufacturer = FieldText("Manufacturer");
			info.BatchName = FieldText("Lot/batch");
			info.Composition = FieldText("Composition");
			info.Comments = FieldText("Comments");
			info.DateForm = Date("Date of form");
			info.DateTestStart = Date("Test start");
			info.DateTestEnd = Date("Test end");
			info.DateManufacture = Date("Date of manufacture");

			PropellantData data = new PropellantData(info);
			for (int i = 0; i < m_signals.Count; i++)
			{
				PropellantMeasurement measurement = new PropellantMeasurement();
				measurement.Signal = m_signals[i];
				measurement.Temperature = Cell(i, "temperature", 1);
				measurement.SampleWeight = Cell(i, "sampleWeight", 1);
				// Scales ml to l: 20 ml becomes 0.02.
				measurement.VesselVolume = Cell(i, "vesselVolume", 1e-3);
				object material = measurementGrid.Rows[i].Cells["vesselMaterial"].Value;
				// An empty material cell becomes null.
				measurement.VesselMaterial = material == null || material.ToString().Length == 0 ? null : material.ToString();
				// Scales µW to W: 100 µW becomes 1e-4.
				measurement.CalibrationRange = Cell(i, "calibrationRange", 1e-6);
				data.Measurements.Add(measurement);
			}
			return data;
		}

		/// <summary>
		/// Shows the data sheets and a plot for each temperature of the measurements.
		/// </summary>
		private void reportButton_Click(object sender, EventArgs e)
		{
			// Commits a cell that is still being edited so its value is read.
			measurementGrid.EndEdit();
			PropellantData data = GetPropellantData();
			StanagReportGenerator generator = new StanagReportGenerator();
			List<ReportDocument> reports = new List<ReportDocument>();
			reports.Add(generator.GenerateDataSheets(data));
			List<double> temperatures = new List<double>();
			foreach (PropellantMeasurement measurement in data.Measurements)
			{
				// Collects distinct temperatures in the order they first appear: measurements at
				// 80, 90 and 80 °C give plots for 80 and 90, and measurements without a
				// temperature give no plot.
				if (measurement.Temperature.HasValue && !temperatures.Contains(measurement.Temperature.Value))
					temperatures.Add(measurement.Temperature.Value);
			}
			foreach (double temperature in temperatures)
				reports.Add(generator.GeneratePlot(new PropellantData[] { data }, temperature));
			foreach (ReportDocument report in reports)
			{
				// Null reports are skipped.
				if (report != null)
					BaseUIProvider.DocumentFormShower.ShowDocumentForm(new ReportForm(report));
			}
		}
	}
}
