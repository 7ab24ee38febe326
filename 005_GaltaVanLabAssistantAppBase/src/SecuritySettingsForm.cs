/*
 * Dialog for client security settings. It loads the login-at-startup, connect-at-login and
 * Windows-credentials flags from ClientSettings, and hands the saved user manager connection to a
 * SecurityServerSelector that manages the combo box. On OK it writes the values back. A changed
 * user manager must validate before anything is saved.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Collections;

using GaltaVan;
using GaltaVan.Diagnostics;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.AppBase
{
	/// <summary>
	/// Summary description for SecuritySettingsForm.
	/// </summary>
	public class SecuritySettingsForm : Form
	{
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.CheckBox cbAutoConnect;
		private System.Windows.Forms.CheckBox cbUseWindowsCredentials;
		private System.Windows.Forms.ComboBox comboBoxUserManager;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.CheckBox cbAutoLogin;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;

		private ServiceProviderFinder pinger;
        private ArrayList availableServers = new ArrayList();

		private SecurityServerSelector m_serverSelector;

		public SecuritySettingsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			cbAutoLogin.Checked = ClientSettings.LoginAtStartup;
			cbAutoConnect.Checked = ClientSettings.ConnectAtLogin;
			cbUseWindowsCredentials.Checked = ClientSettings.UseWindowsCredentials;

			// The selector drives the combo box and starts from the saved connection.
			m_serverSelector = new SecurityServerSelector( this.comboBoxUserManager );
			m_serverSelector.CurrentConnection = LabAssistantSettings.UserManagerConnectionInfo;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// The pinger is disposed and cleared only when managed resources are being
				// released.
				if( pinger != null )
					pinger.Dispose();

                pinger = null;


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
			this.label10 = new System.Windows.Forms.Label();
			this.cbAutoConnect = new System.Windows.Forms.CheckBox();
			this.cbUseWindowsCredentials = new System.Windows.Forms.CheckBox();
			this.comboBoxUserManager = new System.Windows.Forms.ComboBox();
			this.label9 = new System.Windows.Forms.Label();
			this.cbAutoLogin = new System.Windows.Forms.CheckBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(30, 124);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(242, 40);
			this.label10.TabIndex = 16;
			this.label10.Text = "Note! Some security servers will not allow windows login to be automatically used" +
				" (e.g. servers which enforces FDA 21 CFR Part 11)";
			// 
			// cbAutoConnect
			// 
			this.cbAutoConnect.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbAutoConnect.Location = new System.Drawing.Point(14, 166);
			this.cbAutoConnect.Name = "cbAutoConnect";
			this.cbAutoConnect.Size = new System.Drawing.Size(282, 24);
			this.cbAutoConnect.TabIndex = 15;
			this.cbAutoConnect.Text = "Automatically connect to devices at login";
			// 
			// cbUseWindowsCredentials
			// 
			this.cbUseWindowsCredentials.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbUseWindowsCredentials.Location = new System.Drawing.Point(14, 102);
			this.cbUseWindowsCredentials.Name = "cbUseWindowsCredentials";
			this.cbUseWindowsCredentials.Size = new System.Drawing.Size(302, 24);
			this.cbUseWindowsCredentials.TabIndex = 14;
			this.cbUseWindowsCredentials.Text = "Use current Windows credentials when logging in";
			// 
			// comboBoxUserManager
			// 
			this.comboBoxUserManager.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxUserManager.Location = new System.Drawing.Point(12, 30);
			this.comboBoxUserManager.Name = "comboBoxUserManager";
			this.comboBoxUserManager.Size = new System.Drawing.Size(304, 21);
			this.comboBoxUserManager.TabIndex = 12;
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(12, 12);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(100, 18);
			this.label9.TabIndex = 11;
			this.label9.Text = "User manager:";
			// 
			// cbAutoLogin
			// 
			this.cbAutoLogin.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbAutoLogin.Location = new System.Drawing.Point(14, 76);
			this.cbAutoLogin.Name = "cbAutoLogin";
			this.cbAutoLogin.Size = new System.Drawing.Size(194, 24);
			this.cbAutoLogin.TabIndex = 10;
			this.cbAutoLogin.Text = "Automatically login at startup";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(162, 214);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 17;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(242, 214);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 18;
			this.cancelButton.Text = "Cancel";
			// 
			// SecuritySettingsForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(334, 254);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.label10);
			this.Controls.Add(this.cbAutoConnect);
			this.Controls.Add(this.cbUseWindowsCredentials);
			this.Controls.Add(this.comboBoxUserManager);
			this.Controls.Add(this.label9);
			this.Controls.Add(this.cbAutoLogin);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SecuritySettingsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Security Settings";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// A changed user manager is saved only when the selector validates it. On failure the
		/// handler returns before the checkboxes are saved or DialogResult is set, so the dialog
		/// stays open. Setting DialogResult to OK closes the modal dialog.
		/// </summary>
		private void okButton_Click(object sender, System.EventArgs e)
		{
			if( m_serverSelector.UserManagerChanged )
			{
				bool validated = false;
				ServerConnectionInfo connectionInfo = m_serverSelector.GetValidatedConnection( out validated );
				if( validated )
					LabAssistantSettings.UserManagerConnectionInfo = connectionInfo;
				else
					return;
			}

			ClientSettings.LoginAtStartup = cbAutoLogin.Checked;
			ClientSettings.ConnectAtLogin = cbAutoConnect.Checked;
			ClientSettings.UseWindowsCredentials = cbUseWindowsCredentials.Checked;
 
			DialogResult = DialogResult.OK;
		}
	}
}
