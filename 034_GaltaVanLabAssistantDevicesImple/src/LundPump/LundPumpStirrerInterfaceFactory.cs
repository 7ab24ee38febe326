/*
 * Offers a separate interface for each stirrer on a LundPump device. CanCreateInterface runs the
 * same id, type, capability, view and settings-permission checks as the pump factory. It then
 * lists the sub-ids "0" and "1" for each stirrer index not already held by an excluded
 * LundPumpStirrerInterface on the same device. GetInterface, GetInterfaceId and GetInterfaceName
 * turn that sub-id back into an index through GetIndexStirrer, and each returns null when it
 * cannot. Unlike the pump factory, this one does not consult the device's lock state.
 */
using System;
using System.Collections.Generic;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    public class LundPumpStirrerInterfaceFactory : DeviceInterfaceFactoryBase
    {
        public override SubIdDeviceInterfaceCollection CanCreateInterface(Device device, string interfaceId, DeviceCapabilityId[] wantedCapabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock)
        {
		    if (interfaceId.Equals("accessory") ||
		        interfaceId.Equals("accessory.stirrer") ||
                interfaceId.Equals("accessory.stirrer.lund"))
		    {
			    if (device is LundPumpDevice)
			    {
				    LundPumpDevice pump = (LundPumpDevice)device;

                    // Check if wanted capabilities are ok
				    if (LundPumpStirrerInterface.GetCapabilities(pump).HasCapabilities(wantedCapabilities))
				    {
                        // Check if we can view the device
                        if (device.CanViewDevice())
                        {
                            // Check if we can lock the device
                            if (wantedLock != DeviceInterfaceLockType.LockToDevice ||
                                device.CanChangeSettings())
                            {
                                // For example, if an excluded interface already holds stirrer 0 of
                                // this device, the result holds only "1". If both are held, the
                                // result is a collection built from an empty list.
                                List<ISubIdDeviceInterface> subIdList = new List<ISubIdDeviceInterface>();
                                // Stirrer indices 0 and 1 are offered. The count is fixed here and
                                // is not read from HasStirrers or from the device.
                                for (int i = 0; i < 2; i++)
                                {
                                    String id = i.ToString();
                                    bool found = false;
                                    // Check if the interface already exists
                                    for (int j = 0; j < excludeInterfaces.Length; j++)
                                    {
                                        if (excludeInterfaces[j] is LundPumpStirrerInterface)
                                        {
                                            LundPumpStirrerInterface curr = (LundPumpStirrerInterface)excludeInterfaces[j];
                                            // An existing interface blocks a sub-id only when both
                                            // its device and its stirrer index match. The same
                                            // index on another pump does not count.
                                            if (curr.getDevices()[0] == device &&
                                                curr.IndexStirrer == i)
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (!found)
                                    {
                                        subIdList.Add(new StringIdDeviceInterface(id));
                                    }
                                }

                                return new SubIdDeviceInterfaceCollection(subIdList);
                            }
                        }
				    }
			    }
		    }

		    return SubIdDeviceInterfaceCollection.Empty;
        }

        private static int? GetIndexStirrer(ISubIdDeviceInterface subId)
        {
            // Sub-ids of any other type yield null, and each caller then returns null as well.
            if (!( subId is StringIdDeviceInterface) )
                return null;

            StringIdDeviceInterface id = (StringIdDeviceInterface)subId;
            try
            {
                // Text that is not an integer or is out of range makes Parse throw, and the catch
                // turns that into null. Text such as "-1" parses without error and is returned as
                // -1.
                int indexStirrer = Int32.Parse(id.SubKey);
                return indexStirrer;
            }
            catch (Exception)
            {
                return null;
            }
        }


        public override DeviceInterface GetInterface(ServerConnection connection, Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
        {
            if (device is LundPumpDevice && subId is StringIdDeviceInterface)
            {
                int? indexStirrer = GetIndexStirrer(subId);
                if (indexStirrer == null)
                    return null;

                return new LundPumpStirrerInterface(connection, device as LundPumpDevice, indexStirrer.Value);
            }
            return null;
        }

        public override string GetInterfaceId(Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
        {
            if (device is LundPumpDevice && subId is StringIdDeviceInterface)
            {
                int? indexStirrer = GetIndexStirrer(subId);
                if (indexStirrer == null)
                    return null;
                // Stirrer interface ids are the device id, an underscore and the index, so index 1
                // on a device with id "P1" becomes "P1_1". This keeps the two stirrers distinct
                // from each other and from the pump interface id.
                return device.IdDevice + "_" + indexStirrer;
            }
            return null;
        }


        public override string GetInterfaceName(Device device, ISubIdDeviceInterface subId)
        {
            if (device is LundPumpDevice && subId is StringIdDeviceInterface)
            {
                int? indexStirrer = GetIndexStirrer(subId);
                if (indexStirrer == null)
                    return null;
                // The resource string is used as a format whose argument 0 is the device name and
                // argument 1 is the stirrer number.
                string deviceAndStirrer = LabAssistantResources.GetDefaultString("lundPump_deviceAndStirrer#");
                // The displayed number is one-based, so stirrer index 0 is shown as 1 and index 1
                // as 2.
                string name = String.Format(deviceAndStirrer, device.Name, (indexStirrer.Value+1).ToString());
                return name;
            }
            return null;
        }
    }
}
