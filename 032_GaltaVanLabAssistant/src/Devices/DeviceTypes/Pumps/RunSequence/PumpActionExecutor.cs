/*
 * Carries out a pump action by issuing the device command up front in BeginPerformAction, then
 * returns a tracker that the run sequence polls. For Inject, each resolved interface is asked to
 * dispense the configured volume over the configured duration. The action counts as complete once
 * no interface reports IsDispensing. For Aspirate, no device call is made and IsCompleted is true
 * at once.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps.RunSequence
{
    /// <summary>
    /// Executor of sequence items for pump actions.
    /// </summary>
    public class PumpActionExecutor : GaltaVan.LabAssistant.Devices.RunSequences.DeviceActionExecutor
    {
        internal PumpActionExecutor(PumpAction action, GaltaVan.LabAssistant.Devices.RunSequences.ISequenceOperandsProvider resolverProvider)
          : base(action, resolverProvider)
        {
        }

        /// <summary>
        /// Start performing the action.
        /// </summary>
        public override GaltaVan.LabAssistant.Devices.RunSequences.IActiveAction BeginPerformAction()
        {
            var resolvedInterfaces = GetDeviceInterfaces();

            // Reading Volume.Value and Duration.Value assumes validation has passed. A null value
            // throws InvalidOperationException here.
            PumpActionSettings settings = (PumpActionSettings)Settings;
            foreach (var iface in resolvedInterfaces)
            {
                if (Identifier == PumpActionIds.Inject)
                {
                    ((IDispenseInterface)iface).Dispense(settings.Volume.Value, settings.Duration.Value);
                }
                else if (Identifier == PumpActionIds.Aspirate)
                {
                }
            }

            // The commands were issued above, so the active action only observes device state and
            // sends nothing further.
            return new ActiveAction(Identifier, resolvedInterfaces);
        }

        class ActiveAction : GaltaVan.LabAssistant.Devices.RunSequences.IActiveAction
        {
            GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId m_actionId;
            DeviceInterface[] m_resolvedInterfaces;

            internal ActiveAction(GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
            {
                m_actionId = actionId;
                m_resolvedInterfaces = resolvedInterfaces;
            }

            public bool IsCompleted
            {
                get
                {
                    // Returns false at the first interface that is still dispensing. It returns
                    // true when none are, including when no interfaces were resolved.
                    foreach (var iface in m_resolvedInterfaces)
                    {
                        if (m_actionId == PumpActionIds.Inject)
                        {
                            if (((IDispenseInterface)iface).IsDispensing)
                                return false;
                        }
                        else if (m_actionId == PumpActionIds.Aspirate)
                        {
                        }
                    }

                    return true;
                }
            }

            public TimeSpan? EstimatedTimeLeft
            {
                get { return null; }
            }

            public string Status
            {
                get { return null; }                
            }
        }

    }
}
