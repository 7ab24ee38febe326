namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    partial class PeristalticManualControlPage
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.editOutput1 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.editOutput2 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label3 = new System.Windows.Forms.Label();
            this.editOutput3 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.buttonSetOverrides = new System.Windows.Forms.Button();
            this.groupManualOverride = new System.Windows.Forms.GroupBox();
            this.checkboxEnableManualOverride = new global::GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberGroup1 = new global::GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.label8 = new System.Windows.Forms.Label();
            this.editExplicitFlow = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.taggedRadioButton2 = new global::GaltaVan.UI.TaggedRadioButton();
            this.label7 = new System.Windows.Forms.Label();
            this.editReferenceRatio = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.radioTotalFlow = new global::GaltaVan.UI.TaggedRadioButton();
            this.buttonDefineReferenceFlow = new System.Windows.Forms.Button();
            this.subscriberGroup2 = new global::GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.label9 = new System.Windows.Forms.Label();
            this.subscriberEdit4 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.taggedRadioButton1 = new global::GaltaVan.UI.TaggedRadioButton();
            this.label10 = new System.Windows.Forms.Label();
            this.subscriberEdit5 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.taggedRadioButton3 = new global::GaltaVan.UI.TaggedRadioButton();
            this.subscriberGroup3 = new global::GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.label11 = new System.Windows.Forms.Label();
            this.subscriberEdit6 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.taggedRadioButton4 = new global::GaltaVan.UI.TaggedRadioButton();
            this.label12 = new System.Windows.Forms.Label();
            this.subscriberEdit7 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.taggedRadioButton5 = new global::GaltaVan.UI.TaggedRadioButton();
            this.groupCurrentManualOverride = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.subscriberEdit1 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEdit2 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label5 = new System.Windows.Forms.Label();
            this.subscriberEdit3 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label6 = new System.Windows.Forms.Label();
            this.subscriberGroup4 = new global::GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.label13 = new System.Windows.Forms.Label();
            this.subscriberEdit8 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.taggedRadioButton6 = new global::GaltaVan.UI.TaggedRadioButton();
            this.label14 = new System.Windows.Forms.Label();
            this.subscriberEdit9 = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.taggedRadioButton7 = new global::GaltaVan.UI.TaggedRadioButton();
            this.label15 = new System.Windows.Forms.Label();
            this.editCurrExplicitFlow = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.taggedRadioButton8 = new global::GaltaVan.UI.TaggedRadioButton();
            this.label16 = new System.Windows.Forms.Label();
            this.editCurrReferenceRatio = new global::GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.radioCurrTotalFlow = new global::GaltaVan.UI.TaggedRadioButton();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageManualControl = new System.Windows.Forms.TabPage();
            this.subscriberGroup5 = new global::GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.label17 = new System.Windows.Forms.Label();
            this.groupManualOverride.SuspendLayout();
            this.subscriberGroup1.SuspendLayout();
            this.subscriberGroup2.SuspendLayout();
            this.subscriberGroup3.SuspendLayout();
            this.groupCurrentManualOverride.SuspendLayout();
            this.subscriberGroup4.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tabPageManualControl.SuspendLayout();
            this.subscriberGroup5.SuspendLayout();
            this.SuspendLayout();
            // 
            // editOutput1
            // 
            this.editOutput1.DataSetKey = "volatileData.publicData.manualOverride.output1";
            this.editOutput1.EditFormat = "###.##";
            this.editOutput1.Format = "###";
            this.editOutput1.Location = new System.Drawing.Point(117, 19);
            this.editOutput1.Name = "editOutput1";
            this.editOutput1.ParsePrefix = false;
            this.editOutput1.ReadOnlyDefault = false;
            this.editOutput1.Size = new System.Drawing.Size(63, 20);
            this.editOutput1.TabIndex = 0;
            this.editOutput1.TabStop = false;
            this.editOutput1.WantedUnit = "%";
            this.editOutput1.Click += new System.EventHandler(this.subscriberEdit1_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Pump 1:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 49);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(46, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Pump 2:";
            // 
            // editOutput2
            // 
            this.editOutput2.DataSetKey = "volatileData.publicData.manualOverride.output2";
            this.editOutput2.EditFormat = "###.##";
            this.editOutput2.Format = "###";
            this.editOutput2.Location = new System.Drawing.Point(117, 45);
            this.editOutput2.Name = "editOutput2";
            this.editOutput2.ParsePrefix = false;
            this.editOutput2.ReadOnlyDefault = false;
            this.editOutput2.Size = new System.Drawing.Size(63, 20);
            this.editOutput2.TabIndex = 2;
            this.editOutput2.TabStop = false;
            this.editOutput2.WantedUnit = "%";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 75);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(46, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Pump 3:";
            // 
            // editOutput3
            // 
            this.editOutput3.DataSetKey = "volatileData.publicData.manualOverride.output3";
            this.editOutput3.EditFormat = "###.##";
            this.editOutput3.Format = "###";
            this.editOutput3.Location = new System.Drawing.Point(117, 71);
            this.editOutput3.Name = "editOutput3";
            this.editOutput3.ParsePrefix = false;
            this.editOutput3.ReadOnlyDefault = false;
            this.editOutput3.Size = new System.Drawing.Size(63, 20);
            this.editOutput3.TabIndex = 4;
            this.editOutput3.TabStop = false;
            this.editOutput3.WantedUnit = "%";
            // 
            // buttonSetOverrides
            // 
            this.buttonSetOverrides.Location = new System.Drawing.Point(251, 215);
            this.buttonSetOverrides.Name = "buttonSetOverrides";
            this.buttonSetOverrides.Size = new System.Drawing.Size(43, 23);
            this.buttonSetOverrides.TabIndex = 6;
            this.buttonSetOverrides.Text = "->";
            this.buttonSetOverrides.UseVisualStyleBackColor = true;
            this.buttonSetOverrides.Click += new System.EventHandler(this.buttonSetOverrides_Click);
            // 
            // groupManualOverride
            // 
            this.groupManualOverride.Controls.Add(this.label1);
            this.groupManualOverride.Controls.Add(this.editOutput1);
            this.groupManualOverride.Controls.Add(this.editOutput2);
            this.groupManualOverride.Controls.Add(this.label2);
            this.groupManualOverride.Controls.Add(this.editOutput3);
            this.groupManualOverride.Controls.Add(this.label3);
            this.groupManualOverride.Location = new System.Drawing.Point(11, 173);
            this.groupManualOverride.Name = "groupManualOverride";
            this.groupManualOverride.Size = new System.Drawing.Size(220, 106);
            this.groupManualOverride.TabIndex = 13;
            this.groupManualOverride.TabStop = false;
            // 
            // checkboxEnableManualOverride
            // 
            this.checkboxEnableManualOverride.AutoSize = true;
            this.checkboxEnableManualOverride.DataSetKey = "volatileData.publicData.manualOverride.enabled";
            this.checkboxEnableManualOverride.Location = new System.Drawing.Point(17, 171);
            this.checkboxEnableManualOverride.Name = "checkboxEnableManualOverride";
            this.checkboxEnableManualOverride.ReadOnlyDefault = false;
            this.checkboxEnableManualOverride.Size = new System.Drawing.Size(137, 17);
            this.checkboxEnableManualOverride.TabIndex = 17;
            this.checkboxEnableManualOverride.Text = "Enable manual override";
            this.checkboxEnableManualOverride.ThreeState = true;
            this.checkboxEnableManualOverride.CheckedChanged += new System.EventHandler(this.checkboxEnableManualOverride_CheckedChanged);
            // 
            // subscriberGroup1
            // 
            this.subscriberGroup1.Controls.Add(this.label8);
            this.subscriberGroup1.Controls.Add(this.editExplicitFlow);
            this.subscriberGroup1.Controls.Add(this.taggedRadioButton2);
            this.subscriberGroup1.Controls.Add(this.label7);
            this.subscriberGroup1.Controls.Add(this.editReferenceRatio);
            this.subscriberGroup1.Controls.Add(this.radioTotalFlow);
            this.subscriberGroup1.DataSetKey = "persistentData.publicData.mode.useReference";
            this.subscriberGroup1.Location = new System.Drawing.Point(11, 6);
            this.subscriberGroup1.Name = "subscriberGroup1";
            this.subscriberGroup1.ReadOnlyDefault = false;
            this.subscriberGroup1.Size = new System.Drawing.Size(220, 130);
            this.subscriberGroup1.TabIndex = 15;
            this.subscriberGroup1.TabStop = false;
            this.subscriberGroup1.Text = "Define reference flow";
            this.subscriberGroup1.Undefined = false;
            this.subscriberGroup1.Value = 0;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(34, 101);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(32, 13);
            this.label8.TabIndex = 19;
            this.label8.Text = "Flow:";
            // 
            // editExplicitFlow
            // 
            this.editExplicitFlow.DataSetKey = "persistentData.publicData.explicitReferenceMassFlow";
            this.editExplicitFlow.Format = "##";
            this.editExplicitFlow.Location = new System.Drawing.Point(118, 97);
            this.editExplicitFlow.Name = "editExplicitFlow";
            this.editExplicitFlow.ReadOnlyDefault = false;
            this.editExplicitFlow.Size = new System.Drawing.Size(66, 20);
            this.editExplicitFlow.TabIndex = 18;
            this.editExplicitFlow.TabStop = false;
            this.editExplicitFlow.UsePrefix = true;
            this.editExplicitFlow.WantedUnit = "l/h";
            this.editExplicitFlow.Click += new System.EventHandler(this.subscriberEdit5_Click);
            // 
            // taggedRadioButton2
            // 
            this.taggedRadioButton2.AutoCheck = false;
            this.taggedRadioButton2.AutoSize = true;
            this.taggedRadioButton2.Checked = true;
            this.taggedRadioButton2.Location = new System.Drawing.Point(6, 72);
            this.taggedRadioButton2.Name = "taggedRadioButton2";
            this.taggedRadioButton2.Readonly = false;
            this.taggedRadioButton2.Size = new System.Drawing.Size(80, 17);
            this.taggedRadioButton2.TabIndex = 17;
            this.taggedRadioButton2.TabStop = true;
            this.taggedRadioButton2.Tag = 0;
            this.taggedRadioButton2.Text = "Explicit flow";
            this.taggedRadioButton2.UseVisualStyleBackColor = true;
            this.taggedRadioButton2.CheckedChanged += new System.EventHandler(this.defineReferenceFlow_checkedChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(34, 46);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(67, 13);
            this.label7.TabIndex = 16;
            this.label7.Text = "Scale factor:";
            // 
            // editReferenceRatio
            // 
            this.editReferenceRatio.DataSetKey = "persistentData.publicData.mode.referenceRatio";
            this.editReferenceRatio.EditFormat = "#.00#";
            this.editReferenceRatio.Format = "#.00#";
            this.editReferenceRatio.Location = new System.Drawing.Point(118, 42);
            this.editReferenceRatio.Name = "editReferenceRatio";
            this.editReferenceRatio.ParsePrefix = false;
            this.editReferenceRatio.ReadOnlyDefault = false;
            this.editReferenceRatio.Size = new System.Drawing.Size(66, 20);
            this.editReferenceRatio.TabIndex = 16;
            this.editReferenceRatio.TabStop = false;
            this.editReferenceRatio.Click += new System.EventHandler(this.subscriberEdit4_Click);
            // 
            // radioTotalFlow
            // 
            this.radioTotalFlow.AutoCheck = false;
            this.radioTotalFlow.AutoSize = true;
            this.radioTotalFlow.Location = new System.Drawing.Point(9, 19);
            this.radioTotalFlow.Name = "radioTotalFlow";
            this.radioTotalFlow.Readonly = false;
            this.radioTotalFlow.Size = new System.Drawing.Size(71, 17);
            this.radioTotalFlow.TabIndex = 16;
            this.radioTotalFlow.TabStop = true;
            this.radioTotalFlow.Tag = 1;
            this.radioTotalFlow.Text = "Total flow";
            this.radioTotalFlow.UseVisualStyleBackColor = true;
            this.radioTotalFlow.CheckedChanged += new System.EventHandler(this.defineReferenceFlow_checkedChanged);
            // 
            // buttonDefineReferenceFlow
            // 
            this.buttonDefineReferenceFlow.Location = new System.Drawing.Point(251, 62);
            this.buttonDefineReferenceFlow.Name = "buttonDefineReferenceFlow";
            this.buttonDefineReferenceFlow.Size = new System.Drawing.Size(43, 23);
            this.buttonDefineReferenceFlow.TabIndex = 16;
            this.buttonDefineReferenceFlow.Text = "->";
            this.buttonDefineReferenceFlow.UseVisualStyleBackColor = true;
            this.buttonDefineReferenceFlow.Click += new System.EventHandler(this.buttonDefineReferenceFlow_Click);
            // 
            // subscriberGroup2
            // 
            this.subscriberGroup2.Controls.Add(this.label9);
            this.subscriberGroup2.Controls.Add(this.subscriberEdit4);
            this.subscriberGroup2.Controls.Add(this.taggedRadioButton1);
            this.subscriberGroup2.Controls.Add(this.label10);
            this.subscriberGroup2.Controls.Add(this.subscriberEdit5);
            this.subscriberGroup2.DataSetKey = null;
            this.subscriberGroup2.Location = new System.Drawing.Point(0, 0);
            this.subscriberGroup2.Name = "subscriberGroup2";
            this.subscriberGroup2.ReadOnlyDefault = false;
            this.subscriberGroup2.Size = new System.Drawing.Size(200, 100);
            this.subscriberGroup2.TabIndex = 0;
            this.subscriberGroup2.TabStop = false;
            this.subscriberGroup2.Undefined = false;
            this.subscriberGroup2.Value = 0;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(34, 101);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(32, 13);
            this.label9.TabIndex = 19;
            this.label9.Text = "Flow:";
            // 
            // subscriberEdit4
            // 
            this.subscriberEdit4.DataSetKey = "persistentData.publicData.mode.referenceRatio";
            this.subscriberEdit4.Format = "##";
            this.subscriberEdit4.Location = new System.Drawing.Point(118, 97);
            this.subscriberEdit4.Name = "subscriberEdit4";
            this.subscriberEdit4.ReadOnlyDefault = false;
            this.subscriberEdit4.Size = new System.Drawing.Size(66, 20);
            this.subscriberEdit4.TabIndex = 18;
            this.subscriberEdit4.TabStop = false;
            this.subscriberEdit4.UsePrefix = true;
            this.subscriberEdit4.WantedUnit = "l/h";
            this.subscriberEdit4.Click += new System.EventHandler(this.subscriberEdit5_Click);
            // 
            // taggedRadioButton1
            // 
            this.taggedRadioButton1.AutoCheck = false;
            this.taggedRadioButton1.AutoSize = true;
            this.taggedRadioButton1.Checked = true;
            this.taggedRadioButton1.Location = new System.Drawing.Point(6, 72);
            this.taggedRadioButton1.Name = "taggedRadioButton1";
            this.taggedRadioButton1.Readonly = false;
            this.taggedRadioButton1.Size = new System.Drawing.Size(80, 17);
            this.taggedRadioButton1.TabIndex = 17;
            this.taggedRadioButton1.TabStop = true;
            this.taggedRadioButton1.Tag = 0;
            this.taggedRadioButton1.Text = "Explicit flow";
            this.taggedRadioButton1.UseVisualStyleBackColor = true;
            this.taggedRadioButton1.CheckedChanged += new System.EventHandler(this.defineReferenceFlow_checkedChanged);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(34, 46);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(67, 13);
            this.label10.TabIndex = 16;
            this.label10.Text = "Scale factor:";
            // 
            // subscriberEdit5
            // 
            this.subscriberEdit5.DataSetKey = "persistentData.publicData.mode.referenceRatio";
            this.subscriberEdit5.EditFormat = "#.00#";
            this.subscriberEdit5.Format = "#.00#";
            this.subscriberEdit5.Location = new System.Drawing.Point(118, 42);
            this.subscriberEdit5.Name = "subscriberEdit5";
            this.subscriberEdit5.ParsePrefix = false;
            this.subscriberEdit5.ReadOnlyDefault = false;
            this.subscriberEdit5.Size = new System.Drawing.Size(66, 20);
            this.subscriberEdit5.TabIndex = 16;
            this.subscriberEdit5.TabStop = false;
            this.subscriberEdit5.Click += new System.EventHandler(this.subscriberEdit4_Click);
            // 
            // taggedRadioButton3
            // 
            this.taggedRadioButton3.AutoCheck = false;
            this.taggedRadioButton3.AutoSize = true;
            this.taggedRadioButton3.Location = new System.Drawing.Point(9, 19);
            this.taggedRadioButton3.Name = "taggedRadioButton3";
            this.taggedRadioButton3.Readonly = false;
            this.taggedRadioButton3.Size = new System.Drawing.Size(71, 17);
            this.taggedRadioButton3.TabIndex = 16;
            this.taggedRadioButton3.TabStop = true;
            this.taggedRadioButton3.Tag = 1;
            this.taggedRadioButton3.Text = "Total flow";
            this.taggedRadioButton3.UseVisualStyleBackColor = true;
            this.taggedRadioButton3.CheckedChanged += new System.EventHandler(this.defineReferenceFlow_checkedChanged);
            // 
            // subscriberGroup3
            // 
            this.subscriberGroup3.Controls.Add(this.label11);
            this.subscriberGroup3.Controls.Add(this.subscriberEdit6);
            this.subscriberGroup3.Controls.Add(this.taggedRadioButton4);
            this.subscriberGroup3.Controls.Add(this.label12);
            this.subscriberGroup3.Controls.Add(this.subscriberEdit7);
            this.subscriberGroup3.DataSetKey = null;
            this.subscriberGroup3.Location = new System.Drawing.Point(0, 0);
            this.subscriberGroup3.Name = "subscriberGroup3";
            this.subscriberGroup3.ReadOnlyDefault = false;
            this.subscriberGroup3.Size = new System.Drawing.Size(200, 100);
            this.subscriberGroup3.TabIndex = 0;
            this.subscriberGroup3.TabStop = false;
            this.subscriberGroup3.Undefined = false;
            this.subscriberGroup3.Value = 0;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(34, 101);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(32, 13);
            this.label11.TabIndex = 19;
            this.label11.Text = "Flow:";
            // 
            // subscriberEdit6
            // 
            this.subscriberEdit6.DataSetKey = "persistentData.publicData.mode.referenceRatio";
            this.subscriberEdit6.Format = "##";
            this.subscriberEdit6.Location = new System.Drawing.Point(118, 97);
            this.subscriberEdit6.Name = "subscriberEdit6";
            this.subscriberEdit6.ReadOnlyDefault = false;
            this.subscriberEdit6.Size = new System.Drawing.Size(66, 20);
            this.subscriberEdit6.TabIndex = 18;
            this.subscriberEdit6.TabStop = false;
            this.subscriberEdit6.UsePrefix = true;
            this.subscriberEdit6.WantedUnit = "l/h";
            this.subscriberEdit6.Click += new System.EventHandler(this.subscriberEdit5_Click);
            // 
            // taggedRadioButton4
            // 
            this.taggedRadioButton4.AutoCheck = false;
            this.taggedRadioButton4.AutoSize = true;
            this.taggedRadioButton4.Checked = true;
            this.taggedRadioButton4.Location = new System.Drawing.Point(6, 72);
            this.taggedRadioButton4.Name = "taggedRadioButton4";
            this.taggedRadioButton4.Readonly = false;
            this.taggedRadioButton4.Size = new System.Drawing.Size(80, 17);
            this.taggedRadioButton4.TabIndex = 17;
            this.taggedRadioButton4.TabStop = true;
            this.taggedRadioButton4.Tag = 0;
            this.taggedRadioButton4.Text = "Explicit flow";
            this.taggedRadioButton4.UseVisualStyleBackColor = true;
            this.taggedRadioButton4.CheckedChanged += new System.EventHandler(this.defineReferenceFlow_checkedChanged);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(34, 46);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(67, 13);
            this.label12.TabIndex = 16;
            this.label12.Text = "Scale factor:";
            // 
            // subscriberEdit7
            // 
            this.subscriberEdit7.DataSetKey = "persistentData.publicData.mode.referenceRatio";
            this.subscriberEdit7.EditFormat = "#.00#";
            this.subscriberEdit7.Format = "#.00#";
            this.subscriberEdit7.Location = new System.Drawing.Point(118, 42);
            this.subscriberEdit7.Name = "subscriberEdit7";
            this.subscriberEdit7.ParsePrefix = false;
            this.subscriberEdit7.ReadOnlyDefault = false;
            this.subscriberEdit7.Size = new System.Drawing.Size(66, 20);
            this.subscriberEdit7.TabIndex = 16;
            this.subscriberEdit7.TabStop = false;
            this.subscriberEdit7.Click += new System.EventHandler(this.subscriberEdit4_Click);
            // 
            // taggedRadioButton5
            // 
            this.taggedRadioButton5.AutoCheck = false;
            this.taggedRadioButton5.AutoSize = true;
            this.taggedRadioButton5.Location = new System.Drawing.Point(9, 19);
            this.taggedRadioButton5.Name = "taggedRadioButton5";
            this.taggedRadioButton5.Readonly = false;
            this.taggedRadioButton5.Size = new System.Drawing.Size(71, 17);
            this.taggedRadioButton5.TabIndex = 16;
            this.taggedRadioButton5.TabStop = true;
            this.taggedRadioButton5.Tag = 1;
            this.taggedRadioButton5.Text = "Total flow";
            this.taggedRadioButton5.UseVisualStyleBackColor = true;
            this.taggedRadioButton5.CheckedChanged += new System.EventHandler(this.defineReferenceFlow_checkedChanged);
            // 
            // groupCurrentManualOverride
            // 
            this.groupCurrentManualOverride.Controls.Add(this.label4);
            this.groupCurrentManualOverride.Controls.Add(this.subscriberEdit1);
            this.groupCurrentManualOverride.Controls.Add(this.subscriberEdit2);
            this.groupCurrentManualOverride.Controls.Add(this.label5);
            this.groupCurrentManualOverride.Controls.Add(this.subscriberEdit3);
            this.groupCurrentManualOverride.Controls.Add(this.label6);
            this.groupCurrentManualOverride.Location = new System.Drawing.Point(315, 173);
            this.groupCurrentManualOverride.Name = "groupCurrentManualOverride";
            this.groupCurrentManualOverride.Size = new System.Drawing.Size(220, 106);
            this.groupCurrentManualOverride.TabIndex = 17;
            this.groupCurrentManualOverride.TabStop = false;
            this.groupCurrentManualOverride.Text = "Current manual override";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 23);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(46, 13);
            this.label4.TabIndex = 1;
            this.label4.Text = "Pump 1:";
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.DataSetKey = "volatileData.publicData.manualOverride.output1";
            this.subscriberEdit1.EditFormat = "###.##";
            this.subscriberEdit1.Format = "###";
            this.subscriberEdit1.Location = new System.Drawing.Point(117, 19);
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.ParsePrefix = false;
            this.subscriberEdit1.ReadOnlyDefault = true;
            this.subscriberEdit1.Size = new System.Drawing.Size(63, 20);
            this.subscriberEdit1.Subscribe = true;
            this.subscriberEdit1.TabIndex = 0;
            this.subscriberEdit1.TabStop = false;
            this.subscriberEdit1.WantedUnit = "%";
            // 
            // subscriberEdit2
            // 
            this.subscriberEdit2.DataSetKey = "volatileData.publicData.manualOverride.output2";
            this.subscriberEdit2.EditFormat = "###.##";
            this.subscriberEdit2.Format = "###";
            this.subscriberEdit2.Location = new System.Drawing.Point(117, 45);
            this.subscriberEdit2.Name = "subscriberEdit2";
            this.subscriberEdit2.ParsePrefix = false;
            this.subscriberEdit2.ReadOnlyDefault = true;
            this.subscriberEdit2.Size = new System.Drawing.Size(63, 20);
            this.subscriberEdit2.Subscribe = true;
            this.subscriberEdit2.TabIndex = 2;
            this.subscriberEdit2.TabStop = false;
            this.subscriberEdit2.WantedUnit = "%";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 49);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(46, 13);
            this.label5.TabIndex = 3;
            this.label5.Text = "Pump 2:";
            // 
            // subscriberEdit3
            // 
            this.subscriberEdit3.DataSetKey = "volatileData.publicData.manualOverride.output3";
            this.subscriberEdit3.EditFormat = "###.##";
            this.subscriberEdit3.Format = "###";
            this.subscriberEdit3.Location = new System.Drawing.Point(117, 71);
            this.subscriberEdit3.Name = "subscriberEdit3";
            this.subscriberEdit3.ParsePrefix = false;
            this.subscriberEdit3.ReadOnlyDefault = true;
            this.subscriberEdit3.Size = new System.Drawing.Size(63, 20);
            this.subscriberEdit3.Subscribe = true;
            this.subscriberEdit3.TabIndex = 4;
            this.subscriberEdit3.TabStop = false;
            this.subscriberEdit3.WantedUnit = "%";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(6, 75);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(46, 13);
            this.label6.TabIndex = 5;
            this.label6.Text = "Pump 3:";
            // 
            // subscriberGroup4
            // 
            this.subscriberGroup4.Controls.Add(this.label13);
            this.subscriberGroup4.Controls.Add(this.subscriberEdit8);
            this.subscriberGroup4.Controls.Add(this.taggedRadioButton6);
            this.subscriberGroup4.Controls.Add(this.label14);
            this.subscriberGroup4.Controls.Add(this.subscriberEdit9);
            this.subscriberGroup4.DataSetKey = null;
            this.subscriberGroup4.Location = new System.Drawing.Point(0, 0);
            this.subscriberGroup4.Name = "subscriberGroup4";
            this.subscriberGroup4.ReadOnlyDefault = false;
            this.subscriberGroup4.Size = new System.Drawing.Size(200, 100);
            this.subscriberGroup4.TabIndex = 0;
            this.subscriberGroup4.TabStop = false;
            this.subscriberGroup4.Undefined = false;
            this.subscriberGroup4.Value = 0;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(34, 101);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(32, 13);
            this.label13.TabIndex = 19;
            this.label13.Text = "Flow:";
            // 
            // subscriberEdit8
            // 
            this.subscriberEdit8.DataSetKey = "persistentData.publicData.explicitReferenceMassFlow";
            this.subscriberEdit8.Format = "##";
            this.subscriberEdit8.Location = new System.Drawing.Point(118, 97);
            this.subscriberEdit8.Name = "subscriberEdit8";
            this.subscriberEdit8.ReadOnlyDefault = false;
            this.subscriberEdit8.Size = new System.Drawing.Size(66, 20);
            this.subscriberEdit8.TabIndex = 18;
            this.subscriberEdit8.TabStop = false;
            this.subscriberEdit8.UsePrefix = true;
            this.subscriberEdit8.WantedUnit = "l/h";
            this.subscriberEdit8.Click += new System.EventHandler(this.subscriberEdit5_Click);
            // 
            // taggedRadioButton6
            // 
            this.taggedRadioButton6.AutoCheck = false;
            this.taggedRadioButton6.AutoSize = true;
            this.taggedRadioButton6.Checked = true;
            this.taggedRadioButton6.Location = new System.Drawing.Point(6, 72);
            this.taggedRadioButton6.Name = "taggedRadioButton6";
            this.taggedRadioButton6.Readonly = false;
            this.taggedRadioButton6.Size = new System.Drawing.Size(80, 17);
            this.taggedRadioButton6.TabIndex = 17;
            this.taggedRadioButton6.TabStop = true;
            this.taggedRadioButton6.Tag = 0;
            this.taggedRadioButton6.Text = "Explicit flow";
            this.taggedRadioButton6.UseVisualStyleBackColor = true;
            this.taggedRadioButton6.CheckedChanged += new System.EventHandler(this.defineReferenceFlow_checkedChanged);
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(34, 46);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(67, 13);
            this.label14.TabIndex = 16;
            this.label14.Text = "Scale factor:";
            // 
            // subscriberEdit9
            // 
            this.subscriberEdit9.DataSetKey = "persistentData.publicData.mode.referenceRatio";
            this.subscriberEdit9.EditFormat = "#.00#";
            this.subscriberEdit9.Format = "#.00#";
            this.subscriberEdit9.Location = new System.Drawing.Point(118, 42);
            this.subscriberEdit9.Name = "subscriberEdit9";
            this.subscriberEdit9.ParsePrefix = false;
            this.subscriberEdit9.ReadOnlyDefault = false;
            this.subscriberEdit9.Size = new System.Drawing.Size(66, 20);
            this.subscriberEdit9.TabIndex = 16;
            this.subscriberEdit9.TabStop = false;
            this.subscriberEdit9.Click += new System.EventHandler(this.subscriberEdit4_Click);
            // 
            // taggedRadioButton7
            // 
            this.taggedRadioButton7.AutoCheck = false;
            this.taggedRadioButton7.AutoSize = true;
            this.taggedRadioButton7.Location = new System.Drawing.Point(9, 19);
            this.taggedRadioButton7.Name = "taggedRadioButton7";
            this.taggedRadioButton7.Readonly = false;
            this.taggedRadioButton7.Size = new System.Drawing.Size(71, 17);
            this.taggedRadioButton7.TabIndex = 16;
            this.taggedRadioButton7.TabStop = true;
            this.taggedRadioButton7.Tag = 1;
            this.taggedRadioButton7.Text = "Total flow";
            this.taggedRadioButton7.UseVisualStyleBackColor = true;
            this.taggedRadioButton7.CheckedChanged += new System.EventHandler(this.defineReferenceFlow_checkedChanged);
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(34, 101);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(32, 13);
            this.label15.TabIndex = 25;
            this.label15.Text = "Flow:";
            // 
            // editCurrExplicitFlow
            // 
            this.editCurrExplicitFlow.DataSetKey = "persistentData.publicData.explicitReferenceMassFlow";
            this.editCurrExplicitFlow.Format = "##";
            this.editCurrExplicitFlow.Location = new System.Drawing.Point(118, 97);
            this.editCurrExplicitFlow.Name = "editCurrExplicitFlow";
            this.editCurrExplicitFlow.ReadOnlyDefault = true;
            this.editCurrExplicitFlow.Size = new System.Drawing.Size(66, 20);
            this.editCurrExplicitFlow.Subscribe = true;
            this.editCurrExplicitFlow.TabIndex = 24;
            this.editCurrExplicitFlow.TabStop = false;
            this.editCurrExplicitFlow.UsePrefix = true;
            this.editCurrExplicitFlow.WantedUnit = "l/h";
            // 
            // taggedRadioButton8
            // 
            this.taggedRadioButton8.AutoCheck = false;
            this.taggedRadioButton8.AutoSize = true;
            this.taggedRadioButton8.Checked = true;
            this.taggedRadioButton8.Location = new System.Drawing.Point(6, 72);
            this.taggedRadioButton8.Name = "taggedRadioButton8";
            this.taggedRadioButton8.Readonly = false;
            this.taggedRadioButton8.Size = new System.Drawing.Size(80, 17);
            this.taggedRadioButton8.TabIndex = 23;
            this.taggedRadioButton8.TabStop = true;
            this.taggedRadioButton8.Tag = 0;
            this.taggedRadioButton8.Text = "Explicit flow";
            this.taggedRadioButton8.UseVisualStyleBackColor = true;
            this.taggedRadioButton8.CheckedChanged += new System.EventHandler(this.currentReferenceFlow_CheckedChanged);
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(34, 46);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(67, 13);
            this.label16.TabIndex = 20;
            this.label16.Text = "Scale factor:";
            // 
            // editCurrReferenceRatio
            // 
            this.editCurrReferenceRatio.DataSetKey = "persistentData.publicData.mode.referenceRatio";
            this.editCurrReferenceRatio.EditFormat = "#.00#";
            this.editCurrReferenceRatio.Format = "#.00#";
            this.editCurrReferenceRatio.Location = new System.Drawing.Point(118, 42);
            this.editCurrReferenceRatio.Name = "editCurrReferenceRatio";
            this.editCurrReferenceRatio.ParsePrefix = false;
            this.editCurrReferenceRatio.ReadOnlyDefault = true;
            this.editCurrReferenceRatio.Size = new System.Drawing.Size(66, 20);
            this.editCurrReferenceRatio.Subscribe = true;
            this.editCurrReferenceRatio.TabIndex = 21;
            this.editCurrReferenceRatio.TabStop = false;
            // 
            // radioCurrTotalFlow
            // 
            this.radioCurrTotalFlow.AutoCheck = false;
            this.radioCurrTotalFlow.AutoSize = true;
            this.radioCurrTotalFlow.Location = new System.Drawing.Point(9, 19);
            this.radioCurrTotalFlow.Name = "radioCurrTotalFlow";
            this.radioCurrTotalFlow.Readonly = false;
            this.radioCurrTotalFlow.Size = new System.Drawing.Size(71, 17);
            this.radioCurrTotalFlow.TabIndex = 22;
            this.radioCurrTotalFlow.TabStop = true;
            this.radioCurrTotalFlow.Tag = 1;
            this.radioCurrTotalFlow.Text = "Total flow";
            this.radioCurrTotalFlow.UseVisualStyleBackColor = true;
            this.radioCurrTotalFlow.CheckedChanged += new System.EventHandler(this.currentReferenceFlow_CheckedChanged);
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPageManualControl);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(801, 540);
            this.tabControl.TabIndex = 19;
            // 
            // tabPageManualControl
            // 
            this.tabPageManualControl.Controls.Add(this.label17);
            this.tabPageManualControl.Controls.Add(this.checkboxEnableManualOverride);
            this.tabPageManualControl.Controls.Add(this.subscriberGroup5);
            this.tabPageManualControl.Controls.Add(this.subscriberGroup1);
            this.tabPageManualControl.Controls.Add(this.buttonSetOverrides);
            this.tabPageManualControl.Controls.Add(this.groupCurrentManualOverride);
            this.tabPageManualControl.Controls.Add(this.groupManualOverride);
            this.tabPageManualControl.Controls.Add(this.buttonDefineReferenceFlow);
            this.tabPageManualControl.Location = new System.Drawing.Point(4, 22);
            this.tabPageManualControl.Name = "tabPageManualControl";
            this.tabPageManualControl.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageManualControl.Size = new System.Drawing.Size(793, 514);
            this.tabPageManualControl.TabIndex = 0;
            this.tabPageManualControl.Text = "Manual control";
            this.tabPageManualControl.UseVisualStyleBackColor = true;
            // 
            // subscriberGroup5
            // 
            this.subscriberGroup5.Controls.Add(this.label15);
            this.subscriberGroup5.Controls.Add(this.radioCurrTotalFlow);
            this.subscriberGroup5.Controls.Add(this.editCurrExplicitFlow);
            this.subscriberGroup5.Controls.Add(this.editCurrReferenceRatio);
            this.subscriberGroup5.Controls.Add(this.taggedRadioButton8);
            this.subscriberGroup5.Controls.Add(this.label16);
            this.subscriberGroup5.DataSetKey = "persistentData.publicData.mode.useReference";
            this.subscriberGroup5.Location = new System.Drawing.Point(315, 6);
            this.subscriberGroup5.Name = "subscriberGroup5";
            this.subscriberGroup5.ReadOnlyDefault = true;
            this.subscriberGroup5.Size = new System.Drawing.Size(220, 130);
            this.subscriberGroup5.Subscribe = true;
            this.subscriberGroup5.TabIndex = 19;
            this.subscriberGroup5.TabStop = false;
            this.subscriberGroup5.Text = "Current reference flow";
            this.subscriberGroup5.Undefined = false;
            this.subscriberGroup5.Value = 0;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(8, 155);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(560, 13);
            this.label17.TabIndex = 20;
            this.label17.Text = "Note that when manual control is enabled, you control the direction of the pump using the interface on the pump itself.";
            // 
            // PeristalticManualControlPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(801, 540);
            this.Controls.Add(this.tabControl);
            this.Name = "PeristalticManualControlPage";
            this.Text = "PeristalticManualControlPage";
            this.groupManualOverride.ResumeLayout(false);
            this.groupManualOverride.PerformLayout();
            this.subscriberGroup1.ResumeLayout(false);
            this.subscriberGroup1.PerformLayout();
            this.subscriberGroup2.ResumeLayout(false);
            this.subscriberGroup2.PerformLayout();
            this.subscriberGroup3.ResumeLayout(false);
            this.subscriberGroup3.PerformLayout();
            this.groupCurrentManualOverride.ResumeLayout(false);
            this.groupCurrentManualOverride.PerformLayout();
            this.subscriberGroup4.ResumeLayout(false);
            this.subscriberGroup4.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.tabPageManualControl.ResumeLayout(false);
            this.tabPageManualControl.PerformLayout();
            this.subscriberGroup5.ResumeLayout(false);
            this.subscriberGroup5.PerformLayout();
            this.ResumeLayout(false);

        }

        private global::GaltaVan.LabAssistant.UI.SubscriberEdit editOutput1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit editOutput2;
        private System.Windows.Forms.Label label3;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit editOutput3;
        private System.Windows.Forms.Button buttonSetOverrides;
        private System.Windows.Forms.GroupBox groupManualOverride;
        private global::GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup1;
        private global::GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
        private System.Windows.Forms.Label label7;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit editReferenceRatio;
        private global::GaltaVan.UI.TaggedRadioButton radioTotalFlow;
        private System.Windows.Forms.Label label8;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit editExplicitFlow;
        private System.Windows.Forms.Button buttonDefineReferenceFlow;
        private global::GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup2;
        private System.Windows.Forms.Label label9;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit4;
        private global::GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
        private System.Windows.Forms.Label label10;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit5;
        private global::GaltaVan.UI.TaggedRadioButton taggedRadioButton3;
        private global::GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup3;
        private System.Windows.Forms.Label label11;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit6;
        private global::GaltaVan.UI.TaggedRadioButton taggedRadioButton4;
        private System.Windows.Forms.Label label12;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit7;
        private global::GaltaVan.UI.TaggedRadioButton taggedRadioButton5;
        private global::GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxEnableManualOverride;
        private System.Windows.Forms.GroupBox groupCurrentManualOverride;
        private System.Windows.Forms.Label label4;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
        private System.Windows.Forms.Label label5;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit3;
        private System.Windows.Forms.Label label6;
        private global::GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup4;
        private System.Windows.Forms.Label label13;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit8;
        private global::GaltaVan.UI.TaggedRadioButton taggedRadioButton6;
        private System.Windows.Forms.Label label14;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit9;
        private global::GaltaVan.UI.TaggedRadioButton taggedRadioButton7;
        private System.Windows.Forms.Label label15;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit editCurrExplicitFlow;
        private global::GaltaVan.UI.TaggedRadioButton taggedRadioButton8;
        private System.Windows.Forms.Label label16;
        private global::GaltaVan.LabAssistant.UI.SubscriberEdit editCurrReferenceRatio;
        private global::GaltaVan.UI.TaggedRadioButton radioCurrTotalFlow;
        private System.Windows.Forms.TabPage tabPageManualControl;
        internal System.Windows.Forms.TabControl tabControl;
        private global::GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup5;
        private System.Windows.Forms.Label label17;
    }
}
