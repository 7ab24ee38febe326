/*
 * Returns the target temperature through a single read method.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
	public interface ITargetTemperatureReader
	{
		double readTargetTemperature();
	} // ITargetTemperatureReader
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
