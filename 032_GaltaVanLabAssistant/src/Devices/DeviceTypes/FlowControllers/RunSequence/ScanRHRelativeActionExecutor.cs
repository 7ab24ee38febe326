/*
 * Carries out a relative-humidity scan step for a set of flow controllers. Each controller's
 * present target RH is shifted by a fixed delta and clamped to the device's range, over a duration
 * taken from the settings. BeginPerformAction builds a private ActiveAction, starts every scan at
 * once and returns it, and progress is reported through IsCompleted and EstimatedTimeLeft.
 * Completion is tracked by a counter of devices still awaiting their TargetRHReached event, which
 * the event handler lowers.
 */
using System;
using GaltaVan.EventHandling;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Threading;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
    public class ScanRHRelativeActionExecutor: DeviceActionExecutor
    {
        static private readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ScanRHActionExecutor));


        /// <summary>
        /// Internal, so only code in this assembly can create it; the action and operands provider
        /// are passed to DeviceActionExecutor.
        /// </summary>
        internal ScanRHRelativeActionExecutor(ScanRHRelativeAction action, GaltaVan.LabAssistant.Devices.RunSequences.ISequenceOperandsProvider operandsProvider): base(action, operandsProvider)
        {
        }

        public override IActiveAction BeginPerformAction()
        {
            // Settings is cast without a check, so the action must carry
            // ScanRHRelativeActionSettings. Each resolved interface is later cast to
            // IScanRHInterface the same way.
            DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();
            ScanRHRelativeActionSettings settings = (ScanRHRelativeActionSettings)Settings;
            ActiveAction action = new ActiveAction(this.Identifier, resolvedInterfaces);
            // Execute runs before the object is returned, so every scan has already been started
            // when the caller receives it.
            action.Execute(settings);
            return action;
        }


        /// <summary>
        /// Per-call state of one scan step: the resolved devices and how many of them have not yet
        /// raised TargetRHReached.
        /// </summary>
        private class ActiveAction: IActiveAction
        {
            SequenceItemId m_actionId;
            DeviceInterface[] m_resolvedInterfaces;
            /// <summary>
            /// Zero means done, which also covers an empty device list and the case where every
            /// device was skipped.
            /// </summary>
            int m_numPendingTargetRHReached;

            internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
            {
                this.m_actionId = actionId;
                this.m_resolvedInterfaces = resolvedInterfaces;
            }


            internal void Execute(ScanRHRelativeActionSettings settings)
            {
                foreach (DeviceInterface resolvedInterface in m_resolvedInterfaces)
                {
                    IScanRHInterface currScanInterface = (IScanRHInterface)resolvedInterface;
                    currScanInterface.TargetRHReached += new RHSetEventHandler(sti_TargetRHReached);
                    // The handler is attached and the count raised before ScanToRH is called. A
                    // device that reports reaching its target during that call is therefore still
                    // counted and then released.
                    m_numPendingTargetRHReached++;

                    // Calculate (potentially clamped) target RH
                    double currTargetRH = currScanInterface.GetTargetRH();
                    // A device with no valid target is skipped, unsubscribed and no longer counted.
                    if (!DoubleUtilities.IsValid(currTargetRH))
                    {
                        dbgLogger.Warn("No valid current target RH. Failed to start scan");
                        currScanInterface.TargetRHReached -= new RHSetEventHandler(sti_TargetRHReached);
                        m_numPendingTargetRHReached--;
                    }
                    else
                    {
                        // Example: a current target of 40 % with delta +30 % gives 70 %, and a
                        // rate of 0.5 %/s gives 30 / 0.5 = 60 s. If neither Duration nor Rate is
                        // the defining parameter, duration stays 0.
                        double unclampedTargetRH = currTargetRH + settings.DeltaRH.Value;
                        double duration = 0.0;
                        if (settings.DefiningScanParameter == ScanParameter.Duration)
                        {
                            duration = settings.Duration.Value;
                        }
                        else if (settings.DefiningScanParameter == ScanParameter.Rate)
                        {
                            duration = Math.Abs(settings.DeltaRH.Value / settings.Rate.Value);
                        }

                        double clampedTargetRH = DoubleUtilities.clamp(unclampedTargetRH, currScanInterface.MinRH, currScanInterface.MaxRH);

                        // If MaxRH is 60, the target is clamped to 60, so the change is 20 instead
                        // of 30. The fraction 20 / 30 turns 60 s into 40 s, which keeps the scan
                        // rate unchanged. A zero delta takes fraction 1 to avoid dividing by zero.
                        double unclampedDelta = Math.Abs(unclampedTargetRH - currTargetRH);
                        double durationFraction = unclampedDelta == 0.0 ? 1.0 : Math.Abs(clampedTargetRH - currTargetRH) / unclampedDelta;
                        double clampedDuration = duration * durationFraction;

                        currScanInterface.ScanToRH(clampedTargetRH, clampedDuration);
                    }
                }
            }

            /// <summary>
            /// Detaches itself from the sender and lowers the pending count. Removing a newly
            /// created delegate works because delegates with the same target and method compare
            /// equal.
            /// </summary>
            private void sti_TargetRHReached(object sender, RHSetEventArgs e)
            {
                IScanRHInterface sti = (IScanRHInterface)sender;
                sti.TargetRHReached -= new RHSetEventHandler(sti_TargetRHReached);

                m_numPendingTargetRHReached--;
            }


            public bool IsCompleted => m_numPendingTargetRHReached == 0;

            /// <summary>
            /// Reports the largest non-negative remaining-time estimate across devices, in seconds,
            /// because the step completes only when the slowest device is done. Negative estimates
            /// are ignored, and null is returned when no device gives one.
            /// </summary>
            public TimeSpan? EstimatedTimeLeft
            {
                get
                {
                    double? approxDurationLeft = null;
                    foreach (DeviceInterface resolvedInterface in m_resolvedInterfaces)
                    {
                        IScanRHInterface currInterface = (IScanRHInterface)resolvedInterface;
                        double approxDuration = currInterface.ApproximateDurationUntilTargetRHReached();
                        if (approxDuration >= 0)
                        {
                            if ((approxDurationLeft == null) ||
                                (approxDuration > approxDurationLeft))

                            {
                                approxDurationLeft = approxDuration;
                            }
                        }
                    }

                    if (approxDurationLeft != null)
                    {
                        return TimeSpan.FromSeconds(approxDurationLeft.Value);
                    }
                    else
                    {
                        return null;
                    }

                }
            }

            public string Status => null;  

        }
    }
}
