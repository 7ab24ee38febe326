/*
 * Exposes a bath's average and inflow temperature reporters to subscribers.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface IBath {

		TemperatureReporter BathAverageTemperatureReporter { get; }
		TemperatureReporter BathInflowTemperatureReporter { get; }
	}
}
