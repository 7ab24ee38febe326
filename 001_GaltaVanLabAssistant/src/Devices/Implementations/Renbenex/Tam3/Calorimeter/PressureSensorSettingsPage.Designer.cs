namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
    partial class PressureSensorSettingsPage {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing ) {
            if( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.buttonSetPressureSensor = new System.Windows.Forms.Button();
            this.groupBox37 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberCheckbox2 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.groupBoxPressureSensor = new System.Windows.Forms.GroupBox();
            this.editOneBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editZeroBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.checkboxPressureSensor = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.buttonSetAmpoulePressureSensor = new System.Windows.Forms.Button();
            this.groupBoxCurrentAmpouleSensorData = new System.Windows.Forms.GroupBox();
            this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEdit4 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.groupBoxSetAmpoulePressureSensorData = new System.Windows.Forms.GroupBox();
            this.editAmpouleOneBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editAmpouleZeroBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.checkBoxAmpoulePressureSensor = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberCheckbox3 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.buttonCalibrateCalorimeterPressure = new System.Windows.Forms.Button();
            this.buttonCalibrateAmpoulePressure = new System.Windows.Forms.Button();
            this.labelPressureInfoData = new System.Windows.Forms.Label();
            this.labelPressureInfo = new System.Windows.Forms.Label();
            this.lblFitFunction = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel3 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel5 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel6 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel7 = new GaltaVan.UI.RichTextLabel();
            this.labelAmpoulePressureInfoData = new System.Windows.Forms.Label();
            this.labelAmpoulePressureInfo = new System.Windows.Forms.Label();
            this.groupBox37.SuspendLayout();
            this.groupBoxPressureSensor.SuspendLayout();
            this.groupBoxCurrentAmpouleSensorData.SuspendLayout();
            this.groupBoxSetAmpoulePressureSensorData.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonSetPressureSensor
            // 
            this.buttonSetPressureSensor.Location = new System.Drawing.Point( 278, 42 );
            this.buttonSetPressureSensor.Name = "buttonSetPressureSensor";
            this.buttonSetPressureSensor.Size = new System.Drawing.Size( 36, 26 );
            this.buttonSetPressureSensor.TabIndex = 48;
            this.buttonSetPressureSensor.Text = "->";
            this.buttonSetPressureSensor.Click += new System.EventHandler( this.buttonSetPressureSensor_Click );
            // 
            // groupBox37
            // 
            this.groupBox37.Controls.Add( this.richTextLabel2 );
            this.groupBox37.Controls.Add( this.richTextLabel3 );
            this.groupBox37.Controls.Add( this.labelPressureInfoData );
            this.groupBox37.Controls.Add( this.labelPressureInfo );
            this.groupBox37.Controls.Add( this.subscriberEdit1 );
            this.groupBox37.Controls.Add( this.subscriberEdit2 );
            this.groupBox37.Location = new System.Drawing.Point( 338, 12 );
            this.groupBox37.Name = "groupBox37";
            this.groupBox37.Size = new System.Drawing.Size( 284, 119 );
            this.groupBox37.TabIndex = 47;
            this.groupBox37.TabStop = false;
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit1.DataSetKey = "persistentData.publicData.pressureSensor.uOneBar";
            this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit1.Location = new System.Drawing.Point( 114, 44 );
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.ParsePrefix = false;
            this.subscriberEdit1.ReadOnlyDefault = true;
            this.subscriberEdit1.Size = new System.Drawing.Size( 70, 20 );
            this.subscriberEdit1.Subscribe = true;
            this.subscriberEdit1.TabIndex = 52;
            this.subscriberEdit1.TabStop = false;
            this.subscriberEdit1.WantedUnit = "V";
            // 
            // subscriberEdit2
            // 
            this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit2.DataSetKey = "persistentData.publicData.pressureSensor.uZeroBar";
            this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit2.Location = new System.Drawing.Point( 114, 20 );
            this.subscriberEdit2.Name = "subscriberEdit2";
            this.subscriberEdit2.ParsePrefix = false;
            this.subscriberEdit2.ReadOnlyDefault = true;
            this.subscriberEdit2.Size = new System.Drawing.Size( 70, 20 );
            this.subscriberEdit2.Subscribe = true;
            this.subscriberEdit2.TabIndex = 51;
            this.subscriberEdit2.TabStop = false;
            this.subscriberEdit2.WantedUnit = "V";
            // 
            // subscriberCheckbox2
            // 
            this.subscriberCheckbox2.AutoSize = true;
            this.subscriberCheckbox2.DataSetKey = "persistentData.publicData.pressureSensor.hasSensor";
            this.subscriberCheckbox2.Location = new System.Drawing.Point( 349, 10 );
            this.subscriberCheckbox2.Name = "subscriberCheckbox2";
            this.subscriberCheckbox2.ReadOnlyDefault = true;
            this.subscriberCheckbox2.Size = new System.Drawing.Size( 176, 17 );
            this.subscriberCheckbox2.Subscribe = true;
            this.subscriberCheckbox2.TabIndex = 22;
            this.subscriberCheckbox2.Text = "Has calorimeter pressure sensor";
            this.subscriberCheckbox2.ThreeState = true;
            // 
            // groupBoxPressureSensor
            // 
            this.groupBoxPressureSensor.Controls.Add( this.richTextLabel1 );
            this.groupBoxPressureSensor.Controls.Add( this.lblFitFunction );
            this.groupBoxPressureSensor.Controls.Add( this.editOneBar );
            this.groupBoxPressureSensor.Controls.Add( this.editZeroBar );
            this.groupBoxPressureSensor.Location = new System.Drawing.Point( 12, 12 );
            this.groupBoxPressureSensor.Name = "groupBoxPressureSensor";
            this.groupBoxPressureSensor.Size = new System.Drawing.Size( 246, 79 );
            this.groupBoxPressureSensor.TabIndex = 46;
            this.groupBoxPressureSensor.TabStop = false;
            // 
            // editOneBar
            // 
            this.editOneBar.BackColor = System.Drawing.Color.Transparent;
            this.editOneBar.DataSetKey = "persistentData.publicData.pressureSensor.uOneBar";
            this.editOneBar.EditColor = System.Drawing.SystemColors.Window;
            this.editOneBar.Location = new System.Drawing.Point( 114, 44 );
            this.editOneBar.Name = "editOneBar";
            this.editOneBar.ParsePrefix = false;
            this.editOneBar.ReadOnlyDefault = false;
            this.editOneBar.Size = new System.Drawing.Size( 70, 20 );
            this.editOneBar.TabIndex = 18;
            this.editOneBar.TabStop = false;
            this.editOneBar.WantedUnit = "V";
            // 
            // editZeroBar
            // 
            this.editZeroBar.BackColor = System.Drawing.Color.Transparent;
            this.editZeroBar.DataSetKey = "persistentData.publicData.pressureSensor.uZeroBar";
            this.editZeroBar.EditColor = System.Drawing.SystemColors.Window;
            this.editZeroBar.Location = new System.Drawing.Point( 114, 20 );
            this.editZeroBar.Name = "editZeroBar";
            this.editZeroBar.ParsePrefix = false;
            this.editZeroBar.ReadOnlyDefault = false;
            this.editZeroBar.Size = new System.Drawing.Size( 70, 20 );
            this.editZeroBar.TabIndex = 16;
            this.editZeroBar.TabStop = false;
            this.editZeroBar.WantedUnit = "V";
            // 
            // checkboxPressureSensor
            // 
            this.checkboxPressureSensor.AutoSize = true;
            this.checkboxPressureSensor.DataSetKey = "persistentData.publicData.pressureSensor.hasSensor";
            this.checkboxPressureSensor.Location = new System.Drawing.Point( 23, 10 );
            this.checkboxPressureSensor.Name = "checkboxPressureSensor";
            this.checkboxPressureSensor.ReadOnlyDefault = false;
            this.checkboxPressureSensor.Size = new System.Drawing.Size( 176, 17 );
            this.checkboxPressureSensor.TabIndex = 22;
            this.checkboxPressureSensor.Text = "Has calorimeter pressure sensor";
            this.checkboxPressureSensor.ThreeState = true;
            this.checkboxPressureSensor.CheckedChanged += new System.EventHandler( this.checkboxPressureSensor_CheckedChanged );
            // 
            // buttonSetAmpoulePressureSensor
            // 
            this.buttonSetAmpoulePressureSensor.Location = new System.Drawing.Point( 278, 171 );
            this.buttonSetAmpoulePressureSensor.Name = "buttonSetAmpoulePressureSensor";
            this.buttonSetAmpoulePressureSensor.Size = new System.Drawing.Size( 36, 26 );
            this.buttonSetAmpoulePressureSensor.TabIndex = 53;
            this.buttonSetAmpoulePressureSensor.Text = "->";
            this.buttonSetAmpoulePressureSensor.Click += new System.EventHandler( this.buttonSetAmpoulePressureSensor_Click );
            // 
            // groupBoxCurrentAmpouleSensorData
            // 
            this.groupBoxCurrentAmpouleSensorData.Controls.Add( this.labelAmpoulePressureInfoData );
            this.groupBoxCurrentAmpouleSensorData.Controls.Add( this.labelAmpoulePressureInfo );
            this.groupBoxCurrentAmpouleSensorData.Controls.Add( this.richTextLabel6 );
            this.groupBoxCurrentAmpouleSensorData.Controls.Add( this.richTextLabel7 );
            this.groupBoxCurrentAmpouleSensorData.Controls.Add( this.subscriberEdit3 );
            this.groupBoxCurrentAmpouleSensorData.Controls.Add( this.subscriberEdit4 );
            this.groupBoxCurrentAmpouleSensorData.Location = new System.Drawing.Point( 338, 141 );
            this.groupBoxCurrentAmpouleSensorData.Name = "groupBoxCurrentAmpouleSensorData";
            this.groupBoxCurrentAmpouleSensorData.Size = new System.Drawing.Size( 284, 119 );
            this.groupBoxCurrentAmpouleSensorData.TabIndex = 52;
            this.groupBoxCurrentAmpouleSensorData.TabStop = false;
            // 
            // subscriberEdit3
            // 
            this.subscriberEdit3.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit3.DataSetKey = "persistentData.publicData.ampoulePressureSensor.uOneBar";
            this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit3.Location = new System.Drawing.Point( 114, 44 );
            this.subscriberEdit3.Name = "subscriberEdit3";
            this.subscriberEdit3.ParsePrefix = false;
            this.subscriberEdit3.ReadOnlyDefault = true;
            this.subscriberEdit3.Size = new System.Drawing.Size( 70, 20 );
            this.subscriberEdit3.Subscribe = true;
            this.subscriberEdit3.TabIndex = 52;
            this.subscriberEdit3.TabStop = false;
            this.subscriberEdit3.WantedUnit = "V";
            // 
            // subscriberEdit4
            // 
            this.subscriberEdit4.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit4.DataSetKey = "persistentData.publicData.ampoulePressureSensor.uZeroBar";
            this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Window;
            this.subscriberEdit4.Location = new System.Drawing.Point( 114, 20 );
            this.subscriberEdit4.Name = "subscriberEdit4";
            this.subscriberEdit4.ParsePrefix = false;
            this.subscriberEdit4.ReadOnlyDefault = true;
            this.subscriberEdit4.Size = new System.Drawing.Size( 70, 20 );
            this.subscriberEdit4.Subscribe = true;
            this.subscriberEdit4.TabIndex = 51;
            this.subscriberEdit4.TabStop = false;
            this.subscriberEdit4.WantedUnit = "V";
            // 
            // groupBoxSetAmpoulePressureSensorData
            // 
            this.groupBoxSetAmpoulePressureSensorData.Controls.Add( this.richTextLabel4 );
            this.groupBoxSetAmpoulePressureSensorData.Controls.Add( this.richTextLabel5 );
            this.groupBoxSetAmpoulePressureSensorData.Controls.Add( this.editAmpouleOneBar );
            this.groupBoxSetAmpoulePressureSensorData.Controls.Add( this.editAmpouleZeroBar );
            this.groupBoxSetAmpoulePressureSensorData.Location = new System.Drawing.Point( 12, 141 );
            this.groupBoxSetAmpoulePressureSensorData.Name = "groupBoxSetAmpoulePressureSensorData";
            this.groupBoxSetAmpoulePressureSensorData.Size = new System.Drawing.Size( 246, 79 );
            this.groupBoxSetAmpoulePressureSensorData.TabIndex = 51;
            this.groupBoxSetAmpoulePressureSensorData.TabStop = false;
            // 
            // editAmpouleOneBar
            // 
            this.editAmpouleOneBar.BackColor = System.Drawing.Color.Transparent;
            this.editAmpouleOneBar.DataSetKey = "persistentData.publicData.ampoulePressureSensor.uOneBar";
            this.editAmpouleOneBar.EditColor = System.Drawing.SystemColors.Window;
            this.editAmpouleOneBar.Location = new System.Drawing.Point( 122, 44 );
            this.editAmpouleOneBar.Name = "editAmpouleOneBar";
            this.editAmpouleOneBar.ParsePrefix = false;
            this.editAmpouleOneBar.ReadOnlyDefault = false;
            this.editAmpouleOneBar.Size = new System.Drawing.Size( 70, 20 );
            this.editAmpouleOneBar.TabIndex = 18;
            this.editAmpouleOneBar.TabStop = false;
            this.editAmpouleOneBar.WantedUnit = "V";
            // 
            // editAmpouleZeroBar
            // 
            this.editAmpouleZeroBar.BackColor = System.Drawing.Color.Transparent;
            this.editAmpouleZeroBar.DataSetKey = "persistentData.publicData.ampoulePressureSensor.uZeroBar";
            this.editAmpouleZeroBar.EditColor = System.Drawing.SystemColors.Window;
            this.editAmpouleZeroBar.Location = new System.Drawing.Point( 122, 20 );
            this.editAmpouleZeroBar.Name = "editAmpouleZeroBar";
            this.editAmpouleZeroBar.ParsePrefix = false;
            this.editAmpouleZeroBar.ReadOnlyDefault = false;
            this.editAmpouleZeroBar.Size = new System.Drawing.Size( 70, 20 );
            this.editAmpouleZeroBar.TabIndex = 16;
            this.editAmpouleZeroBar.TabStop = false;
            this.editAmpouleZeroBar.WantedUnit = "V";
            // 
            // checkBoxAmpoulePressureSensor
            // 
            this.checkBoxAmpoulePressureSensor.AutoSize = true;
            this.checkBoxAmpoulePressureSensor.DataSetKey = "persistentData.publicData.ampoulePressureSensor.hasSensor";
            this.checkBoxAmpoulePressureSensor.Location = new System.Drawing.Point( 23, 139 );
            this.checkBoxAmpoulePressureSensor.Name = "checkBoxAmpoulePressureSensor";
            this.checkBoxAmpoulePressureSensor.ReadOnlyDefault = false;
            this.checkBoxAmpoulePressureSensor.Size = new System.Drawing.Size( 165, 17 );
            this.checkBoxAmpoulePressureSensor.TabIndex = 51;
            this.checkBoxAmpoulePressureSensor.Text = "Has ampoule pressure sensor";
            this.checkBoxAmpoulePressureSensor.ThreeState = true;
            this.checkBoxAmpoulePressureSensor.CheckedChanged += new System.EventHandler( this.checkBoxAmpoulePressureSensor_CheckedChanged );
            // 
            // subscriberCheckbox3
            // 
            this.subscriberCheckbox3.AutoSize = true;
            this.subscriberCheckbox3.DataSetKey = "persistentData.publicData.ampoulePressureSensor.hasSensor";
            this.subscriberCheckbox3.Location = new System.Drawing.Point( 347, 141 );
            this.subscriberCheckbox3.Name = "subscriberCheckbox3";
            this.subscriberCheckbox3.ReadOnlyDefault = true;
            this.subscriberCheckbox3.Size = new System.Drawing.Size( 165, 17 );
            this.subscriberCheckbox3.Subscribe = true;
            this.subscriberCheckbox3.TabIndex = 55;
            this.subscriberCheckbox3.Text = "Has ampoule pressure sensor";
            this.subscriberCheckbox3.ThreeState = true;
            // 
            // buttonCalibrateCalorimeterPressure
            // 
            this.buttonCalibrateCalorimeterPressure.Location = new System.Drawing.Point( 12, 97 );
            this.buttonCalibrateCalorimeterPressure.Name = "buttonCalibrateCalorimeterPressure";
            this.buttonCalibrateCalorimeterPressure.Size = new System.Drawing.Size( 176, 23 );
            this.buttonCalibrateCalorimeterPressure.TabIndex = 58;
            this.buttonCalibrateCalorimeterPressure.Text = "Calibrate calorimeter sensor...";
            this.buttonCalibrateCalorimeterPressure.UseVisualStyleBackColor = true;
            this.buttonCalibrateCalorimeterPressure.Click += new System.EventHandler( this.buttonCalibrateCalorimeterPressure_Click );
            // 
            // buttonCalibrateAmpoulePressure
            // 
            this.buttonCalibrateAmpoulePressure.Location = new System.Drawing.Point( 12, 226 );
            this.buttonCalibrateAmpoulePressure.Name = "buttonCalibrateAmpoulePressure";
            this.buttonCalibrateAmpoulePressure.Size = new System.Drawing.Size( 176, 23 );
            this.buttonCalibrateAmpoulePressure.TabIndex = 59;
            this.buttonCalibrateAmpoulePressure.Text = "Calibrate ampoule sensor...";
            this.buttonCalibrateAmpoulePressure.UseVisualStyleBackColor = true;
            this.buttonCalibrateAmpoulePressure.Click += new System.EventHandler( this.buttonCalibrateAmpoulePressure_Click );
            // 
            // labelPressureInfoData
            // 
            this.labelPressureInfoData.Location = new System.Drawing.Point( 114, 70 );
            this.labelPressureInfoData.Name = "labelPressureInfoData";
            this.labelPressureInfoData.Size = new System.Drawing.Size( 166, 38 );
            this.labelPressureInfoData.TabIndex = 61;
            this.labelPressureInfoData.Text = "Pressure info data";
            // 
            // labelPressureInfo
            // 
            this.labelPressureInfo.Location = new System.Drawing.Point( 16, 70 );
            this.labelPressureInfo.Name = "labelPressureInfo";
            this.labelPressureInfo.Size = new System.Drawing.Size( 94, 38 );
            this.labelPressureInfo.TabIndex = 60;
            this.labelPressureInfo.Text = "Pressure info labels";
            // 
            // lblFitFunction
            // 
            this.lblFitFunction.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.lblFitFunction.Font = new System.Drawing.Font( "Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.lblFitFunction.Location = new System.Drawing.Point( 16, 19 );
            this.lblFitFunction.Name = "lblFitFunction";
            this.lblFitFunction.RTF = "U{\\sub 0bar}:";
            this.lblFitFunction.Size = new System.Drawing.Size( 46, 20 );
            this.lblFitFunction.TabIndex = 59;
            // 
            // richTextLabel1
            // 
            this.richTextLabel1.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.richTextLabel1.Font = new System.Drawing.Font( "Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.richTextLabel1.Location = new System.Drawing.Point( 16, 40 );
            this.richTextLabel1.Name = "richTextLabel1";
            this.richTextLabel1.RTF = "U{\\sub 1bar}:";
            this.richTextLabel1.Size = new System.Drawing.Size( 46, 20 );
            this.richTextLabel1.TabIndex = 60;
            // 
            // richTextLabel2
            // 
            this.richTextLabel2.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.richTextLabel2.Font = new System.Drawing.Font( "Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.richTextLabel2.Location = new System.Drawing.Point( 16, 40 );
            this.richTextLabel2.Name = "richTextLabel2";
            this.richTextLabel2.RTF = "U{\\sub 1bar}:";
            this.richTextLabel2.Size = new System.Drawing.Size( 30, 20 );
            this.richTextLabel2.TabIndex = 63;
            // 
            // richTextLabel3
            // 
            this.richTextLabel3.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.richTextLabel3.Font = new System.Drawing.Font( "Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.richTextLabel3.Location = new System.Drawing.Point( 16, 19 );
            this.richTextLabel3.Name = "richTextLabel3";
            this.richTextLabel3.RTF = "U{\\sub 0bar}:";
            this.richTextLabel3.Size = new System.Drawing.Size( 30, 20 );
            this.richTextLabel3.TabIndex = 62;
            // 
            // richTextLabel4
            // 
            this.richTextLabel4.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.richTextLabel4.Font = new System.Drawing.Font( "Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.richTextLabel4.Location = new System.Drawing.Point( 16, 40 );
            this.richTextLabel4.Name = "richTextLabel4";
            this.richTextLabel4.RTF = "U{\\sub 1bar}:";
            this.richTextLabel4.Size = new System.Drawing.Size( 46, 20 );
            this.richTextLabel4.TabIndex = 62;
            // 
            // richTextLabel5
            // 
            this.richTextLabel5.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.richTextLabel5.Font = new System.Drawing.Font( "Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.richTextLabel5.Location = new System.Drawing.Point( 16, 19 );
            this.richTextLabel5.Name = "richTextLabel5";
            this.richTextLabel5.RTF = "U{\\sub 0bar}:";
            this.richTextLabel5.Size = new System.Drawing.Size( 46, 20 );
            this.richTextLabel5.TabIndex = 61;
            // 
            // richTextLabel6
            // 
            this.richTextLabel6.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.richTextLabel6.Font = new System.Drawing.Font( "Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.richTextLabel6.Location = new System.Drawing.Point( 16, 40 );
            this.richTextLabel6.Name = "richTextLabel6";
            this.richTextLabel6.RTF = "U{\\sub 1bar}:";
            this.richTextLabel6.Size = new System.Drawing.Size( 46, 20 );
            this.richTextLabel6.TabIndex = 64;
            // 
            // richTextLabel7
            // 
            this.richTextLabel7.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left ) | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.richTextLabel7.Font = new System.Drawing.Font( "Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.richTextLabel7.Location = new System.Drawing.Point( 16, 19 );
            this.richTextLabel7.Name = "richTextLabel7";
            this.richTextLabel7.RTF = "U{\\sub 0bar}:";
            this.richTextLabel7.Size = new System.Drawing.Size( 46, 20 );
            this.richTextLabel7.TabIndex = 63;
            // 
            // labelAmpoulePressureInfoData
            // 
            this.labelAmpoulePressureInfoData.Location = new System.Drawing.Point( 114, 70 );
            this.labelAmpoulePressureInfoData.Name = "labelAmpoulePressureInfoData";
            this.labelAmpoulePressureInfoData.Size = new System.Drawing.Size( 166, 38 );
            this.labelAmpoulePressureInfoData.TabIndex = 66;
            this.labelAmpoulePressureInfoData.Text = "Pressure info data";
            // 
            // labelAmpoulePressureInfo
            // 
            this.labelAmpoulePressureInfo.Location = new System.Drawing.Point( 16, 70 );
            this.labelAmpoulePressureInfo.Name = "labelAmpoulePressureInfo";
            this.labelAmpoulePressureInfo.Size = new System.Drawing.Size( 94, 38 );
            this.labelAmpoulePressureInfo.TabIndex = 65;
            this.labelAmpoulePressureInfo.Text = "Pressure info labels";
            // 
            // PressureSensorSettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 786, 513 );
            this.Controls.Add( this.buttonCalibrateAmpoulePressure );
            this.Controls.Add( this.buttonCalibrateCalorimeterPressure );
            this.Controls.Add( this.checkBoxAmpoulePressureSensor );
            this.Controls.Add( this.subscriberCheckbox3 );
            this.Controls.Add( this.buttonSetAmpoulePressureSensor );
            this.Controls.Add( this.groupBoxCurrentAmpouleSensorData );
            this.Controls.Add( this.groupBoxSetAmpoulePressureSensorData );
            this.Controls.Add( this.checkboxPressureSensor );
            this.Controls.Add( this.subscriberCheckbox2 );
            this.Controls.Add( this.buttonSetPressureSensor );
            this.Controls.Add( this.groupBox37 );
            this.Controls.Add( this.groupBoxPressureSensor );
            this.Name = "PressureSensorSettingsPage";
            this.Text = "PressureSensorSettingsForm";
            this.groupBox37.ResumeLayout( false );
            this.groupBoxPressureSensor.ResumeLayout( false );
            this.groupBoxCurrentAmpouleSensorData.ResumeLayout( false );
            this.groupBoxSetAmpoulePressureSensorData.ResumeLayout( false );
            this.ResumeLayout( false );
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button buttonSetPressureSensor;
        private System.Windows.Forms.GroupBox groupBox37;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox2;
        private System.Windows.Forms.GroupBox groupBoxPressureSensor;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxPressureSensor;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editOneBar;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editZeroBar;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
        private System.Windows.Forms.Button buttonSetAmpoulePressureSensor;
        private System.Windows.Forms.GroupBox groupBoxCurrentAmpouleSensorData;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit3;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit4;
        private System.Windows.Forms.GroupBox groupBoxSetAmpoulePressureSensorData;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editAmpouleOneBar;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editAmpouleZeroBar;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkBoxAmpoulePressureSensor;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox3;
        private System.Windows.Forms.Button buttonCalibrateCalorimeterPressure;
        private System.Windows.Forms.Button buttonCalibrateAmpoulePressure;
        private System.Windows.Forms.Label labelPressureInfoData;
        private System.Windows.Forms.Label labelPressureInfo;
        private GaltaVan.UI.RichTextLabel lblFitFunction;
        private GaltaVan.UI.RichTextLabel richTextLabel2;
        private GaltaVan.UI.RichTextLabel richTextLabel3;
        private GaltaVan.UI.RichTextLabel richTextLabel1;
        private GaltaVan.UI.RichTextLabel richTextLabel6;
        private GaltaVan.UI.RichTextLabel richTextLabel7;
        private GaltaVan.UI.RichTextLabel richTextLabel4;
        private GaltaVan.UI.RichTextLabel richTextLabel5;
        private System.Windows.Forms.Label labelAmpoulePressureInfoData;
        private System.Windows.Forms.Label labelAmpoulePressureInfo;
    }
}
