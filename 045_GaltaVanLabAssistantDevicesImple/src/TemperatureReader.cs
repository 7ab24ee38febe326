using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface TemperatureReader {

		/// <summary>
		/// The last read temperature
		/// </summary>
		double readTemperature(AbsTime time);		
	}
}
