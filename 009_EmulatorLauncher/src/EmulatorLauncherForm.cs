/*
 * Provides a dialog for starting Lab Assistant against an emulated instrument setup. Each launch
 * button first runs the optional device auto-configuration, then LaunchApp. LaunchApp starts the
 * in-process router once, using the chosen configuration index and speedup, and then starts the
 * chosen executable, pointed at the local router. The serverRunning flag is the shared state:
 * after the first launch it locks the configuration and speedup controls so later launches reuse
 * the same router, and OnClosed stops the router only if it was started.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Server;

namespace EmulatorLauncher
{
	public class EmulatorLauncherForm : TopLevelForm
	{
		private Button btnLaunchLabAssistant;
		private Button btnLaunchEmbedded;
		private System.ComponentModel.Container components = null;
		static readonly IDetailedLogger logger = LoggerManager.GetLogger("$Standard.Program.EmulatorLauncher");
		private Label lblConfig;
		private ComboBox cbConfig;
		private Label lblSpeedUp;
		private NumericUpDown nudSpeedUp;
		private GroupBox groupBox1;
		private RadioButton rbNormal;
		private RadioButton rbDeveloper;
		private RadioButton rbAdvanced;
		private CheckBox checkBoxAutoConfig;
		private bool serverRunning = false;

		public EmulatorLauncherForm()
		{
			InitializeComponent();

			// Selecting the first entry keeps SelectedIndex from being -1 when LaunchApp builds
			// the /c argument.
			cbConfig.SelectedIndex = 0;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EmulatorLauncherForm));
            this.lblConfig = new System.Windows.Forms.Label();
            this.cbConfig = new System.Windows.Forms.ComboBox();
            this.btnLaunchLabAssistant = new System.Windows.Forms.Button();
            this.btnLaunchEmbedded = new System.Windows.Forms.Button();
            this.lblSpeedUp = new System.Windows.Forms.Label();
            this.nudSpeedUp = new System.Windows.Forms.NumericUpDown();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.rbNormal = new System.Windows.Forms.RadioButton();
            this.rbDeveloper = new System.Windows.Forms.RadioButton();
            this.rbAdvanced = new System.Windows.Forms.RadioButton();
            this.checkBoxAutoConfig = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.nudSpeedUp)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblConfig
            // 
            this.lblConfig.Location = new System.Drawing.Point(20, 18);
            this.lblConfig.Name = "lblConfig";
            this.lblConfig.Size = new System.Drawing.Size(252, 14);
            this.lblConfig.TabIndex = 0;
            this.lblConfig.Text = "Select emulation configuration:";
            // 
            // cbConfig
            // 
            this.cbConfig.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbConfig.Items.AddRange(new object[] {
            "TAM III Thermostat with 48  Minicalorimeters",
            "TAM III Thermostat with 2 Nanocalorimeters and 2 Multicalorimeters"});
            this.cbConfig.Location = new System.Drawing.Point(22, 40);
            this.cbConfig.Name = "cbConfig";
            this.cbConfig.Size = new System.Drawing.Size(560, 21);
            this.cbConfig.TabIndex = 1;
            // 
            // btnLaunchLabAssistant
            // 
            this.btnLaunchLabAssistant.Location = new System.Drawing.Point(128, 241);
            this.btnLaunchLabAssistant.Name = "btnLaunchLabAssistant";
            this.btnLaunchLabAssistant.Size = new System.Drawing.Size(154, 23);
            this.btnLaunchLabAssistant.TabIndex = 3;
            this.btnLaunchLabAssistant.Text = "Launch Lab Assistant";
            this.btnLaunchLabAssistant.Click += new System.EventHandler(this.btnLaunchLabAssistant_Click);
            // 
            // btnLaunchEmbedded
            // 
            this.btnLaunchEmbedded.Location = new System.Drawing.Point(296, 241);
            this.btnLaunchEmbedded.Name = "btnLaunchEmbedded";
            this.btnLaunchEmbedded.Size = new System.Drawing.Size(184, 23);
            this.btnLaunchEmbedded.TabIndex = 4;
            this.btnLaunchEmbedded.Text = "Launch Lab Assistant Embedded";
            this.btnLaunchEmbedded.Click += new System.EventHandler(this.btnLaunchEmbedded_Click);
            // 
            // lblSpeedUp
            // 
            this.lblSpeedUp.Location = new System.Drawing.Point(22, 78);
            this.lblSpeedUp.Name = "lblSpeedUp";
            this.lblSpeedUp.Size = new System.Drawing.Size(100, 16);
            this.lblSpeedUp.TabIndex = 0;
            this.lblSpeedUp.Text = "Speedup factor:";
            // 
            // nudSpeedUp
            // 
            this.nudSpeedUp.Location = new System.Drawing.Point(136, 74);
            this.nudSpeedUp.Maximum = new decimal(new int[] {
            25,
            0,
            0,
            0});
            this.nudSpeedUp.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudSpeedUp.Name = "nudSpeedUp";
            this.nudSpeedUp.Size = new System.Drawing.Size(56, 20);
            this.nudSpeedUp.TabIndex = 1;
            this.nudSpeedUp.Value = new decimal(new int[] {
            8,
            0,
            0,
            0});
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.rbNormal);
            this.groupBox1.Controls.Add(this.rbDeveloper);
            this.groupBox1.Controls.Add(this.rbAdvanced);
            this.groupBox1.Location = new System.Drawing.Point(22, 102);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(170, 98);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "User level";
            // 
            // rbNormal
            // 
            this.rbNormal.Checked = true;
            this.rbNormal.Location = new System.Drawing.Point(12, 20);
            this.rbNormal.Name = "rbNormal";
            this.rbNormal.Size = new System.Drawing.Size(104, 24);
            this.rbNormal.TabIndex = 0;
            this.rbNormal.TabStop = true;
            this.rbNormal.Text = "Normal";
            // 
            // rbDeveloper
            // 
            this.rbDeveloper.Location = new System.Drawing.Point(12, 66);
            this.rbDeveloper.Name = "rbDeveloper";
            this.rbDeveloper.Size = new System.Drawing.Size(104, 24);
            this.rbDeveloper.TabIndex = 2;
            this.rbDeveloper.Text = "Developer";
            // 
            // rbAdvanced
            // 
            this.rbAdvanced.Location = new System.Drawing.Point(12, 42);
            this.rbAdvanced.Name = "rbAdvanced";
            this.rbAdvanced.Size = new System.Drawing.Size(104, 24);
            this.rbAdvanced.TabIndex = 1;
            this.rbAdvanced.Text = "Advanced";
            // 
            // checkBoxAutoConfig
            // 
            this.checkBoxAutoConfig.AutoSize = true;
            this.checkBoxAutoConfig.Location = new System.Drawing.Point(25, 207);
            this.checkBoxAutoConfig.Name = "checkBoxAutoConfig";
            this.checkBoxAutoConfig.Size = new System.Drawing.Size(175, 17);
            this.checkBoxAutoConfig.TabIndex = 5;
            this.checkBoxAutoConfig.Text = "Automatically configure devices";
            this.checkBoxAutoConfig.UseVisualStyleBackColor = true;
            // 
            // EmulatorLauncherForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(608, 280);
            this.Controls.Add(this.checkBoxAutoConfig);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.nudSpeedUp);
            this.Controls.Add(this.lblSpeedUp);
            this.Controls.Add(this.btnLaunchEmbedded);
            this.Controls.Add(this.btnLaunchLabAssistant);
            this.Controls.Add(this.cbConfig);
            this.Controls.Add(this.lblConfig);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EmulatorLauncherForm";
            this.Text = "Lab Assistant Emulation Launcher";
            ((System.ComponentModel.ISupportInitialize)(this.nudSpeedUp)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		[STAThread]
		static void Main()
		{
			LoggerManager.Init();
			ExceptionManager.ExceptionLogger = logger;

			Application.Run(new EmulatorLauncherForm());
		}

        /// <summary>
        /// Returns false only when installation was requested and threw. An unchecked box counts as
        /// success, so the launch goes ahead. The exception is shown to the user rather than
        /// propagated.
        /// </summary>
        private bool AutoConfigIfRequested()
        {
            if (checkBoxAutoConfig.Checked)
            {
                try
                {
                    DefaultConfigurator.InstallDefaultConfiguration();

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Automatic configuration of devices failed.\nReason:\"" + ex.ToString() + "\"");
                    return false;
                }
            }

            return true;
        }

        private void LaunchApp(string appName)
        {
            if (!serverRunning)
            {
                // Disable controls not applicable to an established connection
                lblConfig.Enabled = false;
                cbConfig.Enabled = false;
                nudSpeedUp.Enabled = false;
                lblSpeedUp.Enabled = false;

                // Start router
                string[] args = new string[] { "/pe", "/noreg", "/speedup:" + (int)nudSpeedUp.Value, "/c" + cbConfig.SelectedIndex } ;

                ServerBase.getArguments(args);
                ServerBase.getRegistrySettings();
                ServerBase.startRouter(args);

                serverRunning = true;
            }

            // Launch application
            string launcherCommandLine = "/r127.0.0.1 /noreg ";
            string userLevel = "/u0";
            if (rbAdvanced.Checked)
                userLevel = "/u1";
            if (rbDeveloper.Checked)
                userLevel = "/u2";
            // Speedup is read again here. Because the control is locked after the first launch,
            // each app gets the same value as the router.
            launcherCommandLine += userLevel + " /speedup:" + (int)nudSpeedUp.Value;

            // The executable is resolved against the launcher's own base directory, not the
            // current working directory.
            string applicationLauncherName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName);

            Process.Start(applicationLauncherName, launcherCommandLine);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing (e);
        }

        protected override void OnClosed(EventArgs e)
        {
			if (serverRunning)
			{
				// Update makes the form paint before stopRouter runs on this thread. Errors go to
				// Unexpected.exception instead of escaping OnClosed.
				using (StopRouterForm form = new StopRouterForm())
				{
					form.Show();
					form.Update();
					try
					{
						ServerBase.stopRouter();
					}
					catch (Exception ex)
					{
						Unexpected.exception(ex);
					}
				}
				serverRunning = false;
			}
        }

        private void btnLaunchLabAssistant_Click(object sender, EventArgs e)
        {
            if (AutoConfigIfRequested())
                LaunchApp("LabAssistant.exe");
        }

        private void btnLaunchEmbedded_Click(object sender, EventArgs e)
        {
            if (AutoConfigIfRequested())
                LaunchApp("LabAssistantEmbedded.exe");
        }
	}
}
