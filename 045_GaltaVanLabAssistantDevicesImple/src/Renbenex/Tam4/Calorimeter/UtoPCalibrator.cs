/*
 * Runs a dynamic calibration of a calorimeter's signal-to-power factor. It holds the calibration
 * output at zero, then at a step power, then at zero again, and feeds each raw sample into a
 * UtoPTrainer. Start configures the server under its lock and builds a Sequencer of waits, actions
 * and conditions. The Listener receives TwinRaw callbacks, trains while doTrain is set, and polls
 * the sequencer with each sample time, which is what advances the steps. When the Done action
 * runs, CalibrationDone solves the trainer, writes or adjusts the gain coefficients and restores
 * server state. Stop restores state the same way without solving.
 */
using System;
using System.Diagnostics;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
    public class UtoPCalibrator : ICalibrator
    {
		private const bool USE_EXPONENTIAL_TERM = false;

		/// <summary>
		/// In tweak mode the calibration power is raised by 20% before it is compared with the
		/// offset limit. A power within 20% of that limit therefore already forces low gain.
		/// </summary>
		private const double GainMargin = 0.2;

		/// <summary>
		/// Step power in watts used when the calorimeter type is not Macro. Macro types get 0.01
		/// instead.
		/// </summary>
		private const double DefaultCalibrationPower = 0.0002;

		private const double DefaultCalibrationPowerMacroCal = 0.01;

		private static readonly bool Debug = false;

		/// <summary>
		/// These waits and the gain-switch durations below are static, and the constructor can
		/// overwrite them from the ini file. An override therefore stays in effect for every later
		/// instance in the process.
		/// </summary>
		private static double start_wait = Debug ? 0 : 0;
		private static double end_wait = Debug ? 0 : 0;

		/// <summary>
		/// Passed to the trainer as OutputChangeDuration. It is also added to the nominal time
		/// estimate of a collect phase that follows an output change.
		/// </summary>
		private static readonly double OUTPUT_CHANGE_WAIT_DURATION = Debug ? 60 : 3000;

		private static readonly double OUTPUT_CHANGE_WAIT_DURATION_EXTENDED = Debug ? 60 : 6000;

		/// <summary>
		/// Number of samples each Collect phase must count down. Only samples the trainer accepts
		/// are counted, and estimates assume one sample per second.
		/// </summary>
		private static readonly int NUM_REQUIRED_SAMPLES = Debug ? 60 : 360;

		private static readonly int NUM_REQUIRED_SAMPLES_EXTENDED = Debug ? 60 : 720;

		private static double InitialGainSwitchBaselineDuration = Debug ? 30: 120;
		private static double InitialGainSwitchBaselineDurationExtended = Debug ? 30 : 300;
		private static double GainChangeWaitDuration = Debug ? 10 : 60;
		private static double GainChangeWaitDurationExtended = Debug ? 10 : 120;

		private CalorimeterSupervisorServer server;
		private CalibrationLog calibrationLog;

		/// <summary>
		/// Chosen by calorimeter type in the constructor and replaceable through OutputPower. Start
		/// copies the current value into the step PowerSetter.
		/// </summary>
		private double calibrationPower = DefaultCalibrationPower;

		private bool tweak;
		private bool calibrateGainSwitchOffset;
		private bool extended;

		private UtoPTrainer trainer;
		private GainSwitchOffsetCalculator gainSwitchOffsetCalculator;

		private Listener listener;

		private bool isCalibrating = false;

		/// <summary>
		/// Last output set by a PowerSetter. The listener passes it with every sample so the
		/// trainer knows which output level the sample belongs to.
		/// </summary>
		private double currentOutput = 0; // Watts

		/// <summary>
		/// Flag telling if the listener should collect DA measurements
		/// and training the UtoPTrainer. This is used so that we can pause
		/// the training before we change outputs.
		/// This field is read and written in the RPC event thread
		/// without synchronizaiton.
		/// </summary>
		private bool doTrain = false;

		/// <summary>
		/// Set only by the Done action. Once it is true, ApproxRemainingDuration reports 0.
		/// </summary>
		private bool isDone = false;
		private int nRemainingSamples;

		private AbsTime timeCalibrationStarted;
		private bool hiGain;
		/// <summary>
		/// Divisor that turns raw ad readings into T. It is 1e4 at high gain or the stored
		/// loGainData gain otherwise.
		/// </summary>
		private double gain;

		private UserId idUser = UserId.Empty;
		private Guid guidResults = Guid.Empty;

		// Used by sequencer
		private bool doCollectGainSwitchData = false;
		/// <summary>
		/// Gain currently applied. Each gain-switch sample is tagged with it, so GainSetter must
		/// update it whenever it changes the gain.
		/// </summary>
		private bool currentGainHi = true;
		/// <summary>
		/// Estimated finish of the current collect phase. It is only meaningful while
		/// hasEstTimeCollectDone is true.
		/// </summary>
		private AbsTime estTimeCollectDone;
		private bool hasEstTimeCollectDone = false;

		/// <summary>
		/// Initialized so that ApproxRemainingDuration and the listener never see null before Start
		/// replaces it with a fresh sequence.
		/// </summary>
		private Sequencer sequencer = new Sequencer();

		internal UtoPCalibrator(CalorimeterSupervisorServer server, bool extended,
			UserId idUser, CalibrationLog calibrationLog)
		{
			this.server = server;
			this.extended = extended;
			this.idUser = idUser;
			this.calibrationLog = calibrationLog;

			if (calibrationLog != null)
				calibrationLog.addComment("TAM4.Calorimeter.UtoPCalibrator called");

			// Any failure reading the ini file is logged and the defaults are kept. A key that is
			// absent yields null, which leaves that setting unchanged.
			try
			{
				IniFile iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
				if (iniFile != null)
				{
					if (calibrationLog != null)
						calibrationLog.addComment("TAM4.Calorimeter.UtoPCalibrator overriding defaults using calibration.ini file");

					double? d;
					d = iniFile.ReadDoubleAndConvert("tam4_calorimeter_utop", "start_wait", IniFile.TimeUnits.Seconds);
					if (d != null)
						start_wait = (double)d;
					d = iniFile.ReadDoubleAndConvert("tam4_calorimeter_utop", "end_wait", IniFile.TimeUnits.Seconds);
					if (d != null)
						end_wait = (double)d;

					d = iniFile.ReadDoubleAndConvert("tam4_calorimeter_utop", "gain_change_wait_duration", IniFile.TimeUnits.Seconds);
					if (d != null)
						GainChangeWaitDuration = (double)d;
					d = iniFile.ReadDoubleAndConvert("tam4_calorimeter_utop", "gain_change_wait_duration_extended", IniFile.TimeUnits.Seconds);
					if (d != null)
						GainChangeWaitDurationExtended = (double)d;

					d = iniFile.ReadDoubleAndConvert("tam4_calorimeter_utop", "initial_gain_switch_baseline_duration", IniFile.TimeUnits.Seconds);
					if (d != null)
						InitialGainSwitchBaselineDuration = (double)d;
					d = iniFile.ReadDoubleAndConvert("tam4_calorimeter_utop", "initial_gain_switch_baseline_duration_extended", IniFile.TimeUnits.Seconds);
					if (d != null)
						InitialGainSwitchBaselineDurationExtended = (double)d;
				}
			}
			catch (System.Exception e)
			{
				if (calibrationLog != null)
					calibrationLog.addComment(e.Message);
			}

			this.listener = new Listener(this);
			this.trainer = new UtoPTrainer(false, calibrationLog);
			this.gainSwitchOffsetCalculator = new GainSwitchOffsetCalculator(server, true, calibrationLog);

			// Fallback used when reading the calorimeter type throws a DataSetException. The power
			// then stays at DefaultCalibrationPower.
			double expectedUtoF = 1.1;

			try
			{
				GaltaVan.DataSets.DataSet dataSet = server.device.calorimeterData;

				CalorimeterType calorimeterType =
					(CalorimeterType)dataSet.getRawInteger(
						"persistentData.publicData." + "calorimeterType");
				switch (calorimeterType)
				{
					case CalorimeterType.Macro:
						calibrationPower = DefaultCalibrationPowerMacroCal;
						expectedUtoF = 2.5;
						break;

					default:
						expectedUtoF = 1.1;
						calibrationPower = DefaultCalibrationPower;
						break;
				}
			}
			catch (GaltaVan.DataSets.DataSetException e)
			{
				Unexpected.exception(e);
			}

			// The expected factor and the output change duration must be set before any sample
			// reaches the trainer.
			trainer.setExpectedUtoP(expectedUtoF);
			trainer.OutputChangeDuration = extended ? OUTPUT_CHANGE_WAIT_DURATION_EXTENDED :
				OUTPUT_CHANGE_WAIT_DURATION;
		}

		internal double OutputPower
		{
			get { return calibrationPower; }
			set { this.calibrationPower = value; }
		}

		/// <summary>
		/// Sets the calibration output to zero and removes every override and inhibit that Start
		/// registered with this object as key. Both Stop and CalibrationDone call it.
		/// </summary>
		private void RestoreState()
		{
			server.calorimeterRPC.Calibrate(0.0, 1.0);
			server.RemoveHeaterGainOverride(this);
			server.removeGainOverride(this);
			server.RemoveRegulationResendInhibit(this);
			server.RemoveADResendInhibit(this);
		}

		/// <summary>
		/// Returns at once if a calibration is already running. The tweak and gain-switch flags
		/// chosen here steer both the sequence and the solving step.
		/// </summary>
		public void Start(bool tweak, bool calibrateGainSwitchOffset)
		{
			using (TrackedMonitorLock trackedMonitorLock = server.SyncRoot.Lock())
			{
				if (isCalibrating)
					return;

				this.tweak = tweak;
				this.calibrateGainSwitchOffset = calibrateGainSwitchOffset;

				try
				{
					hiGain = true;
					if (tweak)
					{
						#region tweak gain to keep offset noise low

						// In tweak mode the limit is |0.0005 × 0.5 × uToP|. With uToP 1.1 the
						// limit is 0.000275. The default 0.0002 W becomes 0.00024 after the
						// margin, so high gain stays. A Macro power of 0.01 becomes 0.012 and
						// switches to low gain.
						CalorimeterSupervisorServer.AdConstants adConstants =
							server.getADConstants(AbsTime.Now);

						double UtoF = adConstants.uToP;
						double u0 = 0.0005;
						double bathOffset = u0 * 0.5;
						double limit = Math.Abs(bathOffset * UtoF);

						if (calibrationPower * (1.0 + GainMargin) > limit)
							hiGain = false; // We must save power
						#endregion
					}

					if (hiGain)
						gain = 1e4;
					else
					{
						DataSet dataSet = server.device.calorimeterData.getDataSet(
							"persistentData.publicData.adCoefficients.loGainData");
						gain = dataSet.getRawFloat("gain");
					}

					currentGainHi = hiGain;

					// Every override and inhibit is keyed by this object, so RestoreState can
					// remove exactly these later.
					server.addGainOverride(this, hiGain);
					server.AddRegulationResendInhibit(this);
					server.AddADResendInhibit(this);
					server.AddHeaterGainOverride(this, true);
					timeCalibrationStarted = AbsTime.Now;

					// A failure here is swallowed so that the sequence is still built. The
					// regulation heater, regulation method and PID are zeroed, and heat-flow
					// correction is set to 1 and 0 for the duration of the calibration.
					try
					{
						server.CacheSetRegulationHeater(
							HeaterId.Bridge, HeaterId.Bridge, HeaterId.None, 0.0);
						server.calorimeterRPC.SetRegulationMethod(0, 0.0, 0.0, 0.0);
						server.calorimeterRPC.SetRegulationPID(0, 0.0, 0.0, 0.0);
						server.calorimeterRPC.SetDifferentialMeasurement(true);
						server.calorimeterRPC.SetHeatflowCorrection(1.0, 0.0);
					}
					catch (RPCException)
					{
					}

					// A fresh sequence is built for each Start. Its steps run in order, each
					// advancing only when the listener polls.
					sequencer = new Sequencer();
					sequencer.addWait(start_wait);
					sequencer.addAction(new PowerSetter(this, 0.0));

					// Optional prelude. It switches to the opposite gain, settles, collects
					// baseline gain-switch data, switches back and settles again. The gain-switch
					// calculator thus receives samples at both gains.
					if (calibrateGainSwitchOffset)
					{
						sequencer.addAction(new GainSetter(this, !hiGain));
						sequencer.addWait(10.0 + (extended ? GainChangeWaitDurationExtended : GainChangeWaitDuration));
						sequencer.addAction(new BeginCollectGainSwitchOffset(this));
						sequencer.addWait(extended ? InitialGainSwitchBaselineDurationExtended : InitialGainSwitchBaselineDuration);
						sequencer.addAction(new EndCollectGainSwitchOffset(this));
						sequencer.addAction(new GainSetter(this, hiGain));
						sequencer.addWait(extended ? GainChangeWaitDurationExtended : GainChangeWaitDuration);
					}

					#region The actual power off
					// After 10 s the zero-power phase collects training samples. When gain-switch
					// calibration is enabled, it also collects gain-switch data at the calibration
					// gain over the same span.
					sequencer.addWait(10.0);
					if (calibrateGainSwitchOffset)
						sequencer.addAction(new BeginCollectGainSwitchOffset(this));

					sequencer.addAction(new Collect(this));
					// The argument is false because the output was zeroed long before this phase.
					// Its nominal estimate therefore omits OutputChangeDuration, while the next
					// two phases include it.
					sequencer.addCondition(new CollectDone(this, false));

					if (calibrateGainSwitchOffset)
						sequencer.addAction(new EndCollectGainSwitchOffset(this));
					#endregion

					#region The step power
					sequencer.addAction(new PowerSetter(this, this.calibrationPower));
					sequencer.addAction(new Collect(this));
					sequencer.addCondition(new CollectDone(this, true));
					#endregion

					#region The trailing power off
					sequencer.addAction(new PowerSetter(this, 0.0));
					sequencer.addAction(new Collect(this));
					sequencer.addCondition(new CollectDone(this, true));
					#endregion
					// Done runs CalibrationDone from inside the listener's poll call.
					sequencer.addAction(new Done(this));

					server.calorimeterRPC.addListener(listener);

					isCalibrating = true;

					DataSet dataSet2 = server.device.calorimeterData;

					// Published so that other code sees a gain calibration in progress. Both Stop
					// and CalibrationDone clear it.
					dataSet2.setBoolean(
						"volatileData.publicData.stateData.isCalibratingGain", true);

					double time = server.getCurrentRelativeTime();

					server.onRawDynamicCalibrationStarted(time);

					sequencer.addWait(end_wait);

					sequencer.initialize();
				}
				catch (RPCException)
				{
				}
			}
		}

		/// <summary>
		/// RestoreState runs even when no calibration is active. The listener is detached and the
		/// abort is reported only if one was running.
		/// </summary>
		public void Stop()
		{
			using (TrackedMonitorLock trackedMonitorLock = server.SyncRoot.Lock())
			{
				RestoreState();

				if (isCalibrating)
				{
					server.calorimeterRPC.removeListener(listener);
					isCalibrating = false;
					try
					{
						DataSet dataSet = server.device.calorimeterData;

						dataSet.setBoolean(
							"volatileData.publicData.stateData.isCalibratingGain", false);

						server.calorimeterRPC.Calibrate(0.0, 1.0);

						double time = server.getCurrentRelativeTime();
						server.onGainCalibrationAborted(time);

						// Start wrote heat-flow correction and regulation settings directly over
						// RPC, so the server's stored data is sent again here.
						server.sendHeatflowCorrectionData();
						server.sendRegulationData();
					}
					catch (RPCException)
					{
					}
				}
			}
		}

		/// <summary>
		/// Runs once, when the sequence reaches Done.
		/// </summary>
		private void CalibrationDone()
		{
			using (TrackedMonitorLock trackedMonitorLock = server.SyncRoot.Lock())
			{
				DataSet device = server.device.calorimeterData;

				// Stop AD resend inhibiting
				RestoreState();

				// The gain-switch offset is solved first, so in low gain the adAdditionalOffset
				// read below can include the value just computed.
				if (calibrateGainSwitchOffset)
					gainSwitchOffsetCalculator.SolveAndSetLoGainADAdditionalOffset();

				// Solve linear equation system
				double adOffset;
				if (hiGain)
					adOffset = 0.0;
				else
				{
					DataSet loGainData = server.device.calorimeterData.getDataSet(
						"persistentData.publicData.adCoefficients.loGainData");
					adOffset = loGainData.getRawFloat("adAdditionalOffset");
				}

				// Uses the same scale as the listener's T conversion. At high gain the offset is
				// 0. At low gain, with a gain of 100 and an adOffset of 0.001, tOffset is 0.00005.
				double tOffset = adOffset * 5.0 / gain;
				trainer.UOffset = tOffset;
				// If solve returns null, no coefficients change, but completion is still reported
				// and settings are resent.
				UtoPTrainerBase.CalibrationResults results = trainer.solve();

				try
				{
					if (results != null)
					{
						DataSet adCoeff =
							device.getDataSet("persistentData.publicData.adCoefficients");

						DoubleEx T = DoubleUtilities.DoubleExFromDouble(server.getTemperature(AbsTime.Undefined));

						// Tweak mode applies the ratio of new to old uToP. It then subtracts a
						// bath offset derived from the old ad offset. For an old offset of 0.5 the
						// bath offset is 0, so newOffset = UOffset × UToP.
						if (tweak)
						{
							#region Tweaking...
							CalorimeterSupervisorServer.AdConstants oldConstants =
								server.getADConstants(AbsTime.Now);
							double oldUToF = oldConstants.uToP;
							double oldADOffset = oldConstants.adOffset;

							double newUToF = results.UToP;
							double u0 = 0.0005;
							double bathOffset = (oldADOffset - 0.5) * u0;
							double newOffset = (results.UOffset - bathOffset) * results.UToP;

							this.server.SetGainAndOffset(newUToF / oldUToF, newOffset,
								idUser, guidResults, CalorimeterGainCalibrationMethod.Dynamic,
								hiGain, timeCalibrationStarted, T
							);
							#endregion
						}
						else
						{
							#region Recalibration...
							// Recalibration writes an absolute uToP and resets the offset to 0.5,
							// the same centre the listener subtracts from ad. All four values are
							// written under the dataset lock.
							using (adCoeff.Lock())
							{
								adCoeff.setFloat("uToP", (DoubleEx)results.UToP);
								adCoeff.setFloat("offset", (DoubleEx)0.5);
								adCoeff.setTime("timeLastCalibration", timeCalibrationStarted.ToDouble());
								adCoeff.setFloat("temperatureLastCalibration", T);
							}

							// Fake a gain calibration with no parameter change, but still
							// recording calibration constants in the persistent data,
							// before anything is saveToFile to avoid trouble...

							this.server.SetGainAndOffset(1.0, 0.0,
								idUser, guidResults, CalorimeterGainCalibrationMethod.Dynamic,
								hiGain, timeCalibrationStarted, T
							);

							this.server.FlagCalibratedConstantsChanged(timeCalibrationStarted);
							#endregion
						}
					}

					AbsTime t = AbsTime.Now;
					double relTime = server.toRelativeTime(t);
					server.onGainCalibrationDone(relTime);
					server.sendHeatflowCorrectionData();
					server.sendRegulationData();
				}
				catch (DataSetException e)
				{
					Unexpected.exception(e);
				}
				catch (RPCException)
				{
				}

				// Runs even after a swallowed exception, so the flag and listener are always
				// cleared once this point is reached.
				device.setBoolean(
					"volatileData.publicData.stateData.isCalibratingGain", false);

				server.calorimeterRPC.removeListener(listener);

				isCalibrating = false;
			}
		}

		public bool IsActive
		{
			get { return isCalibrating; }
		}

		/// <summary>
		/// Before Start this uses the initial empty sequencer. Afterwards it sums the sequencer's
		/// estimate over the remaining steps.
		/// </summary>
		public double ApproxRemainingDuration
		{
			get
			{
				if (isDone)
					return 0.0;

				return sequencer.CalculateApproximateTimeLeft();
			}
		}

		/// <summary>
		/// Receives raw samples on the RPC event thread and drives the whole calibration. It
		/// trains, collects gain-switch data, and polls the sequencer.
		/// </summary>
		private class Listener : TAM4CalorimeterAdapter
		{
			private UtoPCalibrator owner;
			private DoubleDelta deltaTimer = new DoubleDelta();

			internal Listener(UtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public override void TwinRaw(double time, double ad,
				double power, double heat)
			{
				if (owner.doTrain)
				{
					// Centres ad on 0.5 and scales by 5/gain. For example, ad 0.6 at high gain
					// gives 0.1 × 5 / 1e4 = 5e-5.
					double T = (ad - 0.5) * 5.0 / owner.gain;

					// Only samples for which input returns true count toward nRemainingSamples.
					// Otherwise the finish is estimated from the trainer's TimeTillStable.
					if (owner.trainer.input(time, owner.currentOutput, T))
					{
						if (owner.nRemainingSamples > 0)
						{
							--owner.nRemainingSamples;
							// Estimates one second per remaining sample.
							owner.estTimeCollectDone = AbsTime.FromDouble(AbsTime.Now.ToDouble() +
								owner.nRemainingSamples);
							owner.hasEstTimeCollectDone = true;
						}
					}
					else
					{
						owner.estTimeCollectDone = AbsTime.FromDouble(AbsTime.Now.ToDouble() +
							owner.trainer.TimeTillStable);
						owner.hasEstTimeCollectDone = true;
					}
				}

				if (owner.doCollectGainSwitchData)
				{
					owner.gainSwitchOffsetCalculator.Input(time, ad, owner.currentGainHi);
				}

				// Copies the reference first so that the null check and the poll call use the same
				// sequencer.
				Sequencer sequencer = owner.sequencer;
				if (sequencer != null)
					sequencer.poll(time);
			}
		}

		private class PowerSetter :
			Sequencer.Action, Sequencer.ActionOrCondition
		{
			private UtoPCalibrator owner;
			private double power;

			internal PowerSetter(UtoPCalibrator owner, double power)
			{
				this.owner = owner;
				this.power = power;
			}

			public void execute()
			{
				try
				{
					owner.currentOutput = power;
					// A nonzero power is sent with factor 1e6 and zero with factor 1.0, the same
					// zero call RestoreState makes.
					double factor = (power != 0.0) ? 1e6 : 1.0;
					owner.server.calorimeterRPC.Calibrate(power, factor);
				}
				catch (RPCException)
				{
				}
			}
		}

		private class GainSetter : Sequencer.Action, Sequencer.ActionOrCondition
		{
			private UtoPCalibrator owner;
			private bool hiGain;

			internal GainSetter(UtoPCalibrator owner, bool hiGain)
			{
				this.owner = owner;
				this.hiGain = hiGain;
			}

			public void execute()
			{
				// Re-adding the override under the same key changes the gain. currentGainHi then
				// tags the following samples correctly.
				owner.server.addGainOverride(owner, hiGain);
				owner.currentGainHi = hiGain;
			}
		}

		private class BeginCollectGainSwitchOffset :
			Sequencer.Action, Sequencer.ActionOrCondition
		{
			private UtoPCalibrator owner;

			internal BeginCollectGainSwitchOffset(UtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.doCollectGainSwitchData = true;
			}
		}

		private class EndCollectGainSwitchOffset :
			Sequencer.Action, Sequencer.ActionOrCondition
		{
			private UtoPCalibrator owner;

			internal EndCollectGainSwitchOffset(UtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.doCollectGainSwitchData = false;
			}
		}

		private class Collect :
			Sequencer.Action, Sequencer.ActionOrCondition
		{
			private UtoPCalibrator owner;

			internal Collect(UtoPCalibrator owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Arms training and resets the sample count. It clears the estimate so that the
			/// nominal duration is used until the first sample arrives.
			/// </summary>
			public void execute()
			{
				owner.doTrain = true;
				owner.nRemainingSamples = owner.extended ?
					NUM_REQUIRED_SAMPLES_EXTENDED : NUM_REQUIRED_SAMPLES;
				owner.hasEstTimeCollectDone = false;
			}
		}

		private class CollectDone :
			Sequencer.Condition, Sequencer.ActionOrCondition
		{
			private UtoPCalibrator owner;
			private bool outputLikelyChanged;

			internal CollectDone(UtoPCalibrator owner, bool outputLikelyChanged)
			{
				this.owner = owner;
				this.outputLikelyChanged = outputLikelyChanged;
			}

			public void initialize()
			{ } // NOP

			/// <summary>
			/// Clearing doTrain here stops training before the next PowerSetter changes the output.
			/// This keeps samples from mixing two output levels.
			/// </summary>
			public bool isSatisfied()
			{
				if (owner.nRemainingSamples > 0)
					return false;

				owner.doTrain = false;
				return true;
			}

			/// <summary>
			/// Uses the live estimate once available. Otherwise, for a non-extended run, it gives
			/// 360 s plus 3000 s if the output just changed, so 3360 s.
			/// </summary>
			public double ApproximateRemainingDuration(bool isInited)
			{
				if (isInited && owner.hasEstTimeCollectDone)
				{
					double dt = (owner.estTimeCollectDone.ToDouble() - AbsTime.Now.ToDouble());
					return dt;
				}
				else
				{
					int nSamples = owner.extended ? NUM_REQUIRED_SAMPLES_EXTENDED :
						NUM_REQUIRED_SAMPLES;
					double dt = nSamples * 1.0; // At least one second per dA
					if (outputLikelyChanged)
						dt += owner.trainer.OutputChangeDuration;

					return dt;
				}
			}
		}
		private class Done :
			Sequencer.Action, Sequencer.ActionOrCondition
		{
			private UtoPCalibrator owner;

			internal Done(UtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.isDone = true;
				owner.CalibrationDone();
			}
		}

		/// <summary>
		/// These static values always report the non-extended constants, whatever the instance's
		/// extended setting.
		/// </summary>
		internal static double TimeBeforeSample
		{
			get { return OUTPUT_CHANGE_WAIT_DURATION; }
		}

		/// <summary>
		/// Returns the sample count as a duration in seconds, on the same one-sample-per-second
		/// assumption used in the estimates.
		/// </summary>
		internal static double SampleDuration
		{
			get { return NUM_REQUIRED_SAMPLES; }
		}

		internal static double DefaultOutputPower
		{
			get { return DefaultCalibrationPower; }
		}

		internal static double DefaultOutputPowerMacroCal
		{
			get { return DefaultCalibrationPowerMacroCal; }
		}
    }
}
