namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
    partial class CirculationPumpSettingsForm {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.labelPumpOutputPercentCurrent = new System.Windows.Forms.Label();
            this.subscriberEditPumpOutputCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelCurrentPumpOutput = new System.Windows.Forms.Label();
            this.setPumpOutput = new System.Windows.Forms.Button();
            this.labelPumpOutput = new System.Windows.Forms.Label();
            this.labelPumpOutputPercent = new System.Windows.Forms.Label();
            this.labelCurrentTemp = new System.Windows.Forms.Label();
            this.radioButtonPIDControl = new System.Windows.Forms.RadioButton();
            this.radioButtonManualControl = new System.Windows.Forms.RadioButton();
            this.subscriberLabelCurrentTemp = new GaltaVan.LabAssistant.UI.SubscriberLabel();
            this.subscriberEditPumpOutput = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.setPumpPID = new System.Windows.Forms.Button();
            this.groupBoxPumpCurrent = new System.Windows.Forms.GroupBox();
            this.editSetpointCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelSetpointCurrent = new System.Windows.Forms.Label();
            this.editDCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelDCurrent = new System.Windows.Forms.Label();
            this.editICurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelICurrent = new System.Windows.Forms.Label();
            this.editPCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelPCurrent = new System.Windows.Forms.Label();
            this.groupBoxPump = new System.Windows.Forms.GroupBox();
            this.editSetpoint = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelSetpoint = new System.Windows.Forms.Label();
            this.editD = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editI = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editP = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelD = new System.Windows.Forms.Label();
            this.labelI = new System.Windows.Forms.Label();
            this.labelP = new System.Windows.Forms.Label();
            this.checkboxOverflowPump = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.subscriberEditValveOutput = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.setValveOutput = new System.Windows.Forms.Button();
            this.subscriberEditValveOutputCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBoxPumpCurrent.SuspendLayout();
            this.groupBoxPump.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelPumpOutputPercentCurrent
            // 
            this.labelPumpOutputPercentCurrent.AutoSize = true;
            this.labelPumpOutputPercentCurrent.Location = new System.Drawing.Point(307, 74);
            this.labelPumpOutputPercentCurrent.Name = "labelPumpOutputPercentCurrent";
            this.labelPumpOutputPercentCurrent.Size = new System.Drawing.Size(15, 13);
            this.labelPumpOutputPercentCurrent.TabIndex = 11;
            this.labelPumpOutputPercentCurrent.Text = "%";
            // 
            // subscriberEditPumpOutputCurrent
            // 
            this.subscriberEditPumpOutputCurrent.AllowFocus = false;
            this.subscriberEditPumpOutputCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditPumpOutputCurrent.DataSetKey = "persistentData.publicData.regulation.pump.pumpdac";
            this.subscriberEditPumpOutputCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditPumpOutputCurrent.Location = new System.Drawing.Point(263, 70);
            this.subscriberEditPumpOutputCurrent.Name = "subscriberEditPumpOutputCurrent";
            this.subscriberEditPumpOutputCurrent.ParsePrefix = false;
            this.subscriberEditPumpOutputCurrent.ReadOnlyDefault = false;
            this.subscriberEditPumpOutputCurrent.Size = new System.Drawing.Size(42, 20);
            this.subscriberEditPumpOutputCurrent.Subscribe = true;
            this.subscriberEditPumpOutputCurrent.TabIndex = 10;
            this.subscriberEditPumpOutputCurrent.TabStop = false;
            // 
            // labelCurrentPumpOutput
            // 
            this.labelCurrentPumpOutput.AutoSize = true;
            this.labelCurrentPumpOutput.Location = new System.Drawing.Point(260, 55);
            this.labelCurrentPumpOutput.Name = "labelCurrentPumpOutput";
            this.labelCurrentPumpOutput.Size = new System.Drawing.Size(103, 13);
            this.labelCurrentPumpOutput.TabIndex = 9;
            this.labelCurrentPumpOutput.Text = "Current pump output";
            // 
            // setPumpOutput
            // 
            this.setPumpOutput.Location = new System.Drawing.Point(204, 67);
            this.setPumpOutput.Name = "setPumpOutput";
            this.setPumpOutput.Size = new System.Drawing.Size(42, 26);
            this.setPumpOutput.TabIndex = 8;
            this.setPumpOutput.Text = "->";
            this.setPumpOutput.Click += new System.EventHandler(this.setPumpOutput_Click);
            // 
            // labelPumpOutput
            // 
            this.labelPumpOutput.AutoSize = true;
            this.labelPumpOutput.Location = new System.Drawing.Point(55, 72);
            this.labelPumpOutput.Name = "labelPumpOutput";
            this.labelPumpOutput.Size = new System.Drawing.Size(70, 13);
            this.labelPumpOutput.TabIndex = 5;
            this.labelPumpOutput.Text = "Pump output:";
            // 
            // labelPumpOutputPercent
            // 
            this.labelPumpOutputPercent.AutoSize = true;
            this.labelPumpOutputPercent.Location = new System.Drawing.Point(176, 74);
            this.labelPumpOutputPercent.Name = "labelPumpOutputPercent";
            this.labelPumpOutputPercent.Size = new System.Drawing.Size(15, 13);
            this.labelPumpOutputPercent.TabIndex = 7;
            this.labelPumpOutputPercent.Text = "%";
            // 
            // labelCurrentTemp
            // 
            this.labelCurrentTemp.AutoSize = true;
            this.labelCurrentTemp.Location = new System.Drawing.Point(24, 17);
            this.labelCurrentTemp.Name = "labelCurrentTemp";
            this.labelCurrentTemp.Size = new System.Drawing.Size(107, 13);
            this.labelCurrentTemp.TabIndex = 2;
            this.labelCurrentTemp.Text = "Current Temperature:";
            // 
            // radioButtonPIDControl
            // 
            this.radioButtonPIDControl.AutoSize = true;
            this.radioButtonPIDControl.Location = new System.Drawing.Point(39, 103);
            this.radioButtonPIDControl.Name = "radioButtonPIDControl";
            this.radioButtonPIDControl.Size = new System.Drawing.Size(131, 17);
            this.radioButtonPIDControl.TabIndex = 12;
            this.radioButtonPIDControl.TabStop = true;
            this.radioButtonPIDControl.Text = "&PID control bath pump";
            this.radioButtonPIDControl.UseVisualStyleBackColor = true;
            this.radioButtonPIDControl.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // radioButtonManualControl
            // 
            this.radioButtonManualControl.AutoSize = true;
            this.radioButtonManualControl.Location = new System.Drawing.Point(39, 49);
            this.radioButtonManualControl.Name = "radioButtonManualControl";
            this.radioButtonManualControl.Size = new System.Drawing.Size(155, 17);
            this.radioButtonManualControl.TabIndex = 4;
            this.radioButtonManualControl.TabStop = true;
            this.radioButtonManualControl.Text = "&Manually control bath pump";
            this.radioButtonManualControl.UseVisualStyleBackColor = true;
            this.radioButtonManualControl.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // subscriberLabelCurrentTemp
            // 
            this.subscriberLabelCurrentTemp.AutoSize = true;
            this.subscriberLabelCurrentTemp.DataSetKey = "volatileData.publicData.stateData.bathTemperature";
            this.subscriberLabelCurrentTemp.DefaultPrefix = null;
            this.subscriberLabelCurrentTemp.Format = "#.00000";
            this.subscriberLabelCurrentTemp.Location = new System.Drawing.Point(136, 18);
            this.subscriberLabelCurrentTemp.Name = "subscriberLabelCurrentTemp";
            this.subscriberLabelCurrentTemp.Size = new System.Drawing.Size(58, 13);
            this.subscriberLabelCurrentTemp.Subscribe = true;
            this.subscriberLabelCurrentTemp.TabIndex = 3;
            this.subscriberLabelCurrentTemp.Text = "123.45679";
            this.subscriberLabelCurrentTemp.Undefined = false;
            this.subscriberLabelCurrentTemp.Value = 123.456789D;
            this.subscriberLabelCurrentTemp.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(((GaltaVan.LabAssistant.UI.ValueTransfer.DisplayName | GaltaVan.LabAssistant.UI.ValueTransfer.Undefined) 
            | GaltaVan.LabAssistant.UI.ValueTransfer.Value)));
            // 
            // subscriberEditPumpOutput
            // 
            this.subscriberEditPumpOutput.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditPumpOutput.DataSetKey = "persistentData.publicData.regulation.pump.pumpdac";
            this.subscriberEditPumpOutput.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEditPumpOutput.Location = new System.Drawing.Point(132, 70);
            this.subscriberEditPumpOutput.Name = "subscriberEditPumpOutput";
            this.subscriberEditPumpOutput.ParsePrefix = false;
            this.subscriberEditPumpOutput.ReadOnlyDefault = false;
            this.subscriberEditPumpOutput.Size = new System.Drawing.Size(42, 20);
            this.subscriberEditPumpOutput.TabIndex = 6;
            this.subscriberEditPumpOutput.TabStop = false;
            this.subscriberEditPumpOutput.TextChanged += new System.EventHandler(this.Output_TextChanged);
            // 
            // setPumpPID
            // 
            this.setPumpPID.Location = new System.Drawing.Point(204, 176);
            this.setPumpPID.Name = "setPumpPID";
            this.setPumpPID.Size = new System.Drawing.Size(42, 26);
            this.setPumpPID.TabIndex = 14;
            this.setPumpPID.Text = "->";
            this.setPumpPID.Click += new System.EventHandler(this.setPumpPID_Click);
            // 
            // groupBoxPumpCurrent
            // 
            this.groupBoxPumpCurrent.Controls.Add(this.editSetpointCurrent);
            this.groupBoxPumpCurrent.Controls.Add(this.labelSetpointCurrent);
            this.groupBoxPumpCurrent.Controls.Add(this.editDCurrent);
            this.groupBoxPumpCurrent.Controls.Add(this.labelDCurrent);
            this.groupBoxPumpCurrent.Controls.Add(this.editICurrent);
            this.groupBoxPumpCurrent.Controls.Add(this.labelICurrent);
            this.groupBoxPumpCurrent.Controls.Add(this.editPCurrent);
            this.groupBoxPumpCurrent.Controls.Add(this.labelPCurrent);
            this.groupBoxPumpCurrent.Location = new System.Drawing.Point(260, 126);
            this.groupBoxPumpCurrent.Name = "groupBoxPumpCurrent";
            this.groupBoxPumpCurrent.Size = new System.Drawing.Size(131, 116);
            this.groupBoxPumpCurrent.TabIndex = 15;
            this.groupBoxPumpCurrent.TabStop = false;
            this.groupBoxPumpCurrent.Text = "Current pump PID";
            // 
            // editSetpointCurrent
            // 
            this.editSetpointCurrent.AllowFocus = false;
            this.editSetpointCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editSetpointCurrent.DataSetKey = "persistentData.publicData.regulation.post.pump.setpoint";
            this.editSetpointCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editSetpointCurrent.Location = new System.Drawing.Point(64, 86);
            this.editSetpointCurrent.Name = "editSetpointCurrent";
            this.editSetpointCurrent.ParsePrefix = false;
            this.editSetpointCurrent.ReadOnlyDefault = false;
            this.editSetpointCurrent.Size = new System.Drawing.Size(45, 20);
            this.editSetpointCurrent.Subscribe = true;
            this.editSetpointCurrent.TabIndex = 7;
            this.editSetpointCurrent.TabStop = false;
            // 
            // labelSetpointCurrent
            // 
            this.labelSetpointCurrent.Location = new System.Drawing.Point(10, 88);
            this.labelSetpointCurrent.Name = "labelSetpointCurrent";
            this.labelSetpointCurrent.Size = new System.Drawing.Size(58, 14);
            this.labelSetpointCurrent.TabIndex = 6;
            this.labelSetpointCurrent.Text = "Set point:";
            // 
            // editDCurrent
            // 
            this.editDCurrent.AllowFocus = false;
            this.editDCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editDCurrent.DataSetKey = "persistentData.publicData.regulation.post.pump.PID.d";
            this.editDCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editDCurrent.Location = new System.Drawing.Point(64, 62);
            this.editDCurrent.Name = "editDCurrent";
            this.editDCurrent.ParsePrefix = false;
            this.editDCurrent.ReadOnlyDefault = false;
            this.editDCurrent.Size = new System.Drawing.Size(45, 20);
            this.editDCurrent.Subscribe = true;
            this.editDCurrent.TabIndex = 5;
            this.editDCurrent.TabStop = false;
            // 
            // labelDCurrent
            // 
            this.labelDCurrent.Location = new System.Drawing.Point(10, 66);
            this.labelDCurrent.Name = "labelDCurrent";
            this.labelDCurrent.Size = new System.Drawing.Size(20, 14);
            this.labelDCurrent.TabIndex = 4;
            this.labelDCurrent.Text = "D:";
            // 
            // editICurrent
            // 
            this.editICurrent.AllowFocus = false;
            this.editICurrent.BackColor = System.Drawing.Color.Transparent;
            this.editICurrent.DataSetKey = "persistentData.publicData.regulation.post.pump.PID.i";
            this.editICurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editICurrent.Location = new System.Drawing.Point(64, 40);
            this.editICurrent.Name = "editICurrent";
            this.editICurrent.ParsePrefix = false;
            this.editICurrent.ReadOnlyDefault = false;
            this.editICurrent.Size = new System.Drawing.Size(45, 20);
            this.editICurrent.Subscribe = true;
            this.editICurrent.TabIndex = 3;
            this.editICurrent.TabStop = false;
            // 
            // labelICurrent
            // 
            this.labelICurrent.Location = new System.Drawing.Point(10, 42);
            this.labelICurrent.Name = "labelICurrent";
            this.labelICurrent.Size = new System.Drawing.Size(18, 14);
            this.labelICurrent.TabIndex = 2;
            this.labelICurrent.Text = "I:";
            // 
            // editPCurrent
            // 
            this.editPCurrent.AllowFocus = false;
            this.editPCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editPCurrent.DataSetKey = "persistentData.publicData.regulation.post.pump.PID.p";
            this.editPCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.editPCurrent.Location = new System.Drawing.Point(64, 18);
            this.editPCurrent.Name = "editPCurrent";
            this.editPCurrent.ParsePrefix = false;
            this.editPCurrent.ReadOnlyDefault = false;
            this.editPCurrent.Size = new System.Drawing.Size(45, 20);
            this.editPCurrent.Subscribe = true;
            this.editPCurrent.TabIndex = 1;
            this.editPCurrent.TabStop = false;
            // 
            // labelPCurrent
            // 
            this.labelPCurrent.Location = new System.Drawing.Point(10, 20);
            this.labelPCurrent.Name = "labelPCurrent";
            this.labelPCurrent.Size = new System.Drawing.Size(18, 14);
            this.labelPCurrent.TabIndex = 0;
            this.labelPCurrent.Text = "P:";
            // 
            // groupBoxPump
            // 
            this.groupBoxPump.Controls.Add(this.editSetpoint);
            this.groupBoxPump.Controls.Add(this.labelSetpoint);
            this.groupBoxPump.Controls.Add(this.editD);
            this.groupBoxPump.Controls.Add(this.editI);
            this.groupBoxPump.Controls.Add(this.editP);
            this.groupBoxPump.Controls.Add(this.labelD);
            this.groupBoxPump.Controls.Add(this.labelI);
            this.groupBoxPump.Controls.Add(this.labelP);
            this.groupBoxPump.Location = new System.Drawing.Point(57, 126);
            this.groupBoxPump.Name = "groupBoxPump";
            this.groupBoxPump.Size = new System.Drawing.Size(134, 114);
            this.groupBoxPump.TabIndex = 13;
            this.groupBoxPump.TabStop = false;
            this.groupBoxPump.Text = "Pump PID";
            // 
            // editSetpoint
            // 
            this.editSetpoint.AllowFocus = false;
            this.editSetpoint.BackColor = System.Drawing.Color.Transparent;
            this.editSetpoint.DataSetKey = "persistentData.publicData.regulation.post.pump.setpoint";
            this.editSetpoint.EditColor = System.Drawing.SystemColors.Window;
            this.editSetpoint.Location = new System.Drawing.Point(64, 86);
            this.editSetpoint.Name = "editSetpoint";
            this.editSetpoint.ParsePrefix = false;
            this.editSetpoint.ReadOnlyDefault = false;
            this.editSetpoint.Size = new System.Drawing.Size(45, 20);
            this.editSetpoint.TabIndex = 7;
            this.editSetpoint.TabStop = false;
            this.editSetpoint.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // labelSetpoint
            // 
            this.labelSetpoint.Location = new System.Drawing.Point(10, 88);
            this.labelSetpoint.Name = "labelSetpoint";
            this.labelSetpoint.Size = new System.Drawing.Size(63, 14);
            this.labelSetpoint.TabIndex = 6;
            this.labelSetpoint.Text = "Set point:";
            // 
            // editD
            // 
            this.editD.AllowFocus = false;
            this.editD.BackColor = System.Drawing.Color.Transparent;
            this.editD.DataSetKey = "persistentData.publicData.regulation.post.pump.PID.d";
            this.editD.EditColor = System.Drawing.SystemColors.Window;
            this.editD.Location = new System.Drawing.Point(64, 62);
            this.editD.Name = "editD";
            this.editD.ParsePrefix = false;
            this.editD.ReadOnlyDefault = false;
            this.editD.Size = new System.Drawing.Size(45, 20);
            this.editD.TabIndex = 5;
            this.editD.TabStop = false;
            this.editD.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // editI
            // 
            this.editI.AllowFocus = false;
            this.editI.BackColor = System.Drawing.Color.Transparent;
            this.editI.DataSetKey = "persistentData.publicData.regulation.post.pump.PID.i";
            this.editI.EditColor = System.Drawing.SystemColors.Window;
            this.editI.Location = new System.Drawing.Point(64, 40);
            this.editI.Name = "editI";
            this.editI.ParsePrefix = false;
            this.editI.ReadOnlyDefault = false;
            this.editI.Size = new System.Drawing.Size(45, 20);
            this.editI.TabIndex = 3;
            this.editI.TabStop = false;
            this.editI.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // editP
            // 
            this.editP.AllowFocus = false;
            this.editP.BackColor = System.Drawing.Color.Transparent;
            this.editP.DataSetKey = "persistentData.publicData.regulation.post.pump.PID.p";
            this.editP.EditColor = System.Drawing.SystemColors.Window;
            this.editP.Location = new System.Drawing.Point(64, 18);
            this.editP.Name = "editP";
            this.editP.ParsePrefix = false;
            this.editP.ReadOnlyDefault = false;
            this.editP.Size = new System.Drawing.Size(45, 20);
            this.editP.TabIndex = 1;
            this.editP.TabStop = false;
            this.editP.TextChanged += new System.EventHandler(this.PID_TextChanged);
            // 
            // labelD
            // 
            this.labelD.Location = new System.Drawing.Point(10, 66);
            this.labelD.Name = "labelD";
            this.labelD.Size = new System.Drawing.Size(20, 14);
            this.labelD.TabIndex = 4;
            this.labelD.Text = "D:";
            // 
            // labelI
            // 
            this.labelI.Location = new System.Drawing.Point(10, 42);
            this.labelI.Name = "labelI";
            this.labelI.Size = new System.Drawing.Size(18, 14);
            this.labelI.TabIndex = 2;
            this.labelI.Text = "I:";
            // 
            // labelP
            // 
            this.labelP.Location = new System.Drawing.Point(10, 20);
            this.labelP.Name = "labelP";
            this.labelP.Size = new System.Drawing.Size(18, 14);
            this.labelP.TabIndex = 0;
            this.labelP.Text = "P:";
            // 
            // checkboxOverflowPump
            // 
            this.checkboxOverflowPump.AutoSize = true;
            this.checkboxOverflowPump.Location = new System.Drawing.Point(39, 258);
            this.checkboxOverflowPump.Name = "checkboxOverflowPump";
            this.checkboxOverflowPump.Size = new System.Drawing.Size(135, 17);
            this.checkboxOverflowPump.TabIndex = 16;
            this.checkboxOverflowPump.Text = "Turn on &overflow pump";
            this.checkboxOverflowPump.CheckedChanged += new System.EventHandler(this.checkboxOverflowPump_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(39, 288);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(345, 13);
            this.label1.TabIndex = 17;
            this.label1.Text = "Set the valve output (0% is completely closed, 100% is completely open)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(55, 311);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(70, 13);
            this.label2.TabIndex = 18;
            this.label2.Text = "Valve output:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(260, 311);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(106, 13);
            this.label3.TabIndex = 22;
            this.label3.Text = "Current valve output:";
            // 
            // subscriberEditValveOutput
            // 
            this.subscriberEditValveOutput.AllowFocus = false;
            this.subscriberEditValveOutput.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditValveOutput.DataSetKey = "persistentData.publicData.regulation.pump.valvedac";
            this.subscriberEditValveOutput.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEditValveOutput.Location = new System.Drawing.Point(126, 310);
            this.subscriberEditValveOutput.Name = "subscriberEditValveOutput";
            this.subscriberEditValveOutput.ParsePrefix = false;
            this.subscriberEditValveOutput.ReadOnlyDefault = false;
            this.subscriberEditValveOutput.Size = new System.Drawing.Size(45, 20);
            this.subscriberEditValveOutput.TabIndex = 19;
            this.subscriberEditValveOutput.TabStop = false;
            this.subscriberEditValveOutput.TextChanged += new System.EventHandler(this.Output_TextChanged);
            // 
            // setValveOutput
            // 
            this.setValveOutput.Location = new System.Drawing.Point(204, 307);
            this.setValveOutput.Name = "setValveOutput";
            this.setValveOutput.Size = new System.Drawing.Size(42, 26);
            this.setValveOutput.TabIndex = 21;
            this.setValveOutput.Text = "->";
            this.setValveOutput.Click += new System.EventHandler(this.setValveOutput_Click);
            // 
            // subscriberEditValveOutputCurrent
            // 
            this.subscriberEditValveOutputCurrent.AllowFocus = false;
            this.subscriberEditValveOutputCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditValveOutputCurrent.DataSetKey = "persistentData.publicData.regulation.pump.valvedac";
            this.subscriberEditValveOutputCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditValveOutputCurrent.Location = new System.Drawing.Point(366, 310);
            this.subscriberEditValveOutputCurrent.Name = "subscriberEditValveOutputCurrent";
            this.subscriberEditValveOutputCurrent.ParsePrefix = false;
            this.subscriberEditValveOutputCurrent.ReadOnlyDefault = false;
            this.subscriberEditValveOutputCurrent.Size = new System.Drawing.Size(45, 20);
            this.subscriberEditValveOutputCurrent.Subscribe = true;
            this.subscriberEditValveOutputCurrent.TabIndex = 23;
            this.subscriberEditValveOutputCurrent.TabStop = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(171, 314);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(15, 13);
            this.label4.TabIndex = 20;
            this.label4.Text = "%";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(412, 313);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(15, 13);
            this.label5.TabIndex = 24;
            this.label5.Text = "%";
            // 
            // CirculationPumpSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(455, 386);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.subscriberEditValveOutputCurrent);
            this.Controls.Add(this.setValveOutput);
            this.Controls.Add(this.subscriberEditValveOutput);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.checkboxOverflowPump);
            this.Controls.Add(this.labelPumpOutputPercentCurrent);
            this.Controls.Add(this.subscriberEditPumpOutputCurrent);
            this.Controls.Add(this.labelCurrentPumpOutput);
            this.Controls.Add(this.setPumpOutput);
            this.Controls.Add(this.labelPumpOutput);
            this.Controls.Add(this.labelPumpOutputPercent);
            this.Controls.Add(this.labelCurrentTemp);
            this.Controls.Add(this.radioButtonPIDControl);
            this.Controls.Add(this.radioButtonManualControl);
            this.Controls.Add(this.subscriberLabelCurrentTemp);
            this.Controls.Add(this.subscriberEditPumpOutput);
            this.Controls.Add(this.setPumpPID);
            this.Controls.Add(this.groupBoxPumpCurrent);
            this.Controls.Add(this.groupBoxPump);
            this.Name = "CirculationPumpSettingsForm";
            this.Text = "Circulation Pump Settings";
            this.groupBoxPumpCurrent.ResumeLayout(false);
            this.groupBoxPump.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelPumpOutputPercentCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditPumpOutputCurrent;
        private System.Windows.Forms.Label labelCurrentPumpOutput;
        private System.Windows.Forms.Button setPumpOutput;
        private System.Windows.Forms.Label labelPumpOutput;
        private System.Windows.Forms.Label labelPumpOutputPercent;
        private System.Windows.Forms.Label labelCurrentTemp;
        private System.Windows.Forms.RadioButton radioButtonPIDControl;
        private System.Windows.Forms.RadioButton radioButtonManualControl;
        private GaltaVan.LabAssistant.UI.SubscriberLabel subscriberLabelCurrentTemp;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditPumpOutput;
        private System.Windows.Forms.Button setPumpPID;
        private System.Windows.Forms.GroupBox groupBoxPumpCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetpointCurrent;
        private System.Windows.Forms.Label labelSetpointCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editDCurrent;
        private System.Windows.Forms.Label labelDCurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editICurrent;
        private System.Windows.Forms.Label labelICurrent;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editPCurrent;
        private System.Windows.Forms.Label labelPCurrent;
        private System.Windows.Forms.GroupBox groupBoxPump;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetpoint;
        private System.Windows.Forms.Label labelSetpoint;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editD;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editI;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editP;
        private System.Windows.Forms.Label labelD;
        private System.Windows.Forms.Label labelI;
        private System.Windows.Forms.Label labelP;
        private System.Windows.Forms.CheckBox checkboxOverflowPump;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditValveOutput;
        private System.Windows.Forms.Button setValveOutput;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditValveOutputCurrent;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
    }
}
