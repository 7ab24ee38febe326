/*
 * Lets the user view and change a thermostat's bath-pump settings: manual pump output, the pump
 * PID parameters and set point, the valve output, and the overflow pump. The constructor reads the
 * manual and overflow flags from the device and sets the radio buttons and checkbox. Their change
 * handlers send the choice back to the device and enable only the controls of the chosen mode.
 * Each "->" button writes its edit fields into the device's dataset under a write lock, then
 * parses the same text and sends it to the device. TextChanged handlers show a warning whenever
 * the typed text does not parse, and for the output fields also when it falls outside 0 to 100.
 */
using System;
using System.Data;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
	public partial class CirculationPumpSettingsForm : Form
	{
        private TAM4ThermostatDevice device;
        private ThermostatDeviceCache deviceCache;

        public CirculationPumpSettingsForm(TAM4ThermostatDevice device) {
            this.device = device;
            deviceCache = (ThermostatDeviceCache)
                DeviceCacheManager.GetDeviceCache(device);

            // InitializeComponent must run before the Checked assignments below, since the
            // controls and their CheckedChanged wiring exist only after it.
            InitializeComponent();

            Boolean manual = false;
            Boolean useOverflow = false;
            device.GetUseManualPumpControl(out manual);
            device.GetUseOverflowPump(out useOverflow);

            // Assigning Checked raises CheckedChanged only when the value changes. With manual
            // false, this button stays unchecked, so only the next line fires the handler; that
            // handler sends SetUseManualPumpControl(false) back to the device and enables the PID
            // controls. With manual true, this line fires it instead. Either way, the enabled
            // state is set when the form opens.
            radioButtonManualControl.Checked = manual;
            radioButtonPIDControl.Checked = !manual;
            // A new checkbox starts unchecked, so this fires its handler only when useOverflow is
            // true, and that handler sends true back through SetUseOverflowPump.
            checkboxOverflowPump.Checked = useOverflow;
        }

        private void setPumpOutput_Click(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                // An undefined edit makes the click do nothing, with no message.
                if (this.subscriberEditPumpOutput.Undefined == false) {
                    GaltaVan.DataSets.DataSet pumpData =
                        (GaltaVan.DataSets.DataSet)
                        device.GetValue("persistentData.publicData.regulation.pump");
                    // The write lock covers only the transfer into the pump dataset; it is
                    // released at the end of the using block, before the device call.
                    using (pumpData.Lock(GaltaVan.DataSets.LockType.WRITE)) {
                        this.subscriberEditPumpOutput.TransferToDataSet();
                    }
                    // If the text is not a number, the exception is reported by the catch below
                    // and no value reaches the device.
                    device.SetPumpDAC(double.Parse(this.subscriberEditPumpOutput.Text));
                }
            }
            catch (Exception ex) {
                // Invalid number.
                MessageBox.Show(ex.Message);
            }
            finally {
                Cursor.Current = Cursors.Default;
            }
        }

        private void setPumpPID_Click(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                // All four fields must be defined; if any one is not, nothing is written or sent.
                if ((this.editP.Undefined == false) &&
                    (this.editI.Undefined == false) &&
                    (this.editD.Undefined == false) &&
                    (this.editSetpoint.Undefined == false)) {
                    GaltaVan.DataSets.DataSet pumpData =
                        (GaltaVan.DataSets.DataSet)
                        device.GetValue("persistentData.publicData.regulation.post.pump");
                    using (pumpData.Lock(GaltaVan.DataSets.LockType.WRITE)) {
                        editP.TransferToDataSet();
                        editI.TransferToDataSet();
                        editD.TransferToDataSet();
                        editSetpoint.TransferToDataSet();
                    }
                    device.SetPIDPump(
                        double.Parse(editSetpoint.Text), double.Parse(editP.Text),
                        double.Parse(editI.Text), double.Parse(editD.Text)
                        );
                }
            }
            catch (Exception ex) {
                // Invalid number.
                MessageBox.Show(ex.Message);
            }
            finally {
                Cursor.Current = Cursors.Default;
            }
        }

        private void radioButton_CheckedChanged(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                RadioButton radioButton;
                if (sender is RadioButton) {
                    radioButton = (RadioButton)sender;
                    // Switching between the buttons raises CheckedChanged on both of them; the one
                    // being unchecked returns here, so the device gets one call per switch.
                    if (radioButton.Checked) {
                        device.SetUseManualPumpControl(radioButtonManualControl.Checked);
                    }
                    else {
                        return;
                    }
                }
                else {
                    return;
                }
                // The manual-output controls follow the manual button, while the PID edits and the
                // current-PID display follow the PID button.
                labelPumpOutput.Enabled = radioButtonManualControl.Checked;
                subscriberEditPumpOutput.Enabled = labelPumpOutput.Enabled;
                labelPumpOutputPercent.Enabled = labelPumpOutput.Enabled;
                setPumpOutput.Enabled = labelPumpOutput.Enabled;
                labelCurrentPumpOutput.Enabled = labelPumpOutput.Enabled;
                subscriberEditPumpOutputCurrent.Enabled = labelPumpOutput.Enabled;
                labelPumpOutputPercentCurrent.Enabled = labelPumpOutput.Enabled;
                groupBoxPump.Enabled = radioButtonPIDControl.Checked;
                labelP.Enabled = groupBoxPump.Enabled;
                labelI.Enabled = groupBoxPump.Enabled;
                labelD.Enabled = groupBoxPump.Enabled;
                labelSetpoint.Enabled = groupBoxPump.Enabled;
                editP.Enabled = groupBoxPump.Enabled;
                editI.Enabled = groupBoxPump.Enabled;
                editD.Enabled = groupBoxPump.Enabled;
                editSetpoint.Enabled = groupBoxPump.Enabled;
                setPumpPID.Enabled = groupBoxPump.Enabled;
                groupBoxPumpCurrent.Enabled = groupBoxPump.Enabled;
                labelPCurrent.Enabled = groupBoxPump.Enabled;
                labelICurrent.Enabled = groupBoxPump.Enabled;
                labelDCurrent.Enabled = groupBoxPump.Enabled;
                labelSetpointCurrent.Enabled = groupBoxPump.Enabled;
            }
            finally {
                Cursor.Current = Cursors.Default;
            }
        }

        private void setValveOutput_Click(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                if (this.subscriberEditValveOutput.Undefined == false) {
                    GaltaVan.DataSets.DataSet pumpData =
                        (GaltaVan.DataSets.DataSet)
                        device.GetValue("persistentData.publicData.regulation.pump");
                    using (pumpData.Lock(GaltaVan.DataSets.LockType.WRITE)) {
                        this.subscriberEditValveOutput.TransferToDataSet();
                    }
                    device.SetValveDAC(double.Parse(this.subscriberEditValveOutput.Text));
                }
            }
            catch (Exception ex) {
                // Invalid number.
                MessageBox.Show(ex.Message);
            }
            finally {
                Cursor.Current = Cursors.Default;
            }

        }

        /// <summary>
        /// There is no catch here, so an exception from SetUseOverflowPump propagates after the
        /// cursor is reset.
        /// </summary>
        private void checkboxOverflowPump_CheckedChanged(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            try {
                if (sender is CheckBox) {
                    CheckBox check = (CheckBox)sender;
                    device.SetUseOverflowPump(check.Checked);
                }

            }
            finally {
                Cursor.Current = Cursors.Default;
            }

        }

        /// <summary>
        /// Runs on every text change of both output edits, so it warns while the user types but
        /// neither rejects nor reverts the text. For example, typing 150 passes at 1 and 15 and
        /// shows the message at 150; the bounds 0 and 100 are themselves accepted.
        /// </summary>
        private void Output_TextChanged(object sender, EventArgs e) {
            SubscriberEdit outputEntry = (SubscriberEdit)sender;

            double temp = 0;

            if (outputEntry.Text.Length == 0) {
                return;
            }

            if (!double.TryParse(outputEntry.Text, out temp) ||
                temp < 0 || temp > 100) {
                MessageBox.Show("The percentage number must be a number between 0 and 100");
            }

        }

        /// <summary>
        /// Checks only that the text parses, with no range limit. An empty field, or a lone "-" or
        /// ".", is allowed as the start of a number. Longer partial text such as "-." reaches
        /// TryParse, fails and shows the message.
        /// </summary>
        private void PID_TextChanged(object sender, EventArgs e) {
            SubscriberEdit seekedTemp = (SubscriberEdit)sender;
            double temp = 0;

            if (seekedTemp.Text.Length == 0) {
                return;
            }

            if (seekedTemp.Text.Length == 1) {
                if (seekedTemp.Text.CompareTo("-") == 0 ||
                    seekedTemp.Text.CompareTo(".") == 0) {
                    return;
                }
            }

            if (!double.TryParse(seekedTemp.Text, out temp)) {
                MessageBox.Show("Invalid character.  Enter a digit.");
            }

        }
	}
}
