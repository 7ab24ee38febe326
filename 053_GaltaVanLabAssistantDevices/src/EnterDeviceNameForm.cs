/*
 * A dialog that shows a device's cached name and lets the user replace it. The constructor looks
 * up the device's cache and seeds both the label and the edit box with its name. Clicking OK
 * writes the edited name back to that cache, while Cancel leaves the cache as it was.
 */
namespace GaltaVan.LabAssistant.Devices
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	using GaltaVan.UI;

	public class EnterDeviceNameForm : System.Windows.Forms.Form
	{
		private DeviceCache deviceCache;

		private System.ComponentModel.Container components;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label currentDeviceNameLabel;
		private System.Windows.Forms.TextBox newNameEdit;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public EnterDeviceNameForm(Device device)
		{
			// The controls are created here, so this call must come before their Text is set.
			InitializeComponent();
			this.deviceCache = DeviceCacheManager.GetDeviceCache(device);
			this.currentDeviceNameLabel.Text = this.deviceCache.Name;
			this.newNameEdit.Text = this.deviceCache.Name;
		}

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

		private void okButton_click(object source, EventArgs e)
		{
			string newDeviceName = this.newNameEdit.Text.Trim();
			// Input that is blank after trimming, such as "   ", clears the assigned name instead
			// of storing an empty string.
			if (newDeviceName.Length > 0)
			{
				this.deviceCache.Name = newDeviceName;
			}
			else
			{
				this.deviceCache.ClearAssignedName();
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.cancelButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.currentDeviceNameLabel = new System.Windows.Forms.Label();
			this.newNameEdit = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(444, 96);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Cancel";
			// 
			// label1
			// 
			this.label1.Location = new Point(10, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Current name:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 62);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(80, 23);
			this.label3.TabIndex = 2;
			this.label3.Text = "New name:";
			// 
			// okButton
			// 
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(366, 96);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_click);
			// 
			// currentDeviceNameLabel
			// 
			this.currentDeviceNameLabel.Location = new System.Drawing.Point(94, 10);
			this.currentDeviceNameLabel.Name = "currentDeviceNameLabel";
			this.currentDeviceNameLabel.Size = new System.Drawing.Size(420, 32);
			this.currentDeviceNameLabel.TabIndex = 1;
			this.currentDeviceNameLabel.Text = "9996-001 TAM2 Calorimeter";
			// 
			// newNameEdit
			// 
			this.newNameEdit.Location = new System.Drawing.Point(96, 60);
			this.newNameEdit.Name = "newNameEdit";
			this.newNameEdit.Size = new System.Drawing.Size(422, 20);
			this.newNameEdit.TabIndex = 3;
			this.newNameEdit.Text = "";
			// 
			// EnterDeviceNameForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(526, 130);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.cancelButton,
																		  this.okButton,
																		  this.label3,
																		  this.newNameEdit,
																		  this.currentDeviceNameLabel,
																		  this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EnterDeviceNameForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Enter Device Name";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
