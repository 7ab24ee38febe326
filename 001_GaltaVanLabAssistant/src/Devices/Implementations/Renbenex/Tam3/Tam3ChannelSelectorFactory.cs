using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
    /// <summary>
    /// A factory used to create Tam3ChannelSelectors.
    /// </summary>
    public class Tam3ChannelSelectorFactory : IDeviceInterfaceSelectorFactory
    {
        /// <summary>
        /// Determines whether the selector support creates instances of the
        /// specified device interface.
        /// </summary>
        /// <param name="device">The device for which an channel selector should be created.</param>
        /// <param name="interfaceTypeId">The type id for the interface that is to be selectable.</param>
        /// <param name="capabilities">Preferred capabilities that the selected device
        /// interface should have.</param>
        /// <param name="excludeInterfaces">Interfaces that should not be selectable.
        /// Should not include interfaces that are locked.</param>
        /// <param name="wantedLock">The wanted lock on the device interfaces.</param>
        /// <returns>True if the selector can be created for the specified parameters, otherwise false.</returns>
        public bool CanSelectInterface(
            Device device,
            string interfaceTypeId,
            DeviceCapabilityId[] capabilities,
            DeviceInterface[] excludeInterfaces,
            DeviceInterfaceLockType wantedLock)
        {
            // Only a thermostat has channels to choose from; any other device returns false.
            if (device is TAM3ThermostatDevice)
            {
                TAM3ThermostatDevice thermistat = (TAM3ThermostatDevice)device;
                Device[] containedDevices = thermistat.getContainedDevices();
                IDeviceInterfaceFactory[] factories =
                    DeviceInterfaceManager.getInterfaceFactories();
                IDeviceInterfaceSelectorFactory[] selectorFactories =
                    DeviceInterfaceUIManager.getInterfaceSelectorFactories();

                // True as soon as any contained device can supply the interface, either directly
                // through an interface factory or through a selector.
                for (int i = 0; i < containedDevices.Length; i++)
                {
                    for (int j = 0; j < factories.Length; j++)
                    {
                        SubIdDeviceInterfaceCollection coll =
                            factories[j].CanCreateInterface(
                            containedDevices[i], interfaceTypeId,
                            capabilities, excludeInterfaces, wantedLock);
                        if (coll.Count > 0)
                        {
                            return true;
                        }
                    }
                    for (int j = 0; j < selectorFactories.Length; j++)
                    {
                        if (selectorFactories[j].CanSelectInterface(
                                containedDevices[i], interfaceTypeId,
                                capabilities, excludeInterfaces, wantedLock))
                        {
                            // A selector is accepted only for a grouped unit handled by the
                            // multi-calorimeter selector factory, and only when the thermostat
                            // holds exactly four devices.
                            if (containedDevices.Length == 4 &&
                                 containedDevices[i] is MultiCalorimeterDevice &&
                                 selectorFactories[j] is
                                     MultiCalorimeterInterfaceSelectorFactory)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets an selector for the specified device interface. The device and
        /// interface type must be compatible and supported by CanSelectInterface.
        /// </summary>
        /// <param name="connection">The server connection to use.</param>
        /// <param name="device">The device for which an interface should be retrieved.</param>
        /// <param name="interfaceId">The id for the interface that is to be selectable.</param>
        /// <param name="capabilities">Preferred capabilities that the selected device
        /// interface should have.</param>
        /// <param name="excludeInterfaces">Interfaces that should not be selectable.
        /// Should not include interfaces that are locked.</param>
        /// <param name="wantedLock">The wanted lock on the device interfaces.</param>
        /// <param name="multiSelect">Indicates whether multiSelect should be permitted.</param>
        /// <returns></returns>
        public IDeviceInterfaceSelector GetSelector(
            ServerConnection connection,
            Device device,
            string interfaceId,
            DeviceCapabilityId[] capabilities,
            DeviceInterface[] excludeInterfaces,
            DeviceInterfaceLockType wantedLock,
            bool multiSelect)
        {
            // The cast assumes CanSelectInterface accepted this device; any device other than a
            // thermostat throws here.
            return new Tam3ChannelSelector(connection,
                (TAM3ThermostatDevice)device, interfaceId, capabilities,
                excludeInterfaces, wantedLock, multiSelect);
        }
    }
}
