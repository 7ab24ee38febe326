using GaltaVan.Collections;
using GaltaVan;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Adder interface to i/f 'TemperatureCalibrationPoints', exists to keep
	/// query/mutation separation.
	/// </summary>
	internal interface ICalibrationPointsInterface
	{
		/// <summary>
		/// Returns the current calibration points; pair with RemoveCalibrationPoint to mutate,
		/// keeping queries separate from changes.
		/// </summary>
		TemperatureCalibrationPoint[] GetCalibrationPoints();
		void RemoveCalibrationPoint(TemperatureCalibrationPoint pt);
	}
}
