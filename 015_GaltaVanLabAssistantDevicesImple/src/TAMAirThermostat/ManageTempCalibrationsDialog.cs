/*
 * Lists a TAM Air thermostat's temperature calibration points and deletes the selected ones, or
 * all of them, after a yes/no question. FillList reads the points from the device into the points
 * array and rebuilds the list in the same order, so a list index is also an index into points.
 * Every removal ends with FillList, so the list and the buttons always show what the device
 * reports afterwards. Device failures go to DeviceExceptionManager.ActionFailed rather than
 * closing the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	/// <summary>
	/// Lists the temperature calibration points that the TAM Air thermostat holds (measured
	/// temperature and sensor voltage) and removes the chosen ones, or all of them, after the user
	/// confirms.
	/// </summary>
	public class ManageTempCalibrationsDialog : Form
	{
		private TAMAirThermostatDevice device;
		/// <summary>
		/// Starts empty so that UpdateButtons and the list work even when the first read from the
		/// device fails.
		/// </summary>
		private TemperatureCalibrationPoint[] points = new TemperatureCalibrationPoint[0];
		private ListView listPoints;
		private Button buttonRemove;
		private Button buttonRemoveAll;

		public ManageTempCalibrationsDialog(TAMAirThermostatDevice device)
		{
			this.device = device;
			Text = "Temperature calibration points";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(360, 260);

			listPoints = new ListView();
			listPoints.View = View.Details;
			listPoints.FullRowSelect = true;
			listPoints.HideSelection = false;
			listPoints.Columns.Add("Temperature (°C)", 150, HorizontalAlignment.Right);
			listPoints.Columns.Add("Sensor voltage (V)", 150, HorizontalAlignment.Right);
			listPoints.SetBounds(12, 12, 336, 200);
			// Remove is enabled only while a row is selected.
			listPoints.SelectedIndexChanged += delegate { UpdateButtons(); };

			buttonRemove = AddButton("Remove", 12, new EventHandler(buttonRemove_Click));
			buttonRemoveAll = AddButton("Remove all", 93, new EventHandler(buttonRemoveAll_Click));
			Button buttonClose = AddButton("Close", 273, null);
			// Close has no click handler; its DialogResult ends the modal dialog, and it also
			// serves as the Esc button.
			buttonClose.DialogResult = DialogResult.Cancel;
			CancelButton = buttonClose;
			Controls.Add(listPoints);

			FillList();
		}

		private Button AddButton(string text, int x, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.SetBounds(x, 224, 75, 23);
			if (click != null)
				button.Click += click;
			Controls.Add(button);
			return button;
		}

		private void FillList()
		{
			try
			{
				// If this read fails, points keeps its previous contents and the list is rebuilt
				// from them.
				points = device.GetTemperatureCalibrationPoints();
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
			listPoints.Items.Clear();
			foreach (TemperatureCalibrationPoint point in points)
				listPoints.Items.Add(new ListViewItem(new string[] {
					point.Temperature.ToString("0.000"), point.USensor.ToString("0.000000") }));
			UpdateButtons();
		}

		private void UpdateButtons()
		{
			buttonRemove.Enabled = listPoints.SelectedIndices.Count > 0;
			buttonRemoveAll.Enabled = points.Length > 0;
		}

		private bool Confirm(string question)
		{
			return MessageBox.Show(this, question, LabAssistantCore.ApplicationName,
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}

		private void buttonRemove_Click(object sender, EventArgs e)
		{
			if (!Confirm("Are you sure that you want to remove the selected calibration points?"))
				return;
			try
			{
				// Valid only because FillList built the list from points in the same order;
				// removal stops at the first failure, and the refresh below shows what remains.
				foreach (int index in listPoints.SelectedIndices)
					device.RemoveTemperatureCalibrationPoint(points[index]);
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
			FillList();
		}

		private void buttonRemoveAll_Click(object sender, EventArgs e)
		{
			if (!Confirm("Are you sure that you want to remove all calibration points?"))
				return;
			try
			{
				device.RemoveAllTemperatureCalibrationPoints();
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
			FillList();
		}
	}
}
