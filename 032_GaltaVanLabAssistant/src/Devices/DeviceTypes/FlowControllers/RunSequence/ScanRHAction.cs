/*
 * Defines a run-sequence action that drives the relative humidity of the selected device
 * interfaces to a target, either over a fixed duration or at a fixed rate. The constructor seeds
 * the settings that CreateSettings provides from the supplied defaults. RtfDescription renders
 * those settings as an RTF summary for display, and ValidateSettings checks them against the
 * limits of each resolved ISetTargetRHInterface. Clone builds a copy through the private copy
 * constructor.
 */
using System;

using GaltaVan;
using GaltaVan.Collections;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Serialization;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

using GaltaVan.LabAssistant.Resources;

using GaltaVan.LabAssistant.Devices.RunSequences;

 namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
    /// <summary>
    /// Action that scans the RH to a new level.
    /// </summary>
	[Serializable]
    public class ScanRHAction : DeviceAction
	{
        internal ScanRHAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries, SequenceItemSettings defaultSettings)
            : base(idAction, devInterfaceEntries)
        {
            Settings.Assign(defaultSettings);
		}

        private ScanRHAction(ScanRHAction other, bool createNewInstanceId)
            : base(other, createNewInstanceId)
		{
		}

        protected override SequenceItemSettings CreateSettings()
        {
            return new ScanRHActionSettings();
        }

        /// <summary>
        /// Picks the most specific text the settings allow: with RH plus a complete duration or
        /// rate it names both, with only RH it names the target, otherwise just the interfaces; the
        /// doubled braces emit a literal RTF group so the interface names appear as {\i names}, in
        /// italics.
        /// </summary>
        public override string RtfDescription
        {
            get
            {
                ScanRHActionSettings settings = (ScanRHActionSettings)Settings;

                string interfacesName = GetDeviceInterfacesName();
                if (settings.RH != null)
                {
                    if (settings.DefiningScanParameter != null)
                    {
                        if (settings.DefiningScanParameter == ScanParameter.Duration)
                        {
                            // A duration choice without a duration value falls through to the
                            // shorter RH-only text below.
                            if (settings.Duration != null)
                                return string.Format("Scan to {0}% for {1} on {{\\i{2}}}", NumberConvert.DoubleToString(settings.RH.Value), NumberConvert.DoubleToString(settings.Duration.Value, "##h ##m ##s"), interfacesName);
                        }
                        else if (settings.DefiningScanParameter == ScanParameter.Rate)
                        {
                            // Rate is shown per hour by multiplying by 3600, so a stored 0.01 is
                            // displayed as 36.
                            if (settings.Rate != null)
                                return string.Format("Scan to {0}% at {1}°C/h on {{\\i{2}}}", NumberConvert.DoubleToString(settings.RH.Value), NumberConvert.DoubleToString(settings.Rate.Value * 3600, "###.# p"), interfacesName);
                        }
                    }

                    return string.Format("Scan to {0}% on {{\\i{1}}}", NumberConvert.DoubleToString(settings.RH.Value), interfacesName);
                }
                return string.Format("Scan the RH of {{\\i{0}}}", interfacesName);
            }
        }

        public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
        {
            ScanRHActionSettings settings = (ScanRHActionSettings)Settings;

            ValidationErrors errors = new ValidationErrors();

            if (settings.RH == null)
                errors.AddError("rh", "RH not entered.");
            else
            {
                // Each resolved interface has its own limits; the loop stops at the first
                // violation, so at most one RH range error is reported even when several devices
                // reject the value.
                ISetTargetRHInterface[] rhInts = ResolveDeviceInterfaces<ISetTargetRHInterface>(operandsProvider, true);
                foreach (ISetTargetRHInterface rhInt in rhInts)
                {
                    if (settings.RH.Value > rhInt.MaxRH)
                    {
                        errors.AddError("rh", string.Format("The RH is above the maximum allowed RH of {0}%", rhInt.MaxRH));
                        break;
                    }
                    if (settings.RH.Value < rhInt.MinRH)
                    {
                        errors.AddError("rh", string.Format("The RH is below the minimum allowed RH of {0}%", rhInt.MinRH));
                        break;
                    }
                }
            }

            {
                // The scan parameter is checked even when RH failed, so all missing fields are
                // reported together.
                ScanParameter? scanParam = settings.DefiningScanParameter;
                if (scanParam == null)
                    errors.AddError("definingScanParameter", "Scan parameter not chosen");
                else if (scanParam == ScanParameter.Duration)
                {
                    if (settings.Duration == null)
                        errors.AddError("duration", "Duration not entered");
                    else
                    {
                        // Zero fails as well as negative values, so a duration cannot describe an
                        // instantaneous scan.
                        if (settings.Duration.Value <= 0)
                            errors.AddError("duration", "Duration must be positive");
                    }
                }
                else
                {
                    // Any chosen parameter other than Duration is treated as Rate here; only a
                    // zero rate is rejected, so negative values pass validation.
                    if (settings.Rate == null)
                        errors.AddError("rate", "Rate not entered");
                    else if (settings.Rate.Value == 0)
                        errors.AddError("rate", "Rate must be non-zero");
                }

                return errors;
            }
        }
        public override IRunSequenceItem Clone(bool createNewInstanceId)
        {
            return new ScanRHAction(this, createNewInstanceId);
        }
	}
}
