/*
 * Runs a timed U-to-P calibration of a TAM4 calorimeter. It first overrides the server's gain and
 * resend behaviour and turns temperature regulation off. It then drives a Sequencer through
 * optional gain-switch offset collection, a baseline, one heat pulse and a wait for the integral
 * calculator to finish. The Sequencer advances only when Listener.TwinRaw polls it, and that same
 * callback feeds converted AD samples to the calculator while doTrain is set, so every step waits
 * on incoming device data. The nested action classes share state through the owner's fields, and
 * CalibrationDone or Stop must run to remove the server overrides again.
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Calibrates the U to P conversion in TAM4 ACal software.
	/// </summary>
	internal class IntegralUtoPCalibrator : ICalibrator
	{
		/// <summary>
		/// When true, every duration below uses its short value, for example 30 s instead of 2 * 60
		/// = 120 s for the initial baseline.
		/// </summary>
		private static readonly bool Debug = false;

		/// <summary>
		/// These are static, so values read from the ini file by one constructor carry over to
		/// every later instance; start_wait is the first step of the sequence and end_wait is
		/// appended after the Done step.
		/// </summary>
		private static double start_wait = 0.0;
		private static double end_wait = 0.0;

		/// <summary>
		/// These are not readonly because the constructor may overwrite the baseline and
		/// gain-change waits from the ini file; the pulse and integral durations cannot be
		/// overridden that way.
		/// </summary>
		private static double InitialBaselineDuration = Debug ? 30 : 2 * 60;
		private static double InitialBaselineDurationExtended = Debug ? 30 : 5 * 60;
		private static readonly double PulseDuration = Debug ? 10 : 30;
		private static readonly double PulseDurationExtended = Debug ? 60 : (300);
		private static readonly double PulseDurationMacroCal = Debug ? 10 : 30;
		private static readonly double PulseDurationExtendedMacroCal = Debug ? 60 : (300);
		private static readonly double IntegralDuration = Debug ? 60 : (25 * 60);
		private static readonly double IntegralDurationExtended = Debug ? 60 : (35 * 60);
		private static readonly double IntegralDurationMacroCal = Debug ? 60 : (70 * 60);
		private static readonly double IntegralDurationExtendedMacroCal = Debug ? 60 : (90 * 60);
		private static double GainChangeWaitDuration = Debug ? 10 : (60);
		private static double GainChangeWaitDurationExtended = Debug ? 10 : (120);
		/// <summary>
		/// Headroom for tweak mode: the pulse power times 1.2 must fit within half the high-gain U
		/// range, or low gain is used.
		/// </summary>
		private const double GainMargin = 0.2;

		/// <summary>
		/// Pulse powers passed as the first argument of Calibrate; MacroCal calorimeters get larger
		/// pulses.
		/// </summary>
		private const double DefaultCalibrationPower = 0.0002;
		private const double DefaultCalibrationPowerExtended = 0.0002;
		private const double DefaultCalibrationPowerMacroCal = 0.01;
		private const double DefaultCalibrationPowerExtendedMacroCal = 0.004;

		private CalorimeterSupervisorServer server;
		private CalibrationLog calibrationLog;

		private bool tweak;
		private bool calibrateGainSwitchOffset;
		private bool extended;
		private IntegralUtoPCalculator calculator;
		private GainSwitchOffsetCalculator gainSwitchOffsetCalculator;

		/// <summary>
		/// Initialised from the default statics; the constructor replaces them according to the
		/// calorimeter type unless reading the type throws.
		/// </summary>
		private double calibrationPower = DefaultCalibrationPower;
		internal double pulseDuration = DefaultPulseDuration;
		internal double integralDuration = DefaultIntegralDuration;
		private double baselineDuration;
		private UserId idUser = UserId.Empty;
		private Guid guidResults = Guid.Empty;
		private Listener listener;

		/// <summary>
		/// doTrain gates feeding samples to the calculator, and isDone is set once the calculator
		/// stops accepting samples; both are written from the listener and the sequencer actions.
		/// </summary>
		private bool isCalibrating = false;
		private double currentOutput = 0.0;
		private bool doTrain = false;
		private bool isDone = false;
		private Sequencer sequencer = new Sequencer();
		GaltaVan.Util.AbsTime timeCalibrationStarted;
		private bool hiGain;
		/// <summary>
		/// Amplifier gain used to turn AD readings into U: 10000 on high gain, otherwise read from
		/// the low-gain coefficients.
		/// </summary>
		private double gain;
		private bool doCollectGainSwitchData = false;
		/// <summary>
		/// The gain actually in force, changed by GainSetter so that gain-switch samples are tagged
		/// correctly; hiGain stays the gain chosen for the pulse.
		/// </summary>
		private bool currentGainHi;

		/// <summary>
		/// Used only by the remaining-time estimate in CollectDone.
		/// </summary>
		private AbsTime timePulseStart;
		private bool hasPulseEnded;

		internal IntegralUtoPCalibrator(CalorimeterSupervisorServer server, bool extended,
			UserId idUser, CalibrationLog calibrationLog)
		{
			// Fallback used if the calorimeter type cannot be read.
			double expectedUtoP = 1.1;

			this.server = server;
			this.extended = extended;
			this.idUser = idUser;
			this.calibrationLog = calibrationLog;

			if(calibrationLog != null)
			{
				calibrationLog.addComment("TAM4.Calorimeter.IntegralUtoPCalibrator called");
			}

			// Read custom calibration parameters from the ini file
			try {
				// Only keys present in the tam4_calorimeter_integral_utop section replace the
				// statics; any exception is logged and the built-in values stay.
				IniFile iniFileCalibration = 
					new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
				if(iniFileCalibration != null)
				{
					if (calibrationLog != null)
					{
						calibrationLog.addComment("TAM4.Calorimeter.IntegralUtoPCalibrator overriding defaults " +
							"using calibration.ini file");
					}

                    double? ndouble = iniFileCalibration.ReadDoubleAndConvert("tam4_calorimeter_integral_utop", "start_wait", IniFile.TimeUnits.Seconds);
                    if (ndouble.HasValue) start_wait = ndouble.Value;
                    
                    ndouble = iniFileCalibration.ReadDoubleAndConvert("tam4_calorimeter_integral_utop", "end_wait", IniFile.TimeUnits.Seconds);
                    if (ndouble.HasValue) end_wait = ndouble.Value;

                    ndouble = iniFileCalibration.ReadDoubleAndConvert("tam4_calorimeter_integral_utop", "gain_change_wait_duration", IniFile.TimeUnits.Seconds);
                    if (ndouble.HasValue) GainChangeWaitDuration = ndouble.Value;

                    ndouble = iniFileCalibration.ReadDoubleAndConvert("tam4_calorimeter_integral_utop", "gain_change_wait_duration_extended", IniFile.TimeUnits.Seconds);
                    if (ndouble.HasValue) GainChangeWaitDurationExtended = ndouble.Value;

                    ndouble = iniFileCalibration.ReadDoubleAndConvert("tam4_calorimeter_integral_utop", "initial_baseline_duration", IniFile.TimeUnits.Seconds);
                    if (ndouble.HasValue) InitialBaselineDuration = ndouble.Value;

                    ndouble = iniFileCalibration.ReadDoubleAndConvert("tam4_calorimeter_integral_utop", "initial_baseline_duration_extended", IniFile.TimeUnits.Seconds);
                    if (ndouble.HasValue) InitialBaselineDurationExtended = ndouble.Value;
				}
			}
			catch(Exception e)
			{
				if(calibrationLog != null)
				{
					calibrationLog.addComment(e.Message);
				}
			}

			// Created here, but only registered with the RPC in Start, and removed again in Stop
			// or CalibrationDone.
			listener = new Listener(this);

			bool doCollectForward = false;
			bool doCollectBackward = true;
			calculator = new IntegralUtoPCalculator(doCollectForward, doCollectBackward,
				this.calibrationLog);

			gainSwitchOffsetCalculator = new GainSwitchOffsetCalculator(server, true, calibrationLog);

			try {
				DataSet calorimeterData = server.device.calorimeterData;
				CalorimeterType ctype = (CalorimeterType)calorimeterData.getRawInteger(
					"persistentData.publicData.calorimeterType");
				// MacroCal example: an extended run gives power 0.004, a 300 s pulse and a 90 * 60
				// = 5400 s integral; a non-extended run uses 0.01, 30 s and 4200 s.
				switch(ctype)
				{
					case CalorimeterType.TypeMacroCal:
						calibrationPower = extended ? DefaultCalibrationPowerExtendedMacroCal : DefaultCalibrationPowerMacroCal;
						expectedUtoP = 2.5;
						calculator.IntegralDuration = extended ? IntegralDurationExtendedMacroCal : IntegralDurationMacroCal;
						pulseDuration = extended ? PulseDurationExtendedMacroCal : PulseDurationMacroCal;
						integralDuration = extended ? IntegralDurationExtendedMacroCal : IntegralDurationMacroCal;
						break;

					// Every other type uses the same power whether extended or not; only the times
					// change (300 s pulse and 2100 s integral extended, 30 s and 1500 s
					// otherwise).
					default:
						expectedUtoP = 1.1;
						calibrationPower = DefaultCalibrationPower;
						calculator.IntegralDuration = extended ? IntegralDurationExtended : IntegralDuration;
						pulseDuration = extended ? PulseDurationExtended : PulseDuration;
						integralDuration = extended ? IntegralDurationExtended : IntegralDuration;
						break;
				}
			}
			catch(DataSetException e)
			{
				// On failure the field defaults stay, calculator.IntegralDuration is not set here,
				// and the expected U-to-P remains 1.1.
				Unexpected.exception(e);
			}

			calculator.SetExpectedUtoP(expectedUtoP);

			// Read after the ini overrides, so a configured length is used both for the pre-pulse
			// baseline wait and for the calculator's final baseline.
			baselineDuration = extended ? InitialBaselineDurationExtended : InitialBaselineDuration;
			calculator.FinalBaselineDuration = baselineDuration;
		}

		/// <summary>
		/// Can be changed after construction; Start reads it when choosing the gain and building
		/// the pulse.
		/// </summary>
		internal double OutputPower
		{
			get { return calibrationPower; }
			set { calibrationPower = value; }
		}

		internal DoubleEx HeatsinkTimeConstant
		{
			get { return calculator.OverallBaselineTimeConstant; }
			set { calculator.OverallBaselineTimeConstant = value; }
		}

		/// <summary>
		/// The static Default properties return the non-extended values; DefaultBaselineDuration
		/// reflects any ini override a constructor has already applied.
		/// </summary>
		internal static double DefaultOutputPower
		{
			get { return DefaultCalibrationPower; }
		}

		internal static double DefaultOutputPowerMacroCal
		{
			get { return DefaultCalibrationPowerMacroCal; }
		}

		internal static double DefaultPulseDuration
		{
			get { return PulseDuration; }
		}

		internal static double DefaultPulseDurationMacroCal
		{
			get { return PulseDurationMacroCal; }
		}

		internal static double DefaultIntegralDuration
		{
			get { return IntegralDuration; }
		}

		internal static double DefaultIntegralDurationMacroCal
		{
			get { return IntegralDurationMacroCal; }
		}

		internal static double DefaultBaselineDuration
		{
			get { return InitialBaselineDuration; }
		}

		/// <summary>
		/// Removes all four server overrides that Start adds; it is called from both Stop and
		/// CalibrationDone, even when nothing was added.
		/// </summary>
		private void RestoreState()
		{
			server.RemoveHeaterGainOverride(this);
			server.removeGainOverride(this);

			server.RemoveRegulationResendInhibit(this);
			server.RemoveADResendInhibit(this);
		}

		public void Start(bool tweak, bool calibrateGainSwitchOffset)
		{
			using(server.SyncRoot.Lock())
			{
				// A second Start while a run is active returns without effect.
				if(isCalibrating) return;

				this.tweak = tweak;
				this.calibrateGainSwitchOffset = calibrateGainSwitchOffset;

				try
				{
					hiGain = true;

					// Example with uToP 1.1: halfRange = 0.00025 * 1.1 = 0.000275, and the default
					// power gives 0.0002 * 1.2 = 0.00024, which fits, so high gain stays;
					// MacroCal's 0.01 * 1.2 = 0.012 does not fit, so low gain is chosen. Without
					// tweak, high gain is always used.
					if(tweak)
					{
						CalorimeterSupervisorServer.AdConstants adConstants = 
							server.getADConstants(AbsTime.Now);
						double uToP = adConstants.uToP;
						const double uRange = 0.0005;
						double orgOffset = uRange * 0.5;
						double halfRange = Math.Abs(orgOffset * uToP);
						if(calibrationPower * (1.0 + GainMargin) > halfRange)
						{
							hiGain = false;
						}
					}

					if(hiGain)
					{
						gain = 10000.0;
					}
					else
					{
						DataSet gainData = server.device.calorimeterData.getDataSet(
							"persistentData.publicData.adCoefficients.loGainData");
						gain = gainData.getRawFloat("gain");
					}

					currentGainHi = hiGain;

					// Each override added here is removed in RestoreState, keyed by this instance.
					server.addGainOverride(this, hiGain);
					server.AddRegulationResendInhibit(this);
					server.AddADResendInhibit(this);
					server.AddHeaterGainOverride(this, true);

					timeCalibrationStarted = AbsTime.Now;
                    
					// RPC failures while changing device settings are swallowed, so the sequence
					// is still built.
					try
					{
                        server.CacheSetRegulationHeater(HeaterId.Heat1, HeaterId.Heat1, HeaterId.Heat2, 0.0);

						// Temperature regulation must be off
						server.calorimeterRPC.SetRegulationMethod(0, 0.0, 0.0, 0.0);
						server.calorimeterRPC.SetRegulationPID(0, 0.0, 0.0, 0.0);

						server.calorimeterRPC.SetDifferentialMeasurement(true);

						server.calorimeterRPC.SetHeatflowCorrection(1.0, 0.0);
					}
					catch(LabAssistant.Devices.Com.Rpc.RPCException)
					{}

					// The step order is fixed: zero power, optional offset measurement at the
					// opposite gain and back, a 10 s settle, baseline collection, the pulse, then
					// waiting until the calculator reports done.
					sequencer = new Sequencer();
					sequencer.addWait(start_wait);
					sequencer.addAction(new PowerSetter(this, 0.0));
					if(calibrateGainSwitchOffset)
					{
						sequencer.addAction(new GainSetter(this, !hiGain));
						// Adds 10 s to the gain-change settle time, for example 10 + 60 = 70 s for
						// a non-extended run.
						sequencer.addWait(10.0 + (extended ? GainChangeWaitDurationExtended : GainChangeWaitDuration));
						sequencer.addAction(new BeginCollectGainSwitchOffset(this));
						sequencer.addWait(extended ? InitialBaselineDurationExtended : InitialBaselineDuration);
						sequencer.addAction(new EndCollectGainSwitchOffset(this));
						sequencer.addAction(new GainSetter(this, hiGain));
						sequencer.addWait(extended ? GainChangeWaitDurationExtended : GainChangeWaitDuration);
					}
					sequencer.addWait(10.0);
					if(calibrateGainSwitchOffset)
					{
						// Offset collection at the pulse gain overlaps the baseline, so both gains
						// contribute data to the offset calculator.
						sequencer.addAction(new BeginCollectGainSwitchOffset(this));
					}
					sequencer.addAction(new Collect(this));
					sequencer.addWait(baselineDuration);
					if(calibrateGainSwitchOffset)
					{
						sequencer.addAction(new EndCollectGainSwitchOffset(this));
					}
					sequencer.addAction(new Pulse(this, calibrationPower, pulseDuration));
					sequencer.addCondition(new CollectDone(this));
					sequencer.addAction(new Done(this));

					// Once registered, every TwinRaw callback polls the sequencer, so no step
					// advances without incoming data.
					server.calorimeterRPC.addListener(listener);
					isCalibrating = true;

					DataSet data = server.device.calorimeterData;
					data.setBoolean("volatileData.publicData.stateData.isCalibratingGain", true);
					double relTime = server.getCurrentRelativeTime();
					server.onRawDynamicCalibrationStarted(relTime);

					// Appended after Done, so this wait follows the result step.
					sequencer.addWait(end_wait);

					sequencer.initialize();
				}
				catch(LabAssistant.Devices.Com.Rpc.RPCException)
				{}
			}
		}

		public void Stop()
		{
			using(server.SyncRoot.Lock())
			{
				// Overrides are removed even when no run is active; the remaining steps happen
				// only while calibrating.
				RestoreState();

				if(isCalibrating)
				{
					server.calorimeterRPC.removeListener(listener);
					isCalibrating = false;

					try {
						DataSet data = server.device.calorimeterData;
						data.setBoolean("volatileData.publicData.stateData.isCalibratingGain", false);

						// This stops the in-flight heat pulse
						server.calorimeterRPC.Calibrate(0, 1.0);

						double relTime = server.getCurrentRelativeTime();
						server.onGainCalibrationAborted(relTime);

						// Resent after the inhibits are lifted, because Start changed regulation
						// and heatflow correction on the device directly.
						server.sendHeatflowCorrectionData();
						server.sendRegulationData();
					}
					catch(LabAssistant.Devices.Com.Rpc.RPCException)
					{}
				}
			}
		}

		public bool IsActive
		{
			get { return isCalibrating; }
		}

		public double ApproxRemainingDuration
		{
			get
			{
				// Reports zero once the calculator has stopped accepting samples; otherwise it
				// returns the sequencer's estimate.
				if(isDone) return 0.0;

				return sequencer.CalculateApproximateTimeLeft();
			}
		}

		private void CalibrationDone()
		{
			using(server.SyncRoot.Lock())
			{
				DataSet data = server.device.calorimeterData;
				RestoreState();

				// Runs before the low-gain offset is read below.
				if(calibrateGainSwitchOffset)
				{
					gainSwitchOffsetCalculator.SolveAndSetLoGainADAdditionalOffset();
				}

				double loGainAdditionalOffsetUv;
				if(hiGain)
				{
					loGainAdditionalOffsetUv = 0.0;
				}
				else
				{
					DataSet gainData = server.device.calorimeterData.getDataSet(
						"persistentData.publicData.adCoefficients.loGainData");
					loGainAdditionalOffsetUv = gainData.getRawFloat("adAdditionalOffset");
				}

				// Puts the stored low-gain offset on the same scale TwinRaw uses for samples, for
				// example 2.0 * 5 / 100 = 0.1 at gain 100; on high gain the offset is zero.
				double gainOffsetFraction = loGainAdditionalOffsetUv * 5.0 / gain;
				calculator.UOffset = gainOffsetFraction;

				// A null result skips writing constants, but the power is still switched off and
				// completion is still reported.
				IntegralUtoPCalculator.CalibrationResults results = calculator.Solve();
				try {
					if(results != null)
					{
						DataSet calData = data.getDataSet("persistentData.publicData.adCoefficients");
						DoubleEx temperature = DoubleUtilities.DoubleExFromDouble(server.getTemperature(AbsTime.Undefined));
						if(temperature.Valid)
						{
							// Tweak keeps the stored constants and passes a relative correction:
							// for example, a solved 1.12 against a current 1.1 gives a factor of
							// about 1.018, and xU shifts U by the solved offset less the part
							// implied by the AD offset's distance from 0.5.
							if(tweak)
							{
								CalorimeterSupervisorServer.AdConstants adConstants = 
									server.getADConstants(AbsTime.Now); 
								double uToP = adConstants.uToP;
								double adOffset = adConstants.adOffset;
								double uToPrelative = results.UToP / uToP;

								// This is the change in U needed to bring the
								// AD offset back to 0.5.
								const double uRange = 0.0005;
								// Example: adOffset 0.52 gives 0.02 * 0.0005 = 0.00001.
								double halfRange = (adOffset - 0.5) * uRange;
								
								double xU;
								xU = (results.UOffset - halfRange) * results.UToP;

								double newOffset = results.UOffset * gain / 5.0 + 0.5;

								// Tweak the calibration constants
								double dU;
								dU = (newOffset - adOffset) * uRange  * uToP;

								server.SetGainAndOffset(uToPrelative, xU, idUser, guidResults,
									CalorimeterGainCalibrationMethod.intercept,
									hiGain, timeCalibrationStarted, temperature);
							}
							else
							{
								// A full calibration writes the absolute U-to-P and a centred 0.5
								// offset, then applies a neutral factor of 1.0 and a shift of 0.0.
								using(calData.Lock(LockType.WRITE))
								{
									calData.setFloat("uToP", results.UToP);
									calData.setFloat("offset", 0.5);
									calData.setTime("timeLastCalibration",
										timeCalibrationStarted.ToDouble());
									calData.setFloat("temperatureLastCalibration", temperature);
								}

								server.SetGainAndOffset(1.0, 0.0, idUser, guidResults,
									CalorimeterGainCalibrationMethod.intercept, hiGain,
									timeCalibrationStarted, temperature);

								server.FlagCalibratedConstantsChanged(timeCalibrationStarted);
							}
						}
						else
						{
							// Without a valid temperature nothing is stored, but the run still
							// finishes.
							CalibrationLogger.LogError(calibrationLog, "IntegralUtoPCalibrator failed to retrieve relevant temperature");
						}
					}

					// For the power to go off anyway
					server.calorimeterRPC.Calibrate(0, 1.0);

					AbsTime timeNow = AbsTime.Now;
					server.onGainCalibrationDone(server.toRelativeTime(timeNow));

					server.sendHeatflowCorrectionData();
					server.sendRegulationData();
				}
				catch(DataSetException e)
				{
					Unexpected.exception(e);
				}
				catch(LabAssistant.Devices.Com.Rpc.RPCException)
				{}

				// Placed outside the try, so the run is ended even after a caught exception.
				data.setBoolean("volatileData.publicData.stateData.isCalibratingGain", false);
				server.calorimeterRPC.removeListener(listener);
				isCalibrating = false;
			}
		}

		private class Listener : TAM4CalorimeterAdapter
		{
			private IntegralUtoPCalibrator owner;

			internal Listener(IntegralUtoPCalibrator owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Example: ad 0.6 at gain 10000 gives 0.1 * 5 / 10000 = 0.00005. When AddMeasured
			/// returns false the calculator needs no more samples, and CollectDone then sees this
			/// through isDone.
			/// </summary>
			public override void TwinRaw(double time, double ad, double power, double heat)
			{
				if(owner.doTrain)
				{
					// AD value times U per count gives U
					double y = (ad - 0.5) * 5.0 / owner.gain;
					AbsTime absTime = owner.server.calorimeterRPC.toAbsTime(time);
					if(!owner.calculator.AddMeasured(absTime, y))
					{
						owner.isDone = true;
						owner.doTrain = false;
					}
				}

				// Fed with the raw AD value and the currently active gain, not the converted U.
				if(owner.doCollectGainSwitchData)
				{
					owner.gainSwitchOffsetCalculator.Input(time, ad, owner.currentGainHi);
				}

				// This poll is the only thing that advances the sequence.
				Sequencer s = owner.sequencer;
				if(s != null) s.poll(time);
			}

			public override void CalibrationData(double time, double duration)
			{
				// Energy of the finished pulse, for example 0.0002 * 30 = 0.006; zero energy, as
				// from power-off calls made before any pulse, is ignored.
				double energy = owner.currentOutput * duration;
				if(energy == 0.0) return;

				using(owner.server.SyncRoot.Lock())
				{
					owner.calculator.EndPulse(duration, energy);
					owner.hasPulseEnded = true;
				}
			}
		}

		/// <summary>
		/// Used here only with zero power, which gives a 1 s duration; a nonzero power would run
		/// for a million seconds.
		/// </summary>
		private class PowerSetter : Sequencer.Action
		{
			private IntegralUtoPCalibrator owner;
			private double power;
			double duration;

			internal PowerSetter(IntegralUtoPCalibrator owner, double power)
			{
				this.owner = owner;
				this.power = power;
				// calibrateTurnOffPower sets the output power to zero for as long as duration.
				// Very long duration means permanent.
				duration = (power != 0.0) ? 1000000.0 : 1.0;
			}

			public void execute()
			{
				// Output power calibrateTurnOffPower power for duration seconds
				try {
					owner.server.calorimeterRPC.Calibrate(power, duration);
				}
				catch(LabAssistant.Devices.Com.Rpc.RPCException)
				{}
			}
		}

		private class Pulse : Sequencer.Action
		{
			private IntegralUtoPCalibrator owner;
			private double power;
			private double duration;

			internal Pulse(IntegralUtoPCalibrator owner, double power, double duration)
			{
				this.owner = owner;
				this.power = power;
				this.duration = duration;
			}

			public void execute()
			{
				using(owner.server.SyncRoot.Lock())
				{
					owner.calculator.BeginPulse();
					owner.timePulseStart = AbsTime.Now;
				}

				try {
					// Set before Calibrate so that the later CalibrationData callback can compute
					// the pulse energy.
					owner.currentOutput = power;

					// Output power calibrateTurnOffPower power for duration seconds
					owner.server.calorimeterRPC.Calibrate(power, duration);
				}
				catch(LabAssistant.Devices.Com.Rpc.RPCException)
				{}
			}
		}

		private class GainSetter : Sequencer.Action
		{
			private IntegralUtoPCalibrator owner;
			private bool hiGain;
			internal GainSetter(IntegralUtoPCalibrator owner, bool hiGain)
			{
				this.owner = owner;
				this.hiGain = hiGain;
			}

			public void execute()
			{
				// Updating currentGainHi makes later samples carry the newly selected gain.
				owner.server.addGainOverride(owner, hiGain);
				owner.currentGainHi = hiGain;
			}
		}

		private class BeginCollectGainSwitchOffset : Sequencer.Action
		{
			private IntegralUtoPCalibrator owner;

			internal BeginCollectGainSwitchOffset(IntegralUtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.doCollectGainSwitchData = true;
			}
		}

		private class EndCollectGainSwitchOffset : Sequencer.Action
		{
			private IntegralUtoPCalibrator owner;

			internal EndCollectGainSwitchOffset(IntegralUtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.doCollectGainSwitchData = false;
			}
		}

		private class Collect : Sequencer.Action
		{
			private IntegralUtoPCalibrator owner;

			internal Collect(IntegralUtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				// Starts passing converted samples to the calculator at the start of the baseline.
				owner.doTrain = true;
			}
		}

		private class CollectDone : Sequencer.Condition
		{
			private IntegralUtoPCalibrator owner;

			internal CollectDone(IntegralUtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public void initialize()
			{}

			public bool isSatisfied()
			{
				if(!owner.isDone) return false;

				// Also stops training, so no further samples reach the calculator once it is done.
				owner.doTrain = false;

				return true;
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				// Example with a 30 s pulse and a 1500 s integral: 1530 before the sequence
				// starts, 20 + 1500 = 1520 at 10 s into the pulse, and the calculator's own
				// estimate after the pulse ends.
				if(!isInited)
				{
					return owner.pulseDuration + owner.integralDuration;
				}

				if(!owner.hasPulseEnded)
				{
					double approxPulseEnd = owner.timePulseStart.ToDouble() + owner.pulseDuration;
					double approxRemainingPulse = approxPulseEnd - AbsTime.Now.ToDouble();

					return approxRemainingPulse + owner.integralDuration;
				}
				else
				{
					// Just use approxy remaining time from the calculator
					return owner.calculator.CalculateApproximateTimeLeft();
				}
			}
		}

		private class Done : Sequencer.Action
		{
			private IntegralUtoPCalibrator owner;

			internal Done(IntegralUtoPCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				// Runs the result step inside the sequencer poll, that is, from a TwinRaw
				// callback.
				owner.CalibrationDone();
			}
		}
	}
}
