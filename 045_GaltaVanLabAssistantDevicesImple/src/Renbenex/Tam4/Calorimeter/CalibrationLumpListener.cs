/*
 * Receives calibration samples that pair an output value with a measured value.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	public interface CalibrationLumpListener {

		void input(double time, double output, double measured);
	}
}
