/*
 * Selects the feedback signal and reports whether that signal is currently used.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	public interface IDefineFeedbackInterface
	{
		void useFeedBackSignal();

		bool isUsingFeedBackSignal();
	} // IDefineFeedbackInterface
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
