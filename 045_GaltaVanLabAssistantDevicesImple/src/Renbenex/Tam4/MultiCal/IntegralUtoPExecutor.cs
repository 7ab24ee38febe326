/*
 * Runs an integral U-to-P calibration on one calorimeter of a multi-calorimeter server. Start
 * saves the measurement selection, switches to Y, registers a supervisor listener and a raw-signal
 * handler, and builds a Sequencer that turns power off, waits, turns on training, applies a power
 * pulse, turns power off, waits until the calculator reports enough data, then solves. OnRaw feeds
 * converted voltages to the calculator while training and polls the sequencer with each sample's
 * time. The Listener times the pulse from power-set notifications and reports its duration and
 * energy to the calculator. Finish or Stop restore the saved selection and unregister both
 * handlers.
 */
using System;
using System.Diagnostics;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	/// <summary>
	/// Performs an integral Utop calibration
	/// </summary>
	class IntegralUtoPExecutor : ICalibrator
	{
		/// <summary>
		/// When true, every duration below uses its short test value, e.g. a 10 s pulse instead of
		/// 30 s.
		/// </summary>
		private static readonly bool Debug = false;

		// duration of pulse in 1s and 4s approx pulse? (at least in process control)
		// 100 would have given 50 uV Peltier signal, but would take much longer.
		private static double start_wait = 0;
		private static double end_wait = 0;
		private static double InitialBaselineDuration = Debug ? 30 : 120;
		private static double InitialBaselineDurationExtended = Debug ? 30 : 300;
		private static readonly double PulseDuration = Debug ? 10 : 30;
		private static readonly double PulseDurationExtended = Debug ? 60 : 300;

		/// <summary>
		/// The 20 ml type gets a longer pulse at higher power: 100 s at 0.010 W gives 1 J, against
		/// 30 s at 0.003 W giving 0.09 J.
		/// </summary>
		private static readonly double PulseDuration_20ml = Debug ? 10 : 100;
		private static readonly double PulseDurationExtended_20ml = Debug ? 60 : 600;

		// must contain significant part of exponential tail
		// in process control, they now use 3600
		// but preferably w/o unit compensator
		internal static readonly double IntegralDuration = Debug ? 60 : 3420;
		internal static readonly double IntegralDuration_20ml = Debug ? 60 : 3420;

		// must contain additional filter, so should be twice as long as without filter
		internal static readonly double IntegralDurationExtended = Debug ? 60 : 3600;
		internal static readonly double IntegralDurationExtended_20ml = Debug ? 60 : 7200;

		/// <summary>
		/// The 20 ml power is used only when GuessCalorimeterType reports CalType20ml; an unknown
		/// (null) type gets the default.
		/// </summary>
		private const double DefaultCalibrationPower = 0.003; // W
		private const double DefaultCalibrationPower_20ml = 0.010; // W

		private MultiCalorimeterSupervisorServer server;
		private int indexCalorimeter;
		private bool referenceSide;
		/// <summary>
		/// Selects the longer baseline, pulse and integral durations.
		/// </summary>
		private bool extended;

		private CalibrationLog calibrationLog;
		private IntegralUtoPCalculator calculator;
		/// <summary>
		/// Set once in the constructor; used both as the wait before the pulse and as the
		/// calculator's final baseline duration.
		/// </summary>
		private double baselineDuration = 0;

		private Listener listener;

		/// <summary> Must be globally held when calibration is in progress </summary>
		private Object syncRoot = new Object();

		private bool isCalibrating;
		private double calibrationPower = DefaultCalibrationPower;
		/// <summary>
		/// Saved by Start and put back by RestoreState from Stop or Finish.
		/// </summary>
		private MultiMeasurementSelection oldMeasurementSelection;
		private Sequencer sequencer = new Sequencer();

		/// <summary>
		/// doTrain is set by the Collect action and cleared once the calculator has enough data;
		/// isDone records that point for CollectDoneCond.
		/// </summary>
		private bool doTrain;
		private bool isDone;
		/// <summary>
		/// Handshake with the Listener: PowerSetter arms the begin flag, the next power-set
		/// notification records timeBeginPulse and arms the end flag, and the notification after
		/// that closes the pulse.
		/// </summary>
		private bool hasPendingBeginPulse = false;
		private double actualCalibrationOutput;
		private bool hasPendingEndPulse = false;
		private double timeBeginPulse;

		private UtoPTrainerBase.CalibrationResults results;

		internal IntegralUtoPExecutor(MultiCalorimeterSupervisorServer server, int indexCalorimeter, bool referenceSide, bool extended, bool useExponential, bool slopedBaseline, CalibrationLog calibrationLog)
		{
			this.server = server;
			this.indexCalorimeter = indexCalorimeter;
			this.referenceSide = referenceSide;
			this.extended = extended;
			this.calibrationLog = calibrationLog;

			if (calibrationLog != null)
				calibrationLog.addComment("TAM4.MultiCal.IntegralUtoPExecutor called");

			// allow initial times and powers to be overridden using the calibration.ini file
			try
			{
				// Any exception while opening or reading the file is logged, and the values
				// assigned before it stay in effect.
				GaltaVan.Util.IniFile file = new GaltaVan.Util.IniFile(GaltaVan.Util.FF.GetCalibrationIniPath(), GaltaVan.Util.IniFile.Permissions.ReadOnly);
				if (file != null)
				{
					if (calibrationLog != null)
						calibrationLog.addComment("TAM4.MultiCal.IntegralUtoPExecutor overriding defaults using calibration.ini file");
					// Each key is applied only when a value is returned, converted to seconds.
					double? start_wait_tmp = file.ReadDoubleAndConvert("tam4_multicalorimeter_integral_utop", "start_wait", GaltaVan.Util.IniFile.TimeUnits.s);
					if (start_wait_tmp.HasValue)
						start_wait = (double)start_wait_tmp;
					double? end_wait_tmp = file.ReadDoubleAndConvert("tam4_multicalorimeter_integral_utop", "end_wait", GaltaVan.Util.IniFile.TimeUnits.s);
					if (end_wait_tmp.HasValue)
						end_wait = (double)end_wait_tmp;
					double? baseline_duration_tmp = file.ReadDoubleAndConvert("tam4_multicalorimeter_integral_utop", "initial_baseline_duration", GaltaVan.Util.IniFile.TimeUnits.s);
					if (baseline_duration_tmp.HasValue)
						InitialBaselineDuration = (double)baseline_duration_tmp;
					double? baseline_duration_ext_tmp = file.ReadDoubleAndConvert("tam4_multicalorimeter_integral_utop", "initial_baseline_duration_extended", GaltaVan.Util.IniFile.TimeUnits.s);
					if (baseline_duration_ext_tmp.HasValue)
						InitialBaselineDurationExtended = (double)baseline_duration_ext_tmp;
				}
			}
			catch (Exception ex)
			{
				if (calibrationLog != null)
					calibrationLog.addComment(ex.Message);
			}
			
			this.listener = new Listener(this);
			// The type is guessed here for power and integral duration; Start guesses it again for
			// the pulse duration.
			MultiCalCalorimeterType? calType = server.GuessCalorimeterType(indexCalorimeter);
			this.calibrationPower = GetDefaultOutputPower(calType);
			double integralDuration = extended ? GetExtendedIntegralDuration(calType) : GetDefaultIntegralDuration(calType);
			this.calculator = new IntegralUtoPCalculator(useExponential, slopedBaseline, calibrationLog);
			calculator.SetExpectedUtoP(-1.7);
			calculator.IntegralDuration = integralDuration;
			if (useExponential)
				calculator.TimeConstantCap = 1000;
			// With defaults this is 120 s, or 300 s when extended.
			this.baselineDuration = extended ? InitialBaselineDurationExtended : InitialBaselineDuration;
			calculator.FinalBaselineDuration = baselineDuration;
		}

		/// <summary> 
		/// Object used by SyncRoot and by other objects to synchronize 
		/// in objects that are accessed by multiple threads.
		/// </summary>
		internal object SyncRoot
		{
			// Start, Stop, Finish, the Listener and PowerSetter all lock on whatever object this
			// currently holds.
			get { return syncRoot; }
			set { syncRoot = value; }
		}

		private static bool Is20ml(MultiCalCalorimeterType? calType)
		{
			// A null type counts as not 20 ml.
			if (calType.HasValue && calType.Value == MultiCalCalorimeterType.CalType20ml)
				return true;
			else
				return false;
		}

		internal static double GetDefaultOutputPower(MultiCalCalorimeterType? calType)
		{
			if (Is20ml(calType))
				return DefaultCalibrationPower_20ml;
			else
				return DefaultCalibrationPower;
		}

		internal static double GetDefaultPulseDuration(MultiCalCalorimeterType? calType)
		{
			if (Is20ml(calType))
				return PulseDuration_20ml;
			else
				return PulseDuration;
		}
		internal static double GetExtendedPulseDuration(MultiCalCalorimeterType? calType)
		{
			if (Is20ml(calType))
				return PulseDurationExtended_20ml;
			else
				return PulseDurationExtended;
		}
		internal static double GetDefaultIntegralDuration(MultiCalCalorimeterType? calType)
		{
			if (Is20ml(calType))
				return IntegralDuration_20ml;
			else
				return IntegralDuration;
		}
		internal static double GetExtendedIntegralDuration(MultiCalCalorimeterType? calType)
		{
			if (Is20ml(calType))
				return IntegralDurationExtended_20ml;
			else
				return IntegralDurationExtended;
		}

		private void RestoreState()
		{
			server.setMeasurementSelection(indexCalorimeter, oldMeasurementSelection);
		}

		// ICalibrator Members
		public void Start()
		{
			lock (this.SyncRoot)
			{
				// A second Start while a calibration is running throws instead of building a new
				// sequence.
				if (isCalibrating) throw new InvalidOperationException("IntegralUtoPExecutor is already started");
				this.isCalibrating = true;

				// require Y side
				oldMeasurementSelection = server.getMeasurementSelection(indexCalorimeter);
				server.setMeasurementSelection(indexCalorimeter, MultiMeasurementSelection.Y);

				MultiCalCalorimeterType? calType = server.GuessCalorimeterType(indexCalorimeter);

				double pulseDuration;
				if (extended)
					pulseDuration = GetExtendedPulseDuration(calType);
				else
					pulseDuration = GetDefaultPulseDuration(calType);


				// With defaults and a non-20 ml type the timeline is: power off, 10 s, training
				// on, 120 s baseline, 30 s pulse at 3 mW, power off, then wait for the calculator
				// before solving.
				sequencer = new Sequencer();
				sequencer.addWait(start_wait);
				sequencer.addAction(new PowerSetter(this, 0));
				sequencer.addWait(10); // wait for command to take effect
				// collect training data while power is off
				sequencer.addAction(new Collect(this));
				sequencer.addWait(baselineDuration);
				sequencer.addAction(new PowerSetter(this, calibrationPower));
				sequencer.addWait(pulseDuration);
				sequencer.addAction(new PowerSetter(this, 0));
				// end training data, needs a little bit more, 
				// so calculator can work from data far enough after power off
				// hence the condition
				sequencer.addCondition(new CollectDoneCond(this));
				// train the calculator
				sequencer.addAction(new Done(this));

				// Both handlers are registered inside the lock, before the sequencer is
				// initialized, so no sample or power notification is handled against a half-built
				// sequence.
				this.server.device.SupervisorRPC.addListener(listener);
				server.OnRawAdd(indexCalorimeter, new RawSignalHandler(OnRaw));

				this.isCalibrating = true;

				// just to make sure calibration has enough data to work from
				sequencer.addWait(end_wait);
				// Called after every step has been added.
				sequencer.initialize();
			}
		}

		public void Stop()
		{
			lock (this.SyncRoot)
			{
				if (isCalibrating)
				{
					server.device.SupervisorRPC.removeListener(listener);
					// Removal works with a fresh delegate because delegates with the same target
					// and method compare equal.
					server.OnRawRemove(indexCalorimeter, new RawSignalHandler(OnRaw));
					// Stop forces the output power to zero itself, whereas Finish relies on the
					// sequence having already switched it off.
					server.setOutputPower(indexCalorimeter, referenceSide, 0, false);
					
					this.isCalibrating = false;
					RestoreState();
				}
			}
		}

		public bool IsActive
		{
			get { return this.isCalibrating; }
		}


		internal static double ApproxTotalDuration
		{
			get
			{
				// Sums only the non-20 ml defaults: 120 + 30 + 3420 = 3570 s; the extended sum is
				// 300 + 300 + 3600 = 4200 s. Start and end waits are not included.
				return InitialBaselineDuration + PulseDuration + IntegralDuration;
			}
		}

		internal static double ApproxExtendedTotalDuration
		{
			get
			{
				return InitialBaselineDurationExtended + PulseDurationExtended + IntegralDurationExtended;
			}
		}

		public double ApproxRemainingDuration
		{
			get
			{
				if (!IsActive)
					return 0;
				else
					return sequencer.CalculateApproximateTimeLeft();
			}
		}

		internal UtoPTrainerBase.CalibrationResults Results
		{
			get { return this.results; }
		}

		internal event EventHandler CalibrationDone;

		#region Private methods

		/// <summary>
		/// Results and state are updated under the lock, but the event is raised after releasing
		/// it, from a local copy of the delegate, so handlers run without holding SyncRoot.
		/// </summary>
		private void Finish(UtoPTrainerBase.CalibrationResults results)
		{
			EventHandler del;

			lock (this.SyncRoot)
			{
				this.results = results;

				RestoreState();
				isCalibrating = false;

				server.device.SupervisorRPC.removeListener(listener);
				server.OnRawRemove(indexCalorimeter, new RawSignalHandler(OnRaw));
			}

			del = this.CalibrationDone;
			if (del != null)
				del(this, EventArgs.Empty);
		}

		private void OnRaw(double time, int indexCalorimeter, double rawAd, double rawHeatflow)
		{
			// Samples from other calorimeters are ignored, so they neither train nor advance this
			// sequence.
			if (indexCalorimeter != this.indexCalorimeter)
				return;
			if (doTrain)
			{
				Tam4.VanillaCalorimeterAdData adData = server.getADData(indexCalorimeter);

				// Maps the raw A/D fraction to a voltage around mid-scale, e.g. rawAd 0.6, span 2
				// and gain 1000 give 0.0002.
				double uX = (rawAd - 0.5) * adData.adSpan / adData.gain;
				GaltaVan.Util.AbsTime absTime = server.ToAbsoluteTime(time);
				// A false return means the calculator has enough data, so training stops and the
				// CollectDoneCond becomes satisfied.
				if (!calculator.AddMeasured(absTime, uX))
				{
					isDone = true; // it was enough
					doTrain = false;
				}
			}

			// Copied to a local because Start can replace the field; polling happens on every
			// sample of this calorimeter, training or not.
			Sequencer seq = sequencer;
			if (seq != null)
				seq.poll(time);
		}


		#endregion

		#region Machinery

		private class Listener : TAM4MultiCalorimeterSupervisorAdapter
		{
			private IntegralUtoPExecutor owner;

			internal Listener(IntegralUtoPExecutor owner)
			{
				this.owner = owner;
			}


			public override void OutputPowerSet(double time, int indexCalorimeter, bool bHeater, int value)
			{
				if (indexCalorimeter != owner.indexCalorimeter)
					return;

				// The end check runs before the begin check, so a single notification cannot both
				// open and close the same pulse.
				if (owner.hasPendingEndPulse)
				{
					owner.hasPendingEndPulse = false;
					double pulseDuration = time - owner.timeBeginPulse;
					double joules;
					lock (owner.SyncRoot)
					{
						// Energy is the power the server reported times the measured duration,
						// e.g. 0.003 W for 30 s gives 0.09 J.
						joules = owner.actualCalibrationOutput * pulseDuration;
						owner.calculator.EndPulse(pulseDuration, joules);
					}
				}
				if (owner.hasPendingBeginPulse)
				{
					owner.timeBeginPulse = time;
					owner.hasPendingBeginPulse = false;
					owner.hasPendingEndPulse = true;
				}
			}


		}

		private class PowerSetter : Sequencer.Action
		{
			private IntegralUtoPExecutor owner;
			private double measurementPower;

			internal PowerSetter(IntegralUtoPExecutor owner, double measurementPower)
			{
				this.owner = owner;
				this.measurementPower = measurementPower;
			}

			#region Action Members

			public void execute()
			{
				try
				{
					// The flags and BeginPulse are set before setOutputPower is called, so the
					// Listener already sees the pending begin when the device reports the power
					// change.
					if (measurementPower != 0)
					{
						lock (owner.SyncRoot)
						{
							// tell calculator to look for power off again
							owner.hasPendingBeginPulse = true;
							owner.calculator.BeginPulse();
						}
					}
					double actual = owner.server.setOutputPower(owner.indexCalorimeter, owner.referenceSide, measurementPower, false);
					// Only a non-zero pulse records the actual power, so switching off does not
					// overwrite the value used for the energy.
					if (measurementPower != 0)
						owner.actualCalibrationOutput = actual;
				}
				catch (Com.Rpc.RPCException)
				{ }
			}

			#endregion
		}

		private class Collect : Sequencer.Action
		{
			private IntegralUtoPExecutor owner;

			internal Collect(IntegralUtoPExecutor owner)
			{
				this.owner = owner;
			}

			#region Action Members

			public void execute()
			{
				// From here OnRaw passes each sample of this calorimeter to the calculator.
				owner.doTrain = true;
			}

			#endregion
		}

		private class CollectDoneCond : Sequencer.Condition
		{
			private IntegralUtoPExecutor owner;
			internal CollectDoneCond(IntegralUtoPExecutor owner)
			{
				this.owner = owner;
			}

			#region Condition Members

			public void initialize()
			{
			}

			public bool isSatisfied()
			{
				// Stays unsatisfied until OnRaw has seen the calculator refuse more data.
				if (!owner.isDone)
					return false;
				owner.doTrain = false;
				return true;
			}

			public double ApproximateRemainingDuration(bool isInitialized)
			{
				return owner.calculator.CalculateApproximateTimeLeft();
			}
			
			#endregion
		}

		private class Done : Sequencer.Action
		{
			private IntegralUtoPExecutor owner;
			internal Done(IntegralUtoPExecutor owner)
			{
				this.owner = owner;
			}

			#region Action Members

			public void execute()
			{
				// Runs inside the sequencer poll made from OnRaw, so Finish is reached from the
				// raw-signal callback.
				UtoPTrainerBase.CalibrationResults results = owner.calculator.Solve();
				owner.Finish(results);
			}

			#endregion
		}

		#endregion

	}
}
