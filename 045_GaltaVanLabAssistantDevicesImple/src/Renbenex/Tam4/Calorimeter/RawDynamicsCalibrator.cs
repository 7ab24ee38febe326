/*
 * Runs a timed raw-dynamics calibration of a TAM4 calorimeter: Start builds a Sequencer script of
 * waits and actions, adds gain and resend overrides on the server, and registers two listeners.
 * Listener.input receives each calibration sample, feeds it to the trainer while doTrain is set,
 * solves time constants once solving is enabled, and polls the sequencer, so the script only
 * advances as samples arrive. RPCListener passes raw AD readings to the gain switch offset
 * calculator while that collection flag is set. The flags shared by the listeners are set by the
 * script's actions. The last action, CollectDone, writes the results through CalibrationDone, and
 * Stop aborts. Both call RestoreState to undo the overrides, and Start, Stop and CalibrationDone
 * all run under server.SyncRoot.
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Calibrates TAM4 calorimeter raw dynamics.
	/// </summary>
	public class RawDynamicsCalibrator : ICalibrator
	{
		/// <summary>
		/// Receives calibration samples while registered with the server between Start and Stop or
		/// CalibrationDone.
		/// </summary>
		class Listener : CalibrationLumpListener 
		{
			private RawDynamicsCalibrator owner;

			internal Listener(RawDynamicsCalibrator owner) 
			{
				this.owner = owner;
			}

			/// <summary>
			/// Trains on the sample, updates the live dynamic model if due, then polls the
			/// sequencer. Because of that poll, every sequencer action and wait runs from inside
			/// this call.
			/// </summary>
			public void input(double time, double output, double measured)
			{
				if (owner.doTrain)
				{
					// The reject flag goes with each sample. PowerSetter sets it at each power
					// step, and StopReject clears it three time constants later.
					owner.trainer.Input(time, output, measured, owner.reject);
				}

				// Solve time consttants when enabled and there has been a change of at least 1 second
				if ((owner.solveEnabled) && (Math.Abs(time-owner.timeLastSolve) > 1))
				{
					// The solve time is recorded before solving. A null result still waits for
					// more than one second of sample time before the next attempt.
					owner.timeLastSolve = time;
					TimeConstantTrainer.CalibrationResults results = owner.trainer.GetTimeConstants();
					// The live update uses SneakSetDynamicModel with only the two constants. The
					// recorded model, with user, result id, start time and temperature, is written
					// once in CalibrationDone.
					if (results!=null)
					{
						// Set dynamic model.
						owner.server.SneakSetDynamicModel(results.firstOrderConstant, results.secondOrderConstant);
					}
				}
				// The field is copied to a local so that a null check and the poll see the same
				// sequencer.
				Sequencer s = owner.sequencer;
				if (s!=null) 
				{
					s.poll(time);
				}
			}
		}

		/// <summary>
		/// Receives raw twin readings from calorimeterRPC. Only the time and AD value are used, and
		/// only during gain switch offset collection.
		/// </summary>
		class RPCListener : TAM4CalorimeterAdapter 
		{
			private RawDynamicsCalibrator owner;
			private DoubleDelta deltaTimer = new DoubleDelta();

			internal RPCListener(RawDynamicsCalibrator owner) 
			{
				this.owner = owner;
			}

			public override void TwinRaw(double time, double ad, double power, double heat)
			{
				if (owner.doCollectGainSwitchData)
				{
					// currentGainHi is always set by a GainSetter before either
					// BeginCollectGainSwitchOffset step in the script, so each reading is tagged
					// with the gain that was actually forced.
					owner.gainSwitchOffsetCalculator.Input(time, ad, owner.currentGainHi);
				}
			}
		}
	
		#region Wait Setup

		/// <summary>
		/// Both default to 0 seconds unless calibration.ini supplies them. start_wait is the first
		/// step of the script, and end_wait runs after CollectDone.
		/// </summary>
		private double start_wait;
		private double end_wait;

		/// <summary>
		/// When set, the debug wait durations are used.
		/// </summary>
		private static readonly bool Debug = false;

		/// <summary>
		/// These four are static, so values read from calibration.ini change them for every later
		/// calibrator in the process. The LENGTH_ fields below are per instance.
		/// </summary>
		private static double InitialGainSwitchBaselineDurationQuick = Debug ? 30 : 120;
		private static double InitialGainSwitchBaselineDurationFull = Debug ? 30 : 120;
		private static double GainChangeWaitDurationQuick = Debug ? 10 : 60;
		private static double GainChangeWaitDurationFull = Debug ? 10 : 60;

		/// <summary>
		/// With Debug false, the quick/full lengths in seconds are: reject 10/10, initial baseline
		/// 10/60, main 1 180/600, main 2 120/360, final baseline 360/720.
		/// </summary>
		private double LENGTH_REJECT_QUICK = Debug ? 10 : 10;
		private double LENGTH_REJECT_FULL = Debug ? 10 : 10;

		private double LENGTH_INITIAL_BASELINE_QUICK = Debug ? 10 : 10;
		private double LENGTH_INITIAL_BASELINE_FULL = Debug ? 60 : 60;

		/// <summary>
		/// The products are integer arithmetic: 120 * 3 / 2 = 180 and 100 * 2 * 3 = 600.
		/// </summary>
		private double LENGTH_MAIN_1_QUICK = Debug ? 180 : 120 * 3 / 2;
		private double LENGTH_MAIN_1_FULL = Debug ? 600 : 100 * 2 * 3;

		private double LENGTH_MAIN_2_QUICK = Debug ? 120 : 60 * 2;
		private double LENGTH_MAIN_2_FULL = Debug ? 360 : 180 * 2;

		private double LENGTH_FINAL_BASELINE_QUICK = Debug ? 360 : 120 * 3;
		private double LENGTH_FINAL_BASELINE_FULL = Debug ? 720 : 360 * 2;

		#endregion Wait setup

		private CalorimeterSupervisorServer server;
		private CalibrationLog calibrationLog;
		private UserId idUser;

		private RawDynamicsTrainer trainer;
		private GainSwitchOffsetCalculator gainSwitchOffsetCalculator;

		/// <summary>
		/// Heater power for the first step. The script steps the power 0 → 0.0002 → 0.0001 → 0.
		/// </summary>
		private double outputScale = 0.0002;
		private Guid guidResults = Guid.Empty;
		private Sequencer sequencer = new Sequencer();
		private Listener listener;
		private RPCListener rpcListener;

		private bool isCalibrating = false;
		/// <summary>
		/// Passed to the trainer with every sample. It is true from each power step until the
		/// matching StopReject, and cleared at BeginCollect.
		/// </summary>
		private bool reject = false;
		private AbsTime timeCalibrationStarted;
		private bool timeConstantsOnly = false;
		private bool calibrateGainSwitchOffset = false;
		private bool doCollectGainSwitchData = false;
		/// <summary>
		/// The gain last forced by a GainSetter. It is read by RPCListener.
		/// </summary>
		private bool currentGainHi;

		/// <summary>
		/// No samples are trained before BeginCollect, which comes after the reject period, and
		/// none after CollectDone.
		/// </summary>
		private bool doTrain = false;
		private double currentOutput = 0.0;

		/// <summary>
		/// Set by EnableSolve five seconds into the second power level, and never cleared in the
		/// shown code. Stop and Start start with a new trainer.
		/// </summary>
		private bool solveEnabled = false;
		private double timeLastSolve = 0.0;

		/// <summary>
		/// Reads optional overrides from calibration.ini. Keys that are missing keep their
		/// defaults. Any exception, such as a missing file, is written to the calibration log, and
		/// values read before the failure stay in effect.
		/// </summary>
		internal RawDynamicsCalibrator(CalorimeterSupervisorServer server, UserId idUser, CalibrationLog calibrationLog) 
		{
			this.server = server;
			this.idUser = idUser;
			this.calibrationLog = calibrationLog;

			if (calibrationLog != null)
			{
				calibrationLog.addComment("TAM4.Calorimeter.RawDynamicsCalibrator called");
			}

			IniFile iniFile;
			try 
			{
				// Each key is read from section tam4_calorimeter_raw_dynamics and converted to
				// seconds.
				iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
				if (iniFile!=null) 
				{
					if (calibrationLog != null)
					{
						calibrationLog.addComment("TAM4.Calorimeter.RawDynamicsCalibrator overriding defaults using calibration.ini file");
					}

					double? dnull;

					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "start_wait", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						start_wait = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "end_wait", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						end_wait = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "gain_change_wait_duration_quick", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						RawDynamicsCalibrator.GainChangeWaitDurationQuick = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "gain_change_wait_duration_full", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						RawDynamicsCalibrator.GainChangeWaitDurationFull = dnull.Value;
					}

					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "initial_gain_switch_baseline_duration_quick", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						RawDynamicsCalibrator.InitialGainSwitchBaselineDurationQuick = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "initial_gain_switch_baseline_duration_full", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						RawDynamicsCalibrator.InitialGainSwitchBaselineDurationFull = dnull.Value;
					}

					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_reject_quick", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_REJECT_QUICK = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_reject_full", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_REJECT_FULL = dnull.Value;
					}

					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_initial_baseline_quick", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_INITIAL_BASELINE_QUICK = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_initial_baseline_full", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_INITIAL_BASELINE_FULL = dnull.Value;
					}

					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_main_1_quick", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_MAIN_1_QUICK = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_main_1_full", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_MAIN_1_FULL = dnull.Value;
					}

					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_main_2_quick", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_MAIN_2_QUICK = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_main_2_full", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_MAIN_2_FULL = dnull.Value;
					}

					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_final_baseline_quick", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_FINAL_BASELINE_QUICK = dnull.Value;
					}
					dnull = iniFile.ReadDoubleAndConvert("tam4_calorimeter_raw_dynamics", "length_final_baseline_full", IniFile.TimeUnits.Seconds);
					if (dnull.HasValue)
					{
						LENGTH_FINAL_BASELINE_FULL = dnull.Value;
					}
				}
			}
			catch (Exception e) 
			{
				if (calibrationLog != null)
				{
					calibrationLog.addComment(e.Message);
				}
			}

			// Created once per calibrator and shared by every run of Start. Both listeners keep
			// this instance as their owner.
			gainSwitchOffsetCalculator = new GainSwitchOffsetCalculator(server, true, calibrationLog);

			listener = new Listener(this);
			rpcListener = new RPCListener(this);
		}

		/// <summary>
		/// Undoes what Start set: zero calibration power with linearization 1.0, resent heatflow
		/// correction data, removal of the four overrides keyed on this instance, and a refreshed
		/// dynamic model. Any of these RPC calls may throw RPCException, so callers catch it.
		/// </summary>
		private void RestoreState() 
		{
			server.calorimeterRPC.Calibrate(0, 1.0);
			server.sendHeatflowCorrectionData();
			server.removeGainOverride(this);
			server.RemoveHeaterGainOverride(this);
			server.RemoveADResendInhibit(this);
			server.UpdateDynamicModel();
			server.RemoveRegulationResendInhibit(this);
		}

		#region Calibration Process Steps

		/// <summary>
		/// Starts the calibration sequence:
		/// . Wait start_wait seconds and set the power output to 0.
		/// . If the gain switch offset is calibrated, switch to low gain, wait, collect
		///   gain switch offset data, switch back to high gain and wait again.
		/// . Wait the reject period, then begin collecting data (and gain switch offset data)
		///   for the initial baseline.
		/// . Set the output power to outputScale, wait three time constants, stop rejecting
		///   and wait LENGTH_MAIN_1 seconds.
		/// . Set the output power to outputScale * 0.5, wait three time constants, stop rejecting,
		///   wait 5 seconds, enable solving and wait the rest of LENGTH_MAIN_2 seconds.
		/// . Set the output power to 0, wait three time constants, stop rejecting and wait
		///   LENGTH_FINAL_BASELINE seconds.
		/// . Finish the calibration and wait end_wait seconds.
		/// </summary>
		public void Start(bool timeConstantsOnly, bool calibrateGainSwitchOffset)
		{
			// Builds the script and registers the listeners under the server lock, so the sequence
			// can't be polled before it is complete and initialized.
			DataSet calData = server.device.CalData;

			TrackedMonitorLock sync = server.SyncRoot.Lock();
			try 
			{
				// A second Start while a run is active returns here and leaves the running
				// sequence and its trainer unchanged.
				if (isCalibrating) 
				{
					return;
				}

				// The stored time constant sets the length of every rejection period. The trainer
				// is created from it, so each Start trains from empty.
				double tau = calData.getRawFloat("persistentData.publicData.filterData.rawCorrDiffTimeconstant");
				trainer = new RawDynamicsTrainer(tau);
				doTrain = false;
				solveEnabled = false;

				this.timeConstantsOnly = timeConstantsOnly;
				this.calibrateGainSwitchOffset = calibrateGainSwitchOffset;
				timeCalibrationStarted = AbsTime.Now;
                
				try 
				{
					bool STARTING_WITH_HI = true;
					// Every override is keyed on this instance so that RestoreState, or the
					// cleanup below, can remove exactly these.
					server.addGainOverride(this, STARTING_WITH_HI);
					server.AddHeaterGainOverride(this, true);
					server.AddRegulationResendInhibit(this);
					server.AddADResendInhibit(this);

					try 
					{
						// If setting the heatflow correction to 1.0 and 0.0 fails, the calibration
						// still goes ahead.
						server.calorimeterRPC.SetHeatflowCorrection(1.0, 0.0);
					} 
					catch (RPCException) 
					{
						// Ignore. Keep going.
					}

					// The regulation heater is cached in mode None with all settings zero, so it
					// is not regulating while the calibration power steps run.
					server.CacheSetRegulationHeater((HeaterId)RegulationControlMode.None, 0, 0, 0.0);

					// Each power step is followed by three time constants of rejection. For
					// example, tau = 20 s gives 60 s.
					double periodScaled = 3 * tau;

					sequencer = new Sequencer();

					sequencer.addWait(start_wait);

					// Changes to power output and gain are done without waiting so 
					// the accelleration of ramping up is at the temp sensor rather than
					// at the heaters.
					sequencer.addAction(new PowerSetter(this, 0.0));

					if (calibrateGainSwitchOffset)
					{
						sequencer.addAction(new GainSetter(this, !STARTING_WITH_HI));
						// The first gain wait is 10 s longer. With the defaults that is 70 s in
						// low gain before 120 s of collection, then high gain and another 60 s
						// wait.
						sequencer.addWait(10 + (timeConstantsOnly ? GainChangeWaitDurationQuick : GainChangeWaitDurationFull));
						sequencer.addAction(new ActionHandler(BeginCollectGainSwitchOffset));
						sequencer.addWait(timeConstantsOnly ? InitialGainSwitchBaselineDurationQuick : InitialGainSwitchBaselineDurationFull);
						sequencer.addAction(new ActionHandler(EndCollectGainSwitchOffset));
						sequencer.addAction(new GainSetter(this, STARTING_WITH_HI));
						sequencer.addWait(timeConstantsOnly ? GainChangeWaitDurationQuick : GainChangeWaitDurationFull);
					}

					// With defaults and no gain switch, a quick run lasts start_wait + 10 + 10 +
					// 180 + 120 + 360 + 9·tau + end_wait. For tau = 20 that is 860 s plus the two
					// configurable waits. A full run is 1750 + 9·tau.
					sequencer.addWait(timeConstantsOnly ? LENGTH_REJECT_QUICK : LENGTH_REJECT_FULL);

					if (calibrateGainSwitchOffset)
					{
						// Offset data is collected a second time, in high gain, over the same span
						// as the initial baseline.
						sequencer.addAction(new ActionHandler(BeginCollectGainSwitchOffset));
					}

					sequencer.addAction(new ActionHandler(BeginCollect));
					sequencer.addWait(timeConstantsOnly ? LENGTH_INITIAL_BASELINE_QUICK : LENGTH_INITIAL_BASELINE_FULL);

					if (calibrateGainSwitchOffset)
					{
						sequencer.addAction(new ActionHandler(EndCollectGainSwitchOffset));
					}

					// PowerSetter sets reject again, so samples are rejected until StopReject. The
					// length of each main period counts from StopReject.
					sequencer.addAction(new PowerSetter(this, outputScale));
					sequencer.addWait(periodScaled);
					sequencer.addAction(new ActionHandler(StopReject));
					sequencer.addWait(timeConstantsOnly ? LENGTH_MAIN_1_QUICK : LENGTH_MAIN_1_FULL);

					sequencer.addAction(new PowerSetter(this, outputScale * 0.5));
					sequencer.addWait(periodScaled);
					sequencer.addAction(new ActionHandler(StopReject));
					sequencer.addWait(5);
					sequencer.addAction(new ActionHandler(EnableSolve));
					// The five seconds before EnableSolve count toward LENGTH_MAIN_2. With the
					// quick default of 120, this wait is 115.
					sequencer.addWait((timeConstantsOnly ? LENGTH_MAIN_2_QUICK : LENGTH_MAIN_2_FULL) - 5);
					sequencer.addAction(new PowerSetter(this, 0));
					sequencer.addWait(periodScaled);
					sequencer.addAction(new ActionHandler(StopReject));
					sequencer.addWait(timeConstantsOnly ? LENGTH_FINAL_BASELINE_QUICK : LENGTH_FINAL_BASELINE_FULL);

					sequencer.addAction(new ActionHandler(CollectDone));

					// Samples start flowing only after the whole script is queued and
					// isCalibrating is set.
					server.addCalibrationLumpListener(listener);
					server.calorimeterRPC.addListener(rpcListener);
					isCalibrating = true;

					calData.setBoolean("volatileData.publicData.stateData.isCalibratingRawDyn", true);

					double now = server.getCurrentRelativeTime();
					server.onRawDynamicCalibrationStarted(now);
					server.device.DeviceImpl.ReportRawDynamicsCalibrationStarted(timeCalibrationStarted);

					// Appended after CollectDone, so this wait runs after the results have been
					// written.
					sequencer.addWait(end_wait);

					// Must come after every addWait and addAction.
					sequencer.initialize();
				} 

				catch (DataSetException e) 
				{
					// A DataSetException goes to Unexpected.exception, without the listener and
					// override cleanup of the RPC branch below.
					Unexpected.exception(e);
				}
				catch (RPCException) 
				{
					// Unregisters first, so that no sample reaches a half-built run before the
					// restore.
					server.removeCalibrationLumpListener(listener);
					server.calorimeterRPC.removeListener(rpcListener);
					isCalibrating = false;
					try
					{
						RestoreState();
					}
					catch (RPCException)
					{
						// If RestoreState itself fails, the overrides are still removed one by
						// one, so none outlive the failed Start.
						server.removeGainOverride(this);
						server.RemoveHeaterGainOverride(this);
						server.RemoveADResendInhibit(this);
						server.RemoveRegulationResendInhibit(this);
					}
					// The original RPCException is rethrown to the caller after the cleanup.
					throw;
				}
			}
			finally 
			{
				sync.Dispose();
			}
		}

		public void Stop()
		{
			DataSet deviceData;
			TrackedMonitorLock sync = server.SyncRoot.Lock();
			try 
			{
				// Does nothing when no run is active, so repeated Stop calls, or a Stop after
				// CalibrationDone, are harmless.
				if (isCalibrating) 
				{
					server.removeCalibrationLumpListener(listener);
					server.calorimeterRPC.removeListener(rpcListener);
					isCalibrating = false;
					try 
					{
						// If RestoreState throws RPCException, the state flag and the abort
						// notifications below are skipped and the exception is swallowed.
						RestoreState();
						deviceData = server.device.calorimeterData;
						deviceData.setBoolean("volatileData.publicData.stateData.isCalibratingRawDyn", false);
						double now = server.getCurrentRelativeTime();
						server.onRawDynamicCalibrationAborted(now);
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
			finally 
			{
				sync.Dispose();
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
				// Before any Start this reads the empty Sequencer from the field initializer.
				return sequencer.CalculateApproximateTimeLeft();
			}
		}

		/// <summary>
		/// Runs from the sequencer's CollectDone action. It writes the time constants and, unless
		/// timeConstantsOnly is set, the gain and offset. It then restores state and reports
		/// completion. isCalibrating is cleared whether or not this succeeds.
		/// </summary>
		private void CalibrationDone() 
		{
			DataSet deviceData;
			TrackedMonitorLock sync = server.SyncRoot.Lock();
			try 
			{
				deviceData = server.device.calorimeterData;
				server.removeCalibrationLumpListener(listener);
				server.calorimeterRPC.removeListener(rpcListener);

				if (calibrateGainSwitchOffset)
				{
					// The gain switch offset is solved after the listeners are removed, so no
					// further AD readings reach the calculator.
					this.gainSwitchOffsetCalculator.SolveAndSetLoGainADAdditionalOffset();
				}

				bool restored = false;
				try 
				{
					TimeConstantTrainer.CalibrationResults results = trainer.GetTimeConstants();
					if (results!=null)
					{
						DoubleEx tempForCalibrationRecord = DoubleUtilities.DoubleExFromDouble(server.getTemperature(AbsTime.Undefined));
						// The temperature recorded with the results is read with
						// AbsTime.Undefined.
						server.SetDynamicModel(results.firstOrderConstant, results.secondOrderConstant, idUser, guidResults, timeCalibrationStarted, tempForCalibrationRecord);

						if (!timeConstantsOnly)
						{
							AbsTime readTime = AbsTime.Now;
							CalorimeterSupervisorServer.AdConstants adConstants = server.getADConstants(readTime);

							// effecitive measured offset is ((AD_MEASURED +/-) - 0.5) 
							// *(5 V) * (uW/V)(~19.987 or 20) 
							// / (LoGain (16 gArb/V) HiGain (8 gArb/V))
							//
							// which, to be in uV instead of V simplifies to:
							// uVeff = (AD_MEASURED - 0.5)*5 V/uV * uW/V / gain/1e6
							//       = (AD_MEASURED - 0.5)*5 * uW/gain
							//       = (AD_MEASURED - 0.5)*5 * (1/uTopLevel) / 10000
							// which 20/((8,16) 1e6) or (1.25,2.5)/1e6
							double measuredOffsetMeasureTimeWithAD = (adConstants.adOffset - 0.5) *5 * adConstants.uToP/10000.0;
							// A NaN from either AD constant gives a measured offset of zero, so
							// the offset correction is used unchanged.
							if (double.IsNaN(measuredOffsetMeasureTimeWithAD))
							{
								measuredOffsetMeasureTimeWithAD = 0.0;
							}

							// For example, adOffset 0.5002 and uToP 2.0 give (0.0002·5·2)/10000 =
							// 2e-7, so additionalOffset = offsetCorrection − 2e-7.
							double additionalOffset = results.offsetCorrection -
								measuredOffsetMeasureTimeWithAD;	// Compute result offset 
								// NOTE: Version 1.0 dynamic correction equation uses only this result
								// (and optionally, if computed, hi/lo gain offsets) to compute output
								// so NO modification or subtraction of eithr hi/lo gain offsets is
								// performed at runtime.

							server.SetGainAndOffset( 
								results.gainCorrection,
								additionalOffset,
								idUser, 
								guidResults,
								CalorimeterGainCalibrationMethod.CalibEqsRaw, 
								true, 
								timeCalibrationStarted, 
								tempForCalibrationRecord);
						}
					}
					else
					{
						server.device.ActionFailure("Failed to calculate dynamic correction time constants.");
					}

					// This also runs when the solve returned null. In that case only the failure
					// is reported, and the run is still marked done.
					RestoreState();
					restored = true;
					deviceData.setBoolean("volatileData.publicData.stateData.isCalibratingRawDyn", false);
					double now = server.getCurrentRelativeTime();
					server.onRawDynamicCalibrationDone(now);
					server.device.DeviceImpl.ReportRawDynamicsCalibrationDone(AbsTime.Now);
				} 
				catch (Exception e) 
				{
					server.device.ActionFailure("Failed to calculate dynamic correction time constants.", e);
					Unexpected.exception(e);
					// restored keeps RestoreState from running twice when a later step fails.
					// Errors in this second attempt are ignored.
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

				isCalibrating = false;
			}
			finally 
			{
				sync.Dispose();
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
			// Collection starts with reject cleared, so baseline samples count at once.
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
			// Training stops before CalibrationDone reads the time constants.
			doTrain = false;
			CalibrationDone();
		}
		#endregion  // Calibration Process Steps

		#region Sequencer Actions

		/// <summary>
		/// Sets calibration heater power through calorimeterRPC as one scripted step.
		/// </summary>
		class PowerSetter : Sequencer.Action 
		{
			RawDynamicsCalibrator owner;
			private double power;

			internal PowerSetter(RawDynamicsCalibrator owner, double power)
			{
				this.owner = owner;
				this.power = power;
			}

			public void execute() 
			{
				try 
				{
					// Each power step starts a rejection period. The script clears it with
					// StopReject after periodScaled.
					owner.reject = true;	// note: true for stopping the submit, too!
					owner.currentOutput = power;
					// Non-zero power uses linearization 1e6. Zero power uses 1.0, the same value
					// RestoreState sends.
					double linearization = (power != 0.0) ? 1e6 : 1.0;
					owner.server.calorimeterRPC.Calibrate(power, linearization);
				} 
				catch (RPCException e) 
				{
					// A power step that did not happen would spoil the results, so the
					// calibration stops.
					owner.server.device.ActionFailure("Failed to set heater power for calibration of dynamic correction time constants.", e);
					owner.Stop();
				}
			}
		}

		/// <summary>
		/// Forces high or low gain through an override keyed on the calibrator, and records the
		/// gain for RPCListener.
		/// </summary>
		class GainSetter : Sequencer.Action 
		{
			#region Data Members
			RawDynamicsCalibrator owner;
			private bool hiGain;
			#endregion

			#region Constructors
			internal GainSetter(RawDynamicsCalibrator owner, bool hiGain)
			{
				this.owner = owner;
				this.hiGain = hiGain;
			}
			#endregion

			#region Implementation of Sequencer.Action
			public void execute() 
			{
				// A calibration stopped by a failed power step in the same poll adds no override
				// that nothing would remove.
				if (!owner.isCalibrating)
					return;
				owner.server.addGainOverride(owner, hiGain);
				// Set only after the override call returns, so readings are tagged with the gain
				// that was requested.
				owner.currentGainHi = hiGain;
			}
			#endregion
		}

		#endregion
	}
}
