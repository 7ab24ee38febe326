/*
 * Shows and edits heater gain settings for the calorimeters picked in a MultiCalControl, and
 * starts or aborts heater balance calibration on them. Changing the selection fills the edit boxes
 * from per-calorimeter hardware values in the device cache and re-evaluates the buttons. A
 * CalorimeterStateTracker is active only between OnShow and OnHide, and its StateChanged event
 * lets the balance button switch between start and abort. The abort flag set while that button is
 * updated decides, on click, whether each selected calorimeter is started or stopped, so the
 * button text and the click action stay in step.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

using GaltaVan;
using GaltaVan.DataSets; 
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
    /// <summary>
    /// Summary description for HeaterLossPage.
    /// </summary>
    public class HeaterLossPage : Form, IDisplayStateListener {
        private MultiCalorimeterDevice device;
        private MultiCalorimeterDeviceCache deviceCache;

        /// <summary>
        /// Watches the calibrating-heater-gain state bit of the calorimeters selected in
        /// calorimeterHeaterSelector; it is null until the end of the constructor and again after
        /// Dispose.
        /// </summary>
        private CalorimeterStateTracker stateTracker;
        /// <summary>
        /// True while the balance button reads Abort; only UpdateCalibrationInProgress sets it, and
        /// the button's click handler reads it.
        /// </summary>
        private bool isCalibrateHeaterGainAbort;

        private MultiCalControl calorimeterHeaterSelector;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Label label7;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetHeaterAGain;
        private System.Windows.Forms.Button buttonSetHeaterAGain;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editCurrentHeaterAGain;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editHeaterBGain;
        private System.Windows.Forms.Button buttonStartHeaterBalanceCalibration;
        private GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel labelTimeLastBalanceCalibration;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;

        #region Constructor

        public HeaterLossPage(MultiCalorimeterDevice device) {
            this.device = device;
            // The cache is cast to the multi-calorimeter type because GetHardwareValueSet asks it
            // for each calorimeter's hardware path.
            deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);

            InitializeComponent();

            calorimeterHeaterSelector.MulticalorimeterDevice = device;
            // Overrides the designer's -1 so the first calorimeter starts selected. The tracker is
            // built after this line, so any update that runs during this setup sees stateTracker
            // as null, a case UpdateButtons handles.
            calorimeterHeaterSelector.SelectedIndex = 0;
            
            stateTracker = new CalorimeterStateTracker(device, calorimeterHeaterSelector, MultiCalStateBits.BitCalibratingHeaterGain);
        }

        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if(components != null) {
                    components.Dispose();
                }
                if (stateTracker != null) {
                    stateTracker.Dispose();
                    stateTracker = null;
                }
            }
            base.Dispose(disposing);
        }


        #endregion

        #region IDisplayStateListener Members

        public void OnShow() {
            // Subscribing before enabling, and in OnHide disabling before unsubscribing, keeps the
            // handler attached whenever the tracker can raise events. Each OnShow must be paired
            // with an OnHide, since a second subscription would run the handler twice.
            stateTracker.StateChanged += new EventHandler(stateTracker_StateChanged);
            stateTracker.Enabled = true;

            // UpdateButtons and UpdateCalibrationInProgress both set the balance button from the
            // tracked state.
            UpdateSourceValues();
            UpdateButtons();
            UpdateCalibrationInProgress();
        }

        public void OnHide() {
            stateTracker.Enabled = false;
            // A new delegate removes the earlier one because delegates compare equal by target and
            // method.
            stateTracker.StateChanged -= new EventHandler(stateTracker_StateChanged);
        }

        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.calorimeterHeaterSelector = new MultiCalControl();
            this.label4 = new System.Windows.Forms.Label();
            this.editSetHeaterAGain = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonSetHeaterAGain = new System.Windows.Forms.Button();
            this.editCurrentHeaterAGain = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label3 = new System.Windows.Forms.Label();
            this.button4 = new System.Windows.Forms.Button();
            this.editHeaterBGain = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label6 = new System.Windows.Forms.Label();
            this.buttonStartHeaterBalanceCalibration = new System.Windows.Forms.Button();
            this.button7 = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.labelTimeLastBalanceCalibration = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
            this.SuspendLayout();
            // 
            // calorimeterHeaterSelector
            // 
            this.calorimeterHeaterSelector.BackColor = System.Drawing.SystemColors.Window;
            this.calorimeterHeaterSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.Etched;
            this.calorimeterHeaterSelector.DisableDisabledChannels = true;
            this.calorimeterHeaterSelector.Location = new System.Drawing.Point(86, 8);
            this.calorimeterHeaterSelector.Name = "calorimeterHeaterSelector";
            this.calorimeterHeaterSelector.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.SelectabilityCriterion.Always;
            this.calorimeterHeaterSelector.SelectedIndex = -1;
            this.calorimeterHeaterSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.Single;
            this.calorimeterHeaterSelector.Size = new System.Drawing.Size(82, 21);
            this.calorimeterHeaterSelector.TabIndex = 10;
            this.calorimeterHeaterSelector.Text = "multiCalControl1";
            this.calorimeterHeaterSelector.SelectionChanged += new System.EventHandler(this.calorimeterHeaterSelector_SelectionChanged);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(6, 10);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(82, 16);
            this.label4.TabIndex = 9;
            this.label4.Text = "Calorimeter(s):";
            // 
            // editSetHeaterAGain
            // 
            this.editSetHeaterAGain.DataSetKey = null;
            this.editSetHeaterAGain.Location = new System.Drawing.Point(122, 42);
            this.editSetHeaterAGain.Name = "editSetHeaterAGain";
            this.editSetHeaterAGain.ParsePrefix = false;
            this.editSetHeaterAGain.ReadOnlyDefault = false;
            this.editSetHeaterAGain.Size = new System.Drawing.Size(70, 20);
            this.editSetHeaterAGain.TabIndex = 16;
            this.editSetHeaterAGain.TabStop = false;
            this.editSetHeaterAGain.TextChanged += new System.EventHandler(this.editSetHeaterAGain_TextChanged);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(24, 44);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(106, 14);
            this.label2.TabIndex = 15;
            this.label2.Text = "Set gain, side A:";
            // 
            // buttonSetHeaterAGain
            // 
            this.buttonSetHeaterAGain.Location = new System.Drawing.Point(224, 40);
            this.buttonSetHeaterAGain.Name = "buttonSetHeaterAGain";
            this.buttonSetHeaterAGain.Size = new System.Drawing.Size(42, 23);
            this.buttonSetHeaterAGain.TabIndex = 17;
            this.buttonSetHeaterAGain.Text = "->";
            this.buttonSetHeaterAGain.Click += new System.EventHandler(this.buttonSetHeaterAGain_Click);
            // 
            // editCurrentHeaterAGain
            // 
            this.editCurrentHeaterAGain.EditColor = System.Drawing.SystemColors.Control;
            this.editCurrentHeaterAGain.DataSetKey = null;
            this.editCurrentHeaterAGain.Location = new System.Drawing.Point(426, 42);
            this.editCurrentHeaterAGain.Name = "editCurrentHeaterAGain";
            this.editCurrentHeaterAGain.ParsePrefix = false;
            this.editCurrentHeaterAGain.ReadOnlyDefault = true;
            this.editCurrentHeaterAGain.Size = new System.Drawing.Size(70, 20);
            this.editCurrentHeaterAGain.Subscribe = true;
            this.editCurrentHeaterAGain.TabIndex = 19;
            this.editCurrentHeaterAGain.TabStop = false;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(298, 44);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(112, 14);
            this.label3.TabIndex = 18;
            this.label3.Text = "Current gain, side A:";
            // 
            // button4
            // 
            this.button4.Enabled = false;
            this.button4.Location = new System.Drawing.Point(42, 72);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(208, 23);
            this.button4.TabIndex = 20;
            this.button4.Text = "Start calibration by external heater...";
            // 
            // editHeaterBGain
            // 
            this.editHeaterBGain.EditColor = System.Drawing.SystemColors.Control;
            this.editHeaterBGain.DataSetKey = null;
            this.editHeaterBGain.Location = new System.Drawing.Point(122, 144);
            this.editHeaterBGain.Name = "editHeaterBGain";
            this.editHeaterBGain.ParsePrefix = false;
            this.editHeaterBGain.ReadOnlyDefault = true;
            this.editHeaterBGain.Size = new System.Drawing.Size(70, 20);
            this.editHeaterBGain.Subscribe = true;
            this.editHeaterBGain.TabIndex = 26;
            this.editHeaterBGain.TabStop = false;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(24, 146);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(84, 14);
            this.label6.TabIndex = 25;
            this.label6.Text = "Gain, side B:";
            // 
            // buttonStartHeaterBalanceCalibration
            // 
            this.buttonStartHeaterBalanceCalibration.Location = new System.Drawing.Point(42, 194);
            this.buttonStartHeaterBalanceCalibration.Name = "buttonStartHeaterBalanceCalibration";
            this.buttonStartHeaterBalanceCalibration.Size = new System.Drawing.Size(208, 23);
            this.buttonStartHeaterBalanceCalibration.TabIndex = 27;
            this.buttonStartHeaterBalanceCalibration.Text = "Start heater balance calibration";
            this.buttonStartHeaterBalanceCalibration.Click += new System.EventHandler(this.buttonStartHeaterBalanceCalibration_Click);
            // 
            // button7
            // 
            this.button7.Enabled = false;
            this.button7.Location = new System.Drawing.Point(42, 102);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(208, 23);
            this.button7.TabIndex = 28;
            this.button7.Text = "Start calibration by temperature-step...";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(24, 168);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(84, 18);
            this.label7.TabIndex = 29;
            this.label7.Text = "Last calibrated:";
            // 
            // labelTimeLastBalanceCalibration
            // 
            this.labelTimeLastBalanceCalibration.DataSetKey = null;
            this.labelTimeLastBalanceCalibration.DefaultPrefix = null;
            this.labelTimeLastBalanceCalibration.Location = new System.Drawing.Point(122, 168);
            this.labelTimeLastBalanceCalibration.Name = "labelTimeLastBalanceCalibration";
            this.labelTimeLastBalanceCalibration.ReadOnlyDefault = false;
            this.labelTimeLastBalanceCalibration.Size = new System.Drawing.Size(162, 16);
            this.labelTimeLastBalanceCalibration.Subscribe = true;
            this.labelTimeLastBalanceCalibration.TabIndex = 30;
            this.labelTimeLastBalanceCalibration.Text = "Jan 01, 1970 1:02:03";
            this.labelTimeLastBalanceCalibration.Undefined = false;
            this.labelTimeLastBalanceCalibration.Value = ((double)(123.456789D));
            this.labelTimeLastBalanceCalibration.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
            // 
            // HeaterLossPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(620, 448);
            this.Controls.Add(this.labelTimeLastBalanceCalibration);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.button7);
            this.Controls.Add(this.buttonStartHeaterBalanceCalibration);
            this.Controls.Add(this.editHeaterBGain);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.editCurrentHeaterAGain);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.buttonSetHeaterAGain);
            this.Controls.Add(this.editSetHeaterAGain);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.calorimeterHeaterSelector);
            this.Controls.Add(this.label4);
            this.Name = "HeaterLossPage";
            this.Text = "HeaterLossPage";
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Returns one entry per selected index, in the same order, and leaves an entry null when
        /// the cache has no hardware path for that calorimeter. For indices {0, 3} and path
        /// daData.A.gain, each value is read from that calorimeter's hardware path followed by
        /// .daData.A.gain.
        /// </summary>
        private Value[] GetHardwareValueSet(int[] indices, string path) {
            Value[] values = new Value[indices.Length];
            for (int i = 0; i < indices.Length; i++) {
                int index = indices[i];
                string hardwarePath = deviceCache.GetPathPublicADHardwareData(index);
                if (hardwarePath != null) {
                    string fullPath = hardwarePath + "." + path;
                    values[i] = deviceCache.GetValue(fullPath);
                }
            }
            return values;
        }

        private void UpdateCalibrationInProgress() {
            int length = calorimeterHeaterSelector.SelectedIndices.Length;

            bool enabled;
            string statusString = null;
            
            // With nothing selected the button is disabled, while its text and the abort flag keep
            // their last values.
            if (length > 0) {
                MultiCalStateBits state = stateTracker.GetCalorimeterSetState(out statusString);

                if ((state & MultiCalStateBits.BitCalibratingHeaterGain) != 0) {
                    buttonStartHeaterBalanceCalibration.Text = "Abort heater balance calibration";
                    isCalibrateHeaterGainAbort = true;

                    // Abort is offered only when the combined state is exactly this bit; any other
                    // bit set alongside it disables the button.
                    enabled = (state == MultiCalStateBits.BitCalibratingHeaterGain);
                } else {
                    buttonStartHeaterBalanceCalibration.Text = "Start heater balance calibration";
                    isCalibrateHeaterGainAbort = false;
                    // Start is offered only when no state bit is set for the selection.
                    enabled = (state == MultiCalStateBits.None);
                }
            } else {
                enabled = false;
            }

            buttonStartHeaterBalanceCalibration.Enabled = enabled;
        }

        private void UpdateButtons() {
            int[] indices = calorimeterHeaterSelector.SelectedIndices;

            // Once the tracker exists, the balance button follows the tracked calibration state.
            if (stateTracker != null) {
                UpdateCalibrationInProgress();
            } else {
                buttonStartHeaterBalanceCalibration.Enabled = (indices.Length > 0);
            }
            
            // Setting the side A gain needs at least one selected calorimeter and a defined value
            // in the edit box.
            buttonSetHeaterAGain.Enabled = (indices.Length > 0) && (!editSetHeaterAGain.Undefined);
        }

        private void UpdateSourceValues() {
            int[] indices = calorimeterHeaterSelector.SelectedIndices;

            // The same side A values feed both the editable box and the read-only current-value
            // box.
            Value[] heaterAGainValues = GetHardwareValueSet(indices, "daData.A.gain");
            editSetHeaterAGain.SetDataSetValues(heaterAGainValues);
            editCurrentHeaterAGain.SetDataSetValues(heaterAGainValues);

            Value[] heaterBGainValues = GetHardwareValueSet(indices, "daData.B.gain");
            editHeaterBGain.SetDataSetValues(heaterBGainValues);

            // The last-calibrated time shown is taken from side B.
            Value[] heaterBBalanceCalibrationTimeValues = GetHardwareValueSet(indices, "daData.B.timeLastGainCalibration");
            labelTimeLastBalanceCalibration.SetDataSetValues(heaterBBalanceCalibrationTimeValues);
        }

        private void calorimeterHeaterSelector_SelectionChanged(object sender, EventArgs e) {
            // A new selection reloads every shown value and re-evaluates both buttons.
            UpdateSourceValues();
            UpdateButtons();
        }

        private void buttonStartHeaterBalanceCalibration_Click(object sender, EventArgs e) {
            int[] indices = calorimeterHeaterSelector.SelectedIndices;
            // The flag is read once, so every selected calorimeter gets the same action, start or
            // stop, chosen by the button's state at click time.
            bool abort = isCalibrateHeaterGainAbort;

            for (int i = 0; i < indices.Length; ++i) {
                if (abort) {
                    device.StopHeaterBalanceCalibration(indices[i]);
                } else {
                    device.StartHeaterBalanceCalibration(indices[i]);
                }
            }
        }

        private void buttonSetHeaterAGain_Click(object sender, EventArgs e) {
            if (editSetHeaterAGain.Undefined)
                return;

            double gainValue = editSetHeaterAGain.Value;

            int[] indices = calorimeterHeaterSelector.SelectedIndices;

            // One call applies the single gain value to all selected calorimeters.
            device.SetHeaterAGain(indices, gainValue);
        }            

        private void editSetHeaterAGain_TextChanged(object sender, EventArgs e) {
            // Typing can make the value defined or undefined, so the set-gain button is
            // re-evaluated on every change.
            UpdateButtons();
        }

        private void stateTracker_StateChanged(object sender, EventArgs e) {
            // Only the balance button follows the tracker state; shown values are not reloaded
            // here.
            UpdateCalibrationInProgress();
        }
    }
}
