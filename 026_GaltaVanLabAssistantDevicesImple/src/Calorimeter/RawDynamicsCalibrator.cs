/*
 * Runs a timed calibration of the calorimeter's dynamic model, and optionally of gain, offset and
 * the low-gain AD offset. Start puts overrides on the server and builds a Sequencer of waits and
 * actions that steps test power from 0 to full, then half, then back to 0, opening a reject window
 * after each step. The lump Listener feeds every sample to the RawDynamicsTrainer and polls the
 * sequencer with the sample time. RPCListener feeds raw AD samples to the
 * GainSwitchOffsetCalculator inside the collection windows. CollectDone ends in CalibrationDone,
 * which stores the results and calls RestoreState; Stop aborts a run the same way.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	public class RawDynamicsCalibrator : ICalibrator
	{
		private static readonly bool Debug = false;

		/// <summary>
		/// Per-phase durations in seconds: QUICK is used when timeConstantsOnly is set and FULL
		/// otherwise. Each can be overridden from the tam3_calorimeter_raw_dynamics section read in
		/// the constructor.
		/// </summary>
		private double LENGTH_REJECT_QUICK = 10;
		private double LENGTH_REJECT_FULL = 10;
		private double LENGTH_INITIAL_BASELINE_QUICK = 10;
		private double LENGTH_INITIAL_BASELINE_FULL = 60;
		private double LENGTH_MAIN_1_QUICK = 180;
		private double LENGTH_MAIN_1_FULL = 600;
		private double LENGTH_MAIN_2_QUICK = 120;
		private double LENGTH_MAIN_2_FULL = 360;
		private double LENGTH_FINAL_BASELINE_QUICK = 360;
		private double LENGTH_FINAL_BASELINE_FULL = 720;
		private double outputScale = 2e-4; // 1 mW/Gain (500 µW nominal is ok, diff not abs!)

		/// <summary>
		/// These four are static, so an ini override read by any constructor changes them for every
		/// instance created afterwards.
		/// </summary>
		private static double InitialGainSwitchBaselineDurationQuick = Debug ? 30 : 120;	// the backup cylinder seems to work after 30 secs, but maybe not to full precision yet (ok; tested)
		private static double InitialGainSwitchBaselineDurationFull = Debug ? 30 : 120;
		private static double GainChangeWaitDurationQuick = Debug ? 10 : 60;
		private static double GainChangeWaitDurationFull = Debug ? 10 : 60;

		/// <summary>
		/// Waits before the first action and after CollectDone; both stay 0 unless calibration.ini
		/// sets them.
		/// </summary>
		private double start_wait;
		private double end_wait;

		private CalorimeterSupervisorServer server;
		private CalibrationLog calibrationLog;
		private UserId idUser;
		private Guid guidResults = Guid.Empty;
		private RawDynamicsTrainer trainer;
		private GainSwitchOffsetCalculator gainSwitchOffsetCalculator;

		private Sequencer sequencer = new Sequencer();

		private Listener listener;
		private RPCListener rpcListener;
		/// <summary>
		/// Set only once Start has fully set up a run, and cleared by Stop and by CalibrationDone;
		/// Start ignores calls while it is true.
		/// </summary>
		private bool isCalibrating;
		/// <summary>
		/// Raised by every PowerSetter and cleared by StopReject or BeginCollect; it is passed with
		/// each sample to the trainer.
		/// </summary>
		private bool reject;
		private AbsTime timeCalibrationStarted;
		private bool timeConstantsOnly;
		private bool calibrateGainSwitchOffset;
		private bool doCollectGainSwitchData;
		/// <summary>
		/// Written by GainSetter and read by RPCListener to tag each raw AD sample with the gain it
		/// was taken at.
		/// </summary>
		private bool currentGainHi;

		internal RawDynamicsCalibrator(
			CalorimeterSupervisorServer server,
			UserId idUser,
			CalibrationLog calibrationLog)
		{
			this.server = server;
			this.idUser = idUser;
			this.calibrationLog = calibrationLog;
			if (calibrationLog != null)
				calibrationLog.addComment("TAM3.Calorimeter.RawDynamicsCalibrator called");

			// Each key is optional, and a null result keeps the default. Any exception, such as a
			// missing file, is only logged, so construction continues with whatever values were
			// already read.
			try
			{
				IniFile iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
				if (iniFile != null)
				{
					if (calibrationLog != null)
						calibrationLog.addComment("TAM3.Calorimeter.RawDynamicsCalibrator overriding defaults using " +
							"calibration.ini file");

					double? x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "start_wait",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						start_wait = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "end_wait",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						end_wait = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "gain_change_wait_duration_quick",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						GainChangeWaitDurationQuick = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "gain_change_wait_duration_full",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						GainChangeWaitDurationFull = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "initial_gain_switch_baseline_duration_quick",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						InitialGainSwitchBaselineDurationQuick = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "initial_gain_switch_baseline_duration_full",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						InitialGainSwitchBaselineDurationFull = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_reject_quick",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_REJECT_QUICK = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_reject_full",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_REJECT_FULL = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_initial_baseline_quick",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_INITIAL_BASELINE_QUICK = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_initial_baseline_full",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_INITIAL_BASELINE_FULL = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_main_1_quick",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_MAIN_1_QUICK = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_main_1_full",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_MAIN_1_FULL = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_main_2_quick",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_MAIN_2_QUICK = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_main_2_full",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_MAIN_2_FULL = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_final_baseline_quick",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_FINAL_BASELINE_QUICK = (double) x;

					x = iniFile.ReadDoubleAndConvert(
						"tam3_calorimeter_raw_dynamics", "length_final_baseline_full",
						IniFile.TimeUnits.Seconds);
					if (x != null)
						LENGTH_FINAL_BASELINE_FULL = (double) x;
				}
			}
			catch (Exception e)
			{
				if (calibrationLog != null) calibrationLog.addComment(e.Message);
			}

			// The listeners are created here but registered with the server only in Start.
			gainSwitchOffsetCalculator = new GainSwitchOffsetCalculator(
				server, true, calibrationLog);
			listener = new Listener(this);
			rpcListener = new RPCListener(this);
		}

		private void RestoreState()
		{
			// Zeroes the test power with the same arguments PowerSetter uses for 0, then removes
			// each override and inhibit that Start added.
			server.calorimeterRPC.Calibrate(0, 1);
			server.sendHeatflowCorrectionData();
			server.removeGainOverride(this);
			server.RemoveHeaterGainOverride(this);
			server.RemoveADResendInhibit(this);
			server.UpdateDynamicModel();
			server.RemoveRegulationResendInhibit(this);
		}

		public void Start(bool timeConstantsOnly, bool calibrateGainSwitchOffset)
		{
			DataSet calorimeterData = server.device.CalData;

			lock (server.SyncRoot)
			{
				// A second Start during a run returns silently, without changing the running
				// sequence or its options.
				if (isCalibrating)
					return;

				// The trainer is rebuilt for each new run, after the isCalibrating check, so a call
				// made during a run leaves the collecting trainer in place.
				double tau = calorimeterData.getRawFloat("persistentData.publicData.filterData.rawCorrDiffTimeconstant");
				trainer = new RawDynamicsTrainer(tau);
				doTrain = false;
				solveEnabled = false;

				this.timeConstantsOnly = timeConstantsOnly;
				this.calibrateGainSwitchOffset = calibrateGainSwitchOffset;

				// stats
				timeCalibrationStarted = AbsTime.Now;

				try
				{
					bool hiGain = true; // we reset gain to what it is now at the end, anyway

					server.addGainOverride(this, hiGain);
					server.AddHeaterGainOverride(this, true);
					server.AddRegulationResendInhibit(this);	// technically not necessary since we also update offset
					server.AddADResendInhibit(this);			// need this, it seems!

					try
					{
						// A failure to set the heatflow correction is ignored, and the run
						// continues.
						server.calorimeterRPC.SetHeatflowCorrection(1, 0);
					}
					catch (RPCException)
					{
					}

					// To be totally safe turn off external heat element and set safety mode so no screwups!
					server.CacheSetRegulationHeater(HeaterId.None, HeaterId.None, HeaterId.None, 0);

					// Each power change is followed by a 3·tau reject window; with tau 20, that
					// wait is 60 before StopReject runs.
					double tauPower = 3 * tau;	// very safe duration but wait vs quickness?

					// The sequencer is rebuilt for each run, so steps left from an earlier or
					// aborted run are dropped. In quick mode without gain switching and with tau
					// 20, the total is 10+10+60+180+60+5+115+60+360 = 860 s, plus start_wait and
					// end_wait.
					sequencer = new Sequencer();
					sequencer.addWait(start_wait);
					sequencer.addAction(new PowerSetter(this, 0));
					if (calibrateGainSwitchOffset)
					{
						// this only calibrates the BackupAD (if in User fix mode) anyway
						sequencer.addAction(new GainSetter(this, !hiGain));
						// The first switch to low gain waits 10 s longer than the later switch
						// back: quick mode gives 70 s here and 60 s at the return to high gain.
						sequencer.addWait(10 + (timeConstantsOnly ?
							GainChangeWaitDurationQuick : GainChangeWaitDurationFull));
						// NOTE that here we use an existing record of the last full calibration
						// here, so there is a danger if lo gain has drifted a lot in that time...
						// (Not often used I think so we accept this risk!)
						sequencer.addAction(new ActionHandler(BeginCollectGainSwitchOffset));
						sequencer.addWait(timeConstantsOnly ?
							InitialGainSwitchBaselineDurationQuick :
							InitialGainSwitchBaselineDurationFull);
						sequencer.addAction(new ActionHandler(EndCollectGainSwitchOffset));
						sequencer.addAction(new GainSetter(this, hiGain));
						sequencer.addWait(timeConstantsOnly ?
							GainChangeWaitDurationQuick : GainChangeWaitDurationFull);
					}
					sequencer.addWait(timeConstantsOnly ? LENGTH_REJECT_QUICK : LENGTH_REJECT_FULL);
					if (calibrateGainSwitchOffset)
					{
						// A second collection window, at high gain, overlaps the initial baseline,
						// so the calculator gets samples at both gains; the window is closed
						// before the first power step.
						sequencer.addAction(new ActionHandler(BeginCollectGainSwitchOffset));
					}
					// Training starts only here, after the reject wait, so samples from setup and
					// gain switching never reach the trainer.
					sequencer.addAction(new ActionHandler(BeginCollect));
					sequencer.addWait(timeConstantsOnly ? LENGTH_INITIAL_BASELINE_QUICK : LENGTH_INITIAL_BASELINE_FULL);
					if (calibrateGainSwitchOffset)
					{
						sequencer.addAction(new ActionHandler(EndCollectGainSwitchOffset));
					}
					// Each PowerSetter raises reject; the trainer still receives samples during
					// the following tauPower wait, flagged, until StopReject clears the flag.
					sequencer.addAction(new PowerSetter(this, outputScale));
					sequencer.addWait(tauPower);	// (Just in case - very long)
					sequencer.addAction(new ActionHandler(StopReject));
					sequencer.addWait(timeConstantsOnly ? LENGTH_MAIN_1_QUICK: LENGTH_MAIN_1_FULL);

					sequencer.addAction(new PowerSetter(this, outputScale * 0.5));
					sequencer.addWait(tauPower);
					sequencer.addAction(new ActionHandler(StopReject));
					sequencer.addWait(5);
					// From here the listener re-solves the time constants as data arrives; the 5 s
					// wait before this step and the wait after it add up to LENGTH_MAIN_2.
					sequencer.addAction(new ActionHandler(EnableSolve));
					sequencer.addWait((timeConstantsOnly ? LENGTH_MAIN_2_QUICK : LENGTH_MAIN_2_FULL) - 5);
					sequencer.addAction(new PowerSetter(this, 0));
					sequencer.addWait(tauPower);
					sequencer.addAction(new ActionHandler(StopReject));
					sequencer.addWait(timeConstantsOnly ? LENGTH_FINAL_BASELINE_QUICK : LENGTH_FINAL_BASELINE_FULL);
					sequencer.addAction(new ActionHandler(CollectDone));

					server.addCalibrationLumpListener(listener);
					server.calorimeterRPC.addListener(rpcListener);

					// Set only after the sequence is built and both listeners are registered, so a
					// failure before this line leaves Start callable again.
					isCalibrating = true;

					calorimeterData.setBoolean("volatileData.publicData.stateData.isCalibratingRawDyn", true);

					double now = server.getCurrentRelativeTime();
					server.onRawDynamicCalibrationStarted(now);

					server.device.DeviceImpl.ReportRawDynamicsCalibrationStarted(timeCalibrationStarted);

					// Appended after CollectDone, so end_wait follows the collection step in the
					// sequence.
					sequencer.addWait(end_wait);

					sequencer.initialize();
				}
				catch (DataSetException e)
				{
					// A DataSet failure is reported through Unexpected.exception and is not
					// rethrown.
					Unexpected.exception(e);
				}
				catch (RPCException)
				{
					// On an RPC failure the listeners and the flag are undone and the state is
					// restored. If restoring also fails over RPC, the overrides and inhibits are
					// removed directly, and the original exception is rethrown.
					server.removeCalibrationLumpListener(listener);
					server.calorimeterRPC.removeListener(rpcListener);
					isCalibrating = false;
					try
					{
						RestoreState();
					}
					catch (RPCException)
					{
						server.removeGainOverride(this);
						server.RemoveHeaterGainOverride(this);
						server.RemoveADResendInhibit(this);
						server.RemoveRegulationResendInhibit(this);
					}
					throw;
				}
			}
		}

		public void Stop()
		{
			lock (server.SyncRoot)
			{
				// Stop does nothing unless a run is active. RPC failures are swallowed, so Stop
				// returns normally even when the device cannot be reached; DataSet failures are
				// reported.
				if (isCalibrating)
				{
					server.removeCalibrationLumpListener(listener);
					server.calorimeterRPC.removeListener(rpcListener);
					isCalibrating = false;

					try
					{
						RestoreState();

						DataSet calorimeterData = server.device.calorimeterData;

						calorimeterData.setBoolean("volatileData.publicData.stateData.isCalibratingRawDyn", false);

						double now = server.getCurrentRelativeTime();

						server.device.DeviceImpl.ReportRawDynamicsCalibrationAborted(AbsTime.Now);
					}
					catch (DataSetException e)
					{
						Unexpected.exception(e);
					}
					catch (RPCException)
					{
					}
				}
			}
		}

		private void CalibrationDone()
		{
			// Reached through CollectDone at the end of the sequence, and held under the same lock
			// as Start and Stop.
			lock (server.SyncRoot)
			{
				DataSet calorimeterData = server.device.calorimeterData;

				server.removeCalibrationLumpListener(listener);
				server.calorimeterRPC.removeListener(rpcListener);

				// The gain switch offset is solved first, from the samples gathered in the
				// collection windows.
				if (calibrateGainSwitchOffset)
					gainSwitchOffsetCalculator.SolveAndSetLoGainADAdditionalOffset();

				bool restored = false;
				try
				{
					// A null result reports an action failure, but the run still restores state
					// and reports completion.
					TimeConstantTrainer.CalibrationResults res = trainer.GetTimeConstants();
					if (res != null)
					{
						DoubleEx temperature = DoubleUtilities.DoubleExFromDouble(server.getTemperature(AbsTime.Undefined));

						server.SetDynamicModel(res.firstOrderConstant, res.secondOrderConstant,
							idUser, guidResults, timeCalibrationStarted, temperature);

						// Gain and offset are written only in full mode; quick mode stores the
						// time constants alone.
						if (!timeConstantsOnly)
						{
							AbsTime now = AbsTime.Now;
							CalorimeterSupervisorServer.AdConstants x0 = server.getADConstants(now);
							// With adOffset 0.6 and uToP 1.1, dNow = 0.1·5.0·1.1/10000 = 5.5e-5,
							// which is subtracted from the trainer's offsetCorrection before it is
							// stored.
							double dNow = (x0.adOffset - 0.5) * CalorimeterDefs.twinAd_adSpan * x0.uToP / CalorimeterDefs.twinAd_hiGain;
							if (double.IsNaN(dNow))
								dNow = 0; // in case no results generated so far, eg not rel temp? (this happened)
							double hiOffsetCorrection = res.offsetCorrection - dNow;

							server.SetGainAndOffset(res.gainCorrection, hiOffsetCorrection, idUser, guidResults,
								CalorimeterGainCalibrationMethod.Advanced, true, timeCalibrationStarted, temperature);
						}
					}
					else
					{
						server.device.ActionFailure("Failed to calculate dynamic correction " +
							"time constants.");
					}

					RestoreState();
					// restored stops the catch from calling RestoreState a second time when a
					// later step throws.
					restored = true;

					calorimeterData.setBoolean("volatileData.publicData.stateData.isCalibratingRawDyn", false);

					double now2 = server.getCurrentRelativeTime();
					server.onRawDynamicCalibrationDone(now2);
					server.device.DeviceImpl.ReportRawDynamicsCalibrationDone(AbsTime.Now);
				}
				catch (Exception ex)
				{
					server.device.ActionFailure("Failed to calculate dynamic correction " +
						"time constants.", ex);
					Unexpected.exception(ex);
					if (!restored)
					{
						try
						{
							RestoreState();
						}
						catch (Exception)
						{
						}
					}
				}

				// Cleared whether the calibration succeeded or failed.
				isCalibrating = false;
			}
		}

		public bool IsActive
		{
			get
			{
				return isCalibrating;
			}
		}

		public double ApproxRemainingDuration
		{
			get
			{
				// Reads the current sequencer; before any Start, that is the empty one from the
				// field initializer.
				return sequencer.CalculateApproximateTimeLeft();
			}
		}

		private void BeginCollectGainSwitchOffset()
		{
			doCollectGainSwitchData = true;
		}

		private void EndCollectGainSwitchOffset()
		{
			doCollectGainSwitchData = false;
		}

		private void BeginCollect()
		{
			doTrain = true;
			reject = false;
		}

		private void StopReject()
		{
			reject = false;
		}

		private void EnableSolve()
		{
			solveEnabled = true;
		}

		private void CollectDone()
		{
			doTrain = false;
			CalibrationDone();
		}

		private class Listener : CalibrationLumpListener
		{
			private RawDynamicsCalibrator owner;

			internal Listener(RawDynamicsCalibrator owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Runs once per calibration lump, in this order: train on the sample, maybe re-solve,
			/// then poll the sequencer with the sample time. Because of that order, a flag changed
			/// by an action such as StopReject affects only later samples.
			/// </summary>
			public void input(double time, double output, double measured)
			{
				if (owner.doTrain)
				{
					owner.trainer.Input(time, output, measured, owner.reject);
				}
				// Re-solves only when the sample time has moved more than 1 since the last solve;
				// samples every 0.5 therefore solve on every third sample. Results go live through
				// SneakSetDynamicModel while training continues.
				if (owner.solveEnabled && Math.Abs(time - owner.timeLastSolve) > 1)
				{
					owner.timeLastSolve = time;

					TimeConstantTrainer.CalibrationResults res = owner.trainer.GetTimeConstants();
					if (res != null)
					{
						owner.server.SneakSetDynamicModel(res.firstOrderConstant, res.secondOrderConstant);
					}
				}
				if (owner.sequencer != null)
					owner.sequencer.poll(time);
			}
		}

		private double timeLastSolve;
		private bool solveEnabled;
		private double currentOutput;
		private bool doTrain;

		private class RPCListener : TAM3CalorimeterAdapter
		{
			private DoubleDelta deltaTimer = new DoubleDelta();
			private RawDynamicsCalibrator owner;

			internal RPCListener(RawDynamicsCalibrator owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Forwards raw AD values only inside gain-switch collection windows, tagged with the
			/// gain GainSetter last set; power and heat are ignored.
			/// </summary>
			public override void TwinRaw(double time, double ad, double power, double heat)
			{
				if (owner.doCollectGainSwitchData)
				{
					owner.gainSwitchOffsetCalculator.Input(time, ad, owner.currentGainHi);
				}
			}
		}

		private class PowerSetter : Sequencer.Action, Sequencer.ActionOrCondition
		{
			private RawDynamicsCalibrator owner;

			private double power;

			internal PowerSetter(RawDynamicsCalibrator owner, double power)
			{
				this.owner = owner;
				this.power = power;
			}

			/// <summary>
			/// reject and currentOutput are set before the RPC, so they change even if the RPC
			/// fails and its exception is swallowed.
			/// </summary>
			public void execute()
			{
				try
				{
					owner.reject = true;
					owner.currentOutput = power;
					double maxPowerError = (power != 0) ? 1e6 : 1;
					owner.server.calorimeterRPC.Calibrate(power, maxPowerError);
				}
				catch (RPCException)
				{
				}
			}
		}

		private class GainSetter : Sequencer.Action, Sequencer.ActionOrCondition
		{
			private RawDynamicsCalibrator owner;
			private bool hiGain;

			internal GainSetter(
				RawDynamicsCalibrator owner,
				bool hiGain)
			{
				this.owner = owner;
				this.hiGain = hiGain;
			}

			/// <summary>
			/// Re-adds the gain override with the new setting; currentGainHi then tags the raw
			/// samples that follow.
			/// </summary>
			public void execute()
			{
				owner.server.addGainOverride(owner, hiGain);
				owner.currentGainHi = hiGain;
			}
		}
	}
}
