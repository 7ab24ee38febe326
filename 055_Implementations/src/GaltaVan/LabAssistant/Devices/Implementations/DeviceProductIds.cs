using GaltaVan;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
	/// <summary>
	/// Enumerate the product ids of the external products  supported by this module.
	/// </summary>
	public class DeviceProductIds
	{
		/// <summary>
		/// Product id strings. Changing them breaks matching against ids stored elsewhere.
		/// </summary>
		public const string	PIDTAMAir				= "TAMAir";
		public const string	PIDTAMAirThermostat		= "TAMAirThermostat";
	}
}
