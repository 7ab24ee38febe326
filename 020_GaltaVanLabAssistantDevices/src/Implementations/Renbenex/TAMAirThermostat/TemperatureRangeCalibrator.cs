namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat {
	using System;
	using System.Collections.Generic;

	using GaltaVan.Diagnostics;
	using GaltaVan.LabAssistant.Devices.Implementations;
	using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
	using GaltaVan.LabAssistant.Util;
	using GaltaVan;
	using GaltaVan.LabAssistant.Security;
	using GaltaVan.LabAssistant.Trainers;
	using GaltaVan.DataSets;
	using GaltaVan.Util;

	/// <summary>
	/// 'Executes' temperature range calibration
	/// </summary>
	internal class TemperatureRangeCalibrator {

		#region Private fields
		private readonly TAMAirThermostatServerDevice m_device;

		private CalibrationLog calibrationLog;
		private Boolean m_isCalibrating;
		private object syncRootSchedule=new object();
		private List<ScheduledSystemCalibrationPoint> schedule=new List<ScheduledSystemCalibrationPoint>();
		private Boolean isFirstTask = true;
		private Boolean hasCurrentTask;
		private ScheduledSystemCalibrationPoint currentTask;
		private Sequencer fullRangeSequencer;
		private Double m_currentTargetTemperature;
		private DoubleDelta m_deltaTimer = new DoubleDelta();
#if DEBUG
		private static readonly Boolean DEBUG = true;
		private static readonly Double MaxAcceptableTemperatureError = 0.2;
		private static readonly Double MinOKTemperatureDuration = DEBUG ? 60 : 7200;
#else
		private static readonly Boolean DEBUG = false;
		private static readonly Double MaxAcceptableTemperatureError = 0.2;
		private static readonly Double MinOKTemperatureDuration = DEBUG ? 60 : 7200;
#endif		
		private Double m_temperatureOkDuration;
		private Boolean knowTimeLastTemperatureSet;
		private AbsTime timeLastTemperatureSet;	//The time we last saw the setpoint
		private Boolean knowTimeTemperatureStable;
		private AbsTime timeTemperatureStable;      //The time at which the criteria for stable temperature were reached
		private Double PreAbsoluteTemperatureCalibration = 900.0;
		private Double PostAbsoluteTemperatureCalibration = 300.0;
		private Double start_wait=0.0;
		private Double end_wait=0.0;

		#endregion

		#region Construction and configuration
		/// <summary>
		///	Creates a temperature range calibrator
		/// </summary>
		/// <param name="device">The device to execute for</param>
		internal TemperatureRangeCalibrator(TAMAirThermostatServerDevice device) {
			m_device = device;
			if (calibrationLog != null)
				calibrationLog.addComment("TAMAirThermostat.TemperatureRangeCalibrator called");
			try {
				IniFile ini = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.READ);
				if (ini != null) {
					if (calibrationLog != null)
						calibrationLog.addComment("TAMAirThermostat.TemperatureRangeCalibrator overriding defaults using calibration.ini file");
					//Candidates for configuration

					Double? startwait = ini.ReadDoubleAndConvert(
						"tamair_thermostat_temperature_range", "start_wait",
						IniFile.TimeUnits.SECONDS);
					if (startwait != null)
						start_wait = startwait.Value;

					Double? endwait = ini.ReadDoubleAndConvert(
						"tamair_thermostat_temperature_range", "end_wait",
						IniFile.TimeUnits.SECONDS);
					if (endwait != null)
						end_wait = endwait.Value;

					Double? preablscal = ini.ReadDoubleAndConvert(
						"tamair_thermostat_temperature_range", "pre_absolute_temperature_calibration",
						IniFile.TimeUnits.SECONDS);
					if (null != preablscal)
						PreAbsoluteTemperatureCalibration = preablscal.Value;

					Double? postabslucal = ini.ReadDoubleAndConvert(
						"tamair_thermostat_temperature_range", "post_absolute_temperature_calibration",
						IniFile.TimeUnits.SECONDS);
					if (postabslucal != null)
						PostAbsoluteTemperatureCalibration = postabslucal.Value;
				}
			} catch (System.Exception e) {
				if (calibrationLog != null)
					calibrationLog.addComment(e.Message);
			}
		}
		private void RemoveSubscriptions() {
		}
		private void RestoreState() {
			DataSet set = m_device.ThermostatData;
		}
		#endregion

		#region Construction and configuration, schedule
		/// <summary>
		/// Gets the current schedule list, 
		/// </summary>
		/// <returns></returns>
		internal ScheduledSystemCalibrationPoint[] GetSchedule() {
			lock (syncRootSchedule) {
				List<ScheduledSystemCalibrationPoint> list = new
					List<ScheduledSystemCalibrationPoint>();

				if (m_isCalibrating && hasCurrentTask)
					list.Add(currentTask);

				for (Int32 i = 0; i < schedule.Count; i++)
					list.Add(schedule[i]);

				return list.ToArray();
			}
		}
		#endregion

		#region Control: Starting, aborting, and finishing
		/// <summary>
		/// Sets the server device to CalibratingTemperatureRange and inits the calibrator. 
		/// </summary>
		internal void Start(String[] idCalibratees,CalibrationLog calibrationLog) {
			this.calibrationLog = calibrationLog;
			try {
				DataSet dsTAMAirThermoData = m_device.ThermostatData;
				UserId idUser = TAMAirThermostatDeviceImpl.IdCurrentUser;
				dsTAMAirThermoData.setBoolean(
					"volatileData.publicData.stateData.isCalibratingTemperatureRange",
					true);
				m_isCalibrating = true;


				if (!FetchNextTask())
					Done();
			} catch (DataSetException) {
			}
		}

		/// <summary>
		/// Stops an ongoing temperature calibration, keeping the current temperature as the target.
		/// </summary>
		internal void Abort() {
			if (!m_isCalibrating)
				return;//Nothing done yet

			RemoveSubscriptions();

			RestoreState();

			Double? currentTemperature = m_device.CurrentTemperature;
			if (currentTemperature.HasValue)
				SetTargetTemperature(currentTemperature.Value);


			m_isCalibrating = false;

			DataSet dsTAMAirThermoData = m_device.ThermostatData;
			dsTAMAirThermoData.setBoolean(
				"volatileData.publicData.stateData.isCalibratingTemperatureRange",
				false);

			m_device.NotifyTemperatureRangeCalibrationAborted();
		}

		private void NotifyScheduleChanged() {
			m_device.NotifyTemperatureRangeCalibrationScheduleChanged();
		}

		private Int32 ConvertOfficialIndexToLocalIndex(Int32 indexPoint) {
			if (m_isCalibrating && hasCurrentTask)
				return indexPoint - 1;

			return indexPoint;
		}

		/// <summary>
		/// RemovePoint
		/// </summary>
		/// <param name="indexPoint">The index of the point published by GetSchedule,
		/// possibly including the point that is currently executed. If a point is currently 
		/// executed, it is not removed.</param>
		/// <returns><c>true</c> Means success</returns>
		internal Boolean RemovePoint(Int32 indexPoint,ScheduledSystemCalibrationPoint point) {
			lock (syncRootSchedule) {
				Int32 localIndex = ConvertOfficialIndexToLocalIndex(indexPoint);
				if (localIndex < 0 || localIndex >= schedule.Count)
					return false;

				ScheduledSystemCalibrationPoint localPoint = schedule[localIndex];
				if (!Object.Equals(localPoint, point))
					return false;

				schedule.RemoveAt(localIndex);
			}
			NotifyScheduleChanged();
			return true;
		}

		/// <summary>
		/// ModifyPoint
		/// </summary>
		/// <param name="indexPoint">The index of the point published by GetSchedule,
		/// possibly including the point that is currently executed. If a point is currently 
		/// executed, it is not modified.</param>
		/// <returns><c>true</c> Means success</returns>
		internal Boolean ModifyPoint(Int32 indexPoint,
			ScheduledSystemCalibrationPoint oldPoint, ScheduledSystemCalibrationPoint modifiedPoint) {
			lock (syncRootSchedule) {
				Int32 localIndex = ConvertOfficialIndexToLocalIndex(indexPoint);
				if (localIndex < 0 || localIndex >= schedule.Count)
					return false;

				ScheduledSystemCalibrationPoint localPoint = schedule[localIndex];
				if (localPoint != oldPoint)
					return false;

				schedule[localIndex] = modifiedPoint;
			}
			NotifyScheduleChanged();
			return true;
		}

		internal void EnqueuePoint(ScheduledSystemCalibrationPoint point) {
			lock (syncRootSchedule)
				schedule.Add(point);
			NotifyScheduleChanged();
		}

		/// <summary>
		/// Prepares a calibration.  Returns <c>true</c> if there was a task to execute
		/// or <c>false</c> if not.
		/// </summary>
		private Boolean FetchNextTask() {
			ScheduledSystemCalibrationPoint task;
			lock (syncRootSchedule) {
				if (schedule.Count == 0)
					return false;

				this.currentTask = schedule[0];
				this.hasCurrentTask = true;
				schedule.RemoveAt(0);
				task = currentTask;
			}
			NotifyScheduleChanged();

			if (calibrationLog != null)
				calibrationLog.addComment("TAMAirThermostat.TemperatureRangeCalibrator.FetchNextTask called");

			// Setup the calibration
			fullRangeSequencer = new Sequencer();

			fullRangeSequencer.addWait(start_wait);

			//The target temperature
			Double temp = task.Temperature;
			fullRangeSequencer.addAction(new TemperatureSetAction(this, temp));

			fullRangeSequencer.addCondition(new TemperatureStableCondition(this));

			// Absolute temperature calibration
			if (task.CalibrateTemperature) {
				fullRangeSequencer.addWait(PreAbsoluteTemperatureCalibration);
				fullRangeSequencer.addAction(sequencer_PerformAbsoluteTemperatureCalibration);
				fullRangeSequencer.addWait(PostAbsoluteTemperatureCalibration);
			}

			isFirstTask = false;
			fullRangeSequencer.addAction(sequencer_TaskCompleted);
			fullRangeSequencer.addWait(end_wait);
			fullRangeSequencer.initialize();

			return true;
		}

		/// <summary>
		/// Clears the temperature calibration points stored in memory (and thus on the device).
		/// </summary>
		private void ClearPreviousCalibrations() {
			DataSet dsTAMAirThermoData = m_device.ThermostatData;
			VectorValue vector = dsTAMAirThermoData.getVector(
				"persistentData.privateData.temperatureCalibrationVector");
			vector.Clear();
		}

		private void Store() {
			DataSet dsTAMAirThermoData = m_device.ThermostatData;

		}

		private void Done() {
			RemoveSubscriptions();

			RestoreState();

			Store();

			m_isCalibrating = false;

			DataSet dsTAMAirThermoData = m_device.ThermostatData;
			dsTAMAirThermoData.setBoolean(
				"volatileData.publicData.stateData.isCalibratingTemperatureRange",
				false);

			m_device.NotifyTemperatureRangeCalibrationDone();
		}
		#endregion

		#region Properties and statuses
		internal Boolean IsCalibrating {
			get { return m_isCalibrating; }
		}
		#endregion

		#region Sequencer action event handlers
		/// <summary>
		/// Perform absolute temperature calibration by thermometer.  Should be done when temperature is stable at a single point only.
		/// </summary>
		private void sequencer_PerformAbsoluteTemperatureCalibration() {
			logEvent("Performing absolute temperature calibration");
			try {
				m_device.CalibrateTemperatureByThermometer(null);
			} catch (System.Exception e) {
				logEvent("Failed to perform absolute temperature calibration");
				logException(e);
				return;
			}
		}
		private void SetTargetTemperature(Double temperature) {
			m_device.SetTargetTemperature(temperature);
			this.timeLastTemperatureSet = AbsTime.Now;
			this.knowTimeLastTemperatureSet = true;
			m_temperatureOkDuration=0.0;
		}

		/// <summary>
		/// Clears out previous calibrations
		/// </summary>
		private void sequencer_ClearPreviousCalibrations() {
			ClearPreviousCalibrations();
		}

		private class TemperatureSetAction : Sequencer.Action, Sequencer.ActionOrCondition {
			private TemperatureRangeCalibrator m_owner;
			private double temperature;
			internal TemperatureSetAction(TemperatureRangeCalibrator owner, Double temperature) {
				m_owner = owner;
				this.temperature = temperature;
			}

			#region Action Members

			public void execute() {
				m_owner.SetTargetTemperature(temperature);
				m_owner.m_currentTargetTemperature = temperature;

				m_owner.logEvent("Setting temperature: " + temperature);
			}

			#endregion
		}

		private class TemperatureStableCondition : Sequencer.Condition, Sequencer.ActionOrCondition {
			private readonly TemperatureRangeCalibrator m_owner;
	
			internal TemperatureStableCondition(TemperatureRangeCalibrator owner) {
				m_owner = owner;
			}
			#region Condition Members

			public void initialize() {
				m_owner.logEvent("Waiting for temperature to stabilize");
				m_owner.m_temperatureOkDuration = 0;
				m_owner.knowTimeTemperatureStable = false;
			}

			public bool isSatisfied() {
				if (m_owner.m_temperatureOkDuration < MinOKTemperatureDuration)
					return false;

				m_owner.logEvent("Temperature is stable");
				m_owner.timeTemperatureStable = AbsTime.Now;
				m_owner.knowTimeTemperatureStable = true;
				return true;
			}

			public double ApproximateRemainingDuration(bool isInited) {
				return 0;
			}
			#endregion
		}

		/// <summary>
		/// Sequencer task to be run when a calibration is completed
		/// </summary>
		private void sequencer_TaskCompleted() {
			//Call the next sequence
			if (!FetchNextTask())
				Done();
		}
		#endregion

		#region Login events
		private void logEvent(String description) {
			if (calibrationLog != null)
				calibrationLog.addComment(description);
		}

		private void logError(String description) {
			if (calibrationLog != null)
				calibrationLog.addErrorReport(description);
		}

		private void logException(Exception e) {
			if (calibrationLog != null)
				calibrationLog.addExceptionReport(e);
		}

		#endregion

		private Boolean IsOk(Double temperature) {
			return Math.Abs(temperature - m_currentTargetTemperature) < MaxAcceptableTemperatureError;
		}

		internal void InputTemperatureReadout(Double time, Double temperature) {
			Double timeDiff = m_deltaTimer.delta(time);
			if (IsOk(temperature))
				m_temperatureOkDuration += timeDiff;
			else
				m_temperatureOkDuration = 0;

			if (fullRangeSequencer != null)
				fullRangeSequencer.poll(time);
		}

	}
}
