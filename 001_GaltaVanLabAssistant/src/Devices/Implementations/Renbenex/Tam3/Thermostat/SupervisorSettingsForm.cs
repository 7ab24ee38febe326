/*
 * Shows a thermostat device's live fuse voltages, fan rates and alarm flags in subscriber
 * controls, each bound by a data-set key, and lets the user set four supervisor options. Each
 * option has two checkboxes sharing one key: an editable one on the left and a read-only
 * subscribed one on the right. The button handler reads the left checkboxes and writes them to the
 * device in one pass. The fan watchdog pair is hidden, yet its left checkbox is still read and
 * sent on every click.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    class SupervisorSettingsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Device that the button handler writes to; the form reads nothing back from it directly.
        /// </summary>
        private TAM3ThermostatDevice device;
		private System.ComponentModel.Container components;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.Label label5;
		private LabAssistant.UI.SubscriberEdit subscriberEdit3;
		private System.Windows.Forms.Label label6;
		private LabAssistant.UI.SubscriberEdit subscriberEdit10;
		private System.Windows.Forms.Label label13;
		private LabAssistant.UI.SubscriberEdit subscriberEdit11;
		private System.Windows.Forms.Label label14;
        private LabAssistant.UI.SubscriberEdit subscriberEdit12;
		private System.Windows.Forms.Label label15;
		private LabAssistant.UI.SubscriberEdit subscriberEdit13;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.GroupBox groupBox1;
		private LabAssistant.UI.SubscriberEdit subscriberEdit4;
		private System.Windows.Forms.Label label3;
		private LabAssistant.UI.SubscriberEdit subscriberEdit5;
		private System.Windows.Forms.Label label4;
		private LabAssistant.UI.SubscriberEdit subscriberEdit6;
		private System.Windows.Forms.Label label7;
		private LabAssistant.UI.SubscriberEdit subscriberEdit7;
		private System.Windows.Forms.Label label8;
		private LabAssistant.UI.SubscriberEdit subscriberEdit8;
		private System.Windows.Forms.Label label9;
		private LabAssistant.UI.SubscriberEdit subscriberEdit9;
		private System.Windows.Forms.Label label10;
		private LabAssistant.UI.SubscriberCheckbox subscriberCheckbox5;
		private LabAssistant.UI.SubscriberCheckbox checkboxEnableFuseWatchdog;
		private System.Windows.Forms.Button buttonSetSupervisorSettings;
		private LabAssistant.UI.SubscriberCheckbox subscriberCheckbox1;
		private LabAssistant.UI.SubscriberCheckbox checkboxEnableHardwareMonitor;
        private System.Windows.Forms.GroupBox groupBox2;
        private LabAssistant.UI.SubscriberCheckbox subscriberCheckbox2;
        private LabAssistant.UI.SubscriberCheckbox subscriberCheckbox3;
        private LabAssistant.UI.SubscriberCheckbox subscriberCheckbox4;
        private LabAssistant.UI.SubscriberCheckbox checkboxEnableFanWatchdog;
        private LabAssistant.UI.SubscriberCheckbox subscriberCheckbox6;
        private LabAssistant.UI.SubscriberCheckbox checkboxEnableElectronicsTemperatureWatchdog;
        private LabAssistant.UI.SubscriberEdit subscriberEdit14;

        /// <summary>
        /// InitializeComponent runs first so the controls exist; the device is kept for later use
        /// by the button handler.
        /// </summary>
        public SupervisorSettingsForm(TAM3ThermostatDevice device)
		{
			InitializeComponent();
            this.device = device;

        }

		private void optimizeHeaterPID_click(object sender, EventArgs e)
		{
		}
		
		private void resetRT_click(object sender, EventArgs e)
		{
		}

        #region Windows Form Designer generated code
        /// <summary>
        /// When disposing is true, releases the components container if one was created, then lets
        /// the base form release its controls.
        /// </summary>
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
		#endregion

		/// <summary>
		/// Builds the three group boxes and the paired checkboxes; layout is suspended until every
		/// control is added.
		/// </summary>
		private void InitializeComponent()
		{
			this.label15 = new System.Windows.Forms.Label();
			this.subscriberEdit3 = new LabAssistant.UI.SubscriberEdit();
			this.label16 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.label13 = new System.Windows.Forms.Label();
			this.subscriberEdit14 = new LabAssistant.UI.SubscriberEdit();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit13 = new LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit12 = new LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit11 = new LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit10 = new LabAssistant.UI.SubscriberEdit();
			this.label6 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit8 = new LabAssistant.UI.SubscriberEdit();
			this.label9 = new System.Windows.Forms.Label();
			this.subscriberEdit9 = new LabAssistant.UI.SubscriberEdit();
			this.label10 = new System.Windows.Forms.Label();
			this.subscriberEdit4 = new LabAssistant.UI.SubscriberEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.subscriberEdit5 = new LabAssistant.UI.SubscriberEdit();
			this.label4 = new System.Windows.Forms.Label();
			this.subscriberEdit6 = new LabAssistant.UI.SubscriberEdit();
			this.label7 = new System.Windows.Forms.Label();
			this.subscriberEdit7 = new LabAssistant.UI.SubscriberEdit();
			this.label8 = new System.Windows.Forms.Label();
			this.subscriberCheckbox5 = new LabAssistant.UI.SubscriberCheckbox();
			this.checkboxEnableFuseWatchdog = new LabAssistant.UI.SubscriberCheckbox();
			this.buttonSetSupervisorSettings = new System.Windows.Forms.Button();
			this.subscriberCheckbox1 = new LabAssistant.UI.SubscriberCheckbox();
			this.checkboxEnableHardwareMonitor = new LabAssistant.UI.SubscriberCheckbox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.subscriberCheckbox3 = new LabAssistant.UI.SubscriberCheckbox();
			this.subscriberCheckbox2 = new LabAssistant.UI.SubscriberCheckbox();
			this.subscriberCheckbox4 = new LabAssistant.UI.SubscriberCheckbox();
			this.checkboxEnableFanWatchdog = new LabAssistant.UI.SubscriberCheckbox();
			this.subscriberCheckbox6 = new LabAssistant.UI.SubscriberCheckbox();
			this.checkboxEnableElectronicsTemperatureWatchdog = new LabAssistant.UI.SubscriberCheckbox();
			this.groupBox4.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(10, 112);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(50, 16);
			this.label15.TabIndex = 8;
			this.label15.Text = "Fuse 5:";
			// 
			// subscriberEdit3
			// 
			this.subscriberEdit3.AllowFocus = false;
			this.subscriberEdit3.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit3.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit3.DataSetKey = "volatileData.publicData.fuseData.fuse1";
			this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit3.Format = "#.000";
			this.subscriberEdit3.Location = new System.Drawing.Point(80, 18);
			this.subscriberEdit3.Name = "subscriberEdit3";
			this.subscriberEdit3.ParsePrefix = false;
			this.subscriberEdit3.ReadOnlyDefault = false;
			this.subscriberEdit3.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit3.Subscribe = true;
			this.subscriberEdit3.TabIndex = 1;
			this.subscriberEdit3.TabStop = false;
			this.subscriberEdit3.WantedUnit = "V";
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(10, 134);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(50, 16);
			this.label16.TabIndex = 10;
			this.label16.Text = "Fuse 6:";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(10, 90);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(50, 16);
			this.label14.TabIndex = 6;
			this.label14.Text = "Fuse 4:";
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(10, 68);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(50, 16);
			this.label13.TabIndex = 4;
			this.label13.Text = "Fuse 3:";
			// 
			// subscriberEdit14
			// 
			this.subscriberEdit14.AllowFocus = false;
			this.subscriberEdit14.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit14.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit14.DataSetKey = "volatileData.publicData.fuseData.fuse6";
			this.subscriberEdit14.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit14.Format = "#.000";
			this.subscriberEdit14.Location = new System.Drawing.Point(80, 130);
			this.subscriberEdit14.Name = "subscriberEdit14";
			this.subscriberEdit14.ParsePrefix = false;
			this.subscriberEdit14.ReadOnlyDefault = false;
			this.subscriberEdit14.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit14.Subscribe = true;
			this.subscriberEdit14.TabIndex = 11;
			this.subscriberEdit14.TabStop = false;
			this.subscriberEdit14.WantedUnit = "V";
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.subscriberEdit14,
			this.label16,
			this.subscriberEdit13,
			this.label15,
			this.subscriberEdit12,
			this.label14,
			this.subscriberEdit11,
			this.label13,
			this.subscriberEdit10,
			this.label6,
			this.subscriberEdit3,
			this.label5});
			this.groupBox4.Location = new System.Drawing.Point(8, 10);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(170, 164);
			this.groupBox4.TabIndex = 0;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Fuse state";
			// 
			// subscriberEdit13
			// 
			this.subscriberEdit13.AllowFocus = false;
			this.subscriberEdit13.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit13.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit13.DataSetKey = "volatileData.publicData.fuseData.fuse5";
			this.subscriberEdit13.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit13.Format = "#.000";
			this.subscriberEdit13.Location = new System.Drawing.Point(80, 108);
			this.subscriberEdit13.Name = "subscriberEdit13";
			this.subscriberEdit13.ParsePrefix = false;
			this.subscriberEdit13.ReadOnlyDefault = false;
			this.subscriberEdit13.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit13.Subscribe = true;
			this.subscriberEdit13.TabIndex = 9;
			this.subscriberEdit13.TabStop = false;
			this.subscriberEdit13.WantedUnit = "V";
			// 
			// subscriberEdit12
			// 
			this.subscriberEdit12.AllowFocus = false;
			this.subscriberEdit12.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit12.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit12.DataSetKey = "volatileData.publicData.fuseData.fuse4";
			this.subscriberEdit12.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit12.Format = "#.000";
			this.subscriberEdit12.Location = new System.Drawing.Point(80, 86);
			this.subscriberEdit12.Name = "subscriberEdit12";
			this.subscriberEdit12.ParsePrefix = false;
			this.subscriberEdit12.ReadOnlyDefault = false;
			this.subscriberEdit12.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit12.Subscribe = true;
			this.subscriberEdit12.TabIndex = 7;
			this.subscriberEdit12.TabStop = false;
			this.subscriberEdit12.WantedUnit = "V";
			// 
			// subscriberEdit11
			// 
			this.subscriberEdit11.AllowFocus = false;
			this.subscriberEdit11.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit11.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit11.DataSetKey = "volatileData.publicData.fuseData.fuse3";
			this.subscriberEdit11.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit11.Format = "#.000";
			this.subscriberEdit11.Location = new System.Drawing.Point(80, 64);
			this.subscriberEdit11.Name = "subscriberEdit11";
			this.subscriberEdit11.ParsePrefix = false;
			this.subscriberEdit11.ReadOnlyDefault = false;
			this.subscriberEdit11.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit11.Subscribe = true;
			this.subscriberEdit11.TabIndex = 5;
			this.subscriberEdit11.TabStop = false;
			this.subscriberEdit11.WantedUnit = "V";
			// 
			// subscriberEdit10
			// 
			this.subscriberEdit10.AllowFocus = false;
			this.subscriberEdit10.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit10.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit10.DataSetKey = "volatileData.publicData.fuseData.fuse2";
			this.subscriberEdit10.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit10.Format = "#.000";
			this.subscriberEdit10.Location = new System.Drawing.Point(80, 40);
			this.subscriberEdit10.Name = "subscriberEdit10";
			this.subscriberEdit10.ParsePrefix = false;
			this.subscriberEdit10.ReadOnlyDefault = false;
			this.subscriberEdit10.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit10.Subscribe = true;
			this.subscriberEdit10.TabIndex = 3;
			this.subscriberEdit10.TabStop = false;
			this.subscriberEdit10.WantedUnit = "V";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(10, 44);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(50, 16);
			this.label6.TabIndex = 2;
			this.label6.Text = "Fuse 2:";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(10, 22);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(50, 16);
			this.label5.TabIndex = 0;
			this.label5.Text = "Fuse 1:";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.subscriberEdit8,
			this.label9,
			this.subscriberEdit9,
			this.label10,
			this.subscriberEdit4,
			this.label3,
			this.subscriberEdit5,
			this.label4,
			this.subscriberEdit6,
			this.label7,
			this.subscriberEdit7,
			this.label8});
			this.groupBox1.Location = new System.Drawing.Point(188, 10);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(242, 164);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Fan rates (revs/sec)";
			// 
			// subscriberEdit8
			// 
			this.subscriberEdit8.AllowFocus = false;
			this.subscriberEdit8.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit8.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit8.DataSetKey = "volatileData.publicData.fanData.fan8";
			this.subscriberEdit8.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit8.Format = "#.000";
			this.subscriberEdit8.Location = new System.Drawing.Point(160, 130);
			this.subscriberEdit8.Name = "subscriberEdit8";
			this.subscriberEdit8.ParsePrefix = false;
			this.subscriberEdit8.ReadOnlyDefault = false;
			this.subscriberEdit8.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit8.Subscribe = true;
			this.subscriberEdit8.TabIndex = 15;
			this.subscriberEdit8.TabStop = false;
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(10, 134);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(122, 16);
			this.label9.TabIndex = 14;
			this.label9.Text = "Fan 8 (el. rack right):";
			// 
			// subscriberEdit9
			// 
			this.subscriberEdit9.AllowFocus = false;
			this.subscriberEdit9.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit9.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit9.DataSetKey = "volatileData.publicData.fanData.fan7";
			this.subscriberEdit9.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit9.Format = "#.000";
			this.subscriberEdit9.Location = new System.Drawing.Point(160, 108);
			this.subscriberEdit9.Name = "subscriberEdit9";
			this.subscriberEdit9.ParsePrefix = false;
			this.subscriberEdit9.ReadOnlyDefault = false;
			this.subscriberEdit9.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit9.Subscribe = true;
			this.subscriberEdit9.TabIndex = 13;
			this.subscriberEdit9.TabStop = false;
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(10, 112);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(122, 16);
			this.label10.TabIndex = 12;
			this.label10.Text = "Fan 7 (el. rack left):";
			// 
			// subscriberEdit4
			// 
			this.subscriberEdit4.AllowFocus = false;
			this.subscriberEdit4.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit4.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit4.DataSetKey = "volatileData.publicData.fanData.fan4";
			this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit4.Format = "#.000";
			this.subscriberEdit4.Location = new System.Drawing.Point(160, 86);
			this.subscriberEdit4.Name = "subscriberEdit4";
			this.subscriberEdit4.ParsePrefix = false;
			this.subscriberEdit4.ReadOnlyDefault = false;
			this.subscriberEdit4.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit4.Subscribe = true;
			this.subscriberEdit4.TabIndex = 7;
			this.subscriberEdit4.TabStop = false;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 90);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(122, 16);
			this.label3.TabIndex = 6;
			this.label3.Text = "Fan 4 (power control):";
			// 
			// subscriberEdit5
			// 
			this.subscriberEdit5.AllowFocus = false;
			this.subscriberEdit5.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit5.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit5.DataSetKey = "volatileData.publicData.fanData.fan3";
			this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit5.Format = "#.000";
			this.subscriberEdit5.Location = new System.Drawing.Point(160, 64);
			this.subscriberEdit5.Name = "subscriberEdit5";
			this.subscriberEdit5.ParsePrefix = false;
			this.subscriberEdit5.ReadOnlyDefault = false;
			this.subscriberEdit5.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit5.Subscribe = true;
			this.subscriberEdit5.TabIndex = 5;
			this.subscriberEdit5.TabStop = false;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 68);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(122, 16);
			this.label4.TabIndex = 4;
			this.label4.Text = "Fan 3 (cooler 2):";
			// 
			// subscriberEdit6
			// 
			this.subscriberEdit6.AllowFocus = false;
			this.subscriberEdit6.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit6.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit6.DataSetKey = "volatileData.publicData.fanData.fan2";
			this.subscriberEdit6.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit6.Format = "#.000";
			this.subscriberEdit6.Location = new System.Drawing.Point(160, 40);
			this.subscriberEdit6.Name = "subscriberEdit6";
			this.subscriberEdit6.ParsePrefix = false;
			this.subscriberEdit6.ReadOnlyDefault = false;
			this.subscriberEdit6.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit6.Subscribe = true;
			this.subscriberEdit6.TabIndex = 3;
			this.subscriberEdit6.TabStop = false;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(10, 44);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(122, 16);
			this.label7.TabIndex = 2;
			this.label7.Text = "Fan 2 (cooler 1):";
			// 
			// subscriberEdit7
			// 
			this.subscriberEdit7.AllowFocus = false;
			this.subscriberEdit7.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit7.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit7.DataSetKey = "volatileData.publicData.fanData.fan1";
			this.subscriberEdit7.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit7.Format = "#.000";
			this.subscriberEdit7.Location = new System.Drawing.Point(160, 18);
			this.subscriberEdit7.Name = "subscriberEdit7";
			this.subscriberEdit7.ParsePrefix = false;
			this.subscriberEdit7.ReadOnlyDefault = false;
			this.subscriberEdit7.Size = new System.Drawing.Size(50, 20);
			this.subscriberEdit7.Subscribe = true;
			this.subscriberEdit7.TabIndex = 1;
			this.subscriberEdit7.TabStop = false;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(10, 22);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(122, 16);
			this.label8.TabIndex = 0;
			this.label8.Text = "Fan 1 (chassis):";
			// 
			// subscriberCheckbox5
			// 
			this.subscriberCheckbox5.AutoSize = true;
			this.subscriberCheckbox5.DataSetKey = "persistentData.publicData.fuseSettings.enableFuseWatchdog";
			this.subscriberCheckbox5.Location = new System.Drawing.Point(275, 263);
			this.subscriberCheckbox5.Name = "subscriberCheckbox5";
			this.subscriberCheckbox5.ReadOnlyDefault = true;
			this.subscriberCheckbox5.Size = new System.Drawing.Size(132, 17);
			this.subscriberCheckbox5.Subscribe = true;
			this.subscriberCheckbox5.TabIndex = 13;
			this.subscriberCheckbox5.Text = "Enable fuse watchdog";
			this.subscriberCheckbox5.ThreeState = true;
			// 
			// checkboxEnableFuseWatchdog
			// 
			this.checkboxEnableFuseWatchdog.AutoSize = true;
			this.checkboxEnableFuseWatchdog.DataSetKey = "persistentData.publicData.fuseSettings.enableFuseWatchdog";
			this.checkboxEnableFuseWatchdog.Location = new System.Drawing.Point(21, 263);
			this.checkboxEnableFuseWatchdog.Name = "checkboxEnableFuseWatchdog";
			this.checkboxEnableFuseWatchdog.ReadOnlyDefault = false;
			this.checkboxEnableFuseWatchdog.Size = new System.Drawing.Size(132, 17);
			this.checkboxEnableFuseWatchdog.TabIndex = 11;
			this.checkboxEnableFuseWatchdog.Text = "Enable fuse watchdog";
			this.checkboxEnableFuseWatchdog.ThreeState = true;
			// 
			// buttonSetSupervisorSettings
			// 
			this.buttonSetSupervisorSettings.Location = new System.Drawing.Point(198, 294);
			this.buttonSetSupervisorSettings.Name = "buttonSetSupervisorSettings";
			this.buttonSetSupervisorSettings.Size = new System.Drawing.Size(36, 26);
			this.buttonSetSupervisorSettings.TabIndex = 12;
			this.buttonSetSupervisorSettings.Text = "->";
			this.buttonSetSupervisorSettings.Click += new System.EventHandler(this.buttonSetSupervisorSettings_Click);
			// 
			// subscriberCheckbox1
			// 
			this.subscriberCheckbox1.AutoSize = true;
			this.subscriberCheckbox1.DataSetKey = "persistentData.publicData.enableHardwareMonitor";
			this.subscriberCheckbox1.Location = new System.Drawing.Point(275, 309);
			this.subscriberCheckbox1.Name = "subscriberCheckbox1";
			this.subscriberCheckbox1.ReadOnlyDefault = true;
			this.subscriberCheckbox1.Size = new System.Drawing.Size(143, 17);
			this.subscriberCheckbox1.Subscribe = true;
			this.subscriberCheckbox1.TabIndex = 15;
			this.subscriberCheckbox1.Text = "Enable hardware monitor";
			this.subscriberCheckbox1.ThreeState = true;
			// 
			// checkboxEnableHardwareMonitor
			// 
			this.checkboxEnableHardwareMonitor.AutoSize = true;
			this.checkboxEnableHardwareMonitor.DataSetKey = "persistentData.publicData.enableHardwareMonitor";
			this.checkboxEnableHardwareMonitor.Location = new System.Drawing.Point(21, 309);
			this.checkboxEnableHardwareMonitor.Name = "checkboxEnableHardwareMonitor";
			this.checkboxEnableHardwareMonitor.ReadOnlyDefault = false;
			this.checkboxEnableHardwareMonitor.Size = new System.Drawing.Size(143, 17);
			this.checkboxEnableHardwareMonitor.TabIndex = 14;
			this.checkboxEnableHardwareMonitor.Text = "Enable hardware monitor";
			this.checkboxEnableHardwareMonitor.ThreeState = true;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.subscriberCheckbox3,
			this.subscriberCheckbox2});
			this.groupBox2.Location = new System.Drawing.Point(8, 180);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(422, 70);
			this.groupBox2.TabIndex = 16;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Alarm state";
			// 
			// subscriberCheckbox3
			// 
			this.subscriberCheckbox3.AutoSize = true;
			this.subscriberCheckbox3.DataSetKey = "volatileData.publicData.alarmData.leakage";
			this.subscriberCheckbox3.ForeColor = System.Drawing.SystemColors.ControlText;
			this.subscriberCheckbox3.Location = new System.Drawing.Point(13, 42);
			this.subscriberCheckbox3.Name = "subscriberCheckbox3";
			this.subscriberCheckbox3.ReadOnlyDefault = true;
			this.subscriberCheckbox3.Size = new System.Drawing.Size(126, 17);
			this.subscriberCheckbox3.Subscribe = true;
			this.subscriberCheckbox3.TabIndex = 15;
			this.subscriberCheckbox3.Text = "Low liquid level alarm";
			this.subscriberCheckbox3.ThreeState = true;
			this.subscriberCheckbox3.CheckedChanged += new System.EventHandler(this.subscriberCheckbox3_CheckedChanged);
			// 
			// subscriberCheckbox2
			// 
			this.subscriberCheckbox2.AutoSize = true;
			this.subscriberCheckbox2.DataSetKey = "volatileData.publicData.alarmData.overtemp";
			this.subscriberCheckbox2.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
			this.subscriberCheckbox2.Location = new System.Drawing.Point(13, 19);
			this.subscriberCheckbox2.Name = "subscriberCheckbox2";
			this.subscriberCheckbox2.ReadOnlyDefault = true;
			this.subscriberCheckbox2.Size = new System.Drawing.Size(136, 17);
			this.subscriberCheckbox2.Subscribe = true;
			this.subscriberCheckbox2.TabIndex = 14;
			this.subscriberCheckbox2.Text = "Over-temperature alarm";
			this.subscriberCheckbox2.ThreeState = true;
			// 
			// subscriberCheckbox4
			// 
			this.subscriberCheckbox4.AutoSize = true;
			this.subscriberCheckbox4.DataSetKey = "persistentData.publicData.fanSettings.enableFanWatchdog";
			this.subscriberCheckbox4.Location = new System.Drawing.Point(275, 332);
			this.subscriberCheckbox4.Name = "subscriberCheckbox4";
			this.subscriberCheckbox4.ReadOnlyDefault = true;
			this.subscriberCheckbox4.Size = new System.Drawing.Size(127, 17);
			this.subscriberCheckbox4.Subscribe = true;
			this.subscriberCheckbox4.TabIndex = 18;
			this.subscriberCheckbox4.Text = "Enable fan watchdog";
			this.subscriberCheckbox4.ThreeState = true;
			this.subscriberCheckbox4.Visible = false;
			// 
			// checkboxEnableFanWatchdog
			// 
			this.checkboxEnableFanWatchdog.AutoSize = true;
			this.checkboxEnableFanWatchdog.DataSetKey = "persistentData.publicData.fanSettings.enableFanWatchdog";
			this.checkboxEnableFanWatchdog.Location = new System.Drawing.Point(21, 332);
			this.checkboxEnableFanWatchdog.Name = "checkboxEnableFanWatchdog";
			this.checkboxEnableFanWatchdog.ReadOnlyDefault = false;
			this.checkboxEnableFanWatchdog.Size = new System.Drawing.Size(127, 17);
			this.checkboxEnableFanWatchdog.TabIndex = 17;
			this.checkboxEnableFanWatchdog.Text = "Enable fan watchdog";
			this.checkboxEnableFanWatchdog.ThreeState = true;
			this.checkboxEnableFanWatchdog.Visible = false;
			// 
			// subscriberCheckbox6
			// 
			this.subscriberCheckbox6.AutoSize = true;
			this.subscriberCheckbox6.DataSetKey = "persistentData.publicData.enableElectronicsTemperatureWatchdog";
			this.subscriberCheckbox6.Location = new System.Drawing.Point(275, 286);
			this.subscriberCheckbox6.Name = "subscriberCheckbox6";
			this.subscriberCheckbox6.ReadOnlyDefault = true;
			this.subscriberCheckbox6.Size = new System.Drawing.Size(149, 17);
			this.subscriberCheckbox6.Subscribe = true;
			this.subscriberCheckbox6.TabIndex = 20;
			this.subscriberCheckbox6.Text = "Enable el. temp watchdog";
			this.subscriberCheckbox6.ThreeState = true;
			// 
			// checkboxEnableElectronicsTemperatureWatchdog
			// 
			this.checkboxEnableElectronicsTemperatureWatchdog.AutoSize = true;
			this.checkboxEnableElectronicsTemperatureWatchdog.DataSetKey = "persistentData.publicData.enableElectronicsTemperatureWatchdog";
			this.checkboxEnableElectronicsTemperatureWatchdog.Location = new System.Drawing.Point(21, 286);
			this.checkboxEnableElectronicsTemperatureWatchdog.Name = "checkboxEnableElectronicsTemperatureWatchdog";
			this.checkboxEnableElectronicsTemperatureWatchdog.ReadOnlyDefault = false;
			this.checkboxEnableElectronicsTemperatureWatchdog.Size = new System.Drawing.Size(149, 17);
			this.checkboxEnableElectronicsTemperatureWatchdog.TabIndex = 19;
			this.checkboxEnableElectronicsTemperatureWatchdog.Text = "Enable el. temp watchdog";
			this.checkboxEnableElectronicsTemperatureWatchdog.ThreeState = true;
			// 
			// SupervisorSettingsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(540, 388);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.subscriberCheckbox6,
			this.checkboxEnableElectronicsTemperatureWatchdog,
			this.subscriberCheckbox4,
			this.checkboxEnableFanWatchdog,
			this.groupBox2,
			this.subscriberCheckbox1,
			this.checkboxEnableHardwareMonitor,
			this.subscriberCheckbox5,
			this.checkboxEnableFuseWatchdog,
			this.buttonSetSupervisorSettings,
			this.groupBox1,
			this.groupBox4});
			this.Name = "SupervisorSettingsForm";
			this.Text = "SupervisorSettingsForm";
			this.Load += new System.EventHandler(this.SupervisorSettingsForm_Load);
			this.groupBox4.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

        /// <summary>
        /// Copies all four states before the try block, so each write to the device uses the
        /// checkbox values as they were at the moment of the click.
        /// </summary>
        private void buttonSetSupervisorSettings_Click(object sender, System.EventArgs e)
        {
            bool fuseCheck = checkboxEnableFuseWatchdog.Checked;
            bool fanCheck = checkboxEnableFanWatchdog.Checked;
            bool electronicsTemperatureCheck = checkboxEnableElectronicsTemperatureWatchdog.Checked;
            bool enableHardwareMonitor = checkboxEnableHardwareMonitor.Checked;

            try
            {
                // Writes run in this order; if one throws, the ones before it stay applied and the
                // later ones are skipped.
                device.EnableFuseCheck = fuseCheck;
                device.EnableFanCheck = fanCheck;
                device.EnableElectronicsTemperatureCheck = electronicsTemperatureCheck;
                device.EnableHardwareMonitor = enableHardwareMonitor;
            }
            catch (Exception ex)
            {
                // Hands any failure to the shared device exception manager rather than letting it
                // leave the click handler.
                LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void SupervisorSettingsForm_Load(object sender, System.EventArgs e)
        {
        }

        private void subscriberCheckbox3_CheckedChanged(object sender, System.EventArgs e)
        {
        }
    }
}
