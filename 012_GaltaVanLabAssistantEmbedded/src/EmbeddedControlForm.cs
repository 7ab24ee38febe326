/*
 * A fixed-size dialog of maintenance actions for the running application: start a typed command,
 * end the process in one of three ways, crash the first connected server through its CrashService,
 * and save or restore the factory configuration. Each button's click handler acts on its own, with
 * no state shared between them. The two factory handlers first ask the user to confirm, then call
 * GetLocalDeviceAndExperimentServerConfigurator, which returns null rather than throwing, and they
 * stop quietly on null. Run is the form's accept button and Close its cancel button, so Enter and
 * Escape reach them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.AppBase;
using GaltaVan.LabAssistant.Core ;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Embedded {
    public class EmbeddedControlForm : TopLevelForm {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button bnClose;
        private System.Windows.Forms.Button bnShutDown;
        private System.Windows.Forms.Button bnExit;
        private System.Windows.Forms.Button bnKill;
        private System.Windows.Forms.Button bnKillServer;
        private System.Windows.Forms.TextBox tbCommand;
        private System.Windows.Forms.Button bnRun;
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.Button buttonDefineFactoryConfig;
        private System.Windows.Forms.Button buttonPerformFactoryReset;
        public EmbeddedControlForm () {
            InitializeComponent();
        }
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.bnShutDown = new System.Windows.Forms.Button();
            this.bnExit = new System.Windows.Forms.Button();
            this.bnKill = new System.Windows.Forms.Button();
            this.bnKillServer = new System.Windows.Forms.Button();
            this.tbCommand = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.bnRun = new System.Windows.Forms.Button();
            this.bnClose = new System.Windows.Forms.Button();
            this.buttonDefineFactoryConfig = new System.Windows.Forms.Button();
            this.buttonPerformFactoryReset = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // bnShutDown
            // 
            this.bnShutDown.Location = new System.Drawing.Point(18, 78);
            this.bnShutDown.Name = "bnShutDown";
            this.bnShutDown.Size = new System.Drawing.Size(154, 23);
            this.bnShutDown.TabIndex = 2;
            this.bnShutDown.Text = "Shut Down TAM Assistant";
            this.bnShutDown.Click += new System.EventHandler(this.bnShutDown_Click);
            // 
            // bnExit
            // 
            this.bnExit.Location = new System.Drawing.Point(176, 78);
            this.bnExit.Name = "bnExit";
            this.bnExit.Size = new System.Drawing.Size(154, 23);
            this.bnExit.TabIndex = 3;
            this.bnExit.Text = "Force TAM Assistant Exit";
            this.bnExit.Click += new System.EventHandler(this.bnExit_Click);
            // 
            // bnKill
            // 
            this.bnKill.Location = new System.Drawing.Point(20, 108);
            this.bnKill.Name = "bnKill";
            this.bnKill.Size = new System.Drawing.Size(152, 23);
            this.bnKill.TabIndex = 4;
            this.bnKill.Text = "Kill TAM Assistant";
            this.bnKill.Click += new System.EventHandler(this.bnKill_Click);
            // 
            // bnKillServer
            // 
            this.bnKillServer.Location = new System.Drawing.Point(176, 108);
            this.bnKillServer.Name = "bnKillServer";
            this.bnKillServer.Size = new System.Drawing.Size(154, 23);
            this.bnKillServer.TabIndex = 5;
            this.bnKillServer.Text = "Kill TAM Assistant Server";
            this.bnKillServer.Click += new System.EventHandler(this.bnKillServer_Click);
            // 
            // tbCommand
            // 
            this.tbCommand.Location = new System.Drawing.Point(20, 36);
            this.tbCommand.Name = "tbCommand";
            this.tbCommand.Size = new System.Drawing.Size(388, 20);
            this.tbCommand.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(18, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 14);
            this.label1.TabIndex = 6;
            this.label1.Text = "Command:";
            // 
            // bnRun
            // 
            this.bnRun.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.bnRun.Location = new System.Drawing.Point(414, 36);
            this.bnRun.Name = "bnRun";
            this.bnRun.Size = new System.Drawing.Size(75, 23);
            this.bnRun.TabIndex = 1;
            this.bnRun.Text = "Run";
            this.bnRun.Click += new System.EventHandler(this.bnRun_Click);
            // 
            // bnClose
            // 
            this.bnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bnClose.Location = new System.Drawing.Point(414, 137);
            this.bnClose.Name = "bnClose";
            this.bnClose.Size = new System.Drawing.Size(75, 23);
            this.bnClose.TabIndex = 7;
            this.bnClose.Text = "Close";
            // 
            // buttonDefineFactoryConfig
            // 
            this.buttonDefineFactoryConfig.Location = new System.Drawing.Point(335, 78);
            this.buttonDefineFactoryConfig.Name = "buttonDefineFactoryConfig";
            this.buttonDefineFactoryConfig.Size = new System.Drawing.Size(154, 23);
            this.buttonDefineFactoryConfig.TabIndex = 8;
            this.buttonDefineFactoryConfig.Text = "Define factory configuration...";
            this.buttonDefineFactoryConfig.Click += new System.EventHandler(this.buttonDefineFactoryConfig_Click);
            // 
            // buttonPerformFactoryReset
            // 
            this.buttonPerformFactoryReset.Location = new System.Drawing.Point(335, 108);
            this.buttonPerformFactoryReset.Name = "buttonPerformFactoryReset";
            this.buttonPerformFactoryReset.Size = new System.Drawing.Size(154, 23);
            this.buttonPerformFactoryReset.TabIndex = 9;
            this.buttonPerformFactoryReset.Text = "Perform factory reset...";
            this.buttonPerformFactoryReset.Click += new System.EventHandler(this.buttonPerformFactoryReset_Click);
            // 
            // EmbeddedControlForm
            // 
            this.AcceptButton = this.bnRun;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.bnClose;
            this.ClientSize = new System.Drawing.Size(504, 172);
            this.Controls.Add(this.buttonPerformFactoryReset);
            this.Controls.Add(this.buttonDefineFactoryConfig);
            this.Controls.Add(this.bnClose);
            this.Controls.Add(this.bnRun);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbCommand);
            this.Controls.Add(this.bnKillServer);
            this.Controls.Add(this.bnKill);
            this.Controls.Add(this.bnExit);
            this.Controls.Add(this.bnShutDown);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EmbeddedControlForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Embedded Control Form";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        /// <summary>
        /// The warning is logged first because Kill ends the process at once, so no code after it
        /// runs.
        /// </summary>
        private void bnKill_Click(object sender, System.EventArgs e) {
            LabAssistantCore.StandardLogger.Warn ("User initiated kill.");
            Process.GetCurrentProcess().Kill () ;
        }
        /// <summary>
        /// Application.Exit closes the application's message loops, unlike the immediate kill
        /// above.
        /// </summary>
        private void bnExit_Click(object sender, System.EventArgs e) {
            LabAssistantCore.StandardLogger.Info ("User initiated exit.");
            Application.Exit();
        }
        /// <summary>
        /// This handler routes through LabAssistantBase.ForceExit with the Restart action instead
        /// of exiting directly.
        /// </summary>
        private void bnShutDown_Click(object sender, System.EventArgs e) {
            LabAssistantCore.StandardLogger.Info ("User shutdown of LabAssistant (not system).");
            AppBase.LabAssistantBase.ForceExit (AppBase.DomainExitAction.Restart);
        }
        /// <summary>
        /// Starts whatever the text box holds. Run is also the accept button and has DialogResult
        /// OK, so Enter triggers it, and when the form is shown modally a click also closes it.
        /// </summary>
        private void bnRun_Click(object sender, System.EventArgs e) {
            System.Diagnostics.Process.Start(tbCommand.Text) ;
        }
        private void bnKillServer_Click(object sender, System.EventArgs e) {
            // Only the first connected server is targeted; with no connections the click does
            // nothing.
            GaltaVan.LabAssistant.Security.ServerConnection[] conns = GaltaVan.LabAssistant.Devices.ServerConnectionTracker.Current.GetConnectedServers() ;
            if (conns.Length > 0) {
                try {
                    GaltaVan.LabAssistant.Security.ServerConnectionInfo crashServiceConnInfo = conns[0].ConnectionInfo ;
                    // A separate connection is opened to that server's address, requesting only
                    // the "CrashService" service.
                    Security.ServerConnection crashServiceConn = GaltaVan.LabAssistant.Security.ServerConnector.Connect (crashServiceConnInfo, new string[] { "CrashService" }) ;
                    GaltaVan.LabAssistant.Devices.CrashService crashService = (GaltaVan.LabAssistant.Devices.CrashService) crashServiceConn.ServiceProvider.GetService ("CrashService") ;
                    crashService.Crash () ;
                } catch (Exception ex) {
                    // Any non-fatal exception from connecting, the cast or the Crash call is
                    // swallowed; fatal ones propagate.
                    if (ExceptionManager.IsFatalException (ex))
                        throw ;
                }
            }
        }

        /// <summary>
        /// Returns null both when no local service provider is available and when any exception
        /// occurs, after reporting it through Unexpected.exception, so callers only need a null
        /// check.
        /// </summary>
        public IDeviceAndExperimentServerConfigurator GetLocalDeviceAndExperimentServerConfigurator () {
            try {
                ServiceProvider serviceProvider =
                    GaltaVan.LabAssistant.AppBase.LabAssistantBase.GetLocalServiceProvider (this,
                    "Cannot currently handle factor settings") ;
                if (serviceProvider == null)
                    return null;

                return (IDeviceAndExperimentServerConfigurator)serviceProvider.GetService ("DeviceAndExperimentServerConfigurator") ;
            } catch (Exception ex) {
                Unexpected.exception (ex);
                return null;
            }
        }

        private void buttonDefineFactoryConfig_Click(object sender, System.EventArgs e) {
            // Any answer other than OK, including closing the box, leaves the configuration
            // untouched.
            if (MessageBox.Show (this, "Are you sure that you want use the current state as the factory configuration? This will overwrite any previous factory configuration.", "TAM Assistant", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return ;

            IDeviceAndExperimentServerConfigurator configurator = this.GetLocalDeviceAndExperimentServerConfigurator();
            if (configurator == null)
                return ;

            try {
                configurator.PerformFactorySet ();
                // Shown only when PerformFactorySet returns without throwing; a failure goes to
                // Unexpected.exception instead.
                MessageBox.Show (this, "Factory configuration created", "TAM Assistant", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                Unexpected.exception (ex);
            }

        }

        private void buttonPerformFactoryReset_Click(object sender, System.EventArgs e) {
            if (MessageBox.Show (this, "Are you sure that you want to restore the state to the factory configuration? Note that all calibrations done since the factory configuration was defined will " +
                "be lost. As will all settings changes.", "TAM Assistant", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;

            IDeviceAndExperimentServerConfigurator configurator = this.GetLocalDeviceAndExperimentServerConfigurator();
            if (configurator == null)
                return ;

            try {
                // Unlike defining the configuration, a successful reset shows no confirmation
                // message.
                configurator.PerformFactoryReset ();
            } catch (Exception ex) {
                Unexpected.exception (ex);
            }

        }
    }
}
