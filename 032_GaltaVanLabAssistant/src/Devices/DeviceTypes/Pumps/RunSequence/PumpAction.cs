/*
 * Defines a run-sequence item that injects or aspirates with a pump, using PumpActionSettings to
 * hold a volume and a duration. Identifier decides the branch in RtfDescription and in
 * GetRequiredCapabilities. RtfDescription throws for any identifier other than Inject or Aspirate,
 * while GetRequiredCapabilities falls back to the base class. ValidateSettings requires both
 * values to be present and positive before the executor uses them.
 */
using System;
using System.Drawing.Drawing2D;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps.RunSequence
{
    /// <summary>
    /// Symbol representing a pump action in a run sequence.
    /// </summary>
    [global::System.Serializable]    
    public class PumpAction : GaltaVan.LabAssistant.Devices.RunSequences.DeviceAction
    {
        internal PumpAction(GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId idAction,
            GaltaVan.LabAssistant.Devices.RunSequences.DeviceInterfaceOperand[] devInterfaceEntries,
            GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemSettings defaultSettings)
          : base(idAction, devInterfaceEntries)
        {
            // Loads the given defaults into Settings through Assign. This matters because
            // RtfDescription, ValidateSettings and the executor all cast Settings to
            // PumpActionSettings.
            base.Settings.Assign( defaultSettings );
        }

        /// <summary>
        /// Used by Clone. createNewInstanceId is passed on to the base copy constructor unchanged.
        /// </summary>
        PumpAction(PumpAction other, bool createNewInstanceId) : base(other, createNewInstanceId)
        {
        }

        protected override GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemSettings CreateSettings()
        {
            // Fixes the settings type that the other members cast to. Returning any other type
            // would make those casts throw InvalidCastException.
            return new PumpActionSettings();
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
                PumpActionSettings settings = (PumpActionSettings)Settings;
                string deviceInterfaceName = GetDeviceInterfacesName();

                // Doubled braces escape string.Format, so the device name ends up inside an RTF
                // italic group. For example, a device named "P1" with no volume gives "Inject
                // using {\iP1}". When a volume is set, it is formatted by
                // NumberConvert.DoubleToString with the pattern shown and followed by "l".
                if (Identifier == PumpActionIds.Inject)
                {
                    if (settings.Volume != null)
                        return string.Format(@"Inject {0}l using {{\i{1}}}",
                            GaltaVan.Util.NumberConvert.DoubleToString(settings.Volume.Value, "#.### p"), deviceInterfaceName);
                    else
                        return string.Format(@"Inject using {{\i{0}}}", deviceInterfaceName);
                }
                else if (Identifier == PumpActionIds.Aspirate)
                {
                    if (settings.Volume != null)
                        return string.Format(@"Aspirate {0}l using {{\i{1}}}",
                            GaltaVan.Util.NumberConvert.DoubleToString(settings.Volume.Value, "#.### p"), deviceInterfaceName);
                    else
                        return string.Format(@"Aspirate using {{\i{0}}}", deviceInterfaceName);
                }
                else
                {
                    // Any identifier other than Inject or Aspirate cannot be described and raises
                    // this exception.
                    throw new InvalidOperationException("Unexpected pump action.");
                }
            }
        }


        /// <summary>
        /// Validates sequence item settings.
        /// </summary>
        /// <param name="resolverProvider">Interface for resolving device references contained in sequence item settings.</param>
        /// <returns>Validation errors encountered.</returns>
        /// <remarks>Override in subclasses to include special validation specific to the sequence items. Settings errors from base classes should also be included.</remarks>
        public override GaltaVan.LabAssistant.Devices.RunSequences.ValidationErrors ValidateSettings(GaltaVan.LabAssistant.Devices.RunSequences.ISequenceOperandsProvider resolverProvider)
        {
            PumpActionSettings settings = (PumpActionSettings)Settings;

            var errors = new GaltaVan.LabAssistant.Devices.RunSequences.ValidationErrors();
            // Each field gets at most one error, keyed by its settings name. For example, Volume
            // null and Duration 0 give "volume: not entered" and "duration: must be greater than
            // zero". Zero and negative values are both rejected.
            if (settings.Volume == null)
            {
                errors.AddError("volume", "Volume not entered.");
            }
            else if (settings.Volume.Value <= 0)
            {
                errors.AddError("volume", "Volume must greater than zero.");
            }

            if (settings.Duration == null)
            {
                errors.AddError("duration", "Duration not entered.");
            }
            else if (settings.Duration.Value <= 0)
            {
                errors.AddError("duration", "Duration must greater than zero.");
            }

            return errors;
        }

        public override GaltaVan.LabAssistant.Devices.RunSequences.IRunSequenceItem Clone(bool createNewInstanceId)
        {
            // Creates the copy through the private copy constructor, passing createNewInstanceId
            // along.
            return new PumpAction(this, createNewInstanceId);
        }

        public override DeviceCapabilityId[] GetRequiredCapabilities()
        {
            // Inject requires the pump's Inject capability, Aspirate declares no required
            // capability, and any other identifier defers to the base class.
            if (Identifier == PumpActionIds.Inject)
            {
                return new DeviceCapabilityId[] { PumpCapabilityIds.Inject, };
            }
            else if (Identifier == PumpActionIds.Aspirate)
            {
                return new DeviceCapabilityId[] {  };
            }
            else
            {
                return base.GetRequiredCapabilities();
            }
        }

    }
}
