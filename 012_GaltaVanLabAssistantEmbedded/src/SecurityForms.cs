using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.AppBase;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.WatchDog;

namespace GaltaVan.LabAssistant.Embedded {
	/// <summary>
	/// The security administration window of the panel: the security browser (users, groups,
	/// rights and settings) of a security server.
	/// </summary>
	public class SecurityManagerForm : Form {
		private readonly SecurityBrowserControl browser = new SecurityBrowserControl();

		public SecurityManagerForm() {
			Text = "Security manager";
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			ClientSize = new Size(760, 520);
			browser.Dock = DockStyle.Fill;
			Controls.Add(browser);
		}

		public void InitUserManager(IUserManager userManager, AuditManager auditManager) {
			browser.UserManager = userManager;
			browser.AuditManager = auditManager;
		}
	}

	/// <summary>
	/// Chooses the security server of the panel (another server or the one on this computer). A
	/// change takes effect at the next start: NeedRestart tells the caller.
	/// </summary>
	public class SelectUserManagerForm : Form {
		private readonly ComboBox serverCombo = new ComboBox();
		private readonly SecurityServerSelector serverSelector;
		private bool needRestart;

		public SelectUserManagerForm() {
			Button okButton = SystemPassword.InitDialog(this, "Security server", 76);
			Label label = new Label();
			label.Text = "Security server:";
			label.SetBounds(8, 11, 100, 16);
			serverCombo.SetBounds(112, 8, 180, 21);
			Controls.Add(label);
			Controls.Add(serverCombo);
			serverSelector = new SecurityServerSelector(serverCombo);
			serverSelector.IncludeLocalSecurityServer = true;
			serverSelector.CurrentConnection = LabAssistantSettings.UserManagerConnectionInfo;
			okButton.Click += okButton_Click;
		}

		public bool NeedRestart {
			get { return needRestart; }
		}

		private void okButton_Click(object sender, EventArgs e) {
			if (serverSelector.UserManagerChanged) {
				bool validated;
				ServerConnectionInfo connectionInfo = serverSelector.GetValidatedConnection(out validated);
				if (!validated) {
					return;
				}
				if (serverSelector.LocalSecurityServerSelected && !EmbeddedSecurityServerConfigurator.CheckInitialized(this)) {
					return;
				}
				LabAssistantSettings.UserManagerConnectionInfo = connectionInfo;
				SystemControl.Current.UseLocalSecurityService = serverSelector.LocalSecurityServerSelected;
				needRestart = true;
			}
			DialogResult = DialogResult.OK;
		}
	}

	/// <summary>
	/// The security server that runs on the panel's own computer (on this machine's address): whether
	/// it answers, and editing its users and settings.
	/// </summary>
	public static class EmbeddedSecurityServerConfigurator {
		private static ServerConnectionInfo LocalConnection {
			get { return new TcpServerConnectionInfo("127.0.0.1"); }
		}

		/// <summary>True when the local security server answers; otherwise tells the user and returns false.</summary>
		public static bool CheckInitialized(IWin32Window owner) {
			try {
				UserManagerProxy.GetUserManager(LocalConnection);
				return true;
			} catch (Exception ex) {
				MessageBox.Show(owner, "The security server of this computer does not answer: " + ex.Message,
					LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
		}

		public static void EditSettings(IWin32Window owner) {
			if (!CheckInitialized(owner)) {
				return;
			}
			using (SecurityManagerForm form = new SecurityManagerForm()) {
				form.InitUserManager(UserManagerProxy.GetUserManager(LocalConnection), AuditManager.Current);
				form.ShowDialog(owner);
			}
		}
	}
}
