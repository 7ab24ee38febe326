/*
 * Maps a temperature to the RTParameters to use at that temperature.
 */
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	internal interface RTParametersFunction {

		RTParameters getParameters(double temperature);
	}
}
