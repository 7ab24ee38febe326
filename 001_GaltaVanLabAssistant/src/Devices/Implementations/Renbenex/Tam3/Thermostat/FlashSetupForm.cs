/*
 * Shows and edits the info string stored at slot 0 of a TAM3 thermostat device. updateFlashData
 * runs on construction and after each write: it reads the string, shows it in quotes, splits its
 * adr, sn and devId entries into edit boxes, and shows the RPC version in hex. Write to flash
 * reads the string again, replaces only the fields the user filled in, and writes the result back
 * to slot 0, so other entries in the string are kept.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class FlashSetupForm : TopLevelForm
  {
		private System.ComponentModel.Container components = null;

    /// <summary>
    /// Assigned before InitializeComponent and updateFlashData, which reads from it immediately.
    /// </summary>
    TAM3ThermostatDevice device;

		private System.Windows.Forms.Label labelPromVersion;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.TextBox editDeviceId;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button buttonWriteFlash;
		private System.Windows.Forms.TextBox editSN;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox editAddress;
		private System.Windows.Forms.Label labelInfoString;
		private System.Windows.Forms.Label label1;


    #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.labelPromVersion = new System.Windows.Forms.Label();
      this.label8 = new System.Windows.Forms.Label();
      this.editDeviceId = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.buttonWriteFlash = new System.Windows.Forms.Button();
			this.editSN = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.editAddress = new System.Windows.Forms.TextBox();
            this.labelInfoString = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelPromVersion
            // 
            this.labelPromVersion.Location = new System.Drawing.Point(94, 12);
            this.labelPromVersion.Name = "labelPromVersion";
            this.labelPromVersion.Size = new System.Drawing.Size(100, 12);
            this.labelPromVersion.TabIndex = 28;
            this.labelPromVersion.Text = "label11";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(10, 12);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(82, 12);
            this.label8.TabIndex = 27;
            this.label8.Text = "PROM version:";
            // 
            // editDeviceId
            // 
            this.editDeviceId.Location = new System.Drawing.Point(68, 84);
            this.editDeviceId.Name = "editDeviceId";
            this.editDeviceId.Size = new System.Drawing.Size(54, 20);
            this.editDeviceId.TabIndex = 26;
            this.editDeviceId.Text = "textBox1";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 86);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(56, 14);
            this.label2.TabIndex = 25;
            this.label2.Text = "Device id:";
            // 
            // buttonWriteFlash
            // 
            this.buttonWriteFlash.Location = new System.Drawing.Point(22, 118);
            this.buttonWriteFlash.Name = "buttonWriteFlash";
            this.buttonWriteFlash.Size = new System.Drawing.Size(82, 23);
            this.buttonWriteFlash.TabIndex = 24;
            this.buttonWriteFlash.Text = "Write to flash";
            this.buttonWriteFlash.Click += new System.EventHandler(this.buttonWriteFlash_Click);
            // 
            // editSN
            // 
            this.editSN.Location = new System.Drawing.Point(186, 56);
            this.editSN.Name = "editSN";
            this.editSN.Size = new System.Drawing.Size(54, 20);
            this.editSN.TabIndex = 23;
            this.editSN.Text = "textBox1";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(130, 58);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(56, 16);
            this.label4.TabIndex = 22;
            this.label4.Text = "Serial no.:";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(10, 60);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(50, 12);
            this.label3.TabIndex = 21;
            this.label3.Text = "Address:";
            // 
            // editAddress
            // 
            this.editAddress.Location = new System.Drawing.Point(62, 56);
            this.editAddress.Name = "editAddress";
            this.editAddress.Size = new System.Drawing.Size(54, 20);
            this.editAddress.TabIndex = 20;
            this.editAddress.Text = "textBox1";
            // 
            // labelInfoString
            // 
            this.labelInfoString.Location = new System.Drawing.Point(68, 32);
            this.labelInfoString.Name = "labelInfoString";
            this.labelInfoString.Size = new System.Drawing.Size(412, 12);
            this.labelInfoString.TabIndex = 19;
            this.labelInfoString.Text = "\"adr:114,sn:114,devId:4003,devId:4004,multiIndex:0\"";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 12);
            this.label1.TabIndex = 18;
            this.label1.Text = "Board info:";
            // 
            // FlashSetupForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(624, 427);
            this.Controls.Add(this.labelPromVersion);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.editDeviceId);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.buttonWriteFlash);
            this.Controls.Add(this.editSN);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.editAddress);
            this.Controls.Add(this.labelInfoString);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FlashSetupForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Flash Setup";
            this.ResumeLayout(false);

		}
		#endregion

    public FlashSetupForm(TAM3ThermostatDevice device)
    {
      this.device = device;
			InitializeComponent();
      updateFlashData();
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

    /// <summary>
    /// Any read failure becomes null, which callers take to mean "unreadable".
    /// </summary>
    private String getInfoStr() {
      try {
        return device.ReadInfo(0);
      }
      catch (Exception) {
        return null;
      }
    }
    


    private void updateFlashData() {
      String infoStr = getInfoStr();
      // An unreadable device is shown as empty quotes, and the field lookups then run on the empty
      // string.
      if (infoStr == null)
        infoStr = "";
      labelInfoString.Text = "\"" + infoStr + "\"";
      editAddress.Text = DeviceUtil.lookupInfoData(infoStr, "adr");
      editSN.Text = DeviceUtil.lookupInfoData(infoStr, "sn");
      editDeviceId.Text = DeviceUtil.lookupInfoData(infoStr, "devId");

      try {
      	int PROMVersion = device.RPCVersion;
      	// The version is shown in lowercase hex, for example 26 shows as "1a".
      	labelPromVersion.Text = PROMVersion.ToString("x");
      }
      catch (Exception ex) {
      	// Only the version label is affected; the info fields above are already filled.
      	DeviceExceptionManager.UpdateFailed(ex);
      }
    }

    private void buttonWriteFlash_Click(object sender, EventArgs e) {
      // The write is based on the device's current string rather than the displayed one; if that
      // string can't be read, nothing is written.
      String infoStr = getInfoStr();
      if (infoStr == null)
        return;
      try {
        // An empty box leaves that key as it is in the string.
        if (editDeviceId.Text.Length > 0) {
          // Non-numeric text makes Int32.Parse throw. The outer catch is empty, so the write is
          // then skipped without any message.
          int id = Int32.Parse(editDeviceId.Text);
          if (id <= 0) {
            MessageBox.Show("Device ID must be greater than zero", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
          }
          // Rebuilding the text from the parsed number normalises it; for example "007" is stored
          // as "7".
          infoStr = DeviceUtil.setData(infoStr, "devId", "" + id);
        }
        if (editSN.Text.Length > 0) {
          int sn = Int32.Parse(editSN.Text);
          if (sn <= 0) {
            MessageBox.Show("Serial number must be greater than zero", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
          }
          infoStr = DeviceUtil.setData(infoStr, "sn", "" + sn);
        }
        if (editAddress.Text.Length > 0) {
          // Unlike the device ID and serial number, the address has no lower bound check.
          int address = Int32.Parse(editAddress.Text);
          infoStr = DeviceUtil.setData(infoStr, "adr", "" + address);
        }

        try {
          device.WriteInfo(0, infoStr);
        }
        catch (Exception ex) {
          // A failed write is reported, and the form still refreshes from the device below.
          DeviceExceptionManager.ActionFailed(ex);
        }

        // Reloads all fields from the device, so the edits show what was actually stored.
        updateFlashData();
      }
      catch (Exception) {
      }
    }

	}
}
