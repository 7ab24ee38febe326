/*
 * Shows a calorimeter device's Peltier heatsink settings in two matching columns: editable
 * controls on the left and read-only, subscribed controls on the right, both bound to the same
 * data-set keys under peltierRegulationData. Each arrow button reads its left-hand group and sends
 * the values to the device through a property or method, and the right-hand copies then show what
 * the device holds. Values for this page come from the device's cache, which the constructor
 * fetches once and GetValue reads. The mode radio buttons carry PeltierMode values as integer
 * tags, so the mode group's Value can be cast back to the enum.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Data;
    using System.Windows.Forms;

    using GaltaVan.LabAssistant.Devices;

    using GaltaVan.DataSets;

    public class PeltierHardwarePage : Form, IValueProvider
    {
        #region Member Data
        /// <summary>
        /// Device that every button handler writes to; it is also passed to the offset calibration
        /// dialog.
        /// </summary>
        private TAM3CalorimeterDevice device;

        /// <summary>
        /// Cache looked up once per page; GetValue reads all of its answers from it.
        /// </summary>
        private CalorimeterDeviceCache deviceCache;

        #endregion

        #region Constructor / Disposer
        /// <summary>
        /// Constructor
        /// </summary>
        public PeltierHardwarePage(TAM3CalorimeterDevice device) {
            this.device = device;
            // The explicit cast throws InvalidCastException if the manager returns a cache of
            // another type, so construction fails before any control exists.
            deviceCache = (CalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache(device);
            // This must run before the tag assignments below, because the radio-button fields are
            // null until it creates them. Those assignments then replace the tags set here with
            // the PeltierMode integers, so each Set/Curr pair shares one tag.
            InitializeComponent();

            // Initialize mode tags
            this.radioHeatsinkModeSetOff.Tag =
                this.radioHeatsinkModeCurrOff.Tag = (int) PeltierMode.Off;
            this.radioHeatsinkModeSetAllowCoax.Tag =
                this.radioHeatsinkModeCurrAllowCoax.Tag = (int) PeltierMode.AllowCoax;
            this.radioHeatsinkModeSetActivatedByThermostat.Tag = 
                this.radioHeatsinkModeCurrActivatedByThermostat.Tag = (int) PeltierMode.ActivatedByThermostat; 
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        protected override void Dispose(bool disposing) {
            // Only an explicit Dispose (disposing true) releases the container; the base class
            // then disposes the form's child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region IValueProvider Members

        /// <summary>
        /// Checks HasValue first, so an unknown path yields null instead of going on to the cache's
        /// own GetValue.
        /// </summary>
        public GaltaVan.DataSets.Value GetValue(string path)
        {
            if (!deviceCache.HasValue(path))
            {
                return null;
            }

            return deviceCache.GetValue(path);
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Controls named subscriberEdit*, subscriberCheckbox2, subscriberGroup1 and
        /// subscriberGroup2 are the read-only, subscribed mirrors of the edit*, checkbox*,
        /// groupConstantChoice and groupPeltierMode controls.
        /// </summary>
        private System.Windows.Forms.GroupBox groupBox29;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit43;
        private System.Windows.Forms.Label label90;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit42;
        private System.Windows.Forms.Label label88;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit39;
        private System.Windows.Forms.Label label65;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit40;
        private System.Windows.Forms.Label label66;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit52;
        private System.Windows.Forms.Label label78;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit53;
        private System.Windows.Forms.Label label79;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit54;
        private System.Windows.Forms.Label label80;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit55;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit56;
        private System.Windows.Forms.Label label81;
        private System.Windows.Forms.Label label82;
        private System.Windows.Forms.Button buttonSetPeltierHardwarePars;
        private System.Windows.Forms.GroupBox groupBox33;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSlackerTimeConstant;
        private System.Windows.Forms.Label label89;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editHeatsinkExternalTimeConstant;
        private System.Windows.Forms.Label label87;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editIPeltierDASpan;
        private System.Windows.Forms.Label label77;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editIPeltierOutputOffset;
        private System.Windows.Forms.Label label76;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editIPeltierPlateau;
        private System.Windows.Forms.Label label75;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editIPeltierToDTDt;
        private System.Windows.Forms.Label label71;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editPeltierUOffset;
        private System.Windows.Forms.Label label72;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editPeltierSeebeck;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editHeatsinkIntrinsicTimeConstant;
        private System.Windows.Forms.Label label73;
        private System.Windows.Forms.Label label74;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton13;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton3;
        private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup1;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
        private System.Windows.Forms.Button buttonChooseConstantDefinition;
        private GaltaVan.LabAssistant.UI.SubscriberGroup groupConstantChoice;
        private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup2;
        private GaltaVan.UI.TaggedRadioButton radioHeatsinkModeCurrActivatedByThermostat;
        private GaltaVan.UI.TaggedRadioButton radioHeatsinkModeCurrAllowCoax;
        private GaltaVan.UI.TaggedRadioButton radioHeatsinkModeCurrOff;
        private System.Windows.Forms.Button buttonSetPeltierMode;
        private GaltaVan.LabAssistant.UI.SubscriberGroup groupPeltierMode;
        private GaltaVan.UI.TaggedRadioButton radioHeatsinkModeSetActivatedByThermostat;
        private GaltaVan.UI.TaggedRadioButton radioHeatsinkModeSetAllowCoax;
        private GaltaVan.UI.TaggedRadioButton radioHeatsinkModeSetOff;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxHasDetector;
        private GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox2;
        private System.Windows.Forms.Button buttonCalibrateIOffset;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Layout is suspended on the form and every group before children are added and resumed at
        /// the end, so each container lays out once rather than once per added control.
        /// </summary>
        private void InitializeComponent() {
            this.groupBox29 = new System.Windows.Forms.GroupBox();
            this.subscriberCheckbox2 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.subscriberEdit43 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label90 = new System.Windows.Forms.Label();
            this.subscriberEdit42 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label88 = new System.Windows.Forms.Label();
            this.subscriberEdit39 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label65 = new System.Windows.Forms.Label();
            this.subscriberEdit40 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label66 = new System.Windows.Forms.Label();
            this.subscriberEdit52 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label78 = new System.Windows.Forms.Label();
            this.subscriberEdit53 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label79 = new System.Windows.Forms.Label();
            this.subscriberEdit54 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label80 = new System.Windows.Forms.Label();
            this.subscriberEdit55 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEdit56 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label81 = new System.Windows.Forms.Label();
            this.label82 = new System.Windows.Forms.Label();
            this.buttonSetPeltierHardwarePars = new System.Windows.Forms.Button();
            this.groupBox33 = new System.Windows.Forms.GroupBox();
            this.checkboxHasDetector = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.editSlackerTimeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label89 = new System.Windows.Forms.Label();
            this.editHeatsinkExternalTimeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label87 = new System.Windows.Forms.Label();
            this.editIPeltierDASpan = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label77 = new System.Windows.Forms.Label();
            this.editIPeltierOutputOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label76 = new System.Windows.Forms.Label();
            this.editIPeltierPlateau = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label75 = new System.Windows.Forms.Label();
            this.editIPeltierToDTDt = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label71 = new System.Windows.Forms.Label();
            this.editPeltierUOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label72 = new System.Windows.Forms.Label();
            this.editPeltierSeebeck = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editHeatsinkIntrinsicTimeConstant = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label73 = new System.Windows.Forms.Label();
            this.label74 = new System.Windows.Forms.Label();
            this.buttonChooseConstantDefinition = new System.Windows.Forms.Button();
            this.groupConstantChoice = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton13 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton3 = new GaltaVan.UI.TaggedRadioButton();
            this.subscriberGroup1 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
            this.subscriberGroup2 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.radioHeatsinkModeCurrActivatedByThermostat = new GaltaVan.UI.TaggedRadioButton();
            this.radioHeatsinkModeCurrAllowCoax = new GaltaVan.UI.TaggedRadioButton();
            this.radioHeatsinkModeCurrOff = new GaltaVan.UI.TaggedRadioButton();
            this.buttonSetPeltierMode = new System.Windows.Forms.Button();
            this.groupPeltierMode = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.radioHeatsinkModeSetActivatedByThermostat = new GaltaVan.UI.TaggedRadioButton();
            this.radioHeatsinkModeSetAllowCoax = new GaltaVan.UI.TaggedRadioButton();
            this.radioHeatsinkModeSetOff = new GaltaVan.UI.TaggedRadioButton();
            this.buttonCalibrateIOffset = new System.Windows.Forms.Button();
            this.groupBox29.SuspendLayout();
            this.groupBox33.SuspendLayout();
            this.groupConstantChoice.SuspendLayout();
            this.subscriberGroup1.SuspendLayout();
            this.subscriberGroup2.SuspendLayout();
            this.groupPeltierMode.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox29
            // 
            this.groupBox29.Controls.Add(this.subscriberCheckbox2);
            this.groupBox29.Controls.Add(this.subscriberEdit43);
            this.groupBox29.Controls.Add(this.label90);
            this.groupBox29.Controls.Add(this.subscriberEdit42);
            this.groupBox29.Controls.Add(this.label88);
            this.groupBox29.Controls.Add(this.subscriberEdit39);
            this.groupBox29.Controls.Add(this.label65);
            this.groupBox29.Controls.Add(this.subscriberEdit40);
            this.groupBox29.Controls.Add(this.label66);
            this.groupBox29.Controls.Add(this.subscriberEdit52);
            this.groupBox29.Controls.Add(this.label78);
            this.groupBox29.Controls.Add(this.subscriberEdit53);
            this.groupBox29.Controls.Add(this.label79);
            this.groupBox29.Controls.Add(this.subscriberEdit54);
            this.groupBox29.Controls.Add(this.label80);
            this.groupBox29.Controls.Add(this.subscriberEdit55);
            this.groupBox29.Controls.Add(this.subscriberEdit56);
            this.groupBox29.Controls.Add(this.label81);
            this.groupBox29.Controls.Add(this.label82);
            this.groupBox29.Location = new System.Drawing.Point(372, 10);
            this.groupBox29.Name = "groupBox29";
            this.groupBox29.Size = new System.Drawing.Size(298, 263);
            this.groupBox29.TabIndex = 21;
            this.groupBox29.TabStop = false;
            this.groupBox29.Text = "Current Hardware Parameters";
            // 
            // subscriberCheckbox2
            // 
            this.subscriberCheckbox2.AutoSize = true;
            this.subscriberCheckbox2.DataSetKey = "persistentData.publicData.peltierRegulationData.hasDetector";
            this.subscriberCheckbox2.Location = new System.Drawing.Point(15, 19);
            this.subscriberCheckbox2.Name = "subscriberCheckbox2";
            this.subscriberCheckbox2.ReadOnlyDefault = true;
            this.subscriberCheckbox2.Size = new System.Drawing.Size(108, 17);
            this.subscriberCheckbox2.Subscribe = true;
            this.subscriberCheckbox2.TabIndex = 20;
            this.subscriberCheckbox2.Text = "Detector installed";
            this.subscriberCheckbox2.ThreeState = true;
            // 
            // subscriberEdit43
            // 
            this.subscriberEdit43.AllowFocus = false;
            this.subscriberEdit43.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit43.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerTimeConstant";
            this.subscriberEdit43.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit43.Format = "#.####";
            this.subscriberEdit43.Location = new System.Drawing.Point(186, 232);
            this.subscriberEdit43.Name = "subscriberEdit43";
            this.subscriberEdit43.ParsePrefix = false;
            this.subscriberEdit43.ReadOnlyDefault = true;
            this.subscriberEdit43.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit43.Subscribe = true;
            this.subscriberEdit43.TabIndex = 19;
            this.subscriberEdit43.TabStop = false;
            this.subscriberEdit43.WantedUnit = "s";
            // 
            // label90
            // 
            this.label90.Location = new System.Drawing.Point(12, 236);
            this.label90.Name = "label90";
            this.label90.Size = new System.Drawing.Size(118, 14);
            this.label90.TabIndex = 18;
            this.label90.Text = "Slacker time-constant:";
            // 
            // subscriberEdit42
            // 
            this.subscriberEdit42.AllowFocus = false;
            this.subscriberEdit42.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit42.DataSetKey = "persistentData.publicData.peltierRegulationData.heatsinkUnregulatedTimeConstant" +
                "";
            this.subscriberEdit42.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit42.Format = "#.####";
            this.subscriberEdit42.Location = new System.Drawing.Point(186, 64);
            this.subscriberEdit42.Name = "subscriberEdit42";
            this.subscriberEdit42.ParsePrefix = false;
            this.subscriberEdit42.ReadOnlyDefault = true;
            this.subscriberEdit42.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit42.Subscribe = true;
            this.subscriberEdit42.TabIndex = 15;
            this.subscriberEdit42.TabStop = false;
            this.subscriberEdit42.WantedUnit = "s";
            // 
            // label88
            // 
            this.label88.Location = new System.Drawing.Point(12, 68);
            this.label88.Name = "label88";
            this.label88.Size = new System.Drawing.Size(164, 14);
            this.label88.TabIndex = 14;
            this.label88.Text = "Heatsink external time-constant:";
            // 
            // subscriberEdit39
            // 
            this.subscriberEdit39.AllowFocus = false;
            this.subscriberEdit39.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit39.DataSetKey = "persistentData.publicData.peltierRegulationData.iPeltierDASpan";
            this.subscriberEdit39.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit39.Format = "#.####";
            this.subscriberEdit39.Location = new System.Drawing.Point(186, 208);
            this.subscriberEdit39.Name = "subscriberEdit39";
            this.subscriberEdit39.ReadOnlyDefault = true;
            this.subscriberEdit39.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit39.Subscribe = true;
            this.subscriberEdit39.TabIndex = 13;
            this.subscriberEdit39.TabStop = false;
            this.subscriberEdit39.UsePrefix = true;
            this.subscriberEdit39.WantedUnit = "A";
            // 
            // label65
            // 
            this.label65.Location = new System.Drawing.Point(12, 212);
            this.label65.Name = "label65";
            this.label65.Size = new System.Drawing.Size(118, 14);
            this.label65.TabIndex = 12;
            this.label65.Text = "DA I-span:";
            // 
            // subscriberEdit40
            // 
            this.subscriberEdit40.AllowFocus = false;
            this.subscriberEdit40.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit40.DataSetKey = "persistentData.publicData.peltierRegulationData.iPeltierOutputOffset";
            this.subscriberEdit40.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit40.Format = "#.####";
            this.subscriberEdit40.Location = new System.Drawing.Point(186, 184);
            this.subscriberEdit40.Name = "subscriberEdit40";
            this.subscriberEdit40.ReadOnlyDefault = true;
            this.subscriberEdit40.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit40.Subscribe = true;
            this.subscriberEdit40.TabIndex = 11;
            this.subscriberEdit40.TabStop = false;
            this.subscriberEdit40.UsePrefix = true;
            this.subscriberEdit40.WantedUnit = "A";
            // 
            // label66
            // 
            this.label66.Location = new System.Drawing.Point(12, 188);
            this.label66.Name = "label66";
            this.label66.Size = new System.Drawing.Size(118, 14);
            this.label66.TabIndex = 10;
            this.label66.Text = "Output I-offset:";
            // 
            // subscriberEdit52
            // 
            this.subscriberEdit52.AllowFocus = false;
            this.subscriberEdit52.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit52.DataSetKey = "persistentData.publicData.peltierRegulationData.iPeltierPlateau";
            this.subscriberEdit52.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit52.Format = "#.####";
            this.subscriberEdit52.Location = new System.Drawing.Point(186, 160);
            this.subscriberEdit52.Name = "subscriberEdit52";
            this.subscriberEdit52.ReadOnlyDefault = true;
            this.subscriberEdit52.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit52.Subscribe = true;
            this.subscriberEdit52.TabIndex = 9;
            this.subscriberEdit52.TabStop = false;
            this.subscriberEdit52.UsePrefix = true;
            this.subscriberEdit52.WantedUnit = "A";
            // 
            // label78
            // 
            this.label78.Location = new System.Drawing.Point(12, 164);
            this.label78.Name = "label78";
            this.label78.Size = new System.Drawing.Size(118, 14);
            this.label78.TabIndex = 8;
            this.label78.Text = "Plateau current:";
            // 
            // subscriberEdit53
            // 
            this.subscriberEdit53.AllowFocus = false;
            this.subscriberEdit53.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit53.DataSetKey = "persistentData.publicData.peltierRegulationData.iPeltierToDTDt";
            this.subscriberEdit53.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit53.Format = "#.####";
            this.subscriberEdit53.Location = new System.Drawing.Point(186, 136);
            this.subscriberEdit53.Name = "subscriberEdit53";
            this.subscriberEdit53.ReadOnlyDefault = true;
            this.subscriberEdit53.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit53.Subscribe = true;
            this.subscriberEdit53.TabIndex = 7;
            this.subscriberEdit53.TabStop = false;
            this.subscriberEdit53.UsePrefix = true;
            // 
            // label79
            // 
            this.label79.Location = new System.Drawing.Point(12, 140);
            this.label79.Name = "label79";
            this.label79.Size = new System.Drawing.Size(118, 14);
            this.label79.TabIndex = 6;
            this.label79.Text = "d(dT/dt)/dI:";
            // 
            // subscriberEdit54
            // 
            this.subscriberEdit54.AllowFocus = false;
            this.subscriberEdit54.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit54.DataSetKey = "persistentData.publicData.peltierRegulationData.peltierUOffset";
            this.subscriberEdit54.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit54.Format = "#.####";
            this.subscriberEdit54.Location = new System.Drawing.Point(186, 112);
            this.subscriberEdit54.Name = "subscriberEdit54";
            this.subscriberEdit54.ReadOnlyDefault = true;
            this.subscriberEdit54.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit54.Subscribe = true;
            this.subscriberEdit54.TabIndex = 5;
            this.subscriberEdit54.TabStop = false;
            this.subscriberEdit54.UsePrefix = true;
            this.subscriberEdit54.WantedUnit = "V";
            // 
            // label80
            // 
            this.label80.Location = new System.Drawing.Point(12, 116);
            this.label80.Name = "label80";
            this.label80.Size = new System.Drawing.Size(146, 14);
            this.label80.TabIndex = 4;
            this.label80.Text = "Measurement U-offset:";
            // 
            // subscriberEdit55
            // 
            this.subscriberEdit55.AllowFocus = false;
            this.subscriberEdit55.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit55.DataSetKey = "persistentData.publicData.peltierRegulationData.peltierSeebeck";
            this.subscriberEdit55.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit55.Format = "#.####";
            this.subscriberEdit55.Location = new System.Drawing.Point(186, 88);
            this.subscriberEdit55.Name = "subscriberEdit55";
            this.subscriberEdit55.ReadOnlyDefault = true;
            this.subscriberEdit55.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit55.Subscribe = true;
            this.subscriberEdit55.TabIndex = 2;
            this.subscriberEdit55.TabStop = false;
            this.subscriberEdit55.UsePrefix = true;
            this.subscriberEdit55.WantedUnit = "V/K";
            // 
            // subscriberEdit56
            // 
            this.subscriberEdit56.AllowFocus = false;
            this.subscriberEdit56.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit56.DataSetKey = "persistentData.publicData.peltierRegulationData.heatsinkIntrinsicTimeConstant";
            this.subscriberEdit56.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit56.Format = "#.####";
            this.subscriberEdit56.Location = new System.Drawing.Point(186, 40);
            this.subscriberEdit56.Name = "subscriberEdit56";
            this.subscriberEdit56.ReadOnlyDefault = true;
            this.subscriberEdit56.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit56.Subscribe = true;
            this.subscriberEdit56.TabIndex = 3;
            this.subscriberEdit56.TabStop = false;
            this.subscriberEdit56.UsePrefix = true;
            this.subscriberEdit56.WantedUnit = "s";
            // 
            // label81
            // 
            this.label81.Location = new System.Drawing.Point(12, 92);
            this.label81.Name = "label81";
            this.label81.Size = new System.Drawing.Size(136, 14);
            this.label81.TabIndex = 1;
            this.label81.Text = "Seebeck:";
            // 
            // label82
            // 
            this.label82.Location = new System.Drawing.Point(12, 44);
            this.label82.Name = "label82";
            this.label82.Size = new System.Drawing.Size(164, 14);
            this.label82.TabIndex = 0;
            this.label82.Text = "Heatsink intrinsic time-constant:";
            // 
            // buttonSetPeltierHardwarePars
            // 
            this.buttonSetPeltierHardwarePars.Location = new System.Drawing.Point(322, 126);
            this.buttonSetPeltierHardwarePars.Name = "buttonSetPeltierHardwarePars";
            this.buttonSetPeltierHardwarePars.Size = new System.Drawing.Size(36, 26);
            this.buttonSetPeltierHardwarePars.TabIndex = 20;
            this.buttonSetPeltierHardwarePars.Text = "->";
            this.buttonSetPeltierHardwarePars.Click += new System.EventHandler(this.buttonSetPeltierHardwarePars_Click);
            // 
            // groupBox33
            // 
            this.groupBox33.Controls.Add(this.checkboxHasDetector);
            this.groupBox33.Controls.Add(this.editSlackerTimeConstant);
            this.groupBox33.Controls.Add(this.label89);
            this.groupBox33.Controls.Add(this.editHeatsinkExternalTimeConstant);
            this.groupBox33.Controls.Add(this.label87);
            this.groupBox33.Controls.Add(this.editIPeltierDASpan);
            this.groupBox33.Controls.Add(this.label77);
            this.groupBox33.Controls.Add(this.editIPeltierOutputOffset);
            this.groupBox33.Controls.Add(this.label76);
            this.groupBox33.Controls.Add(this.editIPeltierPlateau);
            this.groupBox33.Controls.Add(this.label75);
            this.groupBox33.Controls.Add(this.editIPeltierToDTDt);
            this.groupBox33.Controls.Add(this.label71);
            this.groupBox33.Controls.Add(this.editPeltierUOffset);
            this.groupBox33.Controls.Add(this.label72);
            this.groupBox33.Controls.Add(this.editPeltierSeebeck);
            this.groupBox33.Controls.Add(this.editHeatsinkIntrinsicTimeConstant);
            this.groupBox33.Controls.Add(this.label73);
            this.groupBox33.Controls.Add(this.label74);
            this.groupBox33.Location = new System.Drawing.Point(10, 10);
            this.groupBox33.Name = "groupBox33";
            this.groupBox33.Size = new System.Drawing.Size(298, 263);
            this.groupBox33.TabIndex = 19;
            this.groupBox33.TabStop = false;
            this.groupBox33.Text = "Set Hardware Parameters";
            // 
            // checkboxHasDetector
            // 
            this.checkboxHasDetector.AutoSize = true;
            this.checkboxHasDetector.DataSetKey = "persistentData.publicData.peltierRegulationData.hasDetector";
            this.checkboxHasDetector.Location = new System.Drawing.Point(15, 19);
            this.checkboxHasDetector.Name = "checkboxHasDetector";
            this.checkboxHasDetector.ReadOnlyDefault = false;
            this.checkboxHasDetector.Size = new System.Drawing.Size(108, 17);
            this.checkboxHasDetector.TabIndex = 18;
            this.checkboxHasDetector.Text = "Detector installed";
            this.checkboxHasDetector.ThreeState = true;
            // 
            // editSlackerTimeConstant
            // 
            this.editSlackerTimeConstant.AllowFocus = false;
            this.editSlackerTimeConstant.BackColor = System.Drawing.Color.Transparent;
            this.editSlackerTimeConstant.DataSetKey = "persistentData.publicData.peltierRegulationData.slackerTimeConstant";
            this.editSlackerTimeConstant.EditColor = System.Drawing.SystemColors.Window;
            this.editSlackerTimeConstant.Format = "#.####";
            this.editSlackerTimeConstant.Location = new System.Drawing.Point(186, 232);
            this.editSlackerTimeConstant.Name = "editSlackerTimeConstant";
            this.editSlackerTimeConstant.ParsePrefix = false;
            this.editSlackerTimeConstant.ReadOnlyDefault = false;
            this.editSlackerTimeConstant.Size = new System.Drawing.Size(70, 20);
            this.editSlackerTimeConstant.TabIndex = 17;
            this.editSlackerTimeConstant.TabStop = false;
            this.editSlackerTimeConstant.WantedUnit = "s";
            // 
            // label89
            // 
            this.label89.Location = new System.Drawing.Point(12, 236);
            this.label89.Name = "label89";
            this.label89.Size = new System.Drawing.Size(118, 14);
            this.label89.TabIndex = 16;
            this.label89.Text = "Slacker time-constant:";
            // 
            // editHeatsinkExternalTimeConstant
            // 
            this.editHeatsinkExternalTimeConstant.AllowFocus = false;
            this.editHeatsinkExternalTimeConstant.BackColor = System.Drawing.Color.Transparent;
            this.editHeatsinkExternalTimeConstant.DataSetKey = "persistentData.publicData.peltierRegulationData.heatsinkUnregulatedTimeConstant" +
                "";
            this.editHeatsinkExternalTimeConstant.EditColor = System.Drawing.SystemColors.Window;
            this.editHeatsinkExternalTimeConstant.Format = "#.####";
            this.editHeatsinkExternalTimeConstant.Location = new System.Drawing.Point(186, 64);
            this.editHeatsinkExternalTimeConstant.Name = "editHeatsinkExternalTimeConstant";
            this.editHeatsinkExternalTimeConstant.ParsePrefix = false;
            this.editHeatsinkExternalTimeConstant.ReadOnlyDefault = false;
            this.editHeatsinkExternalTimeConstant.Size = new System.Drawing.Size(70, 20);
            this.editHeatsinkExternalTimeConstant.TabIndex = 15;
            this.editHeatsinkExternalTimeConstant.TabStop = false;
            this.editHeatsinkExternalTimeConstant.WantedUnit = "s";
            // 
            // label87
            // 
            this.label87.Location = new System.Drawing.Point(12, 68);
            this.label87.Name = "label87";
            this.label87.Size = new System.Drawing.Size(166, 14);
            this.label87.TabIndex = 14;
            this.label87.Text = "Heatsink external time-constant:";
            // 
            // editIPeltierDASpan
            // 
            this.editIPeltierDASpan.AllowFocus = false;
            this.editIPeltierDASpan.BackColor = System.Drawing.Color.Transparent;
            this.editIPeltierDASpan.DataSetKey = "persistentData.publicData.peltierRegulationData.iPeltierDASpan";
            this.editIPeltierDASpan.EditColor = System.Drawing.SystemColors.Window;
            this.editIPeltierDASpan.Format = "#.####";
            this.editIPeltierDASpan.Location = new System.Drawing.Point(186, 208);
            this.editIPeltierDASpan.Name = "editIPeltierDASpan";
            this.editIPeltierDASpan.ReadOnlyDefault = false;
            this.editIPeltierDASpan.Size = new System.Drawing.Size(70, 20);
            this.editIPeltierDASpan.TabIndex = 13;
            this.editIPeltierDASpan.TabStop = false;
            this.editIPeltierDASpan.UsePrefix = true;
            this.editIPeltierDASpan.WantedUnit = "A";
            // 
            // label77
            // 
            this.label77.Location = new System.Drawing.Point(12, 212);
            this.label77.Name = "label77";
            this.label77.Size = new System.Drawing.Size(118, 14);
            this.label77.TabIndex = 12;
            this.label77.Text = "DA I-span:";
            // 
            // editIPeltierOutputOffset
            // 
            this.editIPeltierOutputOffset.AllowFocus = false;
            this.editIPeltierOutputOffset.BackColor = System.Drawing.Color.Transparent;
            this.editIPeltierOutputOffset.DataSetKey = "persistentData.publicData.peltierRegulationData.iPeltierOutputOffset";
            this.editIPeltierOutputOffset.EditColor = System.Drawing.SystemColors.Window;
            this.editIPeltierOutputOffset.Format = "#.####";
            this.editIPeltierOutputOffset.Location = new System.Drawing.Point(186, 184);
            this.editIPeltierOutputOffset.Name = "editIPeltierOutputOffset";
            this.editIPeltierOutputOffset.ReadOnlyDefault = false;
            this.editIPeltierOutputOffset.Size = new System.Drawing.Size(70, 20);
            this.editIPeltierOutputOffset.TabIndex = 11;
            this.editIPeltierOutputOffset.TabStop = false;
            this.editIPeltierOutputOffset.UsePrefix = true;
            this.editIPeltierOutputOffset.WantedUnit = "A";
            // 
            // label76
            // 
            this.label76.Location = new System.Drawing.Point(12, 188);
            this.label76.Name = "label76";
            this.label76.Size = new System.Drawing.Size(118, 14);
            this.label76.TabIndex = 10;
            this.label76.Text = "Output I-offset:";
            // 
            // editIPeltierPlateau
            // 
            this.editIPeltierPlateau.AllowFocus = false;
            this.editIPeltierPlateau.BackColor = System.Drawing.Color.Transparent;
            this.editIPeltierPlateau.DataSetKey = "persistentData.publicData.peltierRegulationData.iPeltierPlateau";
            this.editIPeltierPlateau.EditColor = System.Drawing.SystemColors.Window;
            this.editIPeltierPlateau.Format = "#.####";
            this.editIPeltierPlateau.Location = new System.Drawing.Point(186, 160);
            this.editIPeltierPlateau.Name = "editIPeltierPlateau";
            this.editIPeltierPlateau.ReadOnlyDefault = false;
            this.editIPeltierPlateau.Size = new System.Drawing.Size(70, 20);
            this.editIPeltierPlateau.TabIndex = 9;
            this.editIPeltierPlateau.TabStop = false;
            this.editIPeltierPlateau.UsePrefix = true;
            this.editIPeltierPlateau.WantedUnit = "A";
            // 
            // label75
            // 
            this.label75.Location = new System.Drawing.Point(12, 164);
            this.label75.Name = "label75";
            this.label75.Size = new System.Drawing.Size(118, 14);
            this.label75.TabIndex = 8;
            this.label75.Text = "Plateau current:";
            // 
            // editIPeltierToDTDt
            // 
            this.editIPeltierToDTDt.AllowFocus = false;
            this.editIPeltierToDTDt.BackColor = System.Drawing.Color.Transparent;
            this.editIPeltierToDTDt.DataSetKey = "persistentData.publicData.peltierRegulationData.iPeltierToDTDt";
            this.editIPeltierToDTDt.EditColor = System.Drawing.SystemColors.Window;
            this.editIPeltierToDTDt.Format = "#.####";
            this.editIPeltierToDTDt.Location = new System.Drawing.Point(186, 136);
            this.editIPeltierToDTDt.Name = "editIPeltierToDTDt";
            this.editIPeltierToDTDt.ReadOnlyDefault = false;
            this.editIPeltierToDTDt.Size = new System.Drawing.Size(70, 20);
            this.editIPeltierToDTDt.TabIndex = 7;
            this.editIPeltierToDTDt.TabStop = false;
            this.editIPeltierToDTDt.UsePrefix = true;
            this.editIPeltierToDTDt.WantedUnit = "K*A^-1*s^-1";
            // 
            // label71
            // 
            this.label71.Location = new System.Drawing.Point(12, 140);
            this.label71.Name = "label71";
            this.label71.Size = new System.Drawing.Size(118, 14);
            this.label71.TabIndex = 6;
            this.label71.Text = "d(dT/dt)/dI:";
            // 
            // editPeltierUOffset
            // 
            this.editPeltierUOffset.AllowFocus = false;
            this.editPeltierUOffset.BackColor = System.Drawing.Color.Transparent;
            this.editPeltierUOffset.DataSetKey = "persistentData.publicData.peltierRegulationData.peltierUOffset";
            this.editPeltierUOffset.EditColor = System.Drawing.SystemColors.Window;
            this.editPeltierUOffset.Format = "#.####";
            this.editPeltierUOffset.Location = new System.Drawing.Point(186, 112);
            this.editPeltierUOffset.Name = "editPeltierUOffset";
            this.editPeltierUOffset.ReadOnlyDefault = false;
            this.editPeltierUOffset.Size = new System.Drawing.Size(70, 20);
            this.editPeltierUOffset.TabIndex = 5;
            this.editPeltierUOffset.TabStop = false;
            this.editPeltierUOffset.UsePrefix = true;
            this.editPeltierUOffset.WantedUnit = "V";
            // 
            // label72
            // 
            this.label72.Location = new System.Drawing.Point(12, 116);
            this.label72.Name = "label72";
            this.label72.Size = new System.Drawing.Size(146, 14);
            this.label72.TabIndex = 4;
            this.label72.Text = "Measurement U-offset:";
            // 
            // editPeltierSeebeck
            // 
            this.editPeltierSeebeck.AllowFocus = false;
            this.editPeltierSeebeck.BackColor = System.Drawing.Color.Transparent;
            this.editPeltierSeebeck.DataSetKey = "persistentData.publicData.peltierRegulationData.peltierSeebeck";
            this.editPeltierSeebeck.EditColor = System.Drawing.SystemColors.Window;
            this.editPeltierSeebeck.Format = "#.####";
            this.editPeltierSeebeck.Location = new System.Drawing.Point(186, 88);
            this.editPeltierSeebeck.Name = "editPeltierSeebeck";
            this.editPeltierSeebeck.ReadOnlyDefault = false;
            this.editPeltierSeebeck.Size = new System.Drawing.Size(70, 20);
            this.editPeltierSeebeck.TabIndex = 2;
            this.editPeltierSeebeck.TabStop = false;
            this.editPeltierSeebeck.UsePrefix = true;
            this.editPeltierSeebeck.WantedUnit = "V/K";
            // 
            // editHeatsinkIntrinsicTimeConstant
            // 
            this.editHeatsinkIntrinsicTimeConstant.AllowFocus = false;
            this.editHeatsinkIntrinsicTimeConstant.BackColor = System.Drawing.Color.Transparent;
            this.editHeatsinkIntrinsicTimeConstant.DataSetKey = "persistentData.publicData.peltierRegulationData.heatsinkIntrinsicTimeConstant";
            this.editHeatsinkIntrinsicTimeConstant.EditColor = System.Drawing.SystemColors.Window;
            this.editHeatsinkIntrinsicTimeConstant.Format = "#.####";
            this.editHeatsinkIntrinsicTimeConstant.Location = new System.Drawing.Point(186, 40);
            this.editHeatsinkIntrinsicTimeConstant.Name = "editHeatsinkIntrinsicTimeConstant";
            this.editHeatsinkIntrinsicTimeConstant.ReadOnlyDefault = false;
            this.editHeatsinkIntrinsicTimeConstant.Size = new System.Drawing.Size(70, 20);
            this.editHeatsinkIntrinsicTimeConstant.TabIndex = 3;
            this.editHeatsinkIntrinsicTimeConstant.TabStop = false;
            this.editHeatsinkIntrinsicTimeConstant.UsePrefix = true;
            this.editHeatsinkIntrinsicTimeConstant.WantedUnit = "s";
            this.editHeatsinkIntrinsicTimeConstant.Click += new System.EventHandler(this.editHeatsinkIntrinsicTimeConstant_Click);
            // 
            // label73
            // 
            this.label73.Location = new System.Drawing.Point(12, 92);
            this.label73.Name = "label73";
            this.label73.Size = new System.Drawing.Size(136, 14);
            this.label73.TabIndex = 1;
            this.label73.Text = "Seebeck:";
            // 
            // label74
            // 
            this.label74.Location = new System.Drawing.Point(12, 44);
            this.label74.Name = "label74";
            this.label74.Size = new System.Drawing.Size(164, 14);
            this.label74.TabIndex = 0;
            this.label74.Text = "Heatsink intrinsic time-constant:";
            // 
            // buttonChooseConstantDefinition
            // 
            this.buttonChooseConstantDefinition.Location = new System.Drawing.Point(322, 299);
            this.buttonChooseConstantDefinition.Name = "buttonChooseConstantDefinition";
            this.buttonChooseConstantDefinition.Size = new System.Drawing.Size(36, 26);
            this.buttonChooseConstantDefinition.TabIndex = 47;
            this.buttonChooseConstantDefinition.Text = "->";
            this.buttonChooseConstantDefinition.Click += new System.EventHandler(this.buttonChooseConstantDefinition_Click);
            // 
            // groupConstantChoice
            // 
            this.groupConstantChoice.Controls.Add(this.taggedRadioButton13);
            this.groupConstantChoice.Controls.Add(this.taggedRadioButton3);
            this.groupConstantChoice.DataSetKey = "persistentData.publicData.peltierRegulationData.temperatureFunctionsEnabled";
            this.groupConstantChoice.Location = new System.Drawing.Point(10, 279);
            this.groupConstantChoice.Name = "groupConstantChoice";
            this.groupConstantChoice.ReadOnlyDefault = false;
            this.groupConstantChoice.Size = new System.Drawing.Size(298, 68);
            this.groupConstantChoice.TabIndex = 46;
            this.groupConstantChoice.TabStop = false;
            this.groupConstantChoice.Text = "Choose constant definition";
            this.groupConstantChoice.Undefined = false;
            this.groupConstantChoice.Value = 0;
            // 
            // taggedRadioButton13
            // 
            this.taggedRadioButton13.AutoCheck = false;
            this.taggedRadioButton13.Location = new System.Drawing.Point(10, 36);
            this.taggedRadioButton13.Name = "taggedRadioButton13";
            this.taggedRadioButton13.Readonly = false;
            this.taggedRadioButton13.Size = new System.Drawing.Size(236, 24);
            this.taggedRadioButton13.TabIndex = 1;
            this.taggedRadioButton13.Tag = 1;
            this.taggedRadioButton13.Text = "Calibrated constants (where applicable)";
            // 
            // taggedRadioButton3
            // 
            this.taggedRadioButton3.AutoCheck = false;
            this.taggedRadioButton3.Checked = true;
            this.taggedRadioButton3.Location = new System.Drawing.Point(10, 14);
            this.taggedRadioButton3.Name = "taggedRadioButton3";
            this.taggedRadioButton3.Readonly = false;
            this.taggedRadioButton3.Size = new System.Drawing.Size(192, 24);
            this.taggedRadioButton3.TabIndex = 0;
            this.taggedRadioButton3.TabStop = true;
            this.taggedRadioButton3.Tag = 0;
            this.taggedRadioButton3.Text = "Manually entered constants";
            // 
            // subscriberGroup1
            // 
            this.subscriberGroup1.Controls.Add(this.taggedRadioButton1);
            this.subscriberGroup1.Controls.Add(this.taggedRadioButton2);
            this.subscriberGroup1.DataSetKey = "persistentData.publicData.peltierRegulationData.temperatureFunctionsEnabled";
            this.subscriberGroup1.Location = new System.Drawing.Point(372, 279);
            this.subscriberGroup1.Name = "subscriberGroup1";
            this.subscriberGroup1.ReadOnlyDefault = true;
            this.subscriberGroup1.Size = new System.Drawing.Size(298, 68);
            this.subscriberGroup1.Subscribe = true;
            this.subscriberGroup1.TabIndex = 48;
            this.subscriberGroup1.TabStop = false;
            this.subscriberGroup1.Text = "Chosen constant definition";
            this.subscriberGroup1.Undefined = false;
            this.subscriberGroup1.Value = 0;
            // 
            // taggedRadioButton1
            // 
            this.taggedRadioButton1.AutoCheck = false;
            this.taggedRadioButton1.Location = new System.Drawing.Point(10, 36);
            this.taggedRadioButton1.Name = "taggedRadioButton1";
            this.taggedRadioButton1.Readonly = false;
            this.taggedRadioButton1.Size = new System.Drawing.Size(236, 24);
            this.taggedRadioButton1.TabIndex = 1;
            this.taggedRadioButton1.Tag = 1;
            this.taggedRadioButton1.Text = "Calibrated constants (where applicable)";
            // 
            // taggedRadioButton2
            // 
            this.taggedRadioButton2.AutoCheck = false;
            this.taggedRadioButton2.Checked = true;
            this.taggedRadioButton2.Location = new System.Drawing.Point(10, 14);
            this.taggedRadioButton2.Name = "taggedRadioButton2";
            this.taggedRadioButton2.Readonly = false;
            this.taggedRadioButton2.Size = new System.Drawing.Size(192, 24);
            this.taggedRadioButton2.TabIndex = 0;
            this.taggedRadioButton2.TabStop = true;
            this.taggedRadioButton2.Tag = 0;
            this.taggedRadioButton2.Text = "Manually entered constants";
            // 
            // subscriberGroup2
            // 
            this.subscriberGroup2.Controls.Add(this.radioHeatsinkModeCurrActivatedByThermostat);
            this.subscriberGroup2.Controls.Add(this.radioHeatsinkModeCurrAllowCoax);
            this.subscriberGroup2.Controls.Add(this.radioHeatsinkModeCurrOff);
            this.subscriberGroup2.DataSetKey = "persistentData.publicData.peltierRegulationData.mode";
            this.subscriberGroup2.Location = new System.Drawing.Point(370, 353);
            this.subscriberGroup2.Name = "subscriberGroup2";
            this.subscriberGroup2.ReadOnlyDefault = true;
            this.subscriberGroup2.Size = new System.Drawing.Size(298, 90);
            this.subscriberGroup2.Subscribe = true;
            this.subscriberGroup2.TabIndex = 54;
            this.subscriberGroup2.TabStop = false;
            this.subscriberGroup2.Text = "Current Active Heatsink Control mode";
            this.subscriberGroup2.Undefined = false;
            this.subscriberGroup2.Value = 0;
            // 
            // radioHeatsinkModeCurrActivatedByThermostat
            // 
            this.radioHeatsinkModeCurrActivatedByThermostat.AutoCheck = false;
            this.radioHeatsinkModeCurrActivatedByThermostat.Location = new System.Drawing.Point(10, 61);
            this.radioHeatsinkModeCurrActivatedByThermostat.Name = "radioHeatsinkModeCurrActivatedByThermostat";
            this.radioHeatsinkModeCurrActivatedByThermostat.Readonly = false;
            this.radioHeatsinkModeCurrActivatedByThermostat.Size = new System.Drawing.Size(154, 24);
            this.radioHeatsinkModeCurrActivatedByThermostat.TabIndex = 3;
            this.radioHeatsinkModeCurrActivatedByThermostat.Tag = 3;
            this.radioHeatsinkModeCurrActivatedByThermostat.Text = "Activated by thermostat";
            // 
            // radioHeatsinkModeCurrAllowCoax
            // 
            this.radioHeatsinkModeCurrAllowCoax.AutoCheck = false;
            this.radioHeatsinkModeCurrAllowCoax.AutoSize = true;
            this.radioHeatsinkModeCurrAllowCoax.Location = new System.Drawing.Point(10, 42);
            this.radioHeatsinkModeCurrAllowCoax.Name = "radioHeatsinkModeCurrAllowCoax";
            this.radioHeatsinkModeCurrAllowCoax.Readonly = false;
            this.radioHeatsinkModeCurrAllowCoax.Size = new System.Drawing.Size(152, 17);
            this.radioHeatsinkModeCurrAllowCoax.TabIndex = 1;
            this.radioHeatsinkModeCurrAllowCoax.Tag = 4;
            this.radioHeatsinkModeCurrAllowCoax.Text = "Off, but let thermostat coax";
            // 
            // radioHeatsinkModeCurrOff
            // 
            this.radioHeatsinkModeCurrOff.AutoCheck = false;
            this.radioHeatsinkModeCurrOff.Checked = true;
            this.radioHeatsinkModeCurrOff.Location = new System.Drawing.Point(10, 16);
            this.radioHeatsinkModeCurrOff.Name = "radioHeatsinkModeCurrOff";
            this.radioHeatsinkModeCurrOff.Readonly = false;
            this.radioHeatsinkModeCurrOff.Size = new System.Drawing.Size(46, 24);
            this.radioHeatsinkModeCurrOff.TabIndex = 0;
            this.radioHeatsinkModeCurrOff.TabStop = true;
            this.radioHeatsinkModeCurrOff.Tag = 0;
            this.radioHeatsinkModeCurrOff.Text = "Off";
            // 
            // buttonSetPeltierMode
            // 
            this.buttonSetPeltierMode.Location = new System.Drawing.Point(320, 390);
            this.buttonSetPeltierMode.Name = "buttonSetPeltierMode";
            this.buttonSetPeltierMode.Size = new System.Drawing.Size(36, 26);
            this.buttonSetPeltierMode.TabIndex = 53;
            this.buttonSetPeltierMode.Text = "->";
            this.buttonSetPeltierMode.Click += new System.EventHandler(this.buttonSetPeltierMode_Click);
            // 
            // groupPeltierMode
            // 
            this.groupPeltierMode.Controls.Add(this.radioHeatsinkModeSetActivatedByThermostat);
            this.groupPeltierMode.Controls.Add(this.radioHeatsinkModeSetAllowCoax);
            this.groupPeltierMode.Controls.Add(this.radioHeatsinkModeSetOff);
            this.groupPeltierMode.DataSetKey = "persistentData.publicData.peltierRegulationData.mode";
            this.groupPeltierMode.Location = new System.Drawing.Point(10, 353);
            this.groupPeltierMode.Name = "groupPeltierMode";
            this.groupPeltierMode.ReadOnlyDefault = false;
            this.groupPeltierMode.Size = new System.Drawing.Size(296, 90);
            this.groupPeltierMode.TabIndex = 52;
            this.groupPeltierMode.TabStop = false;
            this.groupPeltierMode.Text = "Set Active Heatsink Control mode";
            this.groupPeltierMode.Undefined = false;
            this.groupPeltierMode.Value = 0;
            // 
            // radioHeatsinkModeSetActivatedByThermostat
            // 
            this.radioHeatsinkModeSetActivatedByThermostat.AutoCheck = false;
            this.radioHeatsinkModeSetActivatedByThermostat.Location = new System.Drawing.Point(10, 61);
            this.radioHeatsinkModeSetActivatedByThermostat.Name = "radioHeatsinkModeSetActivatedByThermostat";
            this.radioHeatsinkModeSetActivatedByThermostat.Readonly = false;
            this.radioHeatsinkModeSetActivatedByThermostat.Size = new System.Drawing.Size(154, 24);
            this.radioHeatsinkModeSetActivatedByThermostat.TabIndex = 3;
            this.radioHeatsinkModeSetActivatedByThermostat.Tag = 3;
            this.radioHeatsinkModeSetActivatedByThermostat.Text = "Activated by thermostat";
            // 
            // radioHeatsinkModeSetAllowCoax
            // 
            this.radioHeatsinkModeSetAllowCoax.AutoCheck = false;
            this.radioHeatsinkModeSetAllowCoax.AutoSize = true;
            this.radioHeatsinkModeSetAllowCoax.Location = new System.Drawing.Point(10, 42);
            this.radioHeatsinkModeSetAllowCoax.Name = "radioHeatsinkModeSetAllowCoax";
            this.radioHeatsinkModeSetAllowCoax.Readonly = false;
            this.radioHeatsinkModeSetAllowCoax.Size = new System.Drawing.Size(152, 17);
            this.radioHeatsinkModeSetAllowCoax.TabIndex = 1;
            this.radioHeatsinkModeSetAllowCoax.Tag = 4;
            this.radioHeatsinkModeSetAllowCoax.Text = "Off, but let thermostat coax";
            // 
            // radioHeatsinkModeSetOff
            // 
            this.radioHeatsinkModeSetOff.AutoCheck = false;
            this.radioHeatsinkModeSetOff.Checked = true;
            this.radioHeatsinkModeSetOff.Location = new System.Drawing.Point(10, 16);
            this.radioHeatsinkModeSetOff.Name = "radioHeatsinkModeSetOff";
            this.radioHeatsinkModeSetOff.Readonly = false;
            this.radioHeatsinkModeSetOff.Size = new System.Drawing.Size(46, 24);
            this.radioHeatsinkModeSetOff.TabIndex = 0;
            this.radioHeatsinkModeSetOff.TabStop = true;
            this.radioHeatsinkModeSetOff.Tag = 0;
            this.radioHeatsinkModeSetOff.Text = "Off";
            // 
            // buttonCalibrateIOffset
            // 
            this.buttonCalibrateIOffset.Location = new System.Drawing.Point(20, 449);
            this.buttonCalibrateIOffset.Name = "buttonCalibrateIOffset";
            this.buttonCalibrateIOffset.Size = new System.Drawing.Size(148, 23);
            this.buttonCalibrateIOffset.TabIndex = 55;
            this.buttonCalibrateIOffset.Text = "Calibrate Output I-offset";
            this.buttonCalibrateIOffset.UseVisualStyleBackColor = true;
            this.buttonCalibrateIOffset.Click += new System.EventHandler(this.buttonCalibrateIOffset_Click);
            // 
            // PeltierHardwarePage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(748, 500);
            this.Controls.Add(this.buttonCalibrateIOffset);
            this.Controls.Add(this.subscriberGroup2);
            this.Controls.Add(this.buttonSetPeltierMode);
            this.Controls.Add(this.groupPeltierMode);
            this.Controls.Add(this.subscriberGroup1);
            this.Controls.Add(this.buttonChooseConstantDefinition);
            this.Controls.Add(this.groupConstantChoice);
            this.Controls.Add(this.groupBox29);
            this.Controls.Add(this.buttonSetPeltierHardwarePars);
            this.Controls.Add(this.groupBox33);
            this.Name = "PeltierHardwarePage";
            this.Text = "PeltierHardwarePage";
            this.groupBox29.ResumeLayout(false);
            this.groupBox29.PerformLayout();
            this.groupBox33.ResumeLayout(false);
            this.groupBox33.PerformLayout();
            this.groupConstantChoice.ResumeLayout(false);
            this.subscriberGroup1.ResumeLayout(false);
            this.subscriberGroup2.ResumeLayout(false);
            this.subscriberGroup2.PerformLayout();
            this.groupPeltierMode.ResumeLayout(false);
            this.groupPeltierMode.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        #region EditEvents
        private void buttonSetPeltierHardwarePars_Click(object sender, System.EventArgs e)
        {
            try
            {
                // If any of the nine fields is undefined, the handler returns without a message
                // and nothing is sent, so the device never receives a partial parameter set.
                if (editHeatsinkIntrinsicTimeConstant.Undefined ||
                    editHeatsinkExternalTimeConstant.Undefined ||
                    editPeltierSeebeck.Undefined ||
                    editPeltierUOffset.Undefined ||
                    editIPeltierToDTDt.Undefined ||
                    editIPeltierPlateau.Undefined ||
                    editIPeltierOutputOffset.Undefined ||
                    editIPeltierDASpan.Undefined ||
                    editSlackerTimeConstant.Undefined)
                {
                    return;
                }

                bool hasDetector = this.checkboxHasDetector.Value;
                double tauIn = editHeatsinkIntrinsicTimeConstant.Value;
                double tauEx = editHeatsinkExternalTimeConstant.Value;
                double Epz = editPeltierSeebeck.Value;
                double upz = editPeltierUOffset.Value;
                double rPTStar = editIPeltierToDTDt.Value;
                double iPTStar = editIPeltierPlateau.Value;
                double ibz = editIPeltierOutputOffset.Value;
                double ispan = editIPeltierDASpan.Value;
                double tauSlack = editSlackerTimeConstant.Value;

                // The detector flag is applied before the parameters. If
                // SetPeltierHardwareParameters then throws, the flag change has already reached
                // the device.
                device.HasHeatsinkDetector = hasDetector;
                // Arguments are positional doubles with no names at the call, so their order must
                // match the device method's parameter list exactly.
                device.SetPeltierHardwareParameters(tauIn, tauEx, Epz, upz,
                    rPTStar, iPTStar, ibz, ispan, tauSlack);
            }
            catch (Exception err)
            {
                // Any failure, including one raised while reading a control's Value, is reported
                // here instead of escaping into the WinForms event loop.
                DeviceExceptionManager.ActionFailed(err);
            }
        }

        private void buttonChooseConstantDefinition_Click(object sender, System.EventArgs e)
        {
            try
            {
                int value = this.groupConstantChoice.Value;
                // Only 1 selects Calibrated; every other value, such as 0 from the "Manually
                // entered constants" button, selects Constant.
                device.PeltierRegulatorTemperatureDependency = value == 1
                                                                   ? PeltierTemperatureDependency.Calibrated
                                                                   : PeltierTemperatureDependency.Constant;
            }
            catch (Exception err)
            {
                DeviceExceptionManager.ActionFailed(err);
            }
        }

        private void buttonSetPeltierMode_Click(object sender, System.EventArgs e)
        {
            try
            {
                // A C# int-to-enum cast does not check that the value is defined, so whatever
                // integer the group reports reaches the device unchanged.
                PeltierMode mode = (PeltierMode) this.groupPeltierMode.Value;

                device.PeltierMode = mode;
            }
            catch (Exception err)
            {
                DeviceExceptionManager.ActionFailed(err);
            }
        }

        private void editHeatsinkIntrinsicTimeConstant_Click(object sender, EventArgs e)
        {
        }
        #endregion

        private void buttonCalibrateIOffset_Click(object sender, EventArgs e) {
            // The dialog is modal and owned by this page, and using disposes it once ShowDialog
            // returns. This handler has no try/catch, so exceptions from the dialog are not sent
            // to DeviceExceptionManager.
            using (PeltierOutputOffsetCalibrationForm f = new PeltierOutputOffsetCalibrationForm(device)) {
                f.ShowDialog(this);
            }
        }
    }
}
