/*
 * A fixed dialog for entering a temperature and a calibrate-absolute-temperature flag for a
 * scheduled system calibration point. It is prefilled from a default point, and Add is enabled
 * only while the temperature field holds a defined value. That check runs again on each text
 * change. Add closes the dialog with OK and Cancel closes it with Cancel, through the buttons'
 * DialogResult. After an OK result the caller reads Settings, which builds a new point from the
 * current field and checkbox.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	/// <summary>
	/// Summary description for AddTemperatureForm.
	/// </summary>
	public class AddTemperatureForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.CheckBox cbCalibrateTemperature;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Label label1;
		private FormattedEdit editTemperature;

		public AddTemperatureForm(ScheduledSystemCalibrationPoint defaultPoint)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// An invalid default temperature leaves the field empty, so Add starts disabled.
			if (GaltaVan.Util.DoubleUtilities.IsValid(defaultPoint.Temperature))
			{
				this.editTemperature.Text = GaltaVan.Util.DoubleUtilities.toString(defaultPoint.Temperature);
			}
			this.cbCalibrateTemperature.Checked = defaultPoint.CalibrateTemperature;
			// This must come after prefilling, because it reads whether the temperature field is
			// still undefined.
			UpdateAddButton();
		}

		internal ScheduledSystemCalibrationPoint Settings
		{
			get
			{
				// Each read of Settings creates a new point from the control state at that moment,
				// so read it after the dialog closes with OK.
				double temperature = this.editTemperature.Value;
				return new ScheduledSystemCalibrationPoint(temperature, cbCalibrateTemperature.Checked);
			}
		}

		private void UpdateAddButton()
		{
			bool valueOk =!this.editTemperature.Undefined;
			this.buttonAdd.Enabled = valueOk;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.cbCalibrateTemperature = new System.Windows.Forms.CheckBox();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.editTemperature = new GaltaVan.UI.FormattedEdit();
			this.SuspendLayout();
			// 
			// cbCalibrateTemperature
			// 
			this.cbCalibrateTemperature.AutoSize = true;
			this.cbCalibrateTemperature.Location = new System.Drawing.Point(15, 33);
			this.cbCalibrateTemperature.Name = "cbCalibrateTemperature";
			this.cbCalibrateTemperature.Size = new System.Drawing.Size(169, 17);
			this.cbCalibrateTemperature.TabIndex = 16;
			this.cbCalibrateTemperature.Text = "Calibrate absolute temperature";
			this.cbCalibrateTemperature.UseVisualStyleBackColor = true;
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(205, 65);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 15;
			this.buttonCancel.Text = "Cancel";
			// 
			// buttonAdd
			// 
			this.buttonAdd.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonAdd.Location = new System.Drawing.Point(124, 65);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.Size = new System.Drawing.Size(75, 23);
			this.buttonAdd.TabIndex = 14;
			this.buttonAdd.Text = "Add";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 16);
			this.label1.TabIndex = 13;
			this.label1.Text = "Temperature:";
			// 
			// editTemperature
			// 
			this.editTemperature.BackColor = System.Drawing.Color.Transparent;
			this.editTemperature.EditColor = System.Drawing.SystemColors.Window;
			this.editTemperature.Location = new System.Drawing.Point(98, 7);
			this.editTemperature.Name = "editTemperature";
			this.editTemperature.ParsePrefix = false;
			this.editTemperature.Size = new System.Drawing.Size(84, 20);
			this.editTemperature.TabIndex = 12;
			this.editTemperature.TextChanged += new System.EventHandler(this.editTemperature_TextChanged);
			// 
			// AddTemperatureForm
			// 
			this.AcceptButton = this.buttonAdd;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(290, 100);
			this.ControlBox = false;
			this.Controls.Add(this.cbCalibrateTemperature);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonAdd);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.editTemperature);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddTemperatureForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Add Temperature";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Each edit re-evaluates Add, so clearing the field or entering text that does not parse
		/// disables it again.
		/// </summary>
		private void editTemperature_TextChanged(object sender, System.EventArgs e)
		{
			UpdateAddButton();
		}

		private void buttonAdd_Click(object sender, System.EventArgs e)
		{
		}
	}
}
