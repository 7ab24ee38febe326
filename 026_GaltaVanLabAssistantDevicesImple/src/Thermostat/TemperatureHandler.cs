namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// A temperature reading (°C) at a regulator time (s), as BathSupervisorServer.OnPtT reports
	/// the platinum sensor's readings.
	/// </summary>
	internal delegate void TemperatureHandler(double time, double temperature);
}
