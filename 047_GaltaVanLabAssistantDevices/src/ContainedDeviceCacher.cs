/*
 * Caches, for each device, its contained-device and container-device arrays, and keeps them
 * current by subscribing to the device's two set-changed events. Both public getters take
 * syncRoot, find the device's DeviceData record (creating and appending one on first request), log
 * the result and return the cached array. The change handlers overwrite the cached arrays from the
 * event arguments without taking syncRoot. GetContainedDevices answers non-containers with a
 * shared empty array and creates no record for them.
 */
using System.Text;
using System.Security.Principal;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Devices {
    public class ContainedDeviceCacher {
        private static readonly Device[] emptyDeviceSet = new Device[0];

        // Synchronizes access to the following class members
        private static readonly object syncRoot = new object();

        // Protected by syncRoot
        private static DeviceData[] deviceDatas = new DeviceData[0];

        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ContainedDeviceCacher));
        
        /// <summary>
        /// Formats devices as "{ T1, T2 }" from each element's runtime type, writing "null" for a
        /// missing element; for example a two-element array whose second element is null gives "{
        /// X, null }" where X is the first element's type name. It is used only to build log text.
        /// </summary>
        private static string DevicesToString(Device[] devices) {
            StringBuilder sb = new StringBuilder();

            sb.Append("{ ");
            for(int i = 0; i < devices.Length; i++) {
                if(i != 0)
                    sb.Append(", ");

                if(devices[i] == null)
                    sb.Append("null");
                else
                    sb.Append(devices[i].GetType().ToString());
            }
            sb.Append(" }");

            return sb.ToString();
        }

        /// <summary>
        /// One cache record per device, keyed by reference in deviceDatas.
        /// </summary>
        class DeviceData {
            internal Device device;
            /// <summary>
            /// Stays null when the device is not a ContainerDevice, because only that branch of the
            /// constructor fills it.
            /// </summary>
            internal Device[] containedDevices;
            internal Device[] containerDevices;

            /// <summary>
            /// Each handler is subscribed before its initial array is read, so a change raised
            /// after the read still reaches the handler and replaces the value.
            /// </summary>
            internal DeviceData(Device device) {
                this.device = device;

                ContainerDevice containerDevice = device as ContainerDevice;
                if(containerDevice != null) {
                    containerDevice.ContainedDeviceSetChanged.Add(
                        new DeviceSetEventHandler(Device_ContainedDeviceSetChanged));
                    containedDevices = containerDevice.getContainedDevices();
                }

                device.ContainerDeviceSetChanged.Add(
                    new DeviceSetEventHandler(Device_ContainerDeviceSetChanged));

                containerDevices = device.GetContainerDevices();
            }


            /// <summary>
            /// Replaces the cached array with the exact array carried by the event, then logs it.
            /// </summary>
            internal void Device_ContainedDeviceSetChanged(object source, DeviceSetEventArgs e) {
                containedDevices = e.Devices;

                dbgLogger.Info("ContainedDeviceSetChanged( " +
                    ContainedDeviceCacher.DevicesToString(e.Devices) + " ) id: " +
                    device.IdDevice);
            }

            internal void Device_ContainerDeviceSetChanged(object source, DeviceSetEventArgs e) {
                containerDevices = e.Devices;

                dbgLogger.Info("ContainerDeviceSetChanged( " +
                    ContainedDeviceCacher.DevicesToString(e.Devices) + " ) id: " +
                    device.IdDevice);
            }
        }

        /// <summary>
        /// Linear search by reference equality; callers hold syncRoot while it reads deviceDatas.
        /// </summary>
        private static DeviceData FindDeviceData(Device device) {
            for(int i = 0; i < deviceDatas.Length; i++) {
                if(deviceDatas[i].device == device)
                    return deviceDatas[i];
            }
            return null;
        }

        /// <summary>
        /// Non-containers get emptyDeviceSet at once, without locking or creating a record.
        /// </summary>
        public static Device[] GetContainedDevices(Device device) {
            if(!(device is ContainerDevice))
                return emptyDeviceSet;
            
            lock(syncRoot) {
                DeviceData deviceData = FindDeviceData(device);
                // The first request for a device builds its record, which subscribes to its
                // events; later requests reuse it.
                if(deviceData == null) {
                    deviceData = new DeviceData(device);
                    deviceDatas = ArrayUtilities.Add(deviceDatas, deviceData);
                }

                dbgLogger.Info("GetContainedDevices( " + device.IdDevice + " ) -> " +
                    DevicesToString(deviceData.containedDevices));

                return deviceData.containedDevices;
            }
        }


        /// <summary>
        /// Accepts any device, and shares its record with GetContainedDevices, so a container asked
        /// about both ways is subscribed only once.
        /// </summary>
        public static Device[] GetContainerDevices (Device device) {
            lock(syncRoot) {
                DeviceData deviceData = FindDeviceData(device);
                if(deviceData == null) {
                    deviceData = new DeviceData(device);
                    deviceDatas = ArrayUtilities.Add(deviceDatas, deviceData);
                }

                dbgLogger.Info("GetContainerDevices( " + device.IdDevice + " ) -> " +
                    DevicesToString (deviceData.containerDevices));

                // Returns the cached array reference itself.
                return deviceData.containerDevices;
            }
        }
    }
}
