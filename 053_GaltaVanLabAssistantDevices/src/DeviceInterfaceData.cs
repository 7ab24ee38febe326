/*
 * Immutable records pairing a server connection and a device with what is needed to build an
 * interface for them. The selector variant adds an interface selector, and the factory variant
 * adds a factory together with a sub-id device interface. All fields are readonly and set only in
 * the constructors.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices {
    class UsableSelectorDevice {
        internal readonly ServerConnection Connection;
        internal readonly Device Device;

        /// <summary>
        /// Protected, so instances exist only as one of the two sealed subclasses below.
        /// </summary>
        protected UsableSelectorDevice(ServerConnection connection, Device device) {
            Connection = connection;
            Device = device;
        }
    }

    sealed class DeviceInterfaceSelectorData : UsableSelectorDevice {
        internal readonly IDeviceInterfaceSelector Selector;

        internal DeviceInterfaceSelectorData(ServerConnection connection, Device device,
            IDeviceInterfaceSelector selector) : base(connection, device) {
            Selector = selector;
        }
    }

    sealed class DeviceInterfaceFactoryData : UsableSelectorDevice {
        internal readonly IDeviceInterfaceFactory Factory;
        internal readonly ISubIdDeviceInterface SubIdDeviceInterface;

        internal DeviceInterfaceFactoryData(ServerConnection connection, Device device,
            ISubIdDeviceInterface subIdDeviceInterface, IDeviceInterfaceFactory factory) : base(connection, device) {
            Factory = factory;
            SubIdDeviceInterface = subIdDeviceInterface;
        }
    }
}
