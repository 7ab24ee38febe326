/*
 * Hosts the lab assistant server as a Windows service. Main initializes the logger manager before
 * creating and running the single service instance, so logging is set up before any service
 * callback. OnStart reads registry settings and then starts the router with the start arguments.
 * OnStop stops the router and shuts the logger manager down last.
 */
#region Using Directives

using System;
using System.Security;
using System.Security.Permissions;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Diagnostics;
using System.Configuration.Install;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;

#endregion Using Directives

namespace GaltaVan.LabAssistant.Server
{
    public class ServerService : ServiceBase
    {
        private System.ComponentModel.Container components = null;

        public ServerService()
        {
            InitializeComponent();

            // Only stop is accepted from the service control manager, with no pause, continue or
            // power events, and automatic event-log entries for start and stop are turned off.
            AutoLog              = false;
            CanStop              = true;
            CanHandlePowerEvent  = false;
            CanPauseAndContinue  = false;
        }

        // The main entry point for the process
        public static void Main()
        {
            LoggerManager.Init();
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] { new ServerService() };

            ServiceBase.Run( ServicesToRun );
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.ServiceName = "TAMAssistantServer";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                if ( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Specify what happens when the service starts.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try 
            {
                // Settings are read first so that they are loaded before startRouter runs.
                ServerBase.getRegistrySettings();
                ServerBase.startRouter( args );
                LabAssistantCore.StandardLogger.Info( "Lab Assistant Device and Experiment Server started" );
            } 
            catch( Exception exp )
            {
                // The error is logged and rethrown, so the service is reported as failed to start.
                Unexpected.exception( exp );
                throw;
            }
        }

        protected override void OnStop()
        {
            try 
            {
                LabAssistantCore.StandardLogger.Info( "Stopping LabAssistant Server" );

                ServerBase.stopRouter();
            }
            catch( Exception exp )
            {
                Unexpected.exception( exp );
            }

            LabAssistantCore.StandardLogger.Info( "LabAssistant Server Stopped" );

            // This comes after the final log message, so that message is written before the logger
            // manager shuts down.
            GaltaVan.Diagnostics.LoggerManager.Shutdown();
        }
        private void OnThreadException( object sender, ThreadExceptionEventArgs t )
        {
            LabAssistantCore.StandardLogger.Error( "Unexpected exception.", t.Exception ); 
        }
    }
}
