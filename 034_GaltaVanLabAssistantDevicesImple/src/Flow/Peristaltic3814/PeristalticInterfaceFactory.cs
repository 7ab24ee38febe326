/*
 * Lets the device interface framework offer and build peristaltic accessory interfaces.
 * CanCreateInterface checks for one of three accessory interface ids, a device that is both
 * FlowDevice and IPeristalticDevice, default flow capabilities and view rights, then answers with
 * the primary id or an empty collection. GetInterface and GetInterfaceId repeat only the type test
 * and return null for any other device.
 */
using GaltaVan.LabAssistant.Security;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
	public class PeristalticInterfaceFactory : DeviceInterfaceFactoryBase
	{
		private static bool IsPeristaltic(Device device)
		{
			return device is FlowDevice && device is IPeristalticDevice;
		}

		public override SubIdDeviceInterfaceCollection CanCreateInterface(Device device, string interfaceId
			, DeviceCapabilityId[] wantedCapabilities
			, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock)
		{
			// A Locked request also needs settings permission; a request with any other lock type
			// only needs view rights.
			if ((interfaceId.Equals("accessory") || interfaceId.Equals("accessory.flowControl") || interfaceId.Equals("accessory.flowControl.peristaltic3814")) && IsPeristaltic(device) && FlowDeviceInterface.DefaultCapabilities.HasCapabilities(wantedCapabilities) && device.CanViewDevice() && (wantedLock != DeviceInterfaceLockType.Locked || device.CanChangeSettings()))
			{
				for (int i = 0; i < excludeInterfaces.Length; i++)
				{
					// A peristaltic interface on this same device in the exclusion list blocks
					// offering a second one.
					if (excludeInterfaces[i] is PeristalticInterface && ((PeristalticInterface)excludeInterfaces[i]).getDevices()[0] == device)
					{
						return SubIdDeviceInterfaceCollection.Empty;
					}
				}
				if (wantedLock != DeviceInterfaceLockType.None)
				{
					DeviceLockState lockState = device.LockState;
					// With a lock wanted and the device not unlocked, a Locked request fails, a
					// firmware-update state fails, and any other request still gets the primary
					// id.
					if (lockState != DeviceLockState.Unlocked)
					{
						if (wantedLock == DeviceInterfaceLockType.Locked)
						{
							return SubIdDeviceInterfaceCollection.Empty;
						}
						if (lockState == DeviceLockState.RequiresFirmwareUpdate)
						{
							return SubIdDeviceInterfaceCollection.Empty;
						}
						return IdPrimaryDeviceInterface.IdCollection;
					}
				}
				return IdPrimaryDeviceInterface.IdCollection;
			}
			return SubIdDeviceInterfaceCollection.Empty;
		}

		public override DeviceInterface GetInterface(ServerConnection connection, Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
		{
			if (IsPeristaltic(device))
			{
				return new PeristalticInterface(connection, (FlowDevice)device);
			}
			return null;
		}

		public override string GetInterfaceId(Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
		{
			if (IsPeristaltic(device))
			{
				return device.IdDevice;
			}
			return null;
		}
	}
}
