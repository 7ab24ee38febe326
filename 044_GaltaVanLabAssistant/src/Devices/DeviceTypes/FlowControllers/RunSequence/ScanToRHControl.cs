/*
 * Editor for a scan-to-RH run-sequence step: an end RH, plus either a duration or a rate that
 * defines the scan. Each input binds to a key of the action's settings data set, and getDataSet
 * exposes that data set to the bound controls. Both radio buttons share the definingScanParameter
 * key and carry Tags 0 and 1. Typing in the duration or rate field checks the matching radio
 * button. In read-only mode every input gets ReadOnlyDefault.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.UI;


namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	public class ScanToRHControl : UserControl, GaltaVan.DataSets.IDataSetProvider
	{
		private readonly ScanRHActionSettings m_settings = null;
		private readonly SequenceSettingsControlValidator m_validator;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label label1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editRH;
		private GaltaVan.LabAssistant.UI.SubscriberRadioButton radioDuration;
		private GaltaVan.LabAssistant.UI.SubscriberRadioButton radioRate;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editDuration;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editRate;

		public ScanToRHControl(ScanRHAction item, IValidationStateProvider validationStateProvider, ISequenceOperandsProvider operandsProvider, bool readOnly)
		{
			// Settings are taken before InitializeComponent so the data set is available to the
			// controls created there.
			m_settings = (ScanRHActionSettings)item.Settings;

			InitializeComponent();

			// Created after InitializeComponent, so the validator is built on a control whose
			// child inputs already exist.
			m_validator = new SequenceSettingsControlValidator(this, item, validationStateProvider, operandsProvider);
			// The two radio buttons are told apart by these tags, because both use the same data
			// set key.
			radioDuration.Tag = 0;
			radioRate.Tag = 1; 

			if (readOnly)
			{
				editRH.ReadOnlyDefault = true;
				editDuration.ReadOnlyDefault = true;
				editRate.ReadOnlyDefault = true;
				radioDuration.ReadOnlyDefault = true;
				radioRate.ReadOnlyDefault = true;
			}
		}

		#region IDataSetProvider Members

		/// <summary>
		/// Returns the action's own settings data, not a copy.
		/// </summary>
		public GaltaVan.DataSets.DataSet getDataSet()
		{
			return m_settings.SettingsData;
		}

		#endregion

		private void radioDuration_CheckedChanged(object sender, EventArgs e)
		{

		}

		private void radioRate_CheckedChanged(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Typing a duration selects Duration so the last-edited field defines the scan.
		/// TextChanged also fires when the text is set from code.
		/// </summary>
		private void editDuration_TextChanged(object sender, EventArgs e)
		{
			radioDuration.Checked = true;
		}

		/// <summary>
		/// Same rule for rate: editing it makes Rate the defining parameter.
		/// </summary>
		private void editRate_TextChanged(object sender, EventArgs e)
		{
			radioRate.Checked = true;
		}

		private void editTemperature_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.editRH = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.radioDuration = new GaltaVan.LabAssistant.UI.SubscriberRadioButton();
			this.radioRate = new GaltaVan.LabAssistant.UI.SubscriberRadioButton();
			this.editDuration = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editRate = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(3, 12);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(48, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "End RH:";
			// 
			// editRH
			// 
			this.editRH.BackColor = System.Drawing.Color.Transparent;
			this.editRH.DataSetKey = "rh";
			this.editRH.EditColor = System.Drawing.SystemColors.Window;
			this.editRH.Format = "###.";
			this.editRH.Location = new System.Drawing.Point(97, 8);
			this.editRH.Name = "editRH";
			this.editRH.ParsePrefix = false;
			this.editRH.ReadOnlyDefault = false;
			this.editRH.Size = new System.Drawing.Size(70, 20);
			this.editRH.TabIndex = 1;
			this.editRH.TabStop = false;
			this.editRH.ValueTransfer = default(GaltaVan.LabAssistant.UI.ValueTransfer);
			this.editRH.Click += new System.EventHandler(this.editTemperature_Click);
			// 
			// radioDuration
			// 
			this.radioDuration.AutoSize = true;
			this.radioDuration.DataSetKey = "definingScanParameter";
			this.radioDuration.Location = new System.Drawing.Point(6, 36);
			this.radioDuration.Name = "radioDuration";
			this.radioDuration.ReadOnlyDefault = false;
			this.radioDuration.Size = new System.Drawing.Size(68, 17);
			this.radioDuration.TabIndex = 3;
			this.radioDuration.TabStop = true;
			this.radioDuration.Text = "Duration:";
			this.radioDuration.UseVisualStyleBackColor = true;
			this.radioDuration.ValueTransfer = default(GaltaVan.LabAssistant.UI.ValueTransfer);
			this.radioDuration.CheckedChanged += new System.EventHandler(this.radioDuration_CheckedChanged);
			// 
			// radioRate
			// 
			this.radioRate.AutoSize = true;
			this.radioRate.DataSetKey = "definingScanParameter";
			this.radioRate.Location = new System.Drawing.Point(6, 62);
			this.radioRate.Name = "radioRate";
			this.radioRate.ReadOnlyDefault = false;
			this.radioRate.Size = new System.Drawing.Size(51, 17);
			this.radioRate.TabIndex = 4;
			this.radioRate.TabStop = true;
			this.radioRate.Text = "Rate:";
			this.radioRate.UseVisualStyleBackColor = true;
			this.radioRate.ValueTransfer = default(GaltaVan.LabAssistant.UI.ValueTransfer);
			this.radioRate.CheckedChanged += new System.EventHandler(this.radioRate_CheckedChanged);
			// 
			// editDuration
			// 
			this.editDuration.BackColor = System.Drawing.Color.Transparent;
			this.editDuration.DataSetKey = "duration";
			this.editDuration.EditColor = System.Drawing.SystemColors.Window;
			this.editDuration.Format = "##d##h00m##s";
			this.editDuration.Location = new System.Drawing.Point(97, 34);
			this.editDuration.Name = "editDuration";
			this.editDuration.ParsePrefix = false;
			this.editDuration.ParseRelativeTime = true;
			this.editDuration.ReadOnlyDefault = false;
			this.editDuration.Size = new System.Drawing.Size(70, 20);
			this.editDuration.TabIndex = 5;
			this.editDuration.TabStop = false;
			this.editDuration.ValueTransfer = default(GaltaVan.LabAssistant.UI.ValueTransfer);
			this.editDuration.TextChanged += new System.EventHandler(this.editDuration_TextChanged);
			// 
			// editRate
			// 
			this.editRate.BackColor = System.Drawing.Color.Transparent;
			this.editRate.DataSetKey = "rate";
			this.editRate.EditColor = System.Drawing.SystemColors.Window;
			this.editRate.Format = "###.";
			this.editRate.Location = new System.Drawing.Point(97, 60);
			this.editRate.Name = "editRate";
			this.editRate.ReadOnlyDefault = false;
			this.editRate.Size = new System.Drawing.Size(70, 20);
			this.editRate.TabIndex = 6;
			this.editRate.TabStop = false;
			this.editRate.UsePrefix = true;
			this.editRate.ValueTransfer = default(GaltaVan.LabAssistant.UI.ValueTransfer);
			this.editRate.WantedUnit = "%/h";
			this.editRate.TextChanged += new System.EventHandler(this.editRate_TextChanged);
			// 
			// ScanToRHControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.editRate);
			this.Controls.Add(this.editDuration);
			this.Controls.Add(this.radioRate);
			this.Controls.Add(this.radioDuration);
			this.Controls.Add(this.editRH);
			this.Controls.Add(this.label1);
			this.Name = "ScanToRHControl";
			this.Size = new System.Drawing.Size(198, 88);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
