/*
 * A calibratee opens a temperature-range calibration for a user and a log, with an option to
 * append. The returned session starts calibration at a temperature, provides the nudge sequence,
 * reports completion, and clears, stores, concludes or aborts results.
 */
using GaltaVan.Util;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Server.MockBus;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface TemperatureRangeCalibratee {

		TemperatureRangeCalibrateeInterface initiateTemperatureRangeCalibration(UserId idUser, CalibrationLog calibrationLog, bool append);
		
	}
	
	public interface TemperatureRangeCalibrateeInterface {

		void startCalibration(double temperature);

		TemperatureNudgeSequence getTemperatureSequence();

		bool isCalibrationDone();
		void ClearPreviousCalibrations();
		void Store();
		void Conclude();
		void abort();
	}
}
