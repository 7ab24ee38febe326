/*
 * Decides whether a multi-calorimeter device can serve a requested calorimeter interface, and
 * builds the selector that picks its channels. CanSelectInterface checks the interface id, the
 * device type and the caller's view and change rights held in the device cache. GetSelector turns
 * the interfaces to exclude into calorimeter indices and passes them, with the lock and
 * multi-select choices, to the selector.
 */
using System;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
    public class MultiCalorimeterInterfaceSelectorFactory : IDeviceInterfaceSelectorFactory
    {
        #region IDeviceInterfaceSelectorFactory Members

        public bool CanSelectInterface(Device device, string interfaceId, DeviceCapabilityId[] wantedCapabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock)
        {
            // Only the ids "calorimeter" and "calorimeter.multi" pass; a null interfaceId throws
            // here instead of returning false.
            if (!(interfaceId.Equals("calorimeter") || interfaceId.Equals("calorimeter.multi")))
                return false;

            if (!(device is MultiCalorimeterDevice))
                return false;

            DeviceCache mcdc = DeviceCacheManager.GetDeviceCache(device);
            if (!mcdc.CanViewDevice())
                return false;

            // An exclusive lock also needs the right to change settings, while any other lock type
            // needs only view rights.
            if (wantedLock == DeviceInterfaceLockType.ExclusiveLock && !mcdc.CanChangeSettings())
                return false;

            return true;

        }

        public IDeviceInterfaceSelector GetSelector(
            ServerConnection connection,
            Device device,
            string interfaceId,
            DeviceCapabilityId[] wantedCapabilities,
            DeviceInterface[] excludeInterfaces,
            DeviceInterfaceLockType wantedLock,
            bool multiSelect)
        {
            if (device is MultiCalorimeterDevice)
            {
                IntVector excludeChannels = new IntVector();

                if (excludeInterfaces != null)
                {
                    for (int i = 0; i < excludeInterfaces.Length; i++)
                    {
                        // Excluded interfaces of other types are skipped, so only calorimeter
                        // channels are removed from the choice.
                        MultiCalorimeterInterface iface = excludeInterfaces[i] as MultiCalorimeterInterface;

                        if (iface != null)
                            excludeChannels.Add(iface.getCalorimeterIndex());
                    }
                }

                return new MulticalorimeterDeviceSelector(connection,(MultiCalorimeterDevice)device,multiSelect,wantedLock,excludeChannels.ToArray());
            }

            // Any other device type gets no selector.
            return null;
        }

        #endregion
    }
}
