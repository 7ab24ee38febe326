/*
 * A modal dialog for the embedded system's network identity and addressing, keyboard layout, clock
 * display and security server choice. The constructor fills the keyboard list from the registry,
 * shows the MAC address and current times, and binds a SecurityServerSelector to the user manager
 * combo box. Edits to network fields, the DHCP choice or the server selection all set the shared
 * settingsChanged flag, which setNetworkSettings clears after loading values. The OK handler
 * validates, gets confirmation or the system password, writes network and server settings, applies
 * the keyboard layout, and sets DialogResult only when the change was confirmed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

using Microsoft.Win32;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.WinInterop;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.WatchDog;
using GaltaVan.LabAssistant.AppBase;

namespace GaltaVan.LabAssistant.Embedded
{
	public class SystemSettingsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Used only by SetIPEdit to record values the IP edit controls reject.
		/// </summary>
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(SystemSettingsForm));

        /// <summary>
        /// HKLM path whose "ServerId" value CreateLocalServerConnectionInfo reads to identify the
        /// local security server.
        /// </summary>
        private const string BASE_KEY_NAME_SECURITY = @"Software\GaltaVan\LabAssistant\SecurityServer";

		/// <summary>
		/// Set only by user-driven selection changes, since updatingKeyboardList masks the ones
		/// UpdateKeyboardList causes; UpdateKeyboardLayout does nothing while it is false.
		/// </summary>
		private bool keyboardSettingsChanged = false;
		/// <summary>
		/// While false, okButton_click neither validates, saves nor closes the dialog.
		/// </summary>
		private bool settingsChanged = false;
		private System.Windows.Forms.TabPage tabPage3;
		private System.Windows.Forms.Button setTimeButton;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label systemTimeLabel;
		private System.Windows.Forms.Label computerTimeLabel;
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.ErrorProvider errorProvider;
		private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.ComboBox comboBoxUserManager;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Button changePasswordButton;

		/// <summary>
		/// True only while UpdateKeyboardList fills the combo box, so the SelectedIndexChanged
		/// events it triggers are not taken as user choices.
		/// </summary>
		private bool updatingKeyboardList = false;
        private SecurityServerSelector m_serverSelector;
        private Button settingsButton;

        /// <summary>
        /// Set only when OK applies a different user manager; read through NeedRestart.
        /// </summary>
        private bool m_needRestart = false;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox domainNameEdit;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox hostNameEdit;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.RadioButton useFollowingButton;
		private System.Windows.Forms.RadioButton useDHCPButton;
		private System.Windows.Forms.GroupBox addressGroup;
		private GaltaVan.UI.IPAddressEdit gatewayEdit;
		private System.Windows.Forms.Label label6;
		private GaltaVan.UI.IPAddressEdit subnetEdit;
		private System.Windows.Forms.Label label3;
		private GaltaVan.UI.IPAddressEdit ipAddressEdit;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox systemNameEdit;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.ComboBox layoutList;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label labelMAC;
		private System.Windows.Forms.Button helpButton;

        public SystemSettingsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Runs after InitializeComponent because it fills layoutList, which must exist by
			// then.
			UpdateKeyboardList();

			labelMAC.Text = NetworkSettings.GetLocalMacAddress();

            UpdateTime();

            m_serverSelector = new SecurityServerSelector(comboBoxUserManager);
            m_serverSelector.IncludeLocalSecurityServer = true;
            m_serverSelector.UserManagerSelected += serverSelector_UserManagerSelected;
            m_serverSelector.CurrentConnection = LabAssistantSettings.UserManagerConnectionInfo;

            // Only the local security server has editable settings;
            // serverSelector_UserManagerSelected keeps this in step afterwards.
            settingsButton.Enabled = m_serverSelector.LocalSecurityServerSelected;
		}

		/// <summary>
		/// Lists every layout under the HKLM Keyboard Layouts key, using "Layout Text" or, if that
		/// is absent, the subkey name as display text. The buffer holds the 8 hex digits
		/// GetKeyboardLayoutName writes plus the terminator.
		/// </summary>
		private void UpdateKeyboardList()
		{
			updatingKeyboardList = true;

			StringBuilder buf = new StringBuilder(9);

			User.GetKeyboardLayoutName(buf);

			string curLayout = buf.ToString().ToLower();

			int curIndex = 0;

			using(RegistryKey curKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts"))
			{
				string[] subKeys = curKey.GetSubKeyNames();

				for( int i=0; i<subKeys.Length; ++i)
				{
					using(RegistryKey layoutKey = curKey.OpenSubKey(subKeys[i]))
					{
						if( layoutKey != null )
						{
							string layoutTxt = (string)layoutKey.GetValue("Layout Text", subKeys[i]);

							if( curLayout == subKeys[i].ToLower() )
							{
								// The count before the Add is the index the matching entry will
								// get; if the third listed layout matches, Count is 2 and that
								// becomes the selection. With no match, index 0 is kept.
								curIndex = layoutList.Items.Count;
							}

							layoutList.Items.Add(new LayoutEntry(subKeys[i], layoutTxt));
						}
					}
				}
			}

			// This raises SelectedIndexChanged, which is ignored because updatingKeyboardList is
			// still true.
			layoutList.SelectedIndex = curIndex;

			updatingKeyboardList = false;
		}

        public bool NeedRestart
        {
            get
            {
                return m_needRestart;
            }
        }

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


		/// <summary>
		/// Activates the chosen layout for this process, then stores it as preload entry "1" under
		/// the current user's Keyboard Layout\Preload key. Only the registry write is inside the
		/// try, so its failure is reported in a message box.
		/// </summary>
		private void UpdateKeyboardLayout()
		{
			if( keyboardSettingsChanged )
			{
				LayoutEntry layout = layoutList.SelectedItem as LayoutEntry;

				// KLF_ACTIVATE | KLF_SETFORPROCESS
				User.LoadKeyboardLayout( layout.name, 257);

				try
				{
					using(RegistryKey curKey = Registry.CurrentUser.OpenSubKey(@"Keyboard Layout\Preload", true))
					{
						if( curKey != null )
						{
							curKey.SetValue("1", layout.name );

							curKey.Flush();
						}
					}
				}
				catch(Exception x)
				{
					MessageBox.Show(String.Format("Failed to set kb: {0}", x.Message));
				}
			}
		}

        /// <summary>
        /// Any failure reading the registry, including a missing key, leaves the token null and a
        /// default ServerId is used. The result always points to "localhost" on the default
        /// remoting port.
        /// </summary>
        private static ServerConnectionInfo CreateLocalServerConnectionInfo()
        {
            string persistentToken = null;
            try
            {
                using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(BASE_KEY_NAME_SECURITY))
                {
                    persistentToken = baseKey.GetValue("ServerId") as string;
                }
            }
            catch (Exception)
            {
            }

            ServerId serverId = new ServerId();
            if (persistentToken != null)
            {
                serverId = new ServerId(persistentToken);
            }

            return new TcpServerConnectionInfo("(local)", serverId, "localhost", SecurityServerDefaultSettings.DefaultRemotingPort);
        }

		private void ctrl_settingsChanged(object source, EventArgs e)
		{
			settingsChanged = true;
		}

        private void serverSelector_UserManagerSelected(object sender, EventArgs e)
        {
            settingsChanged = true;

            settingsButton.Enabled = m_serverSelector.LocalSecurityServerSelected;
        }

		/// <summary>
		/// Runs in two phases: input checks, then applying settings; both happen only when
		/// settingsChanged is true.
		/// </summary>
		private void okButton_click(object source, EventArgs e)
		{
            if (settingsChanged) {
                if (systemNameEdit.Text.Length == 0)
                {
                    MessageBox.Show(this, LabAssistantResources.GetDefaultString("nw_IllegalSystemName"));
                    return;
                }
                // With static addressing, the IP address and subnet must be non-empty; the gateway
                // may stay empty.
                if (!useDHCPButton.Checked)
                {
                    if (ipAddressEdit.IpAddress.Length == 0)
                    {
                        MessageBox.Show(this, LabAssistantResources.GetDefaultString("nw_IllegalIpAddress"));
                        return;
                    }
                    else if (subnetEdit.IpAddress.Length == 0)
                    {
                        MessageBox.Show(this, LabAssistantResources.GetDefaultString("nw_IllegalSubnet"));
                        return;
                    }
                }
            }

            ServerConnectionInfo newServerInfo = null;
			if( settingsChanged )
			{
                bool changeSettings = false;
				try
				{
                    bool serverRestartNeeded;

                    // A changed server is validated first; the password dialog appears only when
                    // the selector reports a restart is needed. Otherwise changeSettings stays
                    // false, so nothing below is written and the dialog stays open.
                    if (m_serverSelector.UserManagerChanged)
                    {
                        newServerInfo = m_serverSelector.GetValidatedConnection(out serverRestartNeeded);
                        if (serverRestartNeeded)
                        {
                            using (CheckSystemPasswordForm checkPasswordDlg = new CheckSystemPasswordForm())
                            {
                                checkPasswordDlg.Message = "In order to change the security server, the system needs " +
                                    "to be restarted. Please enter the system password to change the security server " +
                                    "and restart the system.";

                                DialogResult dlgResult = checkPasswordDlg.ShowDialog(this);
                                if (dlgResult == DialogResult.OK)
                                {
                                    changeSettings = true;

                                }
                            }
                        }
                    }
                    else if (MessageBox.Show(this, LabAssistantResources.GetDefaultString("nw_SettingsChanged"),
                        LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
					    changeSettings = true;
                    }

					if (changeSettings)
					{
					    // Read before any server change is applied, so the values saved below are
					    // what the user sees on screen.
					    NetworkSettings networkSettings = getNetworkSettings();

                        if (m_serverSelector.UserManagerChanged)
                        {
                            if (m_serverSelector.LocalSecurityServerSelected)
                            {
                                // Returning here skips saving and the keyboard update, and leaves
                                // the dialog open.
                                if (!EmbeddedSecurityServerConfigurator.CheckInitialized(this))
                                {
                                    return;
                                }
                            }

                            LabAssistantSettings.UserManagerConnectionInfo = newServerInfo;

                            // Together with m_needRestart, this tells the caller the new server
                            // only takes effect after a restart.
                            SystemControl.Current.UseLocalSecurityService = m_serverSelector.LocalSecurityServerSelected;

                            m_needRestart = true;
                        }
                        else
                        {
                            if (m_serverSelector.LocalSecurityServerSelected)
                            {
                                // The root name carries the system name, so it is refreshed in
                                // case the name was just edited.
                                UserManagerProxy.Current.RootName = String.Format("Security Server at {0}",
                                    networkSettings.systemName);
                            }
                        }

                        LabAssistantSettings.setNetworkSettings(networkSettings);
                    }
				}
				catch (UnauthorizedAccessException)
				{
					MessageBox.Show("You don't have enough permissions to change the system name.",
						LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning );
				}

				// Runs whenever settingsChanged is true, even if the user declined. A layout
				// change alone does not set settingsChanged, so it is applied only when another
				// setting also changed.
				UpdateKeyboardLayout();

                if (changeSettings)
                {
                    // Setting DialogResult closes the modal dialog; it stays open in every other
                    // case.
                    DialogResult = DialogResult.OK;
                }
			}
		}

		public bool getSettingsChanged()
		{
			return settingsChanged;
		}

		private void SetIPEdit(IPAddressEdit ipEdit, string ipAddress)
		{
			try
			{
				ipEdit.IpAddress = ipAddress;
			}
			catch(Exception x)
			{
				dbgLogger.Error( String.Format( "Failed to set {0}. IpAddress probably invalid: {1}  Exception={2}", 
					ipEdit.Name, ipAddress, x.Message ) );

				ipEdit.IpAddress = "0.0.0.0";
			}
		}

		public void setNetworkSettings(NetworkSettings networkSettings)
		{
			systemNameEdit.Text = networkSettings.systemName;
			hostNameEdit.Text = networkSettings.hostName;
			domainNameEdit.Text = networkSettings.domainName;


			// Set before the address fields so CheckedChanged enables or disables the address
			// group to match.
			useDHCPButton.Checked = networkSettings.useDHCP;
			SetIPEdit(ipAddressEdit, networkSettings.ipAddress );
			SetIPEdit(subnetEdit, networkSettings.subnetMask );
			SetIPEdit(gatewayEdit, networkSettings.defaultGateway );
			useDHCPButton.Checked = networkSettings.useDHCP;

			// The assignments above fire TextChanged, IpAddressChanged and CheckedChanged, which
			// all set settingsChanged; clearing it here makes loaded values count as unchanged.
			settingsChanged = false;
		}

		/// <summary>
		/// Snapshot of the current field contents, in the order the NetworkSettings constructor
		/// takes them.
		/// </summary>
		public NetworkSettings getNetworkSettings()
		{
			return new NetworkSettings(
				systemNameEdit.Text, hostNameEdit.Text, domainNameEdit.Text, useDHCPButton.Checked,
				ipAddressEdit.IpAddress, subnetEdit.IpAddress, gatewayEdit.IpAddress );
		}

		private void useDHCPButton_checkedChanged(object source, EventArgs e)
		{
			// DHCP supplies the address, so the manual address fields are disabled while it is
			// checked.
			UIUtil.setEnabledRecursive(addressGroup, !useDHCPButton.Checked );
			settingsChanged = true;
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated (e);
			
			// Covers the case where Checked never changed, so CheckedChanged never fired to set
			// the group's enabled state.
			UIUtil.setEnabledRecursive(addressGroup, !useDHCPButton.Checked );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.helpButton = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.changePasswordButton = new System.Windows.Forms.Button();
            this.comboBoxUserManager = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labelMAC = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.domainNameEdit = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.hostNameEdit = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.useFollowingButton = new System.Windows.Forms.RadioButton();
            this.useDHCPButton = new System.Windows.Forms.RadioButton();
            this.addressGroup = new System.Windows.Forms.GroupBox();
            this.gatewayEdit = new GaltaVan.UI.IPAddressEdit();
            this.label6 = new System.Windows.Forms.Label();
            this.subnetEdit = new GaltaVan.UI.IPAddressEdit();
            this.label3 = new System.Windows.Forms.Label();
            this.ipAddressEdit = new GaltaVan.UI.IPAddressEdit();
            this.label2 = new System.Windows.Forms.Label();
            this.systemNameEdit = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.layoutList = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.computerTimeLabel = new System.Windows.Forms.Label();
            this.systemTimeLabel = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.setTimeButton = new System.Windows.Forms.Button();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.settingsButton = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.addressGroup.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(120, 390);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(200, 390);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            // 
            // helpButton
            // 
            this.helpButton.Location = new System.Drawing.Point(278, 390);
            this.helpButton.Name = "helpButton";
            this.helpButton.Size = new System.Drawing.Size(75, 23);
            this.helpButton.TabIndex = 5;
            this.helpButton.Text = "Help";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Location = new System.Drawing.Point(10, 12);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(342, 372);
            this.tabControl1.TabIndex = 6;
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.settingsButton);
            this.tabPage4.Controls.Add(this.changePasswordButton);
            this.tabPage4.Controls.Add(this.comboBoxUserManager);
            this.tabPage4.Controls.Add(this.label11);
            this.tabPage4.Location = new System.Drawing.Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Size = new System.Drawing.Size(334, 346);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "Security";
            // 
            // changePasswordButton
            // 
            this.changePasswordButton.Location = new System.Drawing.Point(149, 308);
            this.changePasswordButton.Name = "changePasswordButton";
            this.changePasswordButton.Size = new System.Drawing.Size(169, 23);
            this.changePasswordButton.TabIndex = 7;
            this.changePasswordButton.Text = "Change system password";
            this.changePasswordButton.Click += new System.EventHandler(this.changePasswordButton_Click);
            // 
            // comboBoxUserManager
            // 
            this.comboBoxUserManager.Location = new System.Drawing.Point(12, 34);
            this.comboBoxUserManager.Name = "comboBoxUserManager";
            this.comboBoxUserManager.Size = new System.Drawing.Size(306, 21);
            this.comboBoxUserManager.TabIndex = 5;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(12, 16);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(100, 18);
            this.label11.TabIndex = 4;
            this.label11.Text = "User manager:";
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.groupBox1);
            this.tabPage1.Controls.Add(this.systemNameEdit);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(334, 346);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Network";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labelMAC);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.domainNameEdit);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.hostNameEdit);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.useFollowingButton);
            this.groupBox1.Controls.Add(this.useDHCPButton);
            this.groupBox1.Controls.Add(this.addressGroup);
            this.groupBox1.Location = new System.Drawing.Point(10, 40);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(314, 272);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Network settings";
            // 
            // labelMAC
            // 
            this.labelMAC.Location = new System.Drawing.Point(104, 240);
            this.labelMAC.Name = "labelMAC";
            this.labelMAC.Size = new System.Drawing.Size(144, 14);
            this.labelMAC.TabIndex = 8;
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(12, 240);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(78, 14);
            this.label8.TabIndex = 7;
            this.label8.Text = "MAC address:";
            // 
            // domainNameEdit
            // 
            this.domainNameEdit.Location = new System.Drawing.Point(104, 48);
            this.domainNameEdit.Name = "domainNameEdit";
            this.domainNameEdit.Size = new System.Drawing.Size(168, 20);
            this.domainNameEdit.TabIndex = 6;
            this.domainNameEdit.TextChanged += new System.EventHandler(this.ctrl_settingsChanged);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(12, 52);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(80, 14);
            this.label5.TabIndex = 5;
            this.label5.Text = "Domain name:";
            // 
            // hostNameEdit
            // 
            this.hostNameEdit.Location = new System.Drawing.Point(104, 22);
            this.hostNameEdit.Name = "hostNameEdit";
            this.hostNameEdit.Size = new System.Drawing.Size(168, 20);
            this.hostNameEdit.TabIndex = 4;
            this.hostNameEdit.TextChanged += new System.EventHandler(this.ctrl_settingsChanged);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 26);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(80, 14);
            this.label4.TabIndex = 3;
            this.label4.Text = "Host name:";
            // 
            // useFollowingButton
            // 
            this.useFollowingButton.Checked = true;
            this.useFollowingButton.Location = new System.Drawing.Point(16, 104);
            this.useFollowingButton.Name = "useFollowingButton";
            this.useFollowingButton.Size = new System.Drawing.Size(176, 23);
            this.useFollowingButton.TabIndex = 1;
            this.useFollowingButton.TabStop = true;
            this.useFollowingButton.Text = "Use the following IP address:";
            // 
            // useDHCPButton
            // 
            this.useDHCPButton.Location = new System.Drawing.Point(16, 82);
            this.useDHCPButton.Name = "useDHCPButton";
            this.useDHCPButton.Size = new System.Drawing.Size(208, 20);
            this.useDHCPButton.TabIndex = 0;
            this.useDHCPButton.Text = "Use DHCP to obtain IP address";
            this.useDHCPButton.CheckedChanged += new System.EventHandler(this.useDHCPButton_checkedChanged);
            // 
            // addressGroup
            // 
            this.addressGroup.Controls.Add(this.gatewayEdit);
            this.addressGroup.Controls.Add(this.label6);
            this.addressGroup.Controls.Add(this.subnetEdit);
            this.addressGroup.Controls.Add(this.label3);
            this.addressGroup.Controls.Add(this.ipAddressEdit);
            this.addressGroup.Controls.Add(this.label2);
            this.addressGroup.Location = new System.Drawing.Point(10, 108);
            this.addressGroup.Name = "addressGroup";
            this.addressGroup.Size = new System.Drawing.Size(240, 122);
            this.addressGroup.TabIndex = 2;
            this.addressGroup.TabStop = false;
            // 
            // gatewayEdit
            // 
            this.gatewayEdit.BackColor = System.Drawing.SystemColors.Window;
            this.gatewayEdit.Location = new System.Drawing.Point(104, 84);
            this.gatewayEdit.Name = "gatewayEdit";
            this.gatewayEdit.Size = new System.Drawing.Size(120, 17);
            this.gatewayEdit.TabIndex = 5;
            this.gatewayEdit.Text = "0.0.0.0";
            this.gatewayEdit.IpAddressChanged += new System.EventHandler(this.ctrl_settingsChanged);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(10, 86);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(88, 14);
            this.label6.TabIndex = 4;
            this.label6.Text = "Default gateway:";
            // 
            // subnetEdit
            // 
            this.subnetEdit.BackColor = System.Drawing.SystemColors.Window;
            this.subnetEdit.Location = new System.Drawing.Point(104, 52);
            this.subnetEdit.Name = "subnetEdit";
            this.subnetEdit.Size = new System.Drawing.Size(120, 17);
            this.subnetEdit.TabIndex = 1;
            this.subnetEdit.Text = "0.0.0.0";
            this.subnetEdit.IpAddressChanged += new System.EventHandler(this.ctrl_settingsChanged);
            this.subnetEdit.Validating += new System.ComponentModel.CancelEventHandler(this.ipAddressEdit_Validating);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(10, 54);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(74, 14);
            this.label3.TabIndex = 0;
            this.label3.Text = "Subnet mask:";
            // 
            // ipAddressEdit
            // 
            this.ipAddressEdit.BackColor = System.Drawing.SystemColors.Window;
            this.ipAddressEdit.IpAddress = "1.2.3.4";
            this.ipAddressEdit.Location = new System.Drawing.Point(104, 20);
            this.ipAddressEdit.Name = "ipAddressEdit";
            this.ipAddressEdit.Size = new System.Drawing.Size(120, 17);
            this.ipAddressEdit.TabIndex = 3;
            this.ipAddressEdit.Text = "1.2.3.4";
            this.ipAddressEdit.IpAddressChanged += new System.EventHandler(this.ctrl_settingsChanged);
            this.ipAddressEdit.Validating += new System.ComponentModel.CancelEventHandler(this.ipAddressEdit_Validating);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 22);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(80, 14);
            this.label2.TabIndex = 2;
            this.label2.Text = "IP address:";
            // 
            // systemNameEdit
            // 
            this.systemNameEdit.Location = new System.Drawing.Point(102, 10);
            this.systemNameEdit.Name = "systemNameEdit";
            this.systemNameEdit.Size = new System.Drawing.Size(168, 20);
            this.systemNameEdit.TabIndex = 4;
            this.systemNameEdit.TextChanged += new System.EventHandler(this.ctrl_settingsChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 14);
            this.label1.TabIndex = 3;
            this.label1.Text = "System name:";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.layoutList);
            this.tabPage2.Controls.Add(this.label7);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new System.Drawing.Size(334, 346);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Keyboard";
            // 
            // layoutList
            // 
            this.layoutList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.layoutList.Location = new System.Drawing.Point(12, 28);
            this.layoutList.Name = "layoutList";
            this.layoutList.Size = new System.Drawing.Size(316, 21);
            this.layoutList.TabIndex = 1;
            this.layoutList.SelectedIndexChanged += new System.EventHandler(this.layoutList_SelectedIndexChanged);
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(10, 10);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(184, 14);
            this.label7.TabIndex = 0;
            this.label7.Text = "Select keyboard layout:";
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.computerTimeLabel);
            this.tabPage3.Controls.Add(this.systemTimeLabel);
            this.tabPage3.Controls.Add(this.label10);
            this.tabPage3.Controls.Add(this.label9);
            this.tabPage3.Controls.Add(this.setTimeButton);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(334, 346);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Time";
            // 
            // computerTimeLabel
            // 
            this.computerTimeLabel.Location = new System.Drawing.Point(170, 48);
            this.computerTimeLabel.Name = "computerTimeLabel";
            this.computerTimeLabel.Size = new System.Drawing.Size(160, 14);
            this.computerTimeLabel.TabIndex = 4;
            // 
            // systemTimeLabel
            // 
            this.systemTimeLabel.Location = new System.Drawing.Point(170, 14);
            this.systemTimeLabel.Name = "systemTimeLabel";
            this.systemTimeLabel.Size = new System.Drawing.Size(160, 14);
            this.systemTimeLabel.TabIndex = 3;
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(14, 48);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(146, 14);
            this.label10.TabIndex = 2;
            this.label10.Text = "Current computer date/time:";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(14, 14);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(144, 14);
            this.label9.TabIndex = 1;
            this.label9.Text = "Current system date/time:";
            // 
            // setTimeButton
            // 
            this.setTimeButton.Location = new System.Drawing.Point(16, 92);
            this.setTimeButton.Name = "setTimeButton";
            this.setTimeButton.Size = new System.Drawing.Size(124, 23);
            this.setTimeButton.TabIndex = 0;
            this.setTimeButton.Text = "Adjust date/time";
            this.setTimeButton.Click += new System.EventHandler(this.setTimeButton_Click);
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 1000;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // settingsButton
            // 
            this.settingsButton.Enabled = false;
            this.settingsButton.Location = new System.Drawing.Point(166, 61);
            this.settingsButton.Name = "settingsButton";
            this.settingsButton.Size = new System.Drawing.Size(152, 23);
            this.settingsButton.TabIndex = 13;
            this.settingsButton.Text = "Local security settings";
            this.settingsButton.Click += new System.EventHandler(this.settingsButton_Click);
            // 
            // SystemSettingsForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(364, 424);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.helpButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SystemSettingsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "System Settings";
            this.tabControl1.ResumeLayout(false);
            this.tabPage4.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.addressGroup.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

		private void layoutList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if( !updatingKeyboardList )
			{
				keyboardSettingsChanged = true;
			}
		}

		/// <summary>
		/// Opens the Control Panel date/time applet; the labels show the new time on the next
		/// one-second timer tick.
		/// </summary>
		private void setTimeButton_Click(object sender, EventArgs e)
		{
			try
			{
				Process.Start( "control.exe", "date/time" );
			}
			catch(Exception x)
			{
				MessageBox.Show(this, "Failed to set time: " + x.Message, "Lab Assistant" );
			}
		}

		/// <summary>
		/// Combo box item pairing a layout's registry subkey name, which is passed to
		/// LoadKeyboardLayout and written to Preload, with the text shown in the list.
		/// </summary>
		class LayoutEntry
		{
			internal string name;
			internal string displayName;

			internal LayoutEntry(string name, string displayName)
			{
				this.name = name;
				this.displayName = displayName;
			}

			public override string ToString()
			{
				return displayName;
			}
		}

		/// <summary>
		/// Shows two clocks side by side: the application's AbsTime converted from UTC to local
		/// time, and the Windows clock in the general "G" format. The timer calls this every 1000
		/// ms.
		/// </summary>
		private void UpdateTime()
		{
			AbsTime now = AbsTime.Now;

			DateTime today = DateTime.Now;

			systemTimeLabel.Text = TimeConvert.DoubleAbsTimeToString( now.ToDouble(), 
				DateTimeFormat.Normal, TimeBase.UTC, TimeBase.Local );

			computerTimeLabel.Text = today.ToString("G");
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			UpdateTime();
		}

		private void ipAddressEdit_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{

			// Wired to the IP address and subnet edits only; the gateway is not checked.
			IPAddressEdit ipEdit = (IPAddressEdit)sender;

			// Only shows or clears the error icon; e.Cancel is never set, so focus can still leave
			// an empty field.
			if(ipEdit.IpAddress.Length == 0 )
			{
				this.errorProvider.SetError(ipEdit, "Invalid IP address entered");
			}
			else
			{
				this.errorProvider.SetError(ipEdit, null );
			}
		}

        private void changePasswordButton_Click(object sender, EventArgs e)
        {
            using (SystemPasswordForm passwordForm = new SystemPasswordForm())
            {
                passwordForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// The local security settings can be edited only after the system password dialog returns
        /// OK.
        /// </summary>
        private void settingsButton_Click(object sender, EventArgs e)
        {
            using (CheckSystemPasswordForm checkPasswordForm = new CheckSystemPasswordForm())
            {
                DialogResult dlgResult = checkPasswordForm.ShowDialog(this);
                if (dlgResult == DialogResult.OK)
                {
                    EmbeddedSecurityServerConfigurator.EditSettings(this);
                }
            }
        }

        #region Nested type: ServerEntryType

        private enum ServerEntryType
        {
            None,
            Local,
            External
        } ;

        #endregion
	}
}
