/*
 * A modal dialog that asks for the expected signal used when defining the signal gain.
 * ExpectedGainSignal reads and writes that value as a DoubleEx. An empty edit field maps to
 * DoubleEx.Undefined in both directions. Closing with OK is refused while the field is empty, so a
 * caller that gets OK can rely on a defined value. Cancel closes without this check.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	/// <summary>
	/// Summary description for DefineGainForm.
	/// </summary>
	public class DefineGainForm : TopLevelForm
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Label label3;
		private GaltaVan.UI.FormattedEdit expectedSignalEdit;
		private System.Windows.Forms.CheckBox chkDontShow;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DefineGainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Sets the information icon at run time, after InitializeComponent has created
			// pictureBox.
			pictureBox.Image = System.Drawing.SystemIcons.Information.ToBitmap();
		}

		/// <summary>
		/// Runs the base handling first, then vetoes the close. The veto applies only when the
		/// result is OK and no signal has been entered. Setting e.Cancel keeps the dialog open so
		/// the user can fill the field in.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing (e);
			if (DialogResult == DialogResult.OK && expectedSignalEdit.Undefined)
			{
				MessageBox.Show(this, "The expected signal must be entered before continuing.", LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				e.Cancel = true;
			}
		}
		#region Public Interface

		public DoubleEx ExpectedGainSignal
		{
			get
			{
				// A defined edit value is wrapped in a new DoubleEx. An empty field yields
				// DoubleEx.Undefined rather than a number.
				if (!expectedSignalEdit.Undefined)
					return new DoubleEx(expectedSignalEdit.Value);
				return DoubleEx.Undefined;
			}
			set
			{
				// An invalid DoubleEx clears the field by marking it undefined instead of writing
				// a number into it.
				if (value.Valid)
					expectedSignalEdit.Value = value.Value;
				else
					expectedSignalEdit.Undefined = true;
			}
		}		

		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only a managed dispose releases the designer container, and only when one was
			// created.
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
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.expectedSignalEdit = new GaltaVan.UI.FormattedEdit();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.label3 = new System.Windows.Forms.Label();
			this.chkDontShow = new System.Windows.Forms.CheckBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(76, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(340, 32);
			this.label1.TabIndex = 0;
			this.label1.Text = "Use the mouse in the plot to mark the range over which the signal average will be" +
				" calculated.";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(78, 66);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(88, 16);
			this.label2.TabIndex = 1;
			this.label2.Text = "Expected signal:";
			// 
			// expectedSignalEdit
			// 
			this.expectedSignalEdit.DefaultPrefix = "µ";
			this.expectedSignalEdit.Format = "#.###";
			this.expectedSignalEdit.Location = new System.Drawing.Point(178, 64);
			this.expectedSignalEdit.Name = "expectedSignalEdit";
			this.expectedSignalEdit.Size = new System.Drawing.Size(68, 20);
			this.expectedSignalEdit.TabIndex = 2;
			this.expectedSignalEdit.UsePrefix = true;
			this.expectedSignalEdit.ValueUnit = "W";
			// 
			// pictureBox
			// 
			this.pictureBox.Location = new System.Drawing.Point(16, 16);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(32, 32);
			this.pictureBox.TabIndex = 4;
			this.pictureBox.TabStop = false;
			this.pictureBox.Text = "pictureBox1";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(78, 104);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(238, 34);
			this.label3.TabIndex = 5;
			this.label3.Text = "The signal gain will be updated so that the average signal will match the expecte" +
				"d signal.";
			// 
			// chkDontShow
			// 
			this.chkDontShow.Location = new System.Drawing.Point(78, 148);
			this.chkDontShow.Name = "chkDontShow";
			this.chkDontShow.Size = new System.Drawing.Size(254, 32);
			this.chkDontShow.TabIndex = 6;
			this.chkDontShow.Text = "Don\'t show this message again, always use current heater output as expected signa" +
				"l";
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(128, 194);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 7;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(210, 194);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 8;
			this.cancelButton.Text = "Cancel";
			// 
			// DefineGainForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(412, 226);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.chkDontShow);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.expectedSignalEdit);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DefineGainForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Define Signal Gain";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
