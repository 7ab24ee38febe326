/*
 * Collects the devices held by a container: each container entry that implements IDeviceServer
 * contributes its Device, every other entry is skipped, and the result array is then trimmed to
 * the number kept.
 */
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Server.Device {
	public class ServerSideDevice {
		
		public static Devices.Device[] GetContainerDevices(ServerDevice serverDevice) {
			ServerDevice[] serverDevices = ContainerManager.GetContainerDevices(serverDevice);
			Devices.Device[] result = new Devices.Device[serverDevices.Length];
			int n = 0;
			for (int i=0;i<serverDevices.Length; i++) {
				ServerDevice device = serverDevices[i];
				if (device is IDeviceServer) {
					result[n++] = ((IDeviceServer)device).Device;
				}
			}

			// Example: five container entries of which three are device servers leave n at 3, so
			// the five-slot array is reallocated to three.
			if (n < result.Length) {
				result = MemUtilities.realloc(result, n);
			}

			return result;
		}

		public ServerSideDevice() {
		}
	}
}
