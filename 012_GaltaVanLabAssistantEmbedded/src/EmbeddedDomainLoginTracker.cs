/*
 * Runs the embedded client's controlling domain. On construction it initializes system control for
 * an embedded client, registers device caches and tries to reach the local experiment manager
 * through the first registry connection info. At startup it creates a hidden form for main-thread
 * dispatch, then either opens a UI domain at once when security is off or hands over to the base
 * class login. Each UI domain gets an EmbeddedDomainRunner that is given this domain's
 * SystemControl. Shutdown is refused while the experiment manager lists experiments, and when the
 * last domain exits a new login is requested unless security is off.
 */
using System;
using System.Windows.Forms ;

using GaltaVan.Util ;
using GaltaVan.Diagnostics ;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.AppBase ;
using GaltaVan.LabAssistant.Security ;
using GaltaVan.LabAssistant.WatchDog;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Devices ;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat ;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter ;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal ;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Embedded	{
    /// <summary>
    /// This is an internal class that controls the main application domain.
    /// </summary>
	internal class EmbeddedDomainLoginTracker : DomainLoginTracker	{
        /// <summary>
        /// Server link opened in the constructor; stays null when no connection info exists or
        /// connecting throws.
        /// </summary>
        private ServerConnection connection;
        /// <summary>
        /// Source of the running-experiment list; null in the same cases as connection, and then
        /// AllowGlobalShutDown never objects.
        /// </summary>
        private ExperimentManager experimentManager ;
        /// <summary>
        /// Created once by PerformInitialStartup and kept so DelegateDispatcher has a live window
        /// to invoke through.
        /// </summary>
        private Form mainThreadForm ;

        /// <summary>
        /// Hidden window that serves as the main-thread invoker and turns one window message into a
        /// shutdown of everything.
        /// </summary>
        private class MainThreadForm : Form {
            private EmbeddedDomainLoginTracker m_owner ;

            internal MainThreadForm(EmbeddedDomainLoginTracker owner) {
                m_owner = owner ;
                this.Text = "EmbeddedLabAssistant";
            }

            protected override void WndProc(ref Message m) {
                // Message number 2048 triggers PerformShutdown for all domains; the message is
                // still passed to the base handler afterwards, like every other message.
                if (m.Msg==2048) {
                    m_owner.PerformShutdown(DomainExitAction.ShutDownAll);
                }
                base.WndProc (ref m);
            }
        }

        private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(EmbeddedDomainLoginTracker));

        internal EmbeddedDomainLoginTracker() : base(true){
            dbgLogger.Info("Constructing EmbeddedDomainLoginTracker") ;
            SystemControl.Init(ClientType.Embedded);
            dbgLogger.Info("System control initialized") ;
            // Caches are keyed by the device type's full name as returned by Type.ToString(), so
            // each key is tied to the exact device class and namespace.
            DeviceCacheManager.RegisterDeviceCache(typeof(TAM3ThermostatDevice).ToString(),
                typeof(ThermostatDeviceCache));
            DeviceCacheManager.RegisterDeviceCache(typeof(TAM3CalorimeterDevice).ToString(),
                typeof(CalorimeterDeviceCache));
            DeviceCacheManager.RegisterDeviceCache(typeof(MultiCalorimeterDevice).ToString(),
                typeof(MultiCalorimeterDeviceCache));

            dbgLogger.Info("Getting connection infos ") ;
            ServerConnectionInfo[] localInfos =
                ServerConnectionTracker.GetRegistryServerConnectionInfos (true);
            // Only the first entry is used; with an empty array no connection is tried and both
            // fields stay null.
            if (localInfos.Length>0) {
                dbgLogger.Info("Connection info retrieved") ;
                try {
                    dbgLogger.Info("Connecting to server") ;
                    connection =
                        ServerConnector.Connect (localInfos[0], ExperimentManager.WantedServices) ;
                    dbgLogger.Info("Retrieving  ExperimentManager") ;
                    // The service is fetched by string name and cast, so a missing service or one
                    // of another type ends in the catch below with experimentManager left null.
                    experimentManager =
                        (ExperimentManager) connection.ServiceProvider.GetService ("ExperimentManager");
                    dbgLogger.Info("Experiment manager retrieved") ;
                }
                catch (Exception e) {
                    // Fatal exceptions go to the exception manager first; every failure is then
                    // logged and construction continues without an experiment manager.
                    if (ExceptionManager.IsFatalException(e)) {
                        ExceptionManager.UnexpectedException (e);
                    }
                    LabAssistantCore.StandardLogger.Error ("Failed to connect to local experiment manager.", e);
                }
            } else {
                dbgLogger.Info("No connection infos retrieved") ;
            }
        }



        /// <summary>
        /// Performs the first startup.
        /// </summary>
        /// <param name="initialArgs">The arguments received on command line.</param>
        protected override void PerformInitialStartup (string[] initialArgs) {
            dbgLogger.Info("Performing initial startup");
            // The null check keeps a repeated call from creating a second invoker form.
            if (mainThreadForm==null) {
                mainThreadForm = new MainThreadForm(this);
                IntPtr handle = mainThreadForm.Handle; // force handle to be created (otherwise we can't get invocations)
                DelegateDispatcher.MainThreadInvoker = mainThreadForm ;
            }

            // With security off the UI domain is created at once with a null session, the
            // command-line arguments passed for both argument parameters; otherwise the base class
            // login runs.
            if (UserManagerProxy.Current.NoSecurity) {
                dbgLogger.Info("No security, start domain immediately");
                CreateDomain (null, initialArgs, initialArgs, SharedResources);
            } else {
                dbgLogger.Info("Performing initial login");
                PerformLogin();
            }
        }


        /// <summary>
        /// Performs a login.
        /// </summary>
        protected override LoginSession ShowLoginForm() {
            dbgLogger.Info("Creating SystemStatusForm");
            // The using block disposes the dialog on every path; only an OK result yields its
            // session, while any other result returns null.
            using (SystemStatusForm3 loginForm = new SystemStatusForm3()) {
                dbgLogger.Info("Showing SystemStatusForm");
                DialogResult result = loginForm.ShowDialog();
                if (result == DialogResult.OK)
                    return loginForm.Session;
            }
            return null;
        }

        protected override bool AlwaysWarnAtShutDown {
            get {
                return true ;
            }
        }

        /// <summary>
        /// Checks wether the all UI's may be shut down. The default implementation
        /// returns true.
        /// </summary>
        /// <returns></returns>
        protected override bool AllowGlobalShutDown(out string shutDownMessage) {
            // An empty message together with true means no objection to shutting down.
            shutDownMessage = "" ;
            if (experimentManager!=null) {
                try {
                    Experiment[] experiments = experimentManager.GetExperiments();
                    // Any listed experiment blocks shutdown; for example two experiments give the
                    // heading, a blank line, then two tab-indented lines of the form Name
                    // (Operator).
                    if (experiments.Length>0) {
                        System.Text.StringBuilder text =
                            new System.Text.StringBuilder() ;
                        string newline = Environment.NewLine ;
                        text.Append ("The system cannot be shut down, since the following experiments are currently running: "
                            + newline + newline);
                        for (int i=0;i<experiments.Length;i++) {
                            text.Append ("\t" + experiments[i].Name + " (" +experiments[i].Operator + ")" + newline) ;
                        }
                        shutDownMessage = text.ToString() ;
                        return false ;
                    }
                }
                catch (Exception e) {
                    // If listing fails the error is logged and the method falls through to return
                    // true, so a failed query does not block shutdown.
                    if (ExceptionManager.IsFatalException(e)) {
                        ExceptionManager.UnexpectedException (e);
                    }
                    LabAssistantCore.StandardLogger.Error ("Failed to get experiments from local experiment manager", e);
                }
            }
            return true ;
        }


        protected override void LastDomainExited() {
            // With security off the controlling domain just stays up with no UI domain; otherwise
            // the user is asked to log in again.
            if (UserManagerProxy.Current.NoSecurity) {
                // Do nothing to keep the AppDomain running
            } else {
                PerformLogin() ;
            }
        }

        protected override bool KeepUI() {
            return false ;
        }

        protected override DomainRunner CreateDomainRunner(AppDomain uiDomain) {
            // Creates the runner inside the new domain by assembly name and full type name, which
            // must stay in step with EmbeddedDomainRunner's namespace and class name or creation
            // fails.
            EmbeddedDomainRunner domainRunner = 
                (EmbeddedDomainRunner) uiDomain.CreateInstanceAndUnwrap(
                    "LabAssistantEmbedded", 
                    "GaltaVan.LabAssistant.Embedded.EmbeddedDomainRunner");

            // Send Systemcontrol channel to the domain
            domainRunner.InitSystemControl(SystemControl.Current);
            return domainRunner;
        }
	}
}
