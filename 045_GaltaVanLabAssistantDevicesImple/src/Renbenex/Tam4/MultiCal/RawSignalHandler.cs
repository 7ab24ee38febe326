/*
 * Delegate for the raw AD value and raw heat flow of one indexed calorimeter.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
	internal delegate
		void RawSignalHandler(double time, int indexCalorimeter, double rawAd, double rawHeatflow);
}
