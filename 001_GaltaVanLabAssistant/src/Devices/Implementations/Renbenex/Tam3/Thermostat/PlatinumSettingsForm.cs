/*
 * Settings page for the platinum (PT) sensor of a TAM3 thermostat. Left-side controls are inputs
 * bound by DataSetKey to device data paths. The right-side twins bind the same keys with Subscribe
 * set, under "Current" captions. Arrow buttons push the inputs to the device: calibration
 * intervals go straight into the autoCalibration DataSet, a typed temperature becomes a
 * calibration point, and the watchdog flags and limits go through device properties and
 * SetPtWatchdogRange. Button and edit enable states are recomputed from the Undefined and Checked
 * states on text changes, checkbox changes and OnShow.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Devices.Com.Rpc;



namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    internal class PlatinumSettingsForm : System.Windows.Forms.Form, IDisplayStateListener
    {
        /// <summary>
        /// Source for every GetValue read and target of every write on this page; assigned once in
        /// the constructor.
        /// </summary>
        TAM3ThermostatDevice device;     // The device/thermostat.

        System.ComponentModel.Container components;
        System.Windows.Forms.GroupBox groupBox1;
        GaltaVan.LabAssistant.UI.SubscriberEdit nPTReports;
        GaltaVan.LabAssistant.UI.SubscriberEdit nPTSamples;
        GaltaVan.LabAssistant.UI.SubscriberEdit nRefSamples;
        GaltaVan.LabAssistant.UI.SubscriberEdit switchDelay;
        GaltaVan.LabAssistant.UI.SubscriberEdit ratio;
        System.Windows.Forms.Label label1;
        System.Windows.Forms.Label label2;
        System.Windows.Forms.Label label3;
        System.Windows.Forms.Label label4;
        System.Windows.Forms.Label label5;
        System.Windows.Forms.Label label6;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox polynom;
        GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
        System.Windows.Forms.GroupBox groupBox2;
        System.Windows.Forms.Label label7;
        System.Windows.Forms.Button buttonSetRefCalIntervals;
        System.Windows.Forms.Button buttonSetTemperature;
        System.Windows.Forms.GroupBox groupBox4;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox2;
        System.Windows.Forms.Label label14;
        System.Windows.Forms.Label label15;
        System.Windows.Forms.Label label16;
        System.Windows.Forms.Label label17;
        System.Windows.Forms.Label label18;
        System.Windows.Forms.Label label19;
        GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit7;
        GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit8;
        GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit9;
        GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit10;
        GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit11;
        System.Windows.Forms.GroupBox groupBox3;
        GaltaVan.UI.FormattedEdit editSetTemperature;
        System.Windows.Forms.Button buttonManagePT;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox5;
        System.Windows.Forms.Button buttonSetPtRangeCheck;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxEnableRangeCheck;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox1;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxEnableSoftwareRangeCheck;
        System.Windows.Forms.Label label21;
        GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel subscriberDateTimeLabel2;
        System.Windows.Forms.Button buttonConfirmPtADFailure;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox3;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxEnableTankTopRangeCheck;
        System.Windows.Forms.Label label22;
        System.Windows.Forms.Label label23;
        GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit6;
        GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit12;
        System.Windows.Forms.Label label24;
        System.Windows.Forms.Label label25;
        GaltaVan.LabAssistant.UI.SubscriberEdit editDefaultRangeCheckMax;
        GaltaVan.LabAssistant.UI.SubscriberEdit editDefaultRangeCheckMin;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox subscriberCheckbox6;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxEnableTankTopDiscrepancyCheck;
        GaltaVan.LabAssistant.UI.SubscriberEdit editCurrMaxIsothermalStdDev;
        System.Windows.Forms.Label label8;
        GaltaVan.LabAssistant.UI.SubscriberEdit editMaxIsothermalStdDev;
        System.Windows.Forms.Label label10;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxCurrEnableIsothermalStdDevWatchdog;
        GaltaVan.LabAssistant.UI.SubscriberCheckbox checkboxEnableIsothermalStdDevWatchdog;
        System.Windows.Forms.Label label9;



        /// <summary>
        /// Constructor.
		/// </summary>
        public PlatinumSettingsForm(TAM3ThermostatDevice device) 
		{
            // Controls must exist before the enable-state methods below read them. TextChanged
            // handlers fired during setup only touch controls, so it is harmless that device is
            // still unset then.
            InitializeComponent();
            this.device = device;

            updateButtonStates();
            UpdateEnables();
        }

        /// <summary>
        /// The set-intervals button is enabled only when all six interval inputs hold a value; for
        /// example, an empty ratio edit makes ratio.Undefined true and disables it. The calibration
        /// button likewise needs a value in editSetTemperature.
        /// </summary>
        void updateButtonStates() {
            bool enableAutoCalibration = 
                nPTReports.Undefined || nPTSamples.Undefined || nRefSamples.Undefined ||
                switchDelay.Undefined || ratio.Undefined || polynom.Undefined;
            this.buttonSetRefCalIntervals.Enabled = !enableAutoCalibration;

            bool enableCalibrate = editSetTemperature.Undefined;
            this.buttonSetTemperature.Enabled = !enableCalibrate;
        }

        /// <summary>
        /// Each isothermal std dev edit is editable only while its own watchdog checkbox reports
        /// Checked, on both the input side and the current side.
        /// </summary>
        public void UpdateEnables() {
            editMaxIsothermalStdDev.Enabled = checkboxEnableIsothermalStdDevWatchdog.Checked;
            editCurrMaxIsothermalStdDev.Enabled = checkboxCurrEnableIsothermalStdDevWatchdog.Checked;
        }

        /// <summary>
        /// Values may have changed while the page was hidden, so both enable passes run again on
        /// every show.
        /// </summary>
        public void OnShow() {
            UpdateEnables();
            updateButtonStates();
        }

        public void OnHide() {
        }


        private void setRefCalIntervals_click(object sender, System.EventArgs e)
        {
            // An RPCException from the read or any write is caught and ignored, with no message to
            // the user.
            try {
                // Repeats the button's enable rule, so nothing is written unless all six inputs
                // are defined.
                if (!nPTReports.Undefined && !nPTSamples.Undefined && !nRefSamples.Undefined &&
                    !switchDelay.Undefined && !ratio.Undefined && !polynom.Undefined) {
                    // This path is the common prefix of the six inputs' DataSetKeys, so each field
                    // name below matches one input's key.
                    DataSet data = (DataSet)device.GetValue(
                            "persistentData.publicData.platinum.autoCalibration");
                    // The lock is held across all six writes, so they are applied as one group; it
                    // is released by the using block even if a setter throws.
                    using (data.Lock()) {
                        data.setInteger("nPTReports", (int)nPTReports.Value);
                        data.setInteger("nPTSamples", (int)nPTSamples.Value);
                        data.setInteger("nRefSamples", (int)nRefSamples.Value);
                        data.setInteger("switchDelay", (int)switchDelay.Value);
                        data.setFloat("ratio", (DoubleEx)ratio.Value);
                        data.setBoolean("polynom", polynom.Value);
                    }
                }
            } catch (RPCException) {
            }
        }

        private void buttonSetTemperature_click(object source, System.EventArgs e) {
            // Any answer other than OK returns before the edit or the device is touched.
            DialogResult result = MessageBox.Show(
                this,
                "Are you sure that you want to add a platinum calibration point?",
                LabAssistant.Core.LabAssistantCore.ApplicationName,
                MessageBoxButtons.OKCancel);
            if (result != DialogResult.OK)
                return;

            try {
                double temp = editSetTemperature.Value;
                // The value is read first, then the edit is cleared and marked undefined so the
                // button disables again. This happens before the device call, so a failed
                // calibration still leaves the field empty.
                editSetTemperature.Text="";
                editSetTemperature.Undefined = true;

                device.CalibratePtToMeasuredTemperature(temp);
            } catch (Exception ex) {
				// All failures, not only RPC errors, are reported through
				// DeviceExceptionManager.ActionFailed.
				DeviceExceptionManager.ActionFailed(ex);
			}
		}
        /// <summary>
        /// Wired to TextChanged of the five interval edits and the temperature edit; the polynom
        /// checkbox has no handler here.
        /// </summary>
        private void ptTextChanged(object source, EventArgs e) {
            updateButtonStates();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region UI Code
        /// <summary>
        /// Layout and data bindings: each Subscriber control reads or writes the device value named
        /// by its DataSetKey.
        /// </summary>
        void InitializeComponent()
        {
        		this.switchDelay = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label9 = new System.Windows.Forms.Label();
			this.buttonSetTemperature = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.polynom = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label17 = new System.Windows.Forms.Label();
			this.label16 = new System.Windows.Forms.Label();
			this.subscriberEdit7 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.ratio = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit9 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.nRefSamples = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit8 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberCheckbox2 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.subscriberEdit11 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit10 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label7 = new System.Windows.Forms.Label();
			this.nPTSamples = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label19 = new System.Windows.Forms.Label();
			this.buttonSetRefCalIntervals = new System.Windows.Forms.Button();
			this.editSetTemperature = new GaltaVan.UI.FormattedEdit();
			this.label15 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.nPTReports = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label18 = new System.Windows.Forms.Label();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.buttonManagePT = new System.Windows.Forms.Button();
			this.checkboxEnableRangeCheck = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.buttonSetPtRangeCheck = new System.Windows.Forms.Button();
			this.subscriberCheckbox5 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.subscriberCheckbox1 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.checkboxEnableSoftwareRangeCheck = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.label21 = new System.Windows.Forms.Label();
			this.subscriberDateTimeLabel2 = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
			this.buttonConfirmPtADFailure = new System.Windows.Forms.Button();
			this.subscriberCheckbox3 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.checkboxEnableTankTopRangeCheck = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.editDefaultRangeCheckMax = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editDefaultRangeCheckMin = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label22 = new System.Windows.Forms.Label();
			this.label23 = new System.Windows.Forms.Label();
			this.subscriberEdit6 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit12 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label24 = new System.Windows.Forms.Label();
			this.label25 = new System.Windows.Forms.Label();
			this.subscriberCheckbox6 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.checkboxEnableTankTopDiscrepancyCheck = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.editCurrMaxIsothermalStdDev = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label8 = new System.Windows.Forms.Label();
			this.editMaxIsothermalStdDev = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label10 = new System.Windows.Forms.Label();
			this.checkboxCurrEnableIsothermalStdDevWatchdog = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.checkboxEnableIsothermalStdDevWatchdog = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.SuspendLayout();
			// 
			// switchDelay
			// 
			this.switchDelay.AllowFocus = false;
			this.switchDelay.BackColor = System.Drawing.Color.Transparent;
			this.switchDelay.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.switchDelay.DataSetKey = "persistentData.publicData.platinum.autoCalibration.switchDelay";
			this.switchDelay.EditColor = System.Drawing.SystemColors.Window;
			this.switchDelay.Format = "#";
			this.switchDelay.Location = new System.Drawing.Point(110, 90);
			this.switchDelay.Name = "switchDelay";
			this.switchDelay.ParsePrefix = false;
			this.switchDelay.ReadOnlyDefault = false;
			this.switchDelay.Size = new System.Drawing.Size(74, 20);
			this.switchDelay.TabIndex = 3;
			this.switchDelay.TabStop = false;
			this.switchDelay.TextChanged += new System.EventHandler(this.ptTextChanged);
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(12, 20);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(78, 16);
			this.label9.TabIndex = 0;
			this.label9.Text = "Temperature:";
			// 
			// buttonSetTemperature
			// 
			this.buttonSetTemperature.Location = new System.Drawing.Point(238, 190);
			this.buttonSetTemperature.Name = "buttonSetTemperature";
			this.buttonSetTemperature.Size = new System.Drawing.Size(36, 26);
			this.buttonSetTemperature.TabIndex = 2;
			this.buttonSetTemperature.Text = "->";
			this.buttonSetTemperature.Click += new System.EventHandler(this.buttonSetTemperature_click);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 92);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(90, 14);
			this.label4.TabIndex = 8;
			this.label4.Text = "Switch delay:";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(10, 116);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(90, 14);
			this.label5.TabIndex = 9;
			this.label5.Text = "Ratio:";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(186, 94);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(16, 14);
			this.label6.TabIndex = 10;
			this.label6.Text = "ms";
			// 
			// polynom
			// 
			this.polynom.DataSetKey = "persistentData.publicData.platinum.autoCalibration.polynom";
			this.polynom.Location = new System.Drawing.Point(8, 138);
			this.polynom.Name = "polynom";
			this.polynom.ReadOnlyDefault = false;
			this.polynom.Size = new System.Drawing.Size(116, 16);
			this.polynom.TabIndex = 11;
			this.polynom.Text = "Polynom:";
			this.polynom.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.polynom.ThreeState = true;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 20);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(90, 14);
			this.label1.TabIndex = 5;
			this.label1.Text = "No. of PT reports:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 44);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(90, 14);
			this.label2.TabIndex = 6;
			this.label2.Text = "No. of PT samples:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 68);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(90, 14);
			this.label3.TabIndex = 7;
			this.label3.Text = "No. of ref. samples:";
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(10, 68);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(90, 14);
			this.label17.TabIndex = 7;
			this.label17.Text = "No. of ref. samples";
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(10, 92);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(90, 14);
			this.label16.TabIndex = 5;
			this.label16.Text = "Switch delay";
			// 
			// subscriberEdit7
			// 
			this.subscriberEdit7.AllowFocus = false;
			this.subscriberEdit7.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit7.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit7.DataSetKey = "persistentData.publicData.platinum.autoCalibration.ratio";
			this.subscriberEdit7.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit7.Format = "#.0";
			this.subscriberEdit7.Location = new System.Drawing.Point(110, 114);
			this.subscriberEdit7.Name = "subscriberEdit7";
			this.subscriberEdit7.ParsePrefix = false;
			this.subscriberEdit7.ReadOnlyDefault = false;
			this.subscriberEdit7.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit7.Subscribe = true;
			this.subscriberEdit7.TabIndex = 11;
			this.subscriberEdit7.TabStop = false;
			// 
			// ratio
			// 
			this.ratio.AllowFocus = false;
			this.ratio.BackColor = System.Drawing.Color.Transparent;
			this.ratio.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.ratio.DataSetKey = "persistentData.publicData.platinum.autoCalibration.ratio";
			this.ratio.EditColor = System.Drawing.SystemColors.Window;
			this.ratio.Format = "#.0";
			this.ratio.Location = new System.Drawing.Point(110, 114);
			this.ratio.Name = "ratio";
			this.ratio.ParsePrefix = false;
			this.ratio.ReadOnlyDefault = false;
			this.ratio.Size = new System.Drawing.Size(74, 20);
			this.ratio.TabIndex = 4;
			this.ratio.TabStop = false;
			this.ratio.TextChanged += new System.EventHandler(this.ptTextChanged);
			// 
			// subscriberEdit9
			// 
			this.subscriberEdit9.AllowFocus = false;
			this.subscriberEdit9.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit9.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit9.DataSetKey = "persistentData.publicData.platinum.autoCalibration.nRefSamples";
			this.subscriberEdit9.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit9.Format = "#";
			this.subscriberEdit9.Location = new System.Drawing.Point(110, 66);
			this.subscriberEdit9.Name = "subscriberEdit9";
			this.subscriberEdit9.ParsePrefix = false;
			this.subscriberEdit9.ReadOnlyDefault = false;
			this.subscriberEdit9.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit9.Subscribe = true;
			this.subscriberEdit9.TabIndex = 6;
			this.subscriberEdit9.TabStop = false;
			// 
			// subscriberEdit2
			// 
			this.subscriberEdit2.AllowFocus = false;
			this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit2.DataSetKey = "volatileData.publicData.stateData.bathTemperature";
			this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit2.Format = "#.00000";
			this.subscriberEdit2.Location = new System.Drawing.Point(110, 18);
			this.subscriberEdit2.Name = "subscriberEdit2";
			this.subscriberEdit2.ParsePrefix = false;
			this.subscriberEdit2.ReadOnlyDefault = false;
			this.subscriberEdit2.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit2.Subscribe = true;
			this.subscriberEdit2.TabIndex = 0;
			this.subscriberEdit2.TabStop = false;
			this.subscriberEdit2.WantReturn = true;
			// 
			// nRefSamples
			// 
			this.nRefSamples.AllowFocus = false;
			this.nRefSamples.BackColor = System.Drawing.Color.Transparent;
			this.nRefSamples.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.nRefSamples.DataSetKey = "persistentData.publicData.platinum.autoCalibration.nRefSamples";
			this.nRefSamples.EditColor = System.Drawing.SystemColors.Window;
			this.nRefSamples.Format = "#";
			this.nRefSamples.Location = new System.Drawing.Point(110, 66);
			this.nRefSamples.Name = "nRefSamples";
			this.nRefSamples.ParsePrefix = false;
			this.nRefSamples.ReadOnlyDefault = false;
			this.nRefSamples.Size = new System.Drawing.Size(74, 20);
			this.nRefSamples.TabIndex = 2;
			this.nRefSamples.TabStop = false;
			this.nRefSamples.TextChanged += new System.EventHandler(this.ptTextChanged);
			// 
			// subscriberEdit8
			// 
			this.subscriberEdit8.AllowFocus = false;
			this.subscriberEdit8.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit8.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit8.DataSetKey = "persistentData.publicData.platinum.autoCalibration.switchDelay";
			this.subscriberEdit8.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit8.Format = "#";
			this.subscriberEdit8.Location = new System.Drawing.Point(110, 90);
			this.subscriberEdit8.Name = "subscriberEdit8";
			this.subscriberEdit8.ParsePrefix = false;
			this.subscriberEdit8.ReadOnlyDefault = false;
			this.subscriberEdit8.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit8.Subscribe = true;
			this.subscriberEdit8.TabIndex = 9;
			this.subscriberEdit8.TabStop = false;
			// 
			// subscriberCheckbox2
			// 
			this.subscriberCheckbox2.BackColor = System.Drawing.SystemColors.Control;
			this.subscriberCheckbox2.DataSetKey = "persistentData.publicData.platinum.autoCalibration.polynom";
			this.subscriberCheckbox2.Location = new System.Drawing.Point(8, 138);
			this.subscriberCheckbox2.Name = "subscriberCheckbox2";
			this.subscriberCheckbox2.ReadOnlyDefault = false;
			this.subscriberCheckbox2.Size = new System.Drawing.Size(116, 16);
			this.subscriberCheckbox2.Subscribe = true;
			this.subscriberCheckbox2.TabIndex = 1;
			this.subscriberCheckbox2.Text = "Polynom";
			this.subscriberCheckbox2.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.subscriberCheckbox2.ThreeState = true;
			this.subscriberCheckbox2.UseVisualStyleBackColor = false;
			// 
			// subscriberEdit11
			// 
			this.subscriberEdit11.AllowFocus = false;
			this.subscriberEdit11.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit11.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit11.DataSetKey = "persistentData.publicData.platinum.autoCalibration.nPTReports";
			this.subscriberEdit11.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit11.Format = "#";
			this.subscriberEdit11.Location = new System.Drawing.Point(110, 18);
			this.subscriberEdit11.Name = "subscriberEdit11";
			this.subscriberEdit11.ParsePrefix = false;
			this.subscriberEdit11.ReadOnlyDefault = false;
			this.subscriberEdit11.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit11.Subscribe = true;
			this.subscriberEdit11.TabIndex = 0;
			this.subscriberEdit11.TabStop = false;
			// 
			// subscriberEdit10
			// 
			this.subscriberEdit10.AllowFocus = false;
			this.subscriberEdit10.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit10.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit10.DataSetKey = "persistentData.publicData.platinum.autoCalibration.nPTSamples";
			this.subscriberEdit10.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit10.Format = "#";
			this.subscriberEdit10.Location = new System.Drawing.Point(110, 42);
			this.subscriberEdit10.Name = "subscriberEdit10";
			this.subscriberEdit10.ParsePrefix = false;
			this.subscriberEdit10.ReadOnlyDefault = false;
			this.subscriberEdit10.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit10.Subscribe = true;
			this.subscriberEdit10.TabIndex = 3;
			this.subscriberEdit10.TabStop = false;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(12, 20);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(84, 16);
			this.label7.TabIndex = 1;
			this.label7.Text = "Temperature:";
			// 
			// nPTSamples
			// 
			this.nPTSamples.AllowFocus = false;
			this.nPTSamples.BackColor = System.Drawing.Color.Transparent;
			this.nPTSamples.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.nPTSamples.DataSetKey = "persistentData.publicData.platinum.autoCalibration.nPTSamples";
			this.nPTSamples.EditColor = System.Drawing.SystemColors.Window;
			this.nPTSamples.Format = "#";
			this.nPTSamples.Location = new System.Drawing.Point(110, 42);
			this.nPTSamples.Name = "nPTSamples";
			this.nPTSamples.ParsePrefix = false;
			this.nPTSamples.ReadOnlyDefault = false;
			this.nPTSamples.Size = new System.Drawing.Size(74, 20);
			this.nPTSamples.TabIndex = 1;
			this.nPTSamples.TabStop = false;
			this.nPTSamples.TextChanged += new System.EventHandler(this.ptTextChanged);
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(10, 20);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(90, 14);
			this.label19.TabIndex = 10;
			this.label19.Text = "No. of PT reports";
			// 
			// buttonSetRefCalIntervals
			// 
			this.buttonSetRefCalIntervals.Location = new System.Drawing.Point(238, 84);
			this.buttonSetRefCalIntervals.Name = "buttonSetRefCalIntervals";
			this.buttonSetRefCalIntervals.Size = new System.Drawing.Size(36, 26);
			this.buttonSetRefCalIntervals.TabIndex = 3;
			this.buttonSetRefCalIntervals.Text = "->";
			this.buttonSetRefCalIntervals.Click += new System.EventHandler(this.setRefCalIntervals_click);
			// 
			// editSetTemperature
			// 
			this.editSetTemperature.BackColor = System.Drawing.Color.Transparent;
			this.editSetTemperature.EditColor = System.Drawing.SystemColors.Window;
			this.editSetTemperature.Location = new System.Drawing.Point(110, 18);
			this.editSetTemperature.Name = "editSetTemperature";
			this.editSetTemperature.ParsePrefix = false;
			this.editSetTemperature.Size = new System.Drawing.Size(74, 20);
			this.editSetTemperature.TabIndex = 1;
			this.editSetTemperature.TextChanged += new System.EventHandler(this.ptTextChanged);
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(10, 116);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(90, 14);
			this.label15.TabIndex = 4;
			this.label15.Text = "Ratio";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(190, 94);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(24, 14);
			this.label14.TabIndex = 2;
			this.label14.Text = "ms";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.polynom);
			this.groupBox1.Controls.Add(this.label6);
			this.groupBox1.Controls.Add(this.label5);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.ratio);
			this.groupBox1.Controls.Add(this.switchDelay);
			this.groupBox1.Controls.Add(this.nRefSamples);
			this.groupBox1.Controls.Add(this.nPTSamples);
			this.groupBox1.Controls.Add(this.nPTReports);
			this.groupBox1.Location = new System.Drawing.Point(6, 14);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(222, 160);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Set reference calibration intervals";
			// 
			// nPTReports
			// 
			this.nPTReports.AllowFocus = false;
			this.nPTReports.BackColor = System.Drawing.Color.Transparent;
			this.nPTReports.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.nPTReports.DataSetKey = "persistentData.publicData.platinum.autoCalibration.nPTReports";
			this.nPTReports.EditColor = System.Drawing.SystemColors.Window;
			this.nPTReports.Format = "#";
			this.nPTReports.Location = new System.Drawing.Point(110, 18);
			this.nPTReports.Name = "nPTReports";
			this.nPTReports.ParsePrefix = false;
			this.nPTReports.ReadOnlyDefault = false;
			this.nPTReports.Size = new System.Drawing.Size(74, 20);
			this.nPTReports.TabIndex = 0;
			this.nPTReports.TabStop = false;
			this.nPTReports.TextChanged += new System.EventHandler(this.ptTextChanged);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.subscriberEdit11);
			this.groupBox2.Controls.Add(this.subscriberEdit10);
			this.groupBox2.Controls.Add(this.subscriberEdit9);
			this.groupBox2.Controls.Add(this.subscriberEdit8);
			this.groupBox2.Controls.Add(this.subscriberEdit7);
			this.groupBox2.Controls.Add(this.label19);
			this.groupBox2.Controls.Add(this.label18);
			this.groupBox2.Controls.Add(this.label17);
			this.groupBox2.Controls.Add(this.label16);
			this.groupBox2.Controls.Add(this.label15);
			this.groupBox2.Controls.Add(this.label14);
			this.groupBox2.Controls.Add(this.subscriberCheckbox2);
			this.groupBox2.Location = new System.Drawing.Point(282, 14);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(232, 160);
			this.groupBox2.TabIndex = 0;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Current reference calibration intervals";
			// 
			// label18
			// 
			this.label18.Location = new System.Drawing.Point(10, 44);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(90, 14);
			this.label18.TabIndex = 8;
			this.label18.Text = "No. of PT samples";
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.editSetTemperature);
			this.groupBox3.Controls.Add(this.label9);
			this.groupBox3.Location = new System.Drawing.Point(6, 178);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(222, 48);
			this.groupBox3.TabIndex = 5;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Calibration of PT";
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.subscriberEdit2);
			this.groupBox4.Controls.Add(this.label7);
			this.groupBox4.Location = new System.Drawing.Point(282, 178);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(232, 48);
			this.groupBox4.TabIndex = 4;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Current temperature";
			// 
			// buttonManagePT
			// 
			this.buttonManagePT.Location = new System.Drawing.Point(10, 238);
			this.buttonManagePT.Name = "buttonManagePT";
			this.buttonManagePT.Size = new System.Drawing.Size(134, 23);
			this.buttonManagePT.TabIndex = 6;
			this.buttonManagePT.Text = "PT Calibration points...";
			this.buttonManagePT.Click += new System.EventHandler(this.buttonManagePT_Click);
			// 
			// checkboxEnableRangeCheck
			// 
			this.checkboxEnableRangeCheck.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableHardwareDefault";
			this.checkboxEnableRangeCheck.Location = new System.Drawing.Point(8, 272);
			this.checkboxEnableRangeCheck.Name = "checkboxEnableRangeCheck";
			this.checkboxEnableRangeCheck.ReadOnlyDefault = false;
			this.checkboxEnableRangeCheck.Size = new System.Drawing.Size(226, 18);
			this.checkboxEnableRangeCheck.TabIndex = 7;
			this.checkboxEnableRangeCheck.Text = "Enable firmware temperature watchdog";
			this.checkboxEnableRangeCheck.ThreeState = true;
			this.checkboxEnableRangeCheck.CheckedChanged += new System.EventHandler(this.checkboxEnableRangeCheck_CheckedChanged);
			// 
			// buttonSetPtRangeCheck
			// 
			this.buttonSetPtRangeCheck.Location = new System.Drawing.Point(238, 337);
			this.buttonSetPtRangeCheck.Name = "buttonSetPtRangeCheck";
			this.buttonSetPtRangeCheck.Size = new System.Drawing.Size(36, 26);
			this.buttonSetPtRangeCheck.TabIndex = 9;
			this.buttonSetPtRangeCheck.Text = "->";
			this.buttonSetPtRangeCheck.Click += new System.EventHandler(this.buttonSetPtRangeCheck_Click);
			// 
			// subscriberCheckbox5
			// 
			this.subscriberCheckbox5.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableHardwareDefault";
			this.subscriberCheckbox5.Location = new System.Drawing.Point(284, 272);
			this.subscriberCheckbox5.Name = "subscriberCheckbox5";
			this.subscriberCheckbox5.ReadOnlyDefault = true;
			this.subscriberCheckbox5.Size = new System.Drawing.Size(226, 18);
			this.subscriberCheckbox5.Subscribe = true;
			this.subscriberCheckbox5.TabIndex = 10;
			this.subscriberCheckbox5.Text = "Enable firmware temperature watchdog";
			this.subscriberCheckbox5.ThreeState = true;
			// 
			// subscriberCheckbox1
			// 
			this.subscriberCheckbox1.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableSoftwareDefault";
			this.subscriberCheckbox1.Location = new System.Drawing.Point(284, 292);
			this.subscriberCheckbox1.Name = "subscriberCheckbox1";
			this.subscriberCheckbox1.ReadOnlyDefault = true;
			this.subscriberCheckbox1.Size = new System.Drawing.Size(226, 18);
			this.subscriberCheckbox1.Subscribe = true;
			this.subscriberCheckbox1.TabIndex = 13;
			this.subscriberCheckbox1.Text = "Enable software temperature watchdog";
			this.subscriberCheckbox1.ThreeState = true;
			// 
			// checkboxEnableSoftwareRangeCheck
			// 
			this.checkboxEnableSoftwareRangeCheck.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableSoftwareDefault";
			this.checkboxEnableSoftwareRangeCheck.Location = new System.Drawing.Point(8, 292);
			this.checkboxEnableSoftwareRangeCheck.Name = "checkboxEnableSoftwareRangeCheck";
			this.checkboxEnableSoftwareRangeCheck.ReadOnlyDefault = false;
			this.checkboxEnableSoftwareRangeCheck.Size = new System.Drawing.Size(226, 18);
			this.checkboxEnableSoftwareRangeCheck.TabIndex = 12;
			this.checkboxEnableSoftwareRangeCheck.Text = "Enable software temperature watchdog";
			this.checkboxEnableSoftwareRangeCheck.ThreeState = true;
			// 
			// label21
			// 
			this.label21.Location = new System.Drawing.Point(6, 485);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size(132, 16);
			this.label21.TabIndex = 14;
			this.label21.Text = "Last Pt AD failure:";
			// 
			// subscriberDateTimeLabel2
			// 
			this.subscriberDateTimeLabel2.DataSetKey = "persistentData.publicData.platinum.timeLastADFailure";
			this.subscriberDateTimeLabel2.DefaultPrefix = null;
			this.subscriberDateTimeLabel2.Location = new System.Drawing.Point(122, 485);
			this.subscriberDateTimeLabel2.Name = "subscriberDateTimeLabel2";
			this.subscriberDateTimeLabel2.Size = new System.Drawing.Size(178, 18);
			this.subscriberDateTimeLabel2.Subscribe = true;
			this.subscriberDateTimeLabel2.TabIndex = 15;
			this.subscriberDateTimeLabel2.Text = "Jan 01, 1970 1:02:03";
			this.subscriberDateTimeLabel2.Undefined = false;
			this.subscriberDateTimeLabel2.Value = 123.456789;
			this.subscriberDateTimeLabel2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ReadOnce;
			// 
			// buttonConfirmPtADFailure
			// 
			this.buttonConfirmPtADFailure.Location = new System.Drawing.Point(258, 481);
			this.buttonConfirmPtADFailure.Name = "buttonConfirmPtADFailure";
			this.buttonConfirmPtADFailure.Size = new System.Drawing.Size(62, 23);
			this.buttonConfirmPtADFailure.TabIndex = 16;
			this.buttonConfirmPtADFailure.Text = "Confirm";
			this.buttonConfirmPtADFailure.Click += new System.EventHandler(this.buttonConfirmPtADFailure_Click);
			// 
			// subscriberCheckbox3
			// 
			this.subscriberCheckbox3.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableSecondaryPtWatchdog";
			this.subscriberCheckbox3.Location = new System.Drawing.Point(284, 312);
			this.subscriberCheckbox3.Name = "subscriberCheckbox3";
			this.subscriberCheckbox3.ReadOnlyDefault = true;
			this.subscriberCheckbox3.Size = new System.Drawing.Size(226, 18);
			this.subscriberCheckbox3.Subscribe = true;
			this.subscriberCheckbox3.TabIndex = 18;
			this.subscriberCheckbox3.Text = "Enable tank top temperature watchdog";
			this.subscriberCheckbox3.ThreeState = true;
			// 
			// checkboxEnableTankTopRangeCheck
			// 
			this.checkboxEnableTankTopRangeCheck.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableSecondaryPtWatchdog";
			this.checkboxEnableTankTopRangeCheck.Location = new System.Drawing.Point(8, 312);
			this.checkboxEnableTankTopRangeCheck.Name = "checkboxEnableTankTopRangeCheck";
			this.checkboxEnableTankTopRangeCheck.ReadOnlyDefault = false;
			this.checkboxEnableTankTopRangeCheck.Size = new System.Drawing.Size(226, 18);
			this.checkboxEnableTankTopRangeCheck.TabIndex = 17;
			this.checkboxEnableTankTopRangeCheck.Text = "Enable tank top temperature watchdog";
			this.checkboxEnableTankTopRangeCheck.ThreeState = true;
			// 
			// editDefaultRangeCheckMax
			// 
			this.editDefaultRangeCheckMax.AllowFocus = false;
			this.editDefaultRangeCheckMax.BackColor = System.Drawing.Color.Transparent;
			this.editDefaultRangeCheckMax.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.editDefaultRangeCheckMax.DataSetKey = "persistentData.publicData.platinum.rangeCheck.highTemperatureLimit";
			this.editDefaultRangeCheckMax.EditColor = System.Drawing.SystemColors.Window;
			this.editDefaultRangeCheckMax.Format = "#";
			this.editDefaultRangeCheckMax.Location = new System.Drawing.Point(114, 356);
			this.editDefaultRangeCheckMax.Name = "editDefaultRangeCheckMax";
			this.editDefaultRangeCheckMax.ParsePrefix = false;
			this.editDefaultRangeCheckMax.ReadOnlyDefault = false;
			this.editDefaultRangeCheckMax.Size = new System.Drawing.Size(74, 20);
			this.editDefaultRangeCheckMax.TabIndex = 22;
			this.editDefaultRangeCheckMax.TabStop = false;
			// 
			// editDefaultRangeCheckMin
			// 
			this.editDefaultRangeCheckMin.AllowFocus = false;
			this.editDefaultRangeCheckMin.BackColor = System.Drawing.Color.Transparent;
			this.editDefaultRangeCheckMin.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.editDefaultRangeCheckMin.DataSetKey = "persistentData.publicData.platinum.rangeCheck.lowTemperatureLimit";
			this.editDefaultRangeCheckMin.EditColor = System.Drawing.SystemColors.Window;
			this.editDefaultRangeCheckMin.Format = "#";
			this.editDefaultRangeCheckMin.Location = new System.Drawing.Point(114, 332);
			this.editDefaultRangeCheckMin.Name = "editDefaultRangeCheckMin";
			this.editDefaultRangeCheckMin.ParsePrefix = false;
			this.editDefaultRangeCheckMin.ReadOnlyDefault = false;
			this.editDefaultRangeCheckMin.Size = new System.Drawing.Size(74, 20);
			this.editDefaultRangeCheckMin.TabIndex = 21;
			this.editDefaultRangeCheckMin.TabStop = false;
			// 
			// label22
			// 
			this.label22.Location = new System.Drawing.Point(16, 360);
			this.label22.Name = "label22";
			this.label22.Size = new System.Drawing.Size(68, 12);
			this.label22.TabIndex = 20;
			this.label22.Text = "Max:";
			// 
			// label23
			// 
			this.label23.Location = new System.Drawing.Point(16, 336);
			this.label23.Name = "label23";
			this.label23.Size = new System.Drawing.Size(68, 12);
			this.label23.TabIndex = 19;
			this.label23.Text = "Min:";
			// 
			// subscriberEdit6
			// 
			this.subscriberEdit6.AllowFocus = false;
			this.subscriberEdit6.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit6.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit6.DataSetKey = "persistentData.publicData.platinum.rangeCheck.highTemperatureLimit";
			this.subscriberEdit6.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit6.Format = "#";
			this.subscriberEdit6.Location = new System.Drawing.Point(390, 356);
			this.subscriberEdit6.Name = "subscriberEdit6";
			this.subscriberEdit6.ParsePrefix = false;
			this.subscriberEdit6.ReadOnlyDefault = true;
			this.subscriberEdit6.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit6.Subscribe = true;
			this.subscriberEdit6.TabIndex = 26;
			this.subscriberEdit6.TabStop = false;
			// 
			// subscriberEdit12
			// 
			this.subscriberEdit12.AllowFocus = false;
			this.subscriberEdit12.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit12.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit12.DataSetKey = "persistentData.publicData.platinum.rangeCheck.lowTemperatureLimit";
			this.subscriberEdit12.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit12.Format = "#";
			this.subscriberEdit12.Location = new System.Drawing.Point(390, 332);
			this.subscriberEdit12.Name = "subscriberEdit12";
			this.subscriberEdit12.ParsePrefix = false;
			this.subscriberEdit12.ReadOnlyDefault = true;
			this.subscriberEdit12.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit12.Subscribe = true;
			this.subscriberEdit12.TabIndex = 25;
			this.subscriberEdit12.TabStop = false;
			// 
			// label24
			// 
			this.label24.Location = new System.Drawing.Point(292, 360);
			this.label24.Name = "label24";
			this.label24.Size = new System.Drawing.Size(68, 12);
			this.label24.TabIndex = 24;
			this.label24.Text = "Max:";
			// 
			// label25
			// 
			this.label25.Location = new System.Drawing.Point(292, 336);
			this.label25.Name = "label25";
			this.label25.Size = new System.Drawing.Size(68, 12);
			this.label25.TabIndex = 23;
			this.label25.Text = "Min:";
			// 
			// subscriberCheckbox6
			// 
			this.subscriberCheckbox6.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableSecondaryPtDiscrepancyWatchd" +
"og";
			this.subscriberCheckbox6.Location = new System.Drawing.Point(284, 380);
			this.subscriberCheckbox6.Name = "subscriberCheckbox6";
			this.subscriberCheckbox6.ReadOnlyDefault = true;
			this.subscriberCheckbox6.Size = new System.Drawing.Size(226, 18);
			this.subscriberCheckbox6.Subscribe = true;
			this.subscriberCheckbox6.TabIndex = 28;
			this.subscriberCheckbox6.Text = "Enable tank top discrepancy watchdog";
			this.subscriberCheckbox6.ThreeState = true;
			// 
			// checkboxEnableTankTopDiscrepancyCheck
			// 
			this.checkboxEnableTankTopDiscrepancyCheck.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableSecondaryPtDiscrepancyWatchd" +
"og";
			this.checkboxEnableTankTopDiscrepancyCheck.Location = new System.Drawing.Point(8, 380);
			this.checkboxEnableTankTopDiscrepancyCheck.Name = "checkboxEnableTankTopDiscrepancyCheck";
			this.checkboxEnableTankTopDiscrepancyCheck.ReadOnlyDefault = false;
			this.checkboxEnableTankTopDiscrepancyCheck.Size = new System.Drawing.Size(226, 18);
			this.checkboxEnableTankTopDiscrepancyCheck.TabIndex = 27;
			this.checkboxEnableTankTopDiscrepancyCheck.Text = "Enable tank top discrepancy watchdog";
			this.checkboxEnableTankTopDiscrepancyCheck.ThreeState = true;
			// 
			// editCurrMaxIsothermalStdDev
			// 
			this.editCurrMaxIsothermalStdDev.AllowFocus = false;
			this.editCurrMaxIsothermalStdDev.BackColor = System.Drawing.Color.Transparent;
			this.editCurrMaxIsothermalStdDev.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.editCurrMaxIsothermalStdDev.DataSetKey = "persistentData.publicData.platinum.maxIsothermalStdDev";
			this.editCurrMaxIsothermalStdDev.EditColor = System.Drawing.SystemColors.Control;
			this.editCurrMaxIsothermalStdDev.Format = "#.#";
			this.editCurrMaxIsothermalStdDev.Location = new System.Drawing.Point(390, 432);
			this.editCurrMaxIsothermalStdDev.Name = "editCurrMaxIsothermalStdDev";
			this.editCurrMaxIsothermalStdDev.ReadOnlyDefault = true;
			this.editCurrMaxIsothermalStdDev.Size = new System.Drawing.Size(74, 20);
			this.editCurrMaxIsothermalStdDev.Subscribe = true;
			this.editCurrMaxIsothermalStdDev.TabIndex = 32;
			this.editCurrMaxIsothermalStdDev.TabStop = false;
			this.editCurrMaxIsothermalStdDev.UsePrefix = true;
			this.editCurrMaxIsothermalStdDev.WantedUnit = "K";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(294, 436);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(68, 12);
			this.label8.TabIndex = 31;
			this.label8.Text = "Max std dev:";
			// 
			// editMaxIsothermalStdDev
			// 
			this.editMaxIsothermalStdDev.AllowFocus = false;
			this.editMaxIsothermalStdDev.BackColor = System.Drawing.Color.Transparent;
			this.editMaxIsothermalStdDev.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.editMaxIsothermalStdDev.DataSetKey = "persistentData.publicData.platinum.maxIsothermalStdDev";
			this.editMaxIsothermalStdDev.EditColor = System.Drawing.SystemColors.Window;
			this.editMaxIsothermalStdDev.Format = "#.#";
			this.editMaxIsothermalStdDev.Location = new System.Drawing.Point(114, 432);
			this.editMaxIsothermalStdDev.Name = "editMaxIsothermalStdDev";
			this.editMaxIsothermalStdDev.ReadOnlyDefault = false;
			this.editMaxIsothermalStdDev.Size = new System.Drawing.Size(74, 20);
			this.editMaxIsothermalStdDev.TabIndex = 30;
			this.editMaxIsothermalStdDev.TabStop = false;
			this.editMaxIsothermalStdDev.UsePrefix = true;
			this.editMaxIsothermalStdDev.WantedUnit = "K";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(16, 436);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(68, 12);
			this.label10.TabIndex = 29;
			this.label10.Text = "Max std dev:";
			// 
			// checkboxCurrEnableIsothermalStdDevWatchdog
			// 
			this.checkboxCurrEnableIsothermalStdDevWatchdog.DataSetKey = "persistentData.publicData.platinum.enableIsothermalStdDevWatchdog";
			this.checkboxCurrEnableIsothermalStdDevWatchdog.Location = new System.Drawing.Point(284, 400);
			this.checkboxCurrEnableIsothermalStdDevWatchdog.Name = "checkboxCurrEnableIsothermalStdDevWatchdog";
			this.checkboxCurrEnableIsothermalStdDevWatchdog.ReadOnlyDefault = true;
			this.checkboxCurrEnableIsothermalStdDevWatchdog.Size = new System.Drawing.Size(226, 31);
			this.checkboxCurrEnableIsothermalStdDevWatchdog.Subscribe = true;
			this.checkboxCurrEnableIsothermalStdDevWatchdog.TabIndex = 34;
			this.checkboxCurrEnableIsothermalStdDevWatchdog.Text = "Enable isothermal standard deviation watchdog";
			this.checkboxCurrEnableIsothermalStdDevWatchdog.ThreeState = true;
			this.checkboxCurrEnableIsothermalStdDevWatchdog.CheckedChanged += new System.EventHandler(this.checkboxCurrEnableIsothermalStdDevWatchdog_CheckedChanged);
			// 
			// checkboxEnableIsothermalStdDevWatchdog
			// 
			this.checkboxEnableIsothermalStdDevWatchdog.DataSetKey = "persistentData.publicData.platinum.enableIsothermalStdDevWatchdog";
			this.checkboxEnableIsothermalStdDevWatchdog.Location = new System.Drawing.Point(8, 400);
			this.checkboxEnableIsothermalStdDevWatchdog.Name = "checkboxEnableIsothermalStdDevWatchdog";
			this.checkboxEnableIsothermalStdDevWatchdog.ReadOnlyDefault = false;
			this.checkboxEnableIsothermalStdDevWatchdog.Size = new System.Drawing.Size(226, 31);
			this.checkboxEnableIsothermalStdDevWatchdog.TabIndex = 33;
			this.checkboxEnableIsothermalStdDevWatchdog.Text = "Enable isothermal standard deviation watchdog";
			this.checkboxEnableIsothermalStdDevWatchdog.ThreeState = true;
			this.checkboxEnableIsothermalStdDevWatchdog.CheckedChanged += new System.EventHandler(this.checkboxEnableIsothermalStdDevWatchdog_CheckedChanged);
			// 
			// PlatinumSettingsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(534, 578);
			this.Controls.Add(this.checkboxCurrEnableIsothermalStdDevWatchdog);
			this.Controls.Add(this.checkboxEnableIsothermalStdDevWatchdog);
			this.Controls.Add(this.editCurrMaxIsothermalStdDev);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.editMaxIsothermalStdDev);
			this.Controls.Add(this.label10);
			this.Controls.Add(this.subscriberCheckbox6);
			this.Controls.Add(this.checkboxEnableTankTopDiscrepancyCheck);
			this.Controls.Add(this.subscriberEdit6);
			this.Controls.Add(this.subscriberEdit12);
			this.Controls.Add(this.label24);
			this.Controls.Add(this.label25);
			this.Controls.Add(this.editDefaultRangeCheckMax);
			this.Controls.Add(this.editDefaultRangeCheckMin);
			this.Controls.Add(this.label22);
			this.Controls.Add(this.label23);
			this.Controls.Add(this.subscriberCheckbox3);
			this.Controls.Add(this.checkboxEnableTankTopRangeCheck);
			this.Controls.Add(this.subscriberCheckbox1);
			this.Controls.Add(this.checkboxEnableSoftwareRangeCheck);
			this.Controls.Add(this.subscriberCheckbox5);
			this.Controls.Add(this.checkboxEnableRangeCheck);
			this.Controls.Add(this.buttonConfirmPtADFailure);
			this.Controls.Add(this.subscriberDateTimeLabel2);
			this.Controls.Add(this.label21);
			this.Controls.Add(this.buttonSetPtRangeCheck);
			this.Controls.Add(this.buttonManagePT);
			this.Controls.Add(this.groupBox4);
			this.Controls.Add(this.buttonSetTemperature);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.buttonSetRefCalIntervals);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Name = "PlatinumSettingsForm";
			this.Text = "PlatinumSettingsForm";
			this.Load += new System.EventHandler(this.PlatinumSettingsForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			this.ResumeLayout(false);

        }
        #endregion
		
		
		/// <summary>
		/// The calibration-points dialog is modal and is disposed as soon as it closes.
		/// </summary>
		void buttonManagePT_Click(object sender, System.EventArgs e)
		{
			using (ManagePtCalibrationsForm ptCalsForm = new ManagePtCalibrationsForm(device)) {
				ptCalsForm.ShowDialog(this);
			}		
		}

        /// <summary>
        /// The four range-check flags are always written. The min/max pair is sent only when both
        /// edits are defined, and the std dev limit only when its edit is defined. The std dev
        /// watchdog flag is written last. Each assignment is a separate device call, so if one
        /// throws, the later ones are skipped and the earlier ones stay applied.
        /// </summary>
        void buttonSetPtRangeCheck_Click(object sender, System.EventArgs e) {
            try {
                device.EnableHardwareDefaultPtRangeCheck = checkboxEnableRangeCheck.Checked;
                device.EnableSoftwareDefaultPtRangeCheck = checkboxEnableSoftwareRangeCheck.Checked;
                device.EnableTankTopPtRangeCheck = checkboxEnableTankTopRangeCheck.Checked;
                device.EnableTankTopPtDiscrepancyCheck = checkboxEnableTankTopDiscrepancyCheck.Checked;

                if (!editDefaultRangeCheckMin.Undefined && !editDefaultRangeCheckMax.Undefined) {
                    double min = editDefaultRangeCheckMin.Value;
                    double max = editDefaultRangeCheckMax.Value;
                    device.SetPtWatchdogRange(min, max);
                }
                if (!editMaxIsothermalStdDev.Undefined) {
                    double stdDev = editMaxIsothermalStdDev.Value;
                    device.MaxIsothermalStdDev = stdDev;
                }
                device.EnableIsothermalStdDevWatchdog = checkboxEnableIsothermalStdDevWatchdog.Checked;
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

        /// <summary>
        /// Setting the stored time to DoubleEx.Undefined acknowledges the last AD failure.
        /// </summary>
        void buttonConfirmPtADFailure_Click(object sender, System.EventArgs e) {
            try {
                TimeValue timeLastADFailure = (TimeValue)
                        device.GetValue("persistentData.publicData.platinum.timeLastADFailure");
                timeLastADFailure.Set(DoubleEx.Undefined);
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
        }

        void checkboxEnableRangeCheck_CheckedChanged(object sender, System.EventArgs e) {

        }

        void PlatinumSettingsForm_Load(object sender, System.EventArgs e) {

        }

        /// <summary>
        /// A change to either watchdog checkbox refreshes the enabled state of both std dev edits.
        /// </summary>
        void checkboxCurrEnableIsothermalStdDevWatchdog_CheckedChanged(object sender, System.EventArgs e) {
            UpdateEnables();
        }

        void checkboxEnableIsothermalStdDevWatchdog_CheckedChanged(object sender, System.EventArgs e) {
            UpdateEnables();
        }
    }


}
