/*
 * Repeats the calorimeter's approximate electrical constants under the thermostat namespace as
 * compile-time constants.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat {
	internal class TAMAirThermostatDefs {
		public const double approxUtoP = 7.6;
		public const double approxU_heaters = 23.125;

		public const double approxR_ref = 25;

		public const double R_singleHeater = 100.0;
	}
}
