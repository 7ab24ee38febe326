/*
 * Shows and edits the ampoule pressure sensor settings for the calorimeters picked in a
 * multicalorimeter device's selector. On construction, on show and on each selection change,
 * values are read from the device cache under each selected calorimeter's public AD hardware data
 * path. They are pushed into data-bound edits and checkboxes, then button enablement is
 * recomputed. The set buttons write the zero/one-bar voltages or the has-sensor flag to the device
 * for every selected calorimeter, and the calibrate buttons open modal wizards. Flash upload and
 * download run on low-priority background threads that wait for device completion events per
 * calorimeter, keep the flash buttons disabled through the main thread marshaller while busy, and
 * report the first error on the UI thread.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Text;

using System.ComponentModel;
using System.Windows.Forms;

using System.Reflection;
using System.Threading;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Calorimetry;
using GaltaVan.LabAssistant.Devices.Implementations.Common.Base;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using PressureCalibrationWizard2 = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.PressureCalibrationWizard;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
  
  public class PressureSensorSettingsPage: System.Windows.Forms.Form, IDisplayStateListener {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Button buttonSetPressureSensor;
    private GaltaVan.LabAssistant.UI.SubscriberEdit editCurrOneBar;
    private GaltaVan.LabAssistant.UI.SubscriberEdit editCurrZeroBar;
    private GaltaVan.LabAssistant.UI.SubscriberEdit editOneBar;
    private GaltaVan.LabAssistant.UI.SubscriberEdit editZeroBar;
    private MultiCalControl calorimeterSelector;
    private System.Windows.Forms.Label label5;
    private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxHasSensor;
    private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxCurrHasSensor;
    private System.Windows.Forms.Button buttonCalibrate;
    private System.Windows.Forms.Label labelPressureInfo;
    private System.Windows.Forms.Label labelPressureInfoData;
    private GaltaVan.UI.RichTextLabel richTextLabel1;
    private GaltaVan.UI.RichTextLabel lblFitFunction;
    private GaltaVan.UI.RichTextLabel richTextLabel2;
    private GaltaVan.UI.RichTextLabel richTextLabel3;
    private GaltaVan.UI.RichTextLabel richTextLabel4;
    private GaltaVan.UI.RichTextLabel richTextLabel5;
    private GaltaVan.LabAssistant.UI.SubscriberEdit editADOffset;
    private GaltaVan.LabAssistant.UI.SubscriberEdit editADSpan;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Button buttonSetHasSensor;
    private System.Windows.Forms.Button buttonCalibrateAD;
    private System.Windows.Forms.Button buttonUpload;
    private System.Windows.Forms.Button buttonDownload;
    private System.Windows.Forms.Panel panelPressureData;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.GroupBox groupBox1;
    private SubscriberDateTimeLabel dateTimeLastADCalibration;
    private System.Windows.Forms.Label label16;

    /// <summary>
    /// Device that receives every write and flash request; its cache, looked up once in the
    /// constructor, is where all displayed values are read from.
    /// </summary>
    private readonly MultiCalorimeterDevice m_device;
    private readonly MultiCalorimeterDeviceCache m_deviceCache;

    /// <summary>
    /// True when the last refresh found uZeroBar values, which happens only when at least one
    /// calorimeter is selected and every selected one has a hardware data path; gates the set and
    /// calibrate buttons.
    /// </summary>
    private bool m_isValidSet = false;

    /// <summary>
    /// Written by the worker thread through FlashWorker.ButtonsEnabled and read on the UI thread in
    /// UpdateGroupEnable, hence volatile; true while an upload or download is running.
    /// </summary>
    private volatile bool m_flashBusy = false;

    /// <summary>
    /// Enabled only between OnShow and OnHide; the flash workers go through it to read and write
    /// button properties from their background thread.
    /// </summary>
    MainThreadMarshaller m_mainThreadMarshaller = new MainThreadMarshaller();

    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.buttonSetPressureSensor = new System.Windows.Forms.Button();
        this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
        this.richTextLabel3 = new GaltaVan.UI.RichTextLabel();
        this.labelPressureInfoData = new System.Windows.Forms.Label();
        this.labelPressureInfo = new System.Windows.Forms.Label();
        this.checkboxCurrHasSensor = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
        this.editCurrOneBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
        this.editCurrZeroBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
        this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
        this.lblFitFunction = new GaltaVan.UI.RichTextLabel();
        this.editOneBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
        this.editZeroBar = new GaltaVan.LabAssistant.UI.SubscriberEdit();
        this.checkboxHasSensor = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
        this.label5 = new System.Windows.Forms.Label();
        this.buttonCalibrate = new System.Windows.Forms.Button();
        this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
        this.richTextLabel5 = new GaltaVan.UI.RichTextLabel();
        this.editADOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
        this.editADSpan = new GaltaVan.LabAssistant.UI.SubscriberEdit();
        this.label1 = new System.Windows.Forms.Label();
        this.buttonSetHasSensor = new System.Windows.Forms.Button();
        this.buttonCalibrateAD = new System.Windows.Forms.Button();
        this.buttonUpload = new System.Windows.Forms.Button();
        this.buttonDownload = new System.Windows.Forms.Button();
        this.panelPressureData = new System.Windows.Forms.Panel();
        this.dateTimeLastADCalibration = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
        this.label16 = new System.Windows.Forms.Label();
        this.groupBox2 = new System.Windows.Forms.GroupBox();
        this.groupBox1 = new System.Windows.Forms.GroupBox();
        this.calorimeterSelector = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl();
        this.panelPressureData.SuspendLayout();
        this.groupBox2.SuspendLayout();
        this.groupBox1.SuspendLayout();
        this.SuspendLayout();
        // 
        // buttonSetPressureSensor
        // 
        this.buttonSetPressureSensor.Location = new System.Drawing.Point(265, 126);
        this.buttonSetPressureSensor.Name = "buttonSetPressureSensor";
        this.buttonSetPressureSensor.Size = new System.Drawing.Size(36, 26);
        this.buttonSetPressureSensor.TabIndex = 53;
        this.buttonSetPressureSensor.Text = "->";
        this.buttonSetPressureSensor.Click += new System.EventHandler(this.buttonSetPressureSensor_Click);
        // 
        // richTextLabel2
        // 
        this.richTextLabel2.Font = new System.Drawing.Font("Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.richTextLabel2.Location = new System.Drawing.Point(13, 39);
        this.richTextLabel2.Name = "richTextLabel2";
        this.richTextLabel2.RTF = "U{\\sub 1bar}:";
        this.richTextLabel2.Size = new System.Drawing.Size(53, 20);
        this.richTextLabel2.TabIndex = 61;
        // 
        // richTextLabel3
        // 
        this.richTextLabel3.Font = new System.Drawing.Font("Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.richTextLabel3.Location = new System.Drawing.Point(13, 14);
        this.richTextLabel3.Name = "richTextLabel3";
        this.richTextLabel3.RTF = "U{\\sub 0bar}:";
        this.richTextLabel3.Size = new System.Drawing.Size(75, 20);
        this.richTextLabel3.TabIndex = 60;
        // 
        // labelPressureInfoData
        // 
        this.labelPressureInfoData.Location = new System.Drawing.Point(111, 65);
        this.labelPressureInfoData.Name = "labelPressureInfoData";
        this.labelPressureInfoData.Size = new System.Drawing.Size(166, 38);
        this.labelPressureInfoData.TabIndex = 59;
        this.labelPressureInfoData.Text = "Pressure info data";
        // 
        // labelPressureInfo
        // 
        this.labelPressureInfo.Location = new System.Drawing.Point(10, 65);
        this.labelPressureInfo.Name = "labelPressureInfo";
        this.labelPressureInfo.Size = new System.Drawing.Size(94, 38);
        this.labelPressureInfo.TabIndex = 58;
        this.labelPressureInfo.Text = "Pressure info labels";
        // 
        // checkboxCurrHasSensor
        // 
        this.checkboxCurrHasSensor.AutoSize = true;
        this.checkboxCurrHasSensor.DataSetKey = null;
        this.checkboxCurrHasSensor.Location = new System.Drawing.Point(349, 39);
        this.checkboxCurrHasSensor.Name = "checkboxCurrHasSensor";
        this.checkboxCurrHasSensor.ReadOnlyDefault = true;
        this.checkboxCurrHasSensor.Size = new System.Drawing.Size(165, 17);
        this.checkboxCurrHasSensor.Subscribe = true;
        this.checkboxCurrHasSensor.TabIndex = 57;
        this.checkboxCurrHasSensor.Text = "Has ampoule pressure sensor";
        this.checkboxCurrHasSensor.ThreeState = true;
        // 
        // editCurrOneBar
        // 
        this.editCurrOneBar.BackColor = System.Drawing.Color.Transparent;
        this.editCurrOneBar.DataSetKey = "persistentData.publicData.pressureSensor.uOneBar";
        this.editCurrOneBar.EditColor = System.Drawing.SystemColors.Control;
        this.editCurrOneBar.Format = "#####.";
        this.editCurrOneBar.Location = new System.Drawing.Point(111, 39);
        this.editCurrOneBar.Name = "editCurrOneBar";
        this.editCurrOneBar.ReadOnlyDefault = true;
        this.editCurrOneBar.Size = new System.Drawing.Size(70, 20);
        this.editCurrOneBar.Subscribe = true;
        this.editCurrOneBar.TabIndex = 52;
        this.editCurrOneBar.TabStop = false;
        this.editCurrOneBar.UsePrefix = true;
        this.editCurrOneBar.WantedUnit = "V";
        // 
        // editCurrZeroBar
        // 
        this.editCurrZeroBar.BackColor = System.Drawing.Color.Transparent;
        this.editCurrZeroBar.DataSetKey = "persistentData.publicData.pressureSensor.uZeroBar";
        this.editCurrZeroBar.EditColor = System.Drawing.SystemColors.Control;
        this.editCurrZeroBar.Format = "#####.";
        this.editCurrZeroBar.Location = new System.Drawing.Point(111, 15);
        this.editCurrZeroBar.Name = "editCurrZeroBar";
        this.editCurrZeroBar.ReadOnlyDefault = true;
        this.editCurrZeroBar.Size = new System.Drawing.Size(70, 20);
        this.editCurrZeroBar.Subscribe = true;
        this.editCurrZeroBar.TabIndex = 51;
        this.editCurrZeroBar.TabStop = false;
        this.editCurrZeroBar.UsePrefix = true;
        this.editCurrZeroBar.WantedUnit = "V";
        // 
        // richTextLabel1
        // 
        this.richTextLabel1.Font = new System.Drawing.Font("Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.richTextLabel1.Location = new System.Drawing.Point(6, 44);
        this.richTextLabel1.Name = "richTextLabel1";
        this.richTextLabel1.RTF = "U{\\sub 1bar}:";
        this.richTextLabel1.Size = new System.Drawing.Size(45, 20);
        this.richTextLabel1.TabIndex = 59;
        // 
        // lblFitFunction
        // 
        this.lblFitFunction.Font = new System.Drawing.Font("Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblFitFunction.Location = new System.Drawing.Point(6, 19);
        this.lblFitFunction.Name = "lblFitFunction";
        this.lblFitFunction.RTF = "U{\\sub 0bar}:";
        this.lblFitFunction.Size = new System.Drawing.Size(45, 20);
        this.lblFitFunction.TabIndex = 58;
        // 
        // editOneBar
        // 
        this.editOneBar.BackColor = System.Drawing.Color.Transparent;
        this.editOneBar.DataSetKey = "persistentData.publicData.pressureSensor.uOneBar";
        this.editOneBar.EditColor = System.Drawing.SystemColors.Window;
        this.editOneBar.Format = "#####.";
        this.editOneBar.Location = new System.Drawing.Point(104, 44);
        this.editOneBar.Name = "editOneBar";
        this.editOneBar.ReadOnlyDefault = false;
        this.editOneBar.Size = new System.Drawing.Size(70, 20);
        this.editOneBar.TabIndex = 18;
        this.editOneBar.TabStop = false;
        this.editOneBar.UsePrefix = true;
        this.editOneBar.WantedUnit = "V";
        this.editOneBar.TextChanged += new System.EventHandler(this.pressureSetting_TextChanged);
        // 
        // editZeroBar
        // 
        this.editZeroBar.BackColor = System.Drawing.Color.Transparent;
        this.editZeroBar.DataSetKey = "persistentData.publicData.pressureSensor.uZeroBar";
        this.editZeroBar.EditColor = System.Drawing.SystemColors.Window;
        this.editZeroBar.Format = "#####.";
        this.editZeroBar.Location = new System.Drawing.Point(104, 20);
        this.editZeroBar.Name = "editZeroBar";
        this.editZeroBar.ReadOnlyDefault = false;
        this.editZeroBar.Size = new System.Drawing.Size(70, 20);
        this.editZeroBar.TabIndex = 16;
        this.editZeroBar.TabStop = false;
        this.editZeroBar.UsePrefix = true;
        this.editZeroBar.WantedUnit = "V";
        this.editZeroBar.TextChanged += new System.EventHandler(this.pressureSetting_TextChanged);
        // 
        // checkboxHasSensor
        // 
        this.checkboxHasSensor.AutoSize = true;
        this.checkboxHasSensor.DataSetKey = null;
        this.checkboxHasSensor.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.checkboxHasSensor.Location = new System.Drawing.Point(28, 39);
        this.checkboxHasSensor.Name = "checkboxHasSensor";
        this.checkboxHasSensor.ReadOnlyDefault = false;
        this.checkboxHasSensor.Size = new System.Drawing.Size(192, 17);
        this.checkboxHasSensor.TabIndex = 56;
        this.checkboxHasSensor.Text = "Has ampoule pressure sensor";
        this.checkboxHasSensor.ThreeState = true;
        this.checkboxHasSensor.CheckedChanged += new System.EventHandler(this.checkboxHasSensor_CheckedChanged);
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(12, 15);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(73, 13);
        this.label5.TabIndex = 55;
        this.label5.Text = "Calorimeter(s):";
        // 
        // buttonCalibrate
        // 
        this.buttonCalibrate.Location = new System.Drawing.Point(35, 183);
        this.buttonCalibrate.Name = "buttonCalibrate";
        this.buttonCalibrate.Size = new System.Drawing.Size(75, 23);
        this.buttonCalibrate.TabIndex = 57;
        this.buttonCalibrate.Text = "Calibrate...";
        this.buttonCalibrate.UseVisualStyleBackColor = true;
        this.buttonCalibrate.Click += new System.EventHandler(this.buttonCalibrate_Click);
        // 
        // richTextLabel4
        // 
        this.richTextLabel4.Font = new System.Drawing.Font("Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.richTextLabel4.Location = new System.Drawing.Point(35, 45);
        this.richTextLabel4.Name = "richTextLabel4";
        this.richTextLabel4.RTF = "AD offset:";
        this.richTextLabel4.Size = new System.Drawing.Size(58, 20);
        this.richTextLabel4.TabIndex = 65;
        // 
        // richTextLabel5
        // 
        this.richTextLabel5.Font = new System.Drawing.Font("Times New Roman", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.richTextLabel5.Location = new System.Drawing.Point(35, 20);
        this.richTextLabel5.Name = "richTextLabel5";
        this.richTextLabel5.RTF = "AD span:";
        this.richTextLabel5.Size = new System.Drawing.Size(58, 20);
        this.richTextLabel5.TabIndex = 64;
        // 
        // editADOffset
        // 
        this.editADOffset.BackColor = System.Drawing.Color.Transparent;
        this.editADOffset.DataSetKey = "persistentData.publicData.pressureSensor.adData.adOffset";
        this.editADOffset.EditColor = System.Drawing.SystemColors.Control;
        this.editADOffset.Format = "0.0000";
        this.editADOffset.Location = new System.Drawing.Point(133, 44);
        this.editADOffset.Name = "editADOffset";
        this.editADOffset.ParsePrefix = false;
        this.editADOffset.ReadOnlyDefault = true;
        this.editADOffset.Size = new System.Drawing.Size(70, 20);
        this.editADOffset.Subscribe = true;
        this.editADOffset.TabIndex = 63;
        this.editADOffset.TabStop = false;
        // 
        // editADSpan
        // 
        this.editADSpan.BackColor = System.Drawing.Color.Transparent;
        this.editADSpan.DataSetKey = "persistentData.publicData.pressureSensor.adData.uSpan";
        this.editADSpan.EditColor = System.Drawing.SystemColors.Control;
        this.editADSpan.Format = "0.0000";
        this.editADSpan.Location = new System.Drawing.Point(133, 20);
        this.editADSpan.Name = "editADSpan";
        this.editADSpan.ParsePrefix = false;
        this.editADSpan.ReadOnlyDefault = true;
        this.editADSpan.Size = new System.Drawing.Size(70, 20);
        this.editADSpan.Subscribe = true;
        this.editADSpan.TabIndex = 62;
        this.editADSpan.TabStop = false;
        this.editADSpan.WantedUnit = "V";
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label1.Location = new System.Drawing.Point(16, 0);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(118, 13);
        this.label1.TabIndex = 59;
        this.label1.Text = "Pressure sensor AD";
        // 
        // buttonSetHasSensor
        // 
        this.buttonSetHasSensor.Location = new System.Drawing.Point(292, 33);
        this.buttonSetHasSensor.Name = "buttonSetHasSensor";
        this.buttonSetHasSensor.Size = new System.Drawing.Size(36, 26);
        this.buttonSetHasSensor.TabIndex = 66;
        this.buttonSetHasSensor.Text = "->";
        this.buttonSetHasSensor.Click += new System.EventHandler(this.buttonSetHasSensor_Click);
        // 
        // buttonCalibrateAD
        // 
        this.buttonCalibrateAD.Location = new System.Drawing.Point(35, 71);
        this.buttonCalibrateAD.Name = "buttonCalibrateAD";
        this.buttonCalibrateAD.Size = new System.Drawing.Size(75, 23);
        this.buttonCalibrateAD.TabIndex = 67;
        this.buttonCalibrateAD.Text = "Calibrate...";
        this.buttonCalibrateAD.UseVisualStyleBackColor = true;
        this.buttonCalibrateAD.Click += new System.EventHandler(this.buttonCalibrateAD_Click);
        // 
        // buttonUpload
        // 
        this.buttonUpload.Location = new System.Drawing.Point(19, 233);
        this.buttonUpload.Name = "buttonUpload";
        this.buttonUpload.Size = new System.Drawing.Size(115, 23);
        this.buttonUpload.TabIndex = 68;
        this.buttonUpload.Text = "Upload to flash";
        this.buttonUpload.UseVisualStyleBackColor = true;
        this.buttonUpload.Click += new System.EventHandler(this.buttonUpload_Click);
        // 
        // buttonDownload
        // 
        this.buttonDownload.Location = new System.Drawing.Point(19, 262);
        this.buttonDownload.Name = "buttonDownload";
        this.buttonDownload.Size = new System.Drawing.Size(115, 23);
        this.buttonDownload.TabIndex = 70;
        this.buttonDownload.Text = "Download from flash";
        this.buttonDownload.UseVisualStyleBackColor = true;
        this.buttonDownload.Click += new System.EventHandler(this.buttonDownload_Click);
        // 
        // panelPressureData
        // 
        this.panelPressureData.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.panelPressureData.Controls.Add(this.dateTimeLastADCalibration);
        this.panelPressureData.Controls.Add(this.label16);
        this.panelPressureData.Controls.Add(this.groupBox2);
        this.panelPressureData.Controls.Add(this.groupBox1);
        this.panelPressureData.Controls.Add(this.label1);
        this.panelPressureData.Controls.Add(this.buttonDownload);
        this.panelPressureData.Controls.Add(this.buttonSetPressureSensor);
        this.panelPressureData.Controls.Add(this.editADSpan);
        this.panelPressureData.Controls.Add(this.buttonCalibrate);
        this.panelPressureData.Controls.Add(this.editADOffset);
        this.panelPressureData.Controls.Add(this.richTextLabel5);
        this.panelPressureData.Controls.Add(this.richTextLabel4);
        this.panelPressureData.Controls.Add(this.buttonCalibrateAD);
        this.panelPressureData.Controls.Add(this.buttonUpload);
        this.panelPressureData.Location = new System.Drawing.Point(28, 62);
        this.panelPressureData.Name = "panelPressureData";
        this.panelPressureData.Size = new System.Drawing.Size(635, 320);
        this.panelPressureData.TabIndex = 71;
        this.panelPressureData.Paint += new System.Windows.Forms.PaintEventHandler(this.panelPressureData_Paint);
        // 
        // dateTimeLastADCalibration
        // 
        this.dateTimeLastADCalibration.DataSetKey = null;
        this.dateTimeLastADCalibration.DefaultPrefix = null;
        this.dateTimeLastADCalibration.Location = new System.Drawing.Point(352, 76);
        this.dateTimeLastADCalibration.Name = "dateTimeLastADCalibration";
        this.dateTimeLastADCalibration.Size = new System.Drawing.Size(144, 18);
        this.dateTimeLastADCalibration.Subscribe = true;
        this.dateTimeLastADCalibration.TabIndex = 74;
        this.dateTimeLastADCalibration.Text = "Jan 01, 1970 1:02:03";
        this.dateTimeLastADCalibration.Undefined = false;
        this.dateTimeLastADCalibration.Value = 123.456789;
        this.dateTimeLastADCalibration.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(((((GaltaVan.LabAssistant.UI.ValueTransfer.Subscribe | GaltaVan.LabAssistant.UI.ValueTransfer.Publish) 
                    | GaltaVan.LabAssistant.UI.ValueTransfer.NotifySubscribe) 
                    | GaltaVan.LabAssistant.UI.ValueTransfer.NotifyPublish) 
                    | GaltaVan.LabAssistant.UI.ValueTransfer.CommitPublish)));
        // 
        // label16
        // 
        this.label16.Location = new System.Drawing.Point(130, 76);
        this.label16.Name = "label16";
        this.label16.Size = new System.Drawing.Size(190, 16);
        this.label16.TabIndex = 73;
        this.label16.Text = "Last gain calibration performed:";
        // 
        // groupBox2
        // 
        this.groupBox2.Controls.Add(this.editCurrOneBar);
        this.groupBox2.Controls.Add(this.editCurrZeroBar);
        this.groupBox2.Controls.Add(this.labelPressureInfo);
        this.groupBox2.Controls.Add(this.labelPressureInfoData);
        this.groupBox2.Controls.Add(this.richTextLabel3);
        this.groupBox2.Controls.Add(this.richTextLabel2);
        this.groupBox2.Location = new System.Drawing.Point(307, 100);
        this.groupBox2.Name = "groupBox2";
        this.groupBox2.Size = new System.Drawing.Size(296, 112);
        this.groupBox2.TabIndex = 72;
        this.groupBox2.TabStop = false;
        this.groupBox2.Text = "Current pressure sensor";
        // 
        // groupBox1
        // 
        this.groupBox1.Controls.Add(this.lblFitFunction);
        this.groupBox1.Controls.Add(this.editOneBar);
        this.groupBox1.Controls.Add(this.editZeroBar);
        this.groupBox1.Controls.Add(this.richTextLabel1);
        this.groupBox1.Location = new System.Drawing.Point(19, 100);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Size = new System.Drawing.Size(240, 77);
        this.groupBox1.TabIndex = 71;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "Set pressure sensor";
        // 
        // calorimeterSelector
        // 
        this.calorimeterSelector.BackColor = System.Drawing.SystemColors.Window;
        this.calorimeterSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.MarginFill;
        this.calorimeterSelector.DisableDisabledChannels = true;
        this.calorimeterSelector.Location = new System.Drawing.Point(108, 12);
        this.calorimeterSelector.Name = "calorimeterSelector";
        this.calorimeterSelector.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.SelectabilityCriterion.Always;
        this.calorimeterSelector.SelectedIndex = -1;
        this.calorimeterSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.SingleElement;
        this.calorimeterSelector.Size = new System.Drawing.Size(119, 21);
        this.calorimeterSelector.TabIndex = 54;
        this.calorimeterSelector.Text = "multiCalControl1";
        this.calorimeterSelector.SelectionChanged += new System.EventHandler(this.calorimeterSelector_SelectionChanged);
        // 
        // PressureSensorSettingsPage
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(660, 440);
        this.Controls.Add(this.panelPressureData);
        this.Controls.Add(this.buttonSetHasSensor);
        this.Controls.Add(this.checkboxCurrHasSensor);
        this.Controls.Add(this.checkboxHasSensor);
        this.Controls.Add(this.label5);
        this.Controls.Add(this.calorimeterSelector);
        this.Name = "PressureSensorSettingsPage";
        this.Text = "PressureSensorSettingsPage";
        this.panelPressureData.ResumeLayout(false);
        this.panelPressureData.PerformLayout();
        this.groupBox2.ResumeLayout(false);
        this.groupBox1.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    /// <param name="device">The multicalorimeter device</param>
    public PressureSensorSettingsPage(MultiCalorimeterDevice device) {
      m_device = device;
      m_deviceCache = 
        (MultiCalorimeterDeviceCache) GaltaVan.LabAssistant.Devices.
        DeviceCacheManager.GetDeviceCache(m_device);

      InitializeComponent();

      // The selector gets the device before index 0 is chosen, and the explicit refresh calls that
      // follow fill the controls for that first calorimeter.
      calorimeterSelector.MulticalorimeterDevice = device;
      calorimeterSelector.SelectedIndex = 0;

      UpdatePressureSettingsValues();
      UpdatePressureInfo();
    }

    /// <summary>
    /// Called when the page is shown
    /// </summary>
    public void OnShow() {
      try {
        UpdatePressureSettingsValues();
        UpdatePressureInfo();

        // Marshalling is switched on only after the controls have been refreshed for the current
        // selection.
        m_mainThreadMarshaller.Enabled = true;
      } catch (Exception x) {
        DeviceExceptionManager.OnShowFailed(x);
      }
    }

    /// <summary>
    /// Called when the page is hidden
    /// </summary>
    public void OnHide() {
      try {
        m_mainThreadMarshaller.Enabled = false;
      } catch (Exception x) {
        DeviceExceptionManager.OnHideFailed(x);
      }
    }

    /// <summary>
    /// Builds one value per selected calorimeter from the key "&lt;hardware data
    /// path&gt;.&lt;path&gt;". For example, "pressureSensor.uZeroBar" with base path B reads
    /// "B.pressureSensor.uZeroBar". If any selected calorimeter has no path, or nothing is
    /// selected, the result is empty and the bound controls receive no values.
    /// </summary>
    private GaltaVan.DataSets.Value[] GetHardwareValues(string path) {
      int[] selectedIndices = calorimeterSelector.SelectedIndices;

      GaltaVan.DataSets.Value[] hardwareValues =
        new GaltaVan.DataSets.Value[selectedIndices.Length];
      for (int i = 0; i < hardwareValues.Length; i++) {
        int index = selectedIndices[i];
        string pathPublicADHardwareData = 
          m_deviceCache.GetPathPublicADHardwareData(index);
        
        if (pathPublicADHardwareData == null) {
          return new GaltaVan.DataSets.Value[] {};
        }

        GaltaVan.DataSets.Value hardwareValue =
          m_deviceCache.GetValue(pathPublicADHardwareData + "." + path);

        hardwareValues[i] = hardwareValue;
      }

      return hardwareValues;
    }

    private void UpdateButtonEnable() {
      buttonSetHasSensor.Enabled = m_isValidSet;
      // Copying the new calibration voltages also requires both edited values to parse as valid.
      buttonSetPressureSensor.Enabled = 
        m_isValidSet && editZeroBar.ValueEx.Valid && editOneBar.ValueEx.Valid;
      bool allow = m_isValidSet;
      buttonCalibrateAD.Enabled = allow;
      buttonCalibrate.Enabled = allow;
    }

    void UpdateGroupEnable() {
      // The checkbox is three-state; in Windows Forms, Checked is true for both Checked and
      // Indeterminate, so a mixed selection keeps the panel enabled.
      bool enabled = checkboxHasSensor.Checked;

      // Enabling recursively would switch on every child, so when enabled the finer rules are
      // reapplied: set/calibrate follow m_isValidSet, and the flash buttons stay off while a
      // transfer is running.
      UIUtil.setEnabledRecursive(panelPressureData, enabled);
      if (enabled) {
        UpdateButtonEnable();
        buttonUpload.Enabled = !m_flashBusy;
        buttonDownload.Enabled = !m_flashBusy;
      }
    }

    private void UpdatePressureSettingsValues() {
      GaltaVan.DataSets.Value[] hasSensorValues = 
        GetHardwareValues("pressureSensor.hasSensor");

      // The same values feed the editable checkbox and its read-only "current" mirror, so both
      // start from the device state.
      checkboxHasSensor.SetDataSetValues(hasSensorValues);
      checkboxCurrHasSensor.SetDataSetValues(hasSensorValues);

      GaltaVan.DataSets.Value[] adOffsetValues = 
        GetHardwareValues("pressureSensor.adData.adOffset");
      editADOffset.SetDataSetValues(adOffsetValues);

      GaltaVan.DataSets.Value[] uSpanValues = 
        GetHardwareValues("pressureSensor.adData.uSpan");
      editADSpan.SetDataSetValues(uSpanValues);

      GaltaVan.DataSets.Value[] timeLastCalibration =
        GetHardwareValues("pressureSensor.adData.timeLastCalibration");
      dateTimeLastADCalibration.SetDataSetValues(timeLastCalibration);


      GaltaVan.DataSets.Value[] uZeroBarValues = 
        GetHardwareValues("pressureSensor.uZeroBar");
      // Editable and read-only voltage fields share one value array per key.
      editZeroBar.SetDataSetValues(uZeroBarValues);
      editCurrZeroBar.SetDataSetValues(uZeroBarValues);

      GaltaVan.DataSets.Value[] uOneBarValues = 
        GetHardwareValues("pressureSensor.uOneBar");
      editOneBar.SetDataSetValues(uOneBarValues);
      editCurrOneBar.SetDataSetValues(uOneBarValues);

      // Length is either zero or the number of selected calorimeters, because GetHardwareValues
      // returns an empty array as soon as one path is missing.
      m_isValidSet = uZeroBarValues.Length > 0;

      UpdateButtonEnable();

      
      UpdateGroupEnable();
    }

    /// <summary>
    /// Interpolates linearly between the stored 0 bar and 1 bar voltages: U = U0 + (U1 − U0)·P. For
    /// example, U0 = 0.5 V, U1 = 1.5 V and P = 2 bar give 2.5 V, and the line reads "2.5V (5V at
    /// sensor)". Label and data lines are appended in pairs so the two text columns stay aligned;
    /// nothing is appended if either voltage is invalid.
    /// </summary>
    private void GenerateCalibrationPointInfo(GaltaVan.DataSets.DataSet pressureSensorData, double P, StringBuilder labelDest, StringBuilder dataDest) {
      DoubleEx zeroBar = pressureSensorData.GetFloat("uZeroBar");
      DoubleEx oneBar = pressureSensorData.GetFloat("uOneBar");

      if (!zeroBar.Valid || !oneBar.Valid) {
        return;
      }

      double U = zeroBar.Value + (oneBar.Value - zeroBar.Value)*P;

      labelDest.Append(string.Format("U(P={0}bar):\n", 
        NumberConvert.DoubleToString(P, "####.p", Unit.BAR)));
      dataDest.Append(
        NumberConvert.DoubleToString(U, "####.p", Unit.VOLT) + "V ");
      dataDest.Append(
        "(" + NumberConvert.DoubleToString(U*2, "####.p", Unit.VOLT) +
        "V at sensor)");
      dataDest.Append("\n");
    }

    private void UpdatePressureInfo() {

      int[] selectedIndices = calorimeterSelector.SelectedIndices;

      // Per-sensor details are shown only for a single selected calorimeter; otherwise both info
      // labels are blanked.
      if (selectedIndices.Length != 1) {
        labelPressureInfo.Text = labelPressureInfoData.Text = "";
        return;
      }
      int selectedIndex = selectedIndices[0];

      string sensorId = m_device.GetAmpoulePressureSensorId(selectedIndex);
      string pathPublicADHardwareData =
          m_deviceCache.GetPathPublicADHardwareData(selectedIndex);

      if (pathPublicADHardwareData == null) {
        labelPressureInfo.Text = labelPressureInfoData.Text = "";
        return;
      }

      DataSet pressureSensorData =
        (DataSet)m_deviceCache.GetValue(pathPublicADHardwareData + 
        ".pressureSensor");

      // P_A and P_B are optional pressure points, and each valid one adds one interpolated line.
      DoubleEx pAPressure = pressureSensorData.GetFloat("P_A");
      DoubleEx pBPressure = pressureSensorData.GetFloat("P_B");

      StringBuilder labelInfo = new StringBuilder();
      StringBuilder dataInfo = new StringBuilder();

      labelInfo.Append("Sensor id:\n");
      dataInfo.Append(sensorId + "\n");

      if (pAPressure.Valid) {
        GenerateCalibrationPointInfo(pressureSensorData, 
          pAPressure.Value, labelInfo, dataInfo);
      }

      if (pBPressure.Valid) {
        GenerateCalibrationPointInfo(pressureSensorData, 
          pBPressure.Value, labelInfo, dataInfo);
      }

      labelPressureInfo.Text = labelInfo.ToString();
      labelPressureInfoData.Text = dataInfo.ToString();
    }

    private void calorimeterSelector_SelectionChanged(object sender, EventArgs e) {
      UpdatePressureSettingsValues();
      UpdatePressureInfo();
    }

    private void buttonSetPressureSensor_Click(object sender, EventArgs e) {
      try {
        int[] selectedIndices = calorimeterSelector.SelectedIndices;

        double zeroBar = editZeroBar.Value;
        double oneBar = editOneBar.Value;

        // The same two-point constants are written to every selected calorimeter, with the two
        // remaining arguments passed as null.
        for (int i = 0; i < selectedIndices.Length; i++) {
          int index = selectedIndices[i];
          m_device.SetAmpoulePressureConversionConstants(
            index, PressureCalibrationType.TwoPoint, 
            zeroBar, oneBar, null, null);
        }

        // Only the info text is rebuilt here; the bound edits are not re-read.
        UpdatePressureInfo();
      } catch (Exception x) {
        DeviceExceptionManager.ActionFailed(x);
      }
    }

    private void pressureSetting_TextChanged(object sender, EventArgs e) {
      UpdateButtonEnable();
    }

    /// <summary>
    /// Recomputes enablement so the panel follows the checkbox immediately, before anything is
    /// written to the device.
    /// </summary>
    private void checkboxHasSensor_CheckedChanged(object sender, EventArgs e) {
      UpdateButtonEnable();
      UpdateGroupEnable();
    }

    private void buttonCalibrate_Click(object sender, EventArgs e) {
      int[] selected = calorimeterSelector.getSelectedIndices();
      using (PressureCalibrationWizard2 dialog = 
        new PressureCalibrationWizard2(m_device, selected)) {
        dialog.ShowDialog(this);
      }

      // After the modal wizard closes, the info labels are rebuilt from the cache so newly stored
      // constants show up.
      UpdatePressureInfo();
    }

    private void panelPressureData_Paint(object sender, PaintEventArgs e) {

    }

    private void buttonCalibrateAD_Click(object sender, EventArgs e) {
      int[] selected = calorimeterSelector.getSelectedIndices();
      using (PressureADCalibrationWizard dialog =
        new PressureADCalibrationWizard(m_device, selected)) {
        dialog.ShowDialog(this);
      }

      UpdatePressureInfo();
    }

    private void buttonUpload_Click(object sender, EventArgs e) {
      int[] selected = calorimeterSelector.getSelectedIndices();

      // The worker's constructor runs here on the UI thread and disables both flash buttons before
      // the thread starts, so a second click cannot start a parallel transfer.
      Uploader uploader = new Uploader(this, selected);
      ThreadEx thread =
        new ThreadEx(new ThreadStart(uploader.Run));

      // Lowest priority keeps the transfer loop from competing with the UI thread.
      thread.Priority = System.Threading.ThreadPriority.Lowest;
      thread.Start();
    }

    private void buttonDownload_Click(object sender, EventArgs e) {
      int[] selected = calorimeterSelector.getSelectedIndices();

      Downloader downloader = new Downloader(this, selected);
      ThreadEx thread =
        new ThreadEx(new ThreadStart(downloader.Run));

      thread.Priority = System.Threading.ThreadPriority.Lowest;
      thread.Start();
    }

    private void buttonSetHasSensor_Click(object sender, EventArgs e) {
      try {
        int[] selectedIndices = calorimeterSelector.SelectedIndices;

        // Writes the flag to each selected calorimeter in turn; an exception stops the loop and is
        // handed to the device exception manager.
        bool hasSensor = checkboxHasSensor.Checked;

        for (int i = 0; i < selectedIndices.Length; i++) {
          int index = selectedIndices[i];
          m_device.SetHasAmpoulePressureSensor(index, hasSensor);
        }

        UpdatePressureInfo();
      } catch (Exception x) {
        DeviceExceptionManager.ActionFailed(x);
      }
    }

    /// <summary>
    /// Base for background jobs. ReportError shows at most one message per worker instance; later
    /// errors are dropped. BeginInvoke queues the MessageBox on the UI thread, with the page as
    /// owner.
    /// </summary>
    private class Worker {
      protected readonly PressureSensorSettingsPage m_owner;

      bool m_reportedError;
      string m_pendingMessage;

      #region Constructors
      internal Worker(PressureSensorSettingsPage owner) {
        m_owner = owner;
      }
      #endregion

      private void DoReportError() {
        MessageBox.Show(m_owner, m_pendingMessage, "TAM Assistant",
          MessageBoxButtons.OK);
      }

      protected void ReportError(string message) {
        if(m_reportedError) {
          return;
        }
        m_pendingMessage = message;
        m_reportedError = true;
        m_owner.BeginInvoke(new ThreadStart(DoReportError));
      }
    }

    private class FlashWorker: Worker {
      #region Constructors
      internal FlashWorker(PressureSensorSettingsPage owner):
        base(owner)
      { }
      #endregion

      /// <summary>
      /// The getter reads only the upload button. The setter first updates the busy flag used by
      /// UpdateGroupEnable, then sets both buttons through the marshaller.
      /// </summary>
      internal bool ButtonsEnabled {
        get {
          return (bool)
            m_owner.m_mainThreadMarshaller.GetProperty(
            m_owner.buttonUpload, "Enabled");
        }
        set {
          m_owner.m_flashBusy = !value;
          m_owner.m_mainThreadMarshaller.SetProperty(
            m_owner.buttonUpload, "Enabled", value);
          m_owner.m_mainThreadMarshaller.SetProperty(
            m_owner.buttonDownload, "Enabled", value);
        }
      }

    }

    private class Uploader: FlashWorker {
      private readonly int[] m_indexCalorimeters;

      private bool m_abort;

      /// <summary>
      /// Signalled by the completion handler; Run clears it before each request and then waits on
      /// it.
      /// </summary>
      private EventSemaphore m_event = new EventSemaphore(true);

      #region Constructors
      internal Uploader(PressureSensorSettingsPage owner,
        int[] indexCalorimeters):
        base(owner)
      {
        m_indexCalorimeters = indexCalorimeters;

        ButtonsEnabled = false;
      }
      #endregion

      /// <summary>
      /// Always signals, even on failure, so Run stops waiting right away; the abort flag then ends
      /// the loop after the first failed calorimeter.
      /// </summary>
      private void device_UploadedPressureCalibrationDataToFlash(object sender, 
        FlashLoadEventArgs e) {
        if (!e.Succeeded) {
          ReportError(string.Format("Upload failed. Message: \"{0}\"", 
            e.Message));
          m_abort = true;
        }
        m_event.Set();
      }

      /// <summary>
      /// Subscribes to the completion event, then handles the calorimeters one at a time: request,
      /// wait up to 30000 for the event, stop on timeout or failure. The finally block runs on
      /// every exit, including the early returns: it unsubscribes and re-enables the flash buttons.
      /// </summary>
      internal void Run() {
        m_owner.m_device.UploadedPressureCalibrationDataToFlash.Add(
          new FlashLoadEventHandler(device_UploadedPressureCalibrationDataToFlash));

        try {
          for (int i = 0; i < m_indexCalorimeters.Length; i++) {
            int indexCal = m_indexCalorimeters[i];

            m_event.clear();
            m_owner.m_device.UploadPressureCalibrationDataToFlash(indexCal);

            if (!m_event.@await(30000)) {
              ReportError("Operation timed out");
              return;
            }

            if (m_abort) {
              return;
            }

          }
        } catch (Exception x) {
          ReportError("Failed. Caught exception: " + x.ToString());
        } finally {
          m_owner.m_device.UploadedPressureCalibrationDataToFlash.Remove(new FlashLoadEventHandler(device_UploadedPressureCalibrationDataToFlash));

          ButtonsEnabled = true;
        }
      }
    }

    /// <summary>
    /// Same sequence as Uploader, but subscribes to the download-from-flash completion event and
    /// requests downloads; its handler name says "ToFlash" but it is attached to
    /// DownloadedPressureCalibrationDataFromFlash.
    /// </summary>
    private class Downloader: FlashWorker {
      private readonly int[] m_indexCalorimeters;

      private bool m_abort;

      private EventSemaphore m_event = new EventSemaphore(true);

      #region Constructors
      internal Downloader(PressureSensorSettingsPage owner,
        int[] indexCalorimeters):
        base(owner)
      {
        m_indexCalorimeters = indexCalorimeters;

        ButtonsEnabled = false;
      }
      #endregion

      private void device_DownloadedPressureCalibrationDataToFlash(object sender, 
        FlashLoadEventArgs e) {
        if (!e.Succeeded) {
          ReportError(string.Format("Download failed. Message: \"{0}\"", 
            e.Message));
          m_abort = true;
        }
        m_event.Set();
      }

      internal void Run() {
        m_owner.m_device.DownloadedPressureCalibrationDataFromFlash.Add(
          new FlashLoadEventHandler(device_DownloadedPressureCalibrationDataToFlash));

        try {
          for (int i = 0; i < m_indexCalorimeters.Length; i++) {
            int indexCal = m_indexCalorimeters[i];

            m_event.clear();
            m_owner.m_device.DownloadPressureCalibrationDataFromFlash(indexCal);

            // A timeout ends the whole download; the calorimeters that remain are not attempted.
            if (!m_event.@await(30000)) {
              ReportError("Operation timed out");
              return;
            }

            if (m_abort) {
              return;
            }

          }
        } catch (Exception x) {
          ReportError("Failed. Caught exception: " + x.ToString());
        } finally {
          m_owner.m_device.DownloadedPressureCalibrationDataFromFlash.Remove(new FlashLoadEventHandler(device_DownloadedPressureCalibrationDataToFlash));

          ButtonsEnabled = true;
        }
      }
    }
  }
  

}
