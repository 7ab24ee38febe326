/*
 * Edits the settings of a thermostat scan action: an end temperature, plus either a duration or a
 * rate as the defining scan parameter, chosen by two radio buttons. The constructor takes the
 * action's settings, builds the child controls, attaches a validator and, when asked, marks every
 * input read-only. Typing into the duration or rate field checks the matching radio button.
 * getDataSet exposes the settings' data set through the IDataSetProvider interface.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;


//=============================================================================

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence
{
	/// <summary>
	/// Allows the user to edit the settings for a scan action to the given temperature.
	/// </summary>
	// =======================================================================
	public class ScanToTemperatureControl : System.Windows.Forms.UserControl, IDataSetProvider
	{
		#region Private instance fields

		/// <summary>
		/// Settings of the action being edited, taken from the constructor's item; getDataSet
		/// returns this object's SettingsData.
		/// </summary>
		private readonly ScanTemperatureActionSettings m_settings;
		private System.ComponentModel.IContainer components = null;
        private readonly SequenceSettingsControlValidator m_validator;
        private System.Windows.Forms.Label label1;
        private LabAssistant.UI.SubscriberEdit editTemperature;

		#endregion

		#region Construction and destruction

        // --------------------------------------------------------------------
        public ScanToTemperatureControl(ScanTemperatureAction item, IValidationStateProvider validationStateProvider, ISequenceOperandsProvider operandsProvider, bool readOnly)
		{
            // The cast runs before any child control is built, so an action whose Settings is not
            // a ScanTemperatureActionSettings throws InvalidCastException here.
            m_settings = (ScanTemperatureActionSettings)item.Settings;
			InitializeComponent();

            // The validator receives this control, the action and both providers; it is only
            // stored, and nothing else in this class calls it.
            m_validator = new SequenceSettingsControlValidator( this, item, validationStateProvider, operandsProvider );
            // Both radio buttons share the data set key definingScanParameter, so these Tag values
            // (0 for duration, 1 for rate) are what tell them apart.
            this.radioDuration.Tag = 0;
            this.radioRate.Tag = 1;
            // In read-only mode, ReadOnlyDefault is set on all five bound controls; the label is
            // the only child left as it was.
            if (readOnly)
            {
                this.editTemperature.ReadOnlyDefault = true;
                this.editDuration.ReadOnlyDefault = true;
                this.editRate.ReadOnlyDefault = true;
                this.radioDuration.ReadOnlyDefault = true;
                this.radioRate.ReadOnlyDefault = true;
            }
        }

		#endregion

		#region Public methods

		// ---------------------------------------------------------------
		public DataSet getDataSet()
		{
			return m_settings.SettingsData;
		}
		#endregion
        
        private LabAssistant.UI.SubscriberRadioButton radioDuration;
		private LabAssistant.UI.SubscriberRadioButton radioRate;
		private LabAssistant.UI.SubscriberEdit editDuration;
		private LabAssistant.UI.SubscriberEdit editRate;

		private void radioDuration_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}

		private void radioRate_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Editing the duration checks its radio button, and editing the rate checks the rate
		/// button, so the selected parameter follows the field last typed into.
		/// </summary>
		private void editDuration_TextChanged(object sender, System.EventArgs e)
		{
			this.radioDuration.Checked = true;
		}

		private void editRate_TextChanged(object sender, System.EventArgs e)
		{
			this.radioRate.Checked = true;
		}
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // components is never assigned in this class, so this branch is skipped and only
                // the base disposal runs.
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.editTemperature = new LabAssistant.UI.SubscriberEdit();
            this.radioDuration = new LabAssistant.UI.SubscriberRadioButton();
            this.radioRate = new LabAssistant.UI.SubscriberRadioButton();
            this.editDuration = new LabAssistant.UI.SubscriberEdit();
            this.editRate = new LabAssistant.UI.SubscriberEdit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(88, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "End temperature:";
            // 
            // editTemperature
            // 
            this.editTemperature.BackColor = System.Drawing.Color.Transparent;
            this.editTemperature.DataSetKey = "temperature";
            this.editTemperature.EditColor = System.Drawing.SystemColors.Window;
            this.editTemperature.Location = new System.Drawing.Point(97, 8);
            this.editTemperature.Name = "editTemperature";
            this.editTemperature.ParsePrefix = false;
            this.editTemperature.ReadOnlyDefault = false;
            this.editTemperature.Size = new System.Drawing.Size(70, 20);
            this.editTemperature.TabIndex = 1;
            this.editTemperature.TabStop = false;
            this.editTemperature.ValueTransfer = LabAssistant.UI.ValueTransfer.ReadWrite;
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
            this.radioDuration.ValueTransfer = LabAssistant.UI.ValueTransfer.ReadWrite;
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
            this.radioRate.ValueTransfer = LabAssistant.UI.ValueTransfer.ReadWrite;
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
            this.editDuration.ValueTransfer = LabAssistant.UI.ValueTransfer.ReadWrite;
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
            this.editRate.ValueTransfer = LabAssistant.UI.ValueTransfer.ReadWrite;
            this.editRate.WantedUnit = "°C/h";
            this.editRate.TextChanged += new System.EventHandler(this.editRate_TextChanged);
            // 
            // ScanToTemperatureControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.editRate);
            this.Controls.Add(this.editDuration);
            this.Controls.Add(this.radioRate);
            this.Controls.Add(this.radioDuration);
            this.Controls.Add(this.editTemperature);
            this.Controls.Add(this.label1);
            this.Name = "ScanToTemperatureControl";
            this.Size = new System.Drawing.Size(198, 88);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
