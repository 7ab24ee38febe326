/*
 * Dialog that picks the grouping for autoconfiguration, with list entries mapped by position onto
 * Groupings. OK starts disabled in the designer and is enabled once a selection is made. The
 * caller reads Grouping after the dialog returns OK.
 */
using System;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
	/// <summary>
	/// Asks for the grouping (channels a device) by which the configurator divides all available AD
	/// units into devices anew. None while nothing is chosen.
	/// </summary>
	public class AutoConfigureForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Kept in the same order as GroupingTexts, because the selected index indexes this array.
		/// </summary>
		private static readonly MiniCalGrouping[] Groupings = {
			MiniCalGrouping.Unit, MiniCalGrouping.UnitHalf, MiniCalGrouping.TwoUnits, MiniCalGrouping.FourUnits };
		private static readonly string[] GroupingTexts = { "3 channels", "6 channels", "24 channels", "48 channels" };

		private System.Windows.Forms.Label labelGrouping;
		private System.Windows.Forms.ComboBox comboGrouping;
		private System.Windows.Forms.Label labelWarning;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;

		public AutoConfigureForm()
		{
			InitializeComponent();
			comboGrouping.Items.AddRange(GroupingTexts);
		}

		public MiniCalGrouping Grouping
		{
			get { return comboGrouping.SelectedIndex < 0 ? MiniCalGrouping.None : Groupings[comboGrouping.SelectedIndex]; }
		}

		private void comboGrouping_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Only a selection change can enable OK; the DropDownList style means no text can be
			// typed in.
			buttonOk.Enabled = Grouping != MiniCalGrouping.None;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelGrouping = new System.Windows.Forms.Label();
			this.comboGrouping = new System.Windows.Forms.ComboBox();
			this.labelWarning = new System.Windows.Forms.Label();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelGrouping
			// 
			this.labelGrouping.Location = new System.Drawing.Point(12, 15);
			this.labelGrouping.Size = new System.Drawing.Size(80, 14);
			this.labelGrouping.Text = "Grouping:";
			// 
			// comboGrouping
			// 
			this.comboGrouping.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboGrouping.Location = new System.Drawing.Point(100, 12);
			this.comboGrouping.Name = "comboGrouping";
			this.comboGrouping.Size = new System.Drawing.Size(120, 21);
			this.comboGrouping.TabIndex = 0;
			this.comboGrouping.SelectedIndexChanged += new System.EventHandler(this.comboGrouping_SelectedIndexChanged);
			// 
			// labelWarning
			// 
			this.labelWarning.Location = new System.Drawing.Point(12, 42);
			this.labelWarning.Size = new System.Drawing.Size(210, 30);
			this.labelWarning.Text = "All devices are removed and made anew of the available units.";
			// 
			// buttonOk
			// 
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Enabled = false;
			this.buttonOk.Location = new System.Drawing.Point(64, 78);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 1;
			this.buttonOk.Text = "OK";
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(145, 78);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.Text = "Cancel";
			// 
			// AutoConfigureForm
			// 
			this.AcceptButton = this.buttonOk;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(234, 113);
			this.Controls.Add(this.labelGrouping);
			this.Controls.Add(this.comboGrouping);
			this.Controls.Add(this.labelWarning);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AutoConfigureForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Autoconfigure";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
