/*
 * Runs a management window that connects either remotely to a security server or directly to the
 * local security server data, then hands the resulting user manager and audit manager to a
 * security browser control. Main sets up logging, remoting, settings editors and exception
 * handlers, then either runs a one-shot "/init" setup of the local services or opens the window
 * with an optional server taken from the first argument. The connection attempt is deferred to the
 * first paint and goes through UpdateUserManager, which tears down the previous connection before
 * building the next. Local mode stops the security service, and the static securityServerStopped
 * flag lets RestartSecurityServer start it again only when this tool stopped it. A separate helper
 * turns a table of SQL Server data sources into a list of structs with case-insensitive lookup.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using DevExpress.XtraEditors;
using System.Windows.Forms;
using System.Runtime.Remoting;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.UI;

using Microsoft.Win32;
using PropertyValueChangedEventArgs = GaltaVan.LabAssistant.Security.PropertyValueChangedEventArgs;
using PropertyValueChangedEventHandler = GaltaVan.LabAssistant.Security.PropertyValueChangedEventHandler;

namespace EnterpriseManager
{
	/// <summary>
	/// Main window; m_userManager being null means "not connected", and UpdateUI switches between
	/// the browser control and the not-connected labels on that test alone.
	/// </summary>
	public class EnterpriseManagerForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
        /// <summary>
        /// Registry subkey segment under the current user's software key where the last remote
        /// connection is kept; read by RetrieveServerFromRegistry and written by
        /// SelectSecurityServer.
        /// </summary>
        private static readonly string BaseKeyName = "EnterpriseManager";

        private SecurityBrowserControl securityBrowserControl1;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItemConnect;
		private System.Windows.Forms.MenuItem menuItemExit;
		private System.Windows.Forms.MenuItem menuItemConfigureResultsDb;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem miPrint;
		private System.Windows.Forms.MenuItem miExport;
        private System.Windows.Forms.MenuItem menuItemConfigureSecurityServer;
        private LabelControl notConnectedLabel;
        private LabelControl selectLabel;

	    /// <summary>
	    /// Makes OnPaint start the first connection attempt only once, after the window is shown,
	    /// so the dialogs it may open have a visible owner.
	    /// </summary>
	    private bool firstPaint = true;

	    /// <summary>
	    /// Login session of the remote connection; set only in UpdateUserManager and released there
	    /// before any new connection is made.
	    /// </summary>
	    private static LoginSession session;
	    /// <summary>
	    /// Either the local user manager (UserManagerImpl.Local) or a UserManagerProxy; null
	    /// whenever no connection is active.
	    /// </summary>
	    private IUserManager m_userManager;
        private AuditManager m_auditManager;
        /// <summary>
        /// True while connected directly to local data; decides whether teardown and OnClosed shut
        /// down the local user manager and restart the service.
        /// </summary>
        private bool m_useLocalServer;
        /// <summary>
        /// Last used or stored connection; it presets the selection dialog and is reused on first
        /// paint when no server was given on the command line.
        /// </summary>
        private ServerConnectionInfo m_currentConnection;
        /// <summary>
        /// Disposable from SessionTracker.BeginSession, for the internal session in local mode or
        /// the login session remotely; disposed before switching connections.
        /// </summary>
        private SessionAndContextKeeper m_sessionKeeper;

	    /// <summary>
	    /// Only prepares state here; no connection is made until the first OnPaint, which prefers
	    /// specifiedServer over the connection read from the registry.
	    /// </summary>
	    public EnterpriseManagerForm(ServerConnectionInfo specifiedServer)
		{
            DelegateDispatcher.MainThreadInvoker = this;
            
            //
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            ServerConnector.ServerDisconnected +=
                new ServerConnectionEventHandler(ServerConnector_ServerDisconnected);

            DisplayStateTracker.TrackForm(this);

            m_specifiedServer = specifiedServer;

            // Fills m_currentConnection if a stored connection exists; otherwise it stays null and
            // the first paint opens the selection dialog.
            RetrieveServerFromRegistry();

            // The idle handler keeps the export and print menu items enabled in step with the save
            // and print commands.
            SafeApplication.Idle += new EventHandler(application_Idle);

            // m_userManager is still null, so the window starts out showing the not-connected
            // labels.
            UpdateUI();
		}

        /// <summary>
        /// True only when StopSecurityServer found the service running and stopping it succeeded;
        /// RestartSecurityServer starts it only then, so a service that was already stopped stays
        /// stopped.
        /// </summary>
        private static bool securityServerStopped;
        private ServerConnectionInfo m_specifiedServer;

        private static void StopSecurityServer()
        {
            if (ServiceHelper.IsServiceRunning("TAMAssistantSecurityService"))
            {
                // Holds whatever StopService returns, waiting up to one minute for the service to
                // stop.
                securityServerStopped = 
                    ServiceHelper.StopService(
                        "TAMAssistantSecurityService",
                        TimeSpan.FromMinutes(1));
            }
            else
                securityServerStopped = false;
        }

	    /// <summary>
	    /// Starts the service only if this tool stopped it, then clears the flag either way, so a
	    /// second call does nothing.
	    /// </summary>
	    private static void RestartSecurityServer()
        {
            if (securityServerStopped)
            {
                ServiceHelper.StartService(
                    "TAMAssistantSecurityService",
                    TimeSpan.FromMinutes(1));
            }

            securityServerStopped = false;
        }

        /// <summary>
        /// Shows the initial users dialog modally and returns true only on OK. With a null owner,
        /// as on the "/init" path where no main window exists, the dialog gets its own taskbar
        /// entry.
        /// </summary>
        private static bool EditInitialSettings(IWin32Window owner)
        {
            using (InitialUsersForm initialUsersForm = new InitialUsersForm())
            {
                if (owner == null)
                    initialUsersForm.ShowInTaskbar = true;
                if( initialUsersForm.ShowDialog(owner) == DialogResult.OK )
                    return true;
            }
            return false;
        }

        private void UpdateUI()
        {
            securityBrowserControl1.Visible = m_userManager != null;
            notConnectedLabel.Visible = m_userManager == null;
            selectLabel.Visible = m_userManager == null;
        }

        /// <summary>
        /// Switches the connection: asks for confirmation in local mode, tears down any current
        /// connection, clears both managers, connects locally or remotely, and in finally pushes
        /// the result to the browser control. A null connection with useLocalServer false leaves
        /// the window disconnected, which menuItemConfigureSecurityServer_Click uses to drop a
        /// local connection.
        /// </summary>
        private void UpdateUserManager(ServerConnectionInfo connectionInfo, bool useLocalServer)
        {
            if (useLocalServer)
            {
                DialogResult dr = MessageBox.Show(this,
                    "The Enterprise manager will be connected directly to the local security server data. " +
                        "This will stop the security server and disconnect all users. Are you sure you want to continue?",
                    "Enterprise Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                // Declining leaves the current connection, managers and flags untouched.
                if (dr == DialogResult.No)
                {
                    UpdateUI();
                    return;
                }
            }

            // Teardown runs only when something is connected; a previous local connection also
            // shuts down the local user manager and restarts the service if this tool had stopped
            // it.
            if (m_userManager != null)
            {
                if (m_sessionKeeper != null)
                {
                    m_sessionKeeper.Dispose();
                    m_sessionKeeper = null;
                }
                if (session != null)
                {
                    session.Release();
                    session = null;
                }

                if (m_useLocalServer)
                {
                    UserManagerImpl.ShutDown();
                    RestartSecurityServer();
                }
            }

            // Cleared before connecting so that any failure below ends in the not-connected state.
            m_userManager = null;
            m_auditManager = null;

			try 
			{
                // Stored before trying, so even a failed attempt is what the selection dialog
                // shows next time.
                m_currentConnection = connectionInfo;
                m_useLocalServer = useLocalServer;

                // Local path: begin the internal session, stop the running service, then
                // initialize the local data (dialog only if uninitialized, keep it running). If
                // InitializeSecurityServer returns false, both managers stay null.
                if (useLocalServer)
                {
                    m_sessionKeeper = SessionTracker.BeginSession(
                        SessionTracker.InternalSessionId);

                    StopSecurityServer();
                    useLocalServer = InitializeSecurityServer(
                        this, true, true);

                    if (useLocalServer)
                    {
                        m_userManager = UserManagerImpl.Local;
                        m_auditManager = AuditManagerImpl.Local;

                        SecurityServerBase.RegisterStandardPermissions();
                        SecurityServerBase.RegisterStandardRoles();
                    }
                }
                else
                {
                    // A null connection creates no proxy, so the block below is skipped and the
                    // window ends disconnected.
                    if (connectionInfo != null)
                        m_userManager = UserManagerProxy.GetUserManager(connectionInfo);

				    try
				    {
                        if (m_userManager != null)
                        {
                            ((UserManagerProxy)m_userManager).WaitForInitialConnect();
                            // Automatic login is tried only when both flags are set;
                            // UnauthorizedAccessException just falls through to the login dialog.
                            if (m_userManager.AllowAutomaticLogin &&
                                m_userManager.UseActiveDirectory)
                            {
                                try
                                {
                                    session = UserManagerProxy.LoginCurrentUser(
                                        (UserManagerProxy)m_userManager);
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    // Ignore
                                }
                            }

                            // Shows the login dialog until a session exists or the user cancels;
                            // cancelling nulls m_userManager, which ends the loop. An OK that
                            // yields a null Session shows the dialog again.
                            while (m_userManager != null && session == null)
                            {
                                using (LoginForm loginForm = new LoginForm())
                                {
                                    loginForm.UserManager = (UserManagerProxy)m_userManager;

                                    DialogResult dr = loginForm.ShowDialog(this);
                                    if (dr == DialogResult.OK)
                                        session = loginForm.Session;
                                    else
                                        m_userManager = null;
                                }
                            }

                            if (session != null)
                            {
                                // The session keeper opened here is disposed on the next
                                // connection switch.
                                session.TakeOwnership();
                                m_sessionKeeper = SessionTracker.BeginSession(session.SessionId);
                            }

                            // An audit manager is fetched only after a successful login.
                            if (m_userManager != null)
                                m_auditManager = AuditManager.GetAuditManager(connectionInfo);
                        }
                    }
                    catch (ProxyDisconnectedException)
                    {
                        // Both are cleared so the finally block shows the not-connected state.
                        m_userManager = null;
                        m_auditManager = null;

                        MessageBox.Show("Failed to connect to user manager. Use File->Connect to " +
                            "try to connect again or to connect to another one.", "TAM Assistant", 
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            finally
            {
                // Runs on success and failure alike; the change handler is subscribed only when a
                // user manager exists, and the browser control always gets the current managers,
                // null included.
                if (m_userManager != null)
                    m_userManager.PropertyValueChanged.AddMainThread(new PropertyValueChangedEventHandler(userManager_PropertyValueChanged));

                UpdateUI();

                securityBrowserControl1.AuditManager = m_auditManager;
                securityBrowserControl1.UserManager = m_userManager;
            }
        }

        private void userManager_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
        }

        private void ServerConnector_ServerDisconnected(object source, ServerConnectionEventArgs e)
        {
        }

        /// <summary>
        /// Grants the service privilege to the configured service account; runs at the start of
        /// every InitializeSecurityServer call.
        /// </summary>
        internal static void ValidateServiceAccount()
        {
            FolderSecurityHelper.AddServicePrivilege(
                LabAssistantSettings.ServiceUserName);
        }

        /// <summary>
        /// Returns false only when the user cancels an initial settings dialog. With
        /// onlyUnitialized true, the dialog appears only if no settings folder is set or the
        /// configured server user differs, ignoring case, from the service account; with false it
        /// always appears. keepRunning decides whether the local user manager stays initialized on
        /// return. The "/init" path passes (true, false): already configured with users means no
        /// dialog, Init, then ShutDown.
        /// </summary>
        private static bool InitializeSecurityServer(IWin32Window owner, bool onlyUnitialized, bool keepRunning)
	    {
	        ValidateServiceAccount();

            if (!onlyUnitialized ||
                SecurityServerSettings.SecuritySettingsFolder.Length == 0 ||
                String.Compare(SecurityServerSettings.SecurityServerUser,
                LabAssistantSettings.ServiceUserName, true) != 0)
	        {
                if (!EditInitialSettings(owner))
                    return false;
            }

            UserManagerImpl.Init(true);

            // With neither Active Directory nor any user or group there is no way to log in, so
            // the data is closed and the dialog shown again before re-initializing.
            if (!UserManagerImpl.Local.UseActiveDirectory && 
                !UserManagerImpl.Local.HasEntities)
            {
                // No internal settings and no user account.
                UserManagerImpl.ShutDown();
                if (!EditInitialSettings(owner))
                    return false;

                if (keepRunning)
                    UserManagerImpl.Init(true);
            }
            else
            {
                if (!keepRunning)
                    UserManagerImpl.ShutDown();
            }

            return true;
	    }

        /// <summary>
        /// Reads the stored connection; missing values fall back to default TCP/IP properties on
        /// the default remoting port. A missing key leaves m_currentConnection unchanged.
        /// </summary>
        private void RetrieveServerFromRegistry()
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(
                @"Software\GaltaVan\LabAssistant\" + BaseKeyName + @"\SecurityServer"))
            {
                if (rk != null)
                {
                    m_currentConnection =
                        ServerConnectionRegistryUtil.ParseServerConnectionInfoEx(rk,
                        ServerConnectionRegistryUtil.CreateDefaultTcpIpProperties(SecurityServerDefaultSettings.DefaultRemotingPort));
                }
            }
        }

        /// <summary>
        /// On OK reconnects with the chosen settings, but persists only remote choices, so a local
        /// choice is not restored on the next start. Cancel keeps the current connection.
        /// </summary>
        private void SelectSecurityServer()
        {
            using (SelectSecurityServerForm dlg = new SelectSecurityServerForm())
            {
                dlg.SecurityServerConnection = m_currentConnection;
                dlg.UseLocalServer = m_useLocalServer;

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    if (!dlg.UseLocalServer)
                    {
                        using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(
                            @"Software\GaltaVan\LabAssistant\" + BaseKeyName + 
                            @"\SecurityServer"))
                        {
                            ServerConnectionRegistryUtil.WriteServerConnectionInfoEx(
                                dlg.SecurityServerConnection, rk);
                        }
                    }

                    UpdateUserManager(dlg.SecurityServerConnection, dlg.UseLocalServer);
                }
            }
        }

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
		}

        /// <summary>
        /// Leaves the service in the state it had before this tool stopped it: shuts down local
        /// data, then restarts only if the flag is set.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (m_useLocalServer)
                UserManagerImpl.ShutDown();
            RestartSecurityServer();
        }

	    /// <summary>
	    /// First paint picks the startup connection: a command-line server (always remote),
	    /// otherwise the selection dialog when nothing is stored, otherwise the stored connection.
	    /// m_useLocalServer is still false at startup, so the stored connection is used remotely.
	    /// </summary>
	    protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); 
            
            if (firstPaint)
		    {
                firstPaint = false;
                if (m_specifiedServer != null)
                    UpdateUserManager(m_specifiedServer, false);
                else if (!m_useLocalServer && m_currentConnection == null)
                    SelectSecurityServer();
                else
                    UpdateUserManager(m_currentConnection, m_useLocalServer);
            }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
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
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EnterpriseManagerForm));
			this.securityBrowserControl1 = new GaltaVan.LabAssistant.Security.SecurityBrowserControl();
			this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItemConnect = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItemConfigureSecurityServer = new System.Windows.Forms.MenuItem();
			this.menuItemConfigureResultsDb = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.miExport = new System.Windows.Forms.MenuItem();
			this.miPrint = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItemExit = new System.Windows.Forms.MenuItem();
			this.notConnectedLabel = new DevExpress.XtraEditors.LabelControl();
			this.selectLabel = new DevExpress.XtraEditors.LabelControl();
			this.SuspendLayout();
			// 
			// securityBrowserControl1
			// 
			this.securityBrowserControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.securityBrowserControl1.Location = new System.Drawing.Point(4, 4);
			this.securityBrowserControl1.Name = "securityBrowserControl1";
			this.securityBrowserControl1.Padding = new System.Windows.Forms.Padding(4);
			this.securityBrowserControl1.Size = new System.Drawing.Size(894, 396);
			this.securityBrowserControl1.TabIndex = 0;
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuItem1});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuItemConnect,
																					   this.menuItem3,
																					   this.menuItemConfigureSecurityServer,
																					   this.menuItemConfigureResultsDb,
																					   this.menuItem2,
																					   this.miExport,
																					   this.miPrint,
																					   this.menuItem4,
																					   this.menuItemExit});
			this.menuItem1.Text = "File";
			// 
			// menuItemConnect
			// 
			this.menuItemConnect.Index = 0;
			this.menuItemConnect.Text = "Connect";
			this.menuItemConnect.Click += new System.EventHandler(this.menuItemConnect_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "-";
			// 
			// menuItemConfigureSecurityServer
			// 
			this.menuItemConfigureSecurityServer.Index = 2;
			this.menuItemConfigureSecurityServer.Text = "Initialize Local Security Server";
			this.menuItemConfigureSecurityServer.Click += new System.EventHandler(this.menuItemConfigureSecurityServer_Click);
			// 
			// menuItemConfigureResultsDb
			// 
			this.menuItemConfigureResultsDb.Index = 3;
			this.menuItemConfigureResultsDb.Text = "Configure Local Results Database";
			this.menuItemConfigureResultsDb.Visible = false;
			this.menuItemConfigureResultsDb.Click += new System.EventHandler(this.menuItemConfigureResultsDb_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 4;
			this.menuItem2.Text = "-";
			// 
			// miExport
			// 
			this.miExport.Index = 5;
			this.miExport.Text = "Export Audit Trail Search Results...";
			this.miExport.Click += new System.EventHandler(this.miExport_Click);
			// 
			// miPrint
			// 
			this.miPrint.Index = 6;
			this.miPrint.Text = "Print Audit Trail Search Results...";
			this.miPrint.Click += new System.EventHandler(this.miPrint_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 7;
			this.menuItem4.Text = "-";
			// 
			// menuItemExit
			// 
			this.menuItemExit.Index = 8;
			this.menuItemExit.Text = "Exit";
			this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
			// 
			// notConnectedLabel
			// 
			this.notConnectedLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.notConnectedLabel.Appearance.BackColor = System.Drawing.Color.Transparent;
			this.notConnectedLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.notConnectedLabel.Appearance.Options.UseBackColor = true;
			this.notConnectedLabel.Appearance.Options.UseFont = true;
			this.notConnectedLabel.Location = new System.Drawing.Point(414, 180);
			this.notConnectedLabel.Name = "notConnectedLabel";
			this.notConnectedLabel.Size = new System.Drawing.Size(99, 16);
			this.notConnectedLabel.TabIndex = 1;
			this.notConnectedLabel.Text = "Not connected!";
			// 
			// selectLabel
			// 
			this.selectLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.selectLabel.Appearance.BackColor = System.Drawing.Color.Transparent;
			this.selectLabel.Appearance.Options.UseBackColor = true;
			this.selectLabel.Location = new System.Drawing.Point(249, 215);
			this.selectLabel.Name = "selectLabel";
			this.selectLabel.Size = new System.Drawing.Size(328, 13);
			this.selectLabel.TabIndex = 2;
			this.selectLabel.Text = "Select File->Connect to connect to a TAM Assistant Security Server.";
			// 
			// EnterpriseManagerForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(902, 404);
			this.Controls.Add(this.selectLabel);
			this.Controls.Add(this.notConnectedLabel);
			this.Controls.Add(this.securityBrowserControl1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu;
			this.Name = "EnterpriseManagerForm";
			this.Padding = new System.Windows.Forms.Padding(4);
			this.Text = "TAM Assistant Security Manager";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Global look and feel, logging, core setup as a client and remoting are set before
			// any form is created, because the later registrations and forms depend on them.
			Application.EnableVisualStyles();

            DevExpress.LookAndFeel.UserLookAndFeel.Default.Style =
                DevExpress.LookAndFeel.LookAndFeelStyle.Style3D;
            DevExpress.LookAndFeel.UserLookAndFeel.Default.UseWindowsXPTheme = true;

            LoggerManager.Init();

            LabAssistantCore.Init(ApplicationType.Client);

            LabAssistantCore.InitRemotingClient();

            // Settings editor forms are registered per settings type with a numeric argument; the
            // security server gets two pages and the results database one.
            SecuritySettingsManager.RegisterSettingsEditor(
                StandardAcoTypeIds.SecurityServer,
                typeof(SecurityServerGeneralSettingsForm),
                100);

            // The users and groups of the security server have their page beside the general one.
            SecuritySettingsManager.RegisterSettingsEditor(
                StandardAcoTypeIds.SecurityServer,
                typeof(DefineUsersForm),
                150);

            SecuritySettingsManager.RegisterSettingsEditor(
                StandardAcoTypeIds.ResultsDb,
                typeof(ResultsDbSettingsForm),
                100);

            // Windows Forms thread exceptions and those reported by ExceptionManager share one
            // handler.
            Application.ThreadException +=
                new System.Threading.ThreadExceptionEventHandler(OnThreadException);
            ExceptionManager.UnhandledException +=
                new System.Threading.ThreadExceptionEventHandler(OnThreadException);

            ServerConnectionInfo specifiedConnection = null;
            // Only the first argument is read: the exact text "/init" runs setup and exits;
            // anything else is parsed as a server spec using the default remoting port.
            if (args.Length >= 1)
            {
                if (args[0] == "/init")
                {
                    // Each service is handled only if it exists: the security service is stopped,
                    // initialized only if uninitialized without staying open, and restarted; the
                    // results database gets folder security for the service account, or the
                    // configuration form if it has no settings. The main window is never opened on
                    // this path.
                    if (ServiceHelper.Exists("TAMAssistantSecurityService"))
                    {
                        StopSecurityServer();
                        using (SessionTracker.BeginSession(SessionTracker.InternalSessionId))
                        {
                            InitializeSecurityServer(null, true, false);
                        }
                        RestartSecurityServer();
                    }

                    if (ServiceHelper.Exists("ResultsDbService"))
                    {
                        if (DatabaseSettings.HasDbSettings)
                            FolderSecurityHelper.UpdateFolderSecurity(null, 
                                DatabaseSettings.DbFilesRoot, LabAssistantSettings.ServiceUserName );
                        else
                        {
                            using (LocalResultsDbConfigurationForm form = new LocalResultsDbConfigurationForm())
                            {
                                form.StartPosition = FormStartPosition.CenterScreen;
                                form.ShowDialog(null);
                            }
                        }
                    }
                    return;
                }
                else
                {
                    string serverInfo = args[0];
                    specifiedConnection = ServerConnectionRegistryUtil.ParseServerConnectionInfoArg(serverInfo,
                        SecurityServerDefaultSettings.DefaultRemotingPort );
                }
            }

            // Names the UI thread before the message loop starts.
            Thread.CurrentThread.Name = "Main";

            Application.Run(new EnterpriseManagerForm(specifiedConnection));
		}

        private void menuItemConnect_Click(object sender, System.EventArgs e)
        {
            SelectSecurityServer();
        }

        /// <summary>
        /// The menu item for this handler is hidden in InitializeComponent, so it cannot be reached
        /// from the menu as set up.
        /// </summary>
        private void menuItemConfigureResultsDb_Click(object sender, System.EventArgs e)
        {
           using( LocalResultsDbConfigurationForm form = new LocalResultsDbConfigurationForm() )
            {
                form.ShowDialog(this);
            }

        }

        /// <summary>
        /// Runs on every idle pass: each command is queried with its own CommandUpdater, and Export
        /// follows "save" while Print follows "print".
        /// </summary>
        private void application_Idle(object sender, EventArgs e)
        {
            UICommand saveCommand = UICommandManager.getCommand("save");
            UICommand printCommand = UICommandManager.getCommand("print");

            CommandUpdater updater = new CommandUpdater();
            UICommandManager.UpdateCommand( updater, saveCommand );
            miExport.Enabled = updater.Enabled;

            updater = new CommandUpdater();
            UICommandManager.UpdateCommand( updater, printCommand );
            miPrint.Enabled = updater.Enabled;

        }

        /// <summary>
        /// Export and Print both hand their work to the shared command, passing no argument.
        /// </summary>
        private void miExport_Click(object sender, System.EventArgs e)
        {
            UICommand saveCommand = UICommandManager.getCommand("save");
            UICommandManager.InvokeCommand( saveCommand, null );
        }

        private void miPrint_Click(object sender, System.EventArgs e)
        {
            UICommand printCommand = UICommandManager.getCommand("print");
            UICommandManager.InvokeCommand( printCommand, null );
        }

        /// <summary>
        /// Reconfigures the local data while keeping the service flag right. The old flag is saved
        /// first, because StopSecurityServer overwrites it with false when local mode already
        /// stopped the service. Example, connected locally: saved true, flag false, disconnect
        /// restarts nothing, dialog, reconnect locally (flag false), restart does nothing, then
        /// flag true so closing restarts the service. Example, remote: saved false, the service is
        /// stopped (flag true), dialog, flag stays true, restart starts it and clears the flag.
        /// </summary>
        private void menuItemConfigureSecurityServer_Click(object sender, System.EventArgs e)
        {
            bool serverStoppedByTool = securityServerStopped;
            StopSecurityServer();

            bool usingLocaleServer = m_useLocalServer;
            if (usingLocaleServer)
                UpdateUserManager(null, false);

            using (SessionTracker.BeginSession(SessionTracker.InternalSessionId))
            {
                // First initialize, then disconnect. This is to keep the data alive.
                InitializeSecurityServer(this, false, false);
            }
            
            if( usingLocaleServer )
                UpdateUserManager(null, true);
                    
            // If the local reconnect was declined, m_useLocalServer is false here, so the saved
            // flag makes the restart below bring the service back.
            if (!m_useLocalServer)
                securityServerStopped |= serverStoppedByTool;
            RestartSecurityServer();
            // Still local: the service must stay stopped now, but the saved flag makes a later
            // disconnect or close restart it.
            if (m_useLocalServer)
                securityServerStopped |= serverStoppedByTool;
        }

        /// <summary>
        /// Ignores communication exceptions and shows a warning for permission errors. Anything
        /// else is logged and shown in the exception dialog under a lock, so concurrent failures
        /// show one dialog at a time. If the dialog itself fails, a fatal message is shown and the
        /// application exits; Abort also exits.
        /// </summary>
        public static void OnThreadException(object sender, ThreadExceptionEventArgs t)
        {
            if (ExceptionManager.IsCommunicationException(t.Exception))
                return;

            if (t.Exception is UnauthorizedAccessException)
            {
                MessageBox.Show("You do not have enough permissions to perform this action.\r\n Details: " + t.Exception.Message, 
                    LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                LabAssistantCore.StandardLogger.Error("An unexpected exception occurred.", t.Exception);

                // Cancel by default, so the exit check below does not fire again after the
                // fatal-error path has already called Application.Exit.
                DialogResult result = DialogResult.Cancel;
                lock (typeof(EnterpriseManagerForm))
                {
                    try
                    {
                        result = ShowThreadExceptionDialog(t.Exception);
                    }
                    catch
                    {
                        try
                        {
                            MessageBox.Show("Fatal Error", "Fatal Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        }
                        finally
                        {
                            Application.Exit();
                        }
                    }

                    // Exits the program when the user clicks Abort.
                    if (result == DialogResult.Abort)
                        Application.Exit();
                }
            }
        }

        /// <summary>
        /// Creates the error message and displays it.
        /// </summary>
        /// <param name="e">The <see cref="Exception"/> that caused the thread exception event.</param>
        private static DialogResult ShowThreadExceptionDialog(Exception e)
        {
            // Shown without an owner, since this static handler has no window reference.
            using (ExceptionForm exceptionForm = new ExceptionForm(e))
            {
                return exceptionForm.ShowDialog();
            }
        }

        private void menuItemExit_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
	}

    /// <summary>
    /// Turns a DataTable of SQL Server data sources into a list of SqlDataSource structs once, at
    /// construction. Indexers and Contains compare names ignoring case and return a default struct
    /// or false when nothing matches.
    /// </summary>
    public class SqlDataSourcesHelper : IEnumerable
    {
        /// <summary>
        /// Setters are internal, so code outside the assembly can only read. A default instance,
        /// returned by the indexers when nothing matches, has every field null.
        /// </summary>
        public struct SqlDataSource
        {
            private string strServerName;
            private string strInstanceName;
            private bool? blnIsClustered;
            private string strVersion;

            public string ServerName
            {
                get { return strServerName; }
                internal set { strServerName = value; }
            }

            public string InstanceName
            {
                get { return strInstanceName; }
                internal set { strInstanceName = value; }
            }

            public bool? IsClustered
            {
                get { return blnIsClustered; }
                internal set { blnIsClustered = value; }
            }

            public string Version
            {
                get { return strVersion; }
                internal set { strVersion = value; }
            }

            public SqlDataSource(string ServerName, string InstanceName, bool? IsClustered, string Version)
            {
                strServerName = ServerName;
                strInstanceName = InstanceName;
                blnIsClustered = IsClustered;
                strVersion = Version;
            }
        }

        /// <summary>
        /// Ensures SetList fills the list at most once per instance.
        /// </summary>
        private bool blnListSet;
        private System.Data.DataTable tbl;
        private List<SqlDataSource> list = new List<SqlDataSource>();

        /// <summary>
        /// GetDataSources enumerates SQL Server instances visible on the network and blocks until
        /// that finishes.
        /// </summary>
        public SqlDataSourcesHelper()
        {
            tbl = System.Data.Sql.SqlDataSourceEnumerator.Instance.GetDataSources();
            SetList();
        }
        /// <summary>
        /// Uses a table the caller already has instead of enumerating the network again.
        /// </summary>
        public SqlDataSourcesHelper(System.Data.DataTable SqlDataSources)
        {
            tbl = SqlDataSources;
            SetList();
        }
        /// <summary>
        /// All four columns must exist, or the list stays empty while the flag is still set. A null
        /// cell leaves its field null. IsClustered is true only for "yes", ignoring case: "YES"
        /// gives true, "No" gives false, a null cell gives null.
        /// </summary>
        private void SetList()
        {
            if (!blnListSet)
            {
                if (tbl != null && tbl.Columns.Contains("ServerName") && tbl.Columns.Contains("InstanceName") && tbl.Columns.Contains("IsClustered") && tbl.Columns.Contains("Version"))
                {
                    foreach (System.Data.DataRow row in tbl.Rows)
                    {
                        SqlDataSource n = new SqlDataSource();
                        if (!row.IsNull("ServerName"))
                        {
                            n.ServerName = row["ServerName"].ToString();
                        }
                        if (!row.IsNull("InstanceName"))
                        {
                            n.InstanceName = row["InstanceName"].ToString();
                        }
                        if (!row.IsNull("IsClustered"))
                        {
                            if (row["IsClustered"].ToString().ToLower() == "yes")
                            {
                                n.IsClustered = true;
                            }
                            else
                            {
                                n.IsClustered = false;
                            }
                        }
                        if (!row.IsNull("Version"))
                        {
                            n.Version = row["Version"].ToString();
                        }
                        list.Add(n);
                    }
                }

                blnListSet = true;
            }
        }
        /// <summary>
        /// Non-generic enumeration, so each struct comes out boxed as object.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return (list as IEnumerable).GetEnumerator();
        }
        #region public properties

        /// <summary>
        /// An index at or past Count returns a default struct instead of throwing. With three
        /// entries, index 3 gives an empty struct, while -1 passes the check and the list access
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public SqlDataSource this[int Index]
        {
            get
            {
                SqlDataSource sn = new SqlDataSourcesHelper.SqlDataSource();
                if (Index <= list.Count - 1)
                {
                    sn = list[Index];
                }
                return sn;
            }
        }

        /// <summary>
        /// With InstanceName null and ServerName set, the first entry whose server name matches,
        /// ignoring case, is returned. Otherwise server and instance names must both match, so
        /// entries without an instance name never match. Example: with ("SRV1", null) and ("SRV1",
        /// "SQLEXPRESS"), ("srv1", null) returns the first and ("SRV1", "sqlexpress") the second.
        /// Both null matches nothing; a null ServerName with an instance name throws
        /// NullReferenceException once a complete entry is compared.
        /// </summary>
        public SqlDataSource this[string ServerName, string InstanceName]
        {
            get
            {
                SqlDataSource sn = new SqlDataSourcesHelper.SqlDataSource();
                foreach (SqlDataSource s in list)
                {
                    if ((s.ServerName != null) && (InstanceName == null) && (ServerName != null))
                    {
                        if (s.ServerName.ToLower() == ServerName.ToLower())
                        {
                            sn = s;
                            break;
                        }
                    }
                    else
                    {
                        if (
                            (s.ServerName != null) && (InstanceName != null)
                            && (s.InstanceName != null) &&
                            (s.ServerName.ToLower() == ServerName.ToLower())
                            && (s.InstanceName.ToLower() == InstanceName.ToLower())
                            )
                        {
                            sn = s;
                            break;
                        }
                    }
                }
                return sn;
            }
        }

        /// <summary>
        /// Returns the internal list itself, so changes made through it change what the helper's
        /// indexers and Contains see.
        /// </summary>
        public List<SqlDataSource> SqlDataSources
        {
            get { return list; }
            private set { list = value; }
        }
        public int Count
        {
            get { return list.Count; }
        }
        #endregion;

        #region public methods;
        /// <summary>
        /// Uses the same matching rules as the two-name indexer, returning whether any entry
        /// matches instead of the entry.
        /// </summary>
        public bool Contains(string ServerName, string InstanceName)
        {
            bool blnContains = false;
            foreach (SqlDataSource s in list)
            {
                if ((s.ServerName != null) && (InstanceName == null) && (ServerName != null))
                {
                    if (s.ServerName.ToLower() == ServerName.ToLower())
                    {
                        blnContains = true;
                        break;
                    }
                }
                else
                {
                    if (
                        (s.ServerName != null) &&
                        (InstanceName != null) &&
                        (s.InstanceName != null) &&
                        (s.ServerName.ToLower() == ServerName.ToLower())
                        && (s.InstanceName.ToLower() == InstanceName.ToLower())
                        )
                    {
                        blnContains = true;
                        break;
                    }
                }
            }
            return blnContains;
        }
        #endregion;
    }
}
