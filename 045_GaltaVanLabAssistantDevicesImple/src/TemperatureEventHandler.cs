/*
 * Delegate reporting a temperature together with its absolute time.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public delegate void TemperatureEventHandler(AbsTime time, double temperature);
}
