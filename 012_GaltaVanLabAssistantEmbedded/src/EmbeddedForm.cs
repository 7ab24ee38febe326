/*
 * Runs the main window of the embedded build as an MDI host with a left outlook tab control, a
 * DotNetBar-managed toolbar and status bar, and a half-second watchdog timer. On load it registers
 * the bar manager and this form with LabAssistantBase, adds a graphs page, and follows user-level
 * and session events to update the toolbar and the login text. Once the handle exists, the timer
 * refreshes the watchdog each tick, polls SystemControl for a requested shutdown, and shows a
 * one-time warning. Menu commands are handled through the IUICommandListener methods, and anything
 * not matched goes on to LabAssistantBase.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Rpc;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Communication.Lightweight;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.AppBase;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.WatchDog;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Security.Rpc;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;

namespace GaltaVan.LabAssistant.Embedded
{
	public class EmbeddedForm : System.Windows.Forms.Form, IUICommandListener, IBarContainerProvider
	{
		/// <summary>
		/// Client size the constructor applies after InitializeComponent, replacing the designer's
		/// 1024x746 with 1024x768.
		/// </summary>
		private const int SCREEN_WIDTH  = 1024;
		private const int SCREEN_HEIGHT = 768;

		private const int SC_CLOSE = 0xF060;

		private System.Windows.Forms.MdiClient mdiClient1;
		private GaltaVan.UI.OutlookTabControl outlookTabControl;
		/// <summary>
		/// Set to true only in OnClosed, after the base close has run.
		/// </summary>
		protected bool closed = false;

		private DeviceTabTracker deviceTabTracker;

		/// <summary>
		/// Status bar labels, looked up by name in the "statusBar" bar on first use and cached
		/// afterwards.
		/// </summary>
		private DevComponents.DotNetBar.LabelItem dateTimeItem;
		private DevComponents.DotNetBar.LabelItem loginStatusItem;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger( typeof(EmbeddedForm) );

		private UICommand embeddedControlCmd = new UICommand( "embeddedControl" );

		private System.Windows.Forms.ImageList imageList1;
		private DevComponents.DotNetBar.DotNetBarManager barManager;

		private DevComponents.DotNetBar.DockSite barLeftDockSite;
		private DevComponents.DotNetBar.DockSite barRightDockSite;
		private DevComponents.DotNetBar.DockSite barTopDockSite;
		private DevComponents.DotNetBar.DockSite barBottomDockSite;
		private GaltaVan.UI.StaticCommandSet embeddedCommands;
		/// <summary>
		/// Tracks whether embeddedCommands is on the main bar, so UpdateEmbeddedControlToolBar adds
		/// or removes it only once per change.
		/// </summary>
		private bool embeddedControlToolBarAdded;

		/// <summary>
		/// True only while RequestExit runs in the timer handler, so a tick arriving during that
		/// call skips the shutdown branch.
		/// </summary>
		private bool closeInProgress = false;
		private System.Windows.Forms.Timer watchDogTimer;

		public EmbeddedForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			SetStyle(ControlStyles.UserPaint, true);

			// Filled MDI children are enabled before the form is registered with
			// DisplayStateTracker.
			DisplayStateTracker.UsingFilledMdiChildren = true;
			DisplayStateTracker.TrackForm(this);

			this.ClientSize = new System.Drawing.Size(SCREEN_WIDTH, SCREEN_HEIGHT);
		}

	
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);


			// A one-item command set wrapping an AddToGraphCommand; it is built here and not
			// passed on anywhere in this method.
			StaticCommandSet addToGraphToolBar = new StaticCommandSet( "biMainAddToGraph" );

			AddToGraphCommand cmd = new AddToGraphCommand();
			addToGraphToolBar.add( new ItemsCommandData(cmd) );
			
			// Replaces the Office2003 style from InitializeComponent; the manager is then
			// published so UICommandManager's main-bar calls act on it.
			barManager.Style = DevComponents.DotNetBar.eDotNetBarStyle.Office2000;
			UICommandManager.MainBarManager = barManager;

			LabAssistantBase.SetMainForm( this, true );
			LabAssistantBase.InitOutlookBar( outlookTabControl, out deviceTabTracker );

			// Must run after InitOutlookBar, since it appends a page and an image to the outlook
			// tab control.
			CreateControlToolbarAndPage();

			// Created before UpdateEmbeddedControlToolBar is first called, because that method
			// passes this set to AddMainBar.
			embeddedCommands =
				new StaticCommandSet(
					"embeddedControlToolBar",
					new CommandData( embeddedControlCmd, "Embedded Control" ) );

			LabAssistantSettings.UserLevelChanged += new EventHandler( LabAssistantSettings_UserLevelChanged );
			UpdateEmbeddedControlToolBar();

			UpdateDateTime();
			UpdateLoginStatus();
			SessionTracker.GlobalSessionChanged += new EventHandler( SessionTracker_GlobalSessionChanged );
		}




		/// <summary>
		/// Shows the embedded control toolbar at Experimentalist level or higher and removes it
		/// below that; repeated calls at the same level do nothing.
		/// </summary>
		private void UpdateEmbeddedControlToolBar()
		{
			if( LabAssistantSettings.UserLevel >= UserLevel.Experimentalist )
			{
				if( !embeddedControlToolBarAdded )
				{
					UICommandManager.AddMainBar( embeddedCommands, true );
					embeddedControlToolBarAdded = true;
				}
				
			}
			else
			{
				if( embeddedControlToolBarAdded )
				{
					UICommandManager.RemoveMainBar( "embeddedControlToolBar" );
					embeddedControlToolBarAdded = false;
				}
			}
		}

		private void UpdateLoginStatus()
		{
			if( loginStatusItem == null )
			{
				loginStatusItem = (DevComponents.DotNetBar.LabelItem)barManager.Bars["statusBar"].Items["itemLoginStatus"];
			}

			// This time string is overwritten right below by the user name or an empty string.
			loginStatusItem.Text = TimeConvert.DoubleAbsTimeToString( AbsTime.Now.ToDouble(), DateTimeFormat.FullDateAndTime, TimeBase.Millisecond, TimeBase.None );

			UserInfo currentUser = SessionTracker.CurrentGlobalUserInfo;

			if( currentUser != null )
			{
				loginStatusItem.Text = string.Format( "{0} is currently logged on.", currentUser.FullName );
			}
			else
			{
				loginStatusItem.Text = "";
			}
		}

		private void CreateControlToolbarAndPage()
		{
			OutlookTabPage controlPage = new OutlookTabPage();

			controlPage.Text = LabAssistantResources.GetDefaultString( "graphs" );
		
			ImageList imgList = outlookTabControl.ImageList;

			// The count before the add is the index the new bitmap gets; with 3 images already
			// present the page uses index 3.
			int imageIndex = imgList.Images.Count;
			imgList.Images.Add( ImageLoader.loadBitmapFromResource( typeof(EmbeddedForm), "graphs_sm.bmp", true ) );
			
			controlPage.ImageIndex = imageIndex;

			EmbeddedGraphControlToolBar toolBar = new EmbeddedGraphControlToolBar();
			toolBar.DocumentFormShower = BaseUIProvider.DocumentFormShower;
			toolBar.AutoResize = AutoResize.Auto;
			// Fixed button size of 128x96 pixels for the graph toolbar, which resizes itself
			// automatically.
			toolBar.ButtonContentsSize = new System.Drawing.Size( 128, 96 );
			controlPage.Controls.Add( toolBar );

			this.outlookTabControl.Controls.Add( controlPage );
		}

		private void UpdateDateTime()
		{
			if( dateTimeItem == null )
			{
				dateTimeItem = (DevComponents.DotNetBar.LabelItem)barManager.Bars["statusBar"].Items["itemDateTime"];
			}

			dateTimeItem.Text = TimeConvert.DoubleAbsTimeToString( AbsTime.Now.ToDouble(), DateTimeFormat.FullDateAndTime, TimeBase.Millisecond, TimeBase.None );
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated (e);
			// The watchdog timer starts only once the window handle exists, so checkpoints begin
			// after the form is a real window.
			watchDogTimer.Enabled = true;

			if( RightsManagerProxy.Current.NoSecurity )
			{
				// Only without security; BeginInvoke defers startup until the message loop handles
				// it, after handle creation has finished.
				BeginInvoke( new MethodInvoker( PerformStartup ) );
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				LabAssistantSettings.UserLevelChanged -= new EventHandler( LabAssistantSettings_UserLevelChanged );
				
				// Created by InitOutlookBar in OnLoad.
				deviceTabTracker.Dispose();
				components.Dispose();			
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets the status LEDs to the ready state and turns the monitor on, then shows a modal
		/// warning if any previous shutdown type was recorded. The shared
		/// Embedded.ShutDownWarningShown flag keeps this and the timer handler from showing the
		/// warning twice.
		/// </summary>
		private void PerformStartup()
		{
			SystemControl.Current.setWaitLed( false );
			SystemControl.Current.setWarningLed( false );
			SystemControl.Current.setOkLed( true );
			SystemControl.Current.setMonitorPower( true );

			if( !Embedded.ShutDownWarningShown )
			{
				ShutDownType shutDownType = SystemControl.Current.GetLastShutDownType();

				if( shutDownType != ShutDownType.NotSet )
				{
					Embedded.ShutDownWarningShown = true;
					WarningForm form = new WarningForm( false );
					form.TopMost = true;
					form.ShowDialog();
				}
			}
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout (e);
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed (e);
			dbgLogger.Info( "Main embedded form closed, shutting down everything" );

			closed = true;
		}

		protected override void WndProc(ref Message m)
		{
			// WM_QUERYENDSESSION: the session may end only if the AllowEndSession registry value
			// is a nonzero int. A missing key or value, a non-int value, or 0 all return 0 and
			// refuse. The message is answered here and never reaches base.WndProc.
			if (m.Msg == 0x0011)
			{
				object allowEndSession = Microsoft.Win32.Registry.GetValue( "HKEY_LOCAL_MACHINE\\Software\\GaltaVan\\LabAssistant\\WatchDog", "AllowEndSession", 0 );
				bool okShutDown = allowEndSession is int && ((int)allowEndSession) != 0;
				m.Result = okShutDown ? new IntPtr( 1 ) : new IntPtr( 0 );

				dbgLogger.Warn( "WM_QUERYENDSESSION received, returning: " + m.Result );
				return;
			}
			else if (m.Msg == 0x0016)
			{
				// WM_ENDSESSION with a nonzero wParam means the session is actually ending, so the
				// application is forced to exit with a shutdown action.
				if (m.WParam != IntPtr.Zero)
				{
					dbgLogger.Warn( "WM_ENDSESSION received, forcing shutdown" );
					LabAssistantBase.ForceExit( DomainExitAction.ShutDown );
				}

				m.Result = IntPtr.Zero;
				return;
			}
			else if (m.Msg == 0x0112 && m.WParam == (IntPtr)SC_CLOSE)
			{
				return;
			}

			base.WndProc (ref m);
		}

		private void toolBar_buttonClick(object source, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
		}

		private void BuiltInForm_click(object source, System.EventArgs e)
		{
		}


		public void AddBar( DevComponents.DotNetBar.Bar bar )
		{
			if( barManager.Bars.Count > 0 )
			{
				bar.DockLine = 1;
			}

			if( !barManager.Bars.Contains( bar ) )
			{
				barManager.Bars.Add( bar );
			}

			bar.DockSide = DevComponents.DotNetBar.eDockSide.Top;
			bar.Visible = true;
		}

		/// <summary>
		/// Only hides the bar; it stays in barManager.Bars, so a later AddBar shows it again
		/// without adding it a second time.
		/// </summary>
		public void RemoveBar( DevComponents.DotNetBar.Bar bar )
		{
			bar.Visible = false;
		}

		#region Menu command handlers


		private static void DbgLogInfo( string message )
		{
			dbgLogger.Info( message );
		}

		private void EditSystemSettings()
		{
			DbgLogInfo( "Entering EditSystemSettings" );

			using( SystemSettingsForm dialog = new SystemSettingsForm() )
			{
				DbgLogInfo( "SystemSettings form created" );
				NetworkSettings networkSettings = LabAssistantSettings.getNetworkSettings();

				DbgLogInfo( "Network settings retrieved" );
				
				dialog.setNetworkSettings( networkSettings );
				DbgLogInfo( "Network settings set" );

				if( BaseUIProvider.ShowDialog( dialog, this ) == DialogResult.OK )
				{
					DbgLogInfo( "SystemSettingsForm closed with OK" );
					// A restart is forced only when the dialog closed with OK and reported that
					// its changes need one.
					if( dialog.NeedRestart )
					{
						LabAssistantBase.ForceExit( DomainExitAction.Restart );
					}
				}
			}

			DbgLogInfo( "Leaving EditSystemSettings" );
		}

		private static void EditPortSettings()
		{
			LabAssistantBase.EditPortSettings();
		}

		private static void EditMiniCalorimeterConfig()
		{
			try
			{
				// Configuration needs exactly one connected server; zero or several produce an
				// error box and no dialog.
				ServerConnectionTracker connectionTracker = ServerConnectionTracker.Current;

				ServerConnection[] connections = connectionTracker.GetConnectedServers();

				if( connections.Length == 0 )
				{
					MessageBox.Show( BaseUIProvider.MainForm, "Cannot currently configure minicalorimeter configuration - Connection to the server has not been established", LabAssistantCore.ApplicationName,
						MessageBoxButtons.OK, MessageBoxIcon.Error );
					return;
				}
				else if( connections.Length > 1 )
				{
					MessageBox.Show( BaseUIProvider.MainForm, "Cannot currently configure minicalorimeter configuration - More than one server connected", LabAssistantCore.ApplicationName,
						MessageBoxButtons.OK, MessageBoxIcon.Error );
					return;
				}

				ServiceProvider serviceProvider = connections[0].ServiceProvider;
				// Both casts fail with an exception if the service or configurator has another
				// type; the catch below passes it to Unexpected.exception.
				IDeviceAndExperimentServerConfigurator multiCalConfig = (IDeviceAndExperimentServerConfigurator)serviceProvider.GetService( "DeviceAndExperimentServerConfigurator" );
				MultiCalConfigurator configurator = (MultiCalConfigurator)multiCalConfig.MultiCalorimeterConfigurator;

				using( GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator.MultiCalConfigurationForm sampleConfigForm = new MultiCalConfigurationForm( configurator ) )
				{
					if( sampleConfigForm.ShowDialog( BaseUIProvider.MainForm ) == DialogResult.OK )
					{
						// Changes are committed only when the dialog closes with OK.
						sampleConfigForm.Commit();
					}
				}
			}
			catch( Exception ex )
			{
				Unexpected.exception( ex );
			}
		}

		#endregion // Menu Command Handlers

		#region Base class overrides
		protected override bool ProcessCmdKey(ref Message msg, Keys key)
		{
			// UICommandManager gets the first chance at shortcut keys; only unhandled keys reach
			// the base form.
			if( UICommandManager.ProcessCmdKey( ref msg, key ) )
			{
				return true;
			}

			return base.ProcessCmdKey(ref msg, key);
		}

		#endregion

		private void ShowSecurityManager()
		{
			using( SecurityManagerForm dialog = new SecurityManagerForm() )
			{
				// The user and audit managers are given to the dialog only when security is
				// active; otherwise it opens without them.
				if( !UserManagerProxy.Current.NoSecurity )
				{
					dialog.InitUserManager( UserManagerProxy.Current, AuditManager.Current );
				}
				dialog.ShowDialog( this );
			}
		}

		#region IUICommandListener Members

		public bool processCommand(UICommand cmd, CommandState cmdState)
		{
			if( cmd == LabAssistantCommand.SYSTEM_INFO )
			{
				using( SystemInfoForm form = new SystemInfoForm() )
				{
					BaseUIProvider.ShowDialog( form );
				}
				return true;
			}
			else if( cmd == LabAssistantCommand.SYSTEM_SETTINGS )
			{
				EditSystemSettings();
				return true;
			}
			else if( cmd == LabAssistantCommand.PORT_SETTINGS )
			{
				EditPortSettings();
				return true;
			}
			else if( cmd == LabAssistantCommand.MINICAL_CONFIG )
			{
				EditMiniCalorimeterConfig();
				return true;
			}
			else if( cmd == LabAssistantCommand.SECURITY_MANAGER )
			{
				// This branch and the embedded control branch do not return, so after the dialog
				// closes the command still goes to LabAssistantBase.processCommand.
				ShowSecurityManager();
			}
			else if( cmd == embeddedControlCmd )
			{
				using( EmbeddedControlForm form = new EmbeddedControlForm() )
				{
					form.ShowDialog( this );
				}
			}

			return LabAssistantBase.processCommand( cmd, cmdState );
		}

		protected override void SetVisibleCore(bool value)
		{
			base.SetVisibleCore (value);
		}

		public bool updateCommand(UICommand cmd, CommandUpdater cu)
		{
			if( cmd == LabAssistantCommand.SYSTEM_INFO )
			{
				cu.Enabled = true;
				return true;
			}
			else if( cmd == LabAssistantCommand.SYSTEM_SETTINGS )
			{
				cu.Enabled = true;
				return true;
			}
			else if( cmd == LabAssistantCommand.PORT_SETTINGS )
			{
				cu.Enabled = true;
				return true;
			}
			else if( cmd == LabAssistantCommand.MINICAL_CONFIG )
			{
				cu.Enabled = true;
				return true;
			}
			else if( cmd == embeddedControlCmd )
			{
				// Here and for the security manager the command is enabled locally and then still
				// passed to LabAssistantBase.updateCommand, which returns the result.
				cu.enable();
			}
			else if( cmd == LabAssistantCommand.SECURITY_MANAGER )
			{
				if( !UserManagerProxy.Current.NoSecurity )
				{
					cu.enable();
				}
			}
			else if( cmd is AddPlotCommand )
			{
				// Plot commands update themselves with a null context and count as handled.
				AddPlotCommand addPlotCommand = (AddPlotCommand)cmd;
				addPlotCommand.Update( cu, null );
				return true;
			}
		
			return LabAssistantBase.updateCommand( cmd, cu );
		}

		#endregion

		/// <summary>
		/// Runs every 500 ms. The watchdog checkpoint is skipped while the application is
		/// suspended, but the shutdown check and warning still run.
		/// </summary>
		private void watchDogTimer_timer(object source, EventArgs e)
		{
			if( !LabAssistantBase.IsSuspended )
			{
				// Refresh the watchdog to let it know we are still alive.
				SystemControl.Current.checkPoint();
			}

			if( !closeInProgress && SystemControl.Current.getShutDownWanted() )
			{
				closeInProgress = true;
				// The request is reset before RequestExit, so a later tick does not see the same
				// shutdown request again.
				SystemControl.Current.resetShutDown();

				LabAssistantBase.RequestExit( DomainExitAction.ShutDown );

				closeInProgress = false;
			}
			else
			{
				UpdateDateTime();

				if( !Embedded.ShutDownWarningShown )
				{
					ShutDownType shutDownType = SystemControl.Current.GetLastShutDownType();

					// The timer shows a modeless warning only for these three shutdown types,
					// while PerformStartup shows a modal one for any recorded type.
					if( shutDownType == ShutDownType.Demanded || shutDownType == ShutDownType.IdleTimeOut ||
						shutDownType == ShutDownType.KeyBoxKeyPull )
					{
						Embedded.ShutDownWarningShown = true;
						WarningForm form = new WarningForm( true );
						form.TopMost = true;
						form.Show();
					}
				}

			}
		}

		/// <summary>
		/// Designer-built layout: a 500 ms watchdog timer, the fill-docked MDI client, the
		/// 180-pixel-wide outlook tab control on the left, and four DotNetBar dock sites. The bar
		/// manager loads its bar definitions, including the status bar, from
		/// EmbeddedForm.barManager.xml.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.watchDogTimer = new System.Windows.Forms.Timer(this.components);
			this.mdiClient1 = new System.Windows.Forms.MdiClient();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.outlookTabControl = new GaltaVan.UI.OutlookTabControl();
			this.barManager = new DevComponents.DotNetBar.DotNetBarManager(this.components);
			this.barBottomDockSite = new DevComponents.DotNetBar.DockSite();
			this.barLeftDockSite = new DevComponents.DotNetBar.DockSite();
			this.barRightDockSite = new DevComponents.DotNetBar.DockSite();
			this.barTopDockSite = new DevComponents.DotNetBar.DockSite();
			this.SuspendLayout();
			// 
			// watchDogTimer
			// 
			this.watchDogTimer.Interval = 500;
			this.watchDogTimer.Tick += new System.EventHandler(this.watchDogTimer_timer);
			// 
			// mdiClient1
			// 
			this.mdiClient1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mdiClient1.Location = new System.Drawing.Point(180, 0);
			this.mdiClient1.Name = "mdiClient1";
			this.mdiClient1.TabIndex = 4;
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// outlookTabControl
			// 
			this.outlookTabControl.Dock = System.Windows.Forms.DockStyle.Left;
			this.outlookTabControl.Location = new System.Drawing.Point(0, 0);
			this.outlookTabControl.Name = "outlookTabControl";
			this.outlookTabControl.Size = new System.Drawing.Size(180, 724);
			this.outlookTabControl.TabIndex = 9;
			// 
			// barManager
			// 
			this.barManager.AutoDispatchShortcuts.Add(DevComponents.DotNetBar.eShortcut.F2);
			this.barManager.AutoDispatchShortcuts.Add(DevComponents.DotNetBar.eShortcut.CtrlC);
			this.barManager.AutoDispatchShortcuts.Add(DevComponents.DotNetBar.eShortcut.CtrlA);
			this.barManager.AutoDispatchShortcuts.Add(DevComponents.DotNetBar.eShortcut.CtrlV);
			this.barManager.AutoDispatchShortcuts.Add(DevComponents.DotNetBar.eShortcut.CtrlX);
			this.barManager.AutoDispatchShortcuts.Add(DevComponents.DotNetBar.eShortcut.CtrlZ);
			this.barManager.AutoDispatchShortcuts.Add(DevComponents.DotNetBar.eShortcut.Del);
			this.barManager.AutoDispatchShortcuts.Add(DevComponents.DotNetBar.eShortcut.Ins);
			this.barManager.BottomDockSite = this.barBottomDockSite;
			this.barManager.DefinitionName = "EmbeddedForm.barManager.xml";
			this.barManager.LeftDockSite = this.barLeftDockSite;
			this.barManager.ParentForm = this;
			this.barManager.RightDockSite = this.barRightDockSite;
			this.barManager.Style = DevComponents.DotNetBar.eDotNetBarStyle.Office2003;
			this.barManager.TopDockSite = this.barTopDockSite;
			// 
			// barBottomDockSite
			// 
			this.barBottomDockSite.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
			this.barBottomDockSite.BackgroundImageAlpha = ((byte)(255));
			this.barBottomDockSite.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.barBottomDockSite.Location = new System.Drawing.Point(0, 724);
			this.barBottomDockSite.Name = "barBottomDockSite";
			this.barBottomDockSite.Size = new System.Drawing.Size(1024, 22);
			this.barBottomDockSite.TabIndex = 13;
			this.barBottomDockSite.TabStop = false;
			// 
			// barLeftDockSite
			// 
			this.barLeftDockSite.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
			this.barLeftDockSite.BackgroundImageAlpha = ((byte)(255));
			this.barLeftDockSite.Dock = System.Windows.Forms.DockStyle.Left;
			this.barLeftDockSite.Location = new System.Drawing.Point(0, 0);
			this.barLeftDockSite.Name = "barLeftDockSite";
			this.barLeftDockSite.Size = new System.Drawing.Size(0, 724);
			this.barLeftDockSite.TabIndex = 10;
			this.barLeftDockSite.TabStop = false;
			// 
			// barRightDockSite
			// 
			this.barRightDockSite.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
			this.barRightDockSite.BackgroundImageAlpha = ((byte)(255));
			this.barRightDockSite.Dock = System.Windows.Forms.DockStyle.Right;
			this.barRightDockSite.Location = new System.Drawing.Point(1024, 0);
			this.barRightDockSite.Name = "barRightDockSite";
			this.barRightDockSite.Size = new System.Drawing.Size(0, 724);
			this.barRightDockSite.TabIndex = 11;
			this.barRightDockSite.TabStop = false;
			// 
			// barTopDockSite
			// 
			this.barTopDockSite.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
			this.barTopDockSite.BackgroundImageAlpha = ((byte)(255));
			this.barTopDockSite.Dock = System.Windows.Forms.DockStyle.Top;
			this.barTopDockSite.Location = new System.Drawing.Point(0, 0);
			this.barTopDockSite.Name = "barTopDockSite";
			this.barTopDockSite.Size = new System.Drawing.Size(1024, 0);
			this.barTopDockSite.TabIndex = 12;
			this.barTopDockSite.TabStop = false;
			// 
			// EmbeddedForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(1024, 746);
			this.Controls.Add(this.outlookTabControl);
			this.Controls.Add(this.barLeftDockSite);
			this.Controls.Add(this.barRightDockSite);
			this.Controls.Add(this.barTopDockSite);
			this.Controls.Add(this.barBottomDockSite);
			this.Controls.Add(this.mdiClient1);
			this.IsMdiContainer = true;
			this.Name = "EmbeddedForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "BuiltInForm";
			this.Click += new System.EventHandler(this.BuiltInForm_click);
			this.ResumeLayout(false);

		}

		private void SessionTracker_GlobalSessionChanged(object sender, EventArgs e)
		{
			UpdateLoginStatus();
		}

		/// <summary>
		/// Raised when the user level changes; removed in Dispose.
		/// </summary>
		private void LabAssistantSettings_UserLevelChanged( object sender, EventArgs e )
		{
			UpdateEmbeddedControlToolBar();
		}
	}
}
