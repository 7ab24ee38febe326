/*
 * Settings page with a single checkbox bound to the fine heater sign-flip key. The checkbox
 * subscribes to the value and writes each change straight back, so the page needs no handlers of
 * its own.
 */
using System;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// The fine heater page of the thermostat's advanced settings: whether the regulator's fine
	/// heater output is taken with its sign flipped (the persistent fineHeater.isSignFlipped).
	/// </summary>
	public class FineHeaterSettingsForm : GaltaVan.UI.TopLevelForm
	{
		private GaltaVan.LabAssistant.UI.SubscriberCheckbox isSignFlipped;
		private System.Windows.Forms.GroupBox groupFineHeater;
		private TAM3ThermostatDevice device;

		/// <summary>
		/// Stays null here, which is why Dispose checks for it.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FineHeaterSettingsForm(TAM3ThermostatDevice device)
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
			this.groupFineHeater = new System.Windows.Forms.GroupBox();
			this.isSignFlipped = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.groupFineHeater.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupFineHeater
			// 
			this.groupFineHeater.Controls.Add(this.isSignFlipped);
			this.groupFineHeater.Location = new System.Drawing.Point(12, 12);
			this.groupFineHeater.Name = "groupFineHeater";
			this.groupFineHeater.Size = new System.Drawing.Size(260, 56);
			this.groupFineHeater.TabIndex = 0;
			this.groupFineHeater.TabStop = false;
			this.groupFineHeater.Text = "Fine heater";
			// 
			// isSignFlipped
			// 
			this.isSignFlipped.DataSetKey = "persistentData.publicData.fineHeater.isSignFlipped";
			this.isSignFlipped.Location = new System.Drawing.Point(12, 22);
			this.isSignFlipped.Name = "isSignFlipped";
			this.isSignFlipped.Size = new System.Drawing.Size(236, 20);
			this.isSignFlipped.Subscribe = true;
			this.isSignFlipped.TabIndex = 0;
			this.isSignFlipped.Text = "Heater output sign flipped";
			this.isSignFlipped.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnChange;
			// 
			// FineHeaterSettingsForm
			// 
			this.ClientSize = new System.Drawing.Size(416, 253);
			this.Controls.Add(this.groupFineHeater);
			this.Name = "FineHeaterSettingsForm";
			this.Text = "FineHeaterSettingsForm";
			this.groupFineHeater.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
