/*
 * Decides whether a LundPump device may be given a primary interface, and then creates it.
 * CanCreateInterface checks, in order, the requested interface id, the device type, the wanted
 * capabilities, view permission, settings permission for LockToDevice, existing interfaces and the
 * current lock state. GetInterface and GetInterfaceId return a LundPumpInterface or the device's
 * id for LundPumpDevice instances, and null for any other device.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    public class LundPumpInterfaceFactory : DeviceInterfaceFactoryBase
    {
        public override SubIdDeviceInterfaceCollection CanCreateInterface(Device device, string interfaceId, DeviceCapabilityId[] wantedCapabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock)
        {
		    // string.Equals is an exact, case-sensitive match here, and a null interfaceId throws
		    // before any check runs.
		    if (interfaceId.Equals("accessory") ||
                interfaceId.Equals("accessory.pump") ||
                interfaceId.Equals("accessory.pump.lund"))
		    {
			    if (device is LundPumpDevice)
			    {
				    LundPumpDevice pump = (LundPumpDevice)device;

                    // Check if wanted capabilities are ok
				    if (LundPumpInterface.GetCapabilities(pump).HasCapabilities(wantedCapabilities))
				    {
                        // Check if we can view the device
                        if (device.CanViewDevice())
                        {
                            // Check if we can lock the device
                            if (wantedLock != DeviceInterfaceLockType.LockToDevice ||
                                device.CanChangeSettings())
                            {
                                // Check if an interface to the device already exists
                                for (int i = 0; i < excludeInterfaces.Length; i++)
                                {
                                    // Only one pump interface per device is offered. If any
                                    // excluded LundPumpInterface already has this device as its
                                    // first device, nothing is returned.
                                    if (excludeInterfaces[i] is LundPumpInterface &&
                                        ((LundPumpInterface)excludeInterfaces[i]).getDevices()[0] == device)
                                        return SubIdDeviceInterfaceCollection.Empty;
                                }

                                // For NoLock, the lock state is ignored. For other lock types, an
                                // unlocked device is accepted and LockedByOther is refused. Any
                                // other locked state is refused only when LockToDevice is wanted,
                                // and otherwise it is accepted.
                                if (wantedLock != DeviceInterfaceLockType.NoLock)
                                {
                                    DeviceLockState lockState = device.LockState;
                                    if (lockState != DeviceLockState.Unlocked)
                                    {
                                        if (wantedLock == DeviceInterfaceLockType.LockToDevice ||
                                            lockState == DeviceLockState.LockedByOther)
                                        {
                                            return SubIdDeviceInterfaceCollection.Empty;
                                        }

                                        return IdPrimaryDeviceInterface.IdCollection;
                                    }
                                }

                                return IdPrimaryDeviceInterface.IdCollection;
                            }
                        }
				    }

			    }
		    }

		    return SubIdDeviceInterfaceCollection.Empty;
        }

        public override DeviceInterface GetInterface(ServerConnection connection, Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
        {
            if (device is LundPumpDevice)
                return new LundPumpInterface(connection, device as LundPumpDevice);
            // Devices that are not LundPumpDevice get no interface from this factory.
            return null;
        }

        public override string GetInterfaceId(Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
        {
            // The interface id is the device id itself, which matches the rule of one pump
            // interface per device.
            if (device is LundPumpDevice)
                return device.IdDevice;
            return null;
        }
    }
}
