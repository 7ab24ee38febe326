using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface TargetTemperatureReader {

		/// <summary>
		/// The last read target temperature
		/// </summary>
		double ReadTargetTemperature(AbsTime time);

		/// <summary>
		/// The last read target temperature change, Kelvins/second
		/// </summary>
		double GetTargetTemperatureRate(AbsTime time);
	}
}
