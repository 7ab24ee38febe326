namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    partial class PreThermostatForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit3;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit5;
        private System.Windows.Forms.Label label5;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editTargetTemperature;
        private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup1;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
        private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup2;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton3;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton4;
        private System.Windows.Forms.Button bnSetRegulation;
        private GaltaVan.UI.TaggedRadioButton radioManuallySet;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox1;
        private System.Windows.Forms.Label label1;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox2;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox3;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox4;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox5;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox6;
        private System.Windows.Forms.Button bnReset;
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
            this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.subscriberEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.bnSetRegulation = new System.Windows.Forms.Button();
            this.editTargetTemperature = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label5 = new System.Windows.Forms.Label();
            this.subscriberGroup1 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.radioManuallySet = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
            this.subscriberGroup2 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton3 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton4 = new GaltaVan.UI.TaggedRadioButton();
            this.subscriberCheckbox1 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.label1 = new System.Windows.Forms.Label();
            this.subscriberCheckbox2 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberCheckbox3 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberCheckbox4 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberCheckbox5 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberCheckbox6 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.bnReset = new System.Windows.Forms.Button();
            this.subscriberGroup1.SuspendLayout();
            this.subscriberGroup2.SuspendLayout();
            this.SuspendLayout();
            // 
            // subscriberEdit3
            // 
            this.subscriberEdit3.AllowFocus = false;
            this.subscriberEdit3.DataSetKey = "volatileData.publicData.prethermostatState.bathTemperature";
            this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Info;
            this.subscriberEdit3.ExtractValueUnit = false;
            this.subscriberEdit3.Format = "##.00";
            this.subscriberEdit3.Location = new System.Drawing.Point(116, 18);
            this.subscriberEdit3.Name = "subscriberEdit3";
            this.subscriberEdit3.ParsePrefix = false;
            this.subscriberEdit3.ParseRelativeTime = true;
            this.subscriberEdit3.ReadOnlyDefault = true;
            this.subscriberEdit3.Size = new System.Drawing.Size(72, 20);
            this.subscriberEdit3.Subscribe = true;
            this.subscriberEdit3.TabIndex = 0;
            this.subscriberEdit3.TabStop = false;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(8, 20);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(96, 14);
            this.label7.TabIndex = 3;
            this.label7.Text = "Bath temperature:";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(26, 72);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(146, 14);
            this.label8.TabIndex = 2;
            this.label8.Text = "Current target temperature:";
            // 
            // subscriberEdit5
            // 
            this.subscriberEdit5.AllowFocus = false;
            this.subscriberEdit5.DataSetKey = "volatileData.publicData.prethermostatState.targetTemperature";
            this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit5.Format = "#.00";
            this.subscriberEdit5.Location = new System.Drawing.Point(164, 70);
            this.subscriberEdit5.Name = "subscriberEdit5";
            this.subscriberEdit5.ReadOnlyDefault = true;
            this.subscriberEdit5.Size = new System.Drawing.Size(72, 20);
            this.subscriberEdit5.Subscribe = true;
            this.subscriberEdit5.TabIndex = 1;
            this.subscriberEdit5.TabStop = false;
            this.subscriberEdit5.UsePrefix = true;
            // 
            // bnSetRegulation
            // 
            this.bnSetRegulation.Location = new System.Drawing.Point(268, 98);
            this.bnSetRegulation.Name = "bnSetRegulation";
            this.bnSetRegulation.Size = new System.Drawing.Size(44, 26);
            this.bnSetRegulation.TabIndex = 4;
            this.bnSetRegulation.Text = "->";
            this.bnSetRegulation.Click += new System.EventHandler(this.bnSetRegulation_Click);
            // 
            // editTargetTemperature
            // 
            this.editTargetTemperature.AllowFocus = false;
            this.editTargetTemperature.DataSetKey = "volatileData.publicData.prethermostatState.targetTemperature";
            this.editTargetTemperature.EditFormat = "##.00";
            this.editTargetTemperature.Format = "#.00";
            this.editTargetTemperature.Location = new System.Drawing.Point(132, 70);
            this.editTargetTemperature.Name = "editTargetTemperature";
            this.editTargetTemperature.ParsePrefix = false;
            this.editTargetTemperature.ReadOnlyDefault = false;
            this.editTargetTemperature.Size = new System.Drawing.Size(72, 20);
            this.editTargetTemperature.TabIndex = 1;
            this.editTargetTemperature.TabStop = false;
            this.editTargetTemperature.TextChanged += new System.EventHandler(this.editTargetTemperature_TextChanged);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(26, 72);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(106, 14);
            this.label5.TabIndex = 2;
            this.label5.Text = "Target temperature:";
            // 
            // subscriberGroup1
            // 
            this.subscriberGroup1.Controls.Add(this.radioManuallySet);
            this.subscriberGroup1.Controls.Add(this.taggedRadioButton1);
            this.subscriberGroup1.Controls.Add(this.label5);
            this.subscriberGroup1.Controls.Add(this.editTargetTemperature);
            this.subscriberGroup1.DataSetKey = "persistentData.publicData.prethermostat.enableRegulation";
            this.subscriberGroup1.Location = new System.Drawing.Point(16, 56);
            this.subscriberGroup1.Name = "subscriberGroup1";
            this.subscriberGroup1.ReadOnlyDefault = false;
            this.subscriberGroup1.Size = new System.Drawing.Size(236, 102);
            this.subscriberGroup1.TabIndex = 5;
            this.subscriberGroup1.TabStop = false;
            this.subscriberGroup1.Text = "Set regulation";
            this.subscriberGroup1.Undefined = false;
            this.subscriberGroup1.Value = 0;
            // 
            // radioManuallySet
            // 
            this.radioManuallySet.AutoCheck = false;
            this.radioManuallySet.Checked = true;
            this.radioManuallySet.Location = new System.Drawing.Point(12, 44);
            this.radioManuallySet.Name = "radioManuallySet";
            this.radioManuallySet.Readonly = false;
            this.radioManuallySet.Size = new System.Drawing.Size(188, 24);
            this.radioManuallySet.TabIndex = 1;
            this.radioManuallySet.Tag = 0;
            this.radioManuallySet.Text = "Manually set target temperature";
            this.radioManuallySet.CheckedChanged += new System.EventHandler(this.radioManuallySet_CheckedChanged);
            // 
            // taggedRadioButton1
            // 
            this.taggedRadioButton1.AutoCheck = false;
            this.taggedRadioButton1.Location = new System.Drawing.Point(12, 20);
            this.taggedRadioButton1.Name = "taggedRadioButton1";
            this.taggedRadioButton1.Readonly = false;
            this.taggedRadioButton1.Size = new System.Drawing.Size(164, 24);
            this.taggedRadioButton1.TabIndex = 0;
            this.taggedRadioButton1.Tag = 1;
            this.taggedRadioButton1.Text = "Regulate target temperature";
            // 
            // subscriberGroup2
            // 
            this.subscriberGroup2.Controls.Add(this.taggedRadioButton3);
            this.subscriberGroup2.Controls.Add(this.taggedRadioButton4);
            this.subscriberGroup2.Controls.Add(this.subscriberEdit5);
            this.subscriberGroup2.Controls.Add(this.label8);
            this.subscriberGroup2.DataSetKey = "persistentData.publicData.prethermostat.enableRegulation";
            this.subscriberGroup2.Location = new System.Drawing.Point(326, 56);
            this.subscriberGroup2.Name = "subscriberGroup2";
            this.subscriberGroup2.ReadOnlyDefault = true;
            this.subscriberGroup2.Size = new System.Drawing.Size(270, 102);
            this.subscriberGroup2.Subscribe = true;
            this.subscriberGroup2.TabIndex = 6;
            this.subscriberGroup2.TabStop = false;
            this.subscriberGroup2.Text = "Current regulation";
            this.subscriberGroup2.Undefined = false;
            this.subscriberGroup2.Value = 0;
            // 
            // taggedRadioButton3
            // 
            this.taggedRadioButton3.AutoCheck = false;
            this.taggedRadioButton3.Checked = true;
            this.taggedRadioButton3.Location = new System.Drawing.Point(12, 44);
            this.taggedRadioButton3.Name = "taggedRadioButton3";
            this.taggedRadioButton3.Readonly = true;
            this.taggedRadioButton3.Size = new System.Drawing.Size(186, 24);
            this.taggedRadioButton3.TabIndex = 1;
            this.taggedRadioButton3.Tag = 0;
            this.taggedRadioButton3.Text = "Manually set target temperature";
            // 
            // taggedRadioButton4
            // 
            this.taggedRadioButton4.AutoCheck = false;
            this.taggedRadioButton4.Location = new System.Drawing.Point(12, 20);
            this.taggedRadioButton4.Name = "taggedRadioButton4";
            this.taggedRadioButton4.Readonly = true;
            this.taggedRadioButton4.Size = new System.Drawing.Size(164, 24);
            this.taggedRadioButton4.TabIndex = 0;
            this.taggedRadioButton4.Tag = 1;
            this.taggedRadioButton4.Text = "Regulate target temperature";
            // 
            // subscriberCheckbox1
            // 
            this.subscriberCheckbox1.AutoSize = true;
            this.subscriberCheckbox1.DataSetKey = "volatileData.publicData.prethermostatState.alarmCooling";
            this.subscriberCheckbox1.Location = new System.Drawing.Point(28, 197);
            this.subscriberCheckbox1.Name = "subscriberCheckbox1";
            this.subscriberCheckbox1.ReadOnlyDefault = true;
            this.subscriberCheckbox1.Size = new System.Drawing.Size(89, 17);
            this.subscriberCheckbox1.Subscribe = true;
            this.subscriberCheckbox1.TabIndex = 7;
            this.subscriberCheckbox1.Text = "Cooling alarm";
            this.subscriberCheckbox1.ThreeState = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 175);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(103, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Prethermostat status";
            // 
            // subscriberCheckbox2
            // 
            this.subscriberCheckbox2.AutoSize = true;
            this.subscriberCheckbox2.DataSetKey = "volatileData.publicData.prethermostatState.alarmOther";
            this.subscriberCheckbox2.Location = new System.Drawing.Point(28, 312);
            this.subscriberCheckbox2.Name = "subscriberCheckbox2";
            this.subscriberCheckbox2.ReadOnlyDefault = true;
            this.subscriberCheckbox2.Size = new System.Drawing.Size(76, 17);
            this.subscriberCheckbox2.Subscribe = true;
            this.subscriberCheckbox2.TabIndex = 9;
            this.subscriberCheckbox2.Text = "Other error";
            this.subscriberCheckbox2.ThreeState = true;
            // 
            // subscriberCheckbox3
            // 
            this.subscriberCheckbox3.AutoSize = true;
            this.subscriberCheckbox3.DataSetKey = "volatileData.publicData.prethermostatState.alarmMissing";
            this.subscriberCheckbox3.Location = new System.Drawing.Point(28, 289);
            this.subscriberCheckbox3.Name = "subscriberCheckbox3";
            this.subscriberCheckbox3.ReadOnlyDefault = true;
            this.subscriberCheckbox3.Size = new System.Drawing.Size(128, 17);
            this.subscriberCheckbox3.Subscribe = true;
            this.subscriberCheckbox3.TabIndex = 10;
            this.subscriberCheckbox3.Text = "Prethermostat missing";
            this.subscriberCheckbox3.ThreeState = true;
            // 
            // subscriberCheckbox4
            // 
            this.subscriberCheckbox4.AutoSize = true;
            this.subscriberCheckbox4.DataSetKey = "volatileData.publicData.prethermostatState.alarmOverTemperature";
            this.subscriberCheckbox4.Location = new System.Drawing.Point(28, 266);
            this.subscriberCheckbox4.Name = "subscriberCheckbox4";
            this.subscriberCheckbox4.ReadOnlyDefault = true;
            this.subscriberCheckbox4.Size = new System.Drawing.Size(127, 17);
            this.subscriberCheckbox4.Subscribe = true;
            this.subscriberCheckbox4.TabIndex = 11;
            this.subscriberCheckbox4.Text = "Temperature too high";
            this.subscriberCheckbox4.ThreeState = true;
            // 
            // subscriberCheckbox5
            // 
            this.subscriberCheckbox5.AutoSize = true;
            this.subscriberCheckbox5.DataSetKey = "volatileData.publicData.prethermostatState.alarmMotorOverload";
            this.subscriberCheckbox5.Location = new System.Drawing.Point(28, 243);
            this.subscriberCheckbox5.Name = "subscriberCheckbox5";
            this.subscriberCheckbox5.ReadOnlyDefault = true;
            this.subscriberCheckbox5.Size = new System.Drawing.Size(97, 17);
            this.subscriberCheckbox5.Subscribe = true;
            this.subscriberCheckbox5.TabIndex = 12;
            this.subscriberCheckbox5.Text = "Motor overload";
            this.subscriberCheckbox5.ThreeState = true;
            // 
            // subscriberCheckbox6
            // 
            this.subscriberCheckbox6.AutoSize = true;
            this.subscriberCheckbox6.DataSetKey = "volatileData.publicData.prethermostatState.alarmLiquidLevel";
            this.subscriberCheckbox6.Location = new System.Drawing.Point(28, 220);
            this.subscriberCheckbox6.Name = "subscriberCheckbox6";
            this.subscriberCheckbox6.ReadOnlyDefault = true;
            this.subscriberCheckbox6.Size = new System.Drawing.Size(107, 17);
            this.subscriberCheckbox6.Subscribe = true;
            this.subscriberCheckbox6.TabIndex = 13;
            this.subscriberCheckbox6.Text = "Liquid level alarm";
            this.subscriberCheckbox6.ThreeState = true;
            // 
            // bnReset
            // 
            this.bnReset.Location = new System.Drawing.Point(16, 349);
            this.bnReset.Name = "bnReset";
            this.bnReset.Size = new System.Drawing.Size(75, 23);
            this.bnReset.TabIndex = 14;
            this.bnReset.Text = "Reset";
            this.bnReset.UseVisualStyleBackColor = true;
            this.bnReset.Click += new System.EventHandler(this.bnReset_Click);
            // 
            // PreThermostatForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(644, 464);
            this.Controls.Add(this.bnReset);
            this.Controls.Add(this.subscriberCheckbox6);
            this.Controls.Add(this.subscriberCheckbox5);
            this.Controls.Add(this.subscriberCheckbox4);
            this.Controls.Add(this.subscriberCheckbox3);
            this.Controls.Add(this.subscriberCheckbox2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.subscriberCheckbox1);
            this.Controls.Add(this.subscriberGroup2);
            this.Controls.Add(this.subscriberGroup1);
            this.Controls.Add(this.bnSetRegulation);
            this.Controls.Add(this.subscriberEdit3);
            this.Controls.Add(this.label7);
            this.Name = "PreThermostatForm";
            this.Text = "PreThermostatForm";
            this.subscriberGroup1.ResumeLayout(false);
            this.subscriberGroup2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
