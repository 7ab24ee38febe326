using System;
using System.Drawing.Drawing2D;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence
{
    /// <summary>
    /// Symbol representing a gain calibration action in a run sequence.
    /// </summary>
    [global::System.Serializable]    
    public class GainCalibrationAction : GaltaVan.LabAssistant.Devices.RunSequences.DeviceAction
    {
        /// <summary>
        /// defaultSettings is ignored, because this action has no settings.
        /// </summary>
        internal GainCalibrationAction(GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId idAction,
            GaltaVan.LabAssistant.Devices.RunSequences.DeviceInterfaceOperand[] devInterfaceEntries,
            GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemSettings defaultSettings)
          : base(idAction, devInterfaceEntries)
        {
        }

        GainCalibrationAction(GainCalibrationAction other, bool createNewInstanceId) : base(other, createNewInstanceId)
        {
        }

        /// <summary>
        /// Returns null because a gain calibration has no settings; code that reads Settings on
        /// this action must allow for null.
        /// </summary>
        protected override GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemSettings CreateSettings()
        {
            // CalorimeterActionSettings で良いのでは、と思われるが、GainCalibrationActionにはSettingsが存在しない。
            return null;
        }
                

        /// <summary>
        /// RTF description of the instance.
        /// </summary>
        /// <remarks>
        /// Override in subclasses to produce a description of the current instance. Should reflect the settings.
        /// </remarks>
        public override string RtfDescription
        {
            get
            {
                // The description depends only on the target devices, because there are no
                // settings.
                string deviceInterfaceName = base.GetDeviceInterfacesName();

                return string.Format(@"Perform gain calibration of {{\i{0}}}", deviceInterfaceName);
            }
        }


        /// <summary>
        /// Validates sequence item settings.
        /// </summary>
        /// <param name="operandsProvider">Interface for resolving device references contained in sequence item settings.</param>
        /// <returns>Validation errors encountered.</returns>
        /// <remarks>Override in subclasses to include special validation specific to the sequence items. Settings errors from base classes should also be included.</remarks>
        public override GaltaVan.LabAssistant.Devices.RunSequences.ValidationErrors ValidateSettings(GaltaVan.LabAssistant.Devices.RunSequences.ISequenceOperandsProvider operandsProvider)
        {
            // Always returns an empty error set, so the item never fails validation.
            var errors = new GaltaVan.LabAssistant.Devices.RunSequences.ValidationErrors();
            return errors;
        }

        public override GaltaVan.LabAssistant.Devices.RunSequences.IRunSequenceItem Clone(bool createNewInstanceId)
        {
            return new GainCalibrationAction(this, createNewInstanceId);
        }
    }
}
