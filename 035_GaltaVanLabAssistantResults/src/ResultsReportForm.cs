/*
 * Shows a dialog for choosing which sections of a results report to include. The constructor
 * checks each box from ResultsReportBuilder.DefaultReportSettings, but only where the report
 * options' ExposeOptions allow that section. It then greys out the sections those options do not
 * expose. getSettings reads the boxes back into a fresh ReportSettings, and toggling Graphs
 * re-runs updateEnables so the graph group follows it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Results
{
	public class ResultsReportForm : TopLevelForm
	{
		private CheckedListBox checkedListBox1;
		private Label label1;
		private Label label2;
		private Button button2;
		private Button buttonOK;
		private CheckBox checkBoxSummary;
		private CheckBox checkBoxGeneralExperimentInfo;
		private CheckBox checkBoxSampleInfo;
		private CheckBox checkBoxAdministrative;
		private CheckBox checkBoxWizardSettings;
		private CheckBox checkBoxDevices;
		private CheckBox checkBoxGraphs;
		private RadioButton radioButtonOneGraphPerSignal;
		private RadioButton radioButtonSignalGraph;
		private GroupBox groupBoxGraphs;

		private ResultsReportBuilder.ReportOptions reportOptions;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ResultsReportForm(ResultsReportBuilder.ReportOptions reportOptions)
		{
			// Must be assigned before setSettings runs: setting checkBoxGraphs.Checked there can
			// raise CheckedChanged, which calls updateEnables and reads reportOptions.
			this.reportOptions = reportOptions;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Runs after InitializeComponent because it writes to the check boxes created there.
			setSettings(ResultsReportBuilder.DefaultReportSettings, reportOptions);
			updateEnables();
		}

		void setEnabled(CheckBox checkBox, bool enabled)
		{
			checkBox.Enabled = enabled;
			// Besides disabling the box, its text is drawn in the inactive colour so unexposed
			// sections look unavailable.
			checkBox.ForeColor = enabled ? SystemColors.ControlText : SystemColors.InactiveCaption;
		}

		void updateEnables()
		{
			ExpInfoExposer.ExposeOptions exposeOptions = reportOptions.ExposeOptions;

			// The graph group is usable only if Graphs is both checked and exposed; for example,
			// checked with exposeOptions.Graphs false gives a disabled group.
			bool graphsEnabled = checkBoxGraphs.Checked && exposeOptions.Graphs;
			UIUtil.setEnabledRecursive(groupBoxGraphs, graphsEnabled);
			// This runs after the recursive enable, so the one-graph-per-signal option stays
			// disabled even when the group is enabled.
			radioButtonOneGraphPerSignal.Enabled = false;

			
			setEnabled(checkBoxSummary, exposeOptions.Summary);
			setEnabled(checkBoxGeneralExperimentInfo, exposeOptions.GeneralExperimentInfo);
			setEnabled(checkBoxSampleInfo, exposeOptions.SampleInfo);
			setEnabled(checkBoxAdministrative, exposeOptions.Administrative);
			setEnabled(checkBoxWizardSettings, exposeOptions.WizardSettings);
			setEnabled(checkBoxDevices, exposeOptions.Devices);
			setEnabled(checkBoxGraphs, exposeOptions.Graphs);
		}

		public void setSettings(ResultsReportBuilder.ReportSettings settings, ResultsReportBuilder.ReportOptions reportOptions)
		{
			ExpInfoExposer.ExposeOptions exposeOptions = reportOptions.ExposeOptions;

			// Each box is ANDed with its expose flag, so a section the options hide starts
			// unchecked even if the defaults include it.
			checkBoxSummary.Checked = settings.includeSummary && exposeOptions.Summary;
			checkBoxGeneralExperimentInfo.Checked = settings.includeGeneralExperimentInfo && exposeOptions.GeneralExperimentInfo;
			checkBoxSampleInfo.Checked = settings.includeSampleInfo && exposeOptions.SampleInfo;
			checkBoxAdministrative.Checked = settings.includeAdministrative && exposeOptions.Administrative;
			checkBoxDevices.Checked = settings.includeDevices && exposeOptions.Devices;
			checkBoxWizardSettings.Checked = settings.includeWizardSettings && exposeOptions.WizardSettings;
			checkBoxGraphs.Checked = settings.includeGraphs && exposeOptions.Graphs;
		}

		/// <summary>
		/// Copies only the seven check boxes; the signal list and the graph radio buttons are not
		/// read into the result.
		/// </summary>
		public ResultsReportBuilder.ReportSettings getSettings()
		{
			ResultsReportBuilder.ReportSettings settings = new ResultsReportBuilder.ReportSettings();


			settings.includeSummary = checkBoxSummary.Checked;
			settings.includeGeneralExperimentInfo = checkBoxGeneralExperimentInfo.Checked;
			settings.includeSampleInfo = checkBoxSampleInfo.Checked;
			settings.includeAdministrative = checkBoxAdministrative.Checked;
			settings.includeDevices = checkBoxDevices.Checked;
			settings.includeWizardSettings = checkBoxWizardSettings.Checked;
			settings.includeGraphs = checkBoxGraphs.Checked;

			return settings;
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
		private void InitializeComponent()
		{
			this.checkBoxSummary = new System.Windows.Forms.CheckBox();
			this.checkBoxGeneralExperimentInfo = new System.Windows.Forms.CheckBox();
			this.checkBoxSampleInfo = new System.Windows.Forms.CheckBox();
			this.checkBoxAdministrative = new System.Windows.Forms.CheckBox();
			this.checkBoxWizardSettings = new System.Windows.Forms.CheckBox();
			this.checkBoxDevices = new System.Windows.Forms.CheckBox();
			this.checkBoxGraphs = new System.Windows.Forms.CheckBox();
			this.groupBoxGraphs = new System.Windows.Forms.GroupBox();
			this.radioButtonSignalGraph = new System.Windows.Forms.RadioButton();
			this.radioButtonOneGraphPerSignal = new System.Windows.Forms.RadioButton();
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.buttonOK = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.groupBoxGraphs.SuspendLayout();
			this.SuspendLayout();
			// 
			// checkBoxSummary
			// 
			this.checkBoxSummary.Location = new System.Drawing.Point(22, 100);
			this.checkBoxSummary.Name = "checkBoxSummary";
			this.checkBoxSummary.Size = new System.Drawing.Size(260, 24);
			this.checkBoxSummary.TabIndex = 0;
			this.checkBoxSummary.Text = "Summary";
			// 
			// checkBoxGeneralExperimentInfo
			// 
			this.checkBoxGeneralExperimentInfo.Location = new System.Drawing.Point(22, 120);
			this.checkBoxGeneralExperimentInfo.Name = "checkBoxGeneralExperimentInfo";
			this.checkBoxGeneralExperimentInfo.Size = new System.Drawing.Size(260, 24);
			this.checkBoxGeneralExperimentInfo.TabIndex = 1;
			this.checkBoxGeneralExperimentInfo.Text = "General Experiment Info";
			// 
			// checkBoxSampleInfo
			// 
			this.checkBoxSampleInfo.Location = new System.Drawing.Point(22, 142);
			this.checkBoxSampleInfo.Name = "checkBoxSampleInfo";
			this.checkBoxSampleInfo.Size = new System.Drawing.Size(388, 24);
			this.checkBoxSampleInfo.TabIndex = 2;
			this.checkBoxSampleInfo.Text = "Sample Info";
			// 
			// checkBoxAdministrative
			// 
			this.checkBoxAdministrative.Location = new System.Drawing.Point(22, 164);
			this.checkBoxAdministrative.Name = "checkBoxAdministrative";
			this.checkBoxAdministrative.Size = new System.Drawing.Size(388, 24);
			this.checkBoxAdministrative.TabIndex = 3;
			this.checkBoxAdministrative.Text = "Administrative";
			// 
			// checkBoxWizardSettings
			// 
			this.checkBoxWizardSettings.Location = new System.Drawing.Point(22, 186);
			this.checkBoxWizardSettings.Name = "checkBoxWizardSettings";
			this.checkBoxWizardSettings.Size = new System.Drawing.Size(388, 24);
			this.checkBoxWizardSettings.TabIndex = 4;
			this.checkBoxWizardSettings.Text = "Wizard Settings";
			// 
			// checkBoxDevices
			// 
			this.checkBoxDevices.ForeColor = System.Drawing.SystemColors.ControlText;
			this.checkBoxDevices.Location = new System.Drawing.Point(22, 208);
			this.checkBoxDevices.Name = "checkBoxDevices";
			this.checkBoxDevices.Size = new System.Drawing.Size(388, 24);
			this.checkBoxDevices.TabIndex = 5;
			this.checkBoxDevices.Text = "Devices";
			// 
			// checkBoxGraphs
			// 
			this.checkBoxGraphs.Location = new System.Drawing.Point(22, 230);
			this.checkBoxGraphs.Name = "checkBoxGraphs";
			this.checkBoxGraphs.Size = new System.Drawing.Size(64, 24);
			this.checkBoxGraphs.TabIndex = 6;
			this.checkBoxGraphs.Text = "Graphs";
			this.checkBoxGraphs.CheckedChanged += new System.EventHandler(this.checkBoxGraphs_CheckedChanged);
			// 
			// groupBoxGraphs
			// 
			this.groupBoxGraphs.Controls.AddRange(new System.Windows.Forms.Control[] {
																						 this.radioButtonSignalGraph,
																						 this.radioButtonOneGraphPerSignal});
			this.groupBoxGraphs.Location = new System.Drawing.Point(16, 236);
			this.groupBoxGraphs.Name = "groupBoxGraphs";
			this.groupBoxGraphs.Size = new System.Drawing.Size(382, 70);
			this.groupBoxGraphs.TabIndex = 7;
			this.groupBoxGraphs.TabStop = false;
			// 
			// radioButtonSignalGraph
			// 
			this.radioButtonSignalGraph.Location = new System.Drawing.Point(12, 38);
			this.radioButtonSignalGraph.Name = "radioButtonSignalGraph";
			this.radioButtonSignalGraph.Size = new System.Drawing.Size(336, 24);
			this.radioButtonSignalGraph.TabIndex = 1;
			this.radioButtonSignalGraph.Text = "All signals in a single graph";
			// 
			// radioButtonOneGraphPerSignal
			// 
			this.radioButtonOneGraphPerSignal.Location = new System.Drawing.Point(12, 16);
			this.radioButtonOneGraphPerSignal.Name = "radioButtonOneGraphPerSignal";
			this.radioButtonOneGraphPerSignal.Size = new System.Drawing.Size(350, 24);
			this.radioButtonOneGraphPerSignal.TabIndex = 0;
			this.radioButtonOneGraphPerSignal.Text = "One graph per signal";
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.Location = new System.Drawing.Point(22, 28);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(376, 49);
			this.checkedListBox1.TabIndex = 8;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(200, 12);
			this.label1.TabIndex = 9;
			this.label1.Text = "Select signals to include:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(12, 84);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(200, 14);
			this.label2.TabIndex = 10;
			this.label2.Text = "Select information to include:";
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(240, 320);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 11;
			this.buttonOK.Text = "OK";
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(320, 320);
			this.button2.Name = "button2";
			this.button2.TabIndex = 12;
			this.button2.Text = "Cancel";
			// 
			// ResultsReportForm
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(408, 355);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.button2,
																		  this.buttonOK,
																		  this.label2,
																		  this.label1,
																		  this.checkedListBox1,
																		  this.checkBoxGraphs,
																		  this.groupBoxGraphs,
																		  this.checkBoxDevices,
																		  this.checkBoxWizardSettings,
																		  this.checkBoxAdministrative,
																		  this.checkBoxSampleInfo,
																		  this.checkBoxGeneralExperimentInfo,
																		  this.checkBoxSummary});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ResultsReportForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Results Report";
			this.Load += new System.EventHandler(this.ResultsReportForm_Load);
			this.groupBoxGraphs.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private void ResultsReportForm_Load(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Keeps the graph group's enabled state in step with the Graphs box.
		/// </summary>
		private void checkBoxGraphs_CheckedChanged(object sender, System.EventArgs e)
		{
			updateEnables();
		}
	}
}
