/*
 * Shows the bath temperature and the cooler settings of a TAM4 thermostat device and writes the
 * operator's changes back to that device. The constructor reads inner and outer cooler output, the
 * control mode and the fan state from the device, then loads them into the controls. In manual
 * mode the two track bars (0 to 100) send output percentages. In PID mode four edits, bound by
 * dataset key to the cooler's P, I, D and set point, are saved to the device's dataset and sent
 * with SetPIDCooler. The mode radio buttons decide which of the two groups of controls is enabled,
 * and every mode or fan change goes to the device at once.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
    /// <summary>
    /// Form for cooler setting
    /// </summary>
    public class CoolerSettingsForm : System.Windows.Forms.Form {
        /// <summary>
        /// device
        /// </summary>
        private TAM4ThermostatDevice device;
        /// <summary>
        /// device cache
        /// </summary>
        private ThermostatDeviceCache deviceCache;
        /// <summary>
        /// labelInnerCoolerPercentCurrent
        /// </summary>
        private System.Windows.Forms.Label labelInnerCoolerPercentCurrent;
        /// <summary>
        /// subscriberEditInnerCoolerCurrent
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditInnerCoolerCurrent;
        /// <summary>
        /// setCoolerOutput
        /// </summary>
        private System.Windows.Forms.Button setCoolerOutput;
        /// <summary>
        /// labelCurrentTemp
        /// </summary>
        private System.Windows.Forms.Label labelCurrentTemp;
        /// <summary>
        /// radioButtonPIDControl
        /// </summary>
        private System.Windows.Forms.RadioButton radioButtonPIDControl;
        /// <summary>
        /// radioButtonManualControl
        /// </summary>
        private System.Windows.Forms.RadioButton radioButtonManualControl;
        /// <summary>
        /// subscriberLabelCurrentTemp
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberLabel subscriberLabelCurrentTemp;
        /// <summary>
        /// setCoolerPID
        /// </summary>
        private System.Windows.Forms.Button setCoolerPID;
        /// <summary>
        /// groupBoxCoolerCurrent
        /// </summary>
        private System.Windows.Forms.GroupBox groupBoxCoolerCurrent;
        /// <summary>
        /// editSetpointCurrent
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetpointCurrent;
        /// <summary>
        /// labelSetpointCurrent
        /// </summary>
        private System.Windows.Forms.Label labelSetpointCurrent;
        /// <summary>
        /// editDCurrent
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit editDCurrent;
        /// <summary>
        /// labelDCurrent
        /// </summary>
        private System.Windows.Forms.Label labelDCurrent;
        /// <summary>
        /// editICurrent
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit editICurrent;
        /// <summary>
        /// labelICurrent
        /// </summary>
        private System.Windows.Forms.Label labelICurrent;
        /// <summary>
        /// editPCurrent
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit editPCurrent;
        /// <summary>
        /// labelPCurrent
        /// </summary>
        private System.Windows.Forms.Label labelPCurrent;
        /// <summary>
        /// groupBoxCooler
        /// </summary>
        private System.Windows.Forms.GroupBox groupBoxCooler;
        /// <summary>
        /// editSetpoint
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit editSetpoint;
        /// <summary>
        /// labelSetpoint
        /// </summary>
        private System.Windows.Forms.Label labelSetpoint;
        /// <summary>
        /// editD
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit editD;
        /// <summary>
        /// editI
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit editI;
        /// <summary>
        /// editP
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit editP;
        /// <summary>
        /// labelD
        /// </summary>
        private System.Windows.Forms.Label labelD;
        /// <summary>
        /// labelI
        /// </summary>
        private System.Windows.Forms.Label labelI;
        /// <summary>
        /// labelP
        /// </summary>
        private System.Windows.Forms.Label labelP;
        /// <summary>
        /// checkboxFans
        /// </summary>
        private System.Windows.Forms.CheckBox checkboxFans;
        /// <summary>
        /// trackBarInnerCooler
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarInnerCooler;
        /// <summary>
        /// trackBarOuterCooler
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarOuterCooler;
        /// <summary>
        /// labelInnerCooler
        /// </summary>
        private System.Windows.Forms.Label labelInnerCooler;
        /// <summary>
        /// labelOuterCooler
        /// </summary>
        private System.Windows.Forms.Label labelOuterCooler;
        /// <summary>
        /// labelOuterCoolerPercentCurrent
        /// </summary>
        private System.Windows.Forms.Label labelOuterCoolerPercentCurrent;
        /// <summary>
        /// subscriberEditOuterCoolerCurrent
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEditOuterCoolerCurrent;
        /// <summary>
        /// labelInnerCoolerPercent
        /// </summary>
        private System.Windows.Forms.Label labelInnerCoolerPercent;
        /// <summary>
        /// labelOuterCoolerPercent
        /// </summary>
        private System.Windows.Forms.Label labelOuterCoolerPercent;
        /// <summary>
        /// Initializes a new cooler settings form with a device
        /// </summary>
        /// <param name="device">device</param>
        public CoolerSettingsForm(TAM4ThermostatDevice device) {
            this.device = device;
            this.deviceCache = (ThermostatDeviceCache)GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(device);
            this.InitializeComponent();

            double innerCooler = 00.0;
            double outerCooler = 0.0;
            bool useManualControl = false;
            bool coolingFans = false;
            // Each value keeps its default of zero or false only if the getter leaves it
            // unchanged.
            device.GetInnerCooler(out innerCooler);
            device.GetOuterCooler(out outerCooler);
            device.GetUseManualCoolersControl(out useManualControl);
            device.GetUseCoolingFans(out coolingFans);
            // The two outputs are treated as shares that should add up to 100; any other pair is
            // replaced by 100 inner and 0 outer. Example: 30 and 50 add up to 80, so the bars show
            // 100 and 0.
            if (innerCooler + outerCooler != 100) {
                innerCooler = 100;
                outerCooler = 0;
            }
            // The cast truncates, so 40.5 and 59.5 pass the check but show as 40 and 59. Both bars
            // span 0 to 100, and TrackBar throws ArgumentOutOfRangeException for any value outside
            // that range.
            this.trackBarInnerCooler.Value = (int)innerCooler;
            this.trackBarOuterCooler.Value = (int)outerCooler;

            // A Value set from code does not raise Scroll, so the percent labels are refreshed by
            // hand. The handler ignores its arguments, which makes the nulls harmless.
            this.trackBarCooler_Scroll(null, null);
            // Each assignment that changes Checked raises CheckedChanged. The handler acts only
            // for the button being turned on, so opening the form writes the device's own mode
            // back to it once and sets which controls are enabled.
            this.radioButtonManualControl.Checked = useManualControl;
            this.radioButtonPIDControl.Checked = !useManualControl;
            // CheckedChanged fires only if this differs from the unchecked default. A device
            // reporting fans on therefore gets SetUseCoolingFans(true) sent back to it while the
            // form opens.
            this.checkboxFans.Checked = coolingFans;

        }
        /// <summary>
        /// Make the changes to the output after output button is clicked
        /// </summary>
        private void setCoolerOutput_Click(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                try {
                    // Both bar values go out as whole percentages in separate calls, and nothing
                    // here checks that they add up to 100.
                    device.SetInnerCooler(this.trackBarInnerCooler.Value);
                    device.SetOuterCooler(this.trackBarOuterCooler.Value);
                } catch(Exception) {
                    

                }
            } finally {
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// Make the changes to the cooler PID after PID button is clicked
        /// </summary>
        private void setCoolerPID_Click(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                try {
                    // Nothing is written unless all four PID edits hold a defined value.
                    if (!this.editP.Undefined && !this.editI.Undefined && !
                    this.editD.Undefined && !this.editSetpoint.Undefined) {
                        GaltaVan.DataSets.DataSet persistentCoolerSettings =
                            (GaltaVan.DataSets.DataSet)device.GetValue("persistentData.publicData.regulation.post.cooler");

                        // The dataset node is locked while the four edits copy their text into it
                        // under their own keys. The lock ends with the using block, before the
                        // device call.
                        using (persistentCoolerSettings.Lock(3)) {

                            editP.TransferToDataSet();

                            editI.TransferToDataSet();

                            editD.TransferToDataSet();

                            editSetpoint.TransferToDataSet();
                        }

                        // The text is parsed with the current culture after the dataset has been
                        // updated. If parsing fails, the dataset keeps the new values but
                        // SetPIDCooler is never called.
                        device.SetPIDCooler(Double.Parse(editSetpoint.Text),
                            double.Parse(editP.Text), double.Parse(editI.Text), double.Parse(editD.Text));
                    }
                } catch (Exception ex) {
                    // Any failure in this block, including a parse error or a missing dataset
                    // node, is reported in a message box.
                    MessageBox.Show(ex.Message);
                    
                }
            } finally {
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// After a radio button is checked or unchecked, enable or disable controls
        /// </summary>
        private void radioButton_CheckedChanged(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                // Switching mode raises this event twice, once for the button going off and once
                // for the one going on. Only the second call writes to the device, so each switch
                // sends exactly one SetUseManualCoolersControl.
                if (sender is RadioButton &&
                    ((RadioButton)sender).Checked) {
                    this.device.SetUseManualCoolersControl(this.radioButtonManualControl.Checked);
                }
                else {
                    // The finally block still resets the cursor after this early return.
                    return;
                }

                // The manual group follows the manual button: both bars, their labels, the send
                // button and the two current-output edits.
                this.labelInnerCooler.Enabled = this.radioButtonManualControl.Checked;
                this.trackBarInnerCooler.Enabled =labelInnerCooler.Enabled;
                this.labelInnerCoolerPercent.Enabled = labelInnerCooler.Enabled;
                this.labelOuterCooler.Enabled = labelInnerCooler.Enabled;
                this.trackBarOuterCooler.Enabled = labelInnerCooler.Enabled;
                this.labelOuterCoolerPercent.Enabled = labelInnerCooler.Enabled;
                this.setCoolerOutput.Enabled = labelInnerCooler.Enabled;
                this.subscriberEditInnerCoolerCurrent.Enabled = labelInnerCooler.Enabled;
                this.subscriberEditOuterCoolerCurrent.Enabled = labelInnerCooler.Enabled;

                // The PID group follows the PID button. Both the group boxes and every child
                // inside them are set, so in manual mode the current-PID box is disabled as well.
                this.groupBoxCooler.Enabled = radioButtonPIDControl.Checked;
                this.labelP.Enabled = groupBoxCooler.Enabled;
                this.labelI.Enabled = groupBoxCooler.Enabled;
                this.labelD.Enabled = groupBoxCooler.Enabled;
                this.labelSetpoint.Enabled = groupBoxCooler.Enabled;
                this.editP.Enabled = groupBoxCooler.Enabled;
                this.editI.Enabled = groupBoxCooler.Enabled;
                this.editD.Enabled = groupBoxCooler.Enabled;
                this.editSetpoint.Enabled = groupBoxCooler.Enabled;
                this.setCoolerPID.Enabled = groupBoxCooler.Enabled;
                this.groupBoxCoolerCurrent.Enabled = groupBoxCooler.Enabled;
                this.labelPCurrent.Enabled = groupBoxCooler.Enabled;
                this.labelICurrent.Enabled = groupBoxCooler.Enabled;
                this.labelDCurrent.Enabled = groupBoxCooler.Enabled;
                this.labelSetpointCurrent.Enabled = groupBoxCooler.Enabled;
               
                
            } finally {
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// checkbox for fans has been checked or unchecked
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void checkboxFans_CheckedChanged(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                if (sender is CheckBox) {
                    CheckBox checkbox =(CheckBox) sender;
                    // Every change is sent to the device at once, whether the user clicked or the
                    // constructor set it from code.
                    this.device.SetUseCoolingFans(checkbox.Checked);
                }
            } finally {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Handler for the "TextChanged' event for the subscriber edit boxes to
        /// confirm only digit entries.
        /// </summary>
        /// <param name="sender">object triggering the event.</param>
        /// <param name="e">Event arguements.</param>
        private void PID_TextChanged(object sender, EventArgs e) {
            // The cast assumes the sender is a SubscriberEdit, which holds because only the four
            // PID edits subscribe to this handler.
            SubscriberEdit fe = (SubscriberEdit)sender;
            double result = 0.0;

            // An empty box, or a lone minus sign or decimal point, counts as unfinished input and
            // raises no message.
            if (fe.Text.Length == 0) {
                return;
            }  else if (fe.Text.Length == 1 &&
              (fe.Text.CompareTo("-") == 0 || fe.Text.CompareTo(".") == 0)) {
               return;
            } else if (!Double.TryParse(fe.Text , out result)) {
               // Text that fails to parse as a double in the current culture, such as "-." or
               // "1e", shows this message but is left in the box. The PID button then reports the
               // error when Double.Parse fails on it.
               MessageBox.Show("Invalid character.  Enter a digit.");
            }
        }
        /// <summary>
        /// display the value of a track bar after track bar scroll event
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event</param>
        private void trackBarCooler_Scroll(object sender, EventArgs e) {
            // Both labels are refreshed whichever bar moved; a bar at 73 shows "73%".
            this.labelInnerCoolerPercent.Text =this.trackBarInnerCooler.Value.ToString() + "%";
            this.labelOuterCoolerPercent.Text = 
                this.trackBarOuterCooler.Value.ToString() + "%";
        }
        #region Windows Form Designer generated code
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected override void Dispose( bool disposing ) {
            // Managed components are released only on an explicit Dispose, not from the finalizer
            // path.
            if( disposing ) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.labelInnerCoolerPercentCurrent = new System.Windows.Forms.Label();
            this.subscriberEditInnerCoolerCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.setCoolerOutput = new System.Windows.Forms.Button();
            this.labelCurrentTemp = new System.Windows.Forms.Label();
            this.radioButtonPIDControl = new System.Windows.Forms.RadioButton();
            this.radioButtonManualControl = new System.Windows.Forms.RadioButton();
            this.subscriberLabelCurrentTemp = new GaltaVan.LabAssistant.UI.SubscriberLabel();
            this.setCoolerPID = new System.Windows.Forms.Button();
            this.groupBoxCoolerCurrent = new System.Windows.Forms.GroupBox();
            this.editSetpointCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelSetpointCurrent = new System.Windows.Forms.Label();
            this.editDCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelDCurrent = new System.Windows.Forms.Label();
            this.editICurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelICurrent = new System.Windows.Forms.Label();
            this.editPCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelPCurrent = new System.Windows.Forms.Label();
            this.groupBoxCooler = new System.Windows.Forms.GroupBox();
            this.editSetpoint = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelSetpoint = new System.Windows.Forms.Label();
            this.editD = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editI = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editP = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelD = new System.Windows.Forms.Label();
            this.labelI = new System.Windows.Forms.Label();
            this.labelP = new System.Windows.Forms.Label();
            this.checkboxFans = new System.Windows.Forms.CheckBox();
            this.trackBarInnerCooler = new System.Windows.Forms.TrackBar();
            this.trackBarOuterCooler = new System.Windows.Forms.TrackBar();
            this.labelInnerCooler = new System.Windows.Forms.Label();
            this.labelOuterCooler = new System.Windows.Forms.Label();
            this.labelOuterCoolerPercentCurrent = new System.Windows.Forms.Label();
            this.subscriberEditOuterCoolerCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.labelInnerCoolerPercent = new System.Windows.Forms.Label();
            this.labelOuterCoolerPercent = new System.Windows.Forms.Label();
            this.groupBoxCoolerCurrent.SuspendLayout();
            this.groupBoxCooler.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarInnerCooler)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarOuterCooler)).BeginInit();
            this.SuspendLayout();
            // 
            // labelInnerCoolerPercentCurrent
            // 
            this.labelInnerCoolerPercentCurrent.AutoSize = true;
            this.labelInnerCoolerPercentCurrent.Location = new System.Drawing.Point(468, 82);
            this.labelInnerCoolerPercentCurrent.Name = "labelInnerCoolerPercentCurrent";
            this.labelInnerCoolerPercentCurrent.Size = new System.Drawing.Size(15, 13);
            this.labelInnerCoolerPercentCurrent.TabIndex = 11;
            this.labelInnerCoolerPercentCurrent.Text = "%";
            // 
            // subscriberEditInnerCoolerCurrent
            // 
            this.subscriberEditInnerCoolerCurrent.AllowFocus = false;
            this.subscriberEditInnerCoolerCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditInnerCoolerCurrent.DataSetKey = "persistentData.publicData.regulation.cooler.inner";
            this.subscriberEditInnerCoolerCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditInnerCoolerCurrent.Location = new System.Drawing.Point(424, 78);
            this.subscriberEditInnerCoolerCurrent.Name = "subscriberEditInnerCoolerCurrent";
            this.subscriberEditInnerCoolerCurrent.ParsePrefix = false;
            this.subscriberEditInnerCoolerCurrent.ReadOnlyDefault = false;
            this.subscriberEditInnerCoolerCurrent.Size = new System.Drawing.Size(42, 20);
            this.subscriberEditInnerCoolerCurrent.Subscribe = true;
            this.subscriberEditInnerCoolerCurrent.TabIndex = 10;
            this.subscriberEditInnerCoolerCurrent.TabStop = false;
            // 
            // setCoolerOutput
            // 
            this.setCoolerOutput.Location = new System.Drawing.Point(361, 97);
            this.setCoolerOutput.Name = "setCoolerOutput";
            this.setCoolerOutput.Size = new System.Drawing.Size(42, 26);
            this.setCoolerOutput.TabIndex = 9;
            this.setCoolerOutput.Text = "->";
            this.setCoolerOutput.Click += new System.EventHandler(this.setCoolerOutput_Click);
            // 
            // labelCurrentTemp
            // 
            this.labelCurrentTemp.AutoSize = true;
            this.labelCurrentTemp.Location = new System.Drawing.Point(23, 20);
            this.labelCurrentTemp.Name = "labelCurrentTemp";
            this.labelCurrentTemp.Size = new System.Drawing.Size(107, 13);
            this.labelCurrentTemp.TabIndex = 0;
            this.labelCurrentTemp.Text = "Current Temperature:";
            // 
            // radioButtonPIDControl
            // 
            this.radioButtonPIDControl.AutoSize = true;
            this.radioButtonPIDControl.Location = new System.Drawing.Point(39, 159);
            this.radioButtonPIDControl.Name = "radioButtonPIDControl";
            this.radioButtonPIDControl.Size = new System.Drawing.Size(134, 17);
            this.radioButtonPIDControl.TabIndex = 14;
            this.radioButtonPIDControl.TabStop = true;
            this.radioButtonPIDControl.Text = "&PID control bath cooler";
            this.radioButtonPIDControl.UseVisualStyleBackColor = true;
            this.radioButtonPIDControl.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // radioButtonManualControl
            // 
            this.radioButtonManualControl.AutoSize = true;
            this.radioButtonManualControl.Location = new System.Drawing.Point(39, 51);
            this.radioButtonManualControl.Name = "radioButtonManualControl";
            this.radioButtonManualControl.Size = new System.Drawing.Size(158, 17);
            this.radioButtonManualControl.TabIndex = 2;
            this.radioButtonManualControl.TabStop = true;
            this.radioButtonManualControl.Text = "&Manually control bath cooler";
            this.radioButtonManualControl.UseVisualStyleBackColor = true;
            this.radioButtonManualControl.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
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
            this.subscriberLabelCurrentTemp.TabIndex = 1;
            this.subscriberLabelCurrentTemp.Text = "123.45679";
            this.subscriberLabelCurrentTemp.Undefined = false;
            this.subscriberLabelCurrentTemp.Value = 123.45678900000001D;
            this.subscriberLabelCurrentTemp.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(System.Decimal.Negate(new decimal(1))));
            // 
            // setCoolerPID
            // 
            this.setCoolerPID.Location = new System.Drawing.Point(204, 232);
            this.setCoolerPID.Name = "setCoolerPID";
            this.setCoolerPID.Size = new System.Drawing.Size(42, 26);
            this.setCoolerPID.TabIndex = 14;
            this.setCoolerPID.Text = "->";
            this.setCoolerPID.Click += new System.EventHandler(this.setCoolerPID_Click);
            // 
            // groupBoxCoolerCurrent
            // 
            this.groupBoxCoolerCurrent.Controls.Add(this.editSetpointCurrent);
            this.groupBoxCoolerCurrent.Controls.Add(this.labelSetpointCurrent);
            this.groupBoxCoolerCurrent.Controls.Add(this.editDCurrent);
            this.groupBoxCoolerCurrent.Controls.Add(this.labelDCurrent);
            this.groupBoxCoolerCurrent.Controls.Add(this.editICurrent);
            this.groupBoxCoolerCurrent.Controls.Add(this.labelICurrent);
            this.groupBoxCoolerCurrent.Controls.Add(this.editPCurrent);
            this.groupBoxCoolerCurrent.Controls.Add(this.labelPCurrent);
            this.groupBoxCoolerCurrent.Location = new System.Drawing.Point(260, 182);
            this.groupBoxCoolerCurrent.Name = "groupBoxCoolerCurrent";
            this.groupBoxCoolerCurrent.Size = new System.Drawing.Size(131, 116);
            this.groupBoxCoolerCurrent.TabIndex = 16;
            this.groupBoxCoolerCurrent.TabStop = false;
            this.groupBoxCoolerCurrent.Text = "Current cooler PID";
            // 
            // editSetpointCurrent
            // 
            this.editSetpointCurrent.AllowFocus = false;
            this.editSetpointCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editSetpointCurrent.DataSetKey = "persistentData.publicData.regulation.post.cooler.setpoint";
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
            this.editDCurrent.DataSetKey = "persistentData.publicData.regulation.post.cooler.PID.d";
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
            this.editICurrent.DataSetKey = "persistentData.publicData.regulation.post.cooler.PID.i";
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
            this.editPCurrent.DataSetKey = "persistentData.publicData.regulation.post.cooler.PID.p";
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
            // groupBoxCooler
            // 
            this.groupBoxCooler.Controls.Add(this.editSetpoint);
            this.groupBoxCooler.Controls.Add(this.labelSetpoint);
            this.groupBoxCooler.Controls.Add(this.editD);
            this.groupBoxCooler.Controls.Add(this.editI);
            this.groupBoxCooler.Controls.Add(this.editP);
            this.groupBoxCooler.Controls.Add(this.labelD);
            this.groupBoxCooler.Controls.Add(this.labelI);
            this.groupBoxCooler.Controls.Add(this.labelP);
            this.groupBoxCooler.Location = new System.Drawing.Point(57, 182);
            this.groupBoxCooler.Name = "groupBoxCooler";
            this.groupBoxCooler.Size = new System.Drawing.Size(134, 114);
            this.groupBoxCooler.TabIndex = 15;
            this.groupBoxCooler.TabStop = false;
            this.groupBoxCooler.Text = "Cooler PID";
            // 
            // editSetpoint
            // 
            this.editSetpoint.AllowFocus = false;
            this.editSetpoint.BackColor = System.Drawing.Color.Transparent;
            this.editSetpoint.DataSetKey = "persistentData.publicData.regulation.post.cooler.setpoint";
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
            this.editD.DataSetKey = "persistentData.publicData.regulation.post.cooler.PID.d";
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
            this.editI.DataSetKey = "persistentData.publicData.regulation.post.cooler.PID.i";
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
            this.editP.DataSetKey = "persistentData.publicData.regulation.post.cooler.PID.p";
            this.editP.EditColor = System.Drawing.SystemColors.Window;
            this.editP.Location = new System.Drawing.Point(64, 19);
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
            // checkboxFans
            // 
            this.checkboxFans.AutoSize = true;
            this.checkboxFans.Location = new System.Drawing.Point(39, 315);
            this.checkboxFans.Name = "checkboxFans";
            this.checkboxFans.Size = new System.Drawing.Size(123, 17);
            this.checkboxFans.TabIndex = 17;
            this.checkboxFans.Text = "Turn on cooling &fans";
            this.checkboxFans.CheckedChanged += new System.EventHandler(this.checkboxFans_CheckedChanged);
            // 
            // trackBarInnerCooler
            // 
            this.trackBarInnerCooler.Location = new System.Drawing.Point(125, 78);
            this.trackBarInnerCooler.Maximum = 100;
            this.trackBarInnerCooler.Name = "trackBarInnerCooler";
            this.trackBarInnerCooler.Size = new System.Drawing.Size(185, 45);
            this.trackBarInnerCooler.TabIndex = 4;
            this.trackBarInnerCooler.Value = 50;
            this.trackBarInnerCooler.Scroll += new System.EventHandler(this.trackBarCooler_Scroll);
            // 
            // trackBarOuterCooler
            // 
            this.trackBarOuterCooler.Location = new System.Drawing.Point(125, 117);
            this.trackBarOuterCooler.Maximum = 100;
            this.trackBarOuterCooler.Name = "trackBarOuterCooler";
            this.trackBarOuterCooler.Size = new System.Drawing.Size(185, 45);
            this.trackBarOuterCooler.TabIndex = 7;
            this.trackBarOuterCooler.Value = 50;
            this.trackBarOuterCooler.Scroll += new System.EventHandler(this.trackBarCooler_Scroll);
            // 
            // labelInnerCooler
            // 
            this.labelInnerCooler.AutoSize = true;
            this.labelInnerCooler.Location = new System.Drawing.Point(57, 83);
            this.labelInnerCooler.Name = "labelInnerCooler";
            this.labelInnerCooler.Size = new System.Drawing.Size(64, 13);
            this.labelInnerCooler.TabIndex = 3;
            this.labelInnerCooler.Text = "Inner Cooler";
            // 
            // labelOuterCooler
            // 
            this.labelOuterCooler.AutoSize = true;
            this.labelOuterCooler.Location = new System.Drawing.Point(57, 121);
            this.labelOuterCooler.Name = "labelOuterCooler";
            this.labelOuterCooler.Size = new System.Drawing.Size(66, 13);
            this.labelOuterCooler.TabIndex = 6;
            this.labelOuterCooler.Text = "Outer Cooler";
            // 
            // labelOuterCoolerPercentCurrent
            // 
            this.labelOuterCoolerPercentCurrent.AutoSize = true;
            this.labelOuterCoolerPercentCurrent.Location = new System.Drawing.Point(468, 121);
            this.labelOuterCoolerPercentCurrent.Name = "labelOuterCoolerPercentCurrent";
            this.labelOuterCoolerPercentCurrent.Size = new System.Drawing.Size(15, 13);
            this.labelOuterCoolerPercentCurrent.TabIndex = 13;
            this.labelOuterCoolerPercentCurrent.Text = "%";
            // 
            // subscriberEditOuterCoolerCurrent
            // 
            this.subscriberEditOuterCoolerCurrent.AllowFocus = false;
            this.subscriberEditOuterCoolerCurrent.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEditOuterCoolerCurrent.DataSetKey = "persistentData.publicData.regulation.cooler.outer";
            this.subscriberEditOuterCoolerCurrent.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEditOuterCoolerCurrent.Location = new System.Drawing.Point(424, 117);
            this.subscriberEditOuterCoolerCurrent.Name = "subscriberEditOuterCoolerCurrent";
            this.subscriberEditOuterCoolerCurrent.ParsePrefix = false;
            this.subscriberEditOuterCoolerCurrent.ReadOnlyDefault = false;
            this.subscriberEditOuterCoolerCurrent.Size = new System.Drawing.Size(42, 20);
            this.subscriberEditOuterCoolerCurrent.Subscribe = true;
            this.subscriberEditOuterCoolerCurrent.TabIndex = 12;
            this.subscriberEditOuterCoolerCurrent.TabStop = false;
            // 
            // labelInnerCoolerPercent
            // 
            this.labelInnerCoolerPercent.AutoSize = true;
            this.labelInnerCoolerPercent.Location = new System.Drawing.Point(308, 83);
            this.labelInnerCoolerPercent.Name = "labelInnerCoolerPercent";
            this.labelInnerCoolerPercent.Size = new System.Drawing.Size(33, 13);
            this.labelInnerCoolerPercent.TabIndex = 5;
            this.labelInnerCoolerPercent.Text = "100%";
            // 
            // labelOuterCoolerPercent
            // 
            this.labelOuterCoolerPercent.AutoSize = true;
            this.labelOuterCoolerPercent.Location = new System.Drawing.Point(308, 124);
            this.labelOuterCoolerPercent.Name = "labelOuterCoolerPercent";
            this.labelOuterCoolerPercent.Size = new System.Drawing.Size(21, 13);
            this.labelOuterCoolerPercent.TabIndex = 8;
            this.labelOuterCoolerPercent.Text = "0%";
            // 
            // CoolerSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(558, 577);
            this.Controls.Add(this.labelOuterCoolerPercent);
            this.Controls.Add(this.labelInnerCoolerPercent);
            this.Controls.Add(this.labelOuterCoolerPercentCurrent);
            this.Controls.Add(this.subscriberEditOuterCoolerCurrent);
            this.Controls.Add(this.labelOuterCooler);
            this.Controls.Add(this.labelInnerCooler);
            this.Controls.Add(this.trackBarOuterCooler);
            this.Controls.Add(this.trackBarInnerCooler);
            this.Controls.Add(this.labelCurrentTemp);
            this.Controls.Add(this.checkboxFans);
            this.Controls.Add(this.labelInnerCoolerPercentCurrent);
            this.Controls.Add(this.subscriberEditInnerCoolerCurrent);
            this.Controls.Add(this.setCoolerOutput);
            this.Controls.Add(this.radioButtonPIDControl);
            this.Controls.Add(this.radioButtonManualControl);
            this.Controls.Add(this.subscriberLabelCurrentTemp);
            this.Controls.Add(this.setCoolerPID);
            this.Controls.Add(this.groupBoxCoolerCurrent);
            this.Controls.Add(this.groupBoxCooler);
            this.Name = "CoolerSettingsForm";
            this.Text = "Cooler Settings";
            this.groupBoxCoolerCurrent.ResumeLayout(false);
            this.groupBoxCooler.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.trackBarInnerCooler)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarOuterCooler)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion Windows Form Designer generated code
    }
}
