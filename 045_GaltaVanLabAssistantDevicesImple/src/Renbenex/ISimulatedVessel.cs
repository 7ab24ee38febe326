using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
	/// <summary>
	/// A simulated reaction vessel of the emulation: what is injected into it (by a mock pump)
	/// reacts and gives heat to the mock calorimeter that holds it.
	/// </summary>
	public interface ISimulatedVessel : IMockVessel, IMockHeatProducer
	{
	}
}
