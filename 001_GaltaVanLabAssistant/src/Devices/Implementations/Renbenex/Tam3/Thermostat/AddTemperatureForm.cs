/*
 * A fixed modal dialog that edits one scheduled system calibration point, made of a temperature
 * and four calibrate flags. The constructor seeds the controls from a default point. The Add
 * button stays enabled only while the temperature field holds a defined value. Add and Cancel
 * close the dialog through their OK and Cancel dialog results, and after OK the caller reads
 * Settings to get the entered point.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Dialog for adding a temperature to a scheduled system calibration.
	/// </summary>
	public class AddTemperatureForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonAdd;
		private System.Windows.Forms.Label label1;
		private GaltaVan.UI.FormattedEdit editTemperature;
		private System.Windows.Forms.CheckBox cbCalibratePt;
		private System.Windows.Forms.CheckBox cbCalibrateThermostat;
		private System.Windows.Forms.CheckBox cbCalibrateCalorimeters;
		private System.Windows.Forms.CheckBox cbCalibrateHeatflow;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.editTemperature = new GaltaVan.UI.FormattedEdit();
			this.cbCalibratePt = new System.Windows.Forms.CheckBox();
			this.cbCalibrateThermostat = new System.Windows.Forms.CheckBox();
			this.cbCalibrateCalorimeters = new System.Windows.Forms.CheckBox();
			this.cbCalibrateHeatflow = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(205, 136);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 7;
			this.buttonCancel.Text = "Cancel";
			// 
			// buttonAdd
			// 
			this.buttonAdd.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonAdd.Location = new System.Drawing.Point(124, 136);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.Size = new System.Drawing.Size(75, 23);
			this.buttonAdd.TabIndex = 6;
			this.buttonAdd.Text = "Add";
			this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 16);
			this.label1.TabIndex = 5;
			this.label1.Text = "Temperature:";
			// 
			// editTemperature
			// 
			this.editTemperature.Location = new System.Drawing.Point(98, 7);
			this.editTemperature.Name = "editTemperature";
			this.editTemperature.ParsePrefix = false;
			this.editTemperature.Size = new System.Drawing.Size(84, 20);
			this.editTemperature.TabIndex = 4;
			this.editTemperature.TextChanged += new System.EventHandler(this.editTemperature_TextChanged);
			// 
			// cbCalibratePt
			// 
			this.cbCalibratePt.AutoSize = true;
			this.cbCalibratePt.Location = new System.Drawing.Point(15, 33);
			this.cbCalibratePt.Name = "cbCalibratePt";
			this.cbCalibratePt.Size = new System.Drawing.Size(84, 17);
			this.cbCalibratePt.TabIndex = 8;
			this.cbCalibratePt.Text = "Calibrate PT";
			this.cbCalibratePt.UseVisualStyleBackColor = true;
			// 
			// cbCalibrateThermostat
			// 
			this.cbCalibrateThermostat.AutoSize = true;
			this.cbCalibrateThermostat.Location = new System.Drawing.Point(15, 56);
			this.cbCalibrateThermostat.Name = "cbCalibrateThermostat";
			this.cbCalibrateThermostat.Size = new System.Drawing.Size(119, 17);
			this.cbCalibrateThermostat.TabIndex = 9;
			this.cbCalibrateThermostat.Text = "Calibrate thermostat";
			this.cbCalibrateThermostat.UseVisualStyleBackColor = true;
			// 
			// cbCalibrateCalorimeters
			// 
			this.cbCalibrateCalorimeters.AutoSize = true;
			this.cbCalibrateCalorimeters.Location = new System.Drawing.Point(15, 79);
			this.cbCalibrateCalorimeters.Name = "cbCalibrateCalorimeters";
			this.cbCalibrateCalorimeters.Size = new System.Drawing.Size(126, 17);
			this.cbCalibrateCalorimeters.TabIndex = 10;
			this.cbCalibrateCalorimeters.Text = "Calibrate calorimeters";
			this.cbCalibrateCalorimeters.UseVisualStyleBackColor = true;
			// 
			// cbCalibrateHeatflow
			// 
			this.cbCalibrateHeatflow.AutoSize = true;
			this.cbCalibrateHeatflow.Location = new System.Drawing.Point(15, 102);
			this.cbCalibrateHeatflow.Name = "cbCalibrateHeatflow";
			this.cbCalibrateHeatflow.Size = new System.Drawing.Size(113, 17);
			this.cbCalibrateHeatflow.TabIndex = 11;
			this.cbCalibrateHeatflow.Text = "Calibrate heat flow";
			this.cbCalibrateHeatflow.UseVisualStyleBackColor = true;
			// 
			// AddTemperatureForm
			// 
			this.AcceptButton = this.buttonAdd;
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size( 292, 171 );
			this.ControlBox = false;
			this.Controls.Add( this.cbCalibrateHeatflow );
			this.Controls.Add( this.cbCalibrateCalorimeters );
			this.Controls.Add( this.cbCalibrateThermostat );
			this.Controls.Add( this.cbCalibratePt );
			this.Controls.Add( this.buttonCancel );
			this.Controls.Add( this.buttonAdd );
			this.Controls.Add( this.label1 );
			this.Controls.Add( this.editTemperature );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddTemperatureForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Add Temperature";
			this.ResumeLayout( false );
			this.PerformLayout();

		}
		#endregion

		internal AddTemperatureForm(ScheduledSystemCalibrationPoint defaultPoint)
		{
			InitializeComponent();

			// An invalid default temperature leaves the field blank, so Add starts disabled.
			if (GaltaVan.Util.DoubleUtilities.IsValid(defaultPoint.Temperature)) 
				editTemperature.Text = GaltaVan.Util.DoubleUtilities.toString(defaultPoint.Temperature); 
			
			cbCalibratePt.Checked = defaultPoint.CalibratePt;
			cbCalibrateThermostat.Checked = defaultPoint.CalibrateThermostat;
			cbCalibrateCalorimeters.Checked = defaultPoint.CalibrateCalorimeters;
			cbCalibrateHeatflow.Checked = defaultPoint.CalibrateHeatflow;						
			
			// Needed because a blank field raises no TextChanged, so without this call the button
			// state would never be set at start.
			UpdateAddButton();
		}

		internal ScheduledSystemCalibrationPoint Settings
		{
			get
			{
				// Each read builds a new point from the current state of the controls, so later
				// edits are not reflected in a point already returned.
				double temp = editTemperature.Value;
				return new ScheduledSystemCalibrationPoint(
					temp,
					cbCalibratePt.Checked,
					cbCalibrateThermostat.Checked,
					cbCalibrateCalorimeters.Checked,
					cbCalibrateHeatflow.Checked);
			}
		}

		private void UpdateAddButton()
		{
			// Undefined covers a blank or unparsable field; any defined value, of any size,
			// enables Add.
			bool canAdd = !editTemperature.Undefined;
			buttonAdd.Enabled = canAdd;
		}

		private void editTemperature_TextChanged(object sender, System.EventArgs e)
		{
			UpdateAddButton();
		}

		private void buttonAdd_Click(object sender, System.EventArgs e)
		{

		}


	}

}
