/*
 * Shows the device's temperature range calibration schedule as one row per scheduled point, with
 * checkboxes for the parts to calibrate, and lets the user add, change and remove points and start
 * or abort the run. Rows never change the schedule themselves: each user action goes to the
 * device, and the rows are rebuilt from GetTemperatureRangeCalibrationSchedule when the device
 * reports a schedule change or the calibrating flag changes. Those notifications are subscribed
 * only between OnShow and OnHide, and isShown tracks which state the page is in. While
 * calibrating, the first row is read-only.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{

    /// <summary>
    /// Page that displays state and handles input for temperature range calibration control.
    /// </summary>
    public class TemperatureRangeCalibrationPage3 : Form, IDisplayStateListener
    {
        public TemperatureRangeCalibrationPage3(TAM3ThermostatDevice device)
        {
            InitializeComponent();

            this.device = device;

            // Can be null if the device has no such value. UpdateCalibrating and UpdateLayout
            // allow for that.
            calibratingBoolValue = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isCalibratingTemperatureRange");

            labelHowToAdd.Text = "Press \"Add...\" to add tasks to the range calibration schedule";
            labelHowToAdd.AutoSize = true;
            labelHowToAdd.Location = new Point(10, 10);
            // The hint label and the Add button share panelSchedule with the row controls;
            // UpdateLayout moves them below the last row.
            panelSchedule.Controls.Add(labelHowToAdd);
            bnAdd.Text = "Add...";
            bnAdd.Click += new EventHandler(bnAdd_Click);
            panelSchedule.Controls.Add(bnAdd);

            // Builds the rows once so the page has content before OnShow subscribes to changes.
            UpdateLayout();
            UpdateCalibrating();
        }

        #region IDisplayStateListener
        void IDisplayStateListener.OnShow()
        {
            try
            {

                // Prevents a repeated OnShow from adding the handlers a second time.
                if (!isShown)
                {
                    isShown = true;
                    if (calibratingBoolValue != null)
                        calibratingBoolValue.ValueChanged.AddMainThread(calibratingChanged);
                    device.TemperatureRangeCalibrationScheduleChanged.AddMainThread(device_TemperatureRangeCalibrationScheduleChanged);
                    // Changes made while the page was hidden were not received, so the page
                    // refreshes here.
                    UpdateCalibrating();
                    UpdateLayout();
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnShowFailed(ex);
            }
        }

        void IDisplayStateListener.OnHide()
        {
            try
            {
                // Handlers are removed only if OnShow added them, using the same delegate methods.
                if (isShown)
                {
                    if (calibratingBoolValue != null)
                        calibratingBoolValue.ValueChanged.Remove(calibratingChanged);
                    device.TemperatureRangeCalibrationScheduleChanged.Remove(device_TemperatureRangeCalibrationScheduleChanged);
                    isShown = false;
                }
            }
            catch (Exception e)
            {
                DeviceExceptionManager.OnHideFailed(e);
            }
        }
        #endregion

        /// <summary>
        /// bnMeansAbort records which action the button currently performs. With no flag on the
        /// device, it stays false and the button starts a calibration.
        /// </summary>
        private void UpdateCalibrating()
        {
            if (calibratingBoolValue == null)
                return;
            bool cal = calibratingBoolValue.GetRaw();
            bnMeansAbort = cal;
            buttonStartOrAbort.Text =
                bnMeansAbort ? "Abort range calibration" : "Start range calibration...";
        }

        /// <summary>
        /// Holds the controls for one schedule row and owns them. calibrationPoint is the last
        /// point received from the device; ModifyLine and RemoveLine pass it on along with the
        /// row's index.
        /// </summary>
        private class Line : IDisposable
        {
            private TemperatureRangeCalibrationPage3 owner;

            private ScheduledSystemCalibrationPoint calibrationPoint;

            internal Label labelTemperature;
            internal CheckBox cbCalibratePt;
            internal CheckBox cbCalibrateThermostat;
            internal CheckBox cbCalibrateCalorimeters;
            internal CheckBox cbCalibrateHeatflow;
            internal Button bnRemove;

            /// <summary>
            /// True while TransferToControls sets checkboxes, so that copying device values into
            /// the row is not sent back to the device as a user change.
            /// </summary>
            private bool isSetting;

            internal Line(TemperatureRangeCalibrationPage3 owner, ScheduledSystemCalibrationPoint calibrationPoint)
            {
                this.owner = owner;
                this.calibrationPoint = calibrationPoint;

                labelTemperature = new Label();
                cbCalibratePt = new CheckBox();
                cbCalibrateThermostat = new CheckBox();
                cbCalibrateCalorimeters = new CheckBox();
                cbCalibrateHeatflow = new CheckBox();
                bnRemove = new Button();

                labelTemperature.AutoSize = true;

                cbCalibratePt.AutoSize = true;
                cbCalibratePt.AutoCheck = true;
                cbCalibrateThermostat.AutoSize = true;
                cbCalibrateThermostat.AutoCheck = true;
                cbCalibrateCalorimeters.AutoSize = true;
                cbCalibrateCalorimeters.AutoCheck = true;
                cbCalibrateHeatflow.AutoSize = true;
                cbCalibrateHeatflow.AutoCheck = true;

                cbCalibratePt.Text = "Pt";
                cbCalibrateThermostat.Text = "Thermostat";
                cbCalibrateCalorimeters.Text = "Calorimeters";
                cbCalibrateHeatflow.Text = "Heat flow";
                bnRemove.Text = "Remove";

                owner.panelSchedule.Controls.AddRange(new Control[]
                    { labelTemperature, cbCalibratePt, cbCalibrateThermostat, cbCalibrateCalorimeters, cbCalibrateHeatflow, bnRemove });

                cbCalibratePt.CheckedChanged += checkbox_CheckedChanged;
                cbCalibrateThermostat.CheckedChanged += checkbox_CheckedChanged;
                cbCalibrateCalorimeters.CheckedChanged += checkbox_CheckedChanged;
                cbCalibrateHeatflow.CheckedChanged += checkbox_CheckedChanged;
                bnRemove.Click += bnRemove_Click;

                cbCalibratePt.CheckStateChanged += checkbox_CheckStateChanged;
                cbCalibrateThermostat.CheckStateChanged += checkbox_CheckStateChanged;
                cbCalibrateCalorimeters.CheckStateChanged += checkbox_CheckStateChanged;
                cbCalibrateHeatflow.CheckStateChanged += checkbox_CheckStateChanged;

                // Runs after the handlers are attached; isSetting keeps this first fill from
                // calling ModifyLine.
                TransferToControls(calibrationPoint);
            }

            /// <summary>
            /// Disposing each control also removes it from panelSchedule, which is how rows
            /// disappear when the schedule shrinks.
            /// </summary>
            public void Dispose()
            {
                labelTemperature.Dispose();
                cbCalibratePt.Dispose();
                cbCalibrateThermostat.Dispose();
                cbCalibrateCalorimeters.Dispose();
                cbCalibrateHeatflow.Dispose();
                bnRemove.Dispose();
            }

            internal ScheduledSystemCalibrationPoint StoredSettings
            {
                get
                {
                    return calibrationPoint;
                }
            }

            /// <summary>
            /// The finally block resets isSetting even if a conversion or assignment throws, so
            /// later clicks still reach the device.
            /// </summary>
            internal void TransferToControls(ScheduledSystemCalibrationPoint calibrationPoint)
            {
                try
                {
                    isSetting = true;
                    this.calibrationPoint = calibrationPoint;
                    labelTemperature.Text = DoubleUtilities.toString(calibrationPoint.Temperature);
                    cbCalibratePt.Checked = calibrationPoint.CalibratePt;
                    cbCalibrateThermostat.Checked = calibrationPoint.CalibrateThermostat;
                    cbCalibrateCalorimeters.Checked = calibrationPoint.CalibrateCalorimeters;
                    cbCalibrateHeatflow.Checked = calibrationPoint.CalibrateHeatflow;
                }
                finally
                {
                    isSetting = false;
                }
            }

            internal ScheduledSystemCalibrationPoint GetControlSettings()
            {
                // Only the flags come from the checkboxes; the temperature stays the stored one.
                // For example, stored (37.0, all true) with Pt unchecked gives (37.0, false, true,
                // true, true).
                return new ScheduledSystemCalibrationPoint(calibrationPoint.Temperature, cbCalibratePt.Checked, cbCalibrateThermostat.Checked, cbCalibrateCalorimeters.Checked, cbCalibrateHeatflow.Checked);
            }

            /// <summary>
            /// The temperature label stays visible; only the checkboxes are disabled and Remove is
            /// hidden.
            /// </summary>
            internal void SetReadonly(bool readonly_)
            {
                cbCalibratePt.Enabled = !readonly_;
                cbCalibrateThermostat.Enabled = !readonly_;
                cbCalibrateCalorimeters.Enabled = !readonly_;
                cbCalibrateHeatflow.Enabled = !readonly_;
                bnRemove.Visible = !readonly_;
            }

            private void bnRemove_Click(object sender, EventArgs e)
            {
                owner.RemoveLine(this);
            }

            private void checkbox_CheckedChanged(object sender, EventArgs e)
            {
                if (isSetting)
                    return;

                // Each checkbox click sends the whole row to the device; the display is then
                // refreshed through the schedule-changed event.
                owner.ModifyLine(this);
            }

            private void checkbox_CheckStateChanged(object sender, EventArgs e)
            {
            }

            internal double Temperature
            {
                get
                {
                    return calibrationPoint.Temperature;
                }
            }
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonStartOrAbort = new System.Windows.Forms.Button();
            this.panelSchedule = new System.Windows.Forms.Panel();
            this.buttonView = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonStartOrAbort
            // 
            this.buttonStartOrAbort.Location = new System.Drawing.Point(12, 314);
            this.buttonStartOrAbort.Name = "buttonStartOrAbort";
            this.buttonStartOrAbort.Size = new System.Drawing.Size(137, 23);
            this.buttonStartOrAbort.TabIndex = 0;
            this.buttonStartOrAbort.Text = "Start range calibration...";
            this.buttonStartOrAbort.UseVisualStyleBackColor = true;
            this.buttonStartOrAbort.Click += new System.EventHandler(this.buttonStartOrAbort_Click);
            // 
            // panelSchedule
            // 
            this.panelSchedule.Location = new System.Drawing.Point(12, 12);
            this.panelSchedule.Name = "panelSchedule";
            this.panelSchedule.Size = new System.Drawing.Size(652, 296);
            this.panelSchedule.TabIndex = 1;
            // 
            // buttonView
            // 
            this.buttonView.Location = new System.Drawing.Point(12, 343);
            this.buttonView.Name = "buttonView";
            this.buttonView.Size = new System.Drawing.Size(137, 23);
            this.buttonView.TabIndex = 2;
            this.buttonView.Text = "View calibrated data...";
            this.buttonView.UseVisualStyleBackColor = true;
            this.buttonView.Click += new System.EventHandler(this.buttonView_Click);
            // 
            // TemperatureRangeCalibrationPage3
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(676, 397);
            this.Controls.Add(this.buttonView);
            this.Controls.Add(this.panelSchedule);
            this.Controls.Add(this.buttonStartOrAbort);
            this.Name = "TemperatureRangeCalibrationPage3";
            this.Text = "Meh";
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.Button buttonStartOrAbort;
        private System.Windows.Forms.Panel panelSchedule;
        private System.Windows.Forms.Button buttonView;

        /// <summary>
        /// Matches the schedule by position: row i always shows schedule[i] after UpdateLayout.
        /// </summary>
        private List<Line> lines = new List<Line>();
        private System.Windows.Forms.Label labelHowToAdd = new System.Windows.Forms.Label();
        private System.Windows.Forms.Button bnAdd = new System.Windows.Forms.Button();
        /// <summary>
        /// The flags are remembered from the last point added and preset in the next Add dialog;
        /// the temperature is always left for the user.
        /// </summary>
        private ScheduledSystemCalibrationPoint lastAddedPoint = new ScheduledSystemCalibrationPoint(double.NaN, true, true, true, true);

        private void LayoutLine(Line line, int yPos)
        {
            // Column x positions: label at 10, checkboxes at 80, 170, 260 and 350, and Remove at
            // 440.
            line.labelTemperature.Location = new Point(10, yPos);
            int dx = 80;
            int dx2 = 90;
            line.cbCalibratePt.Location = new Point(dx, yPos);
            line.cbCalibrateThermostat.Location = new Point(dx + dx2, yPos);
            line.cbCalibrateCalorimeters.Location = new Point(dx + 2 * dx2, yPos);
            line.cbCalibrateHeatflow.Location = new Point(dx + 3 * dx2, yPos);
            line.bnRemove.Location = new Point(dx + 4 * dx2, yPos);
        }

        /// <summary>
        /// Updates layout and control enabling.
        /// </summary>
        private void UpdateLayout()
        {
            const int BaseY = 10;
            const int DY = 30;

            // The device's schedule is the source of truth; every refresh re-reads it.
            ScheduledSystemCalibrationPoint[] schedule = device.GetTemperatureRangeCalibrationSchedule();

            // 0 while calibrating and -1 otherwise, so "i <= thisLineIdx" below locks only row 0,
            // and only during a run.
            int thisLineIdx = (calibratingBoolValue != null && calibratingBoolValue.GetRaw()) ? 0 : -1;

            // Fill up lines.
            while (lines.Count < schedule.Length)
            {
                // Rows are reused by position and not matched by temperature, so a new row simply
                // takes the next unfilled index.
                Line line = new Line(this, schedule[lines.Count]);
                lines.Add(line);
            }

            // Remove lines.
            while (lines.Count > schedule.Length)
            {
                // Excess rows are removed from the end; their contents are corrected by the
                // transfer below.
                Line lastLine = lines[lines.Count - 1];
                lastLine.Dispose();
                lines.RemoveAt(lines.Count - 1);
            }

            // Update lines.
            int yPos = BaseY;
            for (int i = 0; i < lines.Count; i++)
            {
                Line line = lines[i];
                LayoutLine(line, yPos);
                // Every row is refilled, because after a removal in the middle a reused row now
                // stands for a different point.
                line.TransferToControls(schedule[i]);
                line.SetReadonly(i <= thisLineIdx);
                // Rows are spaced 30 pixels apart; with three rows they sit at y 10, 40 and 70,
                // and the Add button at 100.
                yPos += DY;
            }

            if (lines.Count == 0)
            {
                // With no rows, the hint sits at y 10 and the Add button at 40.
                labelHowToAdd.Location = new Point(10, yPos);
                labelHowToAdd.Visible = true;
                yPos += DY;
            }
            else
            {
                labelHowToAdd.Visible = false;
            }

            bnAdd.Location = new Point(10, yPos);
        }

        /// <summary>
        /// Matches by reference, so a row that a rebuild has already disposed is not found.
        /// </summary>
        private int FindLine(Line line)
        {
            for (int i = 0; i < lines.Count; i++)
                if (lines[i] == line)
                    return i;
            return -1;
        }

        private void ModifyLine(Line line)
        {
            try
            {
                int idx = FindLine(line);
                // A row that is no longer in the list is ignored.
                if (idx < 0)
                    return;
                ScheduledSystemCalibrationPoint storedSettings = line.StoredSettings;
                ScheduledSystemCalibrationPoint controlSettings = line.GetControlSettings();
                // Sends the row index, the point the row last received and the edited point
                // together.
                device.ModifyTemperatureCalibration(idx, storedSettings, controlSettings);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void RemoveLine(Line line)
        {
            try
            {
                // Here idx is not checked: a row no longer in the list passes -1 to the device.
                int idx = FindLine(line);
                ScheduledSystemCalibrationPoint storedSettings = line.StoredSettings;
                // The row is not removed locally; it goes away when the device's schedule change
                // triggers UpdateLayout.
                device.RemoveTemperatureCalibration(idx, storedSettings);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }



        private void bnAdd_Click(object sender, EventArgs e)
        {
            // The NaN temperature leaves the dialog without a preset temperature, while the flags
            // copy the last added point.
            ScheduledSystemCalibrationPoint modifiedPoint = new ScheduledSystemCalibrationPoint(double.NaN,
                lastAddedPoint.CalibratePt, lastAddedPoint.CalibrateThermostat, lastAddedPoint.CalibrateCalorimeters, lastAddedPoint.CalibrateHeatflow);

            try
            {
                using (AddTemperatureForm form = new AddTemperatureForm(modifiedPoint))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        ScheduledSystemCalibrationPoint newPoint = form.Settings;
                        device.EnqueueTemperatureCalibration(newPoint);
                        // The flags are remembered only after the enqueue succeeds; a failed
                        // enqueue leaves the previous flags for the next dialog.
                        lastAddedPoint = newPoint;
                    }
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void buttonStartOrAbort_Click(object sender, EventArgs e)
        {

            try
            {
                // Acts on the flag as of the last UpdateCalibrating call, the same state the
                // button's text shows.
                if (bnMeansAbort)
                    device.StopTemperatureRangeCalibration();
                else
                {
                    string[] thermostats = null;
                    device.StartTemperatureRangeCalibration(thermostats, true);
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void calibratingChanged(object source, ValueChangedEventArgs e)
        {
            // Both notifications refresh the button and the rows, because the calibrating state
            // decides which rows are read-only.
            UpdateCalibrating();
            UpdateLayout();
        }

        private void device_TemperatureRangeCalibrationScheduleChanged(object sender, EventArgs e)
        {
            UpdateCalibrating();
            UpdateLayout();
        }

        private void buttonView_Click(object sender, EventArgs e)
        {
            // Shows the device's calibration data text in a viewer owned by this page.
            string data = device.GetTemperatureCalibrationDataString();
            Implementations.Renbenex.TextViewerForm.Show(this, data);
        }

        private TAM3ThermostatDevice device;

        /// <summary>
        /// Null when the device has no calibrating flag; each use checks for this.
        /// </summary>
        private BooleanValue calibratingBoolValue;
        private bool isShown;
        private bool bnMeansAbort;
    }
}
