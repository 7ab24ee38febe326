/*
 * Product id string constants for two TAM1 accessory devices.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
	public partial class DeviceProductIds {
		public const string PID_TAM1_LUNDPUMP = "TM0x1000";
		public const string PID_TAM1_MASSFLOW = "TM3811";
	}
}
