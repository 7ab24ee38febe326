namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	/// <summary>
	/// Marks a calorimeter interface whose samples are first lowered into an equilibration
	/// position before the measuring position (<see cref="CalorimeterCapabilityIds.Equilibrate"/>);
	/// the ampoule wizard then adds the equilibration pages.
	/// </summary>
	public interface IEquilibrateInterface
	{
	}
}
