using System;
using System.Globalization;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.Diagnostics;
using GaltaVan.Documents;
using GaltaVan.ApplicationFramework;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.UI;
using MethodInvoker = System.Windows.Forms.MethodInvoker;


namespace GaltaVan.LabAssistant.AppBase
{
	public abstract class DomainRunner : MarshalByRefObject
    {
        /// <summary> Derived classes must override to create the main form.</summary>
        protected abstract Form CreateMainForm();

		private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DomainRunner));
		
        private IDomainLoginInterface loginInterface;		
        private string[] initialArgs;
        private string[] args;
		private SessionId initialSession = SessionId.Empty;
		private LabAssistantDomainSharedResources sharedResources;

        public DomainRunner()
            : base()
        {
            LoggerManager.Init();
        }

        public override object InitializeLifetimeService()
        {
            // Returning null gives this object an infinite remoting lease, so the proxy held by
            // the manager in another domain never expires while the domain runs.
            return null;
		}

        /// <summary> Can be overridden by application specific domains, which must still call this
        /// base function.</summary>
        protected virtual void PerformInit()
        {
        }

        /// <summary> Can be overridden by application specific domains, which must still call this
        /// base function.</summary>
        protected virtual void PerformStartup()
        {
        }

        public virtual bool AllowShutDown ( out string shutDownMessage, SessionId initiatingSession)
		{
            return LabAssistantBase.AllowShutDown ( out shutDownMessage, initiatingSession);
		}

        /// <summary> Returns true if one or more of the arguments were interpreted as files.</summary>
        private bool OpenCommandLineFiles ( string[] args)
        {
            bool doneSomething = false;
            foreach ( string arg in args)
            {
                // Any argument not starting with "/" is treated as a file path, and so is one
                // starting with "//". Single-slash arguments are left as switches and opened as
                // nothing.
                if ( arg.StartsWith ( "/") == false || arg.StartsWith ( "//"))
				{
                    doneSomething = true;
					LabAssistantBase.OpenDocument ( new DiskFile ( arg), true);
				}
			}
            return doneSomething;
		}

        public DomainExitAction Run(SessionId initialSession, IDomainLoginInterface loginInterface, string[] initialArgs, string[] args, LabAssistantDomainSharedResources sharedResources)
        {
            LoggerManager.Init();

            this.loginInterface = loginInterface;
			this.initialArgs = initialArgs;
            this.args = args;
			this.initialSession = initialSession;
			this.sharedResources = sharedResources;

            // The main form runs on a dedicated STA thread, which Windows Forms and COM dialogs
            // need. The caller blocks in Join until the domain's UI loop ends, then reports the
            // exit action that was set during that run.
            ThreadEx t = new ThreadEx(new ThreadStart(Run));
            t.Name = "Domain main";
            t.Thread.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            dbgLogger.Info ( "Runner thread joined.");
            return LabAssistantBase.ExitAction;
		}

		public void ShutDown ()
		{
            LabAssistantBase.ForceExit(DomainExitAction.Exit);
        }

        public void Restart()
        {
            LabAssistantBase.ForceExit(DomainExitAction.Restart);
        }

        private void Run()
        {
            System.Windows.Forms.Application.EnableVisualStyles();

            try
            {
                dbgLogger.Info ( "Calling Init");
				// The user's culture is recorded as the default and secondary number culture
				// before the thread is switched to en-US. Swapping these steps would record en-US
				// instead of the user's culture.
				LabAssistantCulture.SetDefaultCulture(CultureInfo.CurrentCulture);
				NumberConvert.SetSecondaryCulture(CultureInfo.CurrentCulture);
                CultureInfo cultInfo = CultureInfo.CreateSpecificCulture("en-US");
                Thread.CurrentThread.CurrentCulture = cultInfo;
                Thread.CurrentThread.CurrentUICulture = cultInfo;
				
                // When InitApplication returns false, nothing else runs and Run returns whatever
                // ExitAction holds.
                if (LabAssistantBase.InitApplication(initialArgs, IsEmbedded))
                {
					// The lengthy-operation message form stays suspended through startup and is
					// resumed only after DomainStarted.
					LengthyOperation.SuspendMessageForm();
					
                    dbgLogger.Info ( "Init called");
					
					// Next call is necessary to get e.g. conversion error messages false before
					// any of the other sessions are made.
    				LoginManager.Init ( loginInterface, initialSession);

					PerformInit();	
					
					Form mainForm = CreateMainForm();
                    
					// We need to show the form at the same time as we show the login dialog to
					// avoid having the login dialog behind the form
					mainForm.Show();
                    // To prevent the application from hanging until the first mouse click, can't
                    // use Application.Run for auxilliary threads (limitation with startwith thread)
                    mainForm.Update();
					
					LabAssistantBase.Startup ( initialArgs, sharedResources);
					ExperimentFileManager.Startup();

                    PerformStartup();

                    loginInterface.DomainStarted();
					
					LengthyOperation.ResumeMessageForm();

					// Command-line files are opened after startup has finished, so the resources
					// view is shown only when no file was opened.
					bool openedCommandLineFiles = OpenCommandLineFiles ( args);
					
					bool showResources = openedCommandLineFiles==false;
					
					LabAssistantBase.Run ( showResources);
					
					// The teardown order is: discard local experiments, stop the server connection
					// tracker, log the user out, then shut the domain down.
					Experiment[] experiments = ExperimentManager.Local.GetExperiments();
					foreach ( Experiment experiment in experiments)
					    experiment.DiscardExperiment();

					ServerConnectionTracker.Current.Stop();
					
					LoginManager.LogoutUser();
					LabAssistantBase.ShutDownDomain();
				}
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are reported here rather than rethrown, so the joining
                // caller still returns normally.
                ExceptionManager.UnexpectedException(ex);
            }		    
            finally
            {
                // The short pauses around GC.Collect give pending finalization and window teardown
                // time to run before the thread ends and the domain can be unloaded.
                Thread.Sleep(100);
                GC.Collect();
                Thread.Sleep(100);
            }
        }

        public void OnStartupArguments(StartupArgumentsEventArgs e)
        {
            // Calls from another thread are marshalled onto the main form's thread through the
            // private (source, e) overload, which loops back here on the UI thread. When no main
            // form exists yet, the files are opened directly on the calling thread.
            if (BaseUIProvider.MainForm != null && BaseUIProvider.MainForm.InvokeRequired)
            {
                // No need to call End, we don't catch the async result in that case
                BaseUIProvider.MainForm.BeginInvoke(new StartupArgumentsEventHandler(
                    OnStartupArguments), new object[] { this, e });
            }
            else
            {
                OpenCommandLineFiles(e.Arguments.ToArray());
            }
        }

        private void OnStartupArguments(object source, StartupArgumentsEventArgs e)
        {
            OnStartupArguments(e);
        }

		public void Resume ()
		{
            LabAssistantBase.Resume();
		}

        public void Activate()
        {
            LabAssistantBase.Activate();
        }
    
        /// <summary>
        /// This only queues the cleanup on the UI thread and returns without waiting. It does
        /// nothing when no main form exists.
        /// </summary>
        public virtual void CleanupForms()
        {
            if (BaseUIProvider.MainForm != null)
            {
                BaseUIProvider.MainForm.BeginInvoke(
                    new MethodInvoker(LabAssistantBase.CleanupForms));
            }
        }

        protected abstract bool IsEmbedded { get; }
	}

    /// <summary>The exit reason of a LabAssistant domain.</summary>
    public enum DomainExitAction
    {
        /// <summary>
        /// None is the default value of the enum, so it is also what an unset exit action holds.
        /// </summary>
        None,
        /// <summary>Logout, and return to login prompt.</summary>
        Logout,
        /// <summary>Exit, necessary that all shutdown is performed and the main form closed.</summary>
        Exit,
        /// <summary>ShutDown, with Windows shutdown following upon confirmed exit.</summary>
        Shutdown,
        /// <summary>Restart the domain for the current application.</summary>
        Restart,
        /// <summary>The main window is closed: exit.</summary>
        CloseForms = Exit,
        /// <summary>Every domain is shut down.</summary>
        ShutDownAll = Shutdown,
        ShutDown = Shutdown
    }

    /// <summary>Interface used by the surrounding DomainManager to communicate with the
    /// application domain.</summary>
    public interface IDomainLoginInterface
	{
		/// <summary>Called from domain when user has logged in (or existing user have resumed). The shell application must verify whether this is a new user or
		/// if we are resuming, and if the user is allowed. Three cases:<br/>
		/// 1* Login of new user: A reset must be performed before setting the new userlevel.<br/>
		/// 2* Resume: The generic framework must prompt for the password, and if it matches,
		/// resume the user.<br/>
		/// 3* User allowed: The user-level change files is confirmed by the user.<br/></summary>
		bool UserLoggedIn ( UserContext userContext);
		
		/// <summary>Should return whether the application framework is in a state where it can
		/// log out. </summary>
		/// <remarks>If some modal dialog or other object is in the way the function should do
		/// whatever is needed, and then return true if the logout should proceed or false if the
		/// logout should be aborted.</remarks>
		bool UserLoggedOut ();
		
		/// <summary>Called after Suspend has been called. Useful for GUI-oriented implementions
		/// to show/hide the main form.</summary>
		void UserSuspended ();

		/// <summary>Should return true if normal domain exit should be initiated after
		/// logout.</summary>
		bool CloseOnLogout {get;}
	
        /// <summary>Called before experiment framework is shutdown, should never raise an
        /// exception. Should return false if the shutdown shouldn't be performed.</summary>
        /// <param name="shutDownMessage">In the message is returned to the user, provided
		/// that not null, empty or whitespace.</param>
        bool AllowShutDown ( out string shutDownMessage);

		/// <summary>Called when user have logged out (not resumed) after UserLoggedOut().</summary>
		bool KeepUI ();
		
		/// <summary> Should return true if the user framework allows for new logins to be made,
		/// that is new sessions to be created. </summary>
		bool AllowLogin {get;}
		
		/// <summary>Called when the domain has been started, can be used to setup a connection
		/// to the manager.</summary>
		void DomainStarted ();

        void BeginDomainExit(bool shutDownRequested);
    }

    public delegate void UserEventHandler ( object source, UserEventArgs e);

    public interface IUserLevelValidator
    {
        bool CanChangeUserLevel(UserLevel newLevel);
    }
}
