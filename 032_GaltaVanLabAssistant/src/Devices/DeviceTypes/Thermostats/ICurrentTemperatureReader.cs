/*
 * Reads the current temperature, or a DoubleEx average over a window of the given width.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
	public interface ICurrentTemperatureReader
	{
		double ReadCurrentTemperature();

		DoubleEx GetAverageTemperature(double windowWidth);

	} // ICurrentTemperatureReader
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
