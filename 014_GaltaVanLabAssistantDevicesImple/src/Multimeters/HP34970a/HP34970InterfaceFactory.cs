using System;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	public class HP34970InterfaceFactory : DeviceInterfaceFactoryBase {
		public HP34970InterfaceFactory () { }
		
		/// <summary>
		/// Answers which interface ids this factory can build for the device; an empty collection
		/// means none, so a caller can't tell which check failed.
		/// </summary>
		public override SubIdDeviceInterfaceCollection CanCreateInterface(Device device, string interfaceId, DeviceCapabilityId[] wantedCapabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock) {
			//depending of the device type, determin if the device can support it self.
			if (interfaceId.Equals("accessory") || interfaceId.Equals("accessory.multimeter") || interfaceId.Equals("accessory.multimeter.hp34970")) {
				if (device is HP34970Device) {
					if(HP34970DeviceInterface.DefaultCapabilities.HasCapabilities(wantedCapabilities)) {
						if(device.CanViewDevice()) {
							// A non-exclusive request only needs view rights; an exclusive one
							// also needs the right to change settings.
							if((wantedLock != DeviceInterfaceLockType.exclusive) || (device.CanChangeSettings())) {
								//the device can be locked the way it is wanted.

								//Determine if the device is in the excludeList
								for (int i = 0 ; i < excludeInterfaces.Length; i++) {
									if (excludeInterfaces[i] is HP34970DeviceInterface) {
										// An interface in the exclude list already wraps this
										// device, so no second one is offered; getDevices always
										// holds exactly one device here.
										if (((HP34970DeviceInterface) excludeInterfaces[i]).getDevices()[0] == device) {
											return SubIdDeviceInterfaceCollection.Empty;
										}
									}
								}
								
								// With no lock wanted, the current lock state doesn't matter and
								// the device is always offered.
								if (wantedLock != DeviceInterfaceLockType.none) {
									DeviceLockState lockState = device.LockState;
									if (lockState != DeviceLockState.open) {
										//the device is locked 
										if (wantedLock == DeviceInterfaceLockType.exclusive) {
											//its not possible to get the wanted lock
											return SubIdDeviceInterfaceCollection.Empty;
										} else if (lockState == DeviceLockState.exclusive) {
											//its not possible to get the wanted lock
											return SubIdDeviceInterfaceCollection.Empty;
										} else {
											//its only possible to get a shared lock
											return IdPrimaryDeviceInterface.IdCollection;
										}
									}
								}
								// Reached when no lock is wanted or the device is open, so any
								// lock can be granted.
								return IdPrimaryDeviceInterface.IdCollection;
							}
						}
					}
				}
			}
			return SubIdDeviceInterfaceCollection.Empty;
		}
		
		/// <summary>
		/// Returns null for any other device type; callers should have checked CanCreateInterface
		/// first.
		/// </summary>
		public override DeviceInterface GetInterface(ServerConnection connection, Device device, ISubIdDeviceInterface subId, string interfaceTypeId) {
			if (device is HP34970Device) {
				return new HP34970DeviceInterface(connection, (HP34970Device) device);
			}
			return null;
		}
		
		/// <summary>
		/// The device id is used as the interface id, so one interface id maps to one device.
		/// </summary>
		public override string GetInterfaceId(Device device, ISubIdDeviceInterface subId, string interfaceTypeId) {
			if (device is HP34970Device) {
				return device.IdDevice;
			}
			return null;
		}
	}
}
