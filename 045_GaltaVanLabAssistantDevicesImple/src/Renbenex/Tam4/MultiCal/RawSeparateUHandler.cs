/*
 * Delegate for the raw voltages of sides A and B of one indexed calorimeter.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
	internal delegate
		void RawSeparateUHandler(double time, int indexCalorimeter, double uA, double uB);
}
