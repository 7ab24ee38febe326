/*
 * Edits the settings of a relative RH scan step: a delta RH plus either a duration or a rate. Two
 * radio buttons share the definingScanParameter key and choose which of the two defines the scan.
 * The control hands out the action's settings data set through getDataSet, and each subscriber
 * control names its entry by DataSetKey. Typing into the duration or rate box checks the matching
 * radio button.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Controls;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	/// <summary>
	/// Summary description for ScanToRHRelativeControl.
	/// </summary>
	public class ScanToRHRelativeControl : System.Windows.Forms.UserControl, GaltaVan.DataSets.IDataSetProvider
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editRH;
		private GaltaVan.LabAssistant.UI.SubscriberRadioButton radioDuration;
		private GaltaVan.LabAssistant.UI.SubscriberRadioButton radioRate;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editDuration;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editRate;

		private readonly ScanRHRelativeActionSettings m_settings;
		private readonly SequenceSettingsControlValidator m_validator;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}

		#region Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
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
			this.label1.Size = new System.Drawing.Size(54, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Delta RH:";
			// 
			// editRH
			// 
			this.editRH.BackColor = System.Drawing.Color.Transparent;
			this.editRH.DataSetKey = "deltaRH";
			this.editRH.EditColor = System.Drawing.SystemColors.Window;
			this.editRH.Format = "###.";
			this.editRH.Location = new System.Drawing.Point(101, 8);
			this.editRH.Name = "editRH";
			this.editRH.ReadOnlyDefault = false;
			this.editRH.Size = new System.Drawing.Size(70, 20);
			this.editRH.TabIndex = 1;
			this.editRH.TabStop = false;
			this.editRH.UsePrefix = true;
			this.editRH.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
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
			this.radioDuration.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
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
			this.radioRate.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			this.radioRate.CheckedChanged += new System.EventHandler(this.radioRate_CheckedChanged);
			// 
			// editDuration
			// 
			this.editDuration.BackColor = System.Drawing.Color.Transparent;
			this.editDuration.DataSetKey = "duration";
			this.editDuration.EditColor = System.Drawing.SystemColors.Window;
			this.editDuration.Format = "##d##h00m##s";
			this.editDuration.Location = new System.Drawing.Point(101, 34);
			this.editDuration.Name = "editDuration";
			this.editDuration.ParsePrefix = false;
			this.editDuration.ParseRelativeTime = true;
			this.editDuration.ReadOnlyDefault = false;
			this.editDuration.Size = new System.Drawing.Size(70, 20);
			this.editDuration.TabIndex = 5;
			this.editDuration.TabStop = false;
			this.editDuration.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			this.editDuration.TextChanged += new System.EventHandler(this.editDuration_TextChanged);
			// 
			// editRate
			// 
			this.editRate.BackColor = System.Drawing.Color.Transparent;
			this.editRate.DataSetKey = "rate";
			this.editRate.EditColor = System.Drawing.SystemColors.Window;
			this.editRate.Format = "###.";
			this.editRate.Location = new System.Drawing.Point(101, 60);
			this.editRate.Name = "editRate";
			this.editRate.ReadOnlyDefault = false;
			this.editRate.Size = new System.Drawing.Size(70, 20);
			this.editRate.TabIndex = 6;
			this.editRate.TabStop = false;
			this.editRate.UsePrefix = true;
			this.editRate.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Default;
			this.editRate.WantedUnit = "%/h";
			this.editRate.TextChanged += new System.EventHandler(this.editRate_TextChanged);
			// 
			// ScanToRHRelativeControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.editRate);
			this.Controls.Add(this.editDuration);
			this.Controls.Add(this.radioRate);
			this.Controls.Add(this.radioDuration);
			this.Controls.Add(this.editRH);
			this.Controls.Add(this.label1);
			this.Name = "ScanToRHRelativeControl";
			this.Size = new System.Drawing.Size(198, 88);
			this.Load += new System.EventHandler(this.ScanToTemperatureRelativeControl_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public ScanToRHRelativeControl( ScanRHRelativeAction item, IValidationStateProvider validationStateProvider, ISequenceOperandsProvider operandsProvider, bool readOnly )
		{
			// The cast requires the action's Settings to be a ScanRHRelativeActionSettings; any
			// other type throws InvalidCastException.
			m_settings = (ScanRHRelativeActionSettings) item.Settings;
			InitializeComponent();
			// Built after InitializeComponent, so the validator receives a control whose child
			// controls already exist.
			m_validator = new SequenceSettingsControlValidator( this, item, validationStateProvider, operandsProvider );
			
			// Each radio button's Tag holds, as an int, the ScanParameter value it stands for.
			this.radioDuration.Tag = (int) ScanParameter.Duration;
			this.radioRate.Tag = (int) ScanParameter.Rate;

			// Read-only mode only sets ReadOnlyDefault on the five subscriber controls; the label
			// is left unchanged.
			if( readOnly )
			{
				this.editRH.ReadOnlyDefault = true;
				this.editDuration.ReadOnlyDefault = true;
				this.editRate.ReadOnlyDefault = true;

				this.radioDuration.ReadOnlyDefault = true;
				this.radioRate.ReadOnlyDefault = true;
			}

		}

		#region IDataSetProvider Members

		public GaltaVan.DataSets.DataSet getDataSet()
		{
			return m_settings.SettingsData;
		}

		#endregion

		private void radioDuration_CheckedChanged( object sender, System.EventArgs e )
		{
		}

		private void radioRate_CheckedChanged( object sender, System.EventArgs e )
		{
		}

		private void editDuration_TextChanged( object sender, System.EventArgs e )
		{
			// Editing the duration makes duration the defining parameter.
			this.radioDuration.Checked = true;
		}

		private void editRate_TextChanged( object sender, System.EventArgs e )
		{
			// Editing the rate makes rate the defining parameter.
			this.radioRate.Checked = true;
		}

		private void ScanToTemperatureRelativeControl_Load( object sender, System.EventArgs e )
		{
		
		}
	}
}
