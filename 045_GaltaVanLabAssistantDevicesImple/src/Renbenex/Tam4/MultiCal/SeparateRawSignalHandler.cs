/*
 * Delegate for measurement-side and reference-side AD values and linearity-corrected heat flows of
 * one calorimeter.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
	internal delegate
	void SeparateRawSignalHandler(double time, int indexCalorimeter, double adMeasurementSide, double adReferenceSide, double linCorrHeatflowMeasurementSide, double linCorrHeatflowReferenceSide);
}
