/*
 * Dialog that collects a list of temperatures for a thermostat range calibration, together with a
 * choice about earlier calibrations. The Start button closes it with OK and the Cancel button with
 * Cancel; after OK, getTemperatures and Append return the entries and that choice. Temperatures
 * are added through AddRangeTemperatureForm and removed by selection, and each change re-evaluates
 * the Start and Remove buttons.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms; 

using CalorimetryEngines;
using RequestResponses=CalorimetryEngines.MP150.Requests;
using GaltaVan;
using GaltaVan.Configuration;
using GaltaVan.Drawing;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Data;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Communication;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.MP150;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.UI;
using GaltaVan.LabAssistant.Plugins;
using GaltaVan.Plots; 
using GaltaVan.Plots.Axes;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI; 

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    #region TemperatureRangeCalibrationForm

    /// <summary>
    /// Summary description for TemperatureRangeCalibrationForm.
    /// </summary>
    public class TemperatureRangeCalibrationForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button button2;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.Button buttonRemoveTemperature;
        private System.Windows.Forms.Button buttonAddTemperature;
        private System.Windows.Forms.ListBox listBoxTemperatures;
        private System.Windows.Forms.CheckBox checkBoxClearPrevious;

        private TAM3ThermostatDevice device; 

        public TemperatureRangeCalibrationForm(TAM3ThermostatDevice device)
        {
            this.device = device; 

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Starts with Start disabled, since the list is empty and OK would return no
            // temperatures.
            updateStartButton(); 
        }

        /// <summary>
        /// Returns the values in list order, duplicates included; entries 25 and 37 give {25.0,
        /// 37.0}, and an empty list gives an empty array.
        /// </summary>
        internal double[] getTemperatures()
        {
            double[] temps = new double[listBoxTemperatures.Items.Count];
            for (int i = 0; i < temps.Length; i++) {
                temps[i] = ((Temperature)listBoxTemperatures.Items[i]).Value;
            }
            return temps; 
        }

        /// <summary>
        /// True when Clear previous calibrations is unchecked; checking the box makes this false.
        /// </summary>
        internal bool Append
        {
            get { 
                return !checkBoxClearPrevious.Checked;
            }
        }

        private void updateStartButton()
        {
            // Start is enabled only while the list holds at least one temperature.
            bool enabled = (listBoxTemperatures.Items.Count > 0);
            buttonStart.Enabled = enabled; 
        }

        private void updateRemoveTemperatureButton()
        {
            int index = listBoxTemperatures.SelectedIndex; 

            bool enabled = (index >= 0); 
            buttonRemoveTemperature.Enabled = enabled; 
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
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
        private void InitializeComponent() {
            this.buttonStart = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.listBoxTemperatures = new System.Windows.Forms.ListBox();
            this.buttonAddTemperature = new System.Windows.Forms.Button();
            this.buttonRemoveTemperature = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.checkBoxClearPrevious = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout(); 
            // 
            // buttonStart
            // 
            this.buttonStart.DialogResult = DialogResult.OK;
            this.buttonStart.Location = new System.Drawing.Point(142, 228);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(98, 23);
            this.buttonStart.TabIndex = 2;
            this.buttonStart.Text = "Start Calibration";
                        // 
            // button2
            // 
            this.button2.DialogResult = DialogResult.Cancel;
            this.button2.Location = new System.Drawing.Point(246, 228);
            this.button2.Name = "button2";
            this.button2.TabIndex = 3;
            this.button2.Text = "Cancel";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                     this.listBoxTemperatures,
                                                                                     this.buttonAddTemperature,
                                                                                     this.buttonRemoveTemperature,
                                                                                     this.label1});
            this.groupBox1.Location = new System.Drawing.Point(8, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(316, 182);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Range calibration description";
            // 
            // listBoxTemperatures
            // 
            this.listBoxTemperatures.Location = new System.Drawing.Point(8, 36);
            this.listBoxTemperatures.Name = "listBoxTemperatures";
            this.listBoxTemperatures.Size = new System.Drawing.Size(158, 134);
            this.listBoxTemperatures.TabIndex = 12;
            this.listBoxTemperatures.SelectedIndexChanged += new System.EventHandler(this.listBoxTemperatures_SelectedIndexChanged);
            // 
            // buttonAddTemperature
            // 
            this.buttonAddTemperature.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonAddTemperature.Location = new System.Drawing.Point(174, 36);
            this.buttonAddTemperature.Name = "buttonAddTemperature";
            this.buttonAddTemperature.Size = new System.Drawing.Size(126, 23);
            this.buttonAddTemperature.TabIndex = 11;
            this.buttonAddTemperature.Text = "Add temperature...";
            this.buttonAddTemperature.Click += new System.EventHandler(this.buttonAddTemperature_Click);
            // 
            // buttonRemoveTemperature
            // 
            this.buttonRemoveTemperature.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonRemoveTemperature.Location = new System.Drawing.Point(174, 66);
            this.buttonRemoveTemperature.Name = "buttonRemoveTemperature";
            this.buttonRemoveTemperature.Size = new System.Drawing.Size(126, 23);
            this.buttonRemoveTemperature.TabIndex = 9;
            this.buttonRemoveTemperature.Text = "Remove temperature";
            this.buttonRemoveTemperature.Click += new System.EventHandler(this.buttonRemoveTemperature_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(14, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(90, 14);
            this.label1.TabIndex = 7;
            this.label1.Text = "Temperatures";
            // 
            // checkBoxClearPrevious
            // 
            this.checkBoxClearPrevious.Location = new System.Drawing.Point(10, 198);
            this.checkBoxClearPrevious.Name = "checkBoxClearPrevious";
            this.checkBoxClearPrevious.Size = new System.Drawing.Size(272, 24);
            this.checkBoxClearPrevious.TabIndex = 5;
            this.checkBoxClearPrevious.Text = "Clear previous calibrations";
            // 
            // TemperatureRangeCalibrationForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(330, 261);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.checkBoxClearPrevious,
                                                                          this.groupBox1,
                                                                          this.button2,
                                                                          this.buttonStart});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TemperatureRangeCalibrationForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TemperatureRangeCalibrationForm";
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void buttonRemoveTemperature_Click(object sender, System.EventArgs e)
        {
            int i = listBoxTemperatures.SelectedIndex; 

            // The Remove button starts enabled with nothing selected, so a click can arrive with
            // index -1; in that case this returns without any change.
            if (i < 0) return; 

            listBoxTemperatures.Items.RemoveAt(i); 
            
            // Removing can change the selection and can empty the list, so both buttons are
            // re-evaluated.
            updateRemoveTemperatureButton();
            updateStartButton(); 
        }

        private void buttonAddTemperature_Click(object sender, System.EventArgs e)
        {
			AddRangeTemperatureForm form = new AddRangeTemperatureForm();
            
			// Only an OK result adds an entry, appended at the end; the value is not compared with
			// existing entries, so duplicates can be added.
			if (form.ShowDialog(this) == DialogResult.OK)
			{
				double temp = form.Temperature;
                listBoxTemperatures.Items.Add(new Temperature(temp));

                updateRemoveTemperatureButton(); 
			    updateStartButton(); 
            }
        }

        private void listBoxTemperatures_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            updateRemoveTemperatureButton(); 
        }

        /// <summary>
        /// Wraps a value so the ListBox displays it through ToString, formatted by DoubleUtilities,
        /// while getTemperatures reads the raw double back.
        /// </summary>
        private class Temperature 
        {
            private double temp; 

            internal Temperature(double temp)
            {
                this.temp = temp;
            }

            internal double Value
            {
                get { return temp; }
            }

            public override string ToString()
            {
                return DoubleUtilities.toString(temp);
            }            
        }
    }
    #endregion
}
