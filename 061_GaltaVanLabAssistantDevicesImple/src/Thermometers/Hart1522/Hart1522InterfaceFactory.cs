/*
 * Decides whether a Hart 1522 interface may be created for a device, creates it and gives its id;
 * HartCommonAddOn.Initialize registers this factory type. CanCreateInterface checks interface id,
 * device type, capabilities, view rights, excluded interfaces and lock state in that order, while
 * GetInterface and GetInterfaceId test only the device type.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522 {

    using GaltaVan.LabAssistant.Devices.DeviceTypes;
    using GaltaVan.LabAssistant.Security;
    using GaltaVan.Util;

    /// <summary>
    /// Factory class for Hart 1522 thermometer interfaces.
    /// </summary>
    public class Hart1522InterfaceFactory : DeviceInterfaceFactoryBase {

        public override SubIdDeviceInterfaceCollection CanCreateInterface(Device device, string interfaceId, DeviceCapabilityId[] wantedCapabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock) {

            // Matches only "accessory", "accessory.thermometer" and "accessory.thermometer.hart",
            // not "thermometer.hart"; a null interfaceId throws here.
            if (interfaceId.Equals("accessory")
                || interfaceId.Equals("accessory.thermometer")
                || interfaceId.Equals("accessory.thermometer.hart")) {

                // Requested capabilities must be covered by the interface's empty default set, and
                // the device must be viewable by the caller.
                if ((device is Hart1522Device) &&
                    Hart1522Interface.DefaultCapabilities.HasCapabilities(wantedCapabilities) &&
                    device.CanViewDevice()) {

                    // The right to change settings is required only for an Exclusive request.
                    if ((wantedLock != DeviceInterfaceLockType.Exclusive) || device.CanChangeSettings()) {
                        // An excluded Hart1522Interface on this same device blocks the offer,
                        // preventing a second interface for it.
                        for (int i = 0; i < excludeInterfaces.Length; i++) {
                            if ((excludeInterfaces[i] is Hart1522Interface) &&
                                (((Hart1522Interface)excludeInterfaces[i]).getDevices()[0] == device)) {
                                return SubIdDeviceInterfaceCollection.Empty;
                            }
                        }

                        // We don't want to disable a device if there's already locked interface on the device
                        if (wantedLock != DeviceInterfaceLockType.None) {
                            // Lock state matters only when a lock is wanted; a None request skips
                            // to the primary id.
                            DeviceLockState deviceLockState = device.LockState;

                            if (deviceLockState != DeviceLockState.None) {
                                // Example: an Exclusive request on any locked device gives Empty,
                                // and a shared request on an Exclusive-locked device also gives
                                // Empty.
                                if (wantedLock == DeviceInterfaceLockType.Exclusive) {
                                    return SubIdDeviceInterfaceCollection.Empty;
                                } else {
                                    if (deviceLockState == DeviceLockState.Exclusive) {
                                        return SubIdDeviceInterfaceCollection.Empty;
                                    }
                                    // A non-exclusive request alongside an existing non-exclusive
                                    // lock is still allowed.
                                    return IdPrimaryDeviceInterface.IdCollection;
                                }
                            }

                        }

                        // Reached when no lock is wanted or the device is unlocked.
                        return IdPrimaryDeviceInterface.IdCollection;
                    }
                }
            }
            return SubIdDeviceInterfaceCollection.Empty;

        }

        /// <summary>
        /// Creates a fresh interface each call without rechecking CanCreateInterface; other device
        /// types give null.
        /// </summary>
        public override DeviceInterface GetInterface(ServerConnection connection, Device device, ISubIdDeviceInterface subId, string interfaceTypeId) {
            if (device is Hart1522Device) {
                return new Hart1522Interface(connection, (Hart1522Device)device);
            }

            return null;
        }

        /// <summary>
        /// Returns IdDevice, the string the interface's recreation data carries for rebuilding it
        /// on a client.
        /// </summary>
        public override string GetInterfaceId(Device device, ISubIdDeviceInterface subId, string interfaceTypeId) {
            if (device is Hart1522Device) {
                return device.IdDevice;
            }

            return null;
        }

    }
}
