/*
 * Serializable heatsink id for one calorimeter channel of a device. The base class receives the
 * text "idDevice-index", for example ("dev", 2) gives "dev-2". Equality and hashing use the two
 * stored fields, not that text.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
	[Serializable]
	public class MultiCalHeatsinkId : GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.HeatsinkId {
		readonly string idDevice;
		readonly int indexCalorimeter;

		public MultiCalHeatsinkId(string idDevice, int indexCalorimeter) : base(idDevice + "-" + indexCalorimeter) {
			this.idDevice = idDevice;
			this.indexCalorimeter = indexCalorimeter;
		}

		public override bool Equals(object cmp) {
			// Exact runtime-type comparison, so an instance of a derived type never equals this
			// one, even with the same fields.
			if (cmp == null || cmp.GetType() != this.GetType()) return false;
			MultiCalHeatsinkId other = (MultiCalHeatsinkId)cmp;
			return string.Equals(this.idDevice, other.idDevice) && this.indexCalorimeter == other.indexCalorimeter;
		}

		public override int GetHashCode() {
			// Adds the index to the string's hash, so ("a", 1) and ("a", 2) hash differently,
			// while equal ids always produce equal hashes, as Equals requires.
			return this.idDevice.GetHashCode() + this.indexCalorimeter;
		}
	}
}
