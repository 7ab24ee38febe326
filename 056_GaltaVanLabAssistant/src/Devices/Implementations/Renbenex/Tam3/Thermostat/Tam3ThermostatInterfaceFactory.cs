/*
 * Decides whether a TAM3 thermostat device can supply a "thermostat" or "thermostat.tam3"
 * interface, builds that interface and reports its id. CanCreateInterface filters by id, device
 * type, the caller's view and change rights, already-open interfaces and the device's lock state.
 * It answers with either IdPrimaryDeviceInterface.IdCollection or the empty collection.
 * GetInterface then constructs a TAM3ThermostatInterface bound to the connection, and
 * GetInterfaceId returns the device's own id.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {

    using System;

    using GaltaVan.LabAssistant.Devices;
    using GaltaVan.LabAssistant.Security;

    public class Tam3ThermostatInterfaceFactory: DeviceInterfaceFactoryBase {
        public override SubIdDeviceInterfaceCollection CanCreateInterface(
            Device device,
            string interfaceId,
            DeviceCapabilityId[] capabilities,
            DeviceInterface[] excludeInterfaces,
            DeviceInterfaceLockType wantedLock)
        {
            // interfaceId is compared with Equals, so a null id throws instead of reaching the
            // empty result.
            if (interfaceId.Equals("thermostat")
                || interfaceId.Equals("thermostat.tam3"))
            {
                if (device is TAM3ThermostatDevice)
                {
                    if (device.CanViewDevice())
                    {
                        // A total lock also needs change-settings rights; any other wanted lock
                        // needs only view rights.
                        if (wantedLock != DeviceInterfaceLockType.Total || device.CanChangeSettings())
                        {
                            for (int i = 0; i < excludeInterfaces.Length; i++)
                            {
                                // An already-open thermostat interface whose first device equals
                                // this one, compared with ==, blocks creating another.
                                if (excludeInterfaces[i] is TAM3ThermostatInterface && ((TAM3ThermostatInterface)excludeInterfaces[i]).getDevices()[0] == device)
                                {
                                    return SubIdDeviceInterfaceCollection.Empty;
                                }
                            }
                        }
                        else
                        {
                            return SubIdDeviceInterfaceCollection.Empty;
                        }
                    }
                    else
                    {
                        return SubIdDeviceInterfaceCollection.Empty;
                    }

                    // Lock state matters only when some lock is wanted. A total lock needs a
                    // device in state None, and LockLost refuses every lock. Any other lock state
                    // still allows a non-total lock.
                    if (wantedLock != DeviceInterfaceLockType.None)
                    {
                        DeviceLockState lockState = device.LockState;
                        if (lockState != DeviceLockState.None)
                        {
                            if (wantedLock == DeviceInterfaceLockType.Total)
                                return SubIdDeviceInterfaceCollection.Empty;

                            if (lockState == DeviceLockState.LockLost)
                                return SubIdDeviceInterfaceCollection.Empty;

                            return IdPrimaryDeviceInterface.IdCollection;
                        }
                    }

                    return IdPrimaryDeviceInterface.IdCollection;
                }
            }

            return SubIdDeviceInterfaceCollection.Empty;
        }

        public override GaltaVan.LabAssistant.Devices.DeviceInterface GetInterface(
          ServerConnection connection,
          GaltaVan.LabAssistant.Devices.Device device,
          GaltaVan.LabAssistant.Devices.ISubIdDeviceInterface subId,
          string interfaceTypeId) {
            // Both ids require a TAM3 thermostat device before the cast.
            if ((interfaceTypeId.Equals("thermostat")
                || interfaceTypeId.Equals("thermostat.tam3"))
                    && (device is TAM3ThermostatDevice)) {
                    return new TAM3ThermostatInterface(connection, (TAM3ThermostatDevice)device);
            }

            // Any other id, or a device that is not a TAM3ThermostatDevice, gives null.
            return null;
        }

        public override string GetInterfaceId(
            Device device,
            ISubIdDeviceInterface subId,
            string interfaceTypeId)
        {
            // The device-type test binds only to the "thermostat.tam3" branch, so "thermostat"
            // returns IdDevice for any device.
            if (interfaceTypeId.Equals("thermostat")
                || (interfaceTypeId.Equals("thermostat.tam3")
                    && (device is TAM3ThermostatDevice)))
            {
                return device.IdDevice;
            }

            return null;
        }
    }
}
