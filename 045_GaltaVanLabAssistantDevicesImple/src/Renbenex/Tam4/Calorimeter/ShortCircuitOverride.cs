/*
 * Three short-circuit override choices; Normal has the same value as NONE.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	public enum ShortCircuitOverride {
		NONE, Normal = NONE,
		INTERNAL,
		EXTERNAL
	}
}
