/*
 * Dialog for a new multi-calorimeter device, with an id text box and a grouping list whose entries
 * map by position onto Groupings. Every text or selection change recomputes whether OK is enabled.
 * OK and Cancel close the dialog with their DialogResult, and the caller then reads DeviceId and
 * Grouping.
 */
using System;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
	/// <summary>
	/// Asks for the id and the grouping (channels a device) of a multi-calorimeter device that the
	/// configurator makes of the available AD units. The id is a positive number, as device ids
	/// are (DeviceUtil.getIdDeviceInt); OK is offered only for one with a grouping chosen.
	/// </summary>
	public class AddDeviceForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Kept in the same order as GroupingTexts, since a list index picks the grouping at that
		/// position; for example, index 2, "24 channels", gives TwoUnits.
		/// </summary>
		private static readonly MiniCalGrouping[] Groupings = {
			MiniCalGrouping.Unit, MiniCalGrouping.UnitHalf, MiniCalGrouping.TwoUnits, MiniCalGrouping.FourUnits };
		private static readonly string[] GroupingTexts = { "3 channels", "6 channels", "24 channels", "48 channels" };

		private System.Windows.Forms.Label labelDeviceId;
		private System.Windows.Forms.TextBox editDeviceId;
		private System.Windows.Forms.Label labelGrouping;
		private System.Windows.Forms.ComboBox comboGrouping;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;

		public AddDeviceForm()
		{
			InitializeComponent();
			comboGrouping.Items.AddRange(GroupingTexts);
			// The designer leaves OK enabled, so this call disables it until both inputs are
			// valid.
			UpdateOk();
		}

		/// <summary>
		/// Null while the id entered is not a positive number.
		/// </summary>
		public string DeviceId
		{
			get { return DeviceUtil.getIdDeviceInt(editDeviceId.Text.Trim()) > 0 ? editDeviceId.Text.Trim() : null; }
			set { editDeviceId.Text = value; }
		}

		public MiniCalGrouping Grouping
		{
			get { return comboGrouping.SelectedIndex < 0 ? MiniCalGrouping.None : Groupings[comboGrouping.SelectedIndex]; }
			// A grouping not in the array gives index -1, which clears the selection, so the
			// getter then reads back None.
			set { comboGrouping.SelectedIndex = Array.IndexOf(Groupings, value); }
		}

		private void UpdateOk()
		{
			buttonOk.Enabled = DeviceId != null && Grouping != MiniCalGrouping.None;
		}

		private void input_Changed(object sender, EventArgs e)
		{
			UpdateOk();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelDeviceId = new System.Windows.Forms.Label();
			this.editDeviceId = new System.Windows.Forms.TextBox();
			this.labelGrouping = new System.Windows.Forms.Label();
			this.comboGrouping = new System.Windows.Forms.ComboBox();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelDeviceId
			// 
			this.labelDeviceId.Location = new System.Drawing.Point(12, 15);
			this.labelDeviceId.Size = new System.Drawing.Size(80, 14);
			this.labelDeviceId.Text = "Device id:";
			// 
			// editDeviceId
			// 
			this.editDeviceId.Location = new System.Drawing.Point(100, 12);
			this.editDeviceId.Name = "editDeviceId";
			this.editDeviceId.Size = new System.Drawing.Size(120, 20);
			this.editDeviceId.TabIndex = 0;
			this.editDeviceId.TextChanged += new System.EventHandler(this.input_Changed);
			// 
			// labelGrouping
			// 
			this.labelGrouping.Location = new System.Drawing.Point(12, 45);
			this.labelGrouping.Size = new System.Drawing.Size(80, 14);
			this.labelGrouping.Text = "Grouping:";
			// 
			// comboGrouping
			// 
			this.comboGrouping.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboGrouping.Location = new System.Drawing.Point(100, 42);
			this.comboGrouping.Name = "comboGrouping";
			this.comboGrouping.Size = new System.Drawing.Size(120, 21);
			this.comboGrouping.TabIndex = 1;
			this.comboGrouping.SelectedIndexChanged += new System.EventHandler(this.input_Changed);
			// 
			// buttonOk
			// 
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Location = new System.Drawing.Point(64, 78);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 2;
			this.buttonOk.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(145, 78);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			// 
			// AddDeviceForm
			// 
			this.AcceptButton = this.buttonOk;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(234, 113);
			this.Controls.Add(this.labelDeviceId);
			this.Controls.Add(this.editDeviceId);
			this.Controls.Add(this.labelGrouping);
			this.Controls.Add(this.comboGrouping);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddDeviceForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Device";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
