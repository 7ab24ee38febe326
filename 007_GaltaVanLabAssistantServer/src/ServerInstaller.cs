/*
 * Registers the server as a Windows service when an install tool runs it, pairing a process
 * installer for the LocalSystem account with a service installer set to manual start.
 */
#region Using Directives

using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

#endregion Using Directives

namespace GaltaVan.LabAssistant.Server
{
    /// <summary>
    /// Installer class for the server service.
    /// </summary>
    [RunInstaller(true)]
    public class ServerInstaller : Installer
    {
        private ServiceProcessInstaller serverServiceProcessInstaller;
        private ServiceInstaller        serverServiceInstaller;
        private System.ComponentModel.Container components = null;

        public ServerInstaller()
        {
            InitializeComponent();
        }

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
        /// The ServiceName set here is the same string ServerService assigns to itself, so the
        /// installed entry matches the running service.
        /// </summary>
        private void InitializeComponent()
        {
            this.serverServiceProcessInstaller = new ServiceProcessInstaller();
            this.serverServiceInstaller        = new ServiceInstaller();
            // 
            // serverServiceProcessInstaller
            // 
            this.serverServiceProcessInstaller.Account  = ServiceAccount.LocalSystem;
            this.serverServiceProcessInstaller.Password = null;
            this.serverServiceProcessInstaller.Username = null;
            // 
            // serverServiceInstaller
            // 
            this.serverServiceInstaller.ServiceName = "TAMAssistantServer";
            this.serverServiceInstaller.StartType   = ServiceStartMode.Manual;
            // 
            // ServerInstaller
            // 
            this.Installers.AddRange( new Installer[] {
                this.serverServiceProcessInstaller,
                this.serverServiceInstaller
            } );
        }
    }
}
