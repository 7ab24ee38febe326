/*
 * A contract for factories that decide whether they can offer a selector for a device's
 * interfaces, given type, capabilities, exclusions and wanted lock. They also build that selector
 * over a server connection, optionally allowing multiple selection.
 */
using System;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices
{
	public interface IDeviceInterfaceSelectorFactory
	{
		bool CanSelectInterface(Device device, String interfaceTypeId, DeviceCapabilityId[] capabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock);

		IDeviceInterfaceSelector GetSelector(ServerConnection connection, Device device, String interfaceTypeId, DeviceCapabilityId[] capabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock, bool multiSelect);
	}
}
