/*
 * Receives new and previous gain and offset, stamped with an absolute time.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	public interface IDefineGainListener
	{
		void gainAndOffsetChanged(double absTime, double newGain, double newOffset,
			double oldGain, double oldOffset);

	} 
} 
