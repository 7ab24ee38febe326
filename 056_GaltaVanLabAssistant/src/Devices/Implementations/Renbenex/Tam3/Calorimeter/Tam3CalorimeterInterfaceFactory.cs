/*
 * Decides whether a TAM3 calorimeter interface can be handed out for a device, then builds it.
 * CanCreateInterface runs a chain of checks: interface type name, device class, default
 * capabilities, view permission, lock rights, exclusions and current lock state. It answers with
 * either the primary-interface id collection or an empty collection. GetInterface and
 * GetInterfaceId then only check the device class again before building the interface or naming
 * it.
 */
#region Using directives

using System;

using GaltaVan.LabAssistant.Security;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;


using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;


#endregion

//------------------------------------------------------------------------
//------------------------------------------------------------------------
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	public class Tam3CalorimeterInterfaceFactory
        : DeviceInterfaceFactoryBase
	{
        //------------------------------------------------------------------------
        public override SubIdDeviceInterfaceCollection CanCreateInterface(Device device, String interfaceTypeId, 
            DeviceCapabilityId[] wantedCapabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock)
		{
			// Both the generic and the tam3-specific type names are accepted; the comparison is
			// exact and case-sensitive.
			if (interfaceTypeId.Equals("calorimeter") 
                || 
                interfaceTypeId.Equals("calorimeter.tam3"))
			{
				if ((device is TAM3CalorimeterDevice) 
					&& (TAM3CalorimeterInterface.DefaultCapabilities.HasCapabilities(wantedCapabilities))
					&& device.CanViewDevice())
				{
					// A device-wide lock is only offered to callers allowed to change settings;
					// other lock types skip this check.
					if ((wantedLock != DeviceInterfaceLockType.LockForDevice) || device.CanChangeSettings())
					{
						for (int i = 0; i < excludeInterfaces.Length; i++)
						{
							// An excluded interface that already wraps this same device object
							// makes the device ineligible. The device is compared by reference
							// against the interface's first device.
							if (excludeInterfaces[i] is TAM3CalorimeterInterface 
								&& ((TAM3CalorimeterInterface)excludeInterfaces[i]).getDevices()[0]==device)
							{
								return SubIdDeviceInterfaceCollection.Empty;
							}
						}

						if (wantedLock != DeviceInterfaceLockType.DontLock)
						{
							DeviceLockState lockState = device.LockState;
							if (lockState != DeviceLockState.Unlocked)
							{
								// A device that is already locked can never take a device-wide
								// lock. For a weaker lock, only the NotAvailable state refuses,
								// and any other locked state still qualifies.
								if (wantedLock == DeviceInterfaceLockType.LockForDevice)
									return SubIdDeviceInterfaceCollection.Empty;
								if (lockState == DeviceLockState.NotAvailable)
									return SubIdDeviceInterfaceCollection.Empty;
								return IdPrimaryDeviceInterface.IdCollection;
							}
						}
						return IdPrimaryDeviceInterface.IdCollection;
					}
				}
			}
			return SubIdDeviceInterfaceCollection.Empty;	
		}

		//------------------------------------------------------------------------
		public override DeviceInterface GetInterface(ServerConnection connection, Device device, ISubIdDeviceInterface subId, String interfaceTypeId)
		{
			if (device is TAM3CalorimeterDevice)
				return new TAM3CalorimeterInterface(connection, (TAM3CalorimeterDevice)device);
			return null;
		}

		//------------------------------------------------------------------------
		public override String GetInterfaceId(Device device, ISubIdDeviceInterface subId, String interfaceTypeId)
		{
			// The device id doubles as the interface id, so each device maps to a single interface
			// id.
			if (device is TAM3CalorimeterDevice)
				return device.IdDevice;
			return null;
		}

		//-------------------------------------------------------------------------
	}
}
