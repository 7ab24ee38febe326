/*
 * Defines two run-sequence actions for thermostat devices. Each action has a settings class that
 * keeps its inputs as entries in a DataSet, and an executor that applies those inputs to the
 * resolved device interfaces. The step action adds a signed delta to each device's current target
 * temperature, clamped to the device limits. The scan action sends an end temperature with a
 * duration that is either entered directly or derived from a rate. Each action renders an RTF
 * description and checks its settings against the device limits. At run time the executor builds
 * an ActiveAction that starts the devices, subscribes to each device's TargetTemperatureReached
 * event and counts the pending ones; IsCompleted turns true once every counted device has reported
 * once.
 */
using System;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence
{
    /// <summary>
    /// Defines an action item that steps the target temperature of thermostat devices.
    /// </summary>
    [Serializable]
    public class StepTemperatureAction : DeviceAction
    {
        /// <summary>
        /// Builds the action for the given device operands, then copies the supplied default
        /// settings into this action's own Settings object through Assign.
        /// </summary>
        internal StepTemperatureAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries,
            SequenceItemSettings defaultSettings)
            : base(idAction, devInterfaceEntries)
        {
            Settings.Assign(defaultSettings);
        }

       /// <summary>
        /// Private cloning constructor.
        /// </summary>
        private StepTemperatureAction(StepTemperatureAction other, bool createNewInstanceId)
            : base(other, createNewInstanceId)
        {
        }

        /// <summary>
        /// Supplies the concrete settings type; the casts to StepTemperatureActionSettings in
        /// RtfDescription, ValidateSettings and the executor rely on Settings being of this type.
        /// </summary>
        protected override SequenceItemSettings CreateSettings()
        {
            return new StepTemperatureActionSettings();
        }

        /// <summary>
        /// The device names go into an RTF italic group: the doubled braces in each format string
        /// are literal braces, so the output reads {\i names}.
        /// </summary>
        public override string RtfDescription
        {
            get
            {
                StepTemperatureActionSettings settings = (StepTemperatureActionSettings)Settings;
                string deviceInterfaceRtfString = GetDeviceInterfacesName();
                double delta;

                // With no delta entered the text stays generic, since there is no amount to show.
                if (settings.DeltaTemperature != null)
                {
                    delta = settings.DeltaTemperature.Value;
                    // Zero takes the Increase branch, although validation rejects zero anyway. A
                    // negative delta such as -2.5 takes the Decrease branch and is formatted as
                    // its magnitude 2.5, so the verb carries the direction and the number stays
                    // positive.
                    if (delta >= 0)
                    {
                        return String.Format("Increase the temperature {0}°C on {{\\i{1}}}",
                            NumberConvert.DoubleToString(delta, "###.# p"), deviceInterfaceRtfString);
                    }
                    else
                    {
                        return String.Format("Decrease the temperature {0}°C on {{\\i{1}}}",
                            NumberConvert.DoubleToString(-delta, "###.# p"), deviceInterfaceRtfString);
                    }
                }
                else
                {
                    return String.Format("Step the temperature of {{\\i{0}}}", deviceInterfaceRtfString);
                } 
            }
        }

        /// <summary>
        /// Collects problems into one ValidationErrors keyed by the settings field name
        /// deltaTemperature. The three cases are exclusive: missing, zero, or out of range for a
        /// device.
        /// </summary>
        public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
        {
            StepTemperatureActionSettings settings = (StepTemperatureActionSettings)Settings;
            ValidationErrors errors = new ValidationErrors();

            if (settings.DeltaTemperature == null)
            {
                errors.AddError("deltaTemperature", "Delta temperature not entered.");
            }
            else if (settings.DeltaTemperature.Value == 0.0)
            {
                errors.AddError("deltaTemperature", "Delta temperature must not be 0.");
            }
            else
            {
                // Device limits are checked only once the delta is known and non-zero. The delta
                // is compared with each device's span from minimum to maximum, since a larger step
                // can never fit inside the range. For a device spanning -20 to 100 °C the span is
                // 120, so a delta of -130 fails.
                ISetTargetTemperatureInterface[] devices =
                    ResolveDeviceInterfaces<ISetTargetTemperatureInterface>(operandsProvider, true);
                foreach (ISetTargetTemperatureInterface stti in devices)
                {
                    double range = stti.MaxTemperature - stti.MinTemperature;
                    if (Math.Abs(settings.DeltaTemperature.Value) > range)
                    {
                        errors.AddError("deltaTemperature", string.Format(
                            "The delta temperature is greater than the allowed " +
                            "range of the device"));
                        // The loop stops at the first device that fails, so at most one range
                        // error is added however many devices are too narrow.
                        break;
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Copies go through the private cloning constructor, which passes createNewInstanceId on
        /// to the base class.
        /// </summary>
        public override IRunSequenceItem Clone(bool createNewInstanceId)
        {
            return new StepTemperatureAction(this, createNewInstanceId);
        }
    }

    public class StepTemperatureActionExecutor : DeviceActionExecutor
    {
        internal StepTemperatureActionExecutor(StepTemperatureAction action,
            ISequenceOperandsProvider operandsProvider)
            : base(action, operandsProvider)
        {
        }

        /// <summary>
        /// Starts the step on every resolved device before returning, so the caller receives an
        /// action that is already running.
        /// </summary>
        public override IActiveAction BeginPerformAction()
        {
            DeviceInterface[] devInterfaces = GetDeviceInterfaces();
            StepTemperatureActionSettings settings = (StepTemperatureActionSettings)Settings;
            // The action's identifier is handed to the tracking object together with the resolved
            // interfaces it will start and poll.
            ActiveAction activeAction = new ActiveAction(Identifier, devInterfaces);
            activeAction.Execute(settings);

            return activeAction;
        }

        /// <summary>
        /// Tracks one running step. m_numPendingTargetTemperatureReached counts devices that have
        /// been started but have not yet raised TargetTemperatureReached.
        /// </summary>
        private class ActiveAction : IActiveAction
        {
            private SequenceItemId m_actionId;
            private DeviceInterface[] m_resolvedInterfaces;
            private int m_numPendingTargetTemperatureReached;

            internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
            {
                m_actionId = actionId;
                m_resolvedInterfaces = resolvedInterfaces;
            }

            internal void Execute(StepTemperatureActionSettings settings)
            {
                foreach (DeviceInterface di in m_resolvedInterfaces)
                {
                    // Every resolved interface must implement ISetTargetTemperatureInterface;
                    // otherwise the cast throws and the remaining devices are not started.
                    ISetTargetTemperatureInterface stti = (ISetTargetTemperatureInterface)di;

                    // A device whose set point is not yet valid has nothing to step from; it is
                    // skipped, as the relative scan skips it.
                    double currentTempSetPoint = stti.getTargetTemperature();
                    // A skipped device is neither subscribed nor counted, so it never holds up
                    // IsCompleted.
                    if (!DoubleUtilities.IsValid(currentTempSetPoint))
                    {
                        continue;
                    }
                    // The handler is attached and the counter raised before the new target is
                    // sent. A device that reports reaching its target during SetTargetTemperature
                    // is therefore already counted, and the counter cannot drop below zero.
                    stti.TargetTemperatureReached.Add(stti_TargetTemperatureReached);
                    m_numPendingTargetTemperatureReached++;

                    // The new set point is the current set point plus the delta, held inside the
                    // device limits. At 25 °C with a delta of +10 and a maximum of 30, the result
                    // is 30 rather than 35.
                    double newTempSetPoint = DoubleUtilities.clamp(currentTempSetPoint + 
                        settings.DeltaTemperature.Value, stti.MinTemperature, stti.MaxTemperature);

                    stti.SetTargetTemperature(newTempSetPoint, false, null);
                }
            }

            /// <summary>
            /// Each device is counted once: the handler detaches itself from the sender before
            /// lowering the pending count, so a later event from the same device is ignored.
            /// </summary>
            private void stti_TargetTemperatureReached(object sender, TemperatureSetEventArgs e)
            {
                ISetTargetTemperatureInterface stti = (ISetTargetTemperatureInterface)sender;
                stti.TargetTemperatureReached.Remove(stti_TargetTemperatureReached);
                m_numPendingTargetTemperatureReached--;
            }

            /// <summary>
            /// True when no started device is still pending. If every device was skipped or none
            /// was resolved, the action is complete at once.
            /// </summary>
            public bool IsCompleted
            {
                get
                {
                    return m_numPendingTargetTemperatureReached == 0;
                }
            }

            /// <summary>
            /// Reports the longest remaining time among all resolved devices, read as seconds,
            /// including devices Execute skipped. Negative estimates are ignored, and null is
            /// returned when no device gives a non-negative estimate. For estimates of 120, -1 and
            /// 300, the result is five minutes.
            /// </summary>
            public TimeSpan? EstimatedTimeLeft
            {
                get
                {
                    double? maximumDuration = null;
                    foreach (DeviceInterface di in m_resolvedInterfaces)
                    {
                        ISetTargetTemperatureInterface stti =
                            (ISetTargetTemperatureInterface)di;
                        double duration = stti.ApproximateDurationUntilTargetTempReached();
                        if (duration >= 0.0)
                        {
                            if (maximumDuration == null || duration > maximumDuration.Value)
                            {
                                maximumDuration = duration;
                            }
                        }
                    }

                    if (maximumDuration != null)
                    {
                        return TimeSpan.FromSeconds(maximumDuration.Value);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            public string Status
            {
                get
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Settings for the StepTemperatureAction.
    /// </summary>
    [Serializable]
    public class StepTemperatureActionSettings : DataSetSequenceItemSettings
    {
        /// <summary>
        /// Default parameterless constructor.
        /// </summary>
        public StepTemperatureActionSettings() : base()
        {
            DataSet settingsData = SettingsData;

            // Registers the single float entry with a display label, no initial value and a °C
            // unit. DeltaTemperature reads and writes this same key, so it reads null until a
            // value is entered.
            settingsData.setFloat("deltaTemperature", "Delta temperature", null, "°C");
        }

        /// <summary>
        /// Private cloning constructor.
        /// </summary>
        private StepTemperatureActionSettings(StepTemperatureActionSettings other)
            : base(other)
        {
        }

        /// <summary>
        /// Copies go through the private constructor, which hands the source settings to the base
        /// copy logic.
        /// </summary>
        public override SequenceItemSettings Clone()
        {
            return new StepTemperatureActionSettings(this);
        }

        public override bool Assign(SequenceItemSettings other)
        {
            return base.Assign(other);
        }

		/// <summary>
		/// The delta temperaure. A positive value will result in a raise in temperature and
		/// a negative value will decrease the temperature.
		/// </summary>
        public double? DeltaTemperature
        {
            get { return GetFloat("deltaTemperature"); }
            set { SetFloat("deltaTemperature", value); }
        }
    }

    /// <summary>
    /// Defines an action item that scans the temperature of thermostat devices to a target.
    /// </summary>
    [Serializable]
    public class ScanTemperatureAction : DeviceAction
    {
        /// <summary>
        /// Same setup as the step action: the defaults are copied into this action's Settings
        /// through Assign.
        /// </summary>
        internal ScanTemperatureAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries,
            SequenceItemSettings defaultSettings)
            : base(idAction, devInterfaceEntries)
        {
            Settings.Assign(defaultSettings);
        }

       /// <summary>
        /// Private cloning constructor.
        /// </summary>
        private ScanTemperatureAction(ScanTemperatureAction other, bool createNewInstanceId)
            : base(other, createNewInstanceId)
        {
        }

        protected override SequenceItemSettings CreateSettings()
        {
            return new ScanTemperatureActionSettings();
        }

        /// <summary>
        /// Picks the most specific wording the settings allow. With an end temperature set, the
        /// defining parameter decides whether the duration or the rate is shown. When that value is
        /// missing, the text falls back to naming only the end temperature.
        /// </summary>
        public override string RtfDescription
        {
            get
            {
                ScanTemperatureActionSettings settings = (ScanTemperatureActionSettings)Settings;
                string deviceInterfaceRtfString = GetDeviceInterfacesName();

                if (settings.Temperature != null)
                {
                    ScanParameter? parameter = settings.DefiningScanParameter;
                    if (parameter == ScanParameter.Duration && settings.Duration != null)
                    {
                        return String.Format("Scan to {0}°C for {1} on {{\\i{2}}}",
                            NumberConvert.DoubleToString(settings.Temperature.Value),
                            NumberConvert.DoubleToString(settings.Duration.Value, "##h ##m ##s"),
                            deviceInterfaceRtfString);
                    }

                    // Rate is stored in °C per second, so it is multiplied by 3600 for display per
                    // hour: 0.01 °C/s is shown as 36 °C/h.
                    if (parameter == ScanParameter.Rate && settings.Rate != null)
                    {
                        return String.Format("Scan to {0}°C at {1}°C/h on {{\\i{2}}}",
                            NumberConvert.DoubleToString(settings.Temperature.Value),
                            NumberConvert.DoubleToString(settings.Rate.Value * 3600, "###.# p"),
                            deviceInterfaceRtfString);
                    }

                    return String.Format("Scan to {0}°C on {{\\i{1}}}",
                            NumberConvert.DoubleToString(settings.Temperature.Value),
                            deviceInterfaceRtfString);
                }
                else
                {
                    return String.Format("Scan the temperature of {{\\i{0}}}", deviceInterfaceRtfString);
                }
            }
        }

        /// <summary>
        /// Checks the end temperature and the scan parameter independently, so one call can report
        /// errors for both.
        /// </summary>
        public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
        {
            ScanTemperatureActionSettings settings = (ScanTemperatureActionSettings)Settings;
            ValidationErrors errors = new ValidationErrors();

            if (settings.Temperature == null)
            {
                errors.AddError("temperature", "Temperature not entered.");
            }
            else
            {
                ISetTargetTemperatureInterface[] devices =
                    ResolveDeviceInterfaces<ISetTargetTemperatureInterface>(operandsProvider,
                    true);
                // The end temperature must lie within every device's limits. The loop stops at the
                // first device that fails either bound, giving at most one temperature error.
                foreach (ISetTargetTemperatureInterface stti in devices)
                {
                    if (settings.Temperature.Value > stti.MaxTemperature)
                    {
                        errors.AddError("temperature", String.Format(
                            "The temperature is above the maximum allowed temperature of {0}°C",
                            stti.MaxTemperature));
                        break;
                    }

                    if (settings.Temperature.Value < stti.MinTemperature)
                    {
                        errors.AddError("temperature", string.Format(
                            "The temperature is below the minimum allowed " +
                            "temperature of {0}°C", stti.MinTemperature));
                        break;
                    }
                }
            }

            ScanParameter? scanParameter = settings.DefiningScanParameter;
            if (scanParameter == null)
            {
                errors.AddError("definingScanParameter", "Scan parameter not chosen");
            }
            else
            {
                // Only the value named by the defining parameter is checked; the other may stay
                // empty. Any value other than Duration is treated as a rate.
                if (scanParameter.Value == ScanParameter.Duration)
                {
                    if (settings.Duration == null)
                    {
                        errors.AddError("duration", "Duration not entered");
                    }
                    else
                    {
                        // A zero duration is rejected along with negative ones.
                        if (settings.Duration.Value <= 0)
                        {
                            errors.AddError("duration", "Duration must be positive");
                        }
                    }
                }
                else
                {
                    if (settings.Rate == null)
                    {
                        errors.AddError("rate", "Rate not entered");
                    }
                    else if (settings.Rate.Value <= 0)
                    {
                        errors.AddError("rate", "Rate must be greater than zero");
                    }
                }
            }

            return errors;
        }

        public override IRunSequenceItem Clone(bool createNewInstanceId)
        {
            return new ScanTemperatureAction(this, createNewInstanceId);
        }
    }

    public class ScanTemperatureActionExecutor : DeviceActionExecutor
    {
        internal ScanTemperatureActionExecutor(ScanTemperatureAction action,
            ISequenceOperandsProvider operandsProvider)
            : base(action, operandsProvider)
        {
        }

        /// <summary>
        /// Like the step executor, it starts the scan on every resolved device before returning the
        /// tracking object.
        /// </summary>
        public override IActiveAction BeginPerformAction()
        {
            DeviceInterface[] devInterfaces = GetDeviceInterfaces();
            ScanTemperatureActionSettings settings = (ScanTemperatureActionSettings)Settings;
            ActiveAction activeAction = new ActiveAction(Identifier, devInterfaces);
            activeAction.Execute(settings);

            return activeAction;
        }

        private class ActiveAction : IActiveAction
        {
            private SequenceItemId m_actionId;
            private DeviceInterface[] m_resolvedInterfaces;
            private int m_numPendingTargetTemperatureReached;

            internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
            {
                m_actionId = actionId;
                m_resolvedInterfaces = resolvedInterfaces;
            }

            internal void Execute(ScanTemperatureActionSettings settings)
            {
                foreach (DeviceInterface di in m_resolvedInterfaces)
                {
                    // Unlike the step action, every device is subscribed and counted here,
                    // including one whose current set point is not valid.
                    IScanTemperatureInterface sti = (IScanTemperatureInterface)di;
                    sti.TargetTemperatureReached.Add(sti_TargetTemperatureReached);
                    m_numPendingTargetTemperatureReached++;

                    // Duration starts at 0. It stays 0 when no defining parameter is set, or when
                    // a rate is used but the device's current set point is not valid; that 0 is
                    // what ScanToTemperature then receives.
                    double duration = 0.0;
                    if (settings.DefiningScanParameter == ScanParameter.Duration &&
                        settings.DefiningScanParameter != null)
                    {
                        duration = settings.Duration.Value;
                    }

                    if (settings.DefiningScanParameter == ScanParameter.Rate &&
                        settings.DefiningScanParameter != null)
                    {
                        // The distance is measured from the device's current target set point, not
                        // from a measured temperature.
                        double currentTempSetPoint = sti.getTargetTemperature();
                        if (DoubleUtilities.IsValid(currentTempSetPoint))
                        {
                            // The duration is the distance to cover divided by the rate, kept
                            // positive for scans in either direction. From 25 to 40 °C at 0.01
                            // °C/s it is 15 / 0.01 = 1500 s, and from 40 down to 25 it is the
                            // same.
                            duration = Math.Abs((settings.Temperature.Value - currentTempSetPoint) /
                                settings.Rate.Value);
                        }
                    }

                    sti.ScanToTemperature(settings.Temperature.Value, duration, false, null);
                }
            }

            /// <summary>
            /// Counts each device once, as in the step action: the handler detaches itself and then
            /// lowers the pending count.
            /// </summary>
            private void sti_TargetTemperatureReached(object sender, TemperatureSetEventArgs e)
            {
                IScanTemperatureInterface sti = (IScanTemperatureInterface)sender;
                sti.TargetTemperatureReached.Remove(sti_TargetTemperatureReached);
                m_numPendingTargetTemperatureReached--;
            }

            /// <summary>
            /// True once every subscribed device has reported; with no resolved devices it is true
            /// at once.
            /// </summary>
            public bool IsCompleted
            {
                get
                {
                    return m_numPendingTargetTemperatureReached == 0;
                }
            }

            /// <summary>
            /// Same rule as the step action: the largest non-negative device estimate in seconds,
            /// or null when no device gives one.
            /// </summary>
            public TimeSpan? EstimatedTimeLeft
            {
                get
                {
                    double? maximumDuration = null;
                    foreach (DeviceInterface di in m_resolvedInterfaces)
                    {
                        IScanTemperatureInterface sti = (IScanTemperatureInterface)di;
                        double duration = sti.ApproximateDurationUntilTargetTempReached();
                        if (duration >= 0.0)
                        {
                            if (maximumDuration == null || duration > maximumDuration.Value)
                            {
                                maximumDuration = duration;
                            }
                        }
                    }

                    if (maximumDuration != null)
                    {
                        return TimeSpan.FromSeconds(maximumDuration.Value);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            public string Status
            {
                get
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Settings for the ScanTemperatureAction.
    /// </summary>
    [Serializable]
    public class ScanTemperatureActionSettings : DataSetSequenceItemSettings
    {
        /// <summary>
        /// Default parameterless constructor.
        /// </summary>
        public ScanTemperatureActionSettings() : base()
        {
            DataSet settingsData = SettingsData;

            // All four entries start as null, so a fresh settings object fails validation until a
            // temperature and a defining parameter with its value are entered.
            settingsData.setFloat("temperature", "End temperature", null, "°C");

            FloatValue duration = settingsData.setFloat("duration", "Duration", null, "s");
            // Attaches a display format to the duration entry as an info string; RtfDescription
            // formats the duration with its own pattern.
            duration.setInfoString("format", "##h ##m #s");

            // The rate is stored per second, matching the per-second division in the executor's
            // duration calculation.
            settingsData.setFloat("rate", "Rate", null, "°C/s");
            // The defining scan parameter is stored as a plain integer and mapped to ScanParameter
            // by the DefiningScanParameter property.
            settingsData.setInteger("definingScanParameter", "Defining scan parameter", null);
        }

        /// <summary>
        /// Private cloning constructor.
        /// </summary>
        private ScanTemperatureActionSettings(ScanTemperatureActionSettings other)
            : base(other)
        {
        }

        public override SequenceItemSettings Clone()
        {
            return new ScanTemperatureActionSettings(this);
        }

        public override bool Assign(SequenceItemSettings other)
        {
            return base.Assign(other);
        }

        public double? Temperature
        {
            get { return GetFloat("temperature"); }
            set { SetFloat("temperature", value); }
        }

        /// <summary>
        /// Converts between the stored integer and the enum by a direct cast. Null maps to null
        /// both ways, so an unset entry reads back as null and is reported by ValidateSettings.
        /// </summary>
        public ScanParameter? DefiningScanParameter
        {
            get 
            {
                int? value = GetInt("definingScanParameter");
                if (value == null)
                {
                    return null;
                }
                else
                {
                    return (ScanParameter)value.Value;
                }
            }
            set 
            {
                int? intValue = null;
                if (value != null)
                {
                    intValue = (int)value.Value;
                }

                SetInt("definingScanParameter", intValue);
            }
        }

        public double? Duration
        {
            get { return GetFloat("duration"); }
            set { SetFloat("duration", value); }
        }

        public double? Rate
        {
            get { return GetFloat("rate"); }
            set { SetFloat("rate", value); }
        }

        /// <summary>
        /// Sets the duration and makes it the defining parameter in one call. The stored rate is
        /// left unchanged and is ignored while Duration defines the scan.
        /// </summary>
        public void SetDuration(double duration)
        {
            Duration = duration;
            DefiningScanParameter = ScanParameter.Duration;
        }

        /// <summary>
        /// Counterpart of SetDuration: the stored duration stays in place but is not used while
        /// Rate is the defining parameter.
        /// </summary>
        public void SetRate(double rate)
        {
            Rate = rate;
            DefiningScanParameter = ScanParameter.Rate;
        }
    }
}
