/*
 * Runs an extended U-to-P gain calibration on one calorimeter and writes the result back to the
 * server. Start and Stop drive an IntegralUtoPExecutor and set or clear the calorimeter's
 * isCalibratingGain flag in the multicalorimeter data set. When the executor raises
 * CalibrationDone, the handler applies its results in one of two ways, chosen by the tweak flag.
 * All three entry points lock on this instance.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
	//*************************************************************************
	/// <summary>
	/// Integral U-to-P gain calibrator.
	/// </summary>
	public class IntegralUtoPCalibrator : ICalibrator {
		internal IntegralUtoPCalibrator(MultiCalorimeterSupervisorServer server, int indexCalorimeter,
			bool tweak, bool extended, UserId idUser, CalibrationLog calibrationLog)
		{
			this.server = server;
			this.indexCalorimeter = indexCalorimeter;
			this.tweak = tweak;
			this.idUser = idUser;
			this.calibrationLog = calibrationLog;
			
			bool active = false;
			bool closeHeatPowerVoltage = true;
			
			// Both the first and third flags get the same false value, and closeHeatPowerVoltage
			// is fixed to true, so the caller only controls the extended flag.
			executor = new IntegralUtoPExecutor(server, indexCalorimeter, active, extended, active, closeHeatPowerVoltage, calibrationLog);
			// The executor gets this calibrator as its SyncRoot, the same object that Start, Stop
			// and the completion handler lock on.
			executor.SyncRoot = this;
			executor.CalibrationDone += new System.EventHandler(executor_CalibrationDone);
		}
		internal static double GetDefaultOutputPower(MultiCalCalorimeterType? calType) {
			return IntegralUtoPExecutor.GetDefaultOutputPower(calType);
		}
		//---------------------------------------------------------------------
		public void Start() {
			lock(this) {
				// The start time is taken before the executor runs, and it is later stored with
				// whichever result is written.
				timeCalibrationStarted = AbsTime.Now;
				executor.Start();

				DataSet dsMulticalorimeter = server.device.multicalorimeterData;
				dsMulticalorimeter.setBoolean("volatileData.publicData.stateData.calorimeters["
					+ this.indexCalorimeter + "].isCalibratingGain", true);
			}
		}

		public void Stop() {
			lock(this) {
				executor.Stop();

				DataSet dsMulticalorimeter = server.device.multicalorimeterData;
				dsMulticalorimeter.setBoolean("volatileData.publicData.stateData.calorimeters["
					+ this.indexCalorimeter + "].isCalibratingGain", false);
			}
		}

		public bool IsActive {
			get { return executor.IsActive; }
		}
		public double ApproxRemainingDuration {
			get { return executor.ApproxRemainingDuration; }
		}
		//---------------------------------------------------------------------
		private void executor_CalibrationDone(object sender, System.EventArgs e) {
			lock(this) {
				UtoPTrainerBase.CalibrationResults results = executor.Results;
				DataSet dsMulticalorimeter = server.device.multicalorimeterData;
				// With null results nothing is written to the server, but the isCalibratingGain
				// flag is still cleared below.
				if (results != null) {
					VanillaCalorimeterAdData adData = server.getADData(indexCalorimeter);
					double temp = server.getTemperature(AbsTime.Undefined);

					// In tweak mode the existing AD constants are kept, and a correction relative
					// to them is stored: a gain ratio and a heat-flow offset.
					if (tweak) {
						MultiCalorimeterSupervisorServer.AdConstants adConstants
							= server.getADConstants(indexCalorimeter, AbsTime.Now);
						double uToP = adConstants.uToP;
						double adOffset = adConstants.adOffset;

						double uToPRatio = results.UToP / uToP;

						double hwGain = server.GetADHardwareGain(indexCalorimeter);
						// Converts the stored normalised offset (0.5 is mid-span) into a voltage,
						// e.g. hwGain 1 gives a 5.0 span, and adOffset 0.6 then gives (0.6 - 0.5)
						// * 5.0 = 0.5.
						double adVoltageSpan = 5.0 / hwGain;
						double offsetVoltage = (adOffset - 0.5) * adVoltageSpan;
						// The voltage difference between the measured and stored offsets, scaled
						// by the new gain, e.g. (0.52 - 0.5) * 100 = 2.
						double deltaHeatflow = (results.UOffset - offsetVoltage) * results.UToP;

						server.setHeatflowCorrection(indexCalorimeter, deltaHeatflow, uToPRatio, 
							idUser, guidResults,
							MultiCalGainCalibrationMethod.Extended, timeCalibrationStarted,
							temp);
					} else {
						// Reverses the voltage conversion above to get a normalised offset, e.g.
						// UOffset 0.5, adSpan 5 and gain 1 give 0.5 / 5 * 1 + 0.5 = 0.6.
						double newOffset = results.UOffset / adData.adSpan * adData.gain + 0.5;

						server.setAdData(indexCalorimeter, newOffset, results.UToP, 
							idUser, guidResults,
							MultiCalGainCalibrationMethod.Extended, timeCalibrationStarted,
							temp);
					}
				}
				dsMulticalorimeter.setBoolean("volatileData.publicData.stateData.calorimeters["
					+ this.indexCalorimeter + "].isCalibratingGain", false);
			}
		}
		//---------------------------------------------------------------------
		MultiCalorimeterSupervisorServer server;
		int indexCalorimeter;
		bool tweak;
		UserId idUser = UserId.Empty;
		System.Guid guidResults = System.Guid.Empty;
		CalibrationLog calibrationLog;

		IntegralUtoPExecutor executor;
		AbsTime timeCalibrationStarted;
	}
}
