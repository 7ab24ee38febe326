/*
 * Runs each user's UI in its own AppDomain and tracks which user, if any, is logged into each one.
 * CreateDomain builds a domain, asks the subclass for a DomainRunner, records a DomainInfo in the
 * domains array and starts a thread that calls the runner's Run. When Run returns, DomainExited
 * unloads and removes the domain, then shuts down, activates another domain or shows the login
 * dialog again. Code inside a UI domain calls back through a DomainLoginInterface bound to its
 * DomainInfo, which forwards to the tracker's private methods. Work that touches forms is posted
 * with BeginInvoke to a hidden background window, which CreateDomain creates before the first
 * domain starts. One tracker is registered through Init and read back through Current.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.ApplicationFramework;
using GaltaVan.Diagnostics;
using GaltaVan.Security;
using GaltaVan.Util;

using ExceptionMangerBase=GaltaVan.Util.ExceptionManager;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Permissions;
using GaltaVan.LabAssistant.ResultsApi;
using GaltaVan.LabAssistant.ResultsCommon; 
using GaltaVan.LabAssistant.Security;
using UserSid=GaltaVan.Security.Sid;
using UserSidComparer = GaltaVan.Security.SidStringComparer;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace GaltaVan.LabAssistant.AppBase
{
	/// <summary>
	/// Summary description for DomainLoginTracker.
	/// </summary>
	public abstract class DomainLoginTracker : MarshalByRefObject
	{
		private static IDetailedLogger dbgLogger = LoggerManager.GetLogger( typeof(DomainLoginTracker) );
		/// <summary>
		/// Upper bound on how long PerformShutdown waits for the domains array to empty after
		/// asking each runner to shut down.
		/// </summary>
		private static readonly TimeSpan MaxShutDownTime = TimeSpan.FromSeconds(30.0);
		/// <summary>
		/// Incremented before each domain is named, so the first domain is UIDomain1 and the next
		/// UIDomain2.
		/// </summary>
		private static int domainCount;
		/// <summary>
		/// Set once by Init; a second Init throws.
		/// </summary>
		private static DomainLoginTracker current;

		/// <summary>
		/// Reassigned from ArrayUtilities.Add and Remove. It starts empty, so loops and Length
		/// checks work before any domain exists.
		/// </summary>
		private DomainInfo[] domains = new DomainInfo[0];
		/// <summary>
		/// Arguments from the first startup, passed to every later domain as its initial arguments.
		/// </summary>
		private string[] initialArgs = new string[0];

		/// <summary>
		/// Hidden form whose handle lets other threads post work with BeginInvoke onto the thread
		/// that created it.
		/// </summary>
		private Form backgroundWindow;
		/// <summary>
		/// Progress form shown while a domain starts or exits, null when none is shown;
		/// startingDomainFormShown tells CreateStartingDomainForm whether this is the first one.
		/// </summary>
		private Form startingDomainForm;
		private bool startingDomainFormShown;

		private LabAssistantDomainSharedResources sharedResources;

		/// <summary>
		/// Set by the first PerformShutdown so later calls return at once.
		/// </summary>
		private bool shuttingDown;

		/// <summary>
		/// Strongest exit action requested so far; SetShutDownType decides which request wins.
		/// </summary>
		private DomainExitAction m_shutDownType = DomainExitAction.None;

		private object syncRoot = new object();

		/// <summary>
		/// Typed delegates for posting calls with one argument through BeginInvoke.
		/// </summary>
		private delegate void DomainExitMethodInvoker( DomainExitAction value );
		private delegate void BoolMethodInvoker( bool value );

		/// <summary>
		/// Per-domain state: the AppDomain (nulled after a successful unload), its runner, the user
		/// logged into it, whether it is suspended, and whether it is waiting to exit after a
		/// logout.
		/// </summary>
		private sealed class DomainInfo
		{
			internal AppDomain appDomain;
			internal DomainRunner domainRunner;
			internal UserContext loggedInUser;
            internal bool suspended;
            internal bool pendingExit;
			internal DomainLoginInterface loginInterface;

			internal DomainInfo( AppDomain appDomain, DomainRunner domainRunner )
			{
				this.appDomain = appDomain;
				this.domainRunner = domainRunner;
			}
		};

		/// <summary>
		/// Remote callback object handed to the runner in a UI domain; each instance is bound to
		/// one DomainInfo and forwards calls to the owning tracker.
		/// </summary>
		private class DomainLoginInterface : ServerSponsoredMbrObject, IDomainLoginInterface
		{
			private DomainLoginTracker owner;
			private DomainInfo domainInfo;

			internal DomainLoginInterface( DomainLoginTracker owner, DomainInfo domainInfo )
			{
				this.owner = owner;
				this.domainInfo = domainInfo;

				domainInfo.loginInterface = this;
			}

			#region IDomainLoginInterface Members

			public bool UserLoggedIn( UserContext userContext )
			{
				// One user per domain: a second login without a logout throws.
				if( domainInfo.loggedInUser != null )
					throw new InvalidOperationException( "Cannot log in two users in the same domain." );

				return owner.UserLoggedIn( domainInfo, userContext );
			}

			public bool UserLoggedOut()
			{
				if( domainInfo.loggedInUser == null )
					throw new InvalidOperationException( "Cannot log out since no user has been logged in." );

				return owner.UserLoggedOut( domainInfo );
			}

            public void UserSuspended()
            {
                owner.UserSuspended( domainInfo );
            }

            public bool KeepUI()
            {
                return owner.KeepUI( domainInfo );
            }

			public bool CloseOnLogout
			{
				get
				{
					return owner.CloseOnLogout( domainInfo );
				}
			}

			public bool AllowLogin
			{
				get
				{
					return owner.GetAllowLogin( domainInfo );
				}
			}

			public void DomainStarted()
			{
				// Disposal is posted to the starting form's own thread rather than run on this
				// calling thread; any exception from the post is ignored.
				lock( owner )
				{
					if( owner.startingDomainForm != null )
					{
						try
						{
							owner.startingDomainForm.BeginInvoke( (MethodInvoker)owner.DisposeStartingDomainForm );
						}
						catch( Exception )
						{}
					}
				}
			}

			public void BeginDomainExit( bool shutDownRequested )
			{
				lock( owner )
				{
					if( owner.backgroundWindow != null )
					{
						try
						{
							// The progress form is created and shown on the background window's
							// thread, not on this calling thread.
							owner.backgroundWindow.BeginInvoke( new BoolMethodInvoker(owner.BeginDomainExit), new object[]{shutDownRequested} );
						}
						catch( Exception )
						{}
					}
				}
			}

			public bool AllowShutDown( out string shutDownMessage )
			{
				return owner.GetAllowShutDown( domainInfo, out shutDownMessage );            
			}
			#endregion
		}

		/// <summary>
		/// Holds the arguments for one domain's runner so its Run can be started on a separate
		/// thread.
		/// </summary>
		private sealed class DomainThread
		{
			private DomainLoginTracker owner;
			private DomainInfo domainInfo;
			private SessionId initialSession;
			private IDomainLoginInterface loginInterface;
			private string[] initialArgs;
			private string[] args;
			private LabAssistantDomainSharedResources sharedResources;

			internal DomainThread( DomainLoginTracker owner, DomainInfo domainInfo, SessionId initialSession, IDomainLoginInterface loginInterface, 
									string[] initialArgs, string[] args, LabAssistantDomainSharedResources sharedResources )
			{
				this.owner = owner;
				this.domainInfo = domainInfo;
				this.initialSession = initialSession;
				this.loginInterface = loginInterface;
				this.initialArgs = initialArgs;
				this.args = args;
				this.sharedResources = sharedResources;
			}

			internal void Run()
			{
				DomainExitAction shutDownType = DomainExitAction.None;

				try
				{
					// With a debugger attached, exceptions from the runner are not caught here and
					// propagate out of the thread; otherwise they are passed to
					// ExceptionManager.UnexpectedException.
					if( Debugger.IsAttached )
					{
						shutDownType = domainInfo.domainRunner.Run( initialSession, loginInterface, initialArgs, args, sharedResources );
					}
					else
					{
						try
						{
							shutDownType = domainInfo.domainRunner.Run( initialSession, loginInterface, initialArgs, args, sharedResources );
						}
						catch( Exception ex )
						{
							ExceptionManager.UnexpectedException( ex );
						}
					}
				}
				finally
				{
					// The finally runs even when Run throws, so the domain is always unloaded and
					// removed; shutDownType stays None if Run did not return a value.
					owner.DomainExited( domainInfo, shutDownType );
				}
			}
		}

		#region Constructor

		protected DomainLoginTracker( bool isEmbedded )
		{
			// Initializes the core as an embedded or standalone client, then the remoting client,
			// then the user manager proxy. A failure to connect to the user manager is logged and
			// construction continues.
			LabAssistantCore.Init( isEmbedded ? ApplicationType.ClientEmbedded : ApplicationType.ClientApp, null, null, true );

			LabAssistantCore.InitRemotingClient();

			ServerConnectionInfo userManagerConnectionInfo = LabAssistantBase.UserManagerConnectionInfo;

            try
            {
                UserManagerProxy.InitCurrent( userManagerConnectionInfo );
            }
            catch( ServerConnectionException ex )
            {
                LabAssistantCore.StandardLogger.Error( "Failed to initialize current UserManagerProxy", ex );
            }
		}

		/// <summary>
		/// A null lease keeps this object alive while the UI domains still reach it through
		/// remoting.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// Return null to disable lease lifetimes
			return null;
		}
		#endregion

		#region Static methods

		public static void Init( DomainLoginTracker loginTracker )
		{
			if ( current != null )
				throw new InvalidOperationException( "Cannot initialize DomainLoginTracker twice." );

			current = loginTracker;
		}

		public static DomainLoginTracker Current
		{
			get { return current; }
		}
		#endregion

		#region Protected properties/methods

		public DomainExitAction ShutDownType
        {
			get { return m_shutDownType; }
		}

		
        /// <summary>
        /// Combines exit requests by rank: None takes any value, Exit can only be raised to
        /// Shutdown or Restart, and Logout, Shutdown and Restart are kept once set. Example: Exit
        /// then Restart gives Restart, while Restart then Exit stays Restart.
        /// </summary>
        protected void SetShutDownType( DomainExitAction domainShutDownType )
        {
			switch( m_shutDownType )
			{
				case  DomainExitAction.None:
					m_shutDownType = domainShutDownType;
					break;
				case DomainExitAction.Exit:
					if( domainShutDownType == DomainExitAction.Shutdown || domainShutDownType == DomainExitAction.Restart )
						m_shutDownType = domainShutDownType;

					break;
				case DomainExitAction.Logout:
				case DomainExitAction.Shutdown:
				case DomainExitAction.Restart:
					break;
			}
		}

		#region SharedResources

		protected LabAssistantDomainSharedResources SharedResources
		{
			get { return sharedResources; }
		}
		#endregion
		#endregion

		#region Private methods

		private void InitBackgroundWindow()
		{
			// The window is created only once; CreateDomain calls this for every domain.
			if ( backgroundWindow == null )
			{
				backgroundWindow = new Form();
				backgroundWindow.Visible = false;
				backgroundWindow.CreateControl();
				if( !backgroundWindow.IsHandleCreated )
				{
					// Reading Handle forces the window handle to exist, which BeginInvoke needs.
					IntPtr handle = backgroundWindow.Handle;
				}
			}
		}
		#endregion

		#region Protected methods

		/// <summary>
		/// The background window comes first so callbacks can be posted, then the starting form,
		/// then the domain.
		/// </summary>
		protected void CreateDomain( UserContext userContext, string[] initialArgs, string[] args, LabAssistantDomainSharedResources sharedResources )
		{
			dbgLogger.Info( "Creating new UI domain" );

			InitBackgroundWindow();

			ShowStartingDomainForm();

			AppDomainSetup setup = new AppDomainSetup();
			// The new domain copies the current domain's evidence and gets an AppDomain-level
			// policy whose root code group grants an unrestricted permission set.
			Evidence newAppDomainEvidence = new Evidence( AppDomain.CurrentDomain.Evidence );
			AppDomain appDomain = AppDomain.CreateDomain( "UIDomain" + ++domainCount, newAppDomainEvidence, setup );
			dbgLogger.Info( "UIDomain " + appDomain.FriendlyName + " created, starting domain runner." );
			PolicyLevel level = PolicyLevel.CreateAppDomainLevel();
			System.Security.PermissionSet set = new System.Security.PermissionSet( System.Security.Permissions.PermissionState.Unrestricted );
			level.RootCodeGroup.PolicyStatement = new PolicyStatement(set);
			appDomain.SetAppDomainPolicy(level);

			DomainRunner domainRunner = CreateDomainRunner( appDomain );

			DomainInfo domainInfo = new DomainInfo( appDomain, domainRunner );
			// The DomainInfo is registered before the thread starts, so callbacks from the new
			// domain find it in domains.
			domains = ArrayUtilities.Add( domains, domainInfo );

			DomainLoginInterface loginInterface = new DomainLoginInterface( this, domainInfo );
			// Sponsoring keeps the remote login interface alive; RemoveDomain removes the sponsor.
			ServerSponsoredMbrObject.AddSponsorTo( loginInterface );
		
			// Without a user context the runner receives SessionId.Empty.
			SessionId initialSession = SessionId.Empty;
			if( userContext != null )
				initialSession = userContext.Session.SessionId;

			DomainThread domainThread = new DomainThread( this, domainInfo, initialSession, loginInterface, initialArgs, args, sharedResources );
			// The runner runs on its own thread, so CreateDomain returns at once; DomainExited
			// runs on that thread when the runner returns.
			ThreadEx thread = new ThreadEx( new ThreadStart( domainThread.Run ) );
			thread.Name = "CrossDomain thread";
			thread.Start();

			dbgLogger.Info( "Domain runner started." );
		}

		public void CreateDomain( string[] initialArgs, string[] args, LabAssistantDomainSharedResources sharedResources )
		{
			CreateDomain( null, initialArgs, args, sharedResources );
		}

		/// <summary>
		/// Called on the background window's thread after the last domain exits by logout; by
		/// default it shuts the application down with Exit.
		/// </summary>
		protected virtual void LastDomainExited()
		{
			PerformShutdown();
		}

        public void OnInitialStartup( StartupArgumentsEventArgs e, LabAssistantDomainSharedResources sharedResources )
        {
			// Save original arguments and globals
			initialArgs = e.Arguments.ToArray();
			this.sharedResources = sharedResources;

			PerformInitialStartup( initialArgs );
		}

		protected abstract void PerformInitialStartup( string [] initialArgs );

        /// <summary>
        /// Arguments from a later launch go to an existing domain. With security off and exactly
        /// one domain, they go to that domain. Otherwise they go to the first domain with no
        /// logged-in user, or to a new domain if every domain has one. A NewInstance launch does
        /// nothing here.
        /// </summary>
        public void OnStartupArguments( StartupArgumentsEventArgs e )
		{
			if( !e.NewInstance )
			{
				if( UserManagerProxy.Current.NoSecurity && domains.Length == 1 )
				{
					domains[0].domainRunner.Activate();
					domains[0].domainRunner.OnStartupArguments( e );
				}
				else
				{
					for( int i = 0; i < domains.Length; i++ )
					{
						if( domains[i].loggedInUser == null )
						{
							domains[i].domainRunner.Activate();
							domains[i].domainRunner.OnStartupArguments( e );
							return;
						}
					}
					string[] args = e.Arguments.ToArray();

					CreateDomain( initialArgs, args, sharedResources );
				}
			}
		}

		private void RemoveDomain( DomainInfo domainInfo )
		{
			// A domain no longer in the array is skipped, so a second call does nothing.
			lock( syncRoot )
			{
				if( ArrayUtilities.Contains( domains, domainInfo ) )
				{
					domains = ArrayUtilities.Remove( domains, domainInfo );
					ServerSponsoredMbrObject.RemoveSponsorFrom( domainInfo.loginInterface );
				}
			}
		}

		/// <summary>
		/// Modal login dialog; a null result makes PerformLogin shut the application down.
		/// </summary>
		protected virtual GaltaVan.LabAssistant.Security.LoginSession ShowLoginForm()
		{
			using( SuspendLoginForm loginForm = new SuspendLoginForm() )
			{
				loginForm.ShowInTaskbar = true;
				loginForm.StartPosition = FormStartPosition.CenterScreen;
				if( loginForm.ShowDialog() == DialogResult.OK )
					return loginForm.Session;
				else
					return null;
			}
		}

		/// <summary>
		/// Only the first call acts. It records the exit action, asks every runner to shut down,
		/// then polls every 100 ms until DomainExited has removed all domains or 30 seconds pass.
		/// It exits the message loop either way.
		/// </summary>
		public void PerformShutdown( DomainExitAction exitAction )
		{
			if( shuttingDown )
				return;

			SetShutDownType( exitAction );

			shuttingDown = true;

			for( int i = 0; i < domains.Length; i++ )
			{
				domains[i].domainRunner.ShutDown();
			}

			DateTime stopTime = DateTime.Now;
			while( domains.Length > 0 && DateTime.Now - stopTime < MaxShutDownTime )
			{
				Thread.Sleep( 100 );
			}

			Application.Exit();
		}

		public void PerformShutdown()
		{
			PerformShutdown( DomainExitAction.Exit );
		}

		public virtual Form CreateStartingDomainForm( bool initial )
		{
			return new StartingDomainForm();
		}

		public void ShowStartingDomainForm()
		{
			// Check and creation share lock(this), so only one starting form is created; it is
			// shown on the calling thread.
			lock( this )
			{
				if( startingDomainForm != null )
					return;

				startingDomainForm = CreateStartingDomainForm( !startingDomainFormShown );
			}

			startingDomainFormShown = true;
			startingDomainForm.Show();
			startingDomainForm.Update();
		}

		/// <summary>
		/// The login session turns into a UserContext only if the user manager returns both an
		/// access token and the user's entity info.
		/// </summary>
		protected void PerformLogin()
		{
			UserContext userContext = null; 
			GaltaVan.LabAssistant.Security.LoginSession session = ShowLoginForm();
			ShowStartingDomainForm();

			if( session != null )
			{
				AccessToken accessToken = UserManagerProxy.Current.GetAccessToken( session.SessionId ); 

				if( accessToken != null )
				{
					DomainEntityInfo user = UserManagerProxy.Current.GetDomainEntityInfo( accessToken.UserId );

					if( user != null )
					{
							userContext = new UserContext( user.AccountName, user.Name, session );
					}                    
				}
			}

			if( userContext != null )
			{
				lock( syncRoot )
				{
					bool exists = false;

					// If the user already has a domain, that domain is resumed when suspended or
					// else activated, and the new session is released. Every other domain gets
					// CleanupForms.
					for( int i = 0; i < domains.Length; i++ )
					{
						if( domains[i].loggedInUser != null &&
							( domains[i].loggedInUser.LoginName == userContext.LoginName ) )
						{
							if( domains[i].suspended )
							{
								domains[i].suspended = false;
								domains[i].domainRunner.Resume();
							}
                            else
								domains[i].domainRunner.Activate();

							userContext.Session.Release();
							exists = true;
						}
						else
						{
							domains[i].domainRunner.CleanupForms();
						}
					}

					// Only a user with no domain gets a new one, with no extra arguments.
					if( !exists )
						CreateDomain( userContext, initialArgs, new string[0],  sharedResources );
				}
			}
			else
				PerformShutdown( DomainExitAction.Shutdown );
		}

		/// <summary>
		/// Login is allowed only if this domain has no user and every other domain has a suspended
		/// user. Example: A (suspended, user X) plus this empty domain gives true; if A were active
		/// or had no user, false.
		/// </summary>
		private bool GetAllowLogin( DomainInfo domainInfo )
		{
			if( domainInfo.loggedInUser != null )
				return false;

			for( int i = 0; i < domains.Length; i++ )
			{
				if( domains[i].loggedInUser != null )
				{
					if( !domains[i].suspended )
						return false;
				}
				else if( domains[i] != domainInfo )
					return false;
			}

			return true;
		}

		// Get warnings to be displayed when shutting down
		protected virtual bool AllowGlobalShutDown( out string shutDownMessage)
		{
			shutDownMessage = "";
			return true; // By default AllowShutDown returns true
		}

		protected virtual bool AlwaysWarnAtShutDown
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The subclass is asked first; if it refuses, false is returned with its message. Each
		/// runner is then asked with the calling domain's session, and the first refusal returns
		/// false with that runner's message. Warnings are joined with blank lines under a heading,
		/// and the confirmation text is added. With no warnings and no AlwaysWarnAtShutDown, the
		/// message stays empty.
		/// </summary>
		private bool GetAllowShutDown( DomainInfo domainInfo, 
							   out string shutDownMessage )
		{

			System.Text.StringBuilder warnings = new System.Text.StringBuilder(); // Collect warnings from different parts of the app
			bool hasWarnings = false;

			shutDownMessage = "";

			// Ask applicationbase about warnings
			if( this.AllowGlobalShutDown( out shutDownMessage ) ) 
			{
				
				string messageLineSeparator = Environment.NewLine;
				
				
				warnings.Append( "Shutdown warnings:");
				if( shutDownMessage.Length > 0)
				{
					hasWarnings = true;
					warnings.Append( messageLineSeparator + messageLineSeparator + shutDownMessage );
				}

				SessionId sessionId = SessionId.Empty;
				if( domainInfo!= null && domainInfo.loggedInUser != null && domainInfo.loggedInUser.Session != null )
					sessionId = domainInfo.loggedInUser.Session.SessionId;
				
				// Now check domains for warnings

				for( int i = 0; i < domains.Length; i++ )
				{
					string domainShutDownMessage;
					if( !domains[i].domainRunner.AllowShutDown( out domainShutDownMessage, sessionId ) )
					{
						shutDownMessage = domainShutDownMessage; 
						return false;
					}
					else if( domainShutDownMessage.Length > 0)
					{
						hasWarnings = true;
						warnings.Append( messageLineSeparator + messageLineSeparator + domainShutDownMessage );
					}

				}

				if( hasWarnings || this.AlwaysWarnAtShutDown )  
				{
					// Since there are warnings, or we should warn in allcases, lets add a "normalice" warning asking the user to verify the shutdown

					if( !hasWarnings ) 
						warnings.Length = 0;
					else 
						warnings.Append( messageLineSeparator + messageLineSeparator );
					
					warnings.Append( LabAssistantResources.GetDefaultString("mfc_shutdownConfirm") ); 
					shutDownMessage = warnings.ToString();
				}
				return true;
			}
			else
				return false;
		}

		public bool AllowShutDown( out string shutDownMessage )
		{
			// A global request has no calling domain, so each runner receives SessionId.Empty.
			return GetAllowShutDown( null, out shutDownMessage );
		}

		/// <summary>
		/// If the user already has a suspended domain, that domain is resumed and false is
		/// returned, leaving this domain without a user. An active domain with the same user does
		/// not block the login.
		/// </summary>
		private bool UserLoggedIn( DomainInfo domainInfo,
								   UserContext userContext )
		{
			for( int i = 0; i < domains.Length; i++ )
			{
				if( domains[i].loggedInUser != null &&
					domains[i].loggedInUser.LoginName == userContext.LoginName )
				{
					if( domains[i].suspended )
					{
						domains[i].suspended = false;
						domains[i].domainRunner.Resume();
						return false;
					}
				}
			}
		
			domainInfo.loggedInUser = userContext;
			return true;
		}

		protected virtual bool KeepUI() 
		{ 
			return true; 
		}

		private bool KeepUI( DomainInfo domainInfo )
		{
			// The UI is kept only for the sole remaining domain, and only if the subclass's KeepUI
			// agrees.
			return domains.Length == 1 && domains[0] == domainInfo && KeepUI();
		}
		/// <summary>
		/// Clears the user. If this is the sole domain and KeepUI holds, it returns true. Otherwise
		/// it marks the domain pendingExit, activates the first domain neither suspended nor
		/// pending exit, and returns false.
		/// </summary>
		private bool UserLoggedOut( DomainInfo domainInfo )
		{
			domainInfo.loggedInUser = null;
			if( domains.Length == 1 && domains[0] == domainInfo && KeepUI() )
				return true;
			else
			{
				domainInfo.pendingExit = true;

				// Need check for last, since last shuts down anyway
				for( int i = 0; i < domains.Length; i++ )
					if( !domains[i].suspended && !domains[i].pendingExit )
					{
						domains[i].domainRunner.Activate();
						return false;
					}

				return false;
			}
		}

		/// <summary>
		/// Marks the domain suspended and activates the first domain still active. If none is
		/// active, PerformLogin is posted so the login dialog opens on the background window's
		/// thread.
		/// </summary>
		private void UserSuspended( DomainInfo domainInfo )
		{
			domainInfo.suspended = true;
			
			for( int i = 0; i < domains.Length; i++ )
				if( !domains[i].suspended && !domains[i].pendingExit )
				{
					domains[i].domainRunner.Activate();
					return;
				}

			backgroundWindow.BeginInvoke( (MethodInvoker)PerformLogin );	
			Thread.Sleep( 100 );
		}

		/// <summary>
		/// Runs on the domain's own thread after its runner returns. A failed unload is logged and
		/// appDomain is kept. The domain is then removed, its exit action folded into ShutDownType,
		/// and the starting form disposed.
		/// </summary>
		private void DomainExited( DomainInfo domainInfo, DomainExitAction domainShutDownType )
		{
			if( domainInfo.appDomain != null )
			{
				try
				{
					AppDomain.Unload( domainInfo.appDomain );
					domainInfo.appDomain = null;
				}
				catch( CannotUnloadAppDomainException ex )
				{
					LabAssistantCore.StandardLogger.Error( "Failed to unload AppDomain.", ex );
				}
			}

			RemoveDomain( domainInfo );

			SetShutDownType( domainShutDownType );

			if( startingDomainForm != null )
			{
				try
				{
					startingDomainForm.BeginInvoke( (MethodInvoker)DisposeStartingDomainForm );
				}
				catch( Exception )
				{}
			}

			// Any exit other than Logout, including None from a runner that threw, shuts the
			// application down on the background window's thread.
			if( domainShutDownType != DomainExitAction.Logout )
				backgroundWindow.BeginInvoke( new DomainExitMethodInvoker(PerformShutdown), new object[]{domainShutDownType} );
			else
			{ 
				// After a logout, the last domain triggers LastDomainExited. Otherwise the first
				// active domain is activated, or, if all remaining domains are suspended or
				// pending exit, the login dialog is shown.
				if( domains.Length == 0 )
				{
					backgroundWindow.BeginInvoke( (MethodInvoker)LastDomainExited );
				}
				else
				{	
					for( int i = 0; i < domains.Length; i++ )
						if( !domains[i].suspended && !domains[i].pendingExit )
						{
							domains[i].domainRunner.Activate();
							return;
						}
					backgroundWindow.BeginInvoke( (MethodInvoker)PerformLogin );
					Thread.Sleep( 100 );
				}
			}
		}

		private bool CloseOnLogout( DomainInfo domainInfo )
		{
			// The inverse of KeepUI for the same domain: only the sole domain with KeepUI set
			// stays open after logout.
			if( domains.Length == 1 && domains[0] == domainInfo && KeepUI() )
			{
				return false;
			}
			else
				return true;
		}
		#endregion

		#region Protected abstract methods

		protected abstract DomainRunner CreateDomainRunner( AppDomain uiDomain );
		#endregion

		#region Public methods

		/// <summary>
		/// Full names of the users in every domain that has one, read under syncRoot.
		/// </summary>
		public string[] GetLoggedInUsers()
		{
			lock( syncRoot )
			{
				ArrayList userList = new ArrayList();

				foreach( DomainInfo domain in domains )
				{
					if( domain.loggedInUser != null )
						userList.Add( domain.loggedInUser.FullName );
				}

				return (string[])userList.ToArray( typeof(string) );
			}
		}
		#endregion

		#region Signals to suspended domains

		/// <summary>
		/// Posted to the starting form's thread; the null check makes repeated posts do nothing.
		/// </summary>
		private void DisposeStartingDomainForm()
		{
			lock( syncRoot )
			{
				if( startingDomainForm != null )
				{
					startingDomainForm.Dispose();
					startingDomainForm = null;
				}
			}
		}

		/// <summary>
		/// Shows an exit progress form on the background window's thread unless a starting form is
		/// already up; the text depends on whether shutdown or logout was requested.
		/// </summary>
		private void BeginDomainExit( bool shutDownRequested )
		{
			lock( this )
			{
				if(startingDomainForm != null)
					return;

				startingDomainForm = new StartingDomainForm();
			}
			if( shutDownRequested )
				((StartingDomainForm)startingDomainForm).Message = "Exiting, please wait...";                
			else
				((StartingDomainForm)startingDomainForm).Message = "Logging out, please wait...";

			startingDomainForm.Show();
			startingDomainForm.Update();
		}
		#endregion
	}
}
