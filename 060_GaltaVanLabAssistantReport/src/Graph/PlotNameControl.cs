/*
 * Edits how a plot is named across one or more data sets at once: either free text or a name built
 * from file, table, sample and curve parts, with a read-only preview of the resulting "name"
 * value. SetDataSet supplies the data sets and their ids. While the control is shown, it listens
 * to each set's "name" value so the preview follows changes; OnShow adds these subscriptions and
 * OnHide removes them. OnShow also loads the specified name and the assembled-name flag, then sets
 * which controls are enabled. Edits are written back through DataSetUtil.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Report.Graph {
	public class PlotNameControl : System.Windows.Forms.UserControl, IMultiDataSetProvider, IDisplayStateListener
	{
		private System.Windows.Forms.Label label1;
		private TaggedRadioButton radioAssembledName;
		private TaggedRadioButton radioSpecifiedName;
		private SubscriberCheckbox checkboxFilename;
		private RichTextSlimEdit editSpecifiedName;
		private SubscriberCheckbox checkboxCurvename;
		private SubscriberCheckbox checkboxSamplename;
		private SubscriberCheckbox checkboxTablename;
		private GaltaVan.UI.TaggedRadioButton radioOnlyFilename;
		private GaltaVan.UI.TaggedRadioButton radioFullPath;
		private SubscriberGroup groupAssembly;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private string[] ids;

		private GraphManipulator graphManipulator = null;
		private SubscriberCheckbox checkBoxShowInLegend;
		private SubscriberTextEdit previewEdit;

		/// <summary>
		/// This starts as an empty array rather than null, so UpdateSubscribers loops zero times if
		/// the control is shown before SetDataSet is called.
		/// </summary>
		private GaltaVan.DataSets.DataSet[] dataSets = new GaltaVan.DataSets.DataSet[0];
		/// <summary>
		/// This is true between OnShow and OnHide. It tells SetDataSet whether subscriptions must
		/// move to the new sets, and it keeps radioSpecifiedName_CheckedChanged from writing while
		/// values are being loaded.
		/// </summary>
		private bool isShown;

		/// <summary>
		/// This is set only while TransferFromSpecifiedName writes the specified name, so
		/// nameValue_ValueChanged skips the preview refresh during that write.
		/// </summary>
		private bool settingData = false;


		public PlotNameControl() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Every text change, including the one OnShow causes by filling the box, goes through
			// TransferFromSpecifiedName.
			editSpecifiedName.TextChanged += new EventHandler(editSpecifiedName_TextChanged);
		}

		internal GraphManipulator GraphManipulator {
			get { return graphManipulator; }
			set { this.graphManipulator = value; }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Adds or removes nameValue_ValueChanged on each data set's "name" value. Sets whose
		/// getValueWeak returns null are skipped.
		/// </summary>
		private void UpdateSubscribers(bool remove) {
			for(int i=0; i<dataSets.Length; ++i) {
				Value nameValue = dataSets[i].getValueWeak("name");
				if(nameValue != null) {
					if(remove) {
						nameValue.ValueChanged.Remove(new ValueChangedEventHandler(nameValue_ValueChanged));
					} else {
						nameValue.ValueChanged.AddMainThread(new ValueChangedEventHandler(nameValue_ValueChanged));
					}
				}
			}
		}

		/// <summary>
		/// The order matters: listeners come off the old sets before the field is replaced and then
		/// go onto the new ones, so none stay on sets that are no longer shown. While hidden, only
		/// the fields change, and OnShow subscribes later.
		/// </summary>
		public void SetDataSet(GaltaVan.DataSets.DataSet[] dataSets, string[] ids) {
			if(isShown) {
				// Remove ourself from old dataSets
				UpdateSubscribers(true);
			}

			this.dataSets = dataSets;

			if(isShown) {
				UpdateSubscribers(false);
			}

			this.ids = ids;
		}

		public DataSet[] GetDataSets() {
			return dataSets;
		}

		void IDisplayStateListener.OnShow() {
			UpdateSubscribers(false);
			// isShown is set only after both transfers, so the CheckedChanged raised by
			// TransferToAssemblyRadio returns early instead of writing the value it just read back
			// to the sets.
			TransferToSpecifiedName();
			TransferToAssemblyRadio();
			UpdateControls();
			isShown = true;
			UpdatePreview();
		}

		void IDisplayStateListener.OnHide() {
			isShown = false;
			UpdateSubscribers(true);
		}


		/// <summary>
		/// Shows the sets' common "name" string as plain text after RTF conversion.
		/// </summary>
		private void UpdatePreview() {
			string plainResult = DataSetUtil.GetCommonString(dataSets, "name");

			plainResult = RichText.convertRTFtoPlainText(plainResult);

			previewEdit.Text = plainResult;
		}


		/// <summary>
		/// Returns defaultVal whenever DataSetUtil reports no valid common value for the path.
		/// </summary>
		private bool GetBool(string path, bool defaultVal) {
			BooleanEx result = DataSetUtil.GetCommonBoolWeak(dataSets, path);
			if(!result.Valid) {
				return defaultVal;
			}

			return result.Value;
		}

		/// <summary>
		/// Without a valid common flag, GetBool yields false, so the specified-name radio ends up
		/// checked.
		/// </summary>
		private void TransferToAssemblyRadio() {
			bool useAssembled = GetBool("nameAssembly.useAssembledName", false);
			radioSpecifiedName.Checked = !useAssembled;
			radioAssembledName.Checked = useAssembled;
		}

		/// <summary>
		/// A null common string becomes an empty edit box.
		/// </summary>
		private void TransferToSpecifiedName() {
			string result = DataSetUtil.GetCommonStringWeak(dataSets, "nameAssembly.specifiedName");
			if(result == null) {
				editSpecifiedName.Text = "";
			} else {
				editSpecifiedName.Text = result;
			}
		}

		private void TransferFromSpecifiedName() {
			string newText = editSpecifiedName.Text;
			string oldText = DataSetUtil.GetCommonStringWeak(dataSets, "nameAssembly.specifiedName");
			if(oldText == null) {
				oldText = "";
			}

			// Stopping on equal text prevents a write when OnShow fills the box. The TextChanged
			// event that follows compares the loaded text with itself and writes nothing.
			if(String.Equals(oldText, newText)) {
				return;
			}

			settingData = true;
			DataSetUtil.SetCommonString(dataSets, "nameAssembly.specifiedName", newText);
			settingData = false;
		}

		/// <summary>
		/// Enables the assembly group only in assembled mode and the free-text box only in
		/// specified mode. In assembled mode, the full path and only filename choice also needs the
		/// include-file checkbox to be checked.
		/// </summary>
		private void UpdateControls() {
			// groupAssembly
			bool useAssembled = radioAssembledName.Checked;
			UIUtil.setEnabledRecursive(groupAssembly, useAssembled);

			// specifiedName
			bool useSpecified = radioSpecifiedName.Checked;
			editSpecifiedName.Enabled = useSpecified;

			// group assembly
			if(useAssembled) {
				bool inclFilename = checkboxFilename.Checked;
				radioFullPath.Enabled = inclFilename;
				radioOnlyFilename.Enabled = inclFilename;
			}

			UpdatePreview();
		}


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.radioAssembledName = new GaltaVan.UI.TaggedRadioButton();
			this.radioSpecifiedName = new GaltaVan.UI.TaggedRadioButton();
			this.groupAssembly = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.previewEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.checkboxCurvename = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.checkboxSamplename = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.checkboxTablename = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.radioOnlyFilename = new GaltaVan.UI.TaggedRadioButton();
			this.radioFullPath = new GaltaVan.UI.TaggedRadioButton();
			this.checkboxFilename = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.editSpecifiedName = new GaltaVan.LabAssistant.Report.Graph.RichTextSlimEdit();
			this.checkBoxShowInLegend = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.groupAssembly.SuspendLayout();
			this.SuspendLayout();
			// 
			// radioAssembledName
			// 
			this.radioAssembledName.Location = new System.Drawing.Point(18, 90);
			this.radioAssembledName.Name = "radioAssembledName";
			this.radioAssembledName.Size = new System.Drawing.Size(114, 24);
			this.radioAssembledName.TabIndex = 11;
			this.radioAssembledName.Text = "Assembled name:";
			// 
			// radioSpecifiedName
			// 
			this.radioSpecifiedName.Checked = true;
			this.radioSpecifiedName.Location = new System.Drawing.Point(18, 20);
			this.radioSpecifiedName.Name = "radioSpecifiedName";
			this.radioSpecifiedName.Size = new System.Drawing.Size(108, 24);
			this.radioSpecifiedName.TabIndex = 10;
			this.radioSpecifiedName.TabStop = true;
			this.radioSpecifiedName.Text = "Specified name:";
			this.radioSpecifiedName.CheckedChanged += new System.EventHandler(this.radioSpecifiedName_CheckedChanged);
			// 
			// groupAssembly
			// 
			this.groupAssembly.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.groupAssembly.Controls.Add(this.previewEdit);
			this.groupAssembly.Controls.Add(this.label1);
			this.groupAssembly.Controls.Add(this.checkboxCurvename);
			this.groupAssembly.Controls.Add(this.checkboxSamplename);
			this.groupAssembly.Controls.Add(this.checkboxTablename);
			this.groupAssembly.Controls.Add(this.radioOnlyFilename);
			this.groupAssembly.Controls.Add(this.radioFullPath);
			this.groupAssembly.Controls.Add(this.checkboxFilename);
			this.groupAssembly.DataSetKey = "nameAssembly.useFullPath";
			this.groupAssembly.Location = new System.Drawing.Point(10, 94);
			this.groupAssembly.Name = "groupAssembly";
			this.groupAssembly.Size = new System.Drawing.Size(486, 156);
			this.groupAssembly.TabIndex = 19;
			this.groupAssembly.TabStop = false;
			this.groupAssembly.Undefined = false;
			this.groupAssembly.Value = 0;
			this.groupAssembly.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			// 
			// previewEdit
			// 
			this.previewEdit.BackColor = System.Drawing.SystemColors.Info;
			this.previewEdit.DataSetKey = null;
			this.previewEdit.Location = new System.Drawing.Point(74, 128);
			this.previewEdit.Name = "previewEdit";
			this.previewEdit.Size = new System.Drawing.Size(398, 20);
			this.previewEdit.Subscribe = true;
			this.previewEdit.TabIndex = 27;
			this.previewEdit.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(22, 130);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(50, 14);
			this.label1.TabIndex = 25;
			this.label1.Text = "Preview:";
			// 
			// checkboxCurvename
			// 
			this.checkboxCurvename.DataSetKey = "nameAssembly.includeCurveName";
			this.checkboxCurvename.Location = new System.Drawing.Point(24, 106);
			this.checkboxCurvename.Name = "checkboxCurvename";
			this.checkboxCurvename.Size = new System.Drawing.Size(178, 24);
			this.checkboxCurvename.TabIndex = 23;
			this.checkboxCurvename.Text = "Include name of curve/column";
			this.checkboxCurvename.ThreeState = true;
			this.checkboxCurvename.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			// 
			// checkboxSamplename
			// 
			this.checkboxSamplename.DataSetKey = "nameAssembly.includeSampleName";
			this.checkboxSamplename.Location = new System.Drawing.Point(24, 88);
			this.checkboxSamplename.Name = "checkboxSamplename";
			this.checkboxSamplename.Size = new System.Drawing.Size(148, 24);
			this.checkboxSamplename.TabIndex = 22;
			this.checkboxSamplename.Text = "Include name of sample";
			this.checkboxSamplename.ThreeState = true;
			this.checkboxSamplename.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			// 
			// checkboxTablename
			// 
			this.checkboxTablename.DataSetKey = "nameAssembly.includeTableName";
			this.checkboxTablename.Location = new System.Drawing.Point(24, 70);
			this.checkboxTablename.Name = "checkboxTablename";
			this.checkboxTablename.Size = new System.Drawing.Size(142, 24);
			this.checkboxTablename.TabIndex = 21;
			this.checkboxTablename.Text = "Include name of table";
			this.checkboxTablename.ThreeState = true;
			this.checkboxTablename.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			// 
			// radioOnlyFilename
			// 
			this.radioOnlyFilename.Checked = true;
			this.radioOnlyFilename.Location = new System.Drawing.Point(36, 52);
			this.radioOnlyFilename.Name = "radioOnlyFilename";
			this.radioOnlyFilename.Size = new System.Drawing.Size(102, 24);
			this.radioOnlyFilename.TabIndex = 20;
			this.radioOnlyFilename.TabStop = true;
			this.radioOnlyFilename.Tag = 0;
			this.radioOnlyFilename.Text = "Only filename";
			this.radioOnlyFilename.CheckedChanged += new System.EventHandler(this.radioOnlyFilename_CheckedChanged);
			// 
			// radioFullPath
			// 
			this.radioFullPath.Location = new System.Drawing.Point(36, 34);
			this.radioFullPath.Name = "radioFullPath";
			this.radioFullPath.Size = new System.Drawing.Size(68, 24);
			this.radioFullPath.TabIndex = 19;
			this.radioFullPath.Tag = 1;
			this.radioFullPath.Text = "Full path";
			this.radioFullPath.CheckedChanged += new System.EventHandler(this.radioFullPath_CheckedChanged);
			// 
			// checkboxFilename
			// 
			this.checkboxFilename.DataSetKey = "nameAssembly.includeFileName";
			this.checkboxFilename.Location = new System.Drawing.Point(24, 16);
			this.checkboxFilename.Name = "checkboxFilename";
			this.checkboxFilename.Size = new System.Drawing.Size(150, 24);
			this.checkboxFilename.TabIndex = 18;
			this.checkboxFilename.Text = "Include name of file";
			this.checkboxFilename.ThreeState = true;
			this.checkboxFilename.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			this.checkboxFilename.CheckedChanged += new System.EventHandler(this.checkboxFilename_CheckStateChanged);
			// 
			// editSpecifiedName
			// 
			this.editSpecifiedName.Location = new System.Drawing.Point(36, 42);
			this.editSpecifiedName.Name = "editSpecifiedName";
			this.editSpecifiedName.Size = new System.Drawing.Size(452, 52);
			this.editSpecifiedName.TabIndex = 0;
			// 
			// checkBoxShowInLegend
			// 
			this.checkBoxShowInLegend.DataSetKey = "nameAssembly.showInLegend";
			this.checkBoxShowInLegend.Location = new System.Drawing.Point(12, 4);
			this.checkBoxShowInLegend.Name = "checkBoxShowInLegend";
			this.checkBoxShowInLegend.Size = new System.Drawing.Size(132, 16);
			this.checkBoxShowInLegend.Subscribe = true;
			this.checkBoxShowInLegend.TabIndex = 20;
			this.checkBoxShowInLegend.Text = "Show in legend";
			this.checkBoxShowInLegend.ThreeState = true;
			this.checkBoxShowInLegend.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			// 
			// PlotNameControl
			// 
			this.Controls.Add(this.checkBoxShowInLegend);
			this.Controls.Add(this.editSpecifiedName);
			this.Controls.Add(this.radioAssembledName);
			this.Controls.Add(this.radioSpecifiedName);
			this.Controls.Add(this.groupAssembly);
			this.Name = "PlotNameControl";
			this.Size = new System.Drawing.Size(510, 256);
			this.groupAssembly.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Runs when any watched "name" value changes, but not while settingData is set.
		/// </summary>
		private void nameValue_ValueChanged(object sender,ValueChangedEventArgs e) {
			if(!settingData) {
				UpdatePreview();
			}
		}

		private void checkboxFilename_CheckStateChanged(object sender, System.EventArgs e) {
			UpdateControls();
		}

		private void radioFullPath_CheckedChanged(object sender, System.EventArgs e) {
			UpdateControls();
		}

		private void radioOnlyFilename_CheckedChanged(object sender, System.EventArgs e) {
			UpdateControls();
		}

		/// <summary>
		/// Only radioSpecifiedName is wired to this handler, so the assembled flag is derived as
		/// its negation. The handler is ignored until the control is shown, so loading in OnShow
		/// writes nothing.
		/// </summary>
		private void radioSpecifiedName_CheckedChanged(object sender, System.EventArgs e) {
			if(!isShown) {
				return;
			}
			bool specified = radioSpecifiedName.Checked;
			bool assembled = !specified;
			BooleanEx currentAssembled = DataSetUtil.GetCommonBoolWeak(dataSets, "nameAssembly.useAssembledName");
			// Skips the write when the sets already agree on the wanted flag. For example, when
			// switching to assembled, a common value that is valid and true means nothing is
			// written.
			if(currentAssembled.Valid && currentAssembled.Value == assembled) {
				// Already set - nothing more to do
				return;
			}

			DataSetUtil.SetCommonBool(dataSets, "nameAssembly.useAssembledName", assembled);

			UpdateControls();
		}

		private void editSpecifiedName_TextChanged(object sender, EventArgs e) {
			TransferFromSpecifiedName();
		}
	}


}
