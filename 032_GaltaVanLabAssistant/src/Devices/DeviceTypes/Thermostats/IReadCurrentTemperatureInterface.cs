/*
 * Returns the current temperature reading of a thermostat.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
	public interface IReadCurrentTemperatureInterface
	{
		double GetCurrentTemperature();
	}

} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
