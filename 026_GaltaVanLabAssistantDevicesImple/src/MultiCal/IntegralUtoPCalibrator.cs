/*
 * Runs one combined gain calibration for a single calorimeter. Start launches an
 * IntegralUtoPExecutor and raises the calorimeter's isCalibratingGain flag in the shared data set.
 * When the executor raises CalibrationDone, the handler turns its UToP and UOffset results into
 * server settings. With tweak set, the results become a heat-flow correction relative to the AD
 * constants already stored; otherwise they replace the AD offset and slope directly. Start, Stop
 * and the completion handler all lock this instance, which is also handed to the executor as its
 * SyncRoot.
 */
using System;

using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Context;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// Implements a calibration routine that uses high-gain AC calibration
	/// and RT-UtoP slope calibration methods to simultaneousy determine uToPSlope2 and
	/// uOffset.
	/// </summary>
    public class IntegralUtoPCalibrator : ICalibrator
	{
		private MultiCalorimeterSupervisorServer server;
		private int indexCalorimeter;
		private GaltaVan.LabAssistant.Security.UserId idUser = GaltaVan.LabAssistant.Security.UserId.Empty;
        private bool tweak;
        private CalibrationLog calibrationLog;

        /// <summary>
        /// Stays Guid.Empty in this class and is passed unchanged with each stored result.
        /// </summary>
        private System.Guid guidResults = Guid.Empty;
        private IntegralUtoPExecutor executor;
        private AbsTime timeCalibrationStarted;

        internal IntegralUtoPCalibrator(
			MultiCalorimeterSupervisorServer server,
			int indexCalorimeter,
			bool tweak,
			bool extended,
			GaltaVan.LabAssistant.Security.UserId idUser,
            CalibrationLog calibrationLog)
		{
			this.server = server;
			this.indexCalorimeter = indexCalorimeter;
            this.tweak = tweak;
			this.idUser = idUser;
            this.calibrationLog = calibrationLog;

		    bool measureInBalancedMode = false; // Always measure in im-balance mode for high precision cal
		    bool measureEnergyEquivalent = true;
		    executor = new IntegralUtoPExecutor(
                server,indexCalorimeter,false,extended, measureInBalancedMode, measureEnergyEquivalent, calibrationLog);
            // The executor gets this calibrator as SyncRoot, the same object that Start, Stop and
            // the done handler lock on.
            executor.SyncRoot = this;
            // The handler is subscribed in the constructor, before Start can run, so the
            // executor's completion reaches the code that stores results and clears the flag.
            executor.CalibrationDone += new System.EventHandler(executor_CalibrationDone);
		}

		internal static double GetDefaultOutputPower(MultiCalCalorimeterType? calType) {
			return IntegralUtoPExecutor.GetDefaultOutputPower(calType);
		}

		public void Start()
		{
		    lock (this) {
                // Recorded before the executor starts and passed along with the stored results as
                // the calibration start time.
                timeCalibrationStarted = AbsTime.Now;
                executor.Start();
				DataSet data = server.device.multicalorimeterData;
				// Stop or the completion handler clears this flag again.
				data.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingGain", true);
			}
		}

		public void Stop()
		{
		    lock (this) {
                executor.Stop();
				DataSet data = server.device.multicalorimeterData;
				data.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingGain", false);
			}
		}

		// Returns the approximate remaining duration of the calibration, in
		// seconds
		public double ApproxRemainingDuration
		{
			get {
			    return executor.ApproxRemainingDuration;
			}
		}

		public bool IsActive
		{
			get
			{
				return executor.IsActive;
			}
		}

		private void executor_CalibrationDone(object sender, System.EventArgs e) {
		    lock (this) {
		        IntegralUtoPExecutor.CalibrationResults results = executor.Results;
		        DataSet data = server.device.multicalorimeterData;
				// Null results store nothing, but the isCalibratingGain flag below is still
				// cleared.
				if (results != null) {
					VanillaCalorimeterAdData adData = server.getADData(indexCalorimeter);
					double temperature = server.getTemperature(AbsTime.Undefined);
                    if (tweak) {
                        MultiCalorimeterSupervisorServer.AdConstants adConstants =
                            server.getADConstants(indexCalorimeter, AbsTime.Now);
                        double uToPSlope1 = adConstants.uToP;
                        double uOffset1 = adConstants.adOffset;
                        // Expresses the new slope as a ratio to the stored one. For example,
                        // results.UToP 2.0 over a stored uToP of 1.6 gives 1.25.
                        double uToPSlope2 = results.UToP / uToPSlope1;
						double gain = server.GetADHardwareGain(indexCalorimeter);
						// t1 converts an AD fraction to volts at the hardware gain. With gain
						// 10000, t1 = 0.0005, and a stored adOffset of 0.5002 gives defaultUOffset
						// 1e-7. That value is subtracted from the measured UOffset before scaling
						// by UToP.
						double t1 = 5/gain;
						double defaultUOffset = (uOffset1-0.5)*t1;
						double uOffset2 = (results.UOffset-defaultUOffset)*results.UToP;
                        server.setHeatflowCorrection(
                            indexCalorimeter, uOffset2, uToPSlope2, idUser, guidResults, MultiCalGainCalibrationMethod.AcAndBa, timeCalibrationStarted, temperature);
					} else {
						// Maps the voltage offset back to an AD fraction around the 0.5 midpoint.
						// For example, UOffset 1e-4 with adSpan 5 and gain 10000 gives
						// 1e-4/5*10000+0.5 = 0.7.
						double aDOffset = results.UOffset/adData.adSpan*adData.gain+0.5;
                        server.setAdData(
                            indexCalorimeter, aDOffset, results.UToP, idUser, guidResults, MultiCalGainCalibrationMethod.AcAndBa, timeCalibrationStarted, temperature);
					}
				}
				data.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingGain", false);
			}
		}
	}
}
