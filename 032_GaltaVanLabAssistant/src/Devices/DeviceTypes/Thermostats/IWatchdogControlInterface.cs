namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{

	/// <summary>
	/// This interface is used to disable temperature override.
	/// </summary>
	public interface IWatchdogControlInterface
	{
		/// <summary>
		/// Suppresses alarm states of temperature controller caused by exceeding high/low temperature limit. 
		/// This override function is introduced only for the test.
		/// </summary>
		void InhibitWatchdog();
	} // IWatchdogControlInterface
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
