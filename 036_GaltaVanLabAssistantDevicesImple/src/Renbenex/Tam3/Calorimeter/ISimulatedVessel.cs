using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// A simulated reaction vessel of the emulation: what is injected into it (by a mock pump)
	/// reacts and gives heat to the mock calorimeter that holds it. The TAM III and TAM4 mock vessels
	/// (026, 045) are such vessels.
	/// </summary>
	public interface ISimulatedVessel : IMockVessel, IMockHeatProducer
	{
	}
}
