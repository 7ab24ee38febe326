/*
 * Supplies the target temperature and its rate of change at an absolute time.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface TargetTemperatureSource {

		double GetTargetTemperature(AbsTime absTime);
		double GetTargetTemperatureRate(AbsTime absTime);
		
	}
}
