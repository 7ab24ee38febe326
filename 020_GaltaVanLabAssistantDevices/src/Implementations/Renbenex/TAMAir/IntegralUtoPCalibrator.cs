using System;
using System.Diagnostics;

using GaltaVan;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Trainers;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir {
	/// <summary>
	/// Generic executor for channel gain calibration via the 
	///  integral U to P training method.
	/// </summary>
	internal class IntegralUtoPCalibrator : ICalibrator {
		#region Private fields

		private TAMAirServerDevice serverDevice;
		private UserId idUser;
		private Int32[] indexCalorimeters;
		private Boolean extended;
		private Guid guidResults = Guid.Empty;
		private CalibrationLog calibrationLog;
		private Int32[] indexChToLocalIndexMap;

		private Boolean tweak;
		private Double baselineDuration;
		CalData[] calDatas;
		private Object syncRoot = new Object();
		private Sequencer sequencer = new Sequencer();
		private Int32 nDone;

		private Boolean isTimingPulse;
		private TickCount tickPulseStart;

		private Boolean isCalibrating;
		private Boolean hasStartedPulse;
		private AbsTime timeCalibrationStarted;
		#endregion


		#region Construction and configuration

		private static readonly Boolean Debug = false;
		private static Double start_wait = 0;
		private static Double end_wait = 0;

		private static double InitialBaselineDuration = Debug ? 30 : 120;
		private static Double InitialBaselineDurationExtended = Debug ? 30 : 300;
		private static Double PulseDuration = Debug ? 10 : 200;
		private static Double PulseDurationExtended = Debug ? 60 : 600;
		internal static readonly Double IntegralDuration = Debug ? 60 : 2820;
		internal static readonly Double IntegralDurationExtended = Debug ? 60 : 3600;

		/// <summary>
		/// Creates an integral U to P calibrator
		/// </summary>
		/// <param name="serverDevice">The TAMAir device</param>
		/// <param name="indexCalorimeters">The indices of the calorimeter
		/// channels that should be calibrated.</param>
		/// <param name="extended">Use the extended timing or not.</param>
		internal IntegralUtoPCalibrator(TAMAirServerDevice serverDevice,
			Int32[] indexCalorimeters,
			Boolean extended,
			UserId idUser,CalibrationLog calibrationLog) {
			this.serverDevice = serverDevice;
			this.idUser = idUser;
			// The array is cloned so that later growth in TryInclude never touches the caller's
			// array.
			this.indexCalorimeters = (Int32[])indexCalorimeters.Clone();
			this.extended = extended;
			this.calibrationLog = calibrationLog;
			if (calibrationLog != null)
				calibrationLog.addComment("TAMAir.IntegralUtoPCalibrator called");

			// Values read from the ini file overwrite static defaults, so they persist for every
			// later calibrator in the process. A failed read is only logged, and the defaults or
			// earlier overrides stay in force.
			try {
				IniFile ini = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.READ);
				if (ini != null) {
					if (calibrationLog != null)
						calibrationLog.addComment("TAMAir.IntegralUtoPCalibrator overriding defaults using calibration.ini file");

					Double? startWait = ini.ReadDoubleAndConvert(
						"tamair_calorimeter_integral_utop", "start_wait",
						IniFile.TimeUnits.SECONDS);
					if (startWait != null)
						IntegralUtoPCalibrator.start_wait = startWait.Value;

					Double? endWait = ini.ReadDoubleAndConvert(
						"tamair_calorimeter_integral_utop", "end_wait",
						IniFile.TimeUnits.SECONDS);
					if (endWait != null)
						IntegralUtoPCalibrator.end_wait = endWait.Value;

					Double? baseline = ini.ReadDoubleAndConvert(
						"tamair_calorimeter_integral_utop", "initial_baseline_duration",
						IniFile.TimeUnits.SECONDS);
					if (baseline != null)
						InitialBaselineDuration = baseline.Value;

					Double? baselineExtended = ini.ReadDoubleAndConvert(
						"tamair_calorimeter_integral_utop", "initial_baseline_duration_extended",
						IniFile.TimeUnits.SECONDS);
					if (baselineExtended != null)
						InitialBaselineDurationExtended = baselineExtended.Value;

					Double? pulseDur = ini.ReadDoubleAndConvert(
						"tamair_calorimeter_integral_utop", "pulse_duration",
						IniFile.TimeUnits.SECONDS);
					if (pulseDur != null)
						PulseDuration = pulseDur.Value;

					Double? pulseDurExt = ini.ReadDoubleAndConvert(
						"tamair_calorimeter_integral_utop", "pulse_duration_extended",
						IniFile.TimeUnits.SECONDS);
					if (pulseDurExt != null)
						PulseDurationExtended = pulseDurExt.Value;
				}
			} catch (Exception e) {
				if (calibrationLog != null)
					calibrationLog.addComment(e.Message);
			}

			// The channel map must be built before the calculators, and baselineDuration must be
			// set before CreateCalculators, because each calculator copies it as its final
			// baseline duration.
			CreateChannelMap();
			baselineDuration = extended ? InitialBaselineDurationExtended : InitialBaselineDuration;
			CreateCalculators();
		}
		/// <summary>
		/// The default duration of the heat pulse
		/// </summary>
		internal static Double DefaultPulseDuration {
			get {return PulseDuration; }
		}

		internal static Double DefaultIntegralDuration {
			get { return IntegralDuration;}
		}

		private void CreateChannelMap() {
			// Entries default to -1 so that InputURawDiff ignores readouts from channels outside
			// this calibration.
			indexChToLocalIndexMap = new Int32[serverDevice.NumCalorimeters];
			for (Int32 i = 0; i < indexChToLocalIndexMap.Length; i++)
				indexChToLocalIndexMap[i] = -1;
			for (Int32 i = 0; i < indexCalorimeters.Length; i++) {
				Int32 ch = indexCalorimeters[i];

				//Because the channel may be configured as something not a calorimeter
				// there may not be a corresponding element in the local array
				if (ch >= 0 && ch < indexChToLocalIndexMap.Length)
					indexChToLocalIndexMap[ch] = i;
			}
		}

		/// <summary>
		/// Fix Calculator objects according to the current set of active channels
		/// </summary>
		private void CreateCalculators() {
			// create channels
			this.calDatas = new CalData[indexCalorimeters.Length];
			for (Int32 localIndex = 0; localIndex < indexCalorimeters.Length;
				localIndex++) {
				Boolean tweaksActive = false;
				IntegralUtoPCalculator calc = new IntegralUtoPCalculator(false, true,calibrationLog);
				// Every calculator starts with the same expected U to P of 7.6, whichever channel
				// it serves.
				calc.SetExpectedUtoP(7.6);
				calc.IntegralDuration = extended ? IntegralDurationExtended : IntegralDuration;
				if (tweaksActive)
					calc.TimeConstantCap = 1000;
				calc.FinalBaselineDuration = baselineDuration;

				calDatas[localIndex] = new CalData(calc);
			}
		}
		internal Object SyncRoot {
			get { return syncRoot; }
			set { syncRoot = value; }
		}

		#endregion

		#region Control: Starting, aborting, and finishing

		private void RestoreState() {
			serverDevice.CalibrationPowerEnabled = false;
			DataSet set = serverDevice.TAMAirData;

			for (Int32 i = 0; i < indexCalorimeters.Length; i++)
				set.setBoolean(
					"volatileData.publicData.stateData.calorimeters[" + indexCalorimeters[i] + "].isCalibratingGain",
					false);

			set.setBoolean("volatileData.publicData.stateData.isCalibratingGain", false);
		}
		private void BuildSequence() {
			sequencer = new Sequencer();
			// Order of steps: start wait, power off, a 10 s settle, then training starts, then the
			// baseline, then the pulse. The power-off step is placed before collection so the
			// baseline is measured without heating.
			sequencer.addWait(start_wait);
			sequencer.addAction(new PowerSetter(this, false));
			sequencer.addWait(10.0);

			// Collect readouts from serverDevice and pass them to the calculator
			sequencer.addAction(sequencer_BeginCollect);

			// Collect the baseline
			sequencer.addWait(baselineDuration);

			//Power ON
			sequencer.addAction(new PowerSetter(this, true));

			// - set power, continue for power duration
			sequencer.addWait(extended ? PulseDurationExtended : PulseDuration);

			// power OFF
			sequencer.addAction(new PowerSetter(this, false));

			// Blocks until every calculator has reported that it has finished (nDone reaches
			// calDatas.Length). Only then is Finish run.
			sequencer.addCondition(new CollectDoneCond(this));

			// Call Finish
			sequencer.addAction(sequencer_Done);

			// Resetting this here lets TryInclude rebuild the sequence as long as the power-on
			// step has not yet run.
			this.hasStartedPulse = false;
		}
		internal void Start(Boolean tweak) {
			lock (SyncRoot) {
				if (this.isCalibrating) throw new
					InvalidOperationException("IntegralUtoPExecutor is already started");
				this.tweak = tweak;
				this.isCalibrating = true;
				this.timeCalibrationStarted = AbsTime.Now;

				DataSet set = serverDevice.TAMAirData;
				for (Int32 i = 0; i < indexCalorimeters.Length; i++)
					set.setBoolean(
						"volatileData.publicData.stateData.calorimeters[" + indexCalorimeters[i] + "].isCalibratingGain",
						true);

				set.setBoolean("volatileData.publicData.stateData.isCalibratingGain", true);

				BuildSequence();
				// The end wait is appended only here. A sequence rebuilt by TryInclude does not
				// get it.
				sequencer.addWait(end_wait);
				sequencer.initialize();
			}
		}
		public void Stop() {//Required to be public by ICalibrator
			lock (SyncRoot) {
				if (this.isCalibrating) {
					this.isCalibrating = false;

					RestoreState();
				}
			}
		}

		/// <summary>
		/// Include another channel if it is not already included and if the 
		/// tweak potential is correct and if the collection state has not passed. 
		/// The calibration time is remains unchanged.
		/// </summary>
		/// <exception cref="ArgumentException">On non-existing calorimeter.</exception>
		internal Boolean TryInclude(Int32 ch, Boolean tweak) {
			// Sanity testing
			if (ch < 0 || ch >= serverDevice.NumCalorimeters) throw
				new ArgumentException("Illegal channel");

			// A channel can only join a run that uses the same tweak mode, because Finish applies
			// one mode to all channels.
			if (this.tweak != tweak)
				return false;

			lock (SyncRoot) {
				// Do not do anything if the channel is already included.
				for (Int32 i = 0; i < indexCalorimeters.Length; i++) {
					if (indexCalorimeters[i] == ch)
						return true;
				}
				// If the pulse has been done then we are probably screwed
				if (this.hasStartedPulse)
					return false;

				// Now is the time to join
				int[] newChannels = new Int32[indexCalorimeters.Length + 1];
				Array.Copy(indexCalorimeters, newChannels, indexCalorimeters.Length);
				newChannels[indexCalorimeters.Length] = ch;
				indexCalorimeters = newChannels;

				CreateChannelMap();
				// The calculators are recreated for every channel, including ones already
				// collecting, which discards their collected data.
				CreateCalculators();

				// Modify base and end phases according to history.
				BuildSequence();

				// Re-initialize the sequence to the current phase
				sequencer.initialize();
			}

			return true;
		}
		/// <summary>
		/// Finalizes the calibration and sets the new data to the interface.
		/// </summary>
		private void Finish() {
			lock (SyncRoot) {
				RestoreState();
				isCalibrating = false;
			}

			// Attempt to get an average of the external temperature readout
			Double temperature = serverDevice.SampleAverageTemperature(600);

			// for each channel, solve and set data
			for (Int32 i = 0; i < calDatas.Length; i++) {
				CalData cd = calDatas[i];
				Int32 ch = indexCalorimeters[i];

				UtoPTrainerBase.CalibrationResults results
					= cd.Calculator.Solve();

				if (results != null) {
					// In tweak mode the AD parameters are left alone. Only the offset and gain
					// change relative to the current parameters are recorded. Example: original
					// offset 0.1 and UToP 7.5; solved offset 0.12 and UToP 7.6 give delta = 0.912
					// - 0.76 = 0.152 and factor = 7.6 / 7.5 ≈ 1.0133.
					if (tweak) {
						TAMAirServerDevice.AdParameters original = serverDevice.GetADParameters(ch);
						Double origOffset = original.Offset * results.UToP;
						Double calOffset = results.UOffset * results.UToP;
						Double deltaOffset = calOffset - origOffset;
						Double gainFactor = results.UToP / original.UToP;

						// Additionally, set the volatileData.
						// publicData.reconstructionData for reading back the real
						// corrections that have been applied via AD parameters:
						serverDevice.SetLinTransformDataset(ch, deltaOffset, gainFactor, idUser, guidResults, timeCalibrationStarted, temperature);
					} else {
						serverDevice.SetADParameters(
							ch, // the ordinary channel
							results.UOffset, // solved for offset
							results.UToP,	// solved for slope (gain)
							timeCalibrationStarted,
							temperature);

						// Additionally, set the volatileData.
						// publicData.reconstructionData for reading back the real
						// corrections that have been applied via AD parameters:
						// Note that, at least in this case, all other parameters 
						// should be kept as is while the high level calibration
						// should be reset.
						serverDevice.SetLinTransformDataset(ch, 0.0, 1.0, UserId.Empty, Guid.Empty, AbsTime.Undefined, Double.NaN);

					}
				}
			}
		}
		#endregion

		#region Properties and statuses

		/// <summary>
		/// See <see cref="ICalibrator.IsActive"/>.
		/// </summary>
		public Boolean IsActive {
			get { return isCalibrating; }
		}

		/// <summary>
		/// The approximate duration of the scheduled calibration action, including
		/// wait, pulse and cooling processes.
		/// </summary>
		/// <remarks>
		/// This is a static property to enable the calibration user interface to predict the 
		/// total time required based on the function called rather that the startup options.
		/// </remarks>
		internal static Double ApproxTotalDuration {
			// Static sum of the default timings, so a caller can predict the time before any
			// instance exists. The start wait, end wait and the fixed 10 s settle are not
			// included.
			get {
				return
					InitialBaselineDuration
					+ PulseDuration
					+ IntegralDuration
					;
			}
		}

		internal static Double ApproxExtendedTotalDuration {
			get {
				return
					InitialBaselineDurationExtended
					+ PulseDurationExtended
					+ IntegralDurationExtended
					;
			}
		}


		/// <summary>
		/// See <see cref="ICalibrator.ApproxRemainingDuration"/>.
		/// </summary>
		public Double ApproxRemainingDuration {
			get {
				if (!IsActive)
					return 0;

				return sequencer.CalculateApproximateTimeLeft();
			}
		}
		#endregion
		#region Public input methods

		internal void InputURawDiff(Int32 indexChannel, AbsTime time, Double uDiffReadout) {
			lock (SyncRoot) {
				Int32 localIndex = indexChToLocalIndexMap[indexChannel];
				if (localIndex < 0)
					return;


				CalData cd = calDatas[localIndex];
				// AddMeasured returning false marks that channel as finished. Each channel is counted
				// once in nDone because doTrain is cleared at the same time.
				if (cd.doTrain && !cd.Calculator.AddMeasured(time, uDiffReadout)) {
					cd.doTrain = false;
					nDone++;
				}
			}

			Sequencer s;
			lock (SyncRoot) {
				s = this.sequencer;
				// Readouts drive the sequencer clock. Without incoming data no step advances.
				if (s != null)
					s.poll(time.ToDouble());
			}
		}
		#endregion

		#region Sequencer event handlers
		void sequencer_BeginCollect() {
			for (Int32 i = 0; i < calDatas.Length; i++)
				calDatas[i].doTrain = true;
		}
		void sequencer_Done() {
			Finish();

		}
		#endregion

		private class PowerSetter : Sequencer.Action, Sequencer.ActionOrCondition {
			private IntegralUtoPCalibrator owner;
			private Boolean outputEnabled;

			internal PowerSetter(IntegralUtoPCalibrator owner, Boolean outputEnabled) {
				this.owner = owner;
				this.outputEnabled = outputEnabled;
			}

			#region Action Members

			public void execute() {
				Double rate = 0.0;
				// The rate is only sampled when a pulse is ending. If no valid heater output is
				// available, a fixed operating-point estimate is used instead: I = 23.125 / (8*100
				// + 25) ≈ 0.02803, U = 2.803, P ≈ 0.0786.
				if (owner.isTimingPulse) {
					DoubleEx aposPower = owner.serverDevice.GetApproximateCurrentAmpouleHeaterOutput();
					if (aposPower.Valid)
						rate = aposPower.Value;
					else {
						Double Vac_op = 25;
						Double pulseRatio_op = 100;
						Double current_op = 23.125 / (8 * pulseRatio_op + Vac_op);
						Double voltage_op = current_op * pulseRatio_op;
						rate = current_op * voltage_op;
					}
				}

				owner.serverDevice.CalibrationPowerEnabled = outputEnabled;

				if (outputEnabled) {
					owner.hasStartedPulse = true;
					owner.isTimingPulse = true;
					owner.tickPulseStart = TickCount.Now;
					for (Int32 i = 0; i < owner.calDatas.Length; i++)
						owner.calDatas[i].Calculator.BeginPulse();
				} else {
					// A power-off with no pulse running (the initial one, or a repeated one) does
					// not call EndPulse. Energy is the measured duration multiplied by the rate.
					if (owner.isTimingPulse) {
						owner.isTimingPulse = false;
						Double duration = (TickCount.Now - owner.tickPulseStart).TotalSeconds;
						Double actualEnergy = duration * rate;
						for (Int32 i = 0; i < owner.calDatas.Length; i++)
							owner.calDatas[i].Calculator.EndPulse(duration, actualEnergy);
					}
				}
			}

			#endregion
		}

		private class CollectDoneCond : Sequencer.Condition, Sequencer.ActionOrCondition {
			private IntegralUtoPCalibrator owner;
			internal CollectDoneCond(IntegralUtoPCalibrator owner) {
				this.owner = owner;
			}
			#region Condition Members

			public void initialize() {
				//Nothing to do at the moment
			}

			public Boolean isSatisfied() {
				return owner.nDone >= owner.calDatas.Length;
			}

			public Double ApproximateRemainingDuration(Boolean isInitialized) {
				if (owner.calDatas.Length == 0)
					return 0.0;
				// The remaining time is taken from the first channel only. All channels share the
				// same timing.
				return owner.calDatas[0].Calculator.CalculateApproximateTimeLeft();
			}

			#endregion
		}
		private class CalData {
			internal readonly IntegralUtoPCalculator Calculator;
			internal Boolean doTrain;

			internal CalData(IntegralUtoPCalculator calculator) {
				Calculator = calculator;
			}
		}
	}
}
