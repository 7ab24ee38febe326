/*
 * Runs one calibration set at a single temperature across the calorimeters that are enabled when
 * it is built, driven by a Sequencer that the caller polls through isCalibrationDone.
 * startCalibration queues the steps: initial waits, heater calibration, a per-channel wait for a
 * stable heat-flow signal that starts each channel's gain calibration, a wait for those
 * calibrations, optional temperature-dynamics calibration, and finally DoneAction, which gathers
 * the resulting constants into per-channel vectors. The nested step classes all work on the
 * owner's shared state: calorimeterIndices, isAborted, isStable, stabilityConditions and
 * isFullyAborted. OnRaw, registered in the constructor, feeds converted raw samples into the
 * stability conditions. Store then writes the gathered points into device data, and Conclude or
 * abort unregisters OnRaw and turns temperature correction back on.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Devices.Implementations;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	/// <summary>
	/// Temperature range calibration for all calorimeters at once.
	/// </summary>
	public class TemperatureRangeCalibrationHandler : TemperatureRangeCalibrateeInterface
	{
		/// <summary>
		/// When set, this selects the short durations and the looser threshold on the following
		/// lines.
		/// </summary>
		static readonly bool DEBUG = false;

		/// <summary>
		/// Durations are in seconds. These fields are static and not readonly, so overrides the
		/// constructor reads from the ini file stay in effect for every later instance in the
		/// process.
		/// </summary>
		static double start_wait = 1800;
		static double end_wait = 0;
		static double STABILITY_START_WAIT_DURATION	= 0;
		/// <summary>
		/// startCalibration subtracts this from the current time to get
		/// timeThresholdIsCalibrationNew. For example, a start at t=1000 with margin 10 gives 990,
		/// so heater data stamped after 990 counts as new.
		/// </summary>
		static double TIME_COMPARE_MARGIN = 10;

		/// <summary>
		/// This is readonly, so unlike the durations below it cannot be overridden from the ini
		/// file.
		/// </summary>
		static readonly double STABILITY_HEATFLOW_STDDEV_THRESHOLD = DEBUG ? 0.001 : 0.000001;
		static double STABILITY_WINDOW_WIDTH	= DEBUG ?         60 :         3600;
		/// <summary>
		/// The stability timeout starts counting when the stability step initializes. The full
		/// timeout starts counting in startCalibration and covers the whole set: 18000 s and 72000
		/// s in normal mode.
		/// </summary>
		static double STABILITY_TIMEOUT			= DEBUG ?        300 :        18000;
		static double FULL_TIMEOUT				= DEBUG ?      12000 :        72000;

		/// <summary>
		/// Controls both whether the dynamics steps are queued and whether DoneAction copies
		/// temperatureDynamics constants.
		/// </summary>
		bool calibrateDynamics = true;

		bool usePulseCalibration = true;
		bool useExtendedCalibration = true;

		class CalibrateHeatersAction : Sequencer.Action, Sequencer.ActionOrCondition
		{
			TemperatureRangeCalibrationHandler owner;
			internal CalibrateHeatersAction(TemperatureRangeCalibrationHandler owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				// After a full abort the action only logs, so the later steps can run through to
				// DoneAction.
				if (owner.isFullyAborted) {
					owner.logEvent("Heater calibration omitted, since calibration set is aborted");
				} else {
					owner.logEvent("Heater calibration started");
					owner.server.StartFullHeaterCalibration(owner.calibrationLog);
				}
			}
		}

		class CalibrateHeatersDoneCondition : Sequencer.Condition, Sequencer.ActionOrCondition
		{
			TemperatureRangeCalibrationHandler owner;

			internal CalibrateHeatersDoneCondition(TemperatureRangeCalibrationHandler owner)
			{
				this.owner = owner;
			}

			BooleanValue isCalibratingValue;
			public void initialize()
			{
				try {
					// The value object is fetched once here, and isSatisfied reads it through
					// Get() on each poll.
					isCalibratingValue = ((BooleanValue)owner.server.device.multicalorimeterData.getValue("volatileData.publicData.stateData.isCalibratingHeaters"));
				} catch (DataSetException e) {
					Unexpected.exception(e);
				}
			}

	
			public bool isSatisfied()
			{
				// A full abort counts as satisfied so the sequencer does not stall on a
				// calibration that will not finish.
				if (owner.isFullyAborted) {
					return true;
				}

				bool result = ! isCalibratingValue.Get().booleanValue();

				if (result) {
					owner.logEvent("Heater calibration done");
				}

				return result;
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				return(0.0);
			}

		}

		/// <summary>
		/// Each channel starts its own gain calibration as soon as its own signal is stable, so
		/// channels do not wait for each other. The step ends when all channels are stable or the
		/// stability watchdog expires.
		/// </summary>
		class SignalStableConditionThenCalibrateAd : Sequencer.Condition, Sequencer.ActionOrCondition
		{
			TemperatureRangeCalibrationHandler owner;

			internal SignalStableConditionThenCalibrateAd(TemperatureRangeCalibrationHandler owner)
			{
				this.owner = owner;
			}

			public void initialize()
			{
				// The watchdog and the isStable flags are created when the sequencer reaches this
				// step, so the stability timeout counts from here and not from the start of the
				// set.
				owner.stabilityWatchdog = new PollWatchdog(STABILITY_TIMEOUT);

				owner.isStable = new bool[owner.stabilityConditions.Length];
				for (int i = 0; i < owner.stabilityConditions.Length; i++) {
					owner.stabilityConditions[i].reset();
				}

				owner.logEvent("Waiting for calorimeters signal to stabilize");
			}


			public bool isSatisfied() 
			{
				double _time = AbsTime.GetDoubleAbsoluteTime();

				bool isTimedOut = owner.stabilityWatchdog.isTimedOut(_time);
				// On timeout, each channel that is still unstable is judged by its approximate
				// standard deviation. NaN or exactly zero aborts that channel; any other value
				// starts its gain calibration anyway. The step then returns true so the sequence
				// moves on.
				if (isTimedOut) {
					int i;
					// calorimeterIndices, isStable and stabilityConditions all have length n, so
					// one index i addresses the same channel in each.
					for (i = 0; i < owner.calorimeterIndices.Length; i++) {
						if (!owner.isStable[i]) {
							double stddev = owner.stabilityConditions[i].getApproxStdDev();
							if (Double.IsNaN(stddev) || 0 == stddev) {
								owner.isAborted[i] = true;

								int indexCalorimeter = owner.calorimeterIndices[i];
								owner.logError("Stability watchdog timed out and calibration set for channel #" 
															+ (indexCalorimeter + 1) + " will be aborted");
							} else {
								owner.server.StartGainCalibration(owner.calorimeterIndices[i], false, false, owner.usePulseCalibration, owner.useExtendedCalibration, owner.idUser, owner.calibrationLog);
							}
						}
					}

					owner.logEvent("Calorimeter signal stability wait aborted");
					return true;
				} else {
					bool isAllStable = true;
					for (int i = 0; i < owner.stabilityConditions.Length; i++) {
						if (!owner.isStable[i]) {
							// Channels already marked stable are skipped, so gain calibration is
							// started at most once per channel from this branch.
							if (owner.stabilityConditions[i].isStable()) {
								owner.isStable[i] = true;
								owner.logEvent("Calorimeter #"
															+ (owner.calorimeterIndices[i] + 1)
															+ " is stable. AdToU-calibration started");

								owner.server.StartGainCalibration(owner.calorimeterIndices[i], false, false, owner.usePulseCalibration, owner.useExtendedCalibration, owner.idUser, owner.calibrationLog);
							} else {
								isAllStable = false;
							}
						}
					}
					
					if (isAllStable) {
						owner.logEvent("Calorimeter signals are stable");
					}
					// True only when every channel has become stable on this poll or an earlier
					// one.
					return isAllStable;
				}
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				return(0.0);
			}
		}

		/// <summary>
		/// Waits until the isCalibratingGain flag of every channel that is not aborted has gone
		/// false.
		/// </summary>
		class CalibrateAdToUDoneCondition : Sequencer.Condition, Sequencer.ActionOrCondition
		{
			TemperatureRangeCalibrationHandler owner;

			internal CalibrateAdToUDoneCondition(TemperatureRangeCalibrationHandler owner)
			{
				this.owner = owner;
			}

			BooleanValue[] isCalibratingValues;
			public void initialize()
			{
				isCalibratingValues = new BooleanValue[owner.calorimeterIndices.Length];
				try {
					for (int i = 0; i < owner.calorimeterIndices.Length; i++) {
						int indexCalorimeter = owner.calorimeterIndices[i];
						isCalibratingValues[i] = ((BooleanValue)owner.server.device.multicalorimeterData
							.getValue("volatileData.publicData.stateData.calorimeters["+indexCalorimeter+"].isCalibratingGain"));
					}
				} catch (DataSetException exception) {
					owner.logException(exception);
				}
			}
	
			public bool isSatisfied()
			{
				for (int i = 0; i < isCalibratingValues.Length; i++) {
					// Aborted channels are ignored, so a channel dropped on stability timeout
					// cannot hold up the set.
					if (!owner.isAborted[i] && isCalibratingValues[i].Get().booleanValue()) {
						return false;
					}
				}

				owner.logEvent("All calorimeters either calibrated AdToU or aborted");
				return true;
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				return(0.0);
			}
		}
		
		class CalibrateTemperatureDynamicsAction 
			: Sequencer.Action
			, Sequencer.ActionOrCondition
		{
			TemperatureRangeCalibrationHandler owner;

			internal CalibrateTemperatureDynamicsAction(TemperatureRangeCalibrationHandler owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				if (owner.isFullyAborted) {
					owner.logEvent("Temperature dynamics calibration omitted, since calibration set is aborted");
				} else {
					owner.logEvent("Temperature dynamics calibration started");

					// subLog stays null when the handler has no calibration log.
					CalibrationLog subLog = null;
					if (owner.calibrationLog != null) {
						subLog = owner.calibrationLog.createSubLog("Temperature dynamics calibration");
					}

					owner.server.StartTemperatureDynamicsCalibration(owner.nudger, subLog);
				}
			}
		}

		class CalibrateTemperatureDynamicsDoneCondition : Sequencer.Condition, Sequencer.ActionOrCondition
		{
			TemperatureRangeCalibrationHandler owner;

			internal CalibrateTemperatureDynamicsDoneCondition(TemperatureRangeCalibrationHandler owner)
			{
				this.owner = owner;
			}

			BooleanValue isCalibratingValue;
			public void initialize()
			{
				try {
					// The flag is read from MultiCalData here, while the heater and gain flags are
					// read from multicalorimeterData.
					isCalibratingValue = ((BooleanValue)owner.server.device.MultiCalData.getValue("volatileData.publicData.stateData.isCalibratingTemperatureDynamics"));
				} catch (DataSetException e) {
					Unexpected.exception(e);
				}
			}

			public bool isSatisfied()
			{
				if (owner.isFullyAborted) {
					return true;
				}

				bool result = !isCalibratingValue.Get().booleanValue();
				if (result) {
					owner.logEvent("Temperature dynamics calibration done");
				}
				return result;
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				return(0.0);
			}
		}

		class DoneAction : Sequencer.Action, Sequencer.ActionOrCondition
		{
			TemperatureRangeCalibrationHandler owner;

			internal DoneAction(TemperatureRangeCalibrationHandler owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Always adds an entry named heaterName to dstDaData. Resistance and daSpan are copied
			/// only when the shared timeLastCalibration of srcDaData is later than the threshold.
			/// With threshold 990, a stamp of 1500 copies both values, while 980 adds an empty
			/// entry.
			/// </summary>
			private void transferHeaterData(string heaterName, DataSet srcDaData, DataSet dstDaData)
			{
				DataSet srcHeaterData = srcDaData.getDataSet(heaterName);
				DataSet dstHeaterData = new DataSet();

				if (srcDaData.isDefined("timeLastCalibration") 
					&& srcDaData.getRawTime("timeLastCalibration") > owner.timeThresholdIsCalibrationNew) {

					dstHeaterData.setFloat("resistance", srcHeaterData.getRawFloat("resistance"));
					dstHeaterData.setFloat("daSpan", srcHeaterData.getRawFloat("daSpan"));
				}
				dstDaData.addValue(dstHeaterData, heaterName);

			}


			public void execute()
			{
				owner.logEvent("Calibration set done");

				if (!owner.isFullyAborted) {

					owner.logEvent("Storing calibrated constants");

					// Temperature is stored in calibrationPoint
					owner.fullWatchdog = null;
					// With the watchdog cleared, isCalibrationDone no longer times out during the
					// remaining end wait.
					try {
						// One point is built per channel and each always carries the temperature.
						// Aborted channels, and channels without public hardware data, keep only
						// that field.
						int n = owner.getNumCalorimeters();
						DataSet[] calibratePoints = new DataSet[n];
						for (int i = 0; i < n; i++) {
							calibratePoints[i] = new DataSet();
							calibratePoints[i].setFloat("temperature", owner.currentTemperature);
						}

						for (int i = 0; i < owner.calorimeterIndices.Length; i++) {
							if (!owner.isAborted[i]) {
								int indexCalorimeter = owner.calorimeterIndices[i];
								// Constants are read here from the public hardware data, while
								// ClearPreviousCalibrations and Store work on the private data.
								DataSet privHw = owner.server.device.GetPublicADHardwareData(indexCalorimeter);
								if (privHw != null) {
									DataSet adData = new DataSet();
									DataSet calData = owner.server.getADDataset(indexCalorimeter);

									adData.setFloat("uToP", calData.getRawFloat("uToP"));
									adData.setFloat("offset", calData.getRawFloat("offset"));
								

									// DA data
									DataSet daData = new DataSet();
									DataSet srcDaData = privHw.getDataSet("daData");

									transferHeaterData("A", srcDaData, daData);
									transferHeaterData("B", srcDaData, daData);

									DataSet calPoint = calibratePoints[i];
									calPoint.addValue(adData, "adData");
									calPoint.addValue(daData, "daData");

									if (owner.calibrateDynamics) {
										// Dynamics data
	
										DataSet td = new DataSet();
										DataSet tdHw = privHw.getDataSet("temperatureDynamics");
	
										td.setFloat("uAToDT", tdHw.getRawFloat("uAToDT"));
										td.setFloat("uBToDT", tdHw.getRawFloat("uBToDT"));
										td.setFloat("uAToDTDt", tdHw.getRawFloat("uAToDTDt"));
										td.setFloat("uBToDTDt", tdHw.getRawFloat("uBToDTDt"));
										td.setFloat("DTBathToDTDt", tdHw.getRawFloat("DTBathToDTDt"));
										td.setFloat("tauB", tdHw.getRawFloat("tauB"));
										calPoint.addValue(td, "temperatureDynamics");
									}
								}		
							}
						}
	
						// Points are appended in channel-position order, so
						// temperatureDataVectors[i] belongs to calorimeterIndices[i]; Store relies
						// on this.
						for (int i = 0; i < n; i++) {
							owner.temperatureDataVectors[i].Add(calibratePoints[i]);
						}

						owner.logEvent("Calibrated constants stored");
					} catch (Exception e) {
						// An exception is reported through Unexpected, and isDone is still set
						// below.
						Unexpected.exception(e);
					}
				}

				// isDone is set on every path, including a full abort, so isCalibrationDone
				// returns true after this step.
				owner.isDone = true;
			}

		}

		/// <summary>
		/// Passed to the temperature-dynamics calibration. It keeps only the most recently added
		/// sequence for getTemperatureSequence, and removal only logs.
		/// </summary>
		public class Nudger : TemperatureNudger
		{
			TemperatureRangeCalibrationHandler owner;

			internal Nudger(TemperatureRangeCalibrationHandler owner)
			{
				this.owner = owner;
			}

			public void addPendingNudgeSequence(TemperatureNudgeSequence nudgeSequence)
			{
				owner.logEvent("Nudge sequence was added");
				owner.pendingNudgeSequence = nudgeSequence;
			}

			public void removeNudgeSequence(TemperatureNudgeSequence nudgeSequence)
			{
				owner.logEvent("Nudge sequence was removed");
			}
		}


		const bool bothSides = false;

		MultiCalorimeterSupervisorServer server;
		UserId idUser;
		CalibrationLog calibrationLog;
		bool append;

		/// <summary>
		/// calorimeterIndices maps a position to a device channel number; reverseIndexLookup maps a
		/// device channel number back to its position, or to -1 when the channel is not in the set.
		/// </summary>
		int[] calorimeterIndices;
		int[] reverseIndexLookup;

		double currentTemperature;
		/// <summary>
		/// Set by startCalibration and compared in DoneAction.transferHeaterData to decide whether
		/// heater data is fresh.
		/// </summary>
		double timeThresholdIsCalibrationNew;

		Sequencer sequencer;
		bool isDone;
		bool[] isAborted;
		bool isFullyAborted;

		TemperatureNudgeSequence pendingNudgeSequence;

		PollWatchdog stabilityWatchdog;
		PollWatchdog fullWatchdog;

		VectorValue[] temperatureDataVectors;
		StabilityCondition[] stabilityConditions;
		bool[] isStable;

		Nudger nudger;
	

		/// <summary>
		/// The ini file is read before the stability conditions are built, so an overridden window
		/// width reaches them.
		/// </summary>
		internal TemperatureRangeCalibrationHandler(MultiCalorimeterSupervisorServer server,
			UserId idUser, CalibrationLog calibrationLog, bool append)
		{
			this.server = server;
			this.idUser = idUser;
			this.calibrationLog = calibrationLog;
			this.append = append;

			if (calibrationLog != null) {
				calibrationLog.addComment("TAM4.MultiCal.TemperatureRangeCalibrationHandler called");
			}

			try
			{
				// Any exception while reading the ini file is only logged, and the compiled
				// defaults remain.
				IniFile file = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadWrite);
				if(file != null) 
				{
					if(calibrationLog != null)
					{
						calibrationLog.addComment("TAM4.MultiCal.TemperatureRangeCalibrationHandler overriding defaults using calibration.ini file");
					}

					double? start_wait_val = file.ReadDoubleAndConvert(
						"tam4_multicalorimeter_temperature_range", "start_wait", IniFile.TimeUnits.Seconds );
					if (start_wait_val != null) {
						start_wait = (double)start_wait_val;
					}

					double? end_wait_val = file.ReadDoubleAndConvert(
						"tam4_multicalorimeter_temperature_range", "end_wait", IniFile.TimeUnits.Seconds );
					if (end_wait_val != null) {
						end_wait = (double)end_wait_val;
					}
					
					double? stability_start_wait_duration_val = file.ReadDoubleAndConvert(
						"tam4_multicalorimeter_temperature_range", "stability_start_wait_duration", IniFile.TimeUnits.Seconds );
					if (stability_start_wait_duration_val != null) {
						STABILITY_START_WAIT_DURATION = (double)stability_start_wait_duration_val;
					}
					
					double? stability_window_width_val = file.ReadDoubleAndConvert(
						"tam4_multicalorimeter_temperature_range", "stability_window_width", IniFile.TimeUnits.Seconds );
					if (stability_window_width_val != null) {
						STABILITY_WINDOW_WIDTH = (double)stability_window_width_val;
					}
					
					double? time_compare_margin_val = file.ReadDoubleAndConvert(
						"tam4_multicalorimeter_temperature_range", "time_compare_margin", IniFile.TimeUnits.Seconds );
					if (time_compare_margin_val != null) {
						TIME_COMPARE_MARGIN = (double)time_compare_margin_val;
					}
					
					double? stability_timeout_val = file.ReadDoubleAndConvert(
						"tam4_multicalorimeter_temperature_range", "stability_timeout", IniFile.TimeUnits.Seconds );
					if (stability_timeout_val != null) {
						STABILITY_TIMEOUT = (double)stability_timeout_val;
					}
					
					double? full_timeout_val = file.ReadDoubleAndConvert(
						"tam4_multicalorimeter_temperature_range", "full_timeout", IniFile.TimeUnits.Seconds );
					if (full_timeout_val != null) {
						FULL_TIMEOUT = (double)full_timeout_val;
					}
				}
			}
			catch (Exception ex)
			{
				if (calibrationLog != null) {
					calibrationLog.addComment(ex.Message);
				}
			}

			nudger = new Nudger(this);

			// The channel set is fixed here; every per-channel array below is sized from it.
			calorimeterIndices = server.getEnabledCalorimeters();

			try {
				DataSet d = server.device.multicalorimeterData;
				// If removal throws, the exception is logged and construction goes on.
				d.removeValue("persistentData.privateData.temperatureCalibrationVector");
			} catch (DataSetException e) {
				logException(e);
			}

			int n = getNumCalorimeters(); 

			stabilityConditions = new StabilityCondition[n];
			for (int i = 0; i < stabilityConditions.Length; i++) {
				stabilityConditions[i] = new StabilityCondition(STABILITY_WINDOW_WIDTH, STABILITY_HEATFLOW_STDDEV_THRESHOLD);
			}

			int numCalorimeters = server.device.NumCalorimeters;
			// For example, with 8 channels and enabled channels {1, 4}, the lookup becomes [-1, 0,
			// -1, -1, 1, -1, -1, -1].
			reverseIndexLookup = new int[numCalorimeters];
			for (int i = 0; i < reverseIndexLookup.Length; i++) {
				reverseIndexLookup[i] = -1;
			}
			for (int i = 0; i < calorimeterIndices.Length; i++) {
				reverseIndexLookup[calorimeterIndices[i]] = i;
			}
			
			isAborted = new bool[n];
			temperatureDataVectors = new VectorValue[n];
			for (int i = 0; i < temperatureDataVectors.Length; i++) {
				temperatureDataVectors[i] = new VectorValue();
			}

			// Switch off temperature correction of raw signal.
			server.EnableTemperatureCorrection = false;

			// OnRaw starts receiving samples at construction; the stability step resets the
			// conditions when it initializes.
			for (int i = 0; i <calorimeterIndices.Length; i++) {
				server.OnRawAdd(calorimeterIndices[i], new RawSignalHandler(this.OnRaw));
			}
		}

		private int getNumCalorimeters()
		{
			return(this.calorimeterIndices.Length);
		}

		/// <summary>
		/// Must be called before isCalibrationDone, which polls the sequencer created here. Steps
		/// run in the order they are added.
		/// </summary>
		public void startCalibration(double temperature)
		{
			this.currentTemperature = temperature;

			this.timeThresholdIsCalibrationNew = AbsTime.GetDoubleAbsoluteTime() - TIME_COMPARE_MARGIN;

			this.fullWatchdog = new PollWatchdog(FULL_TIMEOUT);

			sequencer = new Sequencer();

			isDone = false;

			// start_wait runs first, then the stability start wait; both come before heater
			// calibration.
			sequencer.addWait(start_wait);

			sequencer.addWait(STABILITY_START_WAIT_DURATION);

			bool calibrateDAOffsetsAndSpans = true;

			if (calibrateDAOffsetsAndSpans) {
				sequencer.addAction(new CalibrateHeatersAction(this));
				sequencer.addCondition(new CalibrateHeatersDoneCondition(this));
			}
			
			sequencer.addCondition(new SignalStableConditionThenCalibrateAd(this));
			sequencer.addCondition(new CalibrateAdToUDoneCondition(this));

			if (calibrateDynamics) {
				sequencer.addAction(new CalibrateTemperatureDynamicsAction(this));
				sequencer.addCondition(new CalibrateTemperatureDynamicsDoneCondition(this));
			}

			sequencer.addAction(new DoneAction(this));

			sequencer.addWait(end_wait);

			sequencer.initialize();
		}

		/// <summary>
		/// Hands out the pending nudge sequence at most once; the finally block clears it even if
		/// logging throws.
		/// </summary>
		public TemperatureNudgeSequence getTemperatureSequence()
		{
			TemperatureNudgeSequence sequence;
			if (pendingNudgeSequence != null) {
				try {
					logEvent("Pending nudge sequence was retrieved");
					sequence = pendingNudgeSequence;
				} finally {
					pendingNudgeSequence = null;
				}
			} else {
				return null;
			}

			return sequence;
		}

		private bool isWatchdogTimedOut(PollWatchdog watchdog, double time)
		{
			if (watchdog == null) {
				return false;
			}
			return watchdog.isTimedOut(time);
		}

		/// <summary>
		/// A full abort is checked first, then the full watchdog, and only then is the sequencer
		/// polled. A watchdog timeout calls abort, so later calls return true at once.
		/// </summary>
		public bool isCalibrationDone()
		{
			if (isFullyAborted) {
				return true;
			}

			double _time = AbsTime.GetDoubleAbsoluteTime();

			if (isWatchdogTimedOut(fullWatchdog, _time)) {
				logError("Calibration set watchdog timed out and calibration set will be aborted");
				abort();
				return true;
			}

			sequencer.poll(_time);

			return isDone;
		}

		/// <summary>
		/// For each channel, empties the private temperatureCalibrationVector. Channels without
		/// private hardware data are skipped, and lookup errors are logged per channel.
		/// </summary>
		public void ClearPreviousCalibrations()
		{
			DataSet d = server.device.multicalorimeterData;

			

			for (int i = 0; i < calorimeterIndices.Length; i++) {
				int indexCalorimeter = calorimeterIndices[i];
				try {
					DataSet cal = server.device.GetPrivateADHardwareData(indexCalorimeter);
					if(cal != null) {
						VectorValue tempCalVec = cal.getVector("temperatureCalibrationVector");
						tempCalVec.Clear();
					}
				} catch (DataSetException e) {
					logException(e);
				}
			}
		}

		
		/// <summary>
		/// Before each gathered point is appended, TemperatureRangeCalibrationDefs.Clear is called
		/// on the destination vector with that point's temperature. The source vector is cleared
		/// afterwards even when no destination was found, so a repeated Store adds nothing.
		/// </summary>
		public void Store()
		{
			try
			{
				DataSet d = server.device.multicalorimeterData;

				for (int i = 0; i < calorimeterIndices.Length; i++) {
					int indexCalorimeter = calorimeterIndices[i];

					try {
						VectorValue source = temperatureDataVectors[i];

						DataSet cal = server.device.GetPrivateADHardwareData(indexCalorimeter);
						VectorValue dest = (cal != null) ? cal.getVector("temperatureCalibrationVector") : null;

						if(dest != null) {
							for(int li = 0; li < source.Count; li++) {

								DataSet step = (DataSet)(source[li]);
				
								double tempNew = step.getRawFloat("temperature");

								TemperatureRangeCalibrationDefs.Clear(dest, tempNew, true);

								dest.Add(source[li]);
							}
						} else {
							logError("Couldn't find destination tempCalVec"+indexCalorimeter);
						}
						source.Clear();
					} catch (DataSetException e) {
						logException(e);
					}
				}
			} catch (DataSetException e) {
				logException(e);
			}
		} 
		
		/// <summary>
		/// Passes a new delegate for the same method and target, which compares equal to the one
		/// registered in the constructor.
		/// </summary>
		public void Conclude()
		{
			for (int i = 0; i < calorimeterIndices.Length; i++) {
				server.OnRawRemove(
					calorimeterIndices[i], 
					new RawSignalHandler(this.OnRaw));
			}

			// Switch on temperature correction of raw signal.
			server.EnableTemperatureCorrection = true;
		}

		/// <summary>
		/// Marks the whole set aborted, so the steps skip their work. It also undoes the
		/// registration and correction change made in the constructor.
		/// </summary>
		public void abort()
		{
			isFullyAborted = true;

			for (int i = 0; i < calorimeterIndices.Length; i++) {
				server.OnRawRemove(
					calorimeterIndices[i], 
					new RawSignalHandler(this.OnRaw));
			}

			// Switch on temperature correction of raw signal.
			server.EnableTemperatureCorrection = true;
		}

		private void logEvent(String description)
		{
			if (calibrationLog != null) {
				calibrationLog.addComment(description);
			}
		}

		private void LogWarning(String description)
		{
			if (calibrationLog != null) {
				calibrationLog.AddWarningReport(description);
			}
		}

		private void logError(String description)
		{
			if (calibrationLog != null) {
				calibrationLog.addErrorReport(description);
			}
		}

		private void logException(Exception e)
		{
			if (calibrationLog != null) {
				calibrationLog.addExceptionReport(e);
			}
		}

		/// <summary>
		/// Converts the raw AD value to a power: u = (rawAd - 0.5) * 5 / gain and power = -1.7 * u.
		/// For example, rawAd 0.6 with gain 100 gives u = 0.005 and power = -0.0085.
		/// </summary>
		private void OnRaw(double time, int indexCalorimeter, double rawAd, double rawHeatflow)
		{
			double gain = server.GetADHardwareGain(indexCalorimeter);
			double u = ((rawAd - 0.5) * 5.0) / gain;
			double power = u * -1.7;

			// Samples from channels outside the device range or not in this set are dropped.
			if (indexCalorimeter < 0 || indexCalorimeter >= reverseIndexLookup.Length) {
				return;
			}
			int indexStable = reverseIndexLookup[indexCalorimeter];
			if (indexStable < 0 || indexStable >= stabilityConditions.Length) {
				return;
			}
			stabilityConditions[indexStable].inputAbsolute(power, time);
		} 
	}
}
