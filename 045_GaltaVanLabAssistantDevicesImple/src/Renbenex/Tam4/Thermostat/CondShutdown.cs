/*
 * Shutdown conditions; Clear is another name for None.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	internal enum CondShutdown {

		None, Clear = None,

		CommWatchdog,
		PtMin,
		PtMax
	}
}
