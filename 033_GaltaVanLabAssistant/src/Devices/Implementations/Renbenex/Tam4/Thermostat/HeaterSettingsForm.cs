#region

using System;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
    /// <summary>
    /// A form for manually controling the TAM thermostat heater.
    /// </summary>
    public partial class HeaterSettingsForm : Form
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the HeaterSettings class.
        /// </summary>
        /// <param name="device">the TAM4 thermostat device to be adjusted</param>
        public HeaterSettingsForm(TAM4ThermostatDevice device)
        {
            this.device = device;
            // The cast throws InvalidCastException if the manager returns a cache of another type.
            deviceCache = (ThermostatDeviceCache) DeviceCacheManager.GetDeviceCache(device);
            InitializeComponent();
            
            // get current device state
            double fine = 0;
            double course = 0;
            bool manual = false;
            bool highEnable = false;
            bool useAltADC = false;
            device.GetFineHeater(out fine);
            device.GetCourseHeater(out course);
            device.GetUseManualHeaterControl(out manual);
            device.GetUsePIDHighHeater(out highEnable);
            device.GetUseAltADC(out useAltADC);
            
            // update form
            this.trackBarFineHeater.Value = (int) fine;
            this.trackBarCourseHeater.Value = (int) course;
            // Setting Value in code does not raise Scroll, so the handler is called directly to
            // bring the percent labels in line with the device values. It ignores both arguments,
            // so null is fine.
            this.trackBarHeater_Scroll(null, null);
            // Setting Checked raises CheckedChanged, so radioButton_CheckedChanged runs here. It
            // writes the mode just read back to the device and sets which controls are enabled.
            // Without this, every control would keep its designer default.
            radioButtonManualControl.Checked = manual;
            radioButtonPIDControl.Checked = !manual;
            // This raises checkboxUseThermistor_CheckedChanged, which sends SetUseAltADC with the
            // value just read. It does so only if the state differs from the designer default of
            // unchecked.
            checkboxUseAltADC.Checked = useAltADC;
            // This is set last so the high-temperature CheckBox branch runs after both radio
            // buttons hold their final state. That branch computes the high group's enabled state
            // from radioButtonPIDControl.Checked. It also sends SetUsePIDHighHeater with the value
            // just read.
            checkBoxHighTemperatureEnable.Checked = highEnable;
        }
        #endregion Constructors

        /// <summary>
        /// Event handler called when set heater current button is pressed.
        /// </summary>
        /// <param name="sender">button calling the event</param>
        /// <param name="e">not used</param>
        private void setHeaterOutput_Click(object sender, EventArgs e)
        {
            // The wait cursor is restored in finally, so it is reset even when the device call
            // throws.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                device.SetFineHeater(trackBarFineHeater.Value);
                device.SetCourseHeater(trackBarCourseHeater.Value);
            }
            catch (Exception)
            {
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Event handler called when set heater PID button for the low temperature heater is pressed
        /// </summary>
        /// <param name="sender">button calling the event</param>
        /// <param name="e">not used</param>
        private void setHeaterPID_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // Nothing is stored or sent unless P, I, D and setpoint all hold a value.
                if (!editPCold.Undefined && !editICold.Undefined && !editDCold.Undefined &&
                    !editSetpointCold.Undefined)
                {
                    // The parent dataset is locked while the five edits write into it, so the
                    // setpoint, P, I, D and threshold change as one group under Lock(3).
                    DataSet parent = (DataSet) device.GetValue("persistentData.publicData.regulation.post.cold");
                    using (parent.Lock(3))
                    {
                        editPCold.TransferToDataSet();
                        editICold.TransferToDataSet();
                        editDCold.TransferToDataSet();
                        editSetpointCold.TransferToDataSet();
                        editLowThreshold.TransferToDataSet();
                    }
                    // The values are parsed from the edit text with the current culture. A
                    // FormatException is raised after the dataset has already been updated, and it
                    // is reported to the user by the catch.
                    this.device.SetPIDLowHeater(double.Parse(editSetpointCold.Text),
                                double.Parse(editPCold.Text), double.Parse(editICold.Text),
                                double.Parse(editDCold.Text), double.Parse(editLowThreshold.Text));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Event handler called when set heater PID button for the high temperature heater is pressed
        /// </summary>
        /// <param name="sender">button calling the event</param>
        /// <param name="e">not used</param>
        private void setHeaterPIDHigh_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (!editPHot.Undefined && !editIHot.Undefined && !editDHot.Undefined &&
                    !editSetpointHot.Undefined)
                {
                    // This is the same grouped write as the low-temperature set, on the post.hot
                    // node.
                    DataSet parent = (DataSet) device.GetValue("persistentData.publicData.regulation.post.hot");
                    using (parent.Lock(3))
                    {
                        editPHot.TransferToDataSet();
                        editIHot.TransferToDataSet();
                        editDHot.TransferToDataSet();
                        editSetpointHot.TransferToDataSet();
                        editHighThreshold.TransferToDataSet();
                    }
                    // SetPIDHighHeater receives P, I, D and threshold. The setpoint reaches only
                    // the dataset, through the transfer above.
                    this.device.SetPIDHighHeater(double.Parse(editPHot.Text),
                                double.Parse(editIHot.Text), double.Parse(editDHot.Text),
                                double.Parse(editHighThreshold.Text));
                    // The enable flag is sent after the parameters, so enabling acts on the values
                    // just set.
                    this.device.SetUsePIDHighHeater(checkBoxHighTemperatureEnable.Checked);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        
        /// <summary>
        /// Event for the PID manual control heater buttons being changed
        /// </summary>
        /// <param name="sender">button calling the event</param>
        /// <param name="e">not used</param>
        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // CheckedChanged fires on both radio buttons when the selection moves, once for
                // the one turning off and once for the one turning on. Acting only on the checked
                // sender sends the mode to the device once per switch.
                if (sender is RadioButton && ((RadioButton)sender).Checked)
                {
                    this.device.SetUseManualHeaterControl(this.radioButtonManualControl.Checked);
                }
                else if (sender is CheckBox)
                {
                    this.device.SetUsePIDHighHeater(checkBoxHighTemperatureEnable.Checked);
                }
                else
                {
                    // This is the unchecked radio button's event. Its partner's event performs the
                    // device call and the enable update, and the finally block still restores the
                    // cursor.
                    return;
                }
                
                //toggle user interface components as our state may have changed
                this.labelFineHeater.Enabled = this.radioButtonManualControl.Checked;
                trackBarFineHeater.Enabled = this.labelFineHeater.Enabled;
                labelFineHeaterPercent.Enabled = this.labelFineHeater.Enabled;
                labelCourseHeater.Enabled = this.labelFineHeater.Enabled;
                trackBarCourseHeater.Enabled = this.labelFineHeater.Enabled;
                labelCourseHeaterPercent.Enabled = this.labelFineHeater.Enabled;
                setHeaterOutput.Enabled = this.labelFineHeater.Enabled;
                this.editFineHeaterCurrent.Enabled = this.labelFineHeater.Enabled;
                this.editCourseHeaterCurrent.Enabled = this.labelFineHeater.Enabled;
                
                // The low-temperature PID inputs and their current-value displays are enabled
                // exactly when PID control is selected.
                groupBoxLowHeater.Enabled = this.radioButtonPIDControl.Checked;
                labelLowP.Enabled = this.groupBoxLowHeater.Enabled;
                labelLowI.Enabled = this.groupBoxLowHeater.Enabled;
                labelLowD.Enabled = this.groupBoxLowHeater.Enabled;
                labelLowSetpoint.Enabled = this.groupBoxLowHeater.Enabled;
                labelLowThreshold.Enabled = this.groupBoxLowHeater.Enabled;
                editPCold.Enabled = this.groupBoxLowHeater.Enabled;
                editICold.Enabled = this.groupBoxLowHeater.Enabled;
                editDCold.Enabled = this.groupBoxLowHeater.Enabled;
                editSetpointCold.Enabled = this.groupBoxLowHeater.Enabled;
                editLowThreshold.Enabled = this.groupBoxLowHeater.Enabled;
                setHeaterPID.Enabled = this.groupBoxLowHeater.Enabled;
                groupBoxLowHeaterCurrent.Enabled = this.groupBoxLowHeater.Enabled;
                labelLowPCurrent.Enabled = this.groupBoxLowHeater.Enabled;
                labelLowICurrent.Enabled = this.groupBoxLowHeater.Enabled;
                labelLowDCurrent.Enabled = this.groupBoxLowHeater.Enabled;
                labelLowSetpointCurrent.Enabled = this.groupBoxLowHeater.Enabled;
                editLowThresholdCurrent.Enabled = this.groupBoxLowHeater.Enabled;
                
                checkBoxHighTemperatureEnable.Enabled = this.radioButtonPIDControl.Checked;
                // The high-temperature PID group needs both PID mode and its own checkbox. The
                // checkbox itself is usable only in PID mode.
                groupBoxHighHeater.Enabled = this.radioButtonPIDControl.Checked && checkBoxHighTemperatureEnable.Checked;
                labelHighP.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighI.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighD.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighSetpoint.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighThreshold.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                editPHot.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                editIHot.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                editDHot.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                editSetpointHot.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                editHighThreshold.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                setHeaterPIDHigh.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                groupBoxHighHeaterCurrent.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighPCurrent.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighICurrent.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighDCurrent.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighSetpointCurrent.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
                labelHighThresholdCurrent.Enabled = this.groupBoxHighHeater.Enabled && this.checkBoxHighTemperatureEnable.Checked;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        
        /// <summary>
        /// Event for the use thermistor checkbox being checked
        /// </summary>
        /// <param name="sender">checkbox calling the event</param>
        /// <param name="e">not used</param>
        private void checkboxUseThermistor_CheckedChanged(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                if (sender is CheckBox)
                {
                    CheckBox box = (CheckBox)sender;
                    // The checkbox state is sent to the device on every change, including the
                    // change made by the constructor.
                    this.device.SetUseAltADC(box.Checked);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        
        /// <summary>
        /// Event handler called when user changes heater outputs in the form.
        /// This ensures that a valid percentage is written into the editable controls
        /// </summary>
        /// <param name="sender">editable control calling the event</param>
        /// <param name="e">not used</param>
        private void Output_TextChanged(object sender, EventArgs e)
        {
            SubscriberEdit edit = (SubscriberEdit)sender;
            double number = 0;
            
            if (edit.Text.Length == 0)
                return;
            // Empty text is skipped so the field can be cleared while typing. Any other text must
            // parse to a value from 0 to 100 inclusive, so 100 passes and 100.5 shows the message.
            if (!double.TryParse(edit.Text, out number) || (number < 0) || (number > 100))
                MessageBox.Show(@"The percentage number must be a number between 0 and 100");
        }
        
        /// <summary>
        /// Event handler called when user changes PID and Threshold outputs in the form.
        /// This ensures that a valid double is written into the editable controls
        /// </summary>
        /// <param name="sender">editable control calling the event</param>
        /// <param name="e">not used</param>
        private void PID_TextChanged(object sender, EventArgs e)
        {
            SubscriberEdit edit = (SubscriberEdit)sender;
            double number = 0;
            
            if (edit.Text.Length == 0)
                return;
            // A lone "-" or "." is accepted as the first keystroke of a negative or fractional
            // number, such as "-0.5". Any other text that does not parse raises the message on
            // every change.
            if ((edit.Text.Length == 1) && ((edit.Text.CompareTo("-") == 0) || (edit.Text.CompareTo(".") == 0)))
                return;
            if (!double.TryParse(edit.Text, out number))
                MessageBox.Show(@"Invalid character.  Enter a digit.");
        }
        
        /// <summary>
        /// Event handler called when user changes heater value
        /// </summary>
        /// <param name="sender">track bar calling the event</param>
        /// <param name="e">not used</param>
        private void trackBarHeater_Scroll(object sender, EventArgs e)
        {
            // The labels show the integer track bar positions with a percent sign, for example
            // "37%".
            labelFineHeaterPercent.Text = this.trackBarFineHeater.Value.ToString() + @"%";
            labelCourseHeaterPercent.Text = this.trackBarCourseHeater.Value.ToString() + @"%";
        }
        
        /// <summary>
        /// Event handler called when the set filter parameters button is pressed for Therm1
        /// </summary>
        /// <param name="sender">button calling the event</param>
        /// <param name="e">not used</param>
        private void buttonSetTherm1_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (!subscriberEditTherm1TimeConstant.Undefined && !subscriberEditTherm1Shift.Undefined)
                {
                    // This uses the same lock-and-transfer pattern as the PID sets, so the time
                    // constant and shift land in filterTherm1 together.
                    DataSet parent = (DataSet)device.GetValue("persistentData.publicData.regulation.filterTherm1");
                    using (parent.Lock(3))
                    {
                        subscriberEditTherm1TimeConstant.TransferToDataSet();
                        subscriberEditTherm1Shift.TransferToDataSet();
                    }
                    // The time constant is sent before the shift. A parse failure on the first
                    // value skips both device calls.
                    this.device.SetFilterTherm1TimeConstant(double.Parse(subscriberEditTherm1TimeConstant.Text));
                    this.device.SetFilterTherm1Shift(double.Parse(subscriberEditTherm1Shift.Text));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        
        /// <summary>
        /// Event handler called when the set filter parameters button is pressed for Therm2
        /// </summary>
        /// <param name="sender">button calling the event</param>
        /// <param name="e">not used</param>
        private void buttonSetTherm2_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (!subscriberEditTherm2TimeConstant.Undefined && !subscriberEditTherm2Shift.Undefined)
                {
                    // This uses the same grouped write for filterTherm2.
                    DataSet parent = (DataSet)device.GetValue("persistentData.publicData.regulation.filterTherm2");
                    using (parent.Lock(3))
                    {
                        subscriberEditTherm2TimeConstant.TransferToDataSet();
                        subscriberEditTherm2Shift.TransferToDataSet();
                    }
                    this.device.SetFilterTherm2TimeConstant(double.Parse(subscriberEditTherm2TimeConstant.Text));
                    this.device.SetFilterTherm2Shift(double.Parse(subscriberEditTherm2Shift.Text));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Event handler called when the reset filter button is clicked
        /// </summary>
        /// <param name="sender">button calling the event</param>
        /// <param name="e">not used</param>
        private void buttonResetTherm1_Click(object sender, EventArgs e)
        {
            // The reset goes straight to the device, with no wait cursor and no exception
            // handling.
            this.device.ResetFilterTherm1();
        }

        /// <summary>
        /// Event handler called when the reset filter button is clicked
        /// </summary>
        /// <param name="sender">button calling the event</param>
        /// <param name="e">not used</param>
        private void buttonResetTherm2_Click(object sender, EventArgs e)
        {
            this.device.ResetFilterTherm2();
        }
        
        #region Fields
        /// <summary>
        /// The device that is to be adjusted.
        /// </summary>
        private TAM4ThermostatDevice device;

        /// <summary>
        /// The cache connected to the device.
        /// </summary>
        private ThermostatDeviceCache deviceCache;
        #endregion Fields
    }
}
