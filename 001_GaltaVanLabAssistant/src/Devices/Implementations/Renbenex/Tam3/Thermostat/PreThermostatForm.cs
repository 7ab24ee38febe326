/*
 * Hosts the prethermostat controls for a TAM3ThermostatDevice and turns button clicks into calls
 * on that device. The two radio buttons choose between a manual target temperature and automatic
 * regulation, and UpdateEnables keeps the target field and apply button in step with that choice
 * whenever the form is shown or the mode or text changes. Each handler passes its exceptions to
 * DeviceExceptionManager instead of letting them escape.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Internal;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Form for monitoring and controlling the prethermostat.
	/// </summary>
	public partial class PreThermostatForm : System.Windows.Forms.Form, IDisplayStateListener
	{
        /// <summary>
        /// Set once by the constructor and used by every click handler; it is not null-checked.
        /// </summary>
        protected TAM3ThermostatDevice device;

		public PreThermostatForm(TAM3ThermostatDevice device)
		{
            this.device = device;
            
            
            //
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

        #region IDisplayStateListener Members

        public void OnShow()
        {
            try
            {

                // Enable states are recalculated only here and in the two change handlers, so
                // showing the form brings them in line with the current mode and field.
                UpdateEnables();
            }
            catch (Exception e)
            {
                DeviceExceptionManager.OnShowFailed(e);
            }
        }

        public void OnHide()
        {
        }

        #endregion

        #region Private methods
        private void UpdateEnables()
        {
            try
            {
                bool manulallySet = radioManuallySet.Checked;
                // Manual mode with an undefined target field disables the apply button; in
                // regulation mode it stays enabled whatever the field holds.
                bnSetRegulation.Enabled = !editTargetTemperature.Undefined || !manulallySet;
                editTargetTemperature.Enabled = manulallySet;
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }

        private void bnSetRegulation_Click(object sender, System.EventArgs e)
        {
            try
            {
                bool manulallySet = radioManuallySet.Checked;
                if (manulallySet)
                {
                    // Regulation is switched off before the value is read, so an invalid entry
                    // returns with regulation off and no target sent.
                    device.EnablePrethermostatRegulation = false;
                    DoubleEx dblTarTemperature = editTargetTemperature.ValueEx;
                    if (!dblTarTemperature.Valid)
                        return;

                    device.SetPreThermostatTargetTemperature(dblTarTemperature.Value);
                }
                else
                {
                    // Regulation mode sends no temperature; the typed value is ignored.
                    device.EnablePrethermostatRegulation = true;
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void editTargetTemperature_TextChanged(object sender, System.EventArgs e)
        {
            UpdateEnables();
        }

        private void radioManuallySet_CheckedChanged(object sender, System.EventArgs e)
        {
            UpdateEnables();
        }
        /// <summary>
        /// Method sends the TAM 3 prethermostat a reset-command.
        /// This is needed after an alarm-shutdown of the device.
        /// It then can be restarted by sending the reset-command.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bnReset_Click(object sender, EventArgs e)
        {
            try
            {
                // Any failure goes to DeviceExceptionManager.ActionFailed, as with the apply
                // button.
                device.ResetPreThermostat();
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }
        #endregion
    }
}
