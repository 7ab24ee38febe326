/*
 * Defines pump dispensing. CalculateExactDispenseVolume and CalculateExactDispenseDuration each
 * pair with a Can… query. Dispense takes a volume and a duration, and IsDispensing reports whether
 * a dispense is running. Start and end notifications carry time, volume and duration, while
 * failure carries only time. These notifications come both as handler collections and through the
 * separate IDispenseListener callbacks.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps
{
	public delegate void TimedPumpVolumeEventHandler(object source, TimedPumpVolumeEventArgs e);

	public interface IDispenseInterface
	{
		double CalculateExactDispenseVolume(double volume);
		bool CanCalculateExactDispenseVolume();

		double CalculateExactDispenseDuration(double volume, double duration);
		bool CanCalculateExactDispenseDuration();

		void Dispense(double volume, double duration);

		bool IsDispensing { get; }

		TimedPumpVolumeEventHandlerCollection InjectionStarted { get; }
		TimedPumpVolumeEventHandlerCollection InjectionEnded { get; }
		AbsTimeEventHandlerCollection InjectionFailed { get; }
	}

	public interface IDispenseListener
	{
		void onInjectionStarted(double absTime, double volume, double duration);
		void onInjectionEnded(double absTime, double volume, double duration);
		void onInjectionFailed(double absTime);
	}

} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps
