/*
 * Receives multi-calorimeter supervisor events keyed by calorimeter index: output power changes,
 * AD and static calibration results, board assignment, offset and gain changes, and flash
 * transfers that report success with a message.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
	public interface TAM4MultiCalorimeterSupervisorListener {

		void OutputPowerSet(double time, int indexCalorimeter, bool bHeater, int value);

		void AdCalibrationDone(int indexAd);

		void StaticCalibrationDone(int indexCalorimeter, double duration, double energy);

		void OnCalorimeterAssign(int indexCalorimeter, int indexBoard, int indexAd);

		void onOffsetChanged(int indexCalorimeter, double time, double newOffset, double oldOffset);
		void onGainAndOffsetChanged(int indexCalorimeter, double time, double newGain, double newOffset, double oldGain, double oldOffset);
		void onUploadToFlash(int indexCalorimeter, bool succeeded, string message);
		void onDownloadFromFlash(int indexCalorimeter, bool succeeded, string message);
    }
}
