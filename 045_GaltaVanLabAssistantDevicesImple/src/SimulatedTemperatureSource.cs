/*
 * Supplies a simulated temperature for a given simulation time.
 */
using GaltaVan.LabAssistant.Server.MockBus;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface SimulatedTemperatureSource {

		double GetTemperature(SimTime simTime);
	}
}
