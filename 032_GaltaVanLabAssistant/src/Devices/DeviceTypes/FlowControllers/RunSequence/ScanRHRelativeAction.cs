/*
 * Describes a flow-controller sequence step that moves relative humidity by a signed amount from
 * its current value, either over a set duration or at a set rate. The constructor seeds the
 * settings from defaults. RtfDescription builds an RTF summary from whichever settings are filled
 * in. ValidateSettings checks the delta against the span of each resolved target-RH interface,
 * then checks that the chosen scan parameter has a usable value. Clone goes through the private
 * copy constructor so the base decides whether the copy keeps the instance id.
 */
using System;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	/// <summary>
    /// Describes change in RH relative current value
	/// </summary>
	[Serializable]
    public class ScanRHRelativeAction : DeviceAction
	{		
        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ScanRHAction));

        internal ScanRHRelativeAction(SequenceItemId idAction,
            DeviceInterfaceOperand[] devInterfaceEntries,
            SequenceItemSettings defaultSettings)
            : base(idAction, devInterfaceEntries) {

            Settings.Assign(defaultSettings);
		}

        private ScanRHRelativeAction(ScanRHRelativeAction other, bool createNewInstanceId)
            : base(other, createNewInstanceId) {
        }

        /// <summary>
        /// The casts in RtfDescription and ValidateSettings assume Settings is the type returned
        /// here.
        /// </summary>
        protected override SequenceItemSettings CreateSettings() {
            return new ScanRHRelativeActionSettings();
        }

        public override string RtfDescription {
            get {
                ScanRHRelativeActionSettings settings = (ScanRHRelativeActionSettings)Settings;
                string deviceName = this.GetDeviceInterfacesName();
                if (settings.DeltaRH != null) {
                    string deltaRH;
                    // The direction word carries the sign and the number is printed positive, so a
                    // DeltaRH of -5 is shown as "down" with the value 5.
                    if (settings.DeltaRH.Value > 0) {
                        deltaRH = string.Format("up {0}% pt", NumberConvert.DoubleToString(
                        settings.DeltaRH.Value, "###.#"));
                    } else {
                        deltaRH = string.Format("down {0}% pt", NumberConvert.DoubleToString(
                        -settings.DeltaRH.Value, "###.#"));
                    }
                    if (settings.DefiningScanParameter != null) {
                        if (settings.DefiningScanParameter.Value == ScanParameter.Duration) {
                            if (settings.Duration != null) {
                                // Doubled braces are escapes in string.Format, so the device name
                                // ends up inside an RTF {\i ...} italic group.
                                return string.Format(
                                    "Scan {0} for {1} on {{\\i{2}}}",
                                    deltaRH,
                                    NumberConvert.DoubleToString(settings.Duration.Value, "##h ##m ##s"),
                                    deviceName);
                            }
                        } else if (settings.DefiningScanParameter.Value == ScanParameter.Rate) {
                            if (settings.Rate != null) {
                                // Rate is multiplied by 3600 before display, so a stored rate of
                                // 0.01 is shown as 36 per hour.
                                return string.Format(
                                    "Scan {0} at {1}°C/h on {{\\i{2}}}",
                                    deltaRH,
                                    NumberConvert.DoubleToString(settings.Rate.Value * 3600, "###.# p"),
                                    deviceName);
                            }
                        }
                    }
                    // Reached when the defining parameter, or the value it selects, is missing, so
                    // the text falls back to the delta and the device only.
                    return string.Format("Scan {0} on {{\\i{1}}}", deltaRH, deviceName);
                }
                return string.Format("Scan the RH of {{\\i{0}}}", deviceName);
            }
        }

        public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
		{
            ScanRHRelativeActionSettings settings = (ScanRHRelativeActionSettings)Settings;
			ValidationErrors errors = new ValidationErrors();
            
            if (settings.DeltaRH == null) {
                errors.AddError("deltaRH", "Delta RH not entered.");
            } else if (settings.DeltaRH.Value == 0) {
                errors.AddError("deltaRH", "Delta RH must not be 0.");
            } else {
                // The allowed RH range is taken from the device
                ISetTargetRHInterface[] setRH = ResolveDeviceInterfaces<ISetTargetRHInterface>(operandsProvider, true); 

                // This range check runs only for a present, nonzero delta. Each interface gives a
                // span of MaxRH - MinRH: with MinRH 10 and MaxRH 90 the span is 80, and a delta of
                // -85 fails because its magnitude is compared. The loop stops at the first failing
                // device, so at most one such message is added.
                foreach (ISetTargetRHInterface sr in setRH) {
                    double devalRH = sr.MaxRH - sr.MinRH;
                    if (Math.Abs(settings.DeltaRH.Value) > devalRH) {
                        errors.AddError("deltaRH", string.Format("The delta RH is greater than the allowed range of the device"));
                        break;
                    }
                }
            }

		    {
                                // This block runs whatever the delta checks found, so all problems
                                // are reported together, each keyed by its settings field.
                                ScanParameter? definingScanParam = settings.DefiningScanParameter;
                if (definingScanParam == null) {
                    errors.AddError("definingScanParameter", "Scan parameter not chosen");
                } else if  (definingScanParam.Value == ScanParameter.Duration) {
                    if (settings.Duration == null) {
                        errors.AddError("duration", "Duration not entered");
                    } else   if (settings.Duration.Value <= 0) {
                        errors.AddError("duration", "Duration must be positive");
                    }
                } else { // Rate
                    if (settings.Rate == null) {
                        errors.AddError("rate", "Rate not entered");
                    } else if (settings.Rate.Value == 0) {
                        errors.AddError("rate", "Rate must be non-zero");
                    }
                }
		    }
            return errors;
		}

        /// <summary>
        /// createNewInstanceId goes straight to the base copy constructor; this class holds no
        /// fields of its own to copy.
        /// </summary>
        public override IRunSequenceItem Clone(bool createNewInstanceId) {
            return new ScanRHRelativeAction(this, createNewInstanceId);
        }
    }
}
