/*
 * Lets the user pick a results document as the source, and optionally a second one as a reference.
 * Each dataset is scanned for heat-flow columns and temperature columns, which fill the combo
 * boxes, and the results analyser reads the chosen columns back through the internal properties
 * when it builds the report. Loading either document follows the reference-experiment link stored
 * in its settings to fill the other side, but only when that side's file name box is still empty.
 * After every load, checkbox change or radio change, the update methods recompute which controls
 * are enabled and whether Generate report can be pressed.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Documents;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Report;
using CalorimetryCommon;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity
{
	public class HeatCapacityForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Pairs a dataset path, joined with dots by combineKeys, with a column key inside the
		/// table at that path. SetList resolves both through the DataSet to build the display text.
		/// </summary>
		public class TableColumn {
			public string path;
			public string columnName;
			public TableColumn(string path, string columnName) {
				this.path = path;
				this.columnName = columnName;
			}
	  }
		/// <summary>
		/// temperatureColumnName is the one temperature column found in the same table. It is null
		/// when that table has zero or several candidates.
		/// </summary>
		public class HeatAndTempTableColumn : TableColumn {
			public string temperatureColumnName;
			public HeatAndTempTableColumn(string path, string columnName, string temperatureColumnName) : base(path, columnName) {
				this.temperatureColumnName = temperatureColumnName;
			}
		}


		private HeatCapacityResultsAnalyser resultsAnalyser;
		private HeatCapacityAnalysisData heatCapacityAnalysisData;

		/// <summary>
		/// These arrays run parallel to the combo box items, because SetList adds items in array
		/// order, so item i of heatflowList is heatflowColumns[i]. They start empty so the update
		/// methods can run before any document is loaded.
		/// </summary>
		HeatAndTempTableColumn[] heatflowColumns = new HeatAndTempTableColumn[0];
		TableColumn[] temperatureColumns = new TableColumn[0];

		/// <summary>
		/// Reference-side counterparts of the source arrays, indexed the same way as
		/// referenceHeatflowList and referenceTemperatureList.
		/// </summary>
		HeatAndTempTableColumn[] referenceHeatflowColumns = new HeatAndTempTableColumn[0];
		TableColumn[] referenceTemperatureColumns = new TableColumn[0];

		/// <summary>
		/// SetSourceDoc and SetReferenceDoc assign each document together with its file and root
		/// dataset. On a failed load they null the document and dataset but leave the file field as
		/// it was.
		/// </summary>
		private IDocument sourceDocument;
		internal AbstractFile sourceFile;
		internal DataSet currentDataSet;
		private IDocument referenceDocument;
		internal AbstractFile referenceSourceFile;
		internal DataSet referenceCurrentDataSet;

		private System.Windows.Forms.GroupBox sourceDataGroup;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox edit2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.ComboBox fileNameList;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.RadioButton radioButton1;
		private System.Windows.Forms.Button doneButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.ComboBox reportList;
		private System.Windows.Forms.Label reportLabel;
		private System.Windows.Forms.Button browseReferenceButton;
		private System.Windows.Forms.ComboBox heatflowList;
		private System.Windows.Forms.ComboBox temperatureList;
		private System.Windows.Forms.ComboBox referenceFileNameList;
		private System.Windows.Forms.ComboBox referenceTemperatureList;
		private System.Windows.Forms.ComboBox referenceHeatflowList;
		private System.Windows.Forms.CheckBox checkBoxReference;
		private System.Windows.Forms.RadioButton radioButtonUseSeparateTemperatures;
		private System.Windows.Forms.RadioButton radioButtonReferenceUseSeparateTemperatures;
		private System.Windows.Forms.GroupBox groupBoxReference;
		private System.Windows.Forms.GroupBox groupBoxSubtraction;
		private System.Windows.Forms.RadioButton radioButtonSubAtTime;
		private System.Windows.Forms.RadioButton radioButtonUseAssociatedTemperatures;
		private System.Windows.Forms.RadioButton radioButtonReferenceUseAssociatedTemperatures;
		private System.Windows.Forms.CheckBox checkBoxFilterTemperatures;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		/// <summary>
		/// Compared against the raw unit string of a column in IsTemperatureColumn.
		/// </summary>
		string celciusStr = Unit.CELCIUS.GetSymbolString(false);

		/// <summary>
		/// The update calls come after InitializeComponent because they read control state. With
		/// empty column arrays and the reference box unchecked, Done and all reference controls
		/// start disabled.
		/// </summary>
		public HeatCapacityForm(HeatCapacityResultsAnalyser resultsAnalyser, HeatCapacityAnalysisData heatCapacityAnalysisData) {
			this.resultsAnalyser = resultsAnalyser;
			this.heatCapacityAnalysisData = heatCapacityAnalysisData;
			InitializeComponent();

			DisplayStateTracker.TrackForm(this);

			updateDoneEnable();
			updateReferenceEnable();
			updateTemperatureChoiceSet();
			updateReferenceTemperatureChoiceSet();
		}
		/// <summary>
		/// Loads the source, then fills the reference from the source's stored link only when the
		/// reference file box is empty. This is the same sequence as browseButton_Click.
		/// </summary>
		internal IDocument SourceDocument {
			get { return sourceDocument; }
			set {
				if (SetSourceDoc(value, false)) {
					IDocument referenceDoc = getReferenceExperiment(currentDataSet);
					if (referenceDoc != null) {
						SetReferenceDoc(referenceDoc, true);
					}
				}
			}
		}
		/// <summary>
		/// Loads the reference, then reads the same settings key from the reference's data to fill
		/// the source, again only when the source file box is empty.
		/// </summary>
		internal IDocument ReferenceDocument {
			get { return referenceDocument; }
			set {
				if (SetReferenceDoc(value, false)) {
					IDocument document = getReferenceExperiment(referenceCurrentDataSet);
					if (document != null) {
						SetSourceDoc(document, true);
					}
				}
			}
		}

		internal bool UseReference {
			get {
				return checkBoxReference.Checked;
			}
		}

		internal bool SubtractByTime {
			get {
				return radioButtonSubAtTime.Checked;
			}
		}

		internal bool FilterTemperatureData {
			get {
				return checkBoxFilterTemperatures.Checked;
			}
		}

		/// <summary>
		/// Returns null when nothing is selected. For example, SetList on an empty column array
		/// leaves SelectedIndex at -1 after Clear.
		/// </summary>
		internal TableColumn HeatflowColumn {
			get {
				int index = heatflowList.SelectedIndex;
				if (index < 0)
					return null;

				return heatflowColumns[index];
			}
		}

		/// <summary>
		/// When associated temperatures are chosen, a new TableColumn is built from the heatflow
		/// entry's path and its temperatureColumnName. Done is enabled only when CanCalculate
		/// passes, which requires this radio to be enabled, and that happens only while the
		/// selected heatflow entry has a temperature column.
		/// </summary>
		internal TableColumn TemperatureColumn {
			get {
				if (radioButtonUseAssociatedTemperatures.Checked) {
					HeatAndTempTableColumn heatAndTempColumn = (HeatAndTempTableColumn)HeatflowColumn;
					return new TableColumn(heatAndTempColumn.path, heatAndTempColumn.temperatureColumnName);
				}

				int index = temperatureList.SelectedIndex;
				if (index < 0)
					return null;

				return temperatureColumns[index];
			}
		}

		internal TableColumn ReferenceHeatflowColumn {
			get {
				int index = referenceHeatflowList.SelectedIndex;
				if (index < 0)
					return null;

				return referenceHeatflowColumns[index];
			}
		}

		/// <summary>
		/// Same rule as TemperatureColumn, applied to the reference lists.
		/// </summary>
		internal TableColumn ReferenceTemperatureColumn {
			get {
				if (radioButtonReferenceUseAssociatedTemperatures.Checked) {
					HeatAndTempTableColumn heatAndTempColumn = (HeatAndTempTableColumn)ReferenceHeatflowColumn;
					return new TableColumn(heatAndTempColumn.path, heatAndTempColumn.temperatureColumnName);
				}

				int index = referenceTemperatureList.SelectedIndex;
				if (index < 0)
					return null;

				return referenceTemperatureColumns[index];
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if (disposing) {
				if(components != null) {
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
			this.sourceDataGroup = new System.Windows.Forms.GroupBox();
			this.temperatureList = new System.Windows.Forms.ComboBox();
			this.radioButtonUseSeparateTemperatures = new System.Windows.Forms.RadioButton();
			this.radioButtonUseAssociatedTemperatures = new System.Windows.Forms.RadioButton();
			this.label3 = new System.Windows.Forms.Label();
			this.edit2 = new System.Windows.Forms.TextBox();
			this.heatflowList = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.browseButton = new System.Windows.Forms.Button();
			this.fileNameList = new System.Windows.Forms.ComboBox();
			this.browseReferenceButton = new System.Windows.Forms.Button();
			this.referenceFileNameList = new System.Windows.Forms.ComboBox();
			this.groupBoxReference = new System.Windows.Forms.GroupBox();
			this.referenceTemperatureList = new System.Windows.Forms.ComboBox();
			this.radioButtonReferenceUseSeparateTemperatures = new System.Windows.Forms.RadioButton();
			this.radioButtonReferenceUseAssociatedTemperatures = new System.Windows.Forms.RadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.referenceHeatflowList = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.groupBoxSubtraction = new System.Windows.Forms.GroupBox();
			this.radioButtonSubAtTime = new System.Windows.Forms.RadioButton();
			this.radioButton1 = new System.Windows.Forms.RadioButton();
			this.doneButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.reportList = new System.Windows.Forms.ComboBox();
			this.reportLabel = new System.Windows.Forms.Label();
			this.checkBoxReference = new System.Windows.Forms.CheckBox();
			this.checkBoxFilterTemperatures = new System.Windows.Forms.CheckBox();
			this.sourceDataGroup.SuspendLayout();
			this.groupBoxReference.SuspendLayout();
			this.groupBoxSubtraction.SuspendLayout();
			this.SuspendLayout();
			// 
			// sourceDataGroup
			// 
			this.sourceDataGroup.Controls.Add(this.temperatureList);
			this.sourceDataGroup.Controls.Add(this.radioButtonUseSeparateTemperatures);
			this.sourceDataGroup.Controls.Add(this.radioButtonUseAssociatedTemperatures);
			this.sourceDataGroup.Controls.Add(this.label3);
			this.sourceDataGroup.Controls.Add(this.edit2);
			this.sourceDataGroup.Controls.Add(this.heatflowList);
			this.sourceDataGroup.Controls.Add(this.label1);
			this.sourceDataGroup.Location = new System.Drawing.Point(8, 20);
			this.sourceDataGroup.Name = "sourceDataGroup";
			this.sourceDataGroup.Size = new System.Drawing.Size(640, 116);
			this.sourceDataGroup.TabIndex = 5;
			this.sourceDataGroup.TabStop = false;
			this.sourceDataGroup.Text = "Source";
			// 
			// temperatureList
			// 
			this.temperatureList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.temperatureList.Location = new System.Drawing.Point(184, 84);
			this.temperatureList.Name = "temperatureList";
			this.temperatureList.Size = new System.Drawing.Size(442, 21);
			this.temperatureList.TabIndex = 10;
			this.temperatureList.TextChanged += new System.EventHandler(this.anythingChanged);
			// 
			// radioButtonUseSeparateTemperatures
			// 
			this.radioButtonUseSeparateTemperatures.Location = new System.Drawing.Point(10, 82);
			this.radioButtonUseSeparateTemperatures.Name = "radioButtonUseSeparateTemperatures";
			this.radioButtonUseSeparateTemperatures.Size = new System.Drawing.Size(182, 24);
			this.radioButtonUseSeparateTemperatures.TabIndex = 9;
			this.radioButtonUseSeparateTemperatures.Text = "Use separate temperature data:";
			this.radioButtonUseSeparateTemperatures.CheckedChanged += new System.EventHandler(this.radioButtonUseSeparateTemperatures_CheckedChanged);
			// 
			// radioButtonUseAssociatedTemperatures
			// 
			this.radioButtonUseAssociatedTemperatures.Checked = true;
			this.radioButtonUseAssociatedTemperatures.Location = new System.Drawing.Point(10, 58);
			this.radioButtonUseAssociatedTemperatures.Name = "radioButtonUseAssociatedTemperatures";
			this.radioButtonUseAssociatedTemperatures.Size = new System.Drawing.Size(170, 20);
			this.radioButtonUseAssociatedTemperatures.TabIndex = 8;
			this.radioButtonUseAssociatedTemperatures.TabStop = true;
			this.radioButtonUseAssociatedTemperatures.Text = "Use associated temperatures";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(560, 34);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(26, 14);
			this.label3.TabIndex = 7;
			this.label3.Text = "Unit";
			// 
			// edit2
			// 
			this.edit2.BackColor = System.Drawing.SystemColors.Control;
			this.edit2.Location = new System.Drawing.Point(586, 30);
			this.edit2.Name = "edit2";
			this.edit2.ReadOnly = true;
			this.edit2.Size = new System.Drawing.Size(38, 20);
			this.edit2.TabIndex = 5;
			this.edit2.Text = "W/g";
			// 
			// heatflowList
			// 
			this.heatflowList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.heatflowList.Location = new System.Drawing.Point(102, 30);
			this.heatflowList.Name = "heatflowList";
			this.heatflowList.Size = new System.Drawing.Size(446, 21);
			this.heatflowList.TabIndex = 2;
			this.heatflowList.TextChanged += new System.EventHandler(this.anythingChanged);
			this.heatflowList.SelectedIndexChanged += new System.EventHandler(this.heatflowList_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 18);
			this.label1.TabIndex = 0;
			this.label1.Text = "Heatflow data:";
			// 
			// browseButton
			// 
			this.browseButton.Location = new System.Drawing.Point(530, 14);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new System.Drawing.Size(104, 23);
			this.browseButton.TabIndex = 7;
			this.browseButton.Text = "Browse...";
			this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
			// 
			// fileNameList
			// 
			this.fileNameList.Location = new System.Drawing.Point(110, 14);
			this.fileNameList.Name = "fileNameList";
			this.fileNameList.Size = new System.Drawing.Size(406, 21);
			this.fileNameList.TabIndex = 6;
			this.fileNameList.TextChanged += new System.EventHandler(this.anythingChanged);
			// 
			// browseReferenceButton
			// 
			this.browseReferenceButton.Location = new System.Drawing.Point(530, 144);
			this.browseReferenceButton.Name = "browseReferenceButton";
			this.browseReferenceButton.Size = new System.Drawing.Size(104, 23);
			this.browseReferenceButton.TabIndex = 10;
			this.browseReferenceButton.Text = "Browse...";
			this.browseReferenceButton.Click += new System.EventHandler(this.browseReferenceButton_Click);
			// 
			// referenceFileNameList
			// 
			this.referenceFileNameList.Location = new System.Drawing.Point(110, 146);
			this.referenceFileNameList.Name = "referenceFileNameList";
			this.referenceFileNameList.Size = new System.Drawing.Size(406, 21);
			this.referenceFileNameList.TabIndex = 9;
			this.referenceFileNameList.TextChanged += new System.EventHandler(this.anythingChanged);
			// 
			// groupBoxReference
			// 
			this.groupBoxReference.Controls.Add(this.referenceTemperatureList);
			this.groupBoxReference.Controls.Add(this.radioButtonReferenceUseSeparateTemperatures);
			this.groupBoxReference.Controls.Add(this.radioButtonReferenceUseAssociatedTemperatures);
			this.groupBoxReference.Controls.Add(this.label2);
			this.groupBoxReference.Controls.Add(this.textBox1);
			this.groupBoxReference.Controls.Add(this.referenceHeatflowList);
			this.groupBoxReference.Controls.Add(this.label4);
			this.groupBoxReference.Location = new System.Drawing.Point(8, 150);
			this.groupBoxReference.Name = "groupBoxReference";
			this.groupBoxReference.Size = new System.Drawing.Size(640, 116);
			this.groupBoxReference.TabIndex = 8;
			this.groupBoxReference.TabStop = false;
			// 
			// referenceTemperatureList
			// 
			this.referenceTemperatureList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.referenceTemperatureList.Location = new System.Drawing.Point(186, 84);
			this.referenceTemperatureList.Name = "referenceTemperatureList";
			this.referenceTemperatureList.Size = new System.Drawing.Size(442, 21);
			this.referenceTemperatureList.TabIndex = 13;
			this.referenceTemperatureList.TextChanged += new System.EventHandler(this.anythingChanged);
			// 
			// radioButtonReferenceUseSeparateTemperatures
			// 
			this.radioButtonReferenceUseSeparateTemperatures.Location = new System.Drawing.Point(12, 82);
			this.radioButtonReferenceUseSeparateTemperatures.Name = "radioButtonReferenceUseSeparateTemperatures";
			this.radioButtonReferenceUseSeparateTemperatures.Size = new System.Drawing.Size(182, 24);
			this.radioButtonReferenceUseSeparateTemperatures.TabIndex = 12;
			this.radioButtonReferenceUseSeparateTemperatures.Text = "Use separate temperature data:";
			this.radioButtonReferenceUseSeparateTemperatures.CheckedChanged += new System.EventHandler(this.radioButtonReferenceUseSeparateTemperatures_CheckedChanged);
			// 
			// radioButtonReferenceUseAssociatedTemperatures
			// 
			this.radioButtonReferenceUseAssociatedTemperatures.Checked = true;
			this.radioButtonReferenceUseAssociatedTemperatures.Location = new System.Drawing.Point(12, 58);
			this.radioButtonReferenceUseAssociatedTemperatures.Name = "radioButtonReferenceUseAssociatedTemperatures";
			this.radioButtonReferenceUseAssociatedTemperatures.Size = new System.Drawing.Size(170, 20);
			this.radioButtonReferenceUseAssociatedTemperatures.TabIndex = 11;
			this.radioButtonReferenceUseAssociatedTemperatures.TabStop = true;
			this.radioButtonReferenceUseAssociatedTemperatures.Text = "Use associated temperatures";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(558, 34);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(26, 14);
			this.label2.TabIndex = 7;
			this.label2.Text = "Unit";
			// 
			// textBox1
			// 
			this.textBox1.BackColor = System.Drawing.SystemColors.Control;
			this.textBox1.Location = new System.Drawing.Point(584, 30);
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new System.Drawing.Size(38, 20);
			this.textBox1.TabIndex = 5;
			this.textBox1.Text = "W/g";
			// 
			// referenceHeatflowList
			// 
			this.referenceHeatflowList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.referenceHeatflowList.Location = new System.Drawing.Point(102, 30);
			this.referenceHeatflowList.Name = "referenceHeatflowList";
			this.referenceHeatflowList.Size = new System.Drawing.Size(446, 21);
			this.referenceHeatflowList.TabIndex = 2;
			this.referenceHeatflowList.TextChanged += new System.EventHandler(this.anythingChanged);
			this.referenceHeatflowList.SelectedIndexChanged += new System.EventHandler(this.referenceHeatflowList_SelectedIndexChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 32);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(80, 18);
			this.label4.TabIndex = 0;
			this.label4.Text = "Heatflow data:";
			// 
			// groupBoxSubtraction
			// 
			this.groupBoxSubtraction.Controls.Add(this.radioButtonSubAtTime);
			this.groupBoxSubtraction.Controls.Add(this.radioButton1);
			this.groupBoxSubtraction.Location = new System.Drawing.Point(8, 272);
			this.groupBoxSubtraction.Name = "groupBoxSubtraction";
			this.groupBoxSubtraction.Size = new System.Drawing.Size(322, 76);
			this.groupBoxSubtraction.TabIndex = 12;
			this.groupBoxSubtraction.TabStop = false;
			this.groupBoxSubtraction.Text = "Subtraction method";
			// 
			// radioButtonSubAtTime
			// 
			this.radioButtonSubAtTime.Enabled = false;
			this.radioButtonSubAtTime.Location = new System.Drawing.Point(12, 42);
			this.radioButtonSubAtTime.Name = "radioButtonSubAtTime";
			this.radioButtonSubAtTime.Size = new System.Drawing.Size(244, 24);
			this.radioButtonSubAtTime.TabIndex = 1;
			this.radioButtonSubAtTime.Text = "Subtract reference at same time";
			// 
			// radioButton1
			// 
			this.radioButton1.Checked = true;
			this.radioButton1.Location = new System.Drawing.Point(12, 18);
			this.radioButton1.Name = "radioButton1";
			this.radioButton1.Size = new System.Drawing.Size(280, 24);
			this.radioButton1.TabIndex = 0;
			this.radioButton1.TabStop = true;
			this.radioButton1.Text = "Subtract reference at same temperature";
			// 
			// doneButton
			// 
			this.doneButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.doneButton.Location = new System.Drawing.Point(478, 376);
			this.doneButton.Name = "doneButton";
			this.doneButton.Size = new System.Drawing.Size(110, 23);
			this.doneButton.TabIndex = 15;
			this.doneButton.Text = "Generate report";
			this.doneButton.Click += new System.EventHandler(this.doneButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(592, 376);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 14;
			this.cancelButton.Text = "Close";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// checkBox1
			// 
			this.checkBox1.Enabled = false;
			this.checkBox1.Location = new System.Drawing.Point(298, 376);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(146, 20);
			this.checkBox1.TabIndex = 18;
			this.checkBox1.Text = "Overwrite current report";
			// 
			// reportList
			// 
			this.reportList.Enabled = false;
			this.reportList.Items.AddRange(new object[] {
															"Simple binding analysis report",
															"Extensive binding analysis report"});
			this.reportList.Location = new System.Drawing.Point(88, 376);
			this.reportList.Name = "reportList";
			this.reportList.Size = new System.Drawing.Size(196, 21);
			this.reportList.TabIndex = 17;
			this.reportList.Text = "Simple heat capacity analysis report";
			// 
			// reportLabel
			// 
			this.reportLabel.Enabled = false;
			this.reportLabel.Location = new System.Drawing.Point(8, 378);
			this.reportLabel.Name = "reportLabel";
			this.reportLabel.Size = new System.Drawing.Size(90, 14);
			this.reportLabel.TabIndex = 16;
			this.reportLabel.Text = "Report template";
			// 
			// checkBoxReference
			// 
			this.checkBoxReference.Location = new System.Drawing.Point(20, 144);
			this.checkBoxReference.Name = "checkBoxReference";
			this.checkBoxReference.Size = new System.Drawing.Size(76, 24);
			this.checkBoxReference.TabIndex = 19;
			this.checkBoxReference.Text = "Reference";
			this.checkBoxReference.CheckedChanged += new System.EventHandler(this.checkBoxReference_CheckedChanged);
			// 
			// checkBoxFilterTemperatures
			// 
			this.checkBoxFilterTemperatures.Location = new System.Drawing.Point(18, 354);
			this.checkBoxFilterTemperatures.Name = "checkBoxFilterTemperatures";
			this.checkBoxFilterTemperatures.Size = new System.Drawing.Size(506, 16);
			this.checkBoxFilterTemperatures.TabIndex = 20;
			this.checkBoxFilterTemperatures.Text = "Filter temperature data";
			// 
			// HeatCapacityForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(672, 406);
			this.Controls.Add(this.checkBoxFilterTemperatures);
			this.Controls.Add(this.checkBoxReference);
			this.Controls.Add(this.checkBox1);
			this.Controls.Add(this.reportList);
			this.Controls.Add(this.reportLabel);
			this.Controls.Add(this.doneButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.groupBoxSubtraction);
			this.Controls.Add(this.browseReferenceButton);
			this.Controls.Add(this.referenceFileNameList);
			this.Controls.Add(this.groupBoxReference);
			this.Controls.Add(this.browseButton);
			this.Controls.Add(this.fileNameList);
			this.Controls.Add(this.sourceDataGroup);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "HeatCapacityForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Heat Capacity";
			this.sourceDataGroup.ResumeLayout(false);
			this.groupBoxReference.ResumeLayout(false);
			this.groupBoxSubtraction.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	
		/// <summary>
		/// Reference fields are checked only while the Reference box is ticked. For example, with
		/// no reference document loaded but the box ticked, this returns false.
		/// </summary>
		private bool CanCalculate() {
			if (currentDataSet == null)
				return false;

			if (heatflowList.Text.Length == 0)
				return false;

			if (radioButtonUseSeparateTemperatures.Checked && temperatureList.Text.Length == 0)
				return false;

			// The associated radio can stay checked while disabled, when the selected heatflow
			// table has no unique temperature column. This check blocks calculation in that state.
			if (radioButtonUseAssociatedTemperatures.Checked && !radioButtonUseAssociatedTemperatures.Enabled)
				return false;

			if (checkBoxReference.Checked) {
				if (referenceCurrentDataSet == null)
					return false;

				if (referenceHeatflowList.Text.Length == 0)
					return false;

				if (radioButtonReferenceUseSeparateTemperatures.Checked && referenceTemperatureList.Text.Length == 0)
					return false;

				if (radioButtonReferenceUseAssociatedTemperatures.Checked && !radioButtonReferenceUseAssociatedTemperatures.Enabled)
					return false;
			}

			return true;
		}

		private void updateDoneEnable() {
			bool enable = CanCalculate();

			// Enable or disable done button

			doneButton.Enabled = enable;
		}

		/// <summary>
		/// The blanket enable of the reference group and the subtraction group runs first.
		/// updateReferenceTemperatureChoiceSet then reapplies the finer per-control rules on top of
		/// it.
		/// </summary>
		private void updateReferenceEnable() {
			bool enable = checkBoxReference.Checked;

			UIUtil.setEnabledRecursive(groupBoxReference, enable);
			UIUtil.setEnabledRecursive(referenceFileNameList, enable);
			UIUtil.setEnabledRecursive(browseReferenceButton, enable);
			UIUtil.setEnabledRecursive(groupBoxSubtraction, enable);
			updateReferenceTemperatureChoiceSet();
		}
	
		/// <summary>
		/// The list is enabled only while Separate is chosen. Associated is enabled only if the
		/// selected heatflow entry carries a temperature column, and Separate only if any
		/// temperature columns were found.
		/// </summary>
		private void updateTemperatureChoiceSet() { 
			bool combobox = radioButtonUseSeparateTemperatures.Checked; 
			temperatureList.Enabled = combobox;

			// Update radio buttons enable/disable
			int index = heatflowList.SelectedIndex;
			bool heatAndTemp = false;
			if (index >= 0) {
				HeatAndTempTableColumn temperatureColumn = heatflowColumns[index];
				heatAndTemp = temperatureColumn.temperatureColumnName != null;
			}
			radioButtonUseAssociatedTemperatures.Enabled = heatAndTemp;
			radioButtonUseSeparateTemperatures.Enabled  = temperatureColumns.Length > 0;
		}

		/// <summary>
		/// Same rules as the source side, each one also ANDed with the Reference checkbox so
		/// nothing is enabled while it is unticked.
		/// </summary>
		private void updateReferenceTemperatureChoiceSet() { 
			bool referenceEnabled = checkBoxReference.Checked;

			bool combobox = radioButtonReferenceUseSeparateTemperatures.Checked && referenceEnabled; 
			referenceTemperatureList.Enabled = combobox;

			// Update radio buttons enable/disable
			int index = referenceHeatflowList.SelectedIndex;
			bool heatAndTemp = false;
			if (index >= 0) {
				HeatAndTempTableColumn temperatureColumn = referenceHeatflowColumns[index];
				heatAndTemp = temperatureColumn.temperatureColumnName != null;
			}
			radioButtonReferenceUseAssociatedTemperatures.Enabled = heatAndTemp && referenceEnabled;
			radioButtonReferenceUseSeparateTemperatures.Enabled = referenceTemperatureColumns.Length > 0 && referenceEnabled;
		}
	
		// --- Event listeners -----------------------------------------------
	
		private void doneButton_Click(object sender, EventArgs e) {
			// generateReport receives this form and reads its properties. Any exception is
			// reported through Unexpected.exception, and the form closes whether or not the report
			// was produced.
			try {
				ReportDocument reportDoc = resultsAnalyser.generateReport(this);

				ReportForm reportForm = new ReportForm(reportDoc);

				BaseUIProvider.DocumentFormShower.ShowDocumentForm(reportForm); 

			} catch(Exception ex) {
				Unexpected.exception(ex);
			}
			
			Close();
		}

		/// <summary>
		/// Each item reads "localized path [localized column name]". Selecting index 0 fires
		/// SelectedIndexChanged, so the heatflow lists refresh their temperature options. An empty
		/// array leaves the box disabled with no selection.
		/// </summary>
		private void SetList(ComboBox box, DataSet dataSet, TableColumn[] columns) {
			box.Items.Clear();
			for (int i = 0; i < columns.Length; i++)
				box.Items.Add(dataSet.getLocalizedPath(columns[i].path) + " [" +
						dataSet.getTable(columns[i].path).getLocalizedName(columns[i].columnName) + "]");

			if (columns.Length > 0)
				box.SelectedIndex = 0;

			box.Enabled = columns.Length > 0;
		}

		/// <summary>
		/// Worked examples: ("", "a") gives "a", ("a", "b") gives "a.b", and ("a", null) gives "a".
		/// </summary>
		private static string combineKeys(string baseKey, string key) {
			if (baseKey == null || baseKey.Length == 0)
				return key;

			if (key == null)
				return baseKey;

			return  baseKey + '.' + key;
		}

	
		/// <summary>
		/// Accepts FLOAT columns whose unit string is absent, whose string Unit.Create turns into
		/// null, or whose string equals the Celsius symbol exactly. Any other unit string is
		/// rejected.
		/// </summary>
		private bool IsTemperatureColumn(TableValue table, string columnName) {
			if (table.getColumnType(columnName).Type == GaltaVan.DataSets.DataType.FLOAT) {
				string columnUnitStr = table.getColumnUnit(columnName);
				Unit columnUnit = null;
				if (columnUnitStr != null)
					columnUnit = Unit.Create(columnUnitStr);

				if (columnUnit == null || columnUnitStr.Equals(celciusStr)) {
					return true;
				}
			}
			return false;
		}
	
		/// <summary>
		/// Visits only keys that have a localized name, and recurses into nested datasets with the
		/// extended base key. A DataSetException stops the walk at this level, but columns already
		/// added to the shared list are kept.
		/// </summary>
		private void findHeatflowColumns(DataSet dataSet, string baseKey, ArrayList columns) {
			try {
				KeyEnumerator paths = dataSet.enumerateKeys();
				while (paths.hasMoreKeys()) {
					string subKey = paths.nextKey();
					if (dataSet.getLocalizedName(subKey) != null) {
						Value subValue = dataSet.getValue(subKey);

						if (subValue.getType().Type == GaltaVan.DataSets.DataType.TABLE) {
							TableValue table = (TableValue)subValue;
							TableSectionsValue.tableHasSections(table);
							
							// Not very efficient, but gets the job done

							// Search for temperature column
							KeyEnumerator keys = table.enumerateKeys();
							// The table is scanned twice: this first pass counts temperature
							// candidates, and the second pass collects heat-flow columns.
							string temperatureKey = null;
							int temperatureCount = 0;
							while (keys.hasMoreKeys()) {
								string key = keys.nextKey();
								if (IsTemperatureColumn(table, key)) {
									temperatureKey = key;
									++temperatureCount;
								}
							}
							// Search continues
							if (temperatureCount != 1)
								temperatureKey = null;
							
							keys = table.enumerateKeys();
							while (keys.hasMoreKeys()) {
								string key = keys.nextKey();
								if (table.getColumnType(key).Type == GaltaVan.DataSets.DataType.FLOAT) {
									string columnUnitStr = table.getColumnUnit(key);
									Unit columnUnit = null;
									if (columnUnitStr != null)
										columnUnit = Unit.Create(columnUnitStr);

									// Counts as heat flow when the unit is absent, becomes null
									// through Unit.Create, or derives from WATT. A float column
									// with no unit therefore also counts toward the temperature
									// tally above.
									if (columnUnit == null || columnUnit.DerivedFrom(Unit.WATT)) {
										columns.Add(new HeatAndTempTableColumn(combineKeys(baseKey, subKey), key, temperatureKey));
										
									}
								}
							}
						} else if (subValue.getType().Type == GaltaVan.DataSets.DataType.DATASET) {
							findHeatflowColumns((DataSet)subValue, combineKeys(baseKey, subKey), columns);
						}
					}
				}
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}

		/// <summary>
		/// The whole recursive walk runs inside dataSet.Lock(1), and the results are then copied
		/// into a typed array.
		/// </summary>
		private HeatAndTempTableColumn[] findHeatflowColumns(DataSet dataSet) {
			ArrayList columns = new ArrayList();
			using (dataSet.Lock(1)) {
				findHeatflowColumns(dataSet, "", columns);
			}

			HeatAndTempTableColumn[] array = new HeatAndTempTableColumn[columns.Count]; 
			columns.CopyTo(array);

			return array;
		}
	
		/// <summary>
		/// Tables found in associates are skipped, so the separate-temperature list offers columns
		/// only from tables that do not already supply an associated temperature.
		/// </summary>
		private void findTemperatureColumns(DataSet dataSet, string baseKey, ArrayList columns, Hashtable associates) {
			try {
				KeyEnumerator paths = dataSet.enumerateKeys();
				while (paths.hasMoreKeys()) {
					string subKey = paths.nextKey();
					if (dataSet.getLocalizedName(subKey) != null) {
						Value subValue = dataSet.getValue(subKey);

						if (subValue.getType().Type == GaltaVan.DataSets.DataType.TABLE) {
							TableValue table = (TableValue)subValue;

							// The Hashtable indexer yields null for a missing key, so a null here
							// means this table is not in the set.
							if (associates[table] == null) {
								TableSectionsValue.tableHasSections(table);

								KeyEnumerator keys = table.enumerateKeys();
								while (keys.hasMoreKeys()) {
									string key = keys.nextKey();
									if (IsTemperatureColumn(table, key)) {
										columns.Add(new TableColumn(combineKeys(baseKey, subKey), key));
									}
								}
							}
						} else if (subValue.getType().Type == GaltaVan.DataSets.DataType.DATASET) {
							findTemperatureColumns((DataSet)subValue, combineKeys(baseKey, subKey), columns, associates);
						}
					}
				}
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}
		
		/// <summary>
		/// This must run after findHeatflowColumns, because the associates set is built from its
		/// result.
		/// </summary>
		private TableColumn[] findTemperatureColumns(DataSet dataSet, HeatAndTempTableColumn[] heatflowColumns) {
			ArrayList columns = new ArrayList();
			using (AcquiredLock l = dataSet.Lock(1)) {
				// Get tables with heatflow columns that already have an associated temperature column
				Hashtable associates = new Hashtable();
				for (int i = 0; i < heatflowColumns.Length; ++i) {
					if (heatflowColumns[i].temperatureColumnName != null) {
						TableValue table = dataSet.getTable(heatflowColumns[i].path);
						// Checked before Add because Hashtable.Add throws on a duplicate key, and
						// several heatflow columns can share one table.
						if (associates[table] == null)
							associates.Add(table, table);
					}
				}
			
				findTemperatureColumns(dataSet, "", columns, associates);	
			}
			TableColumn[] array = new TableColumn[columns.Count]; 
			columns.CopyTo(array);

			return array;
		}
	
		/// <summary>
		/// Returns null when the fixed settings key is missing, holds something other than a
		/// DocumentRootValue, or resolves to something other than a DocumentRootReference.
		/// </summary>
		private IDocument getReferenceExperiment(DataSet resultsData) {
			string referenceKey = "controllerData.settings.referenceExperiment";
			if (!resultsData.exists(referenceKey))
				return null;

			DocumentRootValue referenceRoot = resultsData.getValue(referenceKey)
					as DocumentRootValue;
			if (referenceRoot == null)
				return null;

			referenceRoot.Resolve(false, false);
			RootReference referenceReference = referenceRoot.RootReference;
			if (!(referenceReference is DocumentRootReference))
				return null;

			DocumentRootReference referenceDocRef = (DocumentRootReference)referenceReference;
			return referenceDocRef.Document;
		}

		/// <summary>
		/// With dontReplace set, a non-empty file name box wins and nothing changes. A
		/// non-ResultsDocument, including null, clears the document and dataset so CanCalculate
		/// fails, but it leaves the lists and file text as they were.
		/// </summary>
		private bool SetSourceDoc(IDocument doc, bool dontReplace) {
			if (dontReplace && fileNameList.Text.Length != 0)
				return false;

			if (doc is ResultsDocument) {

				ResultsDocument resultsDoc = (ResultsDocument)doc;

				sourceDocument = resultsDoc;

				sourceFile = resultsDoc.File;

				currentDataSet = resultsDoc.RootData;

				// Heatflow columns must be found first, because findTemperatureColumns uses them
				// to skip tables that already have an associated temperature column.
				heatflowColumns = findHeatflowColumns(currentDataSet);
				temperatureColumns = findTemperatureColumns(currentDataSet, heatflowColumns);
				
				// Set up list boxes
				SetList(heatflowList, currentDataSet, heatflowColumns);
				SetList(temperatureList, currentDataSet, temperatureColumns);
				
				// The date set has changed, update enable state of temperature radiobuttons
				radioButtonUseSeparateTemperatures.Enabled = temperatureColumns.Length > 0;

				// Setting Text fires TextChanged, which also calls updateDoneEnable through
				// anythingChanged.
				fileNameList.Text = doc.Name;

				updateDoneEnable();
				updateReferenceEnable();
				updateTemperatureChoiceSet();

				return true;
			}

			sourceDocument = null;
			currentDataSet = null;
			updateDoneEnable();
			return false;
		}

		/// <summary>
		/// Mirrors SetSourceDoc for the reference lists, the reference file box and the reference
		/// fields.
		/// </summary>
		private bool SetReferenceDoc(IDocument doc, bool dontReplace) {
			if (dontReplace && referenceFileNameList.Text.Length != 0)
				return false;

			if (doc is ResultsDocument) {
				ResultsDocument resultsDoc = (ResultsDocument)doc;

				referenceDocument = doc;

				referenceSourceFile = resultsDoc.File;

				referenceCurrentDataSet = resultsDoc.RootData;

				referenceHeatflowColumns = findHeatflowColumns(referenceCurrentDataSet);
				referenceTemperatureColumns = findTemperatureColumns(referenceCurrentDataSet, referenceHeatflowColumns);
				
				// Set up list boxes
				SetList(referenceHeatflowList, referenceCurrentDataSet, referenceHeatflowColumns);
				SetList(referenceTemperatureList, referenceCurrentDataSet, referenceTemperatureColumns);
				
				// The date set has changed, update enable state of temperature radiobuttons
				radioButtonReferenceUseSeparateTemperatures.Enabled = referenceTemperatureColumns.Length > 0;

				referenceFileNameList.Text = doc.Name;

				updateDoneEnable();
				updateReferenceEnable();
				updateReferenceTemperatureChoiceSet();

				return true;
			}

			referenceDocument = null;
			referenceCurrentDataSet = null;
			updateDoneEnable();
			return false;
		}
		
		/// <summary>
		/// The browser is limited to ResultsDocument. A false return from SetSourceDoc skips the
		/// link lookup, which would otherwise read a null currentDataSet.
		/// </summary>
		private void browseButton_Click(object sender, EventArgs e) {
			try {
				IDocument resultsDoc = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(this,
						new System.Type[] { typeof(ResultsDocument) }, "ResultsBrowser");
				if (SetSourceDoc(resultsDoc, false)) {
					IDocument referenceDoc = getReferenceExperiment(currentDataSet);
					if (referenceDoc != null) {
						SetReferenceDoc(referenceDoc, true);
					}
				}
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}
	
		/// <summary>
		/// Mirrors browseButton_Click, reading the stored link from the reference data to find a
		/// source.
		/// </summary>
		private void browseReferenceButton_Click(object sender, EventArgs e) {
			try {
				IDocument resultsDoc = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(this,
						new System.Type[] { typeof(ResultsDocument) }, "ResultsBrowser");
				if (SetReferenceDoc(resultsDoc, false)) {
					IDocument sourceDoc = getReferenceExperiment(referenceCurrentDataSet);
					if (sourceDoc != null) {
						SetSourceDoc(sourceDoc, true);
					}
				}
			} catch (DataSetException ex) {
				Unexpected.exception(ex);
			}
		}
	
		/// <summary>
		/// Hooked to TextChanged on the file boxes and on the column lists.
		/// </summary>
		private void anythingChanged(object sender, EventArgs e)
		{       
			updateDoneEnable();
		}

		/// <summary>
		/// Only the Separate radios have handlers. They share a group box with their Associated
		/// partner, so checking either radio of the pair fires this handler too.
		/// </summary>
		private void radioButtonUseSeparateTemperatures_CheckedChanged(object sender, EventArgs e) {
			updateTemperatureChoiceSet();
			updateDoneEnable();
		}

		private void radioButtonReferenceUseSeparateTemperatures_CheckedChanged(object sender, EventArgs e) {
			updateReferenceTemperatureChoiceSet();
			updateDoneEnable();
		}

		private void checkBoxReference_CheckedChanged(object sender, EventArgs e) {
			updateReferenceEnable();
			updateDoneEnable();
		}

		/// <summary>
		/// Done is refreshed separately through the TextChanged handler on the same list.
		/// </summary>
		private void heatflowList_SelectedIndexChanged(object sender, EventArgs e) {
			updateTemperatureChoiceSet();
		}

		private void referenceHeatflowList_SelectedIndexChanged(object sender, EventArgs e) {
			updateReferenceTemperatureChoiceSet();
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			// Cancel already carries DialogResult.Cancel. This handler closes the form explicitly.
			Close();
		}
	}
}
