namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	using UI = GaltaVan.LabAssistant.UI;
	partial class AdvancedSettingsPage
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.checkBoxSetBit3 = new System.Windows.Forms.CheckBox();
			this.checkBoxSetBit2 = new System.Windows.Forms.CheckBox();
			this.checkBoxSetBit1 = new System.Windows.Forms.CheckBox();
			this.buttonSetOutputOverrides = new System.Windows.Forms.Button();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.checkBoxCurrBit3 = new System.Windows.Forms.CheckBox();
			this.checkBoxCurrBit2 = new System.Windows.Forms.CheckBox();
			this.checkBoxCurrBit1 = new System.Windows.Forms.CheckBox();
			this.comboSetDefaultCalorimeterRange = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.comboCurrentDefaultCalorimeterRange = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
			this.buttonSetDefaultCalorimeterRange = new System.Windows.Forms.Button();
			this.calorimeterSelectorAdvanced = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir.TAMAirCalControl();
			this.groupBox5 = new System.Windows.Forms.GroupBox();
			this.editOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editUToP = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label8 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.bnPerformSystemGainCalibration = new System.Windows.Forms.Button();
			this.subscriberGroup1 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.radioRovingSensorRoomTemperature = new GaltaVan.UI.TaggedRadioButton();
			this.radioRovingSensorHeatsinkTop = new GaltaVan.UI.TaggedRadioButton();
			this.buttonSetRovingSensor = new System.Windows.Forms.Button();
			this.subscriberGroup2 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.radioRovingSensorCurrRoomTemperature = new GaltaVan.UI.TaggedRadioButton();
			this.radioRovingSensorCurrHeatsinkTop = new GaltaVan.UI.TaggedRadioButton();
			this.groupBox3.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.groupBox5.SuspendLayout();
			this.subscriberGroup1.SuspendLayout();
			this.subscriberGroup2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.checkBoxSetBit3);
			this.groupBox3.Controls.Add(this.checkBoxSetBit2);
			this.groupBox3.Controls.Add(this.checkBoxSetBit1);
			this.groupBox3.Location = new System.Drawing.Point(12, 17);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(200, 91);
			this.groupBox3.TabIndex = 3;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Set output overrides";
			// 
			// checkBoxSetBit3
			// 
			this.checkBoxSetBit3.AutoSize = true;
			this.checkBoxSetBit3.Location = new System.Drawing.Point(6, 65);
			this.checkBoxSetBit3.Name = "checkBoxSetBit3";
			this.checkBoxSetBit3.Size = new System.Drawing.Size(106, 17);
			this.checkBoxSetBit3.TabIndex = 6;
			this.checkBoxSetBit3.Text = "Bit 3 - Heater 1-4";
			this.checkBoxSetBit3.UseVisualStyleBackColor = true;
			// 
			// checkBoxSetBit2
			// 
			this.checkBoxSetBit2.AutoSize = true;
			this.checkBoxSetBit2.Location = new System.Drawing.Point(6, 42);
			this.checkBoxSetBit2.Name = "checkBoxSetBit2";
			this.checkBoxSetBit2.Size = new System.Drawing.Size(106, 17);
			this.checkBoxSetBit2.TabIndex = 5;
			this.checkBoxSetBit2.Text = "Bit 2 - Heater 1-8";
			this.checkBoxSetBit2.UseVisualStyleBackColor = true;
			// 
			// checkBoxSetBit1
			// 
			this.checkBoxSetBit1.AutoSize = true;
			this.checkBoxSetBit1.Location = new System.Drawing.Point(6, 19);
			this.checkBoxSetBit1.Name = "checkBoxSetBit1";
			this.checkBoxSetBit1.Size = new System.Drawing.Size(106, 17);
			this.checkBoxSetBit1.TabIndex = 4;
			this.checkBoxSetBit1.Text = "Bit 1 - Heater 5-8";
			this.checkBoxSetBit1.UseVisualStyleBackColor = true;
			// 
			// buttonSetOutputOverrides
			// 
			this.buttonSetOutputOverrides.Location = new System.Drawing.Point(233, 65);
			this.buttonSetOutputOverrides.Name = "buttonSetOutputOverrides";
			this.buttonSetOutputOverrides.Size = new System.Drawing.Size(37, 23);
			this.buttonSetOutputOverrides.TabIndex = 4;
			this.buttonSetOutputOverrides.Text = "->";
			this.buttonSetOutputOverrides.UseVisualStyleBackColor = true;
			this.buttonSetOutputOverrides.Click += new System.EventHandler(this.buttonSetOutputOverrides_Click);
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.checkBoxCurrBit3);
			this.groupBox4.Controls.Add(this.checkBoxCurrBit2);
			this.groupBox4.Controls.Add(this.checkBoxCurrBit1);
			this.groupBox4.Location = new System.Drawing.Point(293, 17);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(200, 91);
			this.groupBox4.TabIndex = 5;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Current output overrides";
			// 
			// checkBoxCurrBit3
			// 
			this.checkBoxCurrBit3.AutoSize = true;
			this.checkBoxCurrBit3.Enabled = false;
			this.checkBoxCurrBit3.Location = new System.Drawing.Point(6, 65);
			this.checkBoxCurrBit3.Name = "checkBoxCurrBit3";
			this.checkBoxCurrBit3.Size = new System.Drawing.Size(106, 17);
			this.checkBoxCurrBit3.TabIndex = 6;
			this.checkBoxCurrBit3.Text = "Bit 3 - Heater 1-4";
			this.checkBoxCurrBit3.UseVisualStyleBackColor = true;
			// 
			// checkBoxCurrBit2
			// 
			this.checkBoxCurrBit2.AutoSize = true;
			this.checkBoxCurrBit2.Enabled = false;
			this.checkBoxCurrBit2.Location = new System.Drawing.Point(6, 42);
			this.checkBoxCurrBit2.Name = "checkBoxCurrBit2";
			this.checkBoxCurrBit2.Size = new System.Drawing.Size(106, 17);
			this.checkBoxCurrBit2.TabIndex = 5;
			this.checkBoxCurrBit2.Text = "Bit 2 - Heater 1-8";
			this.checkBoxCurrBit2.UseVisualStyleBackColor = true;
			// 
			// checkBoxCurrBit1
			// 
			this.checkBoxCurrBit1.AutoSize = true;
			this.checkBoxCurrBit1.Enabled = false;
			this.checkBoxCurrBit1.Location = new System.Drawing.Point(6, 19);
			this.checkBoxCurrBit1.Name = "checkBoxCurrBit1";
			this.checkBoxCurrBit1.Size = new System.Drawing.Size(106, 17);
			this.checkBoxCurrBit1.TabIndex = 4;
			this.checkBoxCurrBit1.Text = "Bit 1 - Heater 5-8";
			this.checkBoxCurrBit1.UseVisualStyleBackColor = true;
			// 
			// comboSetDefaultCalorimeterRange
			// 
			this.comboSetDefaultCalorimeterRange.DataSetKey = "persistentData.publicData.defaultCalorimeterRange";
			this.comboSetDefaultCalorimeterRange.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboSetDefaultCalorimeterRange.FormattingEnabled = true;
			this.comboSetDefaultCalorimeterRange.IntValue = -1;
			this.comboSetDefaultCalorimeterRange.Items.AddRange(new object[] {
            "39mV (~270mW)"});
			this.comboSetDefaultCalorimeterRange.Location = new System.Drawing.Point(108, 118);
			this.comboSetDefaultCalorimeterRange.Name = "comboSetDefaultCalorimeterRange";
			this.comboSetDefaultCalorimeterRange.ReadOnlyDefault = false;
			this.comboSetDefaultCalorimeterRange.Size = new System.Drawing.Size(104, 21);
			this.comboSetDefaultCalorimeterRange.TabIndex = 6;
			this.comboSetDefaultCalorimeterRange.Undefined = false;
			this.comboSetDefaultCalorimeterRange.Value = "0";
			this.comboSetDefaultCalorimeterRange.WantReturn = false;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(15, 121);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(92, 13);
			this.label5.TabIndex = 7;
			this.label5.Text = "Calorimeter range:";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(294, 121);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(74, 13);
			this.label6.TabIndex = 9;
			this.label6.Text = "Current range:";
			// 
			// comboCurrentDefaultCalorimeterRange
			// 
			this.comboCurrentDefaultCalorimeterRange.DataSetKey = "persistentData.publicData.defaultCalorimeterRange";
			this.comboCurrentDefaultCalorimeterRange.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboCurrentDefaultCalorimeterRange.FormattingEnabled = true;
			this.comboCurrentDefaultCalorimeterRange.IntValue = -1;
			this.comboCurrentDefaultCalorimeterRange.Location = new System.Drawing.Point(384, 118);
			this.comboCurrentDefaultCalorimeterRange.Name = "comboCurrentDefaultCalorimeterRange";
			this.comboCurrentDefaultCalorimeterRange.ReadOnlyDefault = true;
			this.comboCurrentDefaultCalorimeterRange.Size = new System.Drawing.Size(109, 21);
			this.comboCurrentDefaultCalorimeterRange.Subscribe = true;
			this.comboCurrentDefaultCalorimeterRange.TabIndex = 8;
			this.comboCurrentDefaultCalorimeterRange.Undefined = false;
			this.comboCurrentDefaultCalorimeterRange.Value = "-1";
			this.comboCurrentDefaultCalorimeterRange.WantReturn = false;
			// 
			// buttonSetDefaultCalorimeterRange
			// 
			this.buttonSetDefaultCalorimeterRange.Location = new System.Drawing.Point(233, 116);
			this.buttonSetDefaultCalorimeterRange.Name = "buttonSetDefaultCalorimeterRange";
			this.buttonSetDefaultCalorimeterRange.Size = new System.Drawing.Size(37, 23);
			this.buttonSetDefaultCalorimeterRange.TabIndex = 10;
			this.buttonSetDefaultCalorimeterRange.Text = "->";
			this.buttonSetDefaultCalorimeterRange.UseVisualStyleBackColor = true;
			this.buttonSetDefaultCalorimeterRange.Click += new System.EventHandler(this.buttonSetDefaultCalorimeterRange_Click);
			// 
			// calorimeterSelectorAdvanced
			// 
			this.calorimeterSelectorAdvanced.BackColor = System.Drawing.SystemColors.Window;
			this.calorimeterSelectorAdvanced.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.calorimeterSelectorAdvanced.DisableDisabledChannels = true;
			this.calorimeterSelectorAdvanced.Location = new System.Drawing.Point(94, 152);
			this.calorimeterSelectorAdvanced.Name = "calorimeterSelectorAdvanced";
			this.calorimeterSelectorAdvanced.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir.SelectabilityCriterion.Always;
			this.calorimeterSelectorAdvanced.SelectedIndex = -1;
			this.calorimeterSelectorAdvanced.SelectionMode = GaltaVan.UI.ElementSelectionMode.SelectOne;
			this.calorimeterSelectorAdvanced.Size = new System.Drawing.Size(77, 21);
			this.calorimeterSelectorAdvanced.TabIndex = 12;
			this.calorimeterSelectorAdvanced.Text = "channelSelectorAdvanced";
			this.calorimeterSelectorAdvanced.SelectionChanged += new System.EventHandler(this.calorimeterSelectorAdvanced_SelectionChanged);
			// 
			// groupBox5
			// 
			this.groupBox5.Controls.Add(this.editOffset);
			this.groupBox5.Controls.Add(this.editUToP);
			this.groupBox5.Controls.Add(this.label8);
			this.groupBox5.Controls.Add(this.label7);
			this.groupBox5.Location = new System.Drawing.Point(12, 156);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new System.Drawing.Size(200, 87);
			this.groupBox5.TabIndex = 13;
			this.groupBox5.TabStop = false;
			this.groupBox5.Text = "Detector data";
			// 
			// editOffset
			// 
			this.editOffset.BackColor = System.Drawing.Color.Transparent;
			this.editOffset.DataSetKey = null;
			this.editOffset.EditColor = System.Drawing.SystemColors.Control;
			this.editOffset.Format = "#.000";
			this.editOffset.Location = new System.Drawing.Point(93, 54);
			this.editOffset.Name = "editOffset";
			this.editOffset.ReadOnlyDefault = true;
			this.editOffset.Size = new System.Drawing.Size(70, 20);
			this.editOffset.Subscribe = true;
			this.editOffset.TabIndex = 6;
			this.editOffset.TabStop = false;
			this.editOffset.UsePrefix = true;
			this.editOffset.WantedUnit = "V";
			// 
			// editUToP
			// 
			this.editUToP.BackColor = System.Drawing.Color.Transparent;
			this.editUToP.DataSetKey = null;
			this.editUToP.EditColor = System.Drawing.SystemColors.Control;
			this.editUToP.Format = "#.000";
			this.editUToP.Location = new System.Drawing.Point(93, 28);
			this.editUToP.Name = "editUToP";
			this.editUToP.ReadOnlyDefault = true;
			this.editUToP.Size = new System.Drawing.Size(70, 20);
			this.editUToP.Subscribe = true;
			this.editUToP.TabIndex = 4;
			this.editUToP.TabStop = false;
			this.editUToP.UsePrefix = true;
			this.editUToP.WantedUnit = "W/V";
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(6, 58);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(38, 13);
			this.label8.TabIndex = 5;
			this.label8.Text = "Offset:";
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(6, 32);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(36, 13);
			this.label7.TabIndex = 3;
			this.label7.Text = "uToP:";
			// 
			// bnPerformSystemGainCalibration
			// 
			this.bnPerformSystemGainCalibration.Location = new System.Drawing.Point(232, 181);
			this.bnPerformSystemGainCalibration.Name = "bnPerformSystemGainCalibration";
			this.bnPerformSystemGainCalibration.Size = new System.Drawing.Size(187, 23);
			this.bnPerformSystemGainCalibration.TabIndex = 14;
			this.bnPerformSystemGainCalibration.Text = "Perform system gain calibration";
			this.bnPerformSystemGainCalibration.UseVisualStyleBackColor = true;
			this.bnPerformSystemGainCalibration.Click += new System.EventHandler(this.bnPerformSystemGainCalibration_Click);
			// 
			// subscriberGroup1
			// 
			this.subscriberGroup1.Controls.Add(this.radioRovingSensorRoomTemperature);
			this.subscriberGroup1.Controls.Add(this.radioRovingSensorHeatsinkTop);
			this.subscriberGroup1.DataSetKey = "persistentData.publicData.rovingSensorLocation";
			this.subscriberGroup1.Location = new System.Drawing.Point(12, 249);
			this.subscriberGroup1.Name = "subscriberGroup1";
			this.subscriberGroup1.ReadOnlyDefault = false;
			this.subscriberGroup1.Size = new System.Drawing.Size(200, 74);
			this.subscriberGroup1.TabIndex = 15;
			this.subscriberGroup1.TabStop = false;
			this.subscriberGroup1.Text = "Set roving sensor";
			this.subscriberGroup1.Undefined = false;
			this.subscriberGroup1.Value = 0;
			// 
			// radioRovingSensorRoomTemperature
			// 
			this.radioRovingSensorRoomTemperature.AutoCheck = false;
			this.radioRovingSensorRoomTemperature.AutoSize = true;
			this.radioRovingSensorRoomTemperature.Location = new System.Drawing.Point(9, 42);
			this.radioRovingSensorRoomTemperature.Name = "radioRovingSensorRoomTemperature";
			this.radioRovingSensorRoomTemperature.Readonly = false;
			this.radioRovingSensorRoomTemperature.Size = new System.Drawing.Size(112, 17);
			this.radioRovingSensorRoomTemperature.TabIndex = 21;
			this.radioRovingSensorRoomTemperature.Tag = 1;
			this.radioRovingSensorRoomTemperature.Text = "Room temperature";
			// 
			// radioRovingSensorHeatsinkTop
			// 
			this.radioRovingSensorHeatsinkTop.AutoCheck = false;
			this.radioRovingSensorHeatsinkTop.AutoSize = true;
			this.radioRovingSensorHeatsinkTop.Location = new System.Drawing.Point(9, 19);
			this.radioRovingSensorHeatsinkTop.Name = "radioRovingSensorHeatsinkTop";
			this.radioRovingSensorHeatsinkTop.Readonly = false;
			this.radioRovingSensorHeatsinkTop.Size = new System.Drawing.Size(88, 17);
			this.radioRovingSensorHeatsinkTop.TabIndex = 20;
			this.radioRovingSensorHeatsinkTop.Tag = 1;
			this.radioRovingSensorHeatsinkTop.Text = "Heat sink top";
			// 
			// buttonSetRovingSensor
			// 
			this.buttonSetRovingSensor.Location = new System.Drawing.Point(233, 273);
			this.buttonSetRovingSensor.Name = "buttonSetRovingSensor";
			this.buttonSetRovingSensor.Size = new System.Drawing.Size(37, 23);
			this.buttonSetRovingSensor.TabIndex = 16;
			this.buttonSetRovingSensor.Text = "->";
			this.buttonSetRovingSensor.UseVisualStyleBackColor = true;
			this.buttonSetRovingSensor.Click += new System.EventHandler(this.buttonSetRovingSensor_Click);
			// 
			// subscriberGroup2
			// 
			this.subscriberGroup2.Controls.Add(this.radioRovingSensorCurrRoomTemperature);
			this.subscriberGroup2.Controls.Add(this.radioRovingSensorCurrHeatsinkTop);
			this.subscriberGroup2.DataSetKey = "persistentData.publicData.rovingSensorLocation";
			this.subscriberGroup2.Location = new System.Drawing.Point(293, 249);
			this.subscriberGroup2.Name = "subscriberGroup2";
			this.subscriberGroup2.Readonly = true;
			this.subscriberGroup2.ReadOnlyDefault = true;
			this.subscriberGroup2.Size = new System.Drawing.Size(200, 74);
			this.subscriberGroup2.Subscribe = true;
			this.subscriberGroup2.TabIndex = 17;
			this.subscriberGroup2.TabStop = false;
			this.subscriberGroup2.Text = "Current roving sensor";
			this.subscriberGroup2.Undefined = false;
			this.subscriberGroup2.Value = 0;
			// 
			// radioRovingSensorCurrRoomTemperature
			// 
			this.radioRovingSensorCurrRoomTemperature.AutoCheck = false;
			this.radioRovingSensorCurrRoomTemperature.AutoSize = true;
			this.radioRovingSensorCurrRoomTemperature.Location = new System.Drawing.Point(9, 42);
			this.radioRovingSensorCurrRoomTemperature.Name = "radioRovingSensorCurrRoomTemperature";
			this.radioRovingSensorCurrRoomTemperature.Readonly = false;
			this.radioRovingSensorCurrRoomTemperature.Size = new System.Drawing.Size(112, 17);
			this.radioRovingSensorCurrRoomTemperature.TabIndex = 21;
			this.radioRovingSensorCurrRoomTemperature.Tag = 1;
			this.radioRovingSensorCurrRoomTemperature.Text = "Room temperature";
			// 
			// radioRovingSensorCurrHeatsinkTop
			// 
			this.radioRovingSensorCurrHeatsinkTop.AutoCheck = false;
			this.radioRovingSensorCurrHeatsinkTop.AutoSize = true;
			this.radioRovingSensorCurrHeatsinkTop.Location = new System.Drawing.Point(9, 19);
			this.radioRovingSensorCurrHeatsinkTop.Name = "radioRovingSensorCurrHeatsinkTop";
			this.radioRovingSensorCurrHeatsinkTop.Readonly = false;
			this.radioRovingSensorCurrHeatsinkTop.Size = new System.Drawing.Size(88, 17);
			this.radioRovingSensorCurrHeatsinkTop.TabIndex = 20;
			this.radioRovingSensorCurrHeatsinkTop.Tag = 1;
			this.radioRovingSensorCurrHeatsinkTop.Text = "Heat sink top";
			// 
			// AdvancedSettingsPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(521, 352);
			this.Controls.Add(this.subscriberGroup2);
			this.Controls.Add(this.buttonSetRovingSensor);
			this.Controls.Add(this.subscriberGroup1);
			this.Controls.Add(this.comboCurrentDefaultCalorimeterRange);
			this.Controls.Add(this.comboSetDefaultCalorimeterRange);
			this.Controls.Add(this.bnPerformSystemGainCalibration);
			this.Controls.Add(this.calorimeterSelectorAdvanced);
			this.Controls.Add(this.groupBox5);
			this.Controls.Add(this.buttonSetDefaultCalorimeterRange);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.groupBox4);
			this.Controls.Add(this.buttonSetOutputOverrides);
			this.Controls.Add(this.groupBox3);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AdvancedSettingsPage";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "AdvancedSettingsPage";
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.groupBox4.ResumeLayout(false);
			this.groupBox4.PerformLayout();
			this.groupBox5.ResumeLayout(false);
			this.groupBox5.PerformLayout();
			this.subscriberGroup1.ResumeLayout(false);
			this.subscriberGroup1.PerformLayout();
			this.subscriberGroup2.ResumeLayout(false);
			this.subscriberGroup2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.CheckBox checkBoxSetBit3;
		private System.Windows.Forms.CheckBox checkBoxSetBit2;
		private System.Windows.Forms.CheckBox checkBoxSetBit1;
		private System.Windows.Forms.Button buttonSetOutputOverrides;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.CheckBox checkBoxCurrBit3;
		private System.Windows.Forms.CheckBox checkBoxCurrBit2;
		private System.Windows.Forms.CheckBox checkBoxCurrBit1;
		private UI.SubscriberComboBox comboSetDefaultCalorimeterRange;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private UI.SubscriberComboBox comboCurrentDefaultCalorimeterRange;
		private System.Windows.Forms.Button buttonSetDefaultCalorimeterRange;
		private TAMAirCalControl calorimeterSelectorAdvanced;
		private System.Windows.Forms.GroupBox groupBox5;
		private UI.SubscriberEdit editOffset;
		private System.Windows.Forms.Label label8;
		private UI.SubscriberEdit editUToP;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Button bnPerformSystemGainCalibration;
		private UI.SubscriberGroup subscriberGroup1;
		private System.Windows.Forms.Button buttonSetRovingSensor;
		private GaltaVan.UI.TaggedRadioButton radioRovingSensorRoomTemperature;
		private GaltaVan.UI.TaggedRadioButton radioRovingSensorHeatsinkTop;
		private UI.SubscriberGroup subscriberGroup2;
		private GaltaVan.UI.TaggedRadioButton radioRovingSensorCurrRoomTemperature;
		private GaltaVan.UI.TaggedRadioButton radioRovingSensorCurrHeatsinkTop;

	}
}
