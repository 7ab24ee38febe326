/*
 * Form that starts or aborts a temperature-range calibration and shows stored calibration data.
 * The calibrate button's text and action both follow a boolean device value that reports whether a
 * calibration is running. The form subscribes to that value's change event only while it is shown.
 * Starting a calibration opens a modal dialog that collects the temperatures and an append option.
 * Aborting calls the device directly.
 */
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using System;
using System.Collections.Generic; using System.Linq;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
    public class TemperatureRangeForm : Form, IDisplayStateListener {
        private System.Windows.Forms.Button buttonCalibrate;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        protected TAM4ThermostatDevice device;
        /// <summary>
        /// Looked up once in the constructor; the cast throws if the value is not a BooleanValue.
        /// Every use checks for null. With null, the button keeps its designer text and clicks do
        /// nothing.
        /// </summary>
        private BooleanValue calibratingBoolValue = null;
        private Button bnViewCalibrationData;
        /// <summary>
        /// Guards against repeated show or hide calls. The change handler is added at most once and
        /// removed only after it was added.
        /// </summary>
        private bool isShown = false;

        public TemperatureRangeForm(TAM4ThermostatDevice device) {
            this.device = device;

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent ();

            calibratingBoolValue = (BooleanValue) device.GetValue ("volatileData.publicData.stateData.isCalibratingTemperatureRange");
            // Sets the initial button text before the form is first shown.
            updateCalibrating ();
        }
        /// <summary>
        /// Maps the flag to the button text: true gives the abort wording, false the calibrate
        /// wording. buttonCalibrate_Click reads the same flag, so the label and the action agree.
        /// </summary>
        private void updateCalibrating () {
            if (calibratingBoolValue == null)
                return;
            bool c = calibratingBoolValue.GetRaw ();
            if (c) {
                buttonCalibrate.Text = "Abort range calibration";
            } else {
                buttonCalibrate.Text = "Calibrate temperature range...";
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose (bool disposing) {
            if (disposing && ( components != null )) {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }
        #region IDisplayStateListener implementation
        void IDisplayStateListener.OnShow () {
            try {
                if (!isShown) {
                    isShown = true;
                    if (calibratingBoolValue != null)
                        calibratingBoolValue.ValueChanged.AddMainThread (new ValueChangedEventHandler (calibratingChanged));
                    // Refreshed right after subscribing, because changes made while hidden had no
                    // handler attached.
                    updateCalibrating ();
                }
            } catch (System.Exception ex) {
                // Failures are reported to DeviceExceptionManager rather than thrown to the
                // caller; isShown may already be true at that point.
                DeviceExceptionManager.OnShowFailed (ex);
            }
        }

        void IDisplayStateListener.OnHide () {
            try {
                if (isShown) {
                    if (calibratingBoolValue != null)
                        calibratingBoolValue.ValueChanged.Remove (new ValueChangedEventHandler (calibratingChanged));
                    isShown = false;
                }
            } catch (System.Exception ex) {
                DeviceExceptionManager.OnHideFailed (ex);
            }
        }
        #endregion
		
		

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent () {
            this.buttonCalibrate = new System.Windows.Forms.Button ();
            this.bnViewCalibrationData = new System.Windows.Forms.Button ();
            this.SuspendLayout ();
            // 
            // buttonCalibrate
            // 
            this.buttonCalibrate.Location = new System.Drawing.Point (16, 14);
            this.buttonCalibrate.Name = "buttonCalibrate";
            this.buttonCalibrate.Size = new System.Drawing.Size (168, 23);
            this.buttonCalibrate.TabIndex = 0;
            this.buttonCalibrate.Text = "Calibrate temperature range...";
            this.buttonCalibrate.Click += new System.EventHandler (this.buttonCalibrate_Click);
            // 
            // bnViewCalibrationData
            // 
            this.bnViewCalibrationData.Location = new System.Drawing.Point (16, 46);
            this.bnViewCalibrationData.Name = "bnViewCalibrationData";
            this.bnViewCalibrationData.Size = new System.Drawing.Size (168, 23);
            this.bnViewCalibrationData.TabIndex = 6;
            this.bnViewCalibrationData.Text = "View calibrated data...";
            this.bnViewCalibrationData.Click += new System.EventHandler (this.bnViewCalibrationData_Click);
            // 
            // TemperatureRangeForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size (5, 13);
            this.ClientSize = new System.Drawing.Size (292, 273);
            this.Controls.Add (this.bnViewCalibrationData);
            this.Controls.Add (this.buttonCalibrate);
            this.Name = "TemperatureRangeForm";
            this.Text = "TemperatureRangeForm";
            this.ResumeLayout (false);

        }
        #endregion

        /// <summary>
        /// If a calibration is running, it is stopped. Otherwise a modal dialog owned by the main
        /// form collects the temperatures. Only OK with a non-empty list starts a calibration. For
        /// example, OK with {25, 37} and Append false calls PerformTemperatureRangeCalibration({25,
        /// 37}, false). The button text is not changed here but through calibratingChanged once the
        /// device flag changes.
        /// </summary>
        private void buttonCalibrate_Click (object sender, System.EventArgs e) {
            if (calibratingBoolValue == null)
                return;
            bool calibrating = calibratingBoolValue.GetRaw ();
            try {
                if (calibrating) {
                    device.StopTemperatureRangeCalibration ();
                } else {
                    TemperatureRangeCalibrationForm calForm = new TemperatureRangeCalibrationForm (device);
                    DialogResult dialogResult = calForm.ShowDialog (BaseUIProvider.MainForm);
                    if (dialogResult == DialogResult.OK) {
                        double[] temperatures = calForm.getTemperatures ();
                        // An OK with no temperatures leaves the device untouched.
                        if (temperatures.Length == 0)
                            return;

                        bool doAppend = calForm.Append;
                        device.PerformTemperatureRangeCalibration (temperatures, doAppend);
                    }

                }
            } catch (System.Exception ex) {
                DeviceExceptionManager.ActionFailed (ex);
            }
        }

        /// <summary>
        /// Ignores the event arguments and re-reads the flag via updateCalibrating.
        /// </summary>
        private void calibratingChanged (Object source, ValueChangedEventArgs e) {
            updateCalibrating ();
        }

        /// <summary>
        /// Fetches the calibration data as a string and shows it in a text viewer owned by this
        /// form. There is no try/catch here, so device errors propagate out of the click handler.
        /// </summary>
        private void bnViewCalibrationData_Click (object sender, EventArgs e) {
            string data = device.GetTemperatureCalibrationDataString ();
            TextViewerForm.Show (this, data);
        }
    }
}
