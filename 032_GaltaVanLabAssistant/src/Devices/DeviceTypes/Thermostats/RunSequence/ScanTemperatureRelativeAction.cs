/*
 * Describes, validates and runs a thermostat scan that moves each selected device's target
 * temperature by a signed delta, over either a set duration or at a set rate. The action object
 * holds the settings, renders an RTF summary and checks the settings on the GUI thread. The
 * executor starts one scan per resolved interface, from its current target and clamped to that
 * device's limits, and returns at once. The ActiveAction it returns counts outstanding
 * target-reached events, so IsCompleted turns true once every started scan has reported, while
 * EstimatedTimeLeft follows the slowest device.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence
{
	[Serializable]
	public class ScanTemperatureRelativeAction : DeviceAction
	{
		#region Constructor

		/// <summary>
		/// Copies the given defaults into Settings; RtfDescription, ValidateSettings and the
		/// executor all cast Settings to ScanTemperatureRelativeActionSettings, the type
		/// CreateSettings returns.
		/// </summary>
		internal ScanTemperatureRelativeAction(SequenceItemId idAction, DeviceInterfaceOperand[] devInterfaceEntries, SequenceItemSettings defaultSettings)
            :base(idAction, devInterfaceEntries)
		{
			Settings.Assign(defaultSettings);
		}

		/// <summary>
		/// Used by Clone; all copying, including whether a new instance id is made, is left to the
		/// base constructor.
		/// </summary>
		private ScanTemperatureRelativeAction(ScanTemperatureRelativeAction other, bool createNewInstanceId)
            :base(other, createNewInstanceId)
		{
		}

        protected override SequenceItemSettings CreateSettings()
        {
            return new ScanTemperatureRelativeActionSettings();
        }
		#endregion

		public override string RtfDescription
		{
			get
			{
                ScanTemperatureRelativeActionSettings settings = (ScanTemperatureRelativeActionSettings)Settings;

                string resultsString = GetDeviceInterfacesName();
                string upDownString;
                // Without a delta only a generic sentence is produced, and duration or rate text
                // is never added.
                if (settings.DeltaTemperature != null) {
                    // A negative delta is negated so the number is shown as a magnitude and the
                    // word carries the direction: -5 passes 5 to the formatter and reads "down".
                    if (settings.DeltaTemperature.Value > 0)
                        upDownString = string.Format("up {0}°C", NumberConvert.DoubleToString(settings.DeltaTemperature.Value, "###.# p"));
                    else
                        upDownString = string.Format("down {0}°C", NumberConvert.DoubleToString(-settings.DeltaTemperature.Value, "###.# p"));
                    
                    ScanParameter? scanParameter = settings.DefiningScanParameter;
                    if(scanParameter != null)
                    {
                        // A chosen parameter whose value is missing falls through to the shorter
                        // text without duration or rate.
                        if (scanParameter.Value == ScanParameter.Duration && settings.Duration!=null)
                        {
                            return string.Format("Scan {0} for {1} on {{\\i{2}}}", upDownString, NumberConvert.DoubleToString(settings.Duration.Value, "##h ##m ##s"), resultsString);
                        }
                        else if (scanParameter.Value == ScanParameter.Rate && settings.Rate!=null)
                        {
                            // Rate is held per second and shown per hour, so 0.01 prints as
                            // 36°C/h; the executor likewise divides delta by rate to get seconds.
                            return string.Format("Scan {0} at {1}°C/h on {{\\i{2}}}", upDownString, NumberConvert.DoubleToString(settings.Rate.Value*3600, "###.# p"), resultsString);
                        }
                    }
                    return string.Format("Scan {0} on {{\\i{1}}}", upDownString, resultsString);
                }
                else
                    return string.Format("Scan the temperature of {{\\i{0}}}", resultsString);
			}
		}

        // RUNS ON GUI THREAD
		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
		{
            // Problems are collected rather than stopping at the first, each keyed by the field it
            // belongs to.
            ScanTemperatureRelativeActionSettings settings = (ScanTemperatureRelativeActionSettings)Settings;
            
            // Validate parameters individually
            ValidationErrors result = new ValidationErrors();
           
            // Validate deltaTemperature parameter
            if (settings.DeltaTemperature == null)
                result.AddError("deltaTemperature", "Delta temperature not entered.");
            else if (settings.DeltaTemperature.Value == 0)
                result.AddError("deltaTemperature", "Delta temperature must not be 0.");
            else
            {
                // Confirm that delta temperature is inside each device interfaces's allowed range
                ISetTargetTemperatureInterface[] devInterfaces = base.ResolveDeviceInterfaces<ISetTargetTemperatureInterface>(operandsProvider, true);
                // A delta larger than a device's max-minus-min span could never be reached; the
                // break limits this to one error however many devices fail. Example: min 5 and max
                // 95 give a span of 90, so -100 fails while -90 passes.
                foreach (ISetTargetTemperatureInterface devInterface in devInterfaces)
                {
                    double allowedRange = devInterface.MaxTemperature - devInterface.MinTemperature;
                    if (Math.Abs(settings.DeltaTemperature.Value) > allowedRange)
                    {
                        result.AddError("deltaTemperature", string.Format("The delta temperature is greater than the allowed range of the device"));
                        break;
                    }
                }
            }

            // Validate durationOrRate parameter
            ScanParameter? scanParameter = settings.DefiningScanParameter;
            if (scanParameter == null)
                result.AddError("definingScanParameter", "Scan parameter not chosen");
            else if (scanParameter.Value == ScanParameter.Duration)
            {
                if (settings.Duration == null)
                    result.AddError("duration", "Duration not entered");
                else if (settings.Duration.Value <= 0)
                    result.AddError("duration", "Duration must be positive");
            }
            else
            {
                // Any chosen parameter other than Duration is treated as Rate; only zero is
                // rejected, so a negative rate passes and the executor takes the absolute value of
                // delta over rate.
                if (settings.Rate == null)
                    result.AddError("rate", "Rate not entered");
                else if (settings.Rate.Value == 0)
                    result.AddError("rate", "Rate must be non-zero");
            }
            
            return result;
		}

        public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new ScanTemperatureRelativeAction(this, createNewInstanceId);
		}

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ScanTemperatureAction));
	}

	/// <summary>
	/// Runs a validated ScanTemperatureRelativeAction: resolves its device interfaces, starts the
	/// scans without waiting, and leaves progress tracking to the returned IActiveAction.
	/// </summary>
	public class ScanTemperatureRelativeActionExecutor : DeviceActionExecutor
	{
		internal ScanTemperatureRelativeActionExecutor(ScanTemperatureRelativeAction action, ISequenceOperandsProvider operandsProvider)
            :base(action, operandsProvider)
		{
		}

        // THREAD ENTRY POINT
		public override IActiveAction BeginPerformAction()
		{
            DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();
            ScanTemperatureRelativeActionSettings settings = (ScanTemperatureRelativeActionSettings)Settings;
		
			// Execute this action
            ActiveAction result = new ActiveAction(this.Identifier, resolvedInterfaces);
			result.Execute(settings);

			return result;
		}

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ScanTemperatureActionExecutor));

        /// <summary>
        /// Tracks the scans started by one run across all resolved interfaces; the pending counter
        /// is raised by Execute and lowered by the target-reached handler.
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

            internal void Execute(ScanTemperatureRelativeActionSettings settings)
            {
                // Execute the action for every device interface
                foreach(DeviceInterface devIface in m_resolvedInterfaces)
                {
                    // Every resolved interface must implement IScanTemperatureInterface, or this
                    // cast throws InvalidCastException.
                    IScanTemperatureInterface sti = (IScanTemperatureInterface)devIface;

                    double currentTargettemp = sti.getTargetTemperature();
                    if (!DoubleUtilities.IsValid(currentTargettemp))
                    {
                        dbgLogger.Warn("No valid current target temperature. Failed to start scan");
                        // A device without a valid target is skipped and not counted, so it cannot
                        // hold up IsCompleted; if all are skipped the action reports complete at
                        // once.
                        continue;
                    }
                    // Set up the event handler to catch the target temperature reached event
                    sti.TargetTemperatureReached.Add(sti_TargetTemperatureReached);
                    // The handler is attached before ScanToTemperature so an event raised during
                    // that call is still counted; each subscription adds one pending scan.
                    m_numPendingTargetTemperatureReached++;
                    // Relies on ValidateSettings having rejected a missing delta; Value on an
                    // empty nullable throws here.
                    double targetTemp = (currentTargettemp + settings.DeltaTemperature.Value);
                    double durationSecs = 0;

                    if (settings.DefiningScanParameter == ScanParameter.Duration)
                    {
                        durationSecs = settings.Duration.Value;
                    }
                    else if (settings.DefiningScanParameter == ScanParameter.Rate)
                    {
                        // Seconds needed at the given rate, positive for either sign: a delta of
                        // -6 at 0.002 per second gives 3000 s.
                        durationSecs = Math.Abs(settings.DeltaTemperature.Value / settings.Rate.Value);
                    }
                    
                    // Make sure target temperature is within the device interfaces allowed range
                    double limitedTargetTemp = DoubleUtilities.clamp(targetTemp, sti.MinTemperature, sti.MaxTemperature);
                    // When clamping shortens the move, the duration shrinks by the same fraction
                    // so the scan keeps the requested rate. Example: current 20, delta +30, max 40
                    // gives target 50 clamped to 40, ratio 20/30, and 600 s becomes 400 s.
                    double ratio = Math.Abs(limitedTargetTemp - currentTargettemp) / Math.Abs(targetTemp - currentTargettemp);
                    double limitedDuration = durationSecs * ratio;

                    // Tell the thermostat interface to start executing
                    sti.ScanToTemperature(limitedTargetTemp, limitedDuration, false, null);
                }
            }

            /// <summary>
            /// Runs once per interface because it detaches itself; the sender must be the
            /// IScanTemperatureInterface that raised the event.
            /// </summary>
            private void sti_TargetTemperatureReached(object sender, TemperatureSetEventArgs e)
            {
                IScanTemperatureInterface sti = (IScanTemperatureInterface)sender;
                sti.TargetTemperatureReached.Remove(sti_TargetTemperatureReached);
                m_numPendingTargetTemperatureReached--;
            }

            public bool IsCompleted
            {
                get 
                {
                    return (m_numPendingTargetTemperatureReached == 0);
                }
            }

            /// <summary>
            /// Returns the longest remaining estimate, since the action ends with its slowest
            /// device; negative estimates are ignored and null means no device gave one. Example:
            /// 120, -1 and 300 give 300 s.
            /// </summary>
            public TimeSpan? EstimatedTimeLeft
            {
                get 
                {
                    double? approxDurationUntilTargetTempReached = null;
                    foreach (DeviceInterface devIface in m_resolvedInterfaces)
                    {
                        IScanTemperatureInterface sti = (IScanTemperatureInterface)devIface;
                        double myApprox = sti.ApproximateDurationUntilTargetTempReached();
                        if(myApprox >= 0)
                        {
                            if(approxDurationUntilTargetTempReached == null || myApprox > approxDurationUntilTargetTempReached.Value)
                                approxDurationUntilTargetTempReached = myApprox;
                        }
                    }
                    if (approxDurationUntilTargetTempReached != null)
                        return TimeSpan.FromSeconds(approxDurationUntilTargetTempReached.Value);
                    else
                        return null;
                }
            }

            public string Status
            {
                get { return null; }
            }
        }
	}
}
