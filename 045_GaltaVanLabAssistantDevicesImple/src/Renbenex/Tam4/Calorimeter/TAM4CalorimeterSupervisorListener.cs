/*
 * Receives calorimeter supervisor notifications. The first four report a measurement type change
 * and the start of Laplace calibrations with increasingly detailed parameters. The rest report
 * gain, gain ratio and raw dynamic calibrations, amplifier resets and offset changes.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	public interface TAM4CalorimeterSupervisorListener {

		/// <summary>
		/// Notification from CalorimeterSupervisorServer.setMeasurementType(...).
		/// </summary>
		void setMeasurementTypeCallback(double _time, int measurementType);

		/// <summary>
		/// Notification from CalorimeterSupervisorServer.startLaplaceCalibration(...).
		/// </summary>
		void StartLaplaceCalibrationCallback(double _time, int nSamples, double power);

		/// <summary>
		/// Notification from CalorimeterSupervisorServer.startAdvancedLaplaceCalibration(...).
		/// </summary>
		void StartAdvancedLaplaceCalibrationCallback(double _time, int nSamples, double power,
			int size, int heaterDelay, float minTau, float maxTau);

		/// <summary>
		/// Notification from CalorimeterSupervisorServer.startSecondOrderLaplaceCalibration(...).
		/// </summary>
		void StartSecondOrderLaplaceCalibrationCallback(double _time, int nSamples, double power,
			int size1, float minTau1, float maxTau1, int size2, float minTau2, float maxTau2);
		
		/// <summary>
		/// Each calibration kind has a started, a done and an aborted notification, each carrying a
		/// time.
		/// </summary>
		void onGainCalibrationStarted(double time);

		void onGainCalibrationDone(double time);

		void onGainCalibrationAborted(double time);

		void onGainRatioCalibrationStarted(double time);

		void onGainRatioCalibrationDone(double time);

		void onGainRatioCalibrationAborted(double time);

		void onRawDynamicCalibrationStarted(double time);

		void onRawDynamicCalibrationDone(double time);

		void onRawDynamicCalibrationAborted(double time);

		void onAmplifierResetStarted(double time);

		void onAmplifierResetEnded(double time);

		/// <summary>
		/// Carries both the new and the previous offset.
		/// </summary>
		void onOffsetChanged(double time, double newOffset, double oldOffset);
	}
}
