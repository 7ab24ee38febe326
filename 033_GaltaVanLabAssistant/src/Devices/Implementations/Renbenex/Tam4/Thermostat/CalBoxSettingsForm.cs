/*
 * Form for setting a thermostat's CalBox heater output. It also shows the bath temperature and the
 * current output through subscriber controls bound to data-set keys. The arrow button parses the
 * typed percentage and sends it to the device.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
    public class CalBoxSettingsForm : System.Windows.Forms.Form {
        private System.ComponentModel.Container components = null;

        private TAM4ThermostatDevice device;
        private ThermostatDeviceCache deviceCache; // device settings for various TAM 4 modes

        private System.Windows.Forms.Label labelCalBoxOutputPercentCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditCalBoxOutputCurrent;
        private System.Windows.Forms.Label labelCalBoxOutputCurrent;
        private System.Windows.Forms.Button setCalBoxOutput;
        private System.Windows.Forms.Label labelCalBoxOutput;
        private System.Windows.Forms.Label labelCalBoxOutputPercent;
        private System.Windows.Forms.Label labelCurrentTemp;
        private GaltaVan.LabAssistant.UI.SubscriberLabel subscriberLabelCurrentTemp;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditCalBoxOutput;

        public CalBoxSettingsForm (TAM4ThermostatDevice device) {
            this.device = device;
            // The cast throws InvalidCastException if the manager returns a cache that is not a
            // ThermostatDeviceCache.
            this.deviceCache = (ThermostatDeviceCache) DeviceCacheManager.GetDeviceCache (device);
            InitializeComponent ();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose (bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose ();
                }
            }
            base.Dispose (disposing);
        }

        /// <summary>
        /// Parses the edit's text with Double.Parse and passes the number to SetCalBoxHeater. Any
        /// exception is discarded, including a parse failure on empty or non-numeric text. The
        /// finally block restores the default cursor in every case.
        /// </summary>
        private void setCalBoxOutput_Click (object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                device.SetCalBoxHeater (Double.Parse (subscriberEditCalBoxOutput.Text));
            } catch (Exception) { } finally {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// The input edit and the current-output edit bind the same data-set key. Subscribe is set
        /// on the current-output edit and the temperature label but not on the input edit.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelCalBoxOutputPercentCurrent = new System.Windows.Forms.Label();
            this.subscriberEditCalBoxOutputCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelCalBoxOutputCurrent = new System.Windows.Forms.Label();
            this.setCalBoxOutput = new System.Windows.Forms.Button();
            this.labelCalBoxOutput = new System.Windows.Forms.Label();
            this.labelCalBoxOutputPercent = new System.Windows.Forms.Label();
            this.labelCurrentTemp = new System.Windows.Forms.Label();
            this.subscriberLabelCurrentTemp = new GaltaVan.LabAssistant.UI.SubscriberLabel();
            this.subscriberEditCalBoxOutput = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.SuspendLayout();
            // 
            // labelCalBoxOutputPercentCurrent
            // 
            this.labelCalBoxOutputPercentCurrent.AutoSize = true;
            this.labelCalBoxOutputPercentCurrent.Location = new System.Drawing.Point(414, 50);
            this.labelCalBoxOutputPercentCurrent.Name = "labelCalBoxOutputPercentCurrent";
            this.labelCalBoxOutputPercentCurrent.Size = new System.Drawing.Size(15, 13);
            this.labelCalBoxOutputPercentCurrent.TabIndex = 20;
            this.labelCalBoxOutputPercentCurrent.Text = "%";
            // 
            // subscriberEditCalBoxOutputCurrent
            // 
            this.subscriberEditCalBoxOutputCurrent.AllowFocus = false;
            this.subscriberEditCalBoxOutputCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditCalBoxOutputCurrent.DataSetKey = "persistentData.publicData.regulation.calbox.calbox";
            this.subscriberEditCalBoxOutputCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditCalBoxOutputCurrent.Location = new System.Drawing.Point(373, 46);
            this.subscriberEditCalBoxOutputCurrent.Name = "subscriberEditCalBoxOutputCurrent";
            this.subscriberEditCalBoxOutputCurrent.ParsePrefix = false;
            this.subscriberEditCalBoxOutputCurrent.ReadOnlyDefault = false;
            this.subscriberEditCalBoxOutputCurrent.Size = new System.Drawing.Size(42, 20);
            this.subscriberEditCalBoxOutputCurrent.Subscribe = true;
            this.subscriberEditCalBoxOutputCurrent.TabIndex = 19;
            this.subscriberEditCalBoxOutputCurrent.TabStop = false;
            // 
            // labelCalBoxOutputCurrent
            // 
            this.labelCalBoxOutputCurrent.AutoSize = true;
            this.labelCalBoxOutputCurrent.Location = new System.Drawing.Point(260, 48);
            this.labelCalBoxOutputCurrent.Name = "labelCalBoxOutputCurrent";
            this.labelCalBoxOutputCurrent.Size = new System.Drawing.Size(113, 13);
            this.labelCalBoxOutputCurrent.TabIndex = 18;
            this.labelCalBoxOutputCurrent.Text = "Current CalBox output:";
            // 
            // setCalBoxOutput
            // 
            this.setCalBoxOutput.Location = new System.Drawing.Point(199, 43);
            this.setCalBoxOutput.Name = "setCalBoxOutput";
            this.setCalBoxOutput.Size = new System.Drawing.Size(42, 26);
            this.setCalBoxOutput.TabIndex = 17;
            this.setCalBoxOutput.Text = "->";
            this.setCalBoxOutput.Click += new System.EventHandler(this.setCalBoxOutput_Click);
            // 
            // labelCalBoxOutput
            // 
            this.labelCalBoxOutput.AutoSize = true;
            this.labelCalBoxOutput.Location = new System.Drawing.Point(39, 48);
            this.labelCalBoxOutput.Name = "labelCalBoxOutput";
            this.labelCalBoxOutput.Size = new System.Drawing.Size(76, 13);
            this.labelCalBoxOutput.TabIndex = 14;
            this.labelCalBoxOutput.Text = "CalBox output:";
            // 
            // labelCalBoxOutputPercent
            // 
            this.labelCalBoxOutputPercent.AutoSize = true;
            this.labelCalBoxOutputPercent.Location = new System.Drawing.Point(156, 50);
            this.labelCalBoxOutputPercent.Name = "labelCalBoxOutputPercent";
            this.labelCalBoxOutputPercent.Size = new System.Drawing.Size(15, 13);
            this.labelCalBoxOutputPercent.TabIndex = 16;
            this.labelCalBoxOutputPercent.Text = "%";
            // 
            // labelCurrentTemp
            // 
            this.labelCurrentTemp.AutoSize = true;
            this.labelCurrentTemp.Location = new System.Drawing.Point(24, 17);
            this.labelCurrentTemp.Name = "labelCurrentTemp";
            this.labelCurrentTemp.Size = new System.Drawing.Size(107, 13);
            this.labelCurrentTemp.TabIndex = 12;
            this.labelCurrentTemp.Text = "Current Temperature:";
            // 
            // subscriberLabelCurrentTemp
            // 
            this.subscriberLabelCurrentTemp.AutoSize = true;
            this.subscriberLabelCurrentTemp.DataSetKey = "volatileData.publicData.stateData.bathTemperature";
            this.subscriberLabelCurrentTemp.DefaultPrefix = null;
            this.subscriberLabelCurrentTemp.Format = "#.00000";
            this.subscriberLabelCurrentTemp.Location = new System.Drawing.Point(136, 18);
            this.subscriberLabelCurrentTemp.Name = "subscriberLabelCurrentTemp";
            this.subscriberLabelCurrentTemp.Size = new System.Drawing.Size(58, 13);
            this.subscriberLabelCurrentTemp.Subscribe = true;
            this.subscriberLabelCurrentTemp.TabIndex = 13;
            this.subscriberLabelCurrentTemp.Text = "123.45679";
            this.subscriberLabelCurrentTemp.Undefined = false;
            this.subscriberLabelCurrentTemp.Value = 123.456789;
            this.subscriberLabelCurrentTemp.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.All;
            // 
            // subscriberEditCalBoxOutput
            // 
            this.subscriberEditCalBoxOutput.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditCalBoxOutput.DataSetKey = "persistentData.publicData.regulation.calbox.calbox";
            this.subscriberEditCalBoxOutput.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEditCalBoxOutput.Location = new System.Drawing.Point(115, 46);
            this.subscriberEditCalBoxOutput.Name = "subscriberEditCalBoxOutput";
            this.subscriberEditCalBoxOutput.ParsePrefix = false;
            this.subscriberEditCalBoxOutput.ReadOnlyDefault = false;
            this.subscriberEditCalBoxOutput.Size = new System.Drawing.Size(42, 20);
            this.subscriberEditCalBoxOutput.TabIndex = 15;
            this.subscriberEditCalBoxOutput.TabStop = false;
            // 
            // CalBoxSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(454, 133);
            this.Controls.Add(this.labelCalBoxOutputPercentCurrent);
            this.Controls.Add(this.subscriberEditCalBoxOutputCurrent);
            this.Controls.Add(this.labelCalBoxOutputCurrent);
            this.Controls.Add(this.setCalBoxOutput);
            this.Controls.Add(this.labelCalBoxOutput);
            this.Controls.Add(this.labelCalBoxOutputPercent);
            this.Controls.Add(this.labelCurrentTemp);
            this.Controls.Add(this.subscriberLabelCurrentTemp);
            this.Controls.Add(this.subscriberEditCalBoxOutput);
            this.Name = "CalBoxSettingsForm";
            this.Text = "CalBoxSettingsForm";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
