namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
    partial class HeaterSettingsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkBoxHighTemperatureEnable = new System.Windows.Forms.CheckBox();
            this.setHeaterPIDHigh = new System.Windows.Forms.Button();
            this.groupBoxHighHeaterCurrent = new System.Windows.Forms.GroupBox();
            this.editHighThresholdCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editSetpointHotCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelHighThresholdCurrent = new System.Windows.Forms.Label();
            this.labelHighSetpointCurrent = new System.Windows.Forms.Label();
            this.editDHotCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelHighDCurrent = new System.Windows.Forms.Label();
            this.editIHotCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelHighICurrent = new System.Windows.Forms.Label();
            this.editPHotCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelHighPCurrent = new System.Windows.Forms.Label();
            this.groupBoxHighHeater = new System.Windows.Forms.GroupBox();
            this.editHighThreshold = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editSetpointHot = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelHighThreshold = new System.Windows.Forms.Label();
            this.labelHighSetpoint = new System.Windows.Forms.Label();
            this.editDHot = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editIHot = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editPHot = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelHighD = new System.Windows.Forms.Label();
            this.labelHighI = new System.Windows.Forms.Label();
            this.labelHighP = new System.Windows.Forms.Label();
            this.setHeaterPID = new System.Windows.Forms.Button();
            this.groupBoxLowHeaterCurrent = new System.Windows.Forms.GroupBox();
            this.editLowThresholdCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editSetpointColdCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelLowThresholdCurrent = new System.Windows.Forms.Label();
            this.labelLowSetpointCurrent = new System.Windows.Forms.Label();
            this.editDColdCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelLowDCurrent = new System.Windows.Forms.Label();
            this.editIColdCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelLowICurrent = new System.Windows.Forms.Label();
            this.editPColdCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelLowPCurrent = new System.Windows.Forms.Label();
            this.groupBoxLowHeater = new System.Windows.Forms.GroupBox();
            this.editLowThreshold = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelLowThreshold = new System.Windows.Forms.Label();
            this.editSetpointCold = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelLowSetpoint = new System.Windows.Forms.Label();
            this.editDCold = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editICold = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editPCold = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelLowD = new System.Windows.Forms.Label();
            this.labelLowI = new System.Windows.Forms.Label();
            this.labelLowP = new System.Windows.Forms.Label();
            this.subscriberLabelCurrentTemp = new GaltaVan.LabAssistant.UI.SubscriberLabel();
            this.radioButtonManualControl = new System.Windows.Forms.RadioButton();
            this.radioButtonPIDControl = new System.Windows.Forms.RadioButton();
            this.labelCurrentTemp = new System.Windows.Forms.Label();
            this.setHeaterOutput = new System.Windows.Forms.Button();
            this.labelFineHeaterPercentCurrent = new System.Windows.Forms.Label();
            this.editFineHeaterCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.checkboxUseAltADC = new System.Windows.Forms.CheckBox();
            this.labelCourseHeaterPercent = new System.Windows.Forms.Label();
            this.labelFineHeaterPercent = new System.Windows.Forms.Label();
            this.labelCourseHeaterPercentCurrent = new System.Windows.Forms.Label();
            this.editCourseHeaterCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelCourseHeater = new System.Windows.Forms.Label();
            this.labelFineHeater = new System.Windows.Forms.Label();
            this.trackBarCourseHeater = new System.Windows.Forms.TrackBar();
            this.trackBarFineHeater = new System.Windows.Forms.TrackBar();
            this.groupBoxTherm2 = new System.Windows.Forms.GroupBox();
            this.buttonResetTherm2 = new System.Windows.Forms.Button();
            this.subscriberEditTherm2ShiftCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEditTherm2TimeConstantCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.buttonSetTherm2 = new System.Windows.Forms.Button();
            this.label27 = new System.Windows.Forms.Label();
            this.label28 = new System.Windows.Forms.Label();
            this.subscriberEditTherm2Shift = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEditTherm2TimeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.groupBoxTherm1 = new System.Windows.Forms.GroupBox();
            this.buttonResetTherm1 = new System.Windows.Forms.Button();
            this.subscriberEditTherm1ShiftCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEditTherm1TimeConstantCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.buttonSetTherm1 = new System.Windows.Forms.Button();
            this.label26 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.subscriberEditTherm1Shift = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEditTherm1TimeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.groupBoxHighHeaterCurrent.SuspendLayout();
            this.groupBoxHighHeater.SuspendLayout();
            this.groupBoxLowHeaterCurrent.SuspendLayout();
            this.groupBoxLowHeater.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarCourseHeater)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarFineHeater)).BeginInit();
            this.groupBoxTherm2.SuspendLayout();
            this.groupBoxTherm1.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkBoxHighTemperatureEnable
            // 
            this.checkBoxHighTemperatureEnable.Location = new System.Drawing.Point(65, 338);
            this.checkBoxHighTemperatureEnable.Name = "checkBoxHighTemperatureEnable";
            this.checkBoxHighTemperatureEnable.Size = new System.Drawing.Size(135, 24);
            this.checkBoxHighTemperatureEnable.TabIndex = 16;
            this.checkBoxHighTemperatureEnable.Text = "&High temperature PID";
            this.checkBoxHighTemperatureEnable.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // setHeaterPIDHigh
            // 
            this.setHeaterPIDHigh.Location = new System.Drawing.Point(243, 394);
            this.setHeaterPIDHigh.Name = "setHeaterPIDHigh";
            this.setHeaterPIDHigh.Size = new System.Drawing.Size(42, 26);
            this.setHeaterPIDHigh.TabIndex = 18;
            this.setHeaterPIDHigh.Text = "->";
            this.setHeaterPIDHigh.Click += new System.EventHandler(this.setHeaterPIDHigh_Click);
            // 
            // groupBoxHighHeaterCurrent
            // 
            this.groupBoxHighHeaterCurrent.Controls.Add(this.editHighThresholdCurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.editSetpointHotCurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.labelHighThresholdCurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.labelHighSetpointCurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.editDHotCurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.labelHighDCurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.editIHotCurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.labelHighICurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.editPHotCurrent);
            this.groupBoxHighHeaterCurrent.Controls.Add(this.labelHighPCurrent);
            this.groupBoxHighHeaterCurrent.Location = new System.Drawing.Point(308, 344);
            this.groupBoxHighHeaterCurrent.Name = "groupBoxHighHeaterCurrent";
            this.groupBoxHighHeaterCurrent.Size = new System.Drawing.Size(171, 141);
            this.groupBoxHighHeaterCurrent.TabIndex = 19;
            this.groupBoxHighHeaterCurrent.TabStop = false;
            this.groupBoxHighHeaterCurrent.Text = "Current high temperature PID";
            // 
            // editHighThresholdCurrent
            // 
            this.editHighThresholdCurrent.AllowFocus = false;
            this.editHighThresholdCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editHighThresholdCurrent.DataSetKey = "persistentData.publicData.regulation.post.hot.threshold";
            this.editHighThresholdCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editHighThresholdCurrent.Location = new System.Drawing.Point(96, 106);
            this.editHighThresholdCurrent.Name = "editHighThresholdCurrent";
            this.editHighThresholdCurrent.ParsePrefix = false;
            this.editHighThresholdCurrent.ReadOnlyDefault = false;
            this.editHighThresholdCurrent.Size = new System.Drawing.Size(45, 20);
            this.editHighThresholdCurrent.Subscribe = true;
            this.editHighThresholdCurrent.TabIndex = 13;
            this.editHighThresholdCurrent.TabStop = false;
            // 
            // editSetpointHotCurrent
            // 
            this.editSetpointHotCurrent.AllowFocus = false;
            this.editSetpointHotCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editSetpointHotCurrent.DataSetKey = "persistentData.publicData.regulation.post.hot.setpoint";
            this.editSetpointHotCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editSetpointHotCurrent.Location = new System.Drawing.Point(96, 84);
            this.editSetpointHotCurrent.Name = "editSetpointHotCurrent";
            this.editSetpointHotCurrent.ParsePrefix = false;
            this.editSetpointHotCurrent.ReadOnlyDefault = false;
            this.editSetpointHotCurrent.Size = new System.Drawing.Size(45, 20);
            this.editSetpointHotCurrent.Subscribe = true;
            this.editSetpointHotCurrent.TabIndex = 7;
            this.editSetpointHotCurrent.TabStop = false;
            // 
            // labelHighThresholdCurrent
            // 
            this.labelHighThresholdCurrent.Location = new System.Drawing.Point(10, 107);
            this.labelHighThresholdCurrent.Name = "labelHighThresholdCurrent";
            this.labelHighThresholdCurrent.Size = new System.Drawing.Size(85, 14);
            this.labelHighThresholdCurrent.TabIndex = 12;
            this.labelHighThresholdCurrent.Text = "High threshold:";
            // 
            // labelHighSetpointCurrent
            // 
            this.labelHighSetpointCurrent.Location = new System.Drawing.Point(10, 86);
            this.labelHighSetpointCurrent.Name = "labelHighSetpointCurrent";
            this.labelHighSetpointCurrent.Size = new System.Drawing.Size(65, 14);
            this.labelHighSetpointCurrent.TabIndex = 6;
            this.labelHighSetpointCurrent.Text = "Set point:";
            // 
            // editDHotCurrent
            // 
            this.editDHotCurrent.AllowFocus = false;
            this.editDHotCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editDHotCurrent.DataSetKey = "persistentData.publicData.regulation.post.hot.PID.d";
            this.editDHotCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editDHotCurrent.Location = new System.Drawing.Point(96, 62);
            this.editDHotCurrent.Name = "editDHotCurrent";
            this.editDHotCurrent.ParsePrefix = false;
            this.editDHotCurrent.ReadOnlyDefault = false;
            this.editDHotCurrent.Size = new System.Drawing.Size(45, 20);
            this.editDHotCurrent.Subscribe = true;
            this.editDHotCurrent.TabIndex = 5;
            this.editDHotCurrent.TabStop = false;
            // 
            // labelHighDCurrent
            // 
            this.labelHighDCurrent.Location = new System.Drawing.Point(10, 66);
            this.labelHighDCurrent.Name = "labelHighDCurrent";
            this.labelHighDCurrent.Size = new System.Drawing.Size(20, 14);
            this.labelHighDCurrent.TabIndex = 4;
            this.labelHighDCurrent.Text = "D:";
            // 
            // editIHotCurrent
            // 
            this.editIHotCurrent.AllowFocus = false;
            this.editIHotCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editIHotCurrent.DataSetKey = "persistentData.publicData.regulation.post.hot.PID.i";
            this.editIHotCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editIHotCurrent.Location = new System.Drawing.Point(96, 40);
            this.editIHotCurrent.Name = "editIHotCurrent";
            this.editIHotCurrent.ParsePrefix = false;
            this.editIHotCurrent.ReadOnlyDefault = false;
            this.editIHotCurrent.Size = new System.Drawing.Size(45, 20);
            this.editIHotCurrent.Subscribe = true;
            this.editIHotCurrent.TabIndex = 3;
            this.editIHotCurrent.TabStop = false;
            // 
            // labelHighICurrent
            // 
            this.labelHighICurrent.Location = new System.Drawing.Point(10, 42);
            this.labelHighICurrent.Name = "labelHighICurrent";
            this.labelHighICurrent.Size = new System.Drawing.Size(18, 14);
            this.labelHighICurrent.TabIndex = 2;
            this.labelHighICurrent.Text = "I:";
            // 
            // editPHotCurrent
            // 
            this.editPHotCurrent.AllowFocus = false;
            this.editPHotCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editPHotCurrent.DataSetKey = "persistentData.publicData.regulation.post.hot.PID.p";
            this.editPHotCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editPHotCurrent.Location = new System.Drawing.Point(96, 18);
            this.editPHotCurrent.Name = "editPHotCurrent";
            this.editPHotCurrent.ParsePrefix = false;
            this.editPHotCurrent.ReadOnlyDefault = false;
            this.editPHotCurrent.Size = new System.Drawing.Size(45, 20);
            this.editPHotCurrent.Subscribe = true;
            this.editPHotCurrent.TabIndex = 1;
            this.editPHotCurrent.TabStop = false;
            // 
            // labelHighPCurrent
            // 
            this.labelHighPCurrent.Location = new System.Drawing.Point(10, 20);
            this.labelHighPCurrent.Name = "labelHighPCurrent";
            this.labelHighPCurrent.Size = new System.Drawing.Size(18, 14);
            this.labelHighPCurrent.TabIndex = 0;
            this.labelHighPCurrent.Text = "P:";
            // 
            // groupBoxHighHeater
            // 
            this.groupBoxHighHeater.Controls.Add(this.editHighThreshold);
            this.groupBoxHighHeater.Controls.Add(this.editSetpointHot);
            this.groupBoxHighHeater.Controls.Add(this.labelHighThreshold);
            this.groupBoxHighHeater.Controls.Add(this.labelHighSetpoint);
            this.groupBoxHighHeater.Controls.Add(this.editDHot);
            this.groupBoxHighHeater.Controls.Add(this.editIHot);
            this.groupBoxHighHeater.Controls.Add(this.editPHot);
            this.groupBoxHighHeater.Controls.Add(this.labelHighD);
            this.groupBoxHighHeater.Controls.Add(this.labelHighI);
            this.groupBoxHighHeater.Controls.Add(this.labelHighP);
            this.groupBoxHighHeater.Location = new System.Drawing.Point(59, 344);
            this.groupBoxHighHeater.Name = "groupBoxHighHeater";
            this.groupBoxHighHeater.Size = new System.Drawing.Size(159, 141);
            this.groupBoxHighHeater.TabIndex = 17;
            this.groupBoxHighHeater.TabStop = false;
            // 
            // editHighThreshold
            // 
            this.editHighThreshold.AllowFocus = false;
            this.editHighThreshold.BackColor = System.Drawing.Color.Transparent;
            this.editHighThreshold.DataSetKey = "persistentData.publicData.regulation.post.hot.threshold";
            this.editHighThreshold.EditColor = System.Drawing.SystemColors.Window;
            this.editHighThreshold.Location = new System.Drawing.Point(96, 106);
            this.editHighThreshold.Name = "editHighThreshold";
            this.editHighThreshold.ParsePrefix = false;
            this.editHighThreshold.ReadOnlyDefault = false;
            this.editHighThreshold.Size = new System.Drawing.Size(45, 20);
            this.editHighThreshold.TabIndex = 11;
            this.editHighThreshold.TabStop = false;
            // 
            // editSetpointHot
            // 
            this.editSetpointHot.AllowFocus = false;
            this.editSetpointHot.BackColor = System.Drawing.Color.Transparent;
            this.editSetpointHot.DataSetKey = "persistentData.publicData.regulation.post.hot.setpoint";
            this.editSetpointHot.EditColor = System.Drawing.SystemColors.Window;
            this.editSetpointHot.Location = new System.Drawing.Point(96, 84);
            this.editSetpointHot.Name = "editSetpointHot";
            this.editSetpointHot.ParsePrefix = false;
            this.editSetpointHot.ReadOnlyDefault = false;
            this.editSetpointHot.Size = new System.Drawing.Size(45, 20);
            this.editSetpointHot.TabIndex = 7;
            this.editSetpointHot.TabStop = false;
            this.editSetpointHot.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // labelHighThreshold
            // 
            this.labelHighThreshold.Location = new System.Drawing.Point(10, 107);
            this.labelHighThreshold.Name = "labelHighThreshold";
            this.labelHighThreshold.Size = new System.Drawing.Size(85, 14);
            this.labelHighThreshold.TabIndex = 10;
            this.labelHighThreshold.Text = "High threshold:";
            // 
            // labelHighSetpoint
            // 
            this.labelHighSetpoint.Location = new System.Drawing.Point(10, 86);
            this.labelHighSetpoint.Name = "labelHighSetpoint";
            this.labelHighSetpoint.Size = new System.Drawing.Size(64, 14);
            this.labelHighSetpoint.TabIndex = 6;
            this.labelHighSetpoint.Text = "Set point:";
            // 
            // editDHot
            // 
            this.editDHot.AllowFocus = false;
            this.editDHot.BackColor = System.Drawing.Color.Transparent;
            this.editDHot.DataSetKey = "persistentData.publicData.regulation.post.hot.PID.d";
            this.editDHot.EditColor = System.Drawing.SystemColors.Window;
            this.editDHot.Location = new System.Drawing.Point(96, 62);
            this.editDHot.Name = "editDHot";
            this.editDHot.ParsePrefix = false;
            this.editDHot.ReadOnlyDefault = false;
            this.editDHot.Size = new System.Drawing.Size(45, 20);
            this.editDHot.TabIndex = 5;
            this.editDHot.TabStop = false;
            this.editDHot.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // editIHot
            // 
            this.editIHot.AllowFocus = false;
            this.editIHot.BackColor = System.Drawing.Color.Transparent;
            this.editIHot.DataSetKey = "persistentData.publicData.regulation.post.hot.PID.i";
            this.editIHot.EditColor = System.Drawing.SystemColors.Window;
            this.editIHot.Location = new System.Drawing.Point(96, 40);
            this.editIHot.Name = "editIHot";
            this.editIHot.ParsePrefix = false;
            this.editIHot.ReadOnlyDefault = false;
            this.editIHot.Size = new System.Drawing.Size(45, 20);
            this.editIHot.TabIndex = 3;
            this.editIHot.TabStop = false;
            this.editIHot.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // editPHot
            // 
            this.editPHot.AllowFocus = false;
            this.editPHot.BackColor = System.Drawing.Color.Transparent;
            this.editPHot.DataSetKey = "persistentData.publicData.regulation.post.hot.PID.p";
            this.editPHot.EditColor = System.Drawing.SystemColors.Window;
            this.editPHot.Location = new System.Drawing.Point(96, 18);
            this.editPHot.Name = "editPHot";
            this.editPHot.ParsePrefix = false;
            this.editPHot.ReadOnlyDefault = false;
            this.editPHot.Size = new System.Drawing.Size(45, 20);
            this.editPHot.TabIndex = 1;
            this.editPHot.TabStop = false;
            this.editPHot.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // labelHighD
            // 
            this.labelHighD.Location = new System.Drawing.Point(10, 64);
            this.labelHighD.Name = "labelHighD";
            this.labelHighD.Size = new System.Drawing.Size(20, 14);
            this.labelHighD.TabIndex = 4;
            this.labelHighD.Text = "D:";
            // 
            // labelHighI
            // 
            this.labelHighI.Location = new System.Drawing.Point(10, 42);
            this.labelHighI.Name = "labelHighI";
            this.labelHighI.Size = new System.Drawing.Size(18, 14);
            this.labelHighI.TabIndex = 2;
            this.labelHighI.Text = "I:";
            // 
            // labelHighP
            // 
            this.labelHighP.Location = new System.Drawing.Point(10, 20);
            this.labelHighP.Name = "labelHighP";
            this.labelHighP.Size = new System.Drawing.Size(18, 14);
            this.labelHighP.TabIndex = 0;
            this.labelHighP.Text = "P:";
            // 
            // setHeaterPID
            // 
            this.setHeaterPID.Location = new System.Drawing.Point(243, 246);
            this.setHeaterPID.Name = "setHeaterPID";
            this.setHeaterPID.Size = new System.Drawing.Size(42, 26);
            this.setHeaterPID.TabIndex = 14;
            this.setHeaterPID.Text = "->";
            this.setHeaterPID.Click += new System.EventHandler(this.setHeaterPID_Click);
            // 
            // groupBoxLowHeaterCurrent
            // 
            this.groupBoxLowHeaterCurrent.Controls.Add(this.editLowThresholdCurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.editSetpointColdCurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.labelLowThresholdCurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.labelLowSetpointCurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.editDColdCurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.labelLowDCurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.editIColdCurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.labelLowICurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.editPColdCurrent);
            this.groupBoxLowHeaterCurrent.Controls.Add(this.labelLowPCurrent);
            this.groupBoxLowHeaterCurrent.Location = new System.Drawing.Point(308, 186);
            this.groupBoxLowHeaterCurrent.Name = "groupBoxLowHeaterCurrent";
            this.groupBoxLowHeaterCurrent.Size = new System.Drawing.Size(171, 141);
            this.groupBoxLowHeaterCurrent.TabIndex = 15;
            this.groupBoxLowHeaterCurrent.TabStop = false;
            this.groupBoxLowHeaterCurrent.Text = "Current low temperature PID";
            // 
            // editLowThresholdCurrent
            // 
            this.editLowThresholdCurrent.AllowFocus = false;
            this.editLowThresholdCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editLowThresholdCurrent.DataSetKey = "persistentData.publicData.regulation.post.cold.threshold";
            this.editLowThresholdCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editLowThresholdCurrent.Location = new System.Drawing.Point(96, 106);
            this.editLowThresholdCurrent.Name = "editLowThresholdCurrent";
            this.editLowThresholdCurrent.ParsePrefix = false;
            this.editLowThresholdCurrent.ReadOnlyDefault = false;
            this.editLowThresholdCurrent.Size = new System.Drawing.Size(45, 20);
            this.editLowThresholdCurrent.Subscribe = true;
            this.editLowThresholdCurrent.TabIndex = 11;
            this.editLowThresholdCurrent.TabStop = false;
            // 
            // editSetpointColdCurrent
            // 
            this.editSetpointColdCurrent.AllowFocus = false;
            this.editSetpointColdCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editSetpointColdCurrent.DataSetKey = "persistentData.publicData.regulation.post.cold.setpoint";
            this.editSetpointColdCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editSetpointColdCurrent.Location = new System.Drawing.Point(96, 84);
            this.editSetpointColdCurrent.Name = "editSetpointColdCurrent";
            this.editSetpointColdCurrent.ParsePrefix = false;
            this.editSetpointColdCurrent.ReadOnlyDefault = false;
            this.editSetpointColdCurrent.Size = new System.Drawing.Size(45, 20);
            this.editSetpointColdCurrent.Subscribe = true;
            this.editSetpointColdCurrent.TabIndex = 7;
            this.editSetpointColdCurrent.TabStop = false;
            // 
            // labelLowThresholdCurrent
            // 
            this.labelLowThresholdCurrent.Location = new System.Drawing.Point(10, 108);
            this.labelLowThresholdCurrent.Name = "labelLowThresholdCurrent";
            this.labelLowThresholdCurrent.Size = new System.Drawing.Size(85, 14);
            this.labelLowThresholdCurrent.TabIndex = 10;
            this.labelLowThresholdCurrent.Text = "Low threshold:";
            // 
            // labelLowSetpointCurrent
            // 
            this.labelLowSetpointCurrent.Location = new System.Drawing.Point(10, 86);
            this.labelLowSetpointCurrent.Name = "labelLowSetpointCurrent";
            this.labelLowSetpointCurrent.Size = new System.Drawing.Size(58, 14);
            this.labelLowSetpointCurrent.TabIndex = 6;
            this.labelLowSetpointCurrent.Text = "Set point:";
            // 
            // editDColdCurrent
            // 
            this.editDColdCurrent.AllowFocus = false;
            this.editDColdCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editDColdCurrent.DataSetKey = "persistentData.publicData.regulation.post.cold.PID.d";
            this.editDColdCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editDColdCurrent.Location = new System.Drawing.Point(96, 62);
            this.editDColdCurrent.Name = "editDColdCurrent";
            this.editDColdCurrent.ParsePrefix = false;
            this.editDColdCurrent.ReadOnlyDefault = false;
            this.editDColdCurrent.Size = new System.Drawing.Size(45, 20);
            this.editDColdCurrent.Subscribe = true;
            this.editDColdCurrent.TabIndex = 5;
            this.editDColdCurrent.TabStop = false;
            // 
            // labelLowDCurrent
            // 
            this.labelLowDCurrent.Location = new System.Drawing.Point(10, 66);
            this.labelLowDCurrent.Name = "labelLowDCurrent";
            this.labelLowDCurrent.Size = new System.Drawing.Size(20, 14);
            this.labelLowDCurrent.TabIndex = 4;
            this.labelLowDCurrent.Text = "D:";
            // 
            // editIColdCurrent
            // 
            this.editIColdCurrent.AllowFocus = false;
            this.editIColdCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editIColdCurrent.DataSetKey = "persistentData.publicData.regulation.post.cold.PID.i";
            this.editIColdCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editIColdCurrent.Location = new System.Drawing.Point(96, 40);
            this.editIColdCurrent.Name = "editIColdCurrent";
            this.editIColdCurrent.ParsePrefix = false;
            this.editIColdCurrent.ReadOnlyDefault = false;
            this.editIColdCurrent.Size = new System.Drawing.Size(45, 20);
            this.editIColdCurrent.Subscribe = true;
            this.editIColdCurrent.TabIndex = 3;
            this.editIColdCurrent.TabStop = false;
            // 
            // labelLowICurrent
            // 
            this.labelLowICurrent.Location = new System.Drawing.Point(10, 42);
            this.labelLowICurrent.Name = "labelLowICurrent";
            this.labelLowICurrent.Size = new System.Drawing.Size(18, 14);
            this.labelLowICurrent.TabIndex = 2;
            this.labelLowICurrent.Text = "I:";
            // 
            // editPColdCurrent
            // 
            this.editPColdCurrent.AllowFocus = false;
            this.editPColdCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editPColdCurrent.DataSetKey = "persistentData.publicData.regulation.post.cold.PID.p";
            this.editPColdCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editPColdCurrent.Location = new System.Drawing.Point(96, 18);
            this.editPColdCurrent.Name = "editPColdCurrent";
            this.editPColdCurrent.ParsePrefix = false;
            this.editPColdCurrent.ReadOnlyDefault = false;
            this.editPColdCurrent.Size = new System.Drawing.Size(45, 20);
            this.editPColdCurrent.Subscribe = true;
            this.editPColdCurrent.TabIndex = 1;
            this.editPColdCurrent.TabStop = false;
            // 
            // labelLowPCurrent
            // 
            this.labelLowPCurrent.Location = new System.Drawing.Point(10, 20);
            this.labelLowPCurrent.Name = "labelLowPCurrent";
            this.labelLowPCurrent.Size = new System.Drawing.Size(18, 14);
            this.labelLowPCurrent.TabIndex = 0;
            this.labelLowPCurrent.Text = "P:";
            // 
            // groupBoxLowHeater
            // 
            this.groupBoxLowHeater.Controls.Add(this.editLowThreshold);
            this.groupBoxLowHeater.Controls.Add(this.labelLowThreshold);
            this.groupBoxLowHeater.Controls.Add(this.editSetpointCold);
            this.groupBoxLowHeater.Controls.Add(this.labelLowSetpoint);
            this.groupBoxLowHeater.Controls.Add(this.editDCold);
            this.groupBoxLowHeater.Controls.Add(this.editICold);
            this.groupBoxLowHeater.Controls.Add(this.editPCold);
            this.groupBoxLowHeater.Controls.Add(this.labelLowD);
            this.groupBoxLowHeater.Controls.Add(this.labelLowI);
            this.groupBoxLowHeater.Controls.Add(this.labelLowP);
            this.groupBoxLowHeater.Location = new System.Drawing.Point(59, 186);
            this.groupBoxLowHeater.Name = "groupBoxLowHeater";
            this.groupBoxLowHeater.Size = new System.Drawing.Size(159, 141);
            this.groupBoxLowHeater.TabIndex = 13;
            this.groupBoxLowHeater.TabStop = false;
            this.groupBoxLowHeater.Text = "Low temperature PID";
            // 
            // editLowThreshold
            // 
            this.editLowThreshold.AllowFocus = false;
            this.editLowThreshold.BackColor = System.Drawing.Color.Transparent;
            this.editLowThreshold.DataSetKey = "persistentData.publicData.regulation.post.cold.threshold";
            this.editLowThreshold.EditColor = System.Drawing.SystemColors.Window;
            this.editLowThreshold.Location = new System.Drawing.Point(96, 106);
            this.editLowThreshold.Name = "editLowThreshold";
            this.editLowThreshold.ParsePrefix = false;
            this.editLowThreshold.ReadOnlyDefault = false;
            this.editLowThreshold.Size = new System.Drawing.Size(45, 20);
            this.editLowThreshold.TabIndex = 9;
            this.editLowThreshold.TabStop = false;
            // 
            // labelLowThreshold
            // 
            this.labelLowThreshold.Location = new System.Drawing.Point(10, 108);
            this.labelLowThreshold.Name = "labelLowThreshold";
            this.labelLowThreshold.Size = new System.Drawing.Size(85, 14);
            this.labelLowThreshold.TabIndex = 8;
            this.labelLowThreshold.Text = "Low threshold:";
            // 
            // editSetpointCold
            // 
            this.editSetpointCold.AllowFocus = false;
            this.editSetpointCold.BackColor = System.Drawing.Color.Transparent;
            this.editSetpointCold.DataSetKey = "persistentData.publicData.regulation.post.cold.setpoint";
            this.editSetpointCold.EditColor = System.Drawing.SystemColors.Window;
            this.editSetpointCold.Location = new System.Drawing.Point(96, 84);
            this.editSetpointCold.Name = "editSetpointCold";
            this.editSetpointCold.ParsePrefix = false;
            this.editSetpointCold.ReadOnlyDefault = false;
            this.editSetpointCold.Size = new System.Drawing.Size(45, 20);
            this.editSetpointCold.TabIndex = 7;
            this.editSetpointCold.TabStop = false;
            this.editSetpointCold.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // labelLowSetpoint
            // 
            this.labelLowSetpoint.Location = new System.Drawing.Point(10, 86);
            this.labelLowSetpoint.Name = "labelLowSetpoint";
            this.labelLowSetpoint.Size = new System.Drawing.Size(63, 14);
            this.labelLowSetpoint.TabIndex = 6;
            this.labelLowSetpoint.Text = "Set point:";
            // 
            // editDCold
            // 
            this.editDCold.AllowFocus = false;
            this.editDCold.BackColor = System.Drawing.Color.Transparent;
            this.editDCold.DataSetKey = "persistentData.publicData.regulation.post.cold.PID.d";
            this.editDCold.EditColor = System.Drawing.SystemColors.Window;
            this.editDCold.Location = new System.Drawing.Point(96, 62);
            this.editDCold.Name = "editDCold";
            this.editDCold.ParsePrefix = false;
            this.editDCold.ReadOnlyDefault = false;
            this.editDCold.Size = new System.Drawing.Size(45, 20);
            this.editDCold.TabIndex = 5;
            this.editDCold.TabStop = false;
            this.editDCold.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // editICold
            // 
            this.editICold.AllowFocus = false;
            this.editICold.BackColor = System.Drawing.Color.Transparent;
            this.editICold.DataSetKey = "persistentData.publicData.regulation.post.cold.PID.i";
            this.editICold.EditColor = System.Drawing.SystemColors.Window;
            this.editICold.Location = new System.Drawing.Point(96, 40);
            this.editICold.Name = "editICold";
            this.editICold.ParsePrefix = false;
            this.editICold.ReadOnlyDefault = false;
            this.editICold.Size = new System.Drawing.Size(45, 20);
            this.editICold.TabIndex = 3;
            this.editICold.TabStop = false;
            this.editICold.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // editPCold
            // 
            this.editPCold.AllowFocus = false;
            this.editPCold.BackColor = System.Drawing.Color.Transparent;
            this.editPCold.DataSetKey = "persistentData.publicData.regulation.post.cold.PID.p";
            this.editPCold.EditColor = System.Drawing.SystemColors.Window;
            this.editPCold.Location = new System.Drawing.Point(96, 18);
            this.editPCold.Name = "editPCold";
            this.editPCold.ParsePrefix = false;
            this.editPCold.ReadOnlyDefault = false;
            this.editPCold.Size = new System.Drawing.Size(45, 20);
            this.editPCold.TabIndex = 1;
            this.editPCold.TabStop = false;
            this.editPCold.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // labelLowD
            // 
            this.labelLowD.Location = new System.Drawing.Point(10, 64);
            this.labelLowD.Name = "labelLowD";
            this.labelLowD.Size = new System.Drawing.Size(20, 14);
            this.labelLowD.TabIndex = 4;
            this.labelLowD.Text = "D:";
            // 
            // labelLowI
            // 
            this.labelLowI.Location = new System.Drawing.Point(10, 42);
            this.labelLowI.Name = "labelLowI";
            this.labelLowI.Size = new System.Drawing.Size(18, 14);
            this.labelLowI.TabIndex = 2;
            this.labelLowI.Text = "I:";
            // 
            // labelLowP
            // 
            this.labelLowP.Location = new System.Drawing.Point(10, 20);
            this.labelLowP.Name = "labelLowP";
            this.labelLowP.Size = new System.Drawing.Size(18, 14);
            this.labelLowP.TabIndex = 0;
            this.labelLowP.Text = "P:";
            // 
            // subscriberLabelCurrentTemp
            // 
            this.subscriberLabelCurrentTemp.AutoSize = true;
            this.subscriberLabelCurrentTemp.DataSetKey = "volatileData.publicData.stateData.bathTemperature";
            this.subscriberLabelCurrentTemp.DefaultPrefix = null;
            this.subscriberLabelCurrentTemp.Format = "#.00000";
            this.subscriberLabelCurrentTemp.Location = new System.Drawing.Point(136, 21);
            this.subscriberLabelCurrentTemp.Name = "subscriberLabelCurrentTemp";
            this.subscriberLabelCurrentTemp.Size = new System.Drawing.Size(58, 13);
            this.subscriberLabelCurrentTemp.Subscribe = true;
            this.subscriberLabelCurrentTemp.TabIndex = 3;
            this.subscriberLabelCurrentTemp.Text = "123.45679";
            this.subscriberLabelCurrentTemp.Undefined = false;
            this.subscriberLabelCurrentTemp.Value = 123.456789;
            this.subscriberLabelCurrentTemp.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // radioButtonManualControl
            // 
            this.radioButtonManualControl.AutoSize = true;
            this.radioButtonManualControl.Location = new System.Drawing.Point(40, 51);
            this.radioButtonManualControl.Name = "radioButtonManualControl";
            this.radioButtonManualControl.Size = new System.Drawing.Size(159, 17);
            this.radioButtonManualControl.TabIndex = 4;
            this.radioButtonManualControl.TabStop = true;
            this.radioButtonManualControl.Text = "&Manually control bath heater";
            this.radioButtonManualControl.UseVisualStyleBackColor = true;
            this.radioButtonManualControl.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // radioButtonPIDControl
            // 
            this.radioButtonPIDControl.AutoSize = true;
            this.radioButtonPIDControl.Location = new System.Drawing.Point(41, 163);
            this.radioButtonPIDControl.Name = "radioButtonPIDControl";
            this.radioButtonPIDControl.Size = new System.Drawing.Size(135, 17);
            this.radioButtonPIDControl.TabIndex = 12;
            this.radioButtonPIDControl.TabStop = true;
            this.radioButtonPIDControl.Text = "&PID control bath heater";
            this.radioButtonPIDControl.UseVisualStyleBackColor = true;
            this.radioButtonPIDControl.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // labelCurrentTemp
            // 
            this.labelCurrentTemp.AutoSize = true;
            this.labelCurrentTemp.Location = new System.Drawing.Point(24, 20);
            this.labelCurrentTemp.Name = "labelCurrentTemp";
            this.labelCurrentTemp.Size = new System.Drawing.Size(107, 13);
            this.labelCurrentTemp.TabIndex = 2;
            this.labelCurrentTemp.Text = "Current Temperature:";
            // 
            // setHeaterOutput
            // 
            this.setHeaterOutput.Location = new System.Drawing.Point(356, 97);
            this.setHeaterOutput.Name = "setHeaterOutput";
            this.setHeaterOutput.Size = new System.Drawing.Size(42, 26);
            this.setHeaterOutput.TabIndex = 8;
            this.setHeaterOutput.Text = "->";
            this.setHeaterOutput.Click += new System.EventHandler(this.setHeaterOutput_Click);
            // 
            // labelFineHeaterPercentCurrent
            // 
            this.labelFineHeaterPercentCurrent.AutoSize = true;
            this.labelFineHeaterPercentCurrent.Location = new System.Drawing.Point(464, 87);
            this.labelFineHeaterPercentCurrent.Name = "labelFineHeaterPercentCurrent";
            this.labelFineHeaterPercentCurrent.Size = new System.Drawing.Size(15, 13);
            this.labelFineHeaterPercentCurrent.TabIndex = 11;
            this.labelFineHeaterPercentCurrent.Text = "%";
            // 
            // editFineHeaterCurrent
            // 
            this.editFineHeaterCurrent.AllowFocus = false;
            this.editFineHeaterCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editFineHeaterCurrent.DataSetKey = "persistentData.publicData.regulation.heater.fine";
            this.editFineHeaterCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editFineHeaterCurrent.Location = new System.Drawing.Point(420, 83);
            this.editFineHeaterCurrent.Name = "editFineHeaterCurrent";
            this.editFineHeaterCurrent.ParsePrefix = false;
            this.editFineHeaterCurrent.ReadOnlyDefault = false;
            this.editFineHeaterCurrent.Size = new System.Drawing.Size(42, 20);
            this.editFineHeaterCurrent.Subscribe = true;
            this.editFineHeaterCurrent.TabIndex = 10;
            this.editFineHeaterCurrent.TabStop = false;
            // 
            // checkboxUseAltADC
            // 
            this.checkboxUseAltADC.AutoSize = true;
            this.checkboxUseAltADC.Location = new System.Drawing.Point(40, 508);
            this.checkboxUseAltADC.Name = "checkboxUseAltADC";
            this.checkboxUseAltADC.Size = new System.Drawing.Size(122, 17);
            this.checkboxUseAltADC.TabIndex = 20;
            this.checkboxUseAltADC.Text = "Use al&ternating ADC";
            this.checkboxUseAltADC.CheckedChanged += new System.EventHandler(this.checkboxUseThermistor_CheckedChanged);
            // 
            // labelCourseHeaterPercent
            // 
            this.labelCourseHeaterPercent.AutoSize = true;
            this.labelCourseHeaterPercent.Location = new System.Drawing.Point(304, 124);
            this.labelCourseHeaterPercent.Name = "labelCourseHeaterPercent";
            this.labelCourseHeaterPercent.Size = new System.Drawing.Size(21, 13);
            this.labelCourseHeaterPercent.TabIndex = 26;
            this.labelCourseHeaterPercent.Text = "0%";
            // 
            // labelFineHeaterPercent
            // 
            this.labelFineHeaterPercent.AutoSize = true;
            this.labelFineHeaterPercent.Location = new System.Drawing.Point(304, 83);
            this.labelFineHeaterPercent.Name = "labelFineHeaterPercent";
            this.labelFineHeaterPercent.Size = new System.Drawing.Size(33, 13);
            this.labelFineHeaterPercent.TabIndex = 23;
            this.labelFineHeaterPercent.Text = "100%";
            // 
            // labelCourseHeaterPercentCurrent
            // 
            this.labelCourseHeaterPercentCurrent.AutoSize = true;
            this.labelCourseHeaterPercentCurrent.Location = new System.Drawing.Point(464, 121);
            this.labelCourseHeaterPercentCurrent.Name = "labelCourseHeaterPercentCurrent";
            this.labelCourseHeaterPercentCurrent.Size = new System.Drawing.Size(15, 13);
            this.labelCourseHeaterPercentCurrent.TabIndex = 31;
            this.labelCourseHeaterPercentCurrent.Text = "%";
            // 
            // editCourseHeaterCurrent
            // 
            this.editCourseHeaterCurrent.AllowFocus = false;
            this.editCourseHeaterCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editCourseHeaterCurrent.DataSetKey = "persistentData.publicData.regulation.heater.course";
            this.editCourseHeaterCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editCourseHeaterCurrent.Location = new System.Drawing.Point(420, 117);
            this.editCourseHeaterCurrent.Name = "editCourseHeaterCurrent";
            this.editCourseHeaterCurrent.ParsePrefix = false;
            this.editCourseHeaterCurrent.ReadOnlyDefault = false;
            this.editCourseHeaterCurrent.Size = new System.Drawing.Size(42, 20);
            this.editCourseHeaterCurrent.Subscribe = true;
            this.editCourseHeaterCurrent.TabIndex = 30;
            this.editCourseHeaterCurrent.TabStop = false;
            // 
            // labelCourseHeater
            // 
            this.labelCourseHeater.AutoSize = true;
            this.labelCourseHeater.Location = new System.Drawing.Point(53, 121);
            this.labelCourseHeater.Name = "labelCourseHeater";
            this.labelCourseHeater.Size = new System.Drawing.Size(73, 13);
            this.labelCourseHeater.TabIndex = 24;
            this.labelCourseHeater.Text = "Course heater";
            // 
            // labelFineHeater
            // 
            this.labelFineHeater.AutoSize = true;
            this.labelFineHeater.Location = new System.Drawing.Point(53, 83);
            this.labelFineHeater.Name = "labelFineHeater";
            this.labelFineHeater.Size = new System.Drawing.Size(60, 13);
            this.labelFineHeater.TabIndex = 21;
            this.labelFineHeater.Text = "Fine heater";
            // 
            // trackBarCourseHeater
            // 
            this.trackBarCourseHeater.Location = new System.Drawing.Point(121, 117);
            this.trackBarCourseHeater.Maximum = 100;
            this.trackBarCourseHeater.Name = "trackBarCourseHeater";
            this.trackBarCourseHeater.Size = new System.Drawing.Size(185, 45);
            this.trackBarCourseHeater.TabIndex = 25;
            this.trackBarCourseHeater.Value = 50;
            this.trackBarCourseHeater.Scroll += new System.EventHandler(this.trackBarHeater_Scroll);
            // 
            // trackBarFineHeater
            // 
            this.trackBarFineHeater.Location = new System.Drawing.Point(121, 78);
            this.trackBarFineHeater.Maximum = 100;
            this.trackBarFineHeater.Name = "trackBarFineHeater";
            this.trackBarFineHeater.Size = new System.Drawing.Size(185, 45);
            this.trackBarFineHeater.TabIndex = 22;
            this.trackBarFineHeater.Value = 50;
            this.trackBarFineHeater.Scroll += new System.EventHandler(this.trackBarHeater_Scroll);
            // 
            // groupBoxTherm2
            // 
            this.groupBoxTherm2.Controls.Add(this.buttonResetTherm2);
            this.groupBoxTherm2.Controls.Add(this.subscriberEditTherm2ShiftCurrent);
            this.groupBoxTherm2.Controls.Add(this.subscriberEditTherm2TimeConstantCurrent);
            this.groupBoxTherm2.Controls.Add(this.buttonSetTherm2);
            this.groupBoxTherm2.Controls.Add(this.label27);
            this.groupBoxTherm2.Controls.Add(this.label28);
            this.groupBoxTherm2.Controls.Add(this.subscriberEditTherm2Shift);
            this.groupBoxTherm2.Controls.Add(this.subscriberEditTherm2TimeConstant);
            this.groupBoxTherm2.Location = new System.Drawing.Point(39, 650);
            this.groupBoxTherm2.Name = "groupBoxTherm2";
            this.groupBoxTherm2.Size = new System.Drawing.Size(438, 89);
            this.groupBoxTherm2.TabIndex = 33;
            this.groupBoxTherm2.TabStop = false;
            this.groupBoxTherm2.Text = "Therm2 filter control";
            // 
            // buttonResetTherm2
            // 
            this.buttonResetTherm2.Location = new System.Drawing.Point(341, 42);
            this.buttonResetTherm2.Name = "buttonResetTherm2";
            this.buttonResetTherm2.Size = new System.Drawing.Size(81, 23);
            this.buttonResetTherm2.TabIndex = 15;
            this.buttonResetTherm2.Text = "Reset Filter";
            this.buttonResetTherm2.UseVisualStyleBackColor = true;
            this.buttonResetTherm2.Click += new System.EventHandler(this.buttonResetTherm2_Click);
            // 
            // subscriberEditTherm2ShiftCurrent
            // 
            this.subscriberEditTherm2ShiftCurrent.AllowFocus = false;
            this.subscriberEditTherm2ShiftCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditTherm2ShiftCurrent.DataSetKey = "persistentData.publicData.regulation.filterTherm2.shift";
            this.subscriberEditTherm2ShiftCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditTherm2ShiftCurrent.Location = new System.Drawing.Point(250, 54);
            this.subscriberEditTherm2ShiftCurrent.Name = "subscriberEditTherm2ShiftCurrent";
            this.subscriberEditTherm2ShiftCurrent.ParsePrefix = false;
            this.subscriberEditTherm2ShiftCurrent.ReadOnlyDefault = false;
            this.subscriberEditTherm2ShiftCurrent.Size = new System.Drawing.Size(80, 20);
            this.subscriberEditTherm2ShiftCurrent.Subscribe = true;
            this.subscriberEditTherm2ShiftCurrent.TabIndex = 14;
            this.subscriberEditTherm2ShiftCurrent.TabStop = false;
            // 
            // subscriberEditTherm2TimeConstantCurrent
            // 
            this.subscriberEditTherm2TimeConstantCurrent.AllowFocus = false;
            this.subscriberEditTherm2TimeConstantCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditTherm2TimeConstantCurrent.DataSetKey = "persistentData.publicData.regulation.filterTherm2.timeConstant";
            this.subscriberEditTherm2TimeConstantCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditTherm2TimeConstantCurrent.Location = new System.Drawing.Point(250, 30);
            this.subscriberEditTherm2TimeConstantCurrent.Name = "subscriberEditTherm2TimeConstantCurrent";
            this.subscriberEditTherm2TimeConstantCurrent.ParsePrefix = false;
            this.subscriberEditTherm2TimeConstantCurrent.ReadOnlyDefault = false;
            this.subscriberEditTherm2TimeConstantCurrent.Size = new System.Drawing.Size(80, 20);
            this.subscriberEditTherm2TimeConstantCurrent.Subscribe = true;
            this.subscriberEditTherm2TimeConstantCurrent.TabIndex = 13;
            this.subscriberEditTherm2TimeConstantCurrent.TabStop = false;
            // 
            // buttonSetTherm2
            // 
            this.buttonSetTherm2.Location = new System.Drawing.Point(188, 39);
            this.buttonSetTherm2.Name = "buttonSetTherm2";
            this.buttonSetTherm2.Size = new System.Drawing.Size(42, 26);
            this.buttonSetTherm2.TabIndex = 12;
            this.buttonSetTherm2.Text = "->";
            this.buttonSetTherm2.Click += new System.EventHandler(this.buttonSetTherm2_Click);
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(13, 57);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(31, 13);
            this.label27.TabIndex = 11;
            this.label27.Text = "Shift:";
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(13, 33);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(77, 13);
            this.label28.TabIndex = 10;
            this.label28.Text = "Time constant:";
            // 
            // subscriberEditTherm2Shift
            // 
            this.subscriberEditTherm2Shift.AllowFocus = false;
            this.subscriberEditTherm2Shift.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditTherm2Shift.DataSetKey = "persistentData.publicData.regulation.filterTherm2.shift";
            this.subscriberEditTherm2Shift.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEditTherm2Shift.Location = new System.Drawing.Point(91, 54);
            this.subscriberEditTherm2Shift.Name = "subscriberEditTherm2Shift";
            this.subscriberEditTherm2Shift.ParsePrefix = false;
            this.subscriberEditTherm2Shift.ReadOnlyDefault = false;
            this.subscriberEditTherm2Shift.Size = new System.Drawing.Size(80, 20);
            this.subscriberEditTherm2Shift.TabIndex = 9;
            this.subscriberEditTherm2Shift.TabStop = false;
            // 
            // subscriberEditTherm2TimeConstant
            // 
            this.subscriberEditTherm2TimeConstant.AllowFocus = false;
            this.subscriberEditTherm2TimeConstant.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditTherm2TimeConstant.DataSetKey = "persistentData.publicData.regulation.filterTherm2.timeConstant";
            this.subscriberEditTherm2TimeConstant.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEditTherm2TimeConstant.Location = new System.Drawing.Point(92, 30);
            this.subscriberEditTherm2TimeConstant.Name = "subscriberEditTherm2TimeConstant";
            this.subscriberEditTherm2TimeConstant.ParsePrefix = false;
            this.subscriberEditTherm2TimeConstant.ReadOnlyDefault = false;
            this.subscriberEditTherm2TimeConstant.Size = new System.Drawing.Size(80, 20);
            this.subscriberEditTherm2TimeConstant.TabIndex = 8;
            this.subscriberEditTherm2TimeConstant.TabStop = false;
            // 
            // groupBoxTherm1
            // 
            this.groupBoxTherm1.Controls.Add(this.buttonResetTherm1);
            this.groupBoxTherm1.Controls.Add(this.subscriberEditTherm1ShiftCurrent);
            this.groupBoxTherm1.Controls.Add(this.subscriberEditTherm1TimeConstantCurrent);
            this.groupBoxTherm1.Controls.Add(this.buttonSetTherm1);
            this.groupBoxTherm1.Controls.Add(this.label26);
            this.groupBoxTherm1.Controls.Add(this.label25);
            this.groupBoxTherm1.Controls.Add(this.subscriberEditTherm1Shift);
            this.groupBoxTherm1.Controls.Add(this.subscriberEditTherm1TimeConstant);
            this.groupBoxTherm1.Location = new System.Drawing.Point(39, 545);
            this.groupBoxTherm1.Name = "groupBoxTherm1";
            this.groupBoxTherm1.Size = new System.Drawing.Size(438, 91);
            this.groupBoxTherm1.TabIndex = 32;
            this.groupBoxTherm1.TabStop = false;
            this.groupBoxTherm1.Text = "Therm1 filter control";
            // 
            // buttonResetTherm1
            // 
            this.buttonResetTherm1.Location = new System.Drawing.Point(341, 41);
            this.buttonResetTherm1.Name = "buttonResetTherm1";
            this.buttonResetTherm1.Size = new System.Drawing.Size(81, 23);
            this.buttonResetTherm1.TabIndex = 15;
            this.buttonResetTherm1.Text = "Reset Filter";
            this.buttonResetTherm1.UseVisualStyleBackColor = true;
            this.buttonResetTherm1.Click += new System.EventHandler(this.buttonResetTherm1_Click);
            // 
            // subscriberEditTherm1ShiftCurrent
            // 
            this.subscriberEditTherm1ShiftCurrent.AllowFocus = false;
            this.subscriberEditTherm1ShiftCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditTherm1ShiftCurrent.DataSetKey = "persistentData.publicData.regulation.filterTherm1.shift";
            this.subscriberEditTherm1ShiftCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditTherm1ShiftCurrent.Location = new System.Drawing.Point(250, 54);
            this.subscriberEditTherm1ShiftCurrent.Name = "subscriberEditTherm1ShiftCurrent";
            this.subscriberEditTherm1ShiftCurrent.ParsePrefix = false;
            this.subscriberEditTherm1ShiftCurrent.ReadOnlyDefault = false;
            this.subscriberEditTherm1ShiftCurrent.Size = new System.Drawing.Size(80, 20);
            this.subscriberEditTherm1ShiftCurrent.Subscribe = true;
            this.subscriberEditTherm1ShiftCurrent.TabIndex = 14;
            this.subscriberEditTherm1ShiftCurrent.TabStop = false;
            // 
            // subscriberEditTherm1TimeConstantCurrent
            // 
            this.subscriberEditTherm1TimeConstantCurrent.AllowFocus = false;
            this.subscriberEditTherm1TimeConstantCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditTherm1TimeConstantCurrent.DataSetKey = "persistentData.publicData.regulation.filterTherm1.timeConstant";
            this.subscriberEditTherm1TimeConstantCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditTherm1TimeConstantCurrent.Location = new System.Drawing.Point(250, 30);
            this.subscriberEditTherm1TimeConstantCurrent.Name = "subscriberEditTherm1TimeConstantCurrent";
            this.subscriberEditTherm1TimeConstantCurrent.ParsePrefix = false;
            this.subscriberEditTherm1TimeConstantCurrent.ReadOnlyDefault = false;
            this.subscriberEditTherm1TimeConstantCurrent.Size = new System.Drawing.Size(80, 20);
            this.subscriberEditTherm1TimeConstantCurrent.Subscribe = true;
            this.subscriberEditTherm1TimeConstantCurrent.TabIndex = 13;
            this.subscriberEditTherm1TimeConstantCurrent.TabStop = false;
            // 
            // buttonSetTherm1
            // 
            this.buttonSetTherm1.Location = new System.Drawing.Point(188, 39);
            this.buttonSetTherm1.Name = "buttonSetTherm1";
            this.buttonSetTherm1.Size = new System.Drawing.Size(42, 26);
            this.buttonSetTherm1.TabIndex = 12;
            this.buttonSetTherm1.Text = "->";
            this.buttonSetTherm1.Click += new System.EventHandler(this.buttonSetTherm1_Click);
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(13, 57);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(31, 13);
            this.label26.TabIndex = 11;
            this.label26.Text = "Shift:";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(13, 33);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(77, 13);
            this.label25.TabIndex = 10;
            this.label25.Text = "Time constant:";
            // 
            // subscriberEditTherm1Shift
            // 
            this.subscriberEditTherm1Shift.AllowFocus = false;
            this.subscriberEditTherm1Shift.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditTherm1Shift.DataSetKey = "persistentData.publicData.regulation.filterTherm1.shift";
            this.subscriberEditTherm1Shift.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEditTherm1Shift.Location = new System.Drawing.Point(91, 54);
            this.subscriberEditTherm1Shift.Name = "subscriberEditTherm1Shift";
            this.subscriberEditTherm1Shift.ParsePrefix = false;
            this.subscriberEditTherm1Shift.ReadOnlyDefault = false;
            this.subscriberEditTherm1Shift.Size = new System.Drawing.Size(80, 20);
            this.subscriberEditTherm1Shift.TabIndex = 9;
            this.subscriberEditTherm1Shift.TabStop = false;
            // 
            // subscriberEditTherm1TimeConstant
            // 
            this.subscriberEditTherm1TimeConstant.AllowFocus = false;
            this.subscriberEditTherm1TimeConstant.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditTherm1TimeConstant.DataSetKey = "persistentData.publicData.regulation.filterTherm1.timeConstant";
            this.subscriberEditTherm1TimeConstant.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEditTherm1TimeConstant.Location = new System.Drawing.Point(92, 30);
            this.subscriberEditTherm1TimeConstant.Name = "subscriberEditTherm1TimeConstant";
            this.subscriberEditTherm1TimeConstant.ParsePrefix = false;
            this.subscriberEditTherm1TimeConstant.ReadOnlyDefault = false;
            this.subscriberEditTherm1TimeConstant.Size = new System.Drawing.Size(80, 20);
            this.subscriberEditTherm1TimeConstant.TabIndex = 8;
            this.subscriberEditTherm1TimeConstant.TabStop = false;
            // 
            // HeaterSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(557, 721);
            this.Controls.Add(this.groupBoxTherm2);
            this.Controls.Add(this.groupBoxTherm1);
            this.Controls.Add(this.labelCourseHeaterPercent);
            this.Controls.Add(this.labelFineHeaterPercent);
            this.Controls.Add(this.labelCourseHeaterPercentCurrent);
            this.Controls.Add(this.editCourseHeaterCurrent);
            this.Controls.Add(this.labelCourseHeater);
            this.Controls.Add(this.labelFineHeater);
            this.Controls.Add(this.trackBarCourseHeater);
            this.Controls.Add(this.trackBarFineHeater);
            this.Controls.Add(this.checkboxUseAltADC);
            this.Controls.Add(this.labelFineHeaterPercentCurrent);
            this.Controls.Add(this.editFineHeaterCurrent);
            this.Controls.Add(this.setHeaterOutput);
            this.Controls.Add(this.labelCurrentTemp);
            this.Controls.Add(this.radioButtonPIDControl);
            this.Controls.Add(this.radioButtonManualControl);
            this.Controls.Add(this.subscriberLabelCurrentTemp);
            this.Controls.Add(this.checkBoxHighTemperatureEnable);
            this.Controls.Add(this.setHeaterPIDHigh);
            this.Controls.Add(this.groupBoxHighHeaterCurrent);
            this.Controls.Add(this.groupBoxHighHeater);
            this.Controls.Add(this.setHeaterPID);
            this.Controls.Add(this.groupBoxLowHeaterCurrent);
            this.Controls.Add(this.groupBoxLowHeater);
            this.Name = "HeaterSettingsForm";
            this.Text = "Heater Settings";
            this.groupBoxHighHeaterCurrent.ResumeLayout(false);
            this.groupBoxHighHeater.ResumeLayout(false);
            this.groupBoxLowHeaterCurrent.ResumeLayout(false);
            this.groupBoxLowHeater.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.trackBarCourseHeater)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarFineHeater)).EndInit();
            this.groupBoxTherm2.ResumeLayout(false);
            this.groupBoxTherm2.PerformLayout();
            this.groupBoxTherm1.ResumeLayout(false);
            this.groupBoxTherm1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox checkBoxHighTemperatureEnable;
        private System.Windows.Forms.Button setHeaterPIDHigh;
        private System.Windows.Forms.GroupBox groupBoxHighHeaterCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetpointHotCurrent;
        private System.Windows.Forms.Label labelHighSetpointCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editDHotCurrent;
        private System.Windows.Forms.Label labelHighDCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editIHotCurrent;
        private System.Windows.Forms.Label labelHighICurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editPHotCurrent;
        private System.Windows.Forms.Label labelHighPCurrent;
        private System.Windows.Forms.GroupBox groupBoxHighHeater;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetpointHot;
        private System.Windows.Forms.Label labelHighSetpoint;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editDHot;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editIHot;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editPHot;
        private System.Windows.Forms.Label labelHighD;
        private System.Windows.Forms.Label labelHighI;
        private System.Windows.Forms.Label labelHighP;
        private System.Windows.Forms.Button setHeaterPID;
        private System.Windows.Forms.GroupBox groupBoxLowHeaterCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetpointColdCurrent;
        private System.Windows.Forms.Label labelLowSetpointCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editDColdCurrent;
        private System.Windows.Forms.Label labelLowDCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editIColdCurrent;
        private System.Windows.Forms.Label labelLowICurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editPColdCurrent;
        private System.Windows.Forms.Label labelLowPCurrent;
        private System.Windows.Forms.GroupBox groupBoxLowHeater;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetpointCold;
        private System.Windows.Forms.Label labelLowSetpoint;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editDCold;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editICold;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editPCold;
        private System.Windows.Forms.Label labelLowD;
        private System.Windows.Forms.Label labelLowI;
        private System.Windows.Forms.Label labelLowP;
        private GaltaVan.LabAssistant.UI.SubscriberLabel subscriberLabelCurrentTemp;
        private System.Windows.Forms.RadioButton radioButtonManualControl;
        private System.Windows.Forms.RadioButton radioButtonPIDControl;
        private System.Windows.Forms.Label labelCurrentTemp;
        private System.Windows.Forms.Button setHeaterOutput;
        private System.Windows.Forms.Label labelFineHeaterPercentCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editFineHeaterCurrent;
        private System.Windows.Forms.CheckBox checkboxUseAltADC;
        private System.Windows.Forms.Label labelCourseHeaterPercent;
        private System.Windows.Forms.Label labelFineHeaterPercent;
        private System.Windows.Forms.Label labelCourseHeaterPercentCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editCourseHeaterCurrent;
        private System.Windows.Forms.Label labelCourseHeater;
        private System.Windows.Forms.Label labelFineHeater;
        private System.Windows.Forms.TrackBar trackBarCourseHeater;
        private System.Windows.Forms.TrackBar trackBarFineHeater;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editHighThresholdCurrent;
        private System.Windows.Forms.Label labelHighThresholdCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editHighThreshold;
        private System.Windows.Forms.Label labelHighThreshold;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editLowThresholdCurrent;
        private System.Windows.Forms.Label labelLowThresholdCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editLowThreshold;
        private System.Windows.Forms.Label labelLowThreshold;
        private System.Windows.Forms.GroupBox groupBoxTherm2;
        private System.Windows.Forms.Button buttonResetTherm2;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditTherm2ShiftCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditTherm2TimeConstantCurrent;
        private System.Windows.Forms.Button buttonSetTherm2;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.Label label28;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditTherm2Shift;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditTherm2TimeConstant;
        private System.Windows.Forms.GroupBox groupBoxTherm1;
        private System.Windows.Forms.Button buttonResetTherm1;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditTherm1ShiftCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditTherm1TimeConstantCurrent;
        private System.Windows.Forms.Button buttonSetTherm1;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.Label label25;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditTherm1Shift;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditTherm1TimeConstant;

    }
}
