/*
 * Immutable description of one measuring function: an instrument ID string, a display name (also
 * what ToString returns), the measured quantity and its unit.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
	[System.Serializable]
	public class ChannelFunction
	{
		public ChannelFunction (string idStr, string name, string quantity, string unit) {
			this.idStr = idStr;
			this.name = name;
			this.quantity = quantity;
			this.unit = unit;
		}
		
		public string getIDStr () {
			return idStr;
		}
		
		public string getName () {
			return name;
		}
		
		public override string ToString () {
			return name;
		}
		
		public string getQuantity () {
			return quantity;
		}
		
		public string getUnit () {
			return unit;
		}
		
		/// <summary>
		/// Equal only when the runtime type is exactly the same and all four strings match.
		/// GetHashCode uses just idStr and name, which equal objects share, so it stays consistent
		/// with this.
		/// </summary>
		public override bool Equals(object obj) {
			if (obj.GetType () != GetType ()) {
				return false;
			} else {
				ChannelFunction temp = (ChannelFunction)obj;
				if (!string.Equals (idStr, temp.idStr)) {
					return false;
				}
				
				if (!string.Equals (name, temp.name)) {
					return false;
				}
				
				if (!string.Equals (quantity, temp.quantity)) {
					return false;
				}
				
				if (!string.Equals (unit, temp.unit)) {
					return false;
				}
				
				return true;
			}
		}
		
		public override int GetHashCode() {
			return idStr.GetHashCode() + name.GetHashCode ();
		}
		
		private string idStr;
		private string name;
		private string quantity;
		private string unit;
	}
}
