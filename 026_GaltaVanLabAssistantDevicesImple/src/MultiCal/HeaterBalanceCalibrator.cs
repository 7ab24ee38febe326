/*
 * Calibrates the heater gain balance of one calorimeter by running two integral U-to-P
 * measurements one after the other and setting the gain from the ratio of their results. Start
 * builds a Sequencer of waits, executor starts, completion checks and a final action, then hooks
 * OnRaw to the server's raw signal. Each raw sample for this calorimeter polls the sequencer, so
 * the steps advance only as data arrives. The nested step classes share uToPExecutor and
 * singleResultsVec with the calibrator, all under the server's lock. CalibrationDone or Stop ends
 * the run through RestoreState.
 */
using System;
using System.Collections;

using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// This class finds the ratio between power in reference side and power in sample side by heating 
	/// only one side, calculating reference heat capacity and sample heat capacity using U to P, and 
	/// dividing one with the other.
	/// </summary>
	internal class HeaterBalanceCalibrator : ICalibrator
	{
		MultiCalorimeterSupervisorServer server;
		int indexCalorimeter;

		UserId idUser;

		CalibrationLog calibrationLog;

		/// <summary>
		/// Start and end waits stay 0 unless calibration.ini supplies them; all three durations are
		/// in seconds.
		/// </summary>
		double start_wait;
		double integralDuration = IntegralUtoPExecutor.IntegralDuration;
		double end_wait;

		AbsTime timeCalibrationStarted;

		// USED IN SYNCED CONTEXT

		bool isCalibrating = false;

		/// <summary>
		/// Set by ExecutorStarter and set back to null by ExecutorDoneCond once that run is
		/// inactive, so it is null between the two runs.
		/// </summary>
		IntegralUtoPExecutor uToPExecutor;

		Sequencer sequencer = new Sequencer();
		/// <summary>
		/// Results in run order: index 0 comes from the first run (referenceSide false), index 1
		/// from the second (referenceSide true).
		/// </summary>
		ArrayList singleResultsVec = new ArrayList();

		object syncRoot = new object();

		public HeaterBalanceCalibrator(MultiCalorimeterSupervisorServer server, int indexCalorimeter, UserId idUser, CalibrationLog calibrationLog)
		{
			this.server = server;
			this.indexCalorimeter = indexCalorimeter;
			this.idUser = idUser;
			this.calibrationLog = calibrationLog;

			if(calibrationLog != null)
			{
				calibrationLog.addComment("TAM3.MultiCal.HeaterBalanceCalibrator called");
			}

			// if reading the ini file fails we don't want to make the constructor fail
			try
			{
				// check if there is a calibration.ini file, and if so, read entries from it
				IniFile ini = new IniFile(FF.GetCalibrationIniPath(),IniFile.Permissions.READONLY);
				if(ini != null)
				{
					if(calibrationLog != null)
					{
						calibrationLog.addComment("TAM3.MultiCal.HeaterBalanceCalibrator overriding defaults using calibration.ini file");
					}

					// Each key is optional; a missing key leaves the current value unchanged.
					double? val = ini.ReadDoubleAndConvert("tam3_multicalorimeter_heater_balance","start_wait",IniFile.TimeUnits.Seconds);
					if(val != null)
					{
						this.start_wait = (double)val;
					}
					val = ini.ReadDoubleAndConvert("tam3_multicalorimeter_heater_balance","end_wait",IniFile.TimeUnits.Seconds);
					if(val != null)
					{
						this.end_wait = (double)val;
					}
					val = ini.ReadDoubleAndConvert("tam3_multicalorimeter_heater_balance","integral_duration",IniFile.TimeUnits.Seconds);
					if(val != null)
					{
						this.integralDuration = (double)val;
					}
				}
			}
			catch(Exception e)
			{
				// Values read before the exception stay in effect.
				if(calibrationLog != null)
				{
					calibrationLog.addComment(e.Message);
				}
			}
		}

		void LogError(string description)
		{
			if(calibrationLog != null)
			{
				calibrationLog.addErrorReport(description);
			}
		}

		/// <summary>
		/// The server's lock, so sequencer polling, Start, Stop and executor work do not interleave
		/// with the server's own locked work.
		/// </summary>
		internal TrackedMonitor SyncRoot
		{
			get
			{
				return server.SyncRoot;
			}
		}

		/// <summary>
		/// Undoes what Start set up: it detaches the raw handler and clears the dataset flag. It is
		/// called while the lock is held.
		/// </summary>
		void RestoreState()
		{
			server.OnRawRemove(indexCalorimeter, new RawSignalHandler(OnRaw));
			DataSet ds = server.device.MultiCalData;
			ds.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingHeaterGain",false);
		}

		public void Start()
		{
			using(TrackedMonitorLock l = SyncRoot.Lock())
			{
				if(isCalibrating)
				{
					throw new InvalidOperationException("IntegralUtoPExecutor is already started");
				}

				isCalibrating = true;
				timeCalibrationStarted = AbsTime.Now;
				singleResultsVec.Clear();
				sequencer = new Sequencer();
				// Order: start_wait, first run until it is inactive, integralDuration, second run
				// until it is inactive, compute the gain, end_wait.
				sequencer.addWait(start_wait);
				sequencer.addAction(new ExecutorStarter(this,false));
				sequencer.addCondition(new ExecutorDoneCond(this));
				sequencer.addWait(integralDuration);
				sequencer.addAction(new ExecutorStarter(this,true));
				sequencer.addCondition(new ExecutorDoneCond(this));
				sequencer.addAction(new Done(this));
				sequencer.addWait(end_wait);

				sequencer.initialize();
				DataSet ds = server.device.MultiCalData;
				ds.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingHeaterGain",true);
				// The handler is attached only after initialize(), so the first poll finds a
				// prepared sequence.
				server.OnRawAdd(indexCalorimeter, new RawSignalHandler(OnRaw));
			}
		}

		public void Stop()
		{
			using(TrackedMonitorLock tmLock = SyncRoot.Lock())
			{
				if(isCalibrating == false)
				{
					return;
				}

				isCalibrating = false;
				// Between runs there is no executor to stop.
				if(uToPExecutor != null)
				{
					uToPExecutor.Stop();
				}
				RestoreState();
			}		
		}

		public double ApproxRemainingDuration
		{
			get
			{
				// Before the first Start, this is computed from the empty Sequencer created at
				// field initialization.
				return sequencer.CalculateApproximateTimeLeft();
			}
		}

		public bool IsActive
		{
			get
			{
				return isCalibrating;
			}
		}

		void CalibrationDone()
		{
			using(TrackedMonitorLock tmLock = SyncRoot.Lock())
			{
				isCalibrating = false;
				RestoreState();

				// Both entries are added by ExecutorDoneCond before Done runs. An entry can still
				// be null if an executor produced no Results.
				UtoPTrainerBase.CalibrationResults ref_res = (UtoPTrainerBase.CalibrationResults)singleResultsVec[0];
				UtoPTrainerBase.CalibrationResults sam_res = (UtoPTrainerBase.CalibrationResults)singleResultsVec[1];
				if(ref_res != null && sam_res != null)
				{
					// For example, a first UToP of 2.0 and a second of -1.9 give gain =
					// -(-1.9)/2.0 = 0.95.
					double gain = -sam_res.UToP/ref_res.UToP;

					double temperature = server.getTemperature(AbsTime.Undefined);
					this.server.SetBOverAHeaterGain(
						indexCalorimeter,
						gain,
						this.idUser,
						Guid.Empty,
						this.timeCalibrationStarted,
						temperature);
				}
				else
				{
					LogError("Failed to calculate individual gains");
				}
			}		
		}

		void OnRaw(double time, int indexCalorimeter, double rawAd, double rawHeatflow)
		{
			// The server delivers samples for every calorimeter; only this calorimeter's samples
			// drive the sequence.
			if(indexCalorimeter != this.indexCalorimeter)
			{
				return;
			}

			using(TrackedMonitorLock tmLock = SyncRoot.Lock())
			{
				// The sample time, not the wall clock, measures the sequencer's waits.
				sequencer.poll(time);
			}

		}

		private class ExecutorStarter : Sequencer.Action
		{
			private HeaterBalanceCalibrator owner;

			private bool referenceSide;

			internal ExecutorStarter(HeaterBalanceCalibrator owner, bool referenceSide)
			{
				this.owner = owner;
				this.referenceSide = referenceSide;
			}

			public void execute()
			{
				bool cti = true;
				owner.uToPExecutor = new IntegralUtoPExecutor(owner.server, owner.indexCalorimeter, this.referenceSide, false, false, cti, owner.calibrationLog);
				// The executor shares the server lock with this calibrator.
				owner.uToPExecutor.SyncRoot = owner.SyncRoot;
				owner.uToPExecutor.Start();
			}
		}

		private class ExecutorDoneCond : Sequencer.Condition
		{
			HeaterBalanceCalibrator owner;
			internal ExecutorDoneCond(HeaterBalanceCalibrator owner)
			{
				this.owner = owner;
			}
			public void initialize()
			{
			}
			public bool isSatisfied()
			{
				// Called by the sequencer until it returns true. It records the result once and
				// clears the executor so the next starter creates a new one.
				if(owner.uToPExecutor.IsActive == false)
				{
					UtoPTrainerBase.CalibrationResults res = owner.uToPExecutor.Results;
					owner.singleResultsVec.Add(res);
					owner.uToPExecutor = null;
					return true;
				}
				return false;
			}
		
			public double ApproximateRemainingDuration(bool isInitialized)
			{
				if(isInitialized)
				{
					// Once initialized, the estimate reads the live executor.
					return owner.uToPExecutor.ApproxRemainingDuration;
				}
				else
				{
					return IntegralUtoPExecutor.ApproxTotalDuration;
				}
			}
		}

		private class Done : Sequencer.Action
		{
			HeaterBalanceCalibrator owner;
			internal Done(HeaterBalanceCalibrator owner)
			{
				this.owner = owner;
			}
			public void execute()
			{
				// Runs inside sequencer.poll. After this call the raw handler is detached, so the
				// trailing end_wait is never polled.
				owner.CalibrationDone();
			}
		}
	}
}
