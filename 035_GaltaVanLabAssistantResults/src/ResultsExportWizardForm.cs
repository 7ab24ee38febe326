/*
 * Two-page wizard that collects export choices for a results data set and then hands them to
 * ResultsExporter. The constructor fills the experiment-information list with only the sections
 * the data offers and the columns page with one checked item per data series column or event
 * vector, then shows the contents page. Page flow depends on NeedsColumns: the columns page is
 * visited only when raw data or statistics are chosen. Finish just closes with OK, and Export,
 * called separately, turns the checked items and lists into a ResultsExportSettings and shows any
 * ErrorMessageException to the user.
 */
namespace GaltaVan.LabAssistant.Results
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Windows.Forms;

	using GaltaVan.DataSets;
	using GaltaVan.Documents;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.UI;

	/// <summary>
	/// Asks what to export from a results data set to the chosen file: the experiment
	/// information (the sections the data offers), the raw data of data series columns merged
	/// into one table, and the statistics of their sections; then which columns. Export then
	/// writes the file with ResultsExporter.
	/// </summary>
	public class ResultsExportWizardForm : WizardForm
	{
		/// <summary>
		/// The order here is relied on by index in FetchStatisticsSettings (0 to 13). The last
		/// entry is an option rather than a statistic, and InitializeComponent unchecks it while
		/// checking all the others.
		/// </summary>
		private static readonly string[] statisticsNames = { "Section name", "Number of data points", "Start time",
			"End time", "Duration", "Mean", "Mean standard deviation", "Slope", "Slope standard deviation",
			"Minimum", "Maximum", "Integral", "Peak area", "Omit empty rows" };

		private readonly string destFileName;
		private readonly DataSet resultsData;
		private readonly AbstractFile resultsFile;
		private readonly DataSeriesExportTypeIndex exportTypeIndex;
		/// <summary>
		/// Which experiment-information sections the data offers. It is computed once in the
		/// constructor and also exposed through ExposeOptions.
		/// </summary>
		private readonly ExpInfoExposer.ExposeOptions exposeOptions;

		private WizardPage contentsPage;
		private WizardPage columnsPage;
		private CheckBox expInfoCheck;
		private CheckedListBox expInfoList;
		private CheckBox rawDataCheck;
		private CheckedListBox rawDataList;
		private RadioButton ignoreGapsRadio;
		private RadioButton emptyGapsRadio;
		private RadioButton connectColumnRadio;
		private NumericUpDown deltaTimeEdit;
		private CheckBox statisticsCheck;
		private CheckedListBox statisticsList;
		private CheckedListBox columnsList;

		public ResultsExportWizardForm(string destFileName, DataSet resultsData, AbstractFile resultsFile,
			DataSeriesExportTypeIndex exportTypeIndex)
		{
			this.destFileName = destFileName;
			this.resultsData = resultsData;
			this.resultsFile = resultsFile;
			this.exportTypeIndex = exportTypeIndex;
			// Must be set before the AddExpInfoItem calls below, which read it.
			this.exposeOptions = ExpInfoExposer.GetOptions(resultsData);
			InitializeComponent();

			ExpInfoExporter.ExportSettings defaults = ExpInfoExporter.DefaultExportSettings;
			expInfoCheck.Checked = defaults.includeExpInfo;
			AddExpInfoItem("Summary", exposeOptions.Summary, defaults.includeSummary);
			AddExpInfoItem("General experiment information", exposeOptions.GeneralExperimentInfo, defaults.includeGeneralExperimentInfo);
			AddExpInfoItem("Sample information", exposeOptions.SampleInfo, defaults.includeSampleInfo);
			AddExpInfoItem("Administrative", exposeOptions.Administrative, defaults.includeAdministrative);
			AddExpInfoItem("Wizard settings", exposeOptions.WizardSettings, defaults.includeWizardSettings);
			AddExpInfoItem("Devices", exposeOptions.Devices, defaults.includeDevices);
			// These two options are always offered, whatever the data holds.
			AddExpInfoItem("Hide empty fields", true, defaults.hideEmptyFields);
			AddExpInfoItem("Present samples in tables", true, defaults.useTables);

			// When there is no "dataSeries" entry, or it is not a DataSet, the columns page stays
			// empty.
			DataSet dataSeries = resultsData.getValueWeak("dataSeries") as DataSet;
			if (dataSeries != null)
			{
				foreach (string key in dataSeries.getKeys())
				{
					Value value = dataSeries.getValue(key);
					// Falls back to the raw key when no localized name exists. The same applies to
					// column names below.
					string seriesName = dataSeries.getLocalizedName(key) ?? key;
					TableValue table = value as TableValue;
					if (table != null)
					{
						foreach (string column in table.GetKeys(false))
						{
							// The time column never gets its own item.
							if (column == "time")
								continue;
							string columnName = table.getLocalizedName(column) ?? column;
							columnsList.Items.Add(new ColumnItem(new ResultsExporter.ColumnSpecifier(key, column,
								new string[] { seriesName, columnName })), true);
						}
					}
					else if (value is VectorValue && value.Heritage != null && value.Heritage.isInstanceOf("EventVector"))
					{
						columnsList.Items.Add(new ColumnItem(new ResultsExporter.ColumnSpecifier(key, null,
							new string[] { seriesName, "" })), true);
					}
				}
			}
			// Selects the contents page. This must run after InitializeComponent has created the
			// pages.
			Start();
		}

		private void AddExpInfoItem(string text, bool offered, bool isChecked)
		{
			// An unoffered section gets no item, so IsExpInfoChecked later finds it missing and
			// reports it off.
			if (offered)
				expInfoList.Items.Add(text, isChecked);
		}

		private bool IsExpInfoChecked(string text)
		{
			// Looks items up by text, so these strings must match those used in the constructor
			// exactly. IndexOf gives -1 for an absent item.
			int index = expInfoList.Items.IndexOf(text);
			return index >= 0 && expInfoList.GetItemChecked(index);
		}

		public ExpInfoExposer.ExposeOptions ExposeOptions
		{
			get { return exposeOptions; }
		}

		/// <summary>
		/// The experiment information settings chosen; a section the data does not offer is off.
		/// </summary>
		public ExpInfoExporter.ExportSettings FetchExpInfoSettings()
		{
			ExpInfoExporter.ExportSettings settings = new ExpInfoExporter.ExportSettings();
			settings.includeExpInfo = expInfoCheck.Checked;
			settings.includeSummary = IsExpInfoChecked("Summary");
			settings.includeGeneralExperimentInfo = IsExpInfoChecked("General experiment information");
			settings.includeSampleInfo = IsExpInfoChecked("Sample information");
			settings.includeAdministrative = IsExpInfoChecked("Administrative");
			settings.includeWizardSettings = IsExpInfoChecked("Wizard settings");
			settings.includeDevices = IsExpInfoChecked("Devices");
			settings.hideEmptyFields = IsExpInfoChecked("Hide empty fields");
			settings.useTables = IsExpInfoChecked("Present samples in tables");
			return settings;
		}

		private ResultsExporter.RawDataSettings FetchRawDataSettings()
		{
			ResultsExporter.RawDataSettings settings = new ResultsExporter.RawDataSettings();
			// Indexes 0 to 6 follow the item order given to rawDataList in InitializeComponent.
			// Only "Include header" (0) and "Include time column" (4) start checked.
			settings.IncludeHeader = rawDataList.GetItemChecked(0);
			settings.IncludeUndefined = rawDataList.GetItemChecked(1);
			settings.SubtractBaseline = rawDataList.GetItemChecked(2);
			settings.UseFullNames = rawDataList.GetItemChecked(3);
			settings.IncludeTimeColumn = rawDataList.GetItemChecked(4);
			settings.ResampleEquidistant = rawDataList.GetItemChecked(5);
			settings.IncludeEmptyLines = rawDataList.GetItemChecked(6);
			settings.DeltaTime = (double)deltaTimeEdit.Value;
			// The radios share one parent, so only one is checked. Connection column is tested
			// first, then empty line, and anything else means IGNORE.
			settings.Connect = connectColumnRadio.Checked ? PlainExporter.ConnectExport.CONNECT_COLUMN
				: emptyGapsRadio.Checked ? PlainExporter.ConnectExport.INSERT_EMPTY : PlainExporter.ConnectExport.IGNORE;
			return settings;
		}

		private StatisticsExporter.Settings FetchStatisticsSettings()
		{
			StatisticsExporter.Settings settings = new StatisticsExporter.Settings();
			settings.numHeaderColumns = 1;
			// Indexes 0 to 13 follow statisticsNames.
			settings.includeName = statisticsList.GetItemChecked(0);
			settings.includeNumDataPoints = statisticsList.GetItemChecked(1);
			settings.includeStartTime = statisticsList.GetItemChecked(2);
			settings.includeEndTime = statisticsList.GetItemChecked(3);
			settings.includeDuration = statisticsList.GetItemChecked(4);
			settings.includeMean = statisticsList.GetItemChecked(5);
			settings.includeMeanStdDev = statisticsList.GetItemChecked(6);
			settings.includeSlope = statisticsList.GetItemChecked(7);
			settings.includeSlopeStdDev = statisticsList.GetItemChecked(8);
			settings.includeMin = statisticsList.GetItemChecked(9);
			settings.includeMax = statisticsList.GetItemChecked(10);
			settings.includeIntegral = statisticsList.GetItemChecked(11);
			settings.includePeakArea = statisticsList.GetItemChecked(12);
			settings.omitEmptyRows = statisticsList.GetItemChecked(13);
			return settings;
		}

		/// <summary>
		/// Writes the file as chosen; a choice that cannot be exported is told to the user.
		/// </summary>
		public void Export(IWin32Window owner)
		{
			// Keys are kept in order of first appearance without duplicates. For example, checking
			// "A [x]", "A [y]" and event vector "E" gives keys [A, E] and columns [A/x, A/y].
			List<string> keyDataSeries = new List<string>();
			List<ResultsExporter.ColumnSpecifier> columns = new List<ResultsExporter.ColumnSpecifier>();
			foreach (ColumnItem item in columnsList.CheckedItems)
			{
				if (!keyDataSeries.Contains(item.column.KeyValue))
					keyDataSeries.Add(item.column.KeyValue);
				if (item.column.KeyColumn != null)
					columns.Add(item.column);
			}
			// All three settings objects are built even for unchecked sections. The on/off flags
			// are passed alongside them.
			ResultsExporter.ResultsExportSettings settings = new ResultsExporter.ResultsExportSettings(
				expInfoCheck.Checked, FetchExpInfoSettings(),
				rawDataCheck.Checked, FetchRawDataSettings(),
				statisticsCheck.Checked, FetchStatisticsSettings(),
				keyDataSeries.ToArray(), columns.ToArray());
			// Only ErrorMessageException is caught and shown as information. Other exceptions
			// propagate to the caller.
			try
			{
				new ResultsExporter(destFileName, resultsData, resultsFile, exportTypeIndex).Export(settings);
			}
			catch (ErrorMessageException e)
			{
				MessageBox.Show(owner, e.Message, LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private bool NeedsColumns
		{
			// Experiment information alone needs no column choice.
			get { return rawDataCheck.Checked || statisticsCheck.Checked; }
		}

		public override void Start()
		{
			SelectedPage = contentsPage;
		}

		public override void Next()
		{
			// On any other page, or when no columns are needed, Next does nothing.
			if (SelectedPage == contentsPage && NeedsColumns)
				SelectedPage = columnsPage;
		}

		public override void Previous()
		{
			// With only two pages, going back always means the contents page.
			SelectedPage = contentsPage;
		}

		public override void Finish()
		{
			// Writes nothing itself. Export is a separate public call.
			DialogResult = DialogResult.OK;
			Close();
		}

		public override bool IsFirstPage
		{
			get { return SelectedPage == contentsPage; }
		}

		public override bool IsLastPage
		{
			// When NeedsColumns is false, the contents page counts as last. For example, with only
			// experiment information checked, Next is disabled and Finish is enabled right away.
			get { return SelectedPage == columnsPage || !NeedsColumns; }
		}

		public override bool NextEnabled
		{
			get { return !IsLastPage; }
		}

		public override bool PreviousEnabled
		{
			get { return !IsFirstPage; }
		}

		public override bool FinishEnabled
		{
			get { return IsLastPage; }
		}

		/// <summary>
		/// Hooked to the three section checkboxes, because toggling raw data or statistics changes
		/// NeedsColumns and so which buttons apply.
		/// </summary>
		private void contentsChanged(object sender, EventArgs e)
		{
			UpdateWizardButtons();
		}

		private class ColumnItem
		{
			internal readonly ResultsExporter.ColumnSpecifier column;

			internal ColumnItem(ResultsExporter.ColumnSpecifier column)
			{
				this.column = column;
			}

			public override string ToString()
			{
				// CheckedListBox shows items through ToString. An event vector shows only its
				// series name, and columns use GetFullName with the pattern "{0} [{1}]".
				return column.KeyColumn == null ? column.FullNameArgs[0] : column.GetFullName("{0} [{1}]");
			}
		}

		private CheckBox AddCheckBox(Control parent, string text, int x, int y)
		{
			CheckBox check = new CheckBox();
			check.Location = new Point(x, y);
			check.Size = new Size(150, 20);
			check.Text = text;
			// Every checkbox made here re-evaluates the wizard buttons when toggled.
			check.CheckedChanged += new EventHandler(contentsChanged);
			parent.Controls.Add(check);
			return check;
		}

		private CheckedListBox AddList(Control parent, int x, int y, int height, string[] items, bool isChecked)
		{
			CheckedListBox list = new CheckedListBox();
			// Checks an item on its first click instead of requiring a second one.
			list.CheckOnClick = true;
			list.Location = new Point(x, y);
			list.Size = new Size(150, height);
			foreach (string item in items)
				list.Items.Add(item, isChecked);
			parent.Controls.Add(list);
			return list;
		}

		private RadioButton AddRadio(Control parent, string text, int y)
		{
			RadioButton radio = new RadioButton();
			// Callers in InitializeComponent reset Left to 166 afterwards.
			radio.Location = new Point(170, y);
			radio.Size = new Size(150, 20);
			radio.Text = text;
			parent.Controls.Add(radio);
			return radio;
		}

		private void InitializeComponent()
		{
			this.contentsPage = new WizardPage();
			this.columnsPage = new WizardPage();
			this.SuspendLayout();
			//
			// contentsPage: experiment information, raw data and statistics, side by side
			//
			this.contentsPage.Id = 0;
			this.contentsPage.Name = "contentsPage";
			this.contentsPage.Size = new Size(488, 295);
			this.contentsPage.Text = "Contents of the export";
			this.expInfoCheck = AddCheckBox(contentsPage, "Experiment information", 4, 4);
			this.expInfoList = AddList(contentsPage, 4, 28, 150, new string[0], false);
			this.rawDataCheck = AddCheckBox(contentsPage, "Raw data", 166, 4);
			this.rawDataCheck.Checked = true;
			this.rawDataList = AddList(contentsPage, 166, 28, 120, new string[] { "Include header", "Include undefined values",
				"Subtract baseline", "Use full names", "Include time column", "Resample equidistantly", "Include empty lines" }, false);
			this.rawDataList.SetItemChecked(0, true);
			this.rawDataList.SetItemChecked(4, true);
			this.deltaTimeEdit = new NumericUpDown();
			this.deltaTimeEdit.DecimalPlaces = 3;
			this.deltaTimeEdit.Maximum = 1000000;
			this.deltaTimeEdit.Value = 1;
			this.deltaTimeEdit.Location = new Point(166, 152);
			this.deltaTimeEdit.Size = new Size(150, 20);
			this.contentsPage.Controls.Add(this.deltaTimeEdit);
			this.ignoreGapsRadio = AddRadio(contentsPage, "Ignore gaps", 176);
			this.emptyGapsRadio = AddRadio(contentsPage, "Empty line at gaps", 198);
			this.connectColumnRadio = AddRadio(contentsPage, "Connection column", 220);
			this.ignoreGapsRadio.Left = this.emptyGapsRadio.Left = this.connectColumnRadio.Left = 166;
			this.ignoreGapsRadio.Checked = true;
			this.statisticsCheck = AddCheckBox(contentsPage, "Statistics", 328, 4);
			this.statisticsList = AddList(contentsPage, 328, 28, 250, statisticsNames, true);
			this.statisticsList.SetItemChecked(13, false);
			//
			// columnsPage
			//
			this.columnsPage.Id = 1;
			this.columnsPage.Name = "columnsPage";
			this.columnsPage.Size = new Size(488, 295);
			this.columnsPage.Text = "Data series columns";
			this.columnsList = new CheckedListBox();
			this.columnsList.CheckOnClick = true;
			this.columnsList.Dock = DockStyle.Fill;
			this.columnsPage.Controls.Add(this.columnsList);
			//
			// ResultsExportWizardForm
			//
			this.Controls.Add(this.contentsPage);
			this.Controls.Add(this.columnsPage);
			this.Name = "ResultsExportWizardForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Export results";
			this.ResumeLayout(false);
		}
	}
}
