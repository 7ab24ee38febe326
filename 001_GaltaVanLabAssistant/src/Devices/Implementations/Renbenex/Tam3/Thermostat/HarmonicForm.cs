/*
 * Harmonic settings page. Two plain edits take the period and amplitude to send, and two read-only
 * subscribed edits show the device's running values. The arrow button sends the entered values in
 * one call. The display side updates through its subscriptions, not from this form.
 */
using System;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// The harmonic page of the thermostat's advanced settings: starts a sinusoidal oscillation of
	/// the bath temperature around its target with the period and amplitude entered, and shows the
	/// oscillation running (volatile harmonic.period and harmonic.amplitude).
	/// </summary>
	public class HarmonicForm : GaltaVan.UI.TopLevelForm
	{
		private System.Windows.Forms.GroupBox groupSet;
		private System.Windows.Forms.GroupBox groupCurrent;
		private GaltaVan.UI.FormattedEdit editPeriod;
		private GaltaVan.UI.FormattedEdit editAmplitude;
		private GaltaVan.LabAssistant.UI.SubscriberEdit currentPeriod;
		private GaltaVan.LabAssistant.UI.SubscriberEdit currentAmplitude;
		private System.Windows.Forms.Label labelPeriod;
		private System.Windows.Forms.Label labelAmplitude;
		private System.Windows.Forms.Label labelCurrentPeriod;
		private System.Windows.Forms.Label labelCurrentAmplitude;
		private System.Windows.Forms.Button startHarmonic;
		private TAM3ThermostatDevice device;

		private System.ComponentModel.Container components = null;

		public HarmonicForm(TAM3ThermostatDevice device)
		{
			this.device = device;
			InitializeComponent();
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
			this.groupSet = new System.Windows.Forms.GroupBox();
			this.groupCurrent = new System.Windows.Forms.GroupBox();
			this.editPeriod = new GaltaVan.UI.FormattedEdit();
			this.editAmplitude = new GaltaVan.UI.FormattedEdit();
			this.currentPeriod = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.currentAmplitude = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.labelPeriod = new System.Windows.Forms.Label();
			this.labelAmplitude = new System.Windows.Forms.Label();
			this.labelCurrentPeriod = new System.Windows.Forms.Label();
			this.labelCurrentAmplitude = new System.Windows.Forms.Label();
			this.startHarmonic = new System.Windows.Forms.Button();
			this.groupSet.SuspendLayout();
			this.groupCurrent.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupSet
			// 
			this.groupSet.Controls.Add(this.labelPeriod);
			this.groupSet.Controls.Add(this.editPeriod);
			this.groupSet.Controls.Add(this.labelAmplitude);
			this.groupSet.Controls.Add(this.editAmplitude);
			this.groupSet.Location = new System.Drawing.Point(12, 12);
			this.groupSet.Name = "groupSet";
			this.groupSet.Size = new System.Drawing.Size(160, 80);
			this.groupSet.TabStop = false;
			this.groupSet.Text = "Set harmonic";
			// 
			// labelPeriod
			// 
			this.labelPeriod.Location = new System.Drawing.Point(8, 24);
			this.labelPeriod.Size = new System.Drawing.Size(64, 14);
			this.labelPeriod.Text = "Period [s]";
			// 
			// editPeriod
			// 
			this.editPeriod.Location = new System.Drawing.Point(74, 20);
			this.editPeriod.Name = "editPeriod";
			this.editPeriod.Size = new System.Drawing.Size(76, 20);
			this.editPeriod.TabIndex = 0;
			// 
			// labelAmplitude
			// 
			this.labelAmplitude.Location = new System.Drawing.Point(8, 50);
			this.labelAmplitude.Size = new System.Drawing.Size(64, 14);
			this.labelAmplitude.Text = "Amplitude [K]";
			// 
			// editAmplitude
			// 
			this.editAmplitude.Location = new System.Drawing.Point(74, 46);
			this.editAmplitude.Name = "editAmplitude";
			this.editAmplitude.Size = new System.Drawing.Size(76, 20);
			this.editAmplitude.TabIndex = 1;
			// 
			// startHarmonic
			// 
			this.startHarmonic.Location = new System.Drawing.Point(180, 36);
			this.startHarmonic.Name = "startHarmonic";
			this.startHarmonic.Size = new System.Drawing.Size(42, 26);
			this.startHarmonic.TabIndex = 2;
			this.startHarmonic.Text = "->";
			this.startHarmonic.Click += new System.EventHandler(this.startHarmonic_Click);
			// 
			// groupCurrent
			// 
			this.groupCurrent.Controls.Add(this.labelCurrentPeriod);
			this.groupCurrent.Controls.Add(this.currentPeriod);
			this.groupCurrent.Controls.Add(this.labelCurrentAmplitude);
			this.groupCurrent.Controls.Add(this.currentAmplitude);
			this.groupCurrent.Location = new System.Drawing.Point(230, 12);
			this.groupCurrent.Name = "groupCurrent";
			this.groupCurrent.Size = new System.Drawing.Size(160, 80);
			this.groupCurrent.TabStop = false;
			this.groupCurrent.Text = "Current harmonic";
			// 
			// labelCurrentPeriod
			// 
			this.labelCurrentPeriod.Location = new System.Drawing.Point(8, 24);
			this.labelCurrentPeriod.Size = new System.Drawing.Size(64, 14);
			this.labelCurrentPeriod.Text = "Period";
			// 
			// currentPeriod
			// 
			this.currentPeriod.AllowFocus = false;
			this.currentPeriod.DataSetKey = "volatileData.publicData.harmonic.period";
			this.currentPeriod.Location = new System.Drawing.Point(74, 20);
			this.currentPeriod.ReadOnly = true;
			this.currentPeriod.Size = new System.Drawing.Size(76, 20);
			this.currentPeriod.Subscribe = true;
			this.currentPeriod.TabStop = false;
			// 
			// labelCurrentAmplitude
			// 
			this.labelCurrentAmplitude.Location = new System.Drawing.Point(8, 50);
			this.labelCurrentAmplitude.Size = new System.Drawing.Size(64, 14);
			this.labelCurrentAmplitude.Text = "Amplitude";
			// 
			// currentAmplitude
			// 
			this.currentAmplitude.AllowFocus = false;
			this.currentAmplitude.DataSetKey = "volatileData.publicData.harmonic.amplitude";
			this.currentAmplitude.Location = new System.Drawing.Point(74, 46);
			this.currentAmplitude.ReadOnly = true;
			this.currentAmplitude.Size = new System.Drawing.Size(76, 20);
			this.currentAmplitude.Subscribe = true;
			this.currentAmplitude.TabStop = false;
			// 
			// HarmonicForm
			// 
			this.ClientSize = new System.Drawing.Size(416, 253);
			this.Controls.Add(this.groupSet);
			this.Controls.Add(this.startHarmonic);
			this.Controls.Add(this.groupCurrent);
			this.Name = "HarmonicForm";
			this.Text = "HarmonicForm";
			this.groupSet.ResumeLayout(false);
			this.groupCurrent.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Both values must be entered; nothing is sent otherwise.
		/// </summary>
		private void startHarmonic_Click(object sender, System.EventArgs e)
		{
			try
			{
				// If either edit is empty, the click does nothing and shows no message.
				if (!editPeriod.Undefined && !editAmplitude.Undefined)
					device.StartHarmonicOscillation(editPeriod.Value, editAmplitude.Value);
			}
			catch (Exception ex)
			{
				// Device errors from the call are reported here, and the entered values stay in
				// the edits.
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
			}
		}
	}
}
