/*
 * Decides whether a mass-flow interface can be offered for a device, and builds that interface.
 * CanCreateInterface filters by interface id, device kind, requested capabilities, view and change
 * rights, excluded interfaces and the device's lock state. It answers with either the primary
 * sub-id collection or an empty one. GetInterface and GetInterfaceId then create the interface and
 * name it by the device id.
 */
using System;

using GaltaVan.LabAssistant.Core;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
    public class MassFlowInterfaceFactory : DeviceInterfaceFactoryBase
    {
        /// <summary>
        /// A device qualifies only if it is a FlowDevice that also implements both the mass-flow
        /// and the flow-switch interfaces.
        /// </summary>
        private static bool IsMassFlow(Device device)
        {
            return (device is FlowDevice) && (device is IMassFlowDevice) && (device is IFlowSwitchDevice);
        }

        public override SubIdDeviceInterfaceCollection CanCreateInterface(Device device,
                string interfaceId,
                DeviceCapabilityId[] wantedCapabilities,
                DeviceInterface[] excludeInterfaces,
                DeviceInterfaceLockType wantedLock)
        {
            // Accepts the generic accessory id and each narrower id down to the specific mass-flow
            // one, so a request at any of these levels reaches the checks below.
            if (interfaceId.Equals("accessory")
                    || interfaceId.Equals("accessory.flowControl")
                    || interfaceId.Equals("accessory.flowControl.massflow")
                    || interfaceId.Equals("accessory.flowControl.massflow.renbenex"))
            {
                if (IsMassFlow(device)
                    && FlowDeviceInterface.DefaultCapabilities.HasCapabilities(wantedCapabilities)
                    && device.CanViewDevice())
                {
                    // Requiring a lock also needs the right to change settings; the other lock
                    // types need only view rights.
                    if (wantedLock != DeviceInterfaceLockType.RequireLock ||
                        device.CanChangeSettings())
                    {
                        for (int i = 0; i < excludeInterfaces.Length; i++)
                        {
                            // If an interface of this kind on the same device is already excluded,
                            // nothing is offered for that device.
                            if (excludeInterfaces[i] is MassFlowInterface
                                    && ((MassFlowInterface)excludeInterfaces[i]).getDevices()[0] == device)
                                return SubIdDeviceInterfaceCollection.Empty;
                        }

                        // lock check ----------------
                        if (wantedLock != DeviceInterfaceLockType.DeviceDefined)
                        {
                            // For example, RequireLock on any locked device returns empty, and so
                            // does any request other than DeviceDefined on a ReadOnly device.
                            // Another locked state still gives the primary id unless a lock is
                            // required, and an unlocked device always gives it.
                            DeviceLockState lockState = device.LockState;
                            bool isLocked = lockState != DeviceLockState.Unlocked;
                            if (isLocked)
                            {
                                // Special case when wantedLock is required
                                if (wantedLock == DeviceInterfaceLockType.RequireLock)
                                {
                                    return SubIdDeviceInterfaceCollection.Empty;
                                }
                                else if (lockState == DeviceLockState.ReadOnly)
                                {
                                    return SubIdDeviceInterfaceCollection.Empty;
                                }
                                else
                                {
                                    return IdPrimaryDeviceInterface.IdCollection;
                                }
                            }
                            else
                            {
                                return IdPrimaryDeviceInterface.IdCollection;
                            }
                        }
                        else
                        {
                            return IdPrimaryDeviceInterface.IdCollection;
                        }
                    }
                }
            }
            return SubIdDeviceInterfaceCollection.Empty;
        }

        public override DeviceInterface GetInterface(Security.ServerConnection connection, Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
        {
            if (IsMassFlow(device))
            {
                return new MassFlowInterface(connection, (FlowDevice)device);
            }
            return null;
        }

        public override string GetInterfaceId(Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
        {
            if (IsMassFlow(device))
            {
                return device.IdDevice;
            }
            return null;
        }
    }
}
