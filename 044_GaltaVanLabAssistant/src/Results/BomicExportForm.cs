/*
 * Collects the options for exporting signals to numbered result files: a base name, the number of
 * files per channel, the signals to include, whether to use only main sections and subtract
 * baselines, and how to handle gaps. The constructor shortens the suggested base name, sets which
 * checkboxes are enabled, and fills the signal list. Changes to the list, the file count, the gap
 * mode or the main-section option update the displayed source and destination intervals. The
 * caller reads the properties and GetSelectedSignals once the dialog closes.
 */
using System;

using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Text;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Results 
{
	internal class BomicExportForm : GaltaVan.UI.TopLevelForm
	{
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label sourceIntervalLabel;
		private GaltaVan.UI.FormattedEdit samplingIntervalEdit;
		private System.Windows.Forms.CheckedListBox signalsList;
		private System.Windows.Forms.TextBox baseNameEdit;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.RadioButton rbInterpolate;
		private BomicExporter.SignalInfo[] signalInfos;
		private System.Windows.Forms.NumericUpDown numFilesUpDown;
		private System.Windows.Forms.CheckBox onlyMainSections;
		private System.Windows.Forms.RadioButton rbStartNew;
		private System.Windows.Forms.CheckBox subtractBaseline;
		/// <summary>
		/// Indices into signalInfos of the checked list items. Both UpdateSignalsList and
		/// signalsList_ItemCheck rebuild it.
		/// </summary>
		private int[] selectedSignals;
		/// <summary>
		/// True only if every signal has at least one main section and every main section has a
		/// BaselineFunction.
		/// </summary>
		private bool allHasBaseline;
		/// <summary>
		/// Holds the subtractBaseline choice while main-only mode is off, so that turning main-only
		/// mode back on restores it. It starts as true.
		/// </summary>
		private bool wantSubtractBaseline = true;

		internal BomicExportForm(string fileName,
			ResultsDocument resDoc,
			BomicExporter.SignalInfo[] signalInfos) {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.signalInfos = signalInfos;

			// Keeps at most six characters, for example "experiment01.dat" becomes "experi".
			string baseName = System.IO.Path.GetFileNameWithoutExtension(fileName);
			if (baseName.Length > 6) {
				baseName = baseName.Substring(0, 6);
			}
			baseNameEdit.Text = baseName;

			UpdateMainAndBaselineButtons();
			UpdateSignalsList();
		}

		/// <summary>
		/// Rebuilds the list from signalInfos, showing only signals that have sections of the
		/// current kind (main or all). An item is checked if it was not shown before or was checked
		/// before, so newly shown signals start checked. On the first call the list is empty, so
		/// every shown signal is checked.
		/// </summary>
		private void UpdateSignalsList() {
			ArrayList prevCheckedList = new System.Collections.ArrayList();
			prevCheckedList.AddRange(signalsList.Items);

			ArrayList checkedList = new ArrayList();
			checkedList.AddRange(signalsList.CheckedItems);

			signalsList.BeginUpdate();

			signalsList.Items.Clear();
			for (int i = 0; i < signalInfos.Length; i++) {
				BomicExporter.SignalInfo signalInfo = signalInfos[i];
				if (onlyMainSections.Checked) {
					if (signalInfo.GetMainSections().Length > 0) {
						signalsList.Items.Add(signalInfos[i],
							!prevCheckedList.Contains(signalInfo) ||
							checkedList.Contains(signalInfo));
					}
				} else {
					if (signalInfo.GetSignalSections().Length > 0) {
						signalsList.Items.Add(signalInfos[i],
							!prevCheckedList.Contains(signalInfo) ||
							checkedList.Contains(signalInfo));
					}
				}
			}

			// Maps the checked items back to their positions in signalInfos, because hidden
			// signals make list positions differ from array positions.
			this.selectedSignals = new int[ signalsList.CheckedIndices.Count ];
			for (int i = 0; i < this.selectedSignals.Length; i++) {
				this.selectedSignals[i] = Array.IndexOf(signalInfos, signalsList.CheckedItems[i]);
			}
			
			signalsList.EndUpdate();

			UpdateDestInterval();
			UpdateSourceInterval();
		}

		/// <summary>
		/// If any signal has no main sections, the scan stops and both checkboxes are disabled. A
		/// missing baseline only ends the inner loop, but allHasBaseline stays false from then on.
		/// </summary>
		private void UpdateMainAndBaselineButtons() {
			bool hasMainSection = true;
			this.allHasBaseline = true;
			for (int i = 0; i < this.signalInfos.Length; i++) {
				BomicExporter.SignalInfo signalInfo = signalInfos[i];
				BomicExporter.SignalSection[] sections = signalInfo.GetMainSections();
				if (sections.Length == 0) {
					hasMainSection = false;
					this.allHasBaseline = false;
					break;
				}
				for (int sectionI = 0; sectionI < sections.Length;
					sectionI++) {
					if (sections[sectionI].BaselineFunction == null) {
						this.allHasBaseline = false;
						break;
					}
				}
			}
			onlyMainSections.Enabled = hasMainSection;
			subtractBaseline.Enabled = this.allHasBaseline;
			
		}

		/// <summary>
		/// Averages the per-signal mean sample spacing over the selected signals. In main-only
		/// mode, signals whose AveMainDelta is not Valid are skipped. For example, 2.4 and 3.8
		/// average to 3.1 and show as "~3 sec". If nothing counts, the label is hidden.
		/// </summary>
		private void UpdateSourceInterval() {
			double aveDelta = 0.0;
			int nAve = 0;
			for (int selIndex = 0; selIndex < selectedSignals.Length; selIndex++) {
				int sigIndex = selectedSignals[selIndex];
				BomicExporter.SignalInfo sigInfo = signalInfos[sigIndex];
				if (onlyMainSections.Checked) {
					DoubleEx sigAve = sigInfo.AveMainDelta;
					if (sigAve.Valid) {
						aveDelta += sigInfo.AveMainDelta.Value;
						nAve++;
					}
				} else {
					aveDelta += sigInfo.AveDelta;
					nAve++;
				}
			}
			if (nAve > 0) {
				sourceIntervalLabel.Text = String.Format(
					"(source interval ~{0:#} sec)",
					aveDelta / nAve);
				sourceIntervalLabel.Visible = true;
			} else {
				sourceIntervalLabel.Visible = false;
			}
		}

		/// <summary>
		/// Each file holds 512 points. With interpolation, the span from the first start to the
		/// last end is divided by all the points. Otherwise only the section durations are summed
		/// and divided by points minus one. For example, with 2 files and sections 0–500 and
		/// 600–1000, interpolation gives 1000/1024 ≈ 0.98 and the other mode gives 900/1023 ≈ 0.88.
		/// The results are averaged over signals that have sections.
		/// </summary>
		private void UpdateDestInterval() {
			int filePointsCount = (int)numFilesUpDown.Value * 512;

			double totalInterval = 0;
			int nSignals = 0;

			for (int selIndex = 0; selIndex < selectedSignals.Length; selIndex++) {
				int sigIndex = selectedSignals[selIndex];
				BomicExporter.SignalInfo sigInfo = signalInfos[sigIndex];

				BomicExporter.SignalSection[] sections;
				if (onlyMainSections.Checked) {
					sections = sigInfo.GetMainSections();
				} else {
					sections = sigInfo.GetSignalSections();
				}
				if (sections.Length > 0) {
					if (rbInterpolate.Checked) {
						totalInterval += (sections[sections.Length - 1].EndTime
							- sections[0].StartTime) / filePointsCount;
						nSignals++;
					} else {
						double totTime = 0;
						for (int i = 0; i < sections.Length; i++) {
							totTime += sections[i].EndTime - sections[i].StartTime;
						}
						totalInterval += totTime / (filePointsCount-1);
						nSignals++;
					}
				}
			}

			if (nSignals > 0) {
				samplingIntervalEdit.Value = totalInterval / nSignals;
			} else {
				// No selected signal has sections, so no interval can be shown.
				samplingIntervalEdit.Undefined = true;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if(disposing && components != null) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		public String BaseName {
			get { return this.baseNameEdit.Text; }
		}

		/// <summary>
		/// Returns the internal array itself, not a copy.
		/// </summary>
		public int[] GetSelectedSignals() {
			return this.selectedSignals;
		}

		internal bool OnlyMainSections {
			get { return this.onlyMainSections.Checked; }
		}

		internal bool SubtractBaseline {
			get { return this.subtractBaseline.Checked; }
		}

		internal bool NewFileOnGap {
			get { return this.rbStartNew.Checked; }
		}

		internal int WantedFilesCount {
			// The control limits this value to the range 1 to 26.
			get { return (int)this.numFilesUpDown.Value;}
		}
				
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.browseButton = new System.Windows.Forms.Button();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.sourceIntervalLabel = new System.Windows.Forms.Label();
			this.samplingIntervalEdit = new GaltaVan.UI.FormattedEdit();
			this.label6 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.numFilesUpDown = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.baseNameEdit = new System.Windows.Forms.TextBox();
			this.signalsList = new System.Windows.Forms.CheckedListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.onlyMainSections = new System.Windows.Forms.CheckBox();
			this.subtractBaseline = new System.Windows.Forms.CheckBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.rbStartNew = new System.Windows.Forms.RadioButton();
			this.rbInterpolate = new System.Windows.Forms.RadioButton();
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numFilesUpDown)).BeginInit();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(420, 330);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 41;
			this.cancelButton.Text = "Cancel";
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(340, 330);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 40;
			this.okButton.Text = "OK";
			// 
			// checkBox1
			// 
			this.checkBox1.Location = new System.Drawing.Point(20, 258);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(226, 24);
			this.checkBox1.TabIndex = 39;
			this.checkBox1.Text = "Add exported files to Bomic directory file";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.browseButton);
			this.groupBox1.Controls.Add(this.textBox2);
			this.groupBox1.Location = new System.Drawing.Point(10, 264);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(486, 56);
			this.groupBox1.TabIndex = 38;
			this.groupBox1.TabStop = false;
			// 
			// browseButton
			// 
			this.browseButton.Enabled = false;
			this.browseButton.Location = new System.Drawing.Point(402, 20);
			this.browseButton.Name = "browseButton";
			this.browseButton.TabIndex = 1;
			this.browseButton.Text = "Browse...";
			// 
			// textBox2
			// 
			this.textBox2.Enabled = false;
			this.textBox2.Location = new System.Drawing.Point(10, 22);
			this.textBox2.Name = "textBox2";
			this.textBox2.Size = new System.Drawing.Size(388, 20);
			this.textBox2.TabIndex = 0;
			this.textBox2.Text = "";
			// 
			// sourceIntervalLabel
			// 
			this.sourceIntervalLabel.Location = new System.Drawing.Point(278, 66);
			this.sourceIntervalLabel.Name = "sourceIntervalLabel";
			this.sourceIntervalLabel.Size = new System.Drawing.Size(156, 18);
			this.sourceIntervalLabel.TabIndex = 37;
			this.sourceIntervalLabel.Text = "(source interval ~3 sec)";
			// 
			// samplingIntervalEdit
			// 
			this.samplingIntervalEdit.EditColor = System.Drawing.SystemColors.Control;
			this.samplingIntervalEdit.Format = "# s";
			this.samplingIntervalEdit.Location = new System.Drawing.Point(208, 64);
			this.samplingIntervalEdit.Name = "samplingIntervalEdit";
			this.samplingIntervalEdit.ParsePrefix = false;
			this.samplingIntervalEdit.ReadOnly = true;
			this.samplingIntervalEdit.Size = new System.Drawing.Size(62, 20);
			this.samplingIntervalEdit.TabIndex = 36;
			this.samplingIntervalEdit.Undefined = false;
			this.samplingIntervalEdit.Value = 5;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(10, 66);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(158, 18);
			this.label6.TabIndex = 35;
			this.label6.Text = "Average sampling interval:";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(278, 36);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(156, 26);
			this.label5.TabIndex = 34;
			this.label5.Text = "(adding extension .A for first, .B for second etc.)";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 42);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(184, 18);
			this.label4.TabIndex = 33;
			this.label4.Text = "Number of files per channel:";
			// 
			// numFilesUpDown
			// 
			this.numFilesUpDown.Location = new System.Drawing.Point(208, 38);
			this.numFilesUpDown.Maximum = new System.Decimal(new int[] {
																		   26,
																		   0,
																		   0,
																		   0});
			this.numFilesUpDown.Minimum = new System.Decimal(new int[] {
																		   1,
																		   0,
																		   0,
																		   0});
			this.numFilesUpDown.Name = "numFilesUpDown";
			this.numFilesUpDown.Size = new System.Drawing.Size(62, 20);
			this.numFilesUpDown.TabIndex = 32;
			this.numFilesUpDown.Value = new System.Decimal(new int[] {
																		  1,
																		  0,
																		  0,
																		  0});
			this.numFilesUpDown.ValueChanged += new System.EventHandler(this.numFilesUpDown_ValueChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(278, 14);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(200, 23);
			this.label3.TabIndex = 31;
			this.label3.Text = "(channel number will be appended)";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 98);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(140, 14);
			this.label2.TabIndex = 30;
			this.label2.Text = "Select signals to include:";
			// 
			// baseNameEdit
			// 
			this.baseNameEdit.Location = new System.Drawing.Point(184, 10);
			this.baseNameEdit.Name = "baseNameEdit";
			this.baseNameEdit.Size = new System.Drawing.Size(86, 20);
			this.baseNameEdit.TabIndex = 29;
			this.baseNameEdit.Text = "";
			// 
			// signalsList
			// 
			this.signalsList.CheckOnClick = true;
			this.signalsList.Location = new System.Drawing.Point(10, 116);
			this.signalsList.Name = "signalsList";
			this.signalsList.Size = new System.Drawing.Size(260, 139);
			this.signalsList.TabIndex = 28;
			this.signalsList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.signalsList_ItemCheck);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 12);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(152, 18);
			this.label1.TabIndex = 27;
			this.label1.Text = "Base filename (max 6 chars):";
			// 
			// onlyMainSections
			// 
			this.onlyMainSections.Enabled = false;
			this.onlyMainSections.Location = new System.Drawing.Point(286, 218);
			this.onlyMainSections.Name = "onlyMainSections";
			this.onlyMainSections.Size = new System.Drawing.Size(212, 16);
			this.onlyMainSections.TabIndex = 43;
			this.onlyMainSections.Text = "Only include data from main sections";
			this.onlyMainSections.CheckedChanged += new System.EventHandler(this.onlyMainSections_CheckedChanged);
			// 
			// subtractBaseline
			// 
			this.subtractBaseline.Enabled = false;
			this.subtractBaseline.Location = new System.Drawing.Point(286, 238);
			this.subtractBaseline.Name = "subtractBaseline";
			this.subtractBaseline.Size = new System.Drawing.Size(156, 16);
			this.subtractBaseline.TabIndex = 44;
			this.subtractBaseline.Text = "Subtract baseline";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.rbStartNew);
			this.groupBox2.Controls.Add(this.rbInterpolate);
			this.groupBox2.Location = new System.Drawing.Point(284, 112);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(210, 80);
			this.groupBox2.TabIndex = 45;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Gaps";
			// 
			// rbStartNew
			// 
			this.rbStartNew.Location = new System.Drawing.Point(10, 40);
			this.rbStartNew.Name = "rbStartNew";
			this.rbStartNew.Size = new System.Drawing.Size(198, 28);
			this.rbStartNew.TabIndex = 1;
			this.rbStartNew.Text = "Start new file after gap (may produce more files than requested)";
			// 
			// rbInterpolate
			// 
			this.rbInterpolate.Checked = true;
			this.rbInterpolate.Location = new System.Drawing.Point(10, 20);
			this.rbInterpolate.Name = "rbInterpolate";
			this.rbInterpolate.Size = new System.Drawing.Size(180, 16);
			this.rbInterpolate.TabIndex = 0;
			this.rbInterpolate.TabStop = true;
			this.rbInterpolate.Text = "Interpolate signal over gap";
			this.rbInterpolate.CheckedChanged += new System.EventHandler(this.rbInterpolate_CheckedChanged);
			// 
			// BomicExportForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(502, 364);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.subtractBaseline);
			this.Controls.Add(this.onlyMainSections);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.checkBox1);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.sourceIntervalLabel);
			this.Controls.Add(this.samplingIntervalEdit);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.numFilesUpDown);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.baseNameEdit);
			this.Controls.Add(this.signalsList);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BomicExportForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Export Bomic generic (1-3-02) to Bomic Results Files";
			this.groupBox1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numFilesUpDown)).EndInit();
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void numFilesUpDown_ValueChanged(object sender, System.EventArgs e) {
			this.UpdateDestInterval();
		}

		private void rbInterpolate_CheckedChanged(object sender,
			System.EventArgs e) {
			this.UpdateDestInterval();
		}

		/// <summary>
		/// The list is rebuilt first because the main-only filter changes which signals are shown.
		/// Baseline subtraction is offered only in main-only mode, and only when allHasBaseline is
		/// true.
		/// </summary>
		private void onlyMainSections_CheckedChanged(object sender,
			System.EventArgs e) {
			this.UpdateSignalsList();

			if (this.onlyMainSections.Checked) {
				if(this.allHasBaseline) {
					this.subtractBaseline.Enabled = true;
					this.subtractBaseline.Checked = wantSubtractBaseline;
				}
			} else {
				this.wantSubtractBaseline = this.subtractBaseline.Checked;
				this.subtractBaseline.Checked = false;
				this.subtractBaseline.Enabled = false;
			}
		}

		/// <summary>
		/// ItemCheck fires before the item's check state changes, so GetItemChecked still reports
		/// the old value for e.Index. The new state comes from e.NewValue instead.
		/// </summary>
		private void signalsList_ItemCheck(object sender,
			System.Windows.Forms.ItemCheckEventArgs e) {
			bool[] selGarr= new bool[signalsList.Items.Count];
			
			int count = 0;
			for (int i = 0; i < signalsList.Items.Count; i++) {
				if (e.Index == i) {
					if (e.NewValue  == CheckState.Checked) {
						selGarr[i] = true;
						count++;
					}
				}
				else if (signalsList.GetItemChecked(i)) {
					selGarr[i] = true;
					count++;
				}
			}
			// The stored values are indices into signalInfos, not positions in the visible list.
			selectedSignals = new Int32[count];
			int index = 0;
			for (int i = 0; i < selGarr.Length; i++) {
				if (selGarr[i]) {
					selectedSignals[index++] = Array.IndexOf(signalInfos, signalsList.Items[i]);
				}
			}

			// The selection changed, so both interval displays are recomputed.
			this.UpdateSourceInterval();
			this.UpdateDestInterval();
		}
	}
}
