namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
	/// <summary>
	/// The parameters of the bath's RT sensor at a temperature.
	/// </summary>
	class RTParameters {
		public double seebeck;
		public double tau;
		public double rtUOffset;
	}
}
