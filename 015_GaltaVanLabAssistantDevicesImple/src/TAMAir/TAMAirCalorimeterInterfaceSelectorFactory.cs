using System.Collections.Generic;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Offers a TAM Air instrument's calorimeter channels where an experiment asks for a
	/// calorimeter interface: the user picks them on the instrument's picture
	/// (TAMAirCalorimeterDeviceSelector); channels that excluded interfaces hold are not offered.
	/// </summary>
	public class TAMAirCalorimeterInterfaceSelectorFactory : IDeviceInterfaceSelectorFactory
	{
		public bool CanSelectInterface(Device device, string interfaceId, DeviceCapabilityId[] wantedCapabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock)
		{
			if (!(interfaceId.Equals("calorimeter") || interfaceId.Equals("calorimeter.multi")))
				return false;
			if (!(device is TAMAirDevice))
				return false;
			// Viewing rights are needed for any lock; an exclusive lock also needs rights to
			// change settings.
			DeviceCache cache = DeviceCacheManager.GetDeviceCache(device);
			if (!cache.CanViewDevice())
				return false;
			return wantedLock != DeviceInterfaceLockType.ExclusiveLock || cache.CanChangeSettings();
		}

		public IDeviceInterfaceSelector GetSelector(ServerConnection connection, Device device, string interfaceId,
			DeviceCapabilityId[] wantedCapabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock,
			bool multiSelect)
		{
			if (!(device is TAMAirDevice))
				return null;
			List<int> excludeChannels = new List<int>();
			if (excludeInterfaces != null)
				foreach (DeviceInterface excluded in excludeInterfaces)
				{
					TAMAirCalorimeterInterface iface = excluded as TAMAirCalorimeterInterface;
					if (iface != null)
						excludeChannels.Add(iface.getCalorimeterIndex());
				}
			return new TAMAirCalorimeterDeviceSelector(connection, (TAMAirDevice)device, multiSelect, wantedLock, excludeChannels.ToArray());
		}
	}
}
