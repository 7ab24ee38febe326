/*
 * Lets the user choose the security settings folder and, if the store in that folder neither uses
 * Active Directory nor has entities, shows a section for setting up the first administrator. The
 * administrator is set either by a password for the integrated user database or by Active
 * Directory users or groups. UpdateInitializePanel checks the folder by starting UserManagerImpl
 * on it, reading two flags and shutting it down, then shows or hides initializePanel and resizes
 * the form to match. On OK the folder is checked and saved, the chosen administrator setup runs if
 * the panel is shown, and then the service user and folder security are applied.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace EnterpriseManager
{
	public class InitialUsersForm : System.Windows.Forms.Form
	{
		const string ApplicationName = "Lab Assistant Enterprise Manager";
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Button browseFolderButton;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Panel initializePanel;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox tbDefaultDomain;
		private System.Windows.Forms.TextBox tbAdministratorEntity;
		private System.Windows.Forms.TextBox tbConfirmPassword;
		private System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button browseEntityButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.TextBox tbFolder;
		
		/// <summary>
		///		Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Amount the form grows or shrinks when initializePanel is shown or hidden.
		/// </summary>
		private int initializePanelHeight;
		private RadioButton rbUseIntegratedUserDb;
		private RadioButton rbUseActiveDirectory;
		private bool folderChanged = false;
		private System.Windows.Forms.Label lblAdministratorEntity;
		private System.Windows.Forms.Label lblConfirmPassword;
		private System.Windows.Forms.Label lblPassword;
		/// <summary>
		/// Starts true because the designer layout includes the panel, so the first
		/// UpdateInitializePanel call shrinks the form only if the panel must be hidden.
		/// </summary>
		private bool initializePanelShown = true;
		private System.Windows.Forms.Label lblDefaultDomain;

		public InitialUsersForm()
		{
			InitializeComponent();
			// Read before UpdateInitializePanel can hide the panel, while the height still matches
			// the designer layout.
			initializePanelHeight = initializePanel.Height;
			tbFolder.Text = GaltaVan.LabAssistant.Security.SecurityServerSettings.SecuritySettingsFolder;
			UpdateInitializePanel();
		}

		protected override void ScaleCore(float dx, float dy)
		{
			base.ScaleCore (dx, dy);
			// Keeps the saved height in step with form scaling, e.g. 304 with dy 1.25 becomes 380.
			initializePanelHeight = (int) (initializePanelHeight * dy);
		}

		/// <summary>
		/// Set by the browse dialog or by parsing the entity text on OK, and cleared whenever that
		/// text changes.
		/// </summary>
		private GaltaVan.LabAssistant.Security.DomainEntityInfo[] adminEntities;

		private void UpdateInitializePanel()
		{
			// A null result counts as an invalid folder: isInitialized stays false and the panel
			// is hidden.
			string securityFolder = GaltaVan.Util.FileUtilities.ValidateFolderPath(tbFolder.Text, true);
			bool isInitialized = false;
			if (securityFolder != null)
			{
				// Init and ShutDown bracket the check, so only the two flags are kept.
				GaltaVan.LabAssistant.Security.UserManagerImpl.Init(securityFolder, securityFolder, true);
				isInitialized = !GaltaVan.LabAssistant.Security.UserManagerImpl.Local.UseActiveDirectory &&
					!GaltaVan.LabAssistant.Security.UserManagerImpl.Local.HasEntities;
				GaltaVan.LabAssistant.Security.UserManagerImpl.ShutDown();
			}

			if (isInitialized)
			{
				// Resizes only on a change of state, so the height is never added or removed twice
				// in a row.
				if (!this.initializePanelShown)
				{
					this.SuspendLayout();
					this.initializePanel.Visible = true;
					this.Height += this.initializePanelHeight;
					this.ResumeLayout();
					this.initializePanelShown = true;
				}
			}
			else
			{
				if (this.initializePanelShown)
				{
					this.SuspendLayout();
					this.initializePanel.Visible = false;
					this.Height -= this.initializePanelHeight;
					this.ResumeLayout();
					this.initializePanelShown = false;
				}
			}
			// Cleared so that leaving the text box does not repeat the check until the text is
			// edited again.
			folderChanged = false;
		}

		/// <summary>
		///		Clean up any resources being used.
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

		#region Windows Form Designer generated code
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InitialUsersForm));
			this.panel1 = new System.Windows.Forms.Panel();
			this.tbFolder = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.browseFolderButton = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.panel2 = new System.Windows.Forms.Panel();
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.initializePanel = new System.Windows.Forms.Panel();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.tbDefaultDomain = new System.Windows.Forms.TextBox();
			this.tbAdministratorEntity = new System.Windows.Forms.TextBox();
			this.tbConfirmPassword = new System.Windows.Forms.TextBox();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.rbUseIntegratedUserDb = new System.Windows.Forms.RadioButton();
			this.label4 = new System.Windows.Forms.Label();
			this.browseEntityButton = new System.Windows.Forms.Button();
			this.lblAdministratorEntity = new System.Windows.Forms.Label();
			this.lblConfirmPassword = new System.Windows.Forms.Label();
			this.lblPassword = new System.Windows.Forms.Label();
			this.rbUseActiveDirectory = new System.Windows.Forms.RadioButton();
			this.lblDefaultDomain = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.initializePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.tbFolder);
			this.panel1.Controls.Add(this.label6);
			this.panel1.Controls.Add(this.browseFolderButton);
			this.panel1.Controls.Add(this.label5);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(406, 128);
			this.panel1.TabIndex = 20;
			// 
			// tbFolder
			// 
			this.tbFolder.Location = new System.Drawing.Point(22, 32);
			this.tbFolder.Name = "tbFolder";
			this.tbFolder.Size = new System.Drawing.Size(290, 20);
			this.tbFolder.TabIndex = 16;
			this.tbFolder.Text = "C:\\Sci\\LabAssistant\\Security Files";
			this.tbFolder.Leave += new System.EventHandler(this.tbFolder_Leave);
			this.tbFolder.TextChanged += new System.EventHandler(this.tbFolder_TextChanged);
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(22, 60);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(378, 66);
			this.label6.TabIndex = 18;
			this.label6.Text = resources.GetString("label6.Text");
			// 
			// browseFolderButton
			// 
			this.browseFolderButton.Location = new System.Drawing.Point(320, 30);
			this.browseFolderButton.Name = "browseFolderButton";
			this.browseFolderButton.Size = new System.Drawing.Size(75, 23);
			this.browseFolderButton.TabIndex = 17;
			this.browseFolderButton.Text = "Browse";
			this.browseFolderButton.Click += new System.EventHandler(this.browseFolderButton_Click);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(20, 14);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(236, 23);
			this.label5.TabIndex = 15;
			this.label5.Text = "Security files folder:";
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.cancelButton);
			this.panel2.Controls.Add(this.okButton);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel2.Location = new System.Drawing.Point(0, 432);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(406, 42);
			this.panel2.TabIndex = 21;
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(322, 10);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 17;
			this.cancelButton.Text = "Cancel";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(242, 10);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 18;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// initializePanel
			// 
			this.initializePanel.Controls.Add(this.groupBox1);
			this.initializePanel.Controls.Add(this.tbDefaultDomain);
			this.initializePanel.Controls.Add(this.tbAdministratorEntity);
			this.initializePanel.Controls.Add(this.tbConfirmPassword);
			this.initializePanel.Controls.Add(this.tbPassword);
			this.initializePanel.Controls.Add(this.rbUseIntegratedUserDb);
			this.initializePanel.Controls.Add(this.label4);
			this.initializePanel.Controls.Add(this.browseEntityButton);
			this.initializePanel.Controls.Add(this.lblAdministratorEntity);
			this.initializePanel.Controls.Add(this.lblConfirmPassword);
			this.initializePanel.Controls.Add(this.lblPassword);
			this.initializePanel.Controls.Add(this.rbUseActiveDirectory);
			this.initializePanel.Controls.Add(this.lblDefaultDomain);
			this.initializePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.initializePanel.Location = new System.Drawing.Point(0, 128);
			this.initializePanel.Name = "initializePanel";
			this.initializePanel.Size = new System.Drawing.Size(406, 304);
			this.initializePanel.TabIndex = 22;
			// 
			// groupBox1
			// 
			this.groupBox1.Location = new System.Drawing.Point(24, 4);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(364, 2);
			this.groupBox1.TabIndex = 32;
			this.groupBox1.TabStop = false;
			// 
			// tbDefaultDomain
			// 
			this.tbDefaultDomain.Enabled = false;
			this.tbDefaultDomain.Location = new System.Drawing.Point(42, 234);
			this.tbDefaultDomain.Name = "tbDefaultDomain";
			this.tbDefaultDomain.Size = new System.Drawing.Size(272, 20);
			this.tbDefaultDomain.TabIndex = 30;
			// 
			// tbAdministratorEntity
			// 
			this.tbAdministratorEntity.Enabled = false;
			this.tbAdministratorEntity.Location = new System.Drawing.Point(42, 274);
			this.tbAdministratorEntity.Name = "tbAdministratorEntity";
			this.tbAdministratorEntity.Size = new System.Drawing.Size(272, 20);
			this.tbAdministratorEntity.TabIndex = 26;
			this.tbAdministratorEntity.TextChanged += new System.EventHandler(this.tbAdministratorEntity_TextChanged);
			// 
			// tbConfirmPassword
			// 
			this.tbConfirmPassword.Location = new System.Drawing.Point(42, 164);
			this.tbConfirmPassword.Name = "tbConfirmPassword";
			this.tbConfirmPassword.PasswordChar = '*';
			this.tbConfirmPassword.Size = new System.Drawing.Size(150, 20);
			this.tbConfirmPassword.TabIndex = 24;
			// 
			// tbPassword
			// 
			this.tbPassword.Location = new System.Drawing.Point(42, 120);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.Size = new System.Drawing.Size(150, 20);
			this.tbPassword.TabIndex = 22;
			// 
			// rbUseIntegratedUserDb
			// 
			this.rbUseIntegratedUserDb.Checked = true;
			this.rbUseIntegratedUserDb.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.rbUseIntegratedUserDb.Location = new System.Drawing.Point(22, 80);
			this.rbUseIntegratedUserDb.Name = "rbUseIntegratedUserDb";
			this.rbUseIntegratedUserDb.Size = new System.Drawing.Size(258, 24);
			this.rbUseIntegratedUserDb.TabIndex = 20;
			this.rbUseIntegratedUserDb.TabStop = true;
			this.rbUseIntegratedUserDb.Text = "Use integrated user database";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(22, 12);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(378, 68);
			this.label4.TabIndex = 29;
			this.label4.Text = resources.GetString("label4.Text");
			// 
			// browseEntityButton
			// 
			this.browseEntityButton.Enabled = false;
			this.browseEntityButton.Location = new System.Drawing.Point(320, 272);
			this.browseEntityButton.Name = "browseEntityButton";
			this.browseEntityButton.Size = new System.Drawing.Size(75, 23);
			this.browseEntityButton.TabIndex = 28;
			this.browseEntityButton.Text = "Browse";
			this.browseEntityButton.Click += new System.EventHandler(this.browseEntityButton_Click);
			// 
			// lblAdministratorEntity
			// 
			this.lblAdministratorEntity.Enabled = false;
			this.lblAdministratorEntity.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblAdministratorEntity.Location = new System.Drawing.Point(42, 260);
			this.lblAdministratorEntity.Name = "lblAdministratorEntity";
			this.lblAdministratorEntity.Size = new System.Drawing.Size(216, 16);
			this.lblAdministratorEntity.TabIndex = 27;
			this.lblAdministratorEntity.Text = "Define initial administrative user or group:";
			// 
			// lblConfirmPassword
			// 
			this.lblConfirmPassword.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblConfirmPassword.Location = new System.Drawing.Point(42, 146);
			this.lblConfirmPassword.Name = "lblConfirmPassword";
			this.lblConfirmPassword.Size = new System.Drawing.Size(190, 16);
			this.lblConfirmPassword.TabIndex = 25;
			this.lblConfirmPassword.Text = "Confirm Administrator password:";
			// 
			// lblPassword
			// 
			this.lblPassword.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblPassword.Location = new System.Drawing.Point(42, 102);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(190, 16);
			this.lblPassword.TabIndex = 23;
			this.lblPassword.Text = "Define Administrator password:";
			// 
			// rbUseActiveDirectory
			// 
			this.rbUseActiveDirectory.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.rbUseActiveDirectory.Location = new System.Drawing.Point(22, 198);
			this.rbUseActiveDirectory.Name = "rbUseActiveDirectory";
			this.rbUseActiveDirectory.Size = new System.Drawing.Size(258, 24);
			this.rbUseActiveDirectory.TabIndex = 21;
			this.rbUseActiveDirectory.Text = "Use Active Directory";
			this.rbUseActiveDirectory.CheckedChanged += new System.EventHandler(this.rbUseActiveDirectory_CheckedChanged);
			// 
			// lblDefaultDomain
			// 
			this.lblDefaultDomain.Enabled = false;
			this.lblDefaultDomain.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblDefaultDomain.Location = new System.Drawing.Point(42, 220);
			this.lblDefaultDomain.Name = "lblDefaultDomain";
			this.lblDefaultDomain.Size = new System.Drawing.Size(216, 16);
			this.lblDefaultDomain.TabIndex = 33;
			this.lblDefaultDomain.Text = "Default domain:";
			// 
			// InitialUsersForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(406, 474);
			this.Controls.Add(this.initializePanel);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.panel2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InitialUsersForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TAM Assistant Security Server Settings";
			this.Load += new System.EventHandler(this.InitialUsersForm_Load);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.panel2.ResumeLayout(false);
			this.initializePanel.ResumeLayout(false);
			this.initializePanel.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion


		private void InitialUsersForm_Load(object sender, EventArgs e)
		{
		}

		private void browseFolderButton_Click(object sender, System.EventArgs e)
		{
			using (FolderBrowserDialog dlg = new FolderBrowserDialog())
			{
				dlg.SelectedPath = tbFolder.Text;
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					tbFolder.Text = dlg.SelectedPath;
					UpdateInitializePanel();		
				}
			}
		}

		private void tbFolder_TextChanged(object sender, EventArgs e)
		{
			folderChanged = true;
		}

		private void tbFolder_Leave(object sender, EventArgs e)
		{
			// Checks the folder only after an edit, not on every focus loss.
			if (folderChanged)
				UpdateInitializePanel();

		}

		private void okButton_Click(object sender, EventArgs e)
		{
			string folder = GaltaVan.Util.FileUtilities.ValidateFolderPath(tbFolder.Text, true);

			if (folder == null)
			{
				MessageBox.Show(this, "The security settings folder specified is not valid.",
					ApplicationName, MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return;
			}

			// Both the settings folder and the audit folder get the same validated path.
			GaltaVan.LabAssistant.Security.SecurityServerSettings.SecuritySettingsFolder = folder;
			GaltaVan.LabAssistant.Security.SecurityServerSettings.AuditFilesFolder = folder;

			if (initializePanelShown)
			{
				if (rbUseActiveDirectory.Checked)
				{
					// Parses the typed text only when no entities are held, that is, when nothing
					// was browsed or the text changed after browsing.
					if (adminEntities == null || adminEntities.Length == 0)
					{
						if (tbAdministratorEntity.Text.Length > 0)
						{
							GaltaVan.LabAssistant.Security.AdEntitySearcher finder = new GaltaVan.LabAssistant.Security.AdEntitySearcher();
							GaltaVan.LabAssistant.Security.UsersTextParser parser = new GaltaVan.LabAssistant.Security.UsersTextParser(finder,tbAdministratorEntity.Text,
								GaltaVan.LabAssistant.Security.SearchEntity.User|GaltaVan.LabAssistant.Security.SearchEntity.Group);
							adminEntities = parser.GetParsedEntities();
						}					
					}

					// Parsing can still yield nothing, so the empty case is checked again before
					// setup.
					if (adminEntities == null || adminEntities.Length == 0)
					{
						MessageBox.Show(this, "You must select a user or group as an administrator.",
							ApplicationName, MessageBoxButtons.OK, 
							MessageBoxIcon.Warning);
						return;
					}

					GaltaVan.LabAssistant.Security.UserManagerImpl.Init(true);
					// Copies each entity's EntityId, in order, into the id array passed to
					// InitDefaultActiveDirectory.
					GaltaVan.LabAssistant.Security.UserId[] adminIds = new GaltaVan.LabAssistant.Security.UserId[adminEntities.Length];
					for (int i=0; i<adminIds.Length;i++)
					{
						adminIds[i] = adminEntities[i].EntityId;
					}

					GaltaVan.LabAssistant.Security.UserManagerImpl.Local.InitDefaultActiveDirectory(adminIds, tbDefaultDomain.Text);
					GaltaVan.LabAssistant.Security.UserManagerImpl.ShutDown();
				}
				else // Integrated security
				{
					// An empty password is rejected before the confirmation is compared.
					if ( tbPassword.Text.Length == 0)
					{
						MessageBox.Show(this, "You must define the Administrator password.",
							ApplicationName, MessageBoxButtons.OK, 
							MessageBoxIcon.Warning);
						return;
					}
					else if ( tbPassword.Text != tbConfirmPassword.Text )
					{
						MessageBox.Show(this, "The password confirmation does not match the Administrator password.",
							ApplicationName, MessageBoxButtons.OK, 
							MessageBoxIcon.Warning);
						return;
					}

					GaltaVan.LabAssistant.Security.UserManagerImpl.Init(true);
					GaltaVan.LabAssistant.Security.UserManagerImpl.Local.InitDefaultUsers(tbPassword.Text);
					GaltaVan.LabAssistant.Security.UserManagerImpl.ShutDown();
				}
			}

			// Runs whether or not the administrator setup was shown.
			string securityServerUser = GaltaVan.LabAssistant.Core.LabAssistantSettings.ServiceUserName;

			GaltaVan.LabAssistant.Security.SecurityServerSettings.SecurityServerUser = securityServerUser;
			FolderSecurityHelper.UpdateFolderSecurity(this, folder,
				securityServerUser);
			
			// Setting DialogResult closes the modal dialog, and each early return above leaves it
			// open for correction.
			this.DialogResult = DialogResult.OK;
		}

		private void browseEntityButton_Click(object sender, System.EventArgs e)
		{
			using (GaltaVan.LabAssistant.Security.BrowseUserForm dlg = new GaltaVan.LabAssistant.Security.BrowseUserForm())
			{
				dlg.EntitySearcher = new GaltaVan.LabAssistant.Security.AdEntitySearcher();
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					// Setting the text fires TextChanged, which clears adminEntities, so the
					// selected entities must be stored after the text.
					this.tbAdministratorEntity.Text = dlg.EntitiesText;
					this.adminEntities = dlg.GetSelectedEntities();
				}
			}
		}

		private void tbAdministratorEntity_TextChanged(object sender, EventArgs e)
		{
			// Forces a fresh parse on OK, so text typed by hand is not paired with entities from
			// an earlier browse.
			this.adminEntities = null;
		}

		private void rbUseActiveDirectory_CheckedChanged(object sender, EventArgs e)
		{
			// Enables the Active Directory fields or the password fields, never both, since the
			// integrated option starts checked.
			bool useAd = this.rbUseActiveDirectory.Checked;
			this.lblAdministratorEntity.Enabled = useAd;
			this.tbAdministratorEntity.Enabled = useAd;
			this.lblDefaultDomain.Enabled = useAd;
			this.tbDefaultDomain.Enabled = useAd;
			this.browseEntityButton.Enabled = useAd;
			this.lblPassword.Enabled = !useAd;
			this.tbPassword.Enabled = !useAd;
			this.lblConfirmPassword.Enabled = !useAd;
			this.tbConfirmPassword.Enabled = !useAd;
		}

	}
}
