/*
 * Shows the thermostat's temperature range calibration schedule as rows of label, checkbox and
 * Remove button inside panelSchedule, and lets the user add, edit, remove, start and abort
 * calibration. Rows are rebuilt only by UpdateLayout from the device's current schedule. The Add,
 * Remove and checkbox actions send requests to the device and leave the rows alone, so the display
 * changes once the device raises its schedule-changed event. The page listens for that event and
 * for the calibrating flag only between OnShow and OnHide. Any failure from a device call is
 * passed to DeviceExceptionManager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Core;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat {
	/// <summary>
	/// Form for a TAM Air Thermostat temperature range calibration.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The state is composed of the following:
	/// <list type="bullet">
	/// <item><term>scTemperatureRangeCalibrationSchedule</term><description>Users can alter</description></item>
	/// <item><term>volatileData.publicData.stateData.Temperature</term><description>Read-Only for clients except when isCalibratingTemperatureRange is false.</description></item>
	/// <item><term>volatileData.publicData.stateData.isCalibratingTemperatureRange</term><description>Not writable by users.</description></item>
	/// <item><term>volatileData.publicData.stateData.temperatureRangeCalibrationProgress</term><description>Displayed to user. Only valid if isCalibratingTemperatureRange is true.</description></item>
	/// </list>
	/// </para>
	/// <para>
	/// Controls for the schedule page:
	/// <list type="bullet">
	/// <item><term>Start Calibration</term><description>Starts temperature range calibration if not running. Button changes to "Abort Calibration" when a range calibration is running.</description></item>
	/// <item><term>Schedule</term><description>A list of temperatures to calibrate for which the user can remove with associated "Remove" buttons. At the end, a "Add..." button adds a new temperature calibration. Disabled while calibration is running.</description></item>
	/// </list>
	/// </para>
	/// </remarks>
	public class TemperatureRangeCalibrationPage : Form, IDisplayStateListener {
		private IContainer components;
		private TAMAirThermostatDevice m_device;
		private BooleanValue m_calibratingBoolValue;
		/// <summary>
		/// Set between OnShow and OnHide, so that repeated OnShow or OnHide calls neither subscribe
		/// the handlers twice nor remove them twice.
		/// </summary>
		private bool isShown;

		#region UI Controls
		private Panel panelSchedule;
		private Button buttonStartOrAbort;
		private Button buttonView;
		#endregion

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.buttonView = new Button();
			this.panelSchedule = new Panel();
			this.buttonStartOrAbort = new Button();
			this.SuspendLayout();
			// 
			// buttonView
			// 
			this.buttonView.Location = new Point(6, 343);
			this.buttonView.Name = "buttonView";
			this.buttonView.Size = new Size(137, 23);
			this.buttonView.TabIndex = 5;
			this.buttonView.Text = "View calibrated data...";
			this.buttonView.UseVisualStyleBackColor = true;
			this.buttonView.Click += new EventHandler(this.buttonView_Click);
			// 
			// panelSchedule
			// 
			this.panelSchedule.Location = new Point(6, 12);
			this.panelSchedule.Name = "panelSchedule";
			this.panelSchedule.Size = new Size(652, 296);
			this.panelSchedule.TabIndex = 4;
			// 
			// buttonStartOrAbort
			// 
			this.buttonStartOrAbort.Location = new Point(6, 314);
			this.buttonStartOrAbort.Name = "buttonStartOrAbort";
			this.buttonStartOrAbort.Size = new Size(137, 23);
			this.buttonStartOrAbort.TabIndex = 3;
			this.buttonStartOrAbort.Text = "Start range calibration...";
			this.buttonStartOrAbort.UseVisualStyleBackColor = true;
			this.buttonStartOrAbort.Click += new EventHandler(this.buttonStartOrAbort_Click);
			// 
			// TemperatureRangeCalibrationPage
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(670, 372);
			this.Controls.Add(this.buttonView);
			this.Controls.Add(this.panelSchedule);
			this.Controls.Add(this.buttonStartOrAbort);
			this.Name = "TemperatureRangeCalibrationPage";
			this.Text = "TemperatureRangeCalibrationPage";
			this.ResumeLayout(false);
		}

		#region Private Fields
		private List<Line> lines = new List<Line>();
		#endregion

		#region Internal Constructor
		/// <summary>
		/// InitializeComponent must run first because it creates panelSchedule, which the hint
		/// label and Add button are added to. The two update calls give a correct first display
		/// before any handler is subscribed.
		/// </summary>
		public TemperatureRangeCalibrationPage(TAMAirThermostatDevice device) {
			m_device = device;
			InitializeComponent();

			m_calibratingBoolValue =
			  (BooleanValue)device.GetValue("volatileData.publicData.stateData.isCalibratingTemperatureRange");

			labelHowToAdd.Text = "Press \"Add...\" to add tasks to the range calibration schedule";
			labelHowToAdd.AutoSize = true;
			labelHowToAdd.Location = new Point(10, 10);
			panelSchedule.Controls.Add(labelHowToAdd);

			bnAdd.Text = "Add...";
			bnAdd.Click += new EventHandler(bnAdd_Click);
			panelSchedule.Controls.Add(bnAdd);

			UpdateLayout();
			UpdateCalibrating();
		}
		#endregion

		private Label labelHowToAdd = new Label();
		private Button bnAdd = new Button();
		#region IDisplayStateListener Members

		/// <summary>
		/// Remembers the last point added so that the next Add dialog starts with the same checkbox
		/// choice. The starting value has a NaN temperature with the checkbox ticked.
		/// </summary>
		private ScheduledSystemCalibrationPoint lastAddedPoint = new ScheduledSystemCalibrationPoint(double.NaN, true);

		/// <summary>
		/// Subscribes through AddMainThread and then refreshes, so that any change made while the
		/// page was hidden is shown at once.
		/// </summary>
		void IDisplayStateListener.OnShow() {
			try {
				if (!isShown) {
					isShown = true;
					if (m_calibratingBoolValue != null) {
						m_calibratingBoolValue.ValueChanged.AddMainThread(new ValueChangedEventHandler(calibratingChanged));
					}
					m_device.TemperatureRangeCalibrationScheduleChanged.AddMainThread(new EventHandler(device_TemperatureRangeCalibrationScheduleChanged));
					UpdateCalibrating();
					UpdateLayout();
				}
			} catch (Exception ex) {
				DeviceExceptionManager.OnShowFailed(ex);
			}
		}

		/// <summary>
		/// Removes the same two handlers that OnShow added, so a hidden page stops reacting to
		/// device changes.
		/// </summary>
		void IDisplayStateListener.OnHide() {
			try {
				if (isShown) {
					if (m_calibratingBoolValue != null) {
						m_calibratingBoolValue.ValueChanged.Remove(new ValueChangedEventHandler(calibratingChanged));
					}
					m_device.TemperatureRangeCalibrationScheduleChanged.Remove(new EventHandler(device_TemperatureRangeCalibrationScheduleChanged));
					isShown = false;
				}
			} catch (Exception ex) {
				DeviceExceptionManager.OnHideFailed(ex);
			}

		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Holds the calibrating flag as last read by UpdateCalibrating. The click handler relies
		/// on this cached value and does not read the device again.
		/// </summary>
		private bool bnMeansAbort = false;
		private void UpdateCalibrating() {
			if (m_calibratingBoolValue == null)
				return;
			bool calibrating = m_calibratingBoolValue.GetRaw();
			bnMeansAbort = calibrating;
			if (bnMeansAbort)
				buttonStartOrAbort.Text = "Abort range calibration";
			else
				buttonStartOrAbort.Text = "Start range calibration...";
		}

		/// <summary>
		/// Places three columns: the label at x=10, the checkbox at x=80 and Remove at x=170 (80 +
		/// 90).
		/// </summary>
		private void LayoutLine(Line line, int yPos) {
			line.labelTemperature.Location = new Point(10, yPos);
			int tempCalibrateX = 80;
			int removeTempOffset = 90;
			line.cbCalibrateTemperature.Location = new Point(tempCalibrateX, yPos);
			line.bnRemove.Location = new Point(tempCalibrateX + removeTempOffset, yPos);
		}

		/// <summary>
		/// Matches the row list to the schedule. Missing rows are created for the tail points,
		/// extra rows are disposed from the end, and then every row is rewritten from its point.
		/// Rows sit 30 px apart starting at y=10, so three points give rows at 10, 40 and 70, with
		/// Add at 100. An empty schedule shows the hint at 10 and puts Add at 40.
		/// </summary>
		private void UpdateLayout() {
			int yPos = 10;
			ScheduledSystemCalibrationPoint[] points = m_device.GetTemperatureRangeCalibrationSchedule();
			// This is 0 while calibrating and -1 otherwise, so `i <= indexOfTemp` locks only the
			// first row, and only during calibration.
			int indexOfTemp = (m_calibratingBoolValue != null && m_calibratingBoolValue.GetRaw()) ? 0 : -1;
			// add lines if necessary.
			while (lines.Count < points.Length) {
				Line line = new Line(this, points[lines.Count]);
				lines.Add(line);
			}
			// remove lines if reduced.
			while (lines.Count > points.Length) {
				Line line = lines[lines.Count - 1];
				// Disposing the row's controls also removes them from panelSchedule.
				line.Dispose();
				lines.RemoveAt(lines.Count - 1);
			}
			// Update stored setting in each line.
			for (int i = 0; i < lines.Count; ++i) {
				Line line = lines[i];
				LayoutLine(line, yPos);
				// Also replaces the row's stored point, so that later Modify and Remove calls send
				// the settings the device currently holds.
				line.TransferToControls(points[i]);
				line.SetReadonly(i <= indexOfTemp);
				yPos += 30;
			}
			if (lines.Count == 0) {
				labelHowToAdd.Location = new Point(10, yPos);
				labelHowToAdd.Visible = true;
				yPos += 30;
			} else {
				labelHowToAdd.Visible = false;
			}
			bnAdd.Location = new Point(10, yPos);
		}

		private int FindLine(Line line) {
			for (int i = 0; i < lines.Count; ++i) {
				if (lines[i] == line)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Sends the row index together with the old stored settings and the new checkbox settings.
		/// The row's stored settings are only replaced later, when the schedule-changed event runs
		/// UpdateLayout.
		/// </summary>
		private void ModifyLine(Line line) {
			try {
				int lineIndex = FindLine(line);
				if (lineIndex < 0)
					return;
				ScheduledSystemCalibrationPoint storedSettings = line.StoredSettings;
				ScheduledSystemCalibrationPoint controlSettings = line.GetControlSettings();
				m_device.ModifyTemperatureCalibration(lineIndex, storedSettings, controlSettings);
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		/// <summary>
		/// Sends the row index and its stored settings to the device. The row itself disappears
		/// only when UpdateLayout runs after the device reports the change.
		/// </summary>
		private void RemoveLine(Line line) {
			try {
				int lineIndex = FindLine(line);
				ScheduledSystemCalibrationPoint storedSettings = line.StoredSettings;
				m_device.RemoveTemperatureCalibration(lineIndex, storedSettings);
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		#endregion

		#region UI Event Handling
		/// <summary>
		/// The new point starts with a NaN temperature for the dialog to fill in. The point is only
		/// queued, and only remembered as lastAddedPoint, when the dialog returns OK.
		/// </summary>
		private void bnAdd_Click(object sender, EventArgs e) {
			ScheduledSystemCalibrationPoint newPointSettings = new ScheduledSystemCalibrationPoint(double.NaN,
			  lastAddedPoint.CalibrateTemperature);
			try {
				using (AddTemperatureForm dialog = new AddTemperatureForm(newPointSettings)) {
					if (dialog.ShowDialog() == DialogResult.OK) {
						ScheduledSystemCalibrationPoint resultPointSettings = dialog.Settings;
						m_device.EnqueueTemperatureCalibration(resultPointSettings);
						lastAddedPoint = resultPointSettings;
					}
				}
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		/// <summary>
		/// The same button aborts or starts depending on bnMeansAbort. Starting passes no event
		/// notes.
		/// </summary>
		private void buttonStartOrAbort_Click(object sender, EventArgs e) {
			try {
				if (bnMeansAbort) {
					m_device.StopTemperatureRangeCalibration();
				} else {
					string[] eventNotes = null;
					m_device.StartTemperatureRangeCalibration(eventNotes);
				}
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void buttonView_Click(object sender, EventArgs e) {
			using (ManageTempCalibrationsDialog dialog = new ManageTempCalibrationsDialog(m_device)) {
				dialog.ShowDialog(this);
			}
		}

		#endregion

		#region Private Events
		private void calibratingChanged(object source, ValueChangedEventArgs e) {
			UpdateCalibrating();
			UpdateLayout();
		}

		private void device_TemperatureRangeCalibrationScheduleChanged(object sender, EventArgs e) {
			UpdateCalibrating();
			UpdateLayout();
		}
		#endregion

		#region Line Class
		/// <summary>
		/// One schedule row: it owns three controls in the owner's panel and keeps the point last
		/// shown in them.
		/// </summary>
		private class Line : IDisposable {
			private TemperatureRangeCalibrationPage owner;
			private ScheduledSystemCalibrationPoint calibrationPoint;

			internal Label labelTemperature;
			internal CheckBox cbCalibrateTemperature;
			internal Button bnRemove;

			/// <summary>
			/// True while TransferToControls sets the checkbox in code. This stops CheckedChanged
			/// from sending a modify request back to the device while the display is being
			/// refreshed.
			/// </summary>
			private bool isSetting;

			#region Internal Constructor
			internal Line(TemperatureRangeCalibrationPage owner, ScheduledSystemCalibrationPoint calibrationPoint) {
				this.owner = owner;
				this.calibrationPoint = calibrationPoint;
				labelTemperature = new Label();
				cbCalibrateTemperature = new CheckBox();
				bnRemove = new Button();

				labelTemperature.AutoSize = true;
				cbCalibrateTemperature.AutoSize = true;
				cbCalibrateTemperature.AutoCheck = true;
				cbCalibrateTemperature.Text = "Temperature";
				bnRemove.Text = "Remove";
				owner.panelSchedule.Controls.AddRange(new Control[] { labelTemperature,
																	  cbCalibrateTemperature,
																	  bnRemove });
				cbCalibrateTemperature.CheckedChanged += new EventHandler(checkbox_CheckedChanged);
				bnRemove.Click += new EventHandler(bnRemove_Click);
				cbCalibrateTemperature.CheckStateChanged += new EventHandler(checkbox_CheckStateChanged);
				TransferToControls(calibrationPoint);
			}
			#endregion

			#region IDisposable Members

			public void Dispose() {
				labelTemperature.Dispose();
				cbCalibrateTemperature.Dispose();
				bnRemove.Dispose();
			}
			#endregion

			internal ScheduledSystemCalibrationPoint StoredSettings {
				get { return calibrationPoint; }
			}

			internal void TransferToControls(ScheduledSystemCalibrationPoint calibrationPoint) {
				// The finally block clears isSetting even if setting a control throws, so later
				// user clicks are not silently ignored.
				try {
					isSetting = true;
					this.calibrationPoint = calibrationPoint;
					labelTemperature.Text = DoubleUtilities.toString(calibrationPoint.Temperature);
					cbCalibrateTemperature.Checked = calibrationPoint.CalibrateTemperature;
				} finally {
					isSetting = false;
				}
			}

			/// <summary>
			/// Keeps the stored temperature and takes only the checkbox state from the UI, because
			/// the temperature is shown in a label and cannot be edited in the row.
			/// </summary>
			internal ScheduledSystemCalibrationPoint GetControlSettings() {
				return new ScheduledSystemCalibrationPoint(calibrationPoint.Temperature,
				  cbCalibrateTemperature.Checked);
			}

			/// <summary>
			/// A read-only row has its checkbox disabled and its Remove button hidden.
			/// </summary>
			internal void SetReadonly(bool readonly_) {
				cbCalibrateTemperature.Enabled = !readonly_;
				bnRemove.Visible = !readonly_;
			}

			#region Private Methods
			private void bnRemove_Click(object sender, EventArgs e) {
				owner.RemoveLine(this);
			}

			private void checkbox_CheckedChanged(object sender, EventArgs e) {
				if (isSetting)
					return;
				owner.ModifyLine(this);
			}

			private void checkbox_CheckStateChanged(object sender, EventArgs e) {
			}

			internal double Temperature {
				get { return calibrationPoint.Temperature; }
			}
			#endregion
		}
		#endregion
	}
}
