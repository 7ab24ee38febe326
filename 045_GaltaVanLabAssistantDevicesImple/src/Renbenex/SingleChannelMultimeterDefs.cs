namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
	/// <summary>
	/// DEfinitions for the singlechaneldmultimeter. (DC1711 or DC2200)
	/// </summary>
	internal class SingleChannelMultimeterDefs
	{
		/// <summary>
		/// Mode numbers select whether the meter reads voltage or current.
		/// </summary>
		public const int MODE_VOLTAGE = 0;				// Voltage in Voltmeter mode
		public const int MODE_CURRENT = 1;				// Current in Ampmeter mode
	}
}
