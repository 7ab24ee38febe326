using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    partial class TAMAirControlForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.plotControlOverview = new GaltaVan.UI.Plots.PlotControl();
            this.panelCurveSelection = new System.Windows.Forms.Panel();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageOverview = new System.Windows.Forms.TabPage();
            this.tabPageControl = new System.Windows.Forms.TabPage();
            this.panelControl = new System.Windows.Forms.Panel();
            this.measurementType = new LabAssistant.UI.SubscriberGroup();
            this.radioSetDynCorr = new GaltaVan.UI.TaggedRadioButton();
            this.radioSetHeatFlow = new GaltaVan.UI.TaggedRadioButton();
            this.currentMeasurementType = new LabAssistant.UI.SubscriberGroup();
            this.radioCurrDynCorr = new GaltaVan.UI.TaggedRadioButton();
            this.radioCurrHeatFlow = new GaltaVan.UI.TaggedRadioButton();
            this.setMeasurementType = new System.Windows.Forms.Button();
            this.panelDynCorr = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonCalibrateFullDynamics = new System.Windows.Forms.Button();
            this.buttonCalibrateTimeConstants = new System.Windows.Forms.Button();
            this.editTau1MulTau2 = new LabAssistant.UI.SubscriberEdit();
            this.editTau1PlusTau2 = new LabAssistant.UI.SubscriberEdit();
            this.label17 = new System.Windows.Forms.Label();
            this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
            this.editOffsetDynCorr = new LabAssistant.UI.SubscriberEdit();
            this.label13 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.dateTimeLastGainCalibrationDynCorr = new LabAssistant.UI.SubscriberDateTimeLabel();
            this.label16 = new System.Windows.Forms.Label();
            this.editGainDynCorr = new LabAssistant.UI.SubscriberEdit();
            this.labelRawDynCalTimeRemaining = new System.Windows.Forms.Label();
            this.labelRawDynCalTimeRemainingLabel = new System.Windows.Forms.Label();
            this.panelHeatflow = new System.Windows.Forms.Panel();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.buttonEditGainAndOffset = new System.Windows.Forms.Button();
            this.labelGainCalTimeRemaining = new System.Windows.Forms.Label();
            this.buttonCalibrateGainHeatflow = new System.Windows.Forms.Button();
            this.editOffset = new LabAssistant.UI.SubscriberEdit();
            this.label4 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.dateTimeLabelLastGainCalibration = new LabAssistant.UI.SubscriberDateTimeLabel();
            this.label11 = new System.Windows.Forms.Label();
            this.editGain = new LabAssistant.UI.SubscriberEdit();
            this.labelGainCalTimeRemainingLabel = new System.Windows.Forms.Label();
            this.calorimeterSelectorControl = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir.TAMAirCalControl();
            this.calorimeterSelectorOverview = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir.TAMAirCalControl();
            this.buttonToggleHeater = new System.Windows.Forms.Button();
            this.panelCurveSelection.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tabPageOverview.SuspendLayout();
            this.tabPageControl.SuspendLayout();
            this.panelControl.SuspendLayout();
            this.measurementType.SuspendLayout();
            this.currentMeasurementType.SuspendLayout();
            this.panelDynCorr.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.panelHeatflow.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // plotControlOverview
            // 
            this.plotControlOverview.BackColor = System.Drawing.Color.Black;
            this.plotControlOverview.BoundingRectColor = System.Drawing.Color.White;
            this.plotControlOverview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.plotControlOverview.Location = new System.Drawing.Point(3, 31);
            this.plotControlOverview.MajorGridLineColor = System.Drawing.Color.Green;
            this.plotControlOverview.MajorTickColor = System.Drawing.Color.White;
            this.plotControlOverview.MinorGridLineColor = System.Drawing.Color.Green;
            this.plotControlOverview.MinorTickColor = System.Drawing.Color.White;
            this.plotControlOverview.Name = "plotControlOverview";
            this.plotControlOverview.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.AutoRangeX;
            this.plotControlOverview.Size = new System.Drawing.Size(610, 381);
            this.plotControlOverview.TabIndex = 0;
            this.plotControlOverview.TickTextColor = System.Drawing.Color.White;
            this.plotControlOverview.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.None;
            this.plotControlOverview.ZoomRectColor = System.Drawing.Color.White;
            // 
            // panelCurveSelection
            // 
            this.panelCurveSelection.Controls.Add(this.calorimeterSelectorOverview);
            this.panelCurveSelection.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelCurveSelection.Location = new System.Drawing.Point(3, 3);
            this.panelCurveSelection.Name = "panelCurveSelection";
            this.panelCurveSelection.Size = new System.Drawing.Size(610, 28);
            this.panelCurveSelection.TabIndex = 1;
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPageOverview);
            this.tabControl.Controls.Add(this.tabPageControl);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(624, 441);
            this.tabControl.TabIndex = 3;
            // 
            // tabPageOverview
            // 
            this.tabPageOverview.Controls.Add(this.plotControlOverview);
            this.tabPageOverview.Controls.Add(this.panelCurveSelection);
            this.tabPageOverview.Location = new System.Drawing.Point(4, 22);
            this.tabPageOverview.Name = "tabPageOverview";
            this.tabPageOverview.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageOverview.Size = new System.Drawing.Size(616, 415);
            this.tabPageOverview.TabIndex = 0;
            this.tabPageOverview.Text = "Overview";
            this.tabPageOverview.UseVisualStyleBackColor = true;
            // 
            // tabPageControl
            // 
            this.tabPageControl.Controls.Add(this.panelControl);
            this.tabPageControl.Controls.Add(this.calorimeterSelectorControl);
            this.tabPageControl.Controls.Add(this.buttonToggleHeater);
            this.tabPageControl.Location = new System.Drawing.Point(4, 22);
            this.tabPageControl.Name = "tabPageControl";
            this.tabPageControl.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageControl.Size = new System.Drawing.Size(616, 415);
            this.tabPageControl.TabIndex = 1;
            this.tabPageControl.Text = "Control";
            this.tabPageControl.UseVisualStyleBackColor = true;
            // 
            // panelControl
            // 
            this.panelControl.Controls.Add(this.measurementType);
            this.panelControl.Controls.Add(this.currentMeasurementType);
            this.panelControl.Controls.Add(this.setMeasurementType);
            this.panelControl.Controls.Add(this.panelDynCorr);
            this.panelControl.Controls.Add(this.panelHeatflow);
            this.panelControl.Location = new System.Drawing.Point(8, 87);
            this.panelControl.Name = "panelControl";
            this.panelControl.Size = new System.Drawing.Size(450, 311);
            this.panelControl.TabIndex = 24;
            // 
            // measurementType
            // 
            this.measurementType.Controls.Add(this.radioSetDynCorr);
            this.measurementType.Controls.Add(this.radioSetHeatFlow);
            this.measurementType.DataSetKey = null;
            this.measurementType.Location = new System.Drawing.Point(0, 0);
            this.measurementType.Name = "measurementType";
            this.measurementType.ReadOnlyDefault = false;
            this.measurementType.Size = new System.Drawing.Size(190, 66);
            this.measurementType.Subscribe = true;
            this.measurementType.TabIndex = 22;
            this.measurementType.TabStop = false;
            this.measurementType.Text = "Set measurement principle";
            this.measurementType.Undefined = false;
            this.measurementType.Value = 1;
            // 
            // radioSetDynCorr
            // 
            this.radioSetDynCorr.AutoCheck = false;
            this.radioSetDynCorr.Location = new System.Drawing.Point(10, 40);
            this.radioSetDynCorr.Name = "radioSetDynCorr";
            this.radioSetDynCorr.Readonly = false;
            this.radioSetDynCorr.Size = new System.Drawing.Size(148, 16);
            this.radioSetDynCorr.TabIndex = 1;
            this.radioSetDynCorr.TabStop = true;
            this.radioSetDynCorr.Tag = "";
            this.radioSetDynCorr.Text = "Dynamically corrected";
            // 
            // radioSetHeatFlow
            // 
            this.radioSetHeatFlow.AutoCheck = false;
            this.radioSetHeatFlow.Location = new System.Drawing.Point(10, 18);
            this.radioSetHeatFlow.Name = "radioSetHeatFlow";
            this.radioSetHeatFlow.Readonly = false;
            this.radioSetHeatFlow.Size = new System.Drawing.Size(76, 16);
            this.radioSetHeatFlow.TabIndex = 0;
            this.radioSetHeatFlow.Tag = "";
            this.radioSetHeatFlow.Text = "Heat flow";
            // 
            // currentMeasurementType
            // 
            this.currentMeasurementType.Controls.Add(this.radioCurrDynCorr);
            this.currentMeasurementType.Controls.Add(this.radioCurrHeatFlow);
            this.currentMeasurementType.DataSetKey = null;
            this.currentMeasurementType.Location = new System.Drawing.Point(260, 0);
            this.currentMeasurementType.Name = "currentMeasurementType";
            this.currentMeasurementType.ReadOnlyDefault = true;
            this.currentMeasurementType.Size = new System.Drawing.Size(190, 66);
            this.currentMeasurementType.Subscribe = true;
            this.currentMeasurementType.TabIndex = 21;
            this.currentMeasurementType.TabStop = false;
            this.currentMeasurementType.Text = "Current measurement principle";
            this.currentMeasurementType.Undefined = false;
            this.currentMeasurementType.Value = 1;
            this.currentMeasurementType.CheckedChanged += new System.EventHandler(this.currentMeasurementType_CheckedChanged);
            // 
            // radioCurrDynCorr
            // 
            this.radioCurrDynCorr.AutoCheck = false;
            this.radioCurrDynCorr.Location = new System.Drawing.Point(10, 40);
            this.radioCurrDynCorr.Name = "radioCurrDynCorr";
            this.radioCurrDynCorr.Readonly = true;
            this.radioCurrDynCorr.Size = new System.Drawing.Size(138, 16);
            this.radioCurrDynCorr.TabIndex = 1;
            this.radioCurrDynCorr.TabStop = true;
            this.radioCurrDynCorr.Tag = "";
            this.radioCurrDynCorr.Text = "Dynamically corrected";
            // 
            // radioCurrHeatFlow
            // 
            this.radioCurrHeatFlow.AutoCheck = false;
            this.radioCurrHeatFlow.Location = new System.Drawing.Point(10, 18);
            this.radioCurrHeatFlow.Name = "radioCurrHeatFlow";
            this.radioCurrHeatFlow.Readonly = true;
            this.radioCurrHeatFlow.Size = new System.Drawing.Size(76, 16);
            this.radioCurrHeatFlow.TabIndex = 0;
            this.radioCurrHeatFlow.Tag = "";
            this.radioCurrHeatFlow.Text = "Heat flow";
            // 
            // setMeasurementType
            // 
            this.setMeasurementType.Location = new System.Drawing.Point(206, 23);
            this.setMeasurementType.Name = "setMeasurementType";
            this.setMeasurementType.Size = new System.Drawing.Size(38, 26);
            this.setMeasurementType.TabIndex = 23;
            this.setMeasurementType.Text = "->";
            this.setMeasurementType.Click += new System.EventHandler(this.setMeasurementType_Click);
            // 
            // panelDynCorr
            // 
            this.panelDynCorr.Controls.Add(this.groupBox1);
            this.panelDynCorr.Location = new System.Drawing.Point(0, 70);
            this.panelDynCorr.Name = "panelDynCorr";
            this.panelDynCorr.Size = new System.Drawing.Size(450, 224);
            this.panelDynCorr.TabIndex = 19;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.buttonCalibrateFullDynamics);
            this.groupBox1.Controls.Add(this.buttonCalibrateTimeConstants);
            this.groupBox1.Controls.Add(this.editTau1MulTau2);
            this.groupBox1.Controls.Add(this.editTau1PlusTau2);
            this.groupBox1.Controls.Add(this.label17);
            this.groupBox1.Controls.Add(this.richTextLabel4);
            this.groupBox1.Controls.Add(this.richTextLabel2);
            this.groupBox1.Controls.Add(this.editOffsetDynCorr);
            this.groupBox1.Controls.Add(this.label13);
            this.groupBox1.Controls.Add(this.label14);
            this.groupBox1.Controls.Add(this.label15);
            this.groupBox1.Controls.Add(this.dateTimeLastGainCalibrationDynCorr);
            this.groupBox1.Controls.Add(this.label16);
            this.groupBox1.Controls.Add(this.editGainDynCorr);
            this.groupBox1.Controls.Add(this.labelRawDynCalTimeRemaining);
            this.groupBox1.Controls.Add(this.labelRawDynCalTimeRemainingLabel);
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(450, 206);
            this.groupBox1.TabIndex = 14;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Dynamic calibration";
            // 
            // buttonCalibrateFullDynamics
            // 
            this.buttonCalibrateFullDynamics.Location = new System.Drawing.Point(42, 170);
            this.buttonCalibrateFullDynamics.Name = "buttonCalibrateFullDynamics";
            this.buttonCalibrateFullDynamics.Size = new System.Drawing.Size(228, 23);
            this.buttonCalibrateFullDynamics.TabIndex = 20;
            this.buttonCalibrateFullDynamics.Text = "Perform full dynamic calibration";
            this.buttonCalibrateFullDynamics.Click += new System.EventHandler(this.buttonCalibrateFullDynamics_Click);
            // 
            // buttonCalibrateTimeConstants
            // 
            this.buttonCalibrateTimeConstants.Location = new System.Drawing.Point(42, 140);
            this.buttonCalibrateTimeConstants.Name = "buttonCalibrateTimeConstants";
            this.buttonCalibrateTimeConstants.Size = new System.Drawing.Size(228, 23);
            this.buttonCalibrateTimeConstants.TabIndex = 19;
            this.buttonCalibrateTimeConstants.Text = "Perform time-constant calibration (quicker)";
            this.buttonCalibrateTimeConstants.Click += new System.EventHandler(this.buttonCalibrateTimeConstants_Click);
            // 
            // editTau1MulTau2
            // 
            this.editTau1MulTau2.BackColor = System.Drawing.Color.Transparent;
            this.editTau1MulTau2.DataSetKey = null;
            this.editTau1MulTau2.EditColor = System.Drawing.SystemColors.Control;
            this.editTau1MulTau2.Format = "##.00";
            this.editTau1MulTau2.Location = new System.Drawing.Point(244, 112);
            this.editTau1MulTau2.Name = "editTau1MulTau2";
            this.editTau1MulTau2.ParsePrefix = false;
            this.editTau1MulTau2.ReadOnlyDefault = true;
            this.editTau1MulTau2.Size = new System.Drawing.Size(62, 20);
            this.editTau1MulTau2.Subscribe = true;
            this.editTau1MulTau2.TabIndex = 17;
            this.editTau1MulTau2.TabStop = false;
            // 
            // editTau1PlusTau2
            // 
            this.editTau1PlusTau2.BackColor = System.Drawing.Color.Transparent;
            this.editTau1PlusTau2.DataSetKey = null;
            this.editTau1PlusTau2.EditColor = System.Drawing.SystemColors.Control;
            this.editTau1PlusTau2.Format = "##.00";
            this.editTau1PlusTau2.Location = new System.Drawing.Point(88, 112);
            this.editTau1PlusTau2.Name = "editTau1PlusTau2";
            this.editTau1PlusTau2.ParsePrefix = false;
            this.editTau1PlusTau2.ReadOnlyDefault = true;
            this.editTau1PlusTau2.Size = new System.Drawing.Size(62, 20);
            this.editTau1PlusTau2.Subscribe = true;
            this.editTau1PlusTau2.TabIndex = 18;
            this.editTau1PlusTau2.TabStop = false;
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(10, 90);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(310, 18);
            this.label17.TabIndex = 14;
            this.label17.Text = "Calibration results (used when correcting dynamically):";
            // 
            // richTextLabel4
            // 
            this.richTextLabel4.Location = new System.Drawing.Point(30, 112);
            this.richTextLabel4.Name = "richTextLabel4";
            this.richTextLabel4.RTF = "{\\f1 t}{\\sub 1}+{\\f1 t}{\\sub 2}:";
            this.richTextLabel4.Size = new System.Drawing.Size(40, 16);
            this.richTextLabel4.TabIndex = 15;
            // 
            // richTextLabel2
            // 
            this.richTextLabel2.Location = new System.Drawing.Point(184, 112);
            this.richTextLabel2.Name = "richTextLabel2";
            this.richTextLabel2.RTF = "{\\f1 t}{\\sub 1}{\\f1 t}{\\sub 2}:";
            this.richTextLabel2.Size = new System.Drawing.Size(40, 16);
            this.richTextLabel2.TabIndex = 16;
            // 
            // editOffsetDynCorr
            // 
            this.editOffsetDynCorr.BackColor = System.Drawing.Color.Transparent;
            this.editOffsetDynCorr.DataSetKey = null;
            this.editOffsetDynCorr.EditColor = System.Drawing.SystemColors.Control;
            this.editOffsetDynCorr.Format = "0.000##";
            this.editOffsetDynCorr.Location = new System.Drawing.Point(246, 64);
            this.editOffsetDynCorr.Name = "editOffsetDynCorr";
            this.editOffsetDynCorr.ReadOnlyDefault = true;
            this.editOffsetDynCorr.Size = new System.Drawing.Size(62, 20);
            this.editOffsetDynCorr.Subscribe = true;
            this.editOffsetDynCorr.TabIndex = 7;
            this.editOffsetDynCorr.TabStop = false;
            this.editOffsetDynCorr.UsePrefix = true;
            this.editOffsetDynCorr.WantedUnit = "W";
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(186, 66);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(48, 18);
            this.label13.TabIndex = 5;
            this.label13.Text = "Offset:";
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(30, 66);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(48, 14);
            this.label14.TabIndex = 6;
            this.label14.Text = "Gain:";
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(10, 44);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(310, 18);
            this.label15.TabIndex = 0;
            this.label15.Text = "Calibration results:";
            // 
            // dateTimeLastGainCalibrationDynCorr
            // 
            this.dateTimeLastGainCalibrationDynCorr.DataSetKey = null;
            this.dateTimeLastGainCalibrationDynCorr.DefaultPrefix = null;
            this.dateTimeLastGainCalibrationDynCorr.Location = new System.Drawing.Point(232, 24);
            this.dateTimeLastGainCalibrationDynCorr.Name = "dateTimeLastGainCalibrationDynCorr";
            this.dateTimeLastGainCalibrationDynCorr.Size = new System.Drawing.Size(144, 18);
            this.dateTimeLastGainCalibrationDynCorr.Subscribe = true;
            this.dateTimeLastGainCalibrationDynCorr.TabIndex = 4;
            this.dateTimeLastGainCalibrationDynCorr.Text = "Jan 01, 1970 1:02:03";
            this.dateTimeLastGainCalibrationDynCorr.Undefined = false;
            this.dateTimeLastGainCalibrationDynCorr.Value = 123.456789D;
            this.dateTimeLastGainCalibrationDynCorr.ValueTransfer = LabAssistant.UI.ValueTransfer.All;
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(10, 24);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(190, 16);
            this.label16.TabIndex = 1;
            this.label16.Text = "Last gain calibration performed:";
            // 
            // editGainDynCorr
            // 
            this.editGainDynCorr.BackColor = System.Drawing.Color.Transparent;
            this.editGainDynCorr.DataSetKey = null;
            this.editGainDynCorr.EditColor = System.Drawing.SystemColors.Control;
            this.editGainDynCorr.Format = "0.####";
            this.editGainDynCorr.Location = new System.Drawing.Point(90, 64);
            this.editGainDynCorr.Name = "editGainDynCorr";
            this.editGainDynCorr.ParsePrefix = false;
            this.editGainDynCorr.ReadOnlyDefault = true;
            this.editGainDynCorr.Size = new System.Drawing.Size(62, 20);
            this.editGainDynCorr.Subscribe = true;
            this.editGainDynCorr.TabIndex = 10;
            this.editGainDynCorr.TabStop = false;
            // 
            // labelRawDynCalTimeRemaining
            // 
            this.labelRawDynCalTimeRemaining.Location = new System.Drawing.Point(354, 158);
            this.labelRawDynCalTimeRemaining.Name = "labelRawDynCalTimeRemaining";
            this.labelRawDynCalTimeRemaining.Size = new System.Drawing.Size(92, 16);
            this.labelRawDynCalTimeRemaining.TabIndex = 22;
            this.labelRawDynCalTimeRemaining.Text = "00h00m00s";
            // 
            // labelRawDynCalTimeRemainingLabel
            // 
            this.labelRawDynCalTimeRemainingLabel.Location = new System.Drawing.Point(276, 158);
            this.labelRawDynCalTimeRemainingLabel.Name = "labelRawDynCalTimeRemainingLabel";
            this.labelRawDynCalTimeRemainingLabel.Size = new System.Drawing.Size(92, 16);
            this.labelRawDynCalTimeRemainingLabel.TabIndex = 21;
            this.labelRawDynCalTimeRemainingLabel.Text = "Time remaining:";
            // 
            // panelHeatflow
            // 
            this.panelHeatflow.Controls.Add(this.groupBox2);
            this.panelHeatflow.Location = new System.Drawing.Point(0, 70);
            this.panelHeatflow.Name = "panelHeatflow";
            this.panelHeatflow.Size = new System.Drawing.Size(450, 224);
            this.panelHeatflow.TabIndex = 20;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.buttonEditGainAndOffset);
            this.groupBox2.Controls.Add(this.labelGainCalTimeRemaining);
            this.groupBox2.Controls.Add(this.buttonCalibrateGainHeatflow);
            this.groupBox2.Controls.Add(this.editOffset);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.label10);
            this.groupBox2.Controls.Add(this.dateTimeLabelLastGainCalibration);
            this.groupBox2.Controls.Add(this.label11);
            this.groupBox2.Controls.Add(this.editGain);
            this.groupBox2.Controls.Add(this.labelGainCalTimeRemainingLabel);
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(450, 132);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Heatflow calibration";
            // 
            // buttonEditGainAndOffset
            // 
            this.buttonEditGainAndOffset.Location = new System.Drawing.Point(352, 61);
            this.buttonEditGainAndOffset.Name = "buttonEditGainAndOffset";
            this.buttonEditGainAndOffset.Size = new System.Drawing.Size(64, 23);
            this.buttonEditGainAndOffset.TabIndex = 16;
            this.buttonEditGainAndOffset.Text = "Edit...";
            this.buttonEditGainAndOffset.UseVisualStyleBackColor = true;
            this.buttonEditGainAndOffset.Click += new System.EventHandler(this.buttonEditGainAndOffset_Click);
            // 
            // labelGainCalTimeRemaining
            // 
            this.labelGainCalTimeRemaining.Location = new System.Drawing.Point(314, 98);
            this.labelGainCalTimeRemaining.Name = "labelGainCalTimeRemaining";
            this.labelGainCalTimeRemaining.Size = new System.Drawing.Size(76, 16);
            this.labelGainCalTimeRemaining.TabIndex = 15;
            this.labelGainCalTimeRemaining.Text = "00h00m00s";
            // 
            // buttonCalibrateGainHeatflow
            // 
            this.buttonCalibrateGainHeatflow.Location = new System.Drawing.Point(44, 94);
            this.buttonCalibrateGainHeatflow.Name = "buttonCalibrateGainHeatflow";
            this.buttonCalibrateGainHeatflow.Size = new System.Drawing.Size(160, 23);
            this.buttonCalibrateGainHeatflow.TabIndex = 11;
            this.buttonCalibrateGainHeatflow.Text = "Perform gain calibration";
            this.buttonCalibrateGainHeatflow.Click += new System.EventHandler(this.buttonCalibrateGainHeatflow_Click);
            // 
            // editOffset
            // 
            this.editOffset.BackColor = System.Drawing.Color.Transparent;
            this.editOffset.DataSetKey = "persistentData.publicData.linTransformData.unregulated.offset";
            this.editOffset.EditColor = System.Drawing.SystemColors.Control;
            this.editOffset.Format = "0.000#";
            this.editOffset.Location = new System.Drawing.Point(246, 64);
            this.editOffset.Name = "editOffset";
            this.editOffset.ReadOnlyDefault = true;
            this.editOffset.Size = new System.Drawing.Size(62, 20);
            this.editOffset.Subscribe = true;
            this.editOffset.TabIndex = 7;
            this.editOffset.TabStop = false;
            this.editOffset.UsePrefix = true;
            this.editOffset.WantedUnit = "W";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(186, 66);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(48, 18);
            this.label4.TabIndex = 5;
            this.label4.Text = "Offset:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(30, 66);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(48, 14);
            this.label7.TabIndex = 6;
            this.label7.Text = "Gain:";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(10, 44);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(310, 18);
            this.label10.TabIndex = 0;
            this.label10.Text = "Calibration results:";
            // 
            // dateTimeLabelLastGainCalibration
            // 
            this.dateTimeLabelLastGainCalibration.DataSetKey = "persistentData.publicData.linTransformData.timeLastCalibration";
            this.dateTimeLabelLastGainCalibration.DefaultPrefix = null;
            this.dateTimeLabelLastGainCalibration.Location = new System.Drawing.Point(232, 24);
            this.dateTimeLabelLastGainCalibration.Name = "dateTimeLabelLastGainCalibration";
            this.dateTimeLabelLastGainCalibration.Size = new System.Drawing.Size(174, 18);
            this.dateTimeLabelLastGainCalibration.Subscribe = true;
            this.dateTimeLabelLastGainCalibration.TabIndex = 4;
            this.dateTimeLabelLastGainCalibration.Text = "Jan 01, 1970 1:02:03";
            this.dateTimeLabelLastGainCalibration.Undefined = false;
            this.dateTimeLabelLastGainCalibration.Value = 123.456789D;
            this.dateTimeLabelLastGainCalibration.ValueTransfer = LabAssistant.UI.ValueTransfer.All;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(10, 24);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(190, 16);
            this.label11.TabIndex = 1;
            this.label11.Text = "Last gain calibration performed:";
            // 
            // editGain
            // 
            this.editGain.BackColor = System.Drawing.Color.Transparent;
            this.editGain.DataSetKey = "persistentData.publicData.linTransformData.gain";
            this.editGain.EditColor = System.Drawing.SystemColors.Control;
            this.editGain.Format = "0.####";
            this.editGain.Location = new System.Drawing.Point(90, 64);
            this.editGain.Name = "editGain";
            this.editGain.ParsePrefix = false;
            this.editGain.ReadOnlyDefault = true;
            this.editGain.Size = new System.Drawing.Size(62, 20);
            this.editGain.Subscribe = true;
            this.editGain.TabIndex = 10;
            this.editGain.TabStop = false;
            // 
            // labelGainCalTimeRemainingLabel
            // 
            this.labelGainCalTimeRemainingLabel.Location = new System.Drawing.Point(232, 98);
            this.labelGainCalTimeRemainingLabel.Name = "labelGainCalTimeRemainingLabel";
            this.labelGainCalTimeRemainingLabel.Size = new System.Drawing.Size(86, 16);
            this.labelGainCalTimeRemainingLabel.TabIndex = 14;
            this.labelGainCalTimeRemainingLabel.Text = "Time remaining:";
            // 
            // calorimeterSelectorControl
            // 
            this.calorimeterSelectorControl.BackColor = System.Drawing.SystemColors.Window;
            this.calorimeterSelectorControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
            this.calorimeterSelectorControl.DisableDisabledChannels = true;
            this.calorimeterSelectorControl.Location = new System.Drawing.Point(8, 60);
            this.calorimeterSelectorControl.Name = "calorimeterSelectorControl";
            this.calorimeterSelectorControl.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir.SelectabilityCriterion.Always;
            this.calorimeterSelectorControl.SelectedIndex = -1;
            this.calorimeterSelectorControl.SelectionMode = GaltaVan.UI.ElementSelectionMode.One;
            this.calorimeterSelectorControl.Size = new System.Drawing.Size(152, 21);
            this.calorimeterSelectorControl.TabIndex = 11;
            this.calorimeterSelectorControl.Text = "channelSelectorControl";
            this.calorimeterSelectorControl.SelectionChanged += new System.EventHandler(this.calorimeterSelectorControl_SelectionChanged);
            // 
            // calorimeterSelectorOverview
            // 
            this.calorimeterSelectorOverview.BackColor = System.Drawing.SystemColors.Window;
            this.calorimeterSelectorOverview.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
            this.calorimeterSelectorOverview.DisableDisabledChannels = true;
            this.calorimeterSelectorOverview.Location = new System.Drawing.Point(5, 3);
            this.calorimeterSelectorOverview.Name = "calorimeterSelectorOverview";
            this.calorimeterSelectorOverview.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir.SelectabilityCriterion.Always;
            this.calorimeterSelectorOverview.SelectedIndex = -1;
            this.calorimeterSelectorOverview.SelectionMode = GaltaVan.UI.ElementSelectionMode.One;
            this.calorimeterSelectorOverview.Size = new System.Drawing.Size(152, 21);
            this.calorimeterSelectorOverview.TabIndex = 12;
            this.calorimeterSelectorOverview.Text = "channelSelectorControl";
            this.calorimeterSelectorOverview.SelectionChanged += new System.EventHandler(this.calorimeterSelectorOverview_SelectionChanged);
            // 
            // buttonToggleHeater
            // 
            this.buttonToggleHeater.Location = new System.Drawing.Point(8, 6);
            this.buttonToggleHeater.Name = "buttonToggleHeater";
            this.buttonToggleHeater.Size = new System.Drawing.Size(204, 26);
            this.buttonToggleHeater.TabIndex = 10;
            this.buttonToggleHeater.Text = "Turn on calibration heater (~367mW)";
            this.buttonToggleHeater.Click += new System.EventHandler(this.buttonToggleHeater_Click);
            // 
            // TAMAirControlForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 441);
            this.Controls.Add(this.tabControl);
            this.Name = "TAMAirControlForm";
            this.Text = "TAM Air Control";
            this.panelCurveSelection.ResumeLayout(false);
            this.tabControl.ResumeLayout(false);
            this.tabPageOverview.ResumeLayout(false);
            this.tabPageControl.ResumeLayout(false);
            this.panelControl.ResumeLayout(false);
            this.measurementType.ResumeLayout(false);
            this.currentMeasurementType.ResumeLayout(false);
            this.panelDynCorr.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.panelHeatflow.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private GaltaVan.UI.Plots.PlotControl plotControlOverview;
        private System.Windows.Forms.Panel panelCurveSelection;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabPageOverview;
        private System.Windows.Forms.TabPage tabPageControl;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label labelGainCalTimeRemaining;
        private System.Windows.Forms.Button buttonCalibrateGainHeatflow;
        private LabAssistant.UI.SubscriberEdit editOffset;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label10;
        private LabAssistant.UI.SubscriberDateTimeLabel dateTimeLabelLastGainCalibration;
        private System.Windows.Forms.Label label11;
        private LabAssistant.UI.SubscriberEdit editGain;
        private System.Windows.Forms.Label labelGainCalTimeRemainingLabel;
        private System.Windows.Forms.Button buttonToggleHeater;
        private TAMAirCalControl calorimeterSelectorControl;
        private TAMAirCalControl calorimeterSelectorOverview;
        private System.Windows.Forms.Button buttonEditGainAndOffset;
        private System.Windows.Forms.Panel panelDynCorr;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button buttonCalibrateFullDynamics;
        private System.Windows.Forms.Button buttonCalibrateTimeConstants;
        private LabAssistant.UI.SubscriberEdit editTau1MulTau2;
        private LabAssistant.UI.SubscriberEdit editTau1PlusTau2;
        private System.Windows.Forms.Label label17;
        private GaltaVan.UI.RichTextLabel richTextLabel4;
        private GaltaVan.UI.RichTextLabel richTextLabel2;
        private LabAssistant.UI.SubscriberEdit editOffsetDynCorr;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label15;
        private LabAssistant.UI.SubscriberDateTimeLabel dateTimeLastGainCalibrationDynCorr;
        private System.Windows.Forms.Label label16;
        private LabAssistant.UI.SubscriberEdit editGainDynCorr;
        private System.Windows.Forms.Label labelRawDynCalTimeRemaining;
        private System.Windows.Forms.Label labelRawDynCalTimeRemainingLabel;
        private System.Windows.Forms.Panel panelHeatflow;
        private LabAssistant.UI.SubscriberGroup currentMeasurementType;
        private GaltaVan.UI.TaggedRadioButton radioCurrDynCorr;
        private GaltaVan.UI.TaggedRadioButton radioCurrHeatFlow;
        private System.Windows.Forms.Button setMeasurementType;
        private LabAssistant.UI.SubscriberGroup measurementType;
        private GaltaVan.UI.TaggedRadioButton radioSetDynCorr;
        private GaltaVan.UI.TaggedRadioButton radioSetHeatFlow;
        private System.Windows.Forms.Panel panelControl;
    }
}
