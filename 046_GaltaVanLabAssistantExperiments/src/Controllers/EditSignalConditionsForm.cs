/*
 * Fixed-size modal dialog that edits signal stability conditions through a SignalStabilityControl.
 * The constructor wraps the passed conditions in a DataSetEditHelper and gives the helper's
 * EditValue, not the original value, to the control along with the conditions provider. Edits
 * reach the helper's source only through Commit, which runs when OK is clicked. The two unit
 * properties pass straight through to the control.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments.Registered;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	public class EditSignalConditionsForm:GaltaVan.UI.TopLevelForm
	{
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private SignalStabilityControl signalStabilityControl;
		private System.ComponentModel.Container components = null;

		private DataSetEditHelper editHelper;

		public EditSignalConditionsForm(GaltaVan.DataSets.Value conditionsSettings, 
			ISignalConditionsProvider signalConditionsProvider)
		{
			InitializeComponent();

			// Must come after InitializeComponent, because the control these lines configure is
			// created there.
			editHelper=new DataSetEditHelper(conditionsSettings);
			this.signalStabilityControl.StabilityData=editHelper.EditValue;
			this.signalStabilityControl.SignalConditionsProvider=signalConditionsProvider;
		}

		/// <summary>
		/// Forwarded to and read back from the control, so reading it returns whatever the control
		/// currently holds.
		/// </summary>
		public string WantedSlopeUnit
		{
			get{return this.signalStabilityControl.WantedSlopeUnit;}
			set{this.signalStabilityControl.WantedSlopeUnit=value;}
		}

		public string WantedStdDevUnit
		{
			get{return this.signalStabilityControl.WantedStdDevUnit;}
			set{this.signalStabilityControl.WantedStdDevUnit=value;}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.signalStabilityControl = new SignalStabilityControl();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// signalStabilityControl
			// 
			this.signalStabilityControl.DataSetKey = "";
			this.signalStabilityControl.Location = new System.Drawing.Point(10, 10);
			this.signalStabilityControl.Name = "signalStabilityControl";
			this.signalStabilityControl.Size = new System.Drawing.Size(354, 138);
			this.signalStabilityControl.TabIndex = 0;
			this.signalStabilityControl.Title = "Signal stability conditions:";
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(156, 152);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(242, 152);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// 
			// EditSignalConditionsForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(366, 182);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.cancelButton,
																		  this.okButton,
																		  this.signalStabilityControl});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EditSignalConditionsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Modify Signal Conditions";
			this.Validating += new System.ComponentModel.CancelEventHandler(this.EditSignalConditionsForm_Validating);
			this.ResumeLayout(false);
		}
		#endregion

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// Button.OnClick sets the form's DialogResult before raising Click, so this runs
			// before ShowDialog returns OK. Cancel has no handler and never commits.
			editHelper.Commit();
		}

		private void EditSignalConditionsForm_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}
	}
}
