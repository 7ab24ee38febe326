/*
 * Runs a Scan RH action by starting an RH scan on every resolved flow controller and then
 * reporting completion and time left. BeginPerformAction resolves the device interfaces, reads the
 * scan settings and passes them to a nested ActiveAction, which starts the scans at once.
 * ActiveAction counts the scans still pending and lowers the count on each TargetRHReached event,
 * so IsCompleted becomes true once every device has reported.
 */
using System;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence {
	public class ScanRHActionExecutor :  DeviceActionExecutor {
        internal ScanRHActionExecutor(ScanRHAction action, ISequenceOperandsProvider operandsProvider)
            : base(action, operandsProvider) {
        }

        public override IActiveAction BeginPerformAction() {
            DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();

            ScanRHActionSettings settings = (ScanRHActionSettings)Settings;
            ActiveAction activeAction = new ActiveAction(Identifier, resolvedInterfaces);
            activeAction.Execute(settings);
            return activeAction;
        }

		class ActiveAction : IActiveAction {
            private SequenceItemId m_actionId;
            private DeviceInterface[] m_resolvedInterfaces;
            /// <summary>
            /// Number of devices whose TargetRHReached event has not fired yet; zero means done,
            /// which also holds at once when there are no devices.
            /// </summary>
            private int m_numPendingTargetRHReached;

            internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces) {
                m_actionId = actionId;
                m_resolvedInterfaces = resolvedInterfaces;
            }

            internal void Execute(ScanRHActionSettings settings) {
                foreach (DeviceInterface dci in m_resolvedInterfaces) {
                    IScanRHInterface sti = (IScanRHInterface)dci;
                    // Subscribing and counting before ScanToRH means an event raised during that
                    // call is not missed and does not decrement a count that has not been raised
                    // yet.
                    sti.TargetRHReached += new RHSetEventHandler(sti_TargetRHReached);
                    m_numPendingTargetRHReached++;
                    // Duration stays 0 when no defining parameter is set, or in rate mode when the
                    // current target RH is not valid.
                    double duration = 0;
                    if (settings.DefiningScanParameter == ScanParameter.Duration)
                        duration = settings.Duration.Value;
                    else if (settings.DefiningScanParameter == ScanParameter.Rate) {
                        // Rate mode derives the duration from the gap between the new and the
                        // current target RH; for example, 40 % to 60 % at 0.5 %/s gives |20 / 0.5|
                        // = 40 s.
                        double currentTargetRH = sti.GetTargetRH();
                        if (DoubleUtilities.IsValid(currentTargetRH))
                            duration = Math.Abs((((double)settings.RH) - currentTargetRH) / settings.Rate.Value);
                    }
                    sti.ScanToRH(settings.RH.Value, duration);
                }

            }

            void sti_TargetRHReached(object sender, RHSetEventArgs e) {
                IScanRHInterface sti = (IScanRHInterface)sender;
                // Unsubscribing here means each device decrements the pending count only once.
                sti.TargetRHReached -= new RHSetEventHandler(sti_TargetRHReached);
                m_numPendingTargetRHReached--;
            }

            #region IActiveAction Members

            public bool IsCompleted {
                get {
                    return m_numPendingTargetRHReached == 0;
                }
            }

            public TimeSpan? EstimatedTimeLeft {
                get {
                    double? estimatedTimeLeft = null;
                    foreach (DeviceInterface dci in m_resolvedInterfaces) {
                        IScanRHInterface sti = (IScanRHInterface)dci;
                        double timeUntilTargetRHReached = sti.ApproximateDurationUntilTargetRHReached();
                        // Negative estimates are skipped, and the largest remaining one is
                        // returned in seconds; for example, 30 and 45 give 45 s, and the result is
                        // null when no device gives a non-negative value.
                        if (timeUntilTargetRHReached >= 0) {
                            if (!estimatedTimeLeft.HasValue || timeUntilTargetRHReached > estimatedTimeLeft.Value)
                                estimatedTimeLeft = timeUntilTargetRHReached;
                        }
                    }
                    if (estimatedTimeLeft.HasValue)
                        return TimeSpan.FromSeconds(estimatedTimeLeft.Value);
                    else
                        return null;
                }
            }

            public string Status {
                get {
                    return null;
                }
            }

            #endregion
        }
    }
}
