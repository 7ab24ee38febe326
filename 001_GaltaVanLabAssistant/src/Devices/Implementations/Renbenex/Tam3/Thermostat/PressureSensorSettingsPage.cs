/*
 * Room pressure sensor page. The installed checkbox is written to the device on every change, and
 * the arrow button sends both entered voltages in one call. Two read-only edits subscribe to the
 * stored voltages under SensorKey. The checkbox is loaded from the device only once, when the page
 * is built.
 */
using System;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// The pressure sensor page of the thermostat's advanced settings: whether the thermostat has
	/// a room pressure sensor, and the sensor voltages at 0 and 1 bar that convert its readings
	/// (persistent roomPressureSensor).
	/// </summary>
	public class PressureSensorSettingsPage : GaltaVan.UI.TopLevelForm
	{
		/// <summary>
		/// Prefix for the two subscribed voltage keys, uZeroBar and uOneBar, which are built in
		/// InitializeComponent.
		/// </summary>
		private const string SensorKey = "persistentData.publicData.roomPressureSensor";

		private System.Windows.Forms.CheckBox hasSensor;
		private System.Windows.Forms.GroupBox groupSet;
		private System.Windows.Forms.GroupBox groupCurrent;
		private GaltaVan.UI.FormattedEdit editZeroBar;
		private GaltaVan.UI.FormattedEdit editOneBar;
		private GaltaVan.LabAssistant.UI.SubscriberEdit currentZeroBar;
		private GaltaVan.LabAssistant.UI.SubscriberEdit currentOneBar;
		private System.Windows.Forms.Label labelZeroBar;
		private System.Windows.Forms.Label labelOneBar;
		private System.Windows.Forms.Label labelCurrentZeroBar;
		private System.Windows.Forms.Label labelCurrentOneBar;
		private System.Windows.Forms.Button setVoltages;
		private TAM3ThermostatDevice device;

		private System.ComponentModel.Container components = null;

		public PressureSensorSettingsPage(TAM3ThermostatDevice device)
		{
			this.device = device;
			InitializeComponent();
			try
			{
				// Loaded before the handler is attached, so setting the initial state does not
				// write it back to the device.
				hasSensor.Checked = device.HasRoomPressureSensor;
			}
			catch (Exception ex)
			{
				// On failure the checkbox stays unchecked, and the handler is still attached
				// below.
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.UpdateFailed(ex);
			}
			hasSensor.CheckedChanged += new EventHandler(hasSensor_CheckedChanged);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.hasSensor = new System.Windows.Forms.CheckBox();
			this.groupSet = new System.Windows.Forms.GroupBox();
			this.groupCurrent = new System.Windows.Forms.GroupBox();
			this.editZeroBar = new GaltaVan.UI.FormattedEdit();
			this.editOneBar = new GaltaVan.UI.FormattedEdit();
			this.currentZeroBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.currentOneBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.labelZeroBar = new System.Windows.Forms.Label();
			this.labelOneBar = new System.Windows.Forms.Label();
			this.labelCurrentZeroBar = new System.Windows.Forms.Label();
			this.labelCurrentOneBar = new System.Windows.Forms.Label();
			this.setVoltages = new System.Windows.Forms.Button();
			this.groupSet.SuspendLayout();
			this.groupCurrent.SuspendLayout();
			this.SuspendLayout();
			// 
			// hasSensor
			// 
			this.hasSensor.Location = new System.Drawing.Point(12, 10);
			this.hasSensor.Name = "hasSensor";
			this.hasSensor.Size = new System.Drawing.Size(260, 20);
			this.hasSensor.TabIndex = 0;
			this.hasSensor.Text = "Room pressure sensor installed";
			// 
			// groupSet
			// 
			this.groupSet.Controls.Add(this.labelZeroBar);
			this.groupSet.Controls.Add(this.editZeroBar);
			this.groupSet.Controls.Add(this.labelOneBar);
			this.groupSet.Controls.Add(this.editOneBar);
			this.groupSet.Location = new System.Drawing.Point(12, 40);
			this.groupSet.Name = "groupSet";
			this.groupSet.Size = new System.Drawing.Size(160, 80);
			this.groupSet.TabStop = false;
			this.groupSet.Text = "Set sensor voltages";
			// 
			// labelZeroBar
			// 
			this.labelZeroBar.Location = new System.Drawing.Point(8, 24);
			this.labelZeroBar.Size = new System.Drawing.Size(64, 14);
			this.labelZeroBar.Text = "0 bar [V]";
			// 
			// editZeroBar
			// 
			this.editZeroBar.Location = new System.Drawing.Point(74, 20);
			this.editZeroBar.Size = new System.Drawing.Size(76, 20);
			this.editZeroBar.TabIndex = 1;
			// 
			// labelOneBar
			// 
			this.labelOneBar.Location = new System.Drawing.Point(8, 50);
			this.labelOneBar.Size = new System.Drawing.Size(64, 14);
			this.labelOneBar.Text = "1 bar [V]";
			// 
			// editOneBar
			// 
			this.editOneBar.Location = new System.Drawing.Point(74, 46);
			this.editOneBar.Size = new System.Drawing.Size(76, 20);
			this.editOneBar.TabIndex = 2;
			// 
			// setVoltages
			// 
			this.setVoltages.Location = new System.Drawing.Point(180, 64);
			this.setVoltages.Name = "setVoltages";
			this.setVoltages.Size = new System.Drawing.Size(42, 26);
			this.setVoltages.TabIndex = 3;
			this.setVoltages.Text = "->";
			this.setVoltages.Click += new System.EventHandler(this.setVoltages_Click);
			// 
			// groupCurrent
			// 
			this.groupCurrent.Controls.Add(this.labelCurrentZeroBar);
			this.groupCurrent.Controls.Add(this.currentZeroBar);
			this.groupCurrent.Controls.Add(this.labelCurrentOneBar);
			this.groupCurrent.Controls.Add(this.currentOneBar);
			this.groupCurrent.Location = new System.Drawing.Point(230, 40);
			this.groupCurrent.Name = "groupCurrent";
			this.groupCurrent.Size = new System.Drawing.Size(160, 80);
			this.groupCurrent.TabStop = false;
			this.groupCurrent.Text = "Current sensor voltages";
			// 
			// labelCurrentZeroBar
			// 
			this.labelCurrentZeroBar.Location = new System.Drawing.Point(8, 24);
			this.labelCurrentZeroBar.Size = new System.Drawing.Size(64, 14);
			this.labelCurrentZeroBar.Text = "0 bar";
			// 
			// currentZeroBar
			// 
			this.currentZeroBar.AllowFocus = false;
			this.currentZeroBar.DataSetKey = SensorKey + ".uZeroBar";
			this.currentZeroBar.Location = new System.Drawing.Point(74, 20);
			this.currentZeroBar.ReadOnly = true;
			this.currentZeroBar.Size = new System.Drawing.Size(76, 20);
			this.currentZeroBar.Subscribe = true;
			this.currentZeroBar.TabStop = false;
			// 
			// labelCurrentOneBar
			// 
			this.labelCurrentOneBar.Location = new System.Drawing.Point(8, 50);
			this.labelCurrentOneBar.Size = new System.Drawing.Size(64, 14);
			this.labelCurrentOneBar.Text = "1 bar";
			// 
			// currentOneBar
			// 
			this.currentOneBar.AllowFocus = false;
			this.currentOneBar.DataSetKey = SensorKey + ".uOneBar";
			this.currentOneBar.Location = new System.Drawing.Point(74, 46);
			this.currentOneBar.ReadOnly = true;
			this.currentOneBar.Size = new System.Drawing.Size(76, 20);
			this.currentOneBar.Subscribe = true;
			this.currentOneBar.TabStop = false;
			// 
			// PressureSensorSettingsPage
			// 
			this.ClientSize = new System.Drawing.Size(416, 253);
			this.Controls.Add(this.hasSensor);
			this.Controls.Add(this.groupSet);
			this.Controls.Add(this.setVoltages);
			this.Controls.Add(this.groupCurrent);
			this.Name = "PressureSensorSettingsPage";
			this.Text = "PressureSensorSettingsPage";
			this.groupSet.ResumeLayout(false);
			this.groupCurrent.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private void hasSensor_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				// Each toggle is sent at once. If the device rejects it, the checkbox keeps the
				// new state and the failure is reported.
				device.HasRoomPressureSensor = hasSensor.Checked;
			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
			}
		}

		/// <summary>
		/// Both voltages must be entered; nothing is sent otherwise.
		/// </summary>
		private void setVoltages_Click(object sender, EventArgs e)
		{
			try
			{
				// The voltages are sent in one call whatever the checkbox shows. The displayed
				// values change only through their subscriptions.
				if (!editZeroBar.Undefined && !editOneBar.Undefined)
					device.SetRoomPressureSensorSettings(editZeroBar.Value, editOneBar.Value);
			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
			}
		}
	}
}
