/*
 * A form for manually driving a three-pump peristaltic flow device. The user chooses how the
 * reference flow is defined (a scale factor on total flow, or an explicit flow) and sets override
 * outputs per pump. Each "->" button validates the matching inputs and writes them to the device
 * through IPeristalticDevice. Enabled states are recomputed from the radio buttons, the override
 * checkbox and the device's manual-override-enabled value. That value is watched only between
 * OnShow and OnHide.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Windows.Forms;
    using GaltaVan.DataSets;

    using GaltaVan.UI;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814;

    public partial class PeristalticManualControlPage : Form, IDisplayStateListener
    {
        /// <summary>
        /// The same object as device, cast in the constructor; the cast throws if the FlowDevice
        /// passed in does not implement IPeristalticDevice.
        /// </summary>
        private IPeristalticDevice peristalticDevice;

        private FlowDevice device;

        /// <summary>
        /// Device value read in UpdateManualOverride to decide whether the "current manual
        /// override" group is enabled.
        /// </summary>
        private BooleanValue manualOverrideEnabledValue;

        public PeristalticManualControlPage(FlowDevice device)
        {
            this.device = device;
            this.peristalticDevice = (IPeristalticDevice)device;

            // Must run before the Update calls below, which read radio and checkbox states from
            // the controls it creates.
            InitializeComponent();

            // Set before UpdateManualOverride, which calls GetRaw on it and would fail while it is
            // still null.
            this.manualOverrideEnabledValue = (BooleanValue)this.device.GetValue("volatileData.publicData.manualOverride.enabled");

            UpdateReferenceFlow();
            UpdateManualOverride();
        }

        public void OnShow()
        {
            // OnHide removes this handler, so changes made while the page is hidden are not
            // tracked; the two Update calls below catch up on anything missed.
            this.manualOverrideEnabledValue.ValueChanged.AddMainThread(this.manualOverrideEnabledValue_ValueChanged);
            UpdateManualOverride();
            UpdateReferenceFlow();
        }

        public void OnHide()
        {
            this.manualOverrideEnabledValue.ValueChanged.Remove(this.manualOverrideEnabledValue_ValueChanged);
        }

        private void UpdateReferenceFlow()
        {
            // The Total flow radio (Tag 1) enables the scale-factor edit and the explicit-flow
            // edit gets the opposite state, so only one of the pair is editable; the read-only
            // "current" group follows the same rule.
            bool enabled = radioTotalFlow.Checked;
            this.editReferenceRatio.Enabled = enabled;
            this.editExplicitFlow.Enabled = !enabled;

            bool enabledCurr = radioCurrTotalFlow.Checked;
            this.editCurrReferenceRatio.Enabled = enabledCurr;
            this.editCurrExplicitFlow.Enabled = !enabledCurr;
        }

        private void UpdateManualOverride()
        {
            // The checkbox is three-state, and Checked is true for both Checked and Indeterminate,
            // so an indeterminate box enables the override inputs.
            bool enabled = this.checkboxEnableManualOverride.Checked;
            UIUtil.setEnabledRecursive(this.groupManualOverride, enabled);
            this.checkboxEnableManualOverride.Enabled = true;


            // Always update current
            bool active = manualOverrideEnabledValue.GetRaw();
            // Follows the device's stored flag, not the checkbox, so it shows what is actually
            // applied.
            UIUtil.setEnabledRecursive(this.groupCurrentManualOverride, active);
        }

        private void subscriberEdit1_Click(object sender, EventArgs e)
        {

        }

        private void buttonSetOverrides_Click(object sender, EventArgs e)
        {
            // If any of the three outputs is undefined, the click does nothing and nothing is
            // sent.
            if (this.editOutput1.Undefined || this.editOutput2.Undefined ||
                this.editOutput3.Undefined)
            { 
                return;
            }

            bool active = this.checkboxEnableManualOverride.Checked;
            double output1 = this.editOutput1.Value;
            double output2 = this.editOutput2.Value;
            double output3 = this.editOutput3.Value;

            try
            {
                // Outputs are written before the enable flag; if this call throws,
                // EnableManualOverride keeps its previous value.
                peristalticDevice.SetManualOverrideOutputs(output1, output2, output3);
                peristalticDevice.EnableManualOverride = active;
            }
            catch (Exception ex)
            {
                Devices.DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void subscriberEdit5_Click(object sender, EventArgs e)
        {

        }

        private void subscriberEdit4_Click(object sender, EventArgs e)
        {

        }

        private void defineReferenceFlow_checkedChanged(object sender, EventArgs e)
        {
            UpdateReferenceFlow();
        }

        private void checkboxEnableManualOverride_CheckedChanged(object sender, EventArgs e)
        {
            UpdateManualOverride();
        }

        private void buttonDefineReferenceFlow_Click(object sender, EventArgs e)
        {
            try
            {
                // Only the value for the selected mode is checked and sent; the other mode's
                // device value is left untouched.
                bool totalFlow = radioTotalFlow.Checked;
                if (totalFlow)
                {
                    if (this.editReferenceRatio.Undefined)
                    { 
                        return;
                    }
                    
                    double referenceRatio = this.editReferenceRatio.Value;
                    peristalticDevice.AliteaReferenceRatio = referenceRatio;
                }
                else
                {
                    if (this.editExplicitFlow.Undefined)
                    {
                        return;
                    }
                    
                    double explicitFlow = this.editExplicitFlow.Value;
                    peristalticDevice.ExplicitReferenceFlow = explicitFlow;
                }
            }
            catch (Exception ex)
            {
                Devices.DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void currentReferenceFlow_CheckedChanged(object sender, EventArgs e)
        {
            UpdateReferenceFlow();
        }

        private void manualOverrideEnabledValue_ValueChanged(object sender, GaltaVan.DataSets.ValueChangedEventArgs e)
        {
            UpdateManualOverride();
        }
    }
}
