using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.PingServer
{
    /// <summary>
    /// Summary description for PingServerService.
    /// </summary>
    public class PingServerService : System.ServiceProcess.ServiceBase
    {
		/// <summary>
		/// Static so the static Main and the static OnThreadException handler can share it; it
		/// stays null until Main runs LoggerManager.Init, so no instance method may log before
		/// that.
		/// </summary>
		private static IDetailedLogger logger;

        private System.ComponentModel.Container components;

        public PingServerService()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

 
		/// <summary>
		/// The main entry point for the process
		/// </summary>
		static void Main()
		{
            // Logging must be set up before the logger is fetched and before any service instance
            // exists, because OnStart and OnStop log through this field.
            LoggerManager.Init();
            logger = LoggerManager.GetLogger("$Standard.Program.PingServerService");
            logger.Info("PingServerService loaded");

            // Subscribed before ServiceBase.Run, which blocks until the service stops, so it
            // covers errors raised during start and stop.
            ExceptionManager.UnhandledException +=
                new ThreadExceptionEventHandler(OnThreadException);

            ServiceBase[] ServicesToRun = new ServiceBase[] { new PingServerService() };

            ServiceBase.Run(ServicesToRun);
		}

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.ServiceName = "TAMAssistantServiceLocator";
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            logger.Info("Starting PingServerService");

            try
            {
                PingServer.StartLocalServer();
            }
            catch (Exception x)
            {
                Unexpected.exception(x);
                // Rethrowing lets the start fail instead of reporting a running service with no
                // server behind it.
                throw;
            }

            logger.Info("PingServerService started");
        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            logger.Info("Stopping PingServerService");

            try
            {
                PingServer.StopLocalServer();
            }
            catch (Exception x)
            {
                // Not rethrown, so a failed stop is logged and shutdown still completes.
                Unexpected.exception(x);
            }

            logger.Info("PingServerService stopped");
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs t)
        {
            logger.Error("Unexpected exception.", t.Exception);
        }
    }
}
