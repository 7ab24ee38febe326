/*
 * Server-side interface that exposes exactly one 34970 device to a connection, either by wrapping
 * a given device or by rebuilding from recreation data. The recreation data is the device id as a
 * StringValue, written by GetRecreationDataImpl and read back by the second constructor, so the
 * two must stay in step. History lookups go to the device, and a DataSetException becomes null. No
 * capabilities and no plain values are offered.
 */
using System;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	public class HP34970DeviceInterface : DeviceInterface {
		internal static DeviceCapabilityCollection DefaultCapabilities = DeviceCapabilityCollection.Empty;
		
		private HP34970Device device;
		
		public HP34970DeviceInterface(ServerConnection connection, HP34970Device device) : base(connection) {
			this.device = device;
		}
		
		public HP34970DeviceInterface(ServerConnection connection, DeviceManager deviceManager, GaltaVan.DataSets.Value recreationData) : base(connection) {
			String idDevice = ((GaltaVan.DataSets.StringValue)recreationData).Get ();
			Device d = deviceManager.GetDeviceWithId (idDevice);
			// A pending device counts as not found. A found device of another type makes the cast
			// below throw InvalidCastException.
			if (d == null || (d is PendingDevice)) {
				throw new DeviceNotFoundException (idDevice);
			} else {
				device = (HP34970Device) d;
			}
		}
		
		public override string getTypeIdentifier() {
			return "multimeter.hp34970";
		}
		
		public override DeviceCapabilityCollection Capabilities {
			get {
				return DefaultCapabilities;
			}
		}
		
		public override string Name {
			get { 
				return device.Name;
			}
		}
		
		protected override GaltaVan.DataSets.Value GetRecreationDataImpl() {
			return new StringValue (device.IdDevice);
		}
		
		public override Device[] getDevices() {
			Device[] devices = new Device[1];
			devices[0] = device;
			return devices;
		}
		
		public override bool IsSameInterface(DeviceInterface other) {
			// Requires the exact interface type, not a subclass, and the same device reference.
			return (other.GetType () == typeof (HP34970DeviceInterface)) && ((HP34970DeviceInterface)other).device == device;
		}
		
		
		public override GaltaVan.DataSets.Value getValue(string name) {
			return null;
		}
		
		public override GaltaVan.DataSets.Value getHistory(string name) {
			try {
				return device.GetHistory(name);
			} catch (GaltaVan.DataSets.DataSetException ) {
				return null;
			}
		}
		
        public override String getLocalizedHistoryName(String name) {
			try {
				return device.GetHistoryLocalizedName(name);
			} catch (GaltaVan.DataSets.DataSetException ) {
				return null;
			}
        }
		
        public override string GetHistoryHeritage(String key) {
			return null;
		}
		
		public override string[] getHistories() {
			return device.GetHistoryKeys ();
		}
		
		public override string[] getInterestingHistories() {
			return device.GetHistoryKeys ();
		}
	}
}
