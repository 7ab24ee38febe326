/*
 * Returns the thermostat's target temperature.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
	public interface IReadTargetTemperatureInterface
	{
		double getTargetTemperature();
	}

} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
