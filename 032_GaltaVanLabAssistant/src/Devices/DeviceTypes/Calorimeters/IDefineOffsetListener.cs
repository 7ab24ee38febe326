/*
 * Callback receiving the absolute time plus the new and previous offset after a change.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	public interface IDefineOffsetListener
	{
		void offsetChanged(double absTime, double newOffset, double oldOffset);

	} 
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
