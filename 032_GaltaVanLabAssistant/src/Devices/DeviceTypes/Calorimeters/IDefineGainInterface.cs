/*
 * Adds gain definition, from a measured signal and an output value, to offset setting.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	public interface IDefineGainInterface : IDefineOffsetInterface
	{

		void defineGain(double measuredSignal, double output);
	} // IDefineGainInterface
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
