using System;
using System.ServiceProcess;
using System.Configuration.Install;

namespace GaltaVan.LabAssistant.Security
{
    public class LabAssistantSecurityService : ServiceBase
    {
		/// <summary>
		/// Static so Main can create it before Run, and it must be set before OnStart or OnStop use
		/// it.
		/// </summary>
		static GaltaVan.Diagnostics.IDetailedLogger logger;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public LabAssistantSecurityService()
        {
			InitializeComponent();
        }

        // The main entry point for the process
        static void Main()
        {
			// The logger manager must be initialized before any logger is requested.
			GaltaVan.Diagnostics.LoggerManager.Init();
			logger=GaltaVan.Diagnostics.LoggerManager.GetLogger("LabAssistantSecurityService");
			logger.Info("LabAssistantSecurityService loaded");
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] { new LabAssistantSecurityService() };

			// Run blocks until every service in the array has stopped.
			Run(ServicesToRun);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog=false;
            this.ServiceName = "TAMAssistantSecurityService";
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

		/// <summary>
		/// Called when the service is started.
		/// </summary>
		/// <param name="args">Arguments supplied to the service.</param>
		protected override void OnStart(string[] args)
		{
			logger.Info("Starting LabAssistantSecurityService");
			try
			{
				// Arguments must be handed to the server before Init, which starts it.
				SecurityServerBase.GetArguments(args);
				SecurityServerBase.Init();
				logger.Info("LabAssistantSecurityService started");
			}
			catch(Exception ex)
			{
				// The exception is logged and rethrown, so the service control manager sees the
				// start fail if the security server failed to initialize.
				logger.Error("Failed to start service. An exception was thrown.", ex);
				throw;
			}
		}

		/// <summary>
		/// Called when the service is stopped.
		/// </summary>
		protected override void OnStop()
		{
			logger.Info("Stopping LabAssistantSecurityService");
			// Any exception here propagates out of OnStop, and the stopped message is not logged.
			SecurityServerBase.ShutDown();
			logger.Info("LabAssistantSecurityService stopped");
		}
    }
}
