/*
 * Supplies a temperature for a given absolute time.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface TemperatureSource {

		double getTemperature(AbsTime absTime);
	}
}
