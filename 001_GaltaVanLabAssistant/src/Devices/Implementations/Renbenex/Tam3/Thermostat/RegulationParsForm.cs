/*
 * Builds the rows of both regulator groups at construction from the device's current parameter
 * sets, so the rows are fixed once the page opens. The constructor runs InitializeComponent first
 * and then AddParameterEdits once per group. AddParameterEdits reads the set stored under a key
 * and adds a label and an edit for each float entry. Each edit is bound to its entry through
 * DataSetKey, so it shows the value and writes changes back. The two restore buttons call the
 * device directly, and failures in either path go to DeviceExceptionManager.
 */
using System;
using System.Windows.Forms;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// The regulation parameters page of the thermostat's advanced settings: every parameter of
	/// the absolute bath regulator and of the cooler regulator (persistent regulationParameters),
	/// each in an edit that writes a changed value back when it is left, and a button per regulator
	/// that restores its default parameters.
	/// </summary>
	public class RegulationParsForm : GaltaVan.UI.TopLevelForm
	{
		/// <summary>
		/// Key prefix of a parameter set: each edit's DataSetKey is this prefix, a dot and the
		/// entry name.
		/// </summary>
		private const string AbsoluteBathParametersKey = "persistentData.publicData.regulationParameters.absoluteBathParameters";
		private const string CoolerParametersKey = "persistentData.publicData.regulationParameters.coolerParameters";

		private System.Windows.Forms.GroupBox groupAbsoluteBath;
		private System.Windows.Forms.GroupBox groupCooler;
		private System.Windows.Forms.Button restoreAbsoluteBath;
		private System.Windows.Forms.Button restoreCooler;
		/// <summary>
		/// The source of both parameter sets read at construction and the target of the restore
		/// calls.
		/// </summary>
		private TAM3ThermostatDevice device;

		private System.ComponentModel.Container components = null;

		public RegulationParsForm(TAM3ThermostatDevice device)
		{
			this.device = device;
			InitializeComponent();
			// Must follow InitializeComponent, because the group boxes are created there.
			AddParameterEdits(groupAbsoluteBath, AbsoluteBathParametersKey);
			AddParameterEdits(groupCooler, CoolerParametersKey);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// One label and edit a row for each number of the parameter set, in the set's order.
		/// </summary>
		private void AddParameterEdits(GroupBox group, string key)
		{
			try
			{
				DataSet parameters = (DataSet)device.GetValue(key);
				// Rows start 20 px down, below the group caption, and each row takes 24 px; with
				// three float entries y ends at 92.
				int y = 20;
				foreach (string name in parameters.getKeys())
				{
					// Entries that are not FloatValue get no row and take no space.
					if (!(parameters.getValue(name) is FloatValue))
						continue;
					Label label = new Label();
					label.Location = new System.Drawing.Point(8, y + 4);
					label.Size = new System.Drawing.Size(200, 14);
					label.Text = name;
					GaltaVan.LabAssistant.UI.SubscriberEdit edit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
					edit.DataSetKey = key + "." + name;
					edit.Location = new System.Drawing.Point(210, y);
					edit.Size = new System.Drawing.Size(90, 20);
					edit.Subscribe = true;
					edit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.OnLeaveOrReturn;
					group.Controls.Add(label);
					group.Controls.Add(edit);
					y += 24;
				}
				// Fits the group to its rows: with three rows the height is 100, and with none it
				// is 28.
				group.Height = y + 8;
			}
			catch (Exception ex)
			{
				// If reading fails, the group keeps any rows already added and its designer height
				// of 40.
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.UpdateFailed(ex);
			}
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.groupAbsoluteBath = new System.Windows.Forms.GroupBox();
			this.groupCooler = new System.Windows.Forms.GroupBox();
			this.restoreAbsoluteBath = new System.Windows.Forms.Button();
			this.restoreCooler = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// groupAbsoluteBath
			// 
			this.groupAbsoluteBath.Location = new System.Drawing.Point(12, 12);
			this.groupAbsoluteBath.Name = "groupAbsoluteBath";
			this.groupAbsoluteBath.Size = new System.Drawing.Size(310, 40);
			this.groupAbsoluteBath.TabStop = false;
			this.groupAbsoluteBath.Text = "Absolute bath regulation";
			// 
			// restoreAbsoluteBath
			// 
			this.restoreAbsoluteBath.Location = new System.Drawing.Point(330, 20);
			this.restoreAbsoluteBath.Name = "restoreAbsoluteBath";
			this.restoreAbsoluteBath.Size = new System.Drawing.Size(120, 24);
			this.restoreAbsoluteBath.Text = "Restore defaults";
			this.restoreAbsoluteBath.Click += new System.EventHandler(this.restoreAbsoluteBath_Click);
			// 
			// groupCooler
			// 
			this.groupCooler.Location = new System.Drawing.Point(460, 12);
			this.groupCooler.Name = "groupCooler";
			this.groupCooler.Size = new System.Drawing.Size(310, 40);
			this.groupCooler.TabStop = false;
			this.groupCooler.Text = "Cooler regulation";
			// 
			// restoreCooler
			// 
			this.restoreCooler.Location = new System.Drawing.Point(778, 20);
			this.restoreCooler.Name = "restoreCooler";
			this.restoreCooler.Size = new System.Drawing.Size(120, 24);
			this.restoreCooler.Text = "Restore defaults";
			this.restoreCooler.Click += new System.EventHandler(this.restoreCooler_Click);
			// 
			// RegulationParsForm
			// 
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(910, 400);
			this.Controls.Add(this.groupAbsoluteBath);
			this.Controls.Add(this.restoreAbsoluteBath);
			this.Controls.Add(this.groupCooler);
			this.Controls.Add(this.restoreCooler);
			this.Name = "RegulationParsForm";
			this.Text = "RegulationParsForm";
			this.ResumeLayout(false);
		}
		#endregion

		private void restoreAbsoluteBath_Click(object sender, System.EventArgs e)
		{
			try
			{
				device.RestoreDefaultAbsoluteBathRegulationParameters();
			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void restoreCooler_Click(object sender, System.EventArgs e)
		{
			try
			{
				device.RestoreDefaultCoolerParameters();
			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
			}
		}
	}
}
