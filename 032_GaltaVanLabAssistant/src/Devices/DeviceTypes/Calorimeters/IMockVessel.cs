/*
 * Lets a mock vessel receive an injection of a given volume.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	public interface IMockVessel
	{
		void Inject(double volume);

	} // IMockVessel
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
