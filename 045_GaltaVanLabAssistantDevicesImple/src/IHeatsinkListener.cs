/*
 * Receives heatsink temperature readings, each stamped with an absolute time.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface IHeatsinkListener {

		void InputHeatsinkTemperature(AbsTime time, double temperatureHeatsink);
	}
}
