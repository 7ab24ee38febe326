/*
 * Runs a queued series of temperature calibration points on a thermostat and coordinates the
 * calibratable devices it contains. Start picks those devices, sets the published calibrating flag
 * and pops the first schedule point. FetchNextTask turns each point into a Sequencer of waits,
 * actions and conditions. Nothing moves forward except through OnPtT: each temperature sample
 * updates the in-tolerance time and then polls the point's sequencer, the RT pulse sequencer and
 * any nudge executor. The schedule list, current task and flag are shared with callers under
 * syncRootSchedule, and the running task is shown at index 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.RMI;
using GaltaVan.RMI.Transactions;
using GaltaVan.Messages;

using GaltaVan.Com;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.DataSets.Validation;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Events;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;

using QuantityObject = GaltaVan.LabAssistant.DataSets.QuantityObject;
using ScheduledSystemCalibrationPoint = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.ScheduledSystemCalibrationPoint;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
	class TemperatureRangeCalibrator
	{
		#region Static Constructor

		/// <summary>
		/// With this false, every ternary below takes its second value, e.g.
		/// MIN_OK_TEMPERATURE_DURATION is 1200 and NUM_RT_CALIBRATION_PULSES is 3.
		/// </summary>
		private static readonly bool DEBUG = false;

		/// <summary>
		/// Both default to 0 s and only change through calibration.ini. They go at the start and
		/// end of every point's sequence.
		/// </summary>
		private static double start_wait = 0;
		private static double end_wait = 0;

		/// <summary>
		/// The constructor can override both from calibration.ini keys pre_pt_calibration_wait and
		/// post_pt_calibration_wait.
		/// </summary>
		private static double PrePtCalibrationWait = 900;
		private static double PostPtCalibrationWait = 300;

		/// <summary>
		/// isOk needs the sample strictly within this band. With a target of 25.0, a sample of
		/// 25.009 counts as in tolerance and 25.010 resets the stability counter.
		/// </summary>
		private static readonly double MAX_ACCEPTABLE_TEMPERATURE_ERROR = 0.01;
		/// <summary>
		/// TemperatureStableCondition needs temperatureOkDuration to reach this value. Any single
		/// out-of-tolerance sample zeroes the counter, so it is continuous in-tolerance time.
		/// </summary>
		private static double MIN_OK_TEMPERATURE_DURATION = DEBUG ? 60 : 1200;
		private static double MIN_COUPLER_CAP = DEBUG ? 1 : 70;

		/// <summary>
		/// Shape of the RT pulse train built in startRTCalibration. There are 3 steps of +0.05 held
		/// 300 s, each followed by 240 s back at target, then a final 300 s wait. That is
		/// 3*(300+240)+300 = 1920 s in total.
		/// </summary>
		private static readonly int NUM_RT_CALIBRATION_PULSES = DEBUG ? 2 : 3;
		private static double RT_CALIBRATION_PULSE_AMPLITUDE = DEBUG ? .01 : .05;
		private static double RT_CALIBRATION_PULSE_DURATION = DEBUG ? 60 : 300;
		private static double RT_CALIBRATION_WAIT_DURATION = DEBUG ? 60 : 240;
		private static double RT_CALIBRATION_FINAL_WAIT_DURATION = DEBUG ? 60 : 300;

		/// <summary>
		/// Wait inserted before the calibratees start, only for points with CalibrateCalorimeters.
		/// </summary>
		private static double HIGAIN_TRANSITION_WAIT_DURATION = DEBUG ? 60 : 120;

		/// <summary>
		/// Their sum is the isothermal time a heatflow point waits for: 1800+600 = 2400 s after the
		/// later of stabilisation and the last setpoint change.
		/// </summary>
		private static double MinWaitBeforeHeatflowCalibration = DEBUG ? 0 : 1800;
		private static double HeatflowCalibrationDuration = DEBUG ? 60 : 600;

		#endregion Static Constructor

		#region Constructor

        /// <summary>
        /// These settings are static, so the values one instance loads from calibration.ini apply
        /// to every instance.
        /// </summary>
        internal TemperatureRangeCalibrator(TAM4ThermostatServerDevice server)
		{
			this.server = server;

			if(calibrationLog != null)
				calibrationLog.addComment("TAM4.Thermostat.TemperatureRangeCalibrator called");

			try
			{
				// An exception from opening or reading the file is caught and logged. Settings
				// read before the failing key keep their new values, and later ones keep their
				// defaults.
				IniFile iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
				if(iniFile != null)
				{
					if(calibrationLog != null)
						calibrationLog.addComment("TAM4.Thermostat.TemperatureRangeCalibrator overriding defaults using calibration.ini file");
					double? temp;

					// Every key is optional. A null result leaves the current value, and values
					// are converted to seconds.
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "start_wait", IniFile.TimeUnits.s);
					if(temp != null)
						start_wait = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "end_wait", IniFile.TimeUnits.s);
					if(temp != null)
						end_wait = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "pre_pt_calibration_wait", IniFile.TimeUnits.s);
					if(temp != null)
						PrePtCalibrationWait = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "post_pt_calibration_wait", IniFile.TimeUnits.s);
					if(temp != null)
						PostPtCalibrationWait = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "min_ok_temperature_duration", IniFile.TimeUnits.s);
					if(temp != null)
						MIN_OK_TEMPERATURE_DURATION = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "min_coupler_cap", IniFile.TimeUnits.s);
					if(temp != null)
						MIN_COUPLER_CAP = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "rt_calibration_pulse_duration", IniFile.TimeUnits.s);
					if(temp != null)
						RT_CALIBRATION_PULSE_DURATION = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "rt_calibration_wait_duration", IniFile.TimeUnits.s);
					if(temp != null)
						RT_CALIBRATION_WAIT_DURATION = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "rt_calibration_final_wait_duration", IniFile.TimeUnits.s);
					if(temp != null)
						RT_CALIBRATION_FINAL_WAIT_DURATION = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "higain_transition_wait_duration", IniFile.TimeUnits.s);
					if(temp != null)
						HIGAIN_TRANSITION_WAIT_DURATION = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "min_wait_before_heatflow_calibration", IniFile.TimeUnits.s);
					if(temp != null)
						MinWaitBeforeHeatflowCalibration = temp.Value;
					temp = iniFile.ReadDoubleAndConvert("tam4_thermostat_temperature_range", "heatflow_calibration_duration", IniFile.TimeUnits.s);
					if(temp != null)
						HeatflowCalibrationDuration = temp.Value;
				}
			}
			catch(Exception e)
			{
                if (calibrationLog != null) 
                    calibrationLog.addComment(e.Message);
			}
		}

		#endregion Constructor

		#region Temperature Calibration Control: 

		private void RemoveSubscriptions() 
		{}

		/// <summary>
		/// Called from Done before Store. It catches only DataSetException and reports it through
		/// Unexpected.exception.
		/// </summary>
		private void RestoreState()
		{
			DataSet thermostatData = server.thermostatData;
			try
			{
				RestoreRTPars();
			}
			catch(DataSetException err)
			{
				GaltaVan.Util.Unexpected.exception(err);
			}
		}

		#endregion Temperature Calibration Control: 

		#region Schedule manipulation methods

		/// <summary>
		/// Guards schedule together with currentTask and hasCurrentTask, which FetchNextTask sets
		/// while popping the head.
		/// </summary>
		private object syncRootSchedule = new Object();
		private List<ScheduledSystemCalibrationPoint> schedule = new List<ScheduledSystemCalibrationPoint>();

		/// <summary>
		/// Walks the 1-based keys idDevice1 to idDeviceN and skips missing ids. It keeps the
		/// devices whose server object implements TemperatureRangeCalibratee, the same test Start
		/// uses. An unknown id gives no match, because "is" is false for null.
		/// </summary>
		internal string[] GetIdCalibrateeCandidates()
		{
			List<string> idCandidates = new List<string>();

			DataSet systemData = server.thermostatData.getDataSet("persistentData.publicData.containedDevices");
			int nContainedDevices = systemData.getRawInteger("numDevices");
			for(int i = 0; i < nContainedDevices; i++) 
			{
				string idDevice = systemData.getString("idDevice" + (i+1));
				if(idDevice != null) 
				{
					IServerDevice serverDevice = ServerDeviceManager.getDevice(idDevice);
					if(serverDevice is TemperatureRangeCalibratee) 
					{
						idCandidates.Add(idDevice);
					}
				}
			}

			return idCandidates.ToArray();
		}

		/// <summary>
		/// Returns a new array. While calibrating with a task in progress, that task is placed
		/// first, ahead of the queued points.
		/// </summary>
		internal ScheduledSystemCalibrationPoint[] GetSchedule()
		{
			List<ScheduledSystemCalibrationPoint> pterArray;
			lock(syncRootSchedule)
			{
				pterArray = new List<ScheduledSystemCalibrationPoint>();
				if(isCalibrating && hasCurrentTask)
				{
					pterArray.Add(currentTask);
				}
				for(int i = 0; i < schedule.Count; ++i)
				{
					pterArray.Add(schedule[i]);
				}
			}
			return pterArray.ToArray();
		}

		private void NotifyScheduleChanged()
		{
		}

		#endregion Schedule manipulation methods

		#region Start, Abort, Finish methods

		/// <summary>
		/// Previous calibrations are cleared only in the first point's sequence, and only when
		/// append is false.
		/// </summary>
		private bool isFirstTask = true;

		/// <summary>
		/// Resets the per-run fields, binds the log and append mode, and opens a calibration
		/// session on each chosen device. It then fetches the first point or finishes at once.
		/// </summary>
		internal void Start(string[] idCalibratees, bool append, CalibrationLog calibrationLog)
		{
			this.calibrationLog = calibrationLog;
			this.append = append;

			try
			{
				currentTemperatureData = null;
				DataSet systemData = server.thermostatData;
				calibratedData = new VectorValue();
				nudgeSequenceExecutor = null;

				// The current user is passed to every calibratee as the authorizer of its session.
				UserId userIdAuthorizer = TAM4ThermostatDeviceImpl.IdCurrentUser;

				startTemperature = systemData.getRawFloat("persistentData.publicData.finalTemperature");

				ptDeltaTimer = new DoubleDelta();
				ClearRTPars();

				List<TemperatureRangeCalibrateeInterface> calibrateeList = new List<TemperatureRangeCalibrateeInterface>();
				DataSet systemData2 = server.thermostatData.getDataSet( "persistentData.publicData.containedDevices");
				int nContainedDevices = systemData2.getRawInteger("numDevices");
				for(int i = 0; i < nContainedDevices; i++) {
					string idDevice = systemData2.getString("idDevice" + (i+1));
					if( idDevice != null) {
						IServerDevice serverDevice = ServerDeviceManager.getDevice(idDevice);
						if(serverDevice is TemperatureRangeCalibratee) {
							// A null idCalibratees selects every candidate. Otherwise only ids
							// listed there, compared by string equality, are used.
							if(idCalibratees != null) 
							{
								bool isRequested = false;
								for(int k = 0; k < idCalibratees.Length; ++k)
								{
									if(idCalibratees[k] == idDevice)
									{
										isRequested = true;
										break;
									}
								}
								if(!isRequested)
									continue;
							}
							TemperatureRangeCalibratee calibratee = (TemperatureRangeCalibratee)serverDevice;

							CalibrationLog subCalibrationLog = null;
							if(calibrationLog != null) 
							{
								// Each device gets its own sub-log named after the device.
								subCalibrationLog = calibrationLog.createSubLog( ((ServerDevice) serverDevice).Name);
							}

							// The calibratees array follows idDevice numbering.
							// pendingNudgeSequences is created parallel to it, so index i refers
							// to the same device in both.
							TemperatureRangeCalibrateeInterface calibrateeInterface = calibratee.initiateTemperatureRangeCalibration(userIdAuthorizer, subCalibrationLog, append);
							calibrateeList.Add(calibrateeInterface);
						}
					}
				}

				calibratees = calibrateeList.ToArray();
				pendingNudgeSequences = new TemperatureNudgeSequence[calibratees.Length];

				// Published flag for the run. Done sets it back to false.
				systemData.setBoolean("volatileData.publicData.stateData.isCalibratingTemperatureRange", true);


				isCalibrating = true;

				// An empty schedule ends the run right away: Done stores results and concludes
				// each calibratee.
				if(!FetchNextTask())
				{
					Done();
				}
			}
			catch(DataSetException)
			{
			}
		}

		internal void Abort()
		{
		}

		#endregion Start, Abort, Finish methods

		#region Remove, Modify, Enqueue

		/// <summary>
		/// Callers index the list from GetSchedule, where the running task sits at 0. Example:
		/// while calibrating, index 2 maps to schedule[1] and index 0 maps to -1. The callers'
		/// range check rejects -1, so the running point cannot be removed or modified.
		/// </summary>
		private int ConvertOfficialIndexToLocalIndex(int indexPoint)
		{
			if(isCalibrating && hasCurrentTask)
			{	
				// we do not display current with conversion boxes
				return indexPoint - 1;
			}

			return indexPoint;
		}

		/// <summary>
		/// Removes only if the entry at that position still equals the point the caller saw. A
		/// stale index after a concurrent change returns false instead of removing something else.
		/// </summary>
		internal bool RemovePoint(int indexPoint, ScheduledSystemCalibrationPoint point)
		{
			lock(syncRootSchedule)
			{
				int index = ConvertOfficialIndexToLocalIndex(indexPoint);
				if(index < 0 || index >= schedule.Count)
				{
					return false;
				}
				ScheduledSystemCalibrationPoint point2 = schedule[index];
				if(!object.Equals(point2, point))
				{
					return false;
			    }
				schedule.RemoveAt(index);            
			}
			NotifyScheduleChanged();
			return true;
		}

		internal bool ModifyPoint(int indexPoint, ScheduledSystemCalibrationPoint oldPoint, ScheduledSystemCalibrationPoint modifiedPoint)
		{
			lock(syncRootSchedule)
			{
				int index = ConvertOfficialIndexToLocalIndex(indexPoint);
				if(index < 0 || index >= schedule.Count)
				{
					return false;
				}
				ScheduledSystemCalibrationPoint point2 = schedule[index];
				// Uses the != operator rather than object.Equals as in RemovePoint, so it follows
				// whatever equality operator the type defines, or reference equality if none.
				if(point2 != oldPoint)
				{
					return false;
				}
				schedule[index] = modifiedPoint;
			}
			NotifyScheduleChanged();
			return true;
		}

		/// <summary>
		/// Appends to the tail. It may be called during a run, and the point is picked up when an
		/// earlier task completes.
		/// </summary>
		internal void EnqueuePoint(ScheduledSystemCalibrationPoint point)
		{
			lock(syncRootSchedule)
			{
				schedule.Add(point);
			}
			NotifyScheduleChanged();
			return;
		}

		#endregion Remove, Modify, Enqueue

		#region Perform Calibration: 

		private ScheduledSystemCalibrationPoint currentTask;
		private bool hasCurrentTask = false;

		/// <summary>
		/// Pops the head of the schedule under the lock and builds that point's sequence outside
		/// it. It returns false only when the schedule is empty.
		/// </summary>
		private bool FetchNextTask()	
		{
			ScheduledSystemCalibrationPoint task;
			double temperature;
			lock(syncRootSchedule)
			{
				if(schedule.Count == 0)
				{
					return false;
				}
				currentTask = schedule[0];
				hasCurrentTask = true;
				schedule.RemoveAt(0);
				task = currentTask;
			}
			NotifyScheduleChanged();
			if(calibrationLog != null)
				calibrationLog.addComment("TAM4.Thermostat.TemperatureRangeCalibrator.FetchNextTask called");

			// Step order: start_wait, set target, wait for stability and coupler, optional Pt
			// block, then RT calibration or parameter restore. Next come calorimeter calibration,
			// first-point clearing, storing, optional heatflow, and handing over to the next
			// point.
			fullRangeSequencer = new Sequencer();
			fullRangeSequencer.addWait(start_wait);
			temperature = task.Temperature;
			fullRangeSequencer.addAction(new TemperatureSetAction(this, temperature) );
			fullRangeSequencer.addCondition(new TemperatureStableCondition(this));

			fullRangeSequencer.addCondition(new CouplerCalmCondition(this));
			if(task.CalibratePt) {
				fullRangeSequencer.addWait(900);
				fullRangeSequencer.addAction(new GaltaVan.LabAssistant.Util.ActionHandler(sequencer_PerformPtCalibration));
				fullRangeSequencer.addWait(300);
			}			

			if(task.CalibrateThermostat) {
				fullRangeSequencer.addAction(new CalibrateRTAction(this));
				fullRangeSequencer.addCondition(new RTCalibrationDoneCondition(this));
			} else {
				fullRangeSequencer.addAction( new ActionHandler(RestoreRTPars) );
			}
			if(task.CalibrateCalorimeters) {
				fullRangeSequencer.addWait(HIGAIN_TRANSITION_WAIT_DURATION);
				fullRangeSequencer.addAction(new CalibrateCalibrateesAction(this));
				fullRangeSequencer.addCondition(new CalibrateesDoneCondition(this));
			}
			// Clearing comes after the calibratees ran but before the store actions, so only older
			// results are removed and this point's results are written into the emptied vector.
			if(!append && isFirstTask) {
				fullRangeSequencer.addAction(new ActionHandler(sequencer_ClearPreviousCalibrations)); 
			}

			if(task.CalibrateThermostat) {
				fullRangeSequencer.addAction(new StoreThermostatDataAction(this));
			}
			fullRangeSequencer.addAction(new StoreAction(this));
			// Set when the sequence is built, not when it runs, so later points never get the
			// clear step.
			isFirstTask = false;
			if(task.CalibrateHeatflow) {
				// The isothermal clock counts from the later of stabilisation and the last
				// setpoint change, so RT pulses and nudges restart it.
				fullRangeSequencer.addCondition(new IsothermalDurationCondition(this, MinWaitBeforeHeatflowCalibration + HeatflowCalibrationDuration) );
				fullRangeSequencer.addAction(new AddHeatflowCalibrationAction(this));
			}
			fullRangeSequencer.addAction(new ActionHandler(ClearRTPars) );
			// Builds and installs the next point's sequencer, or calls Done when the schedule is
			// empty.
			fullRangeSequencer.addAction(new ActionHandler(sequencer_TaskCompleted) );
			fullRangeSequencer.addWait(end_wait);

			fullRangeSequencer.initialize();

			return true;
		}

		/// <summary>
		/// Sets the new target and starts a fresh thermostat record for it. The record is keyed by
		/// temperature and later moved into calibratedData by storeCurrentTemperatureData.
		/// </summary>
		class TemperatureSetAction : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;
			double temperature;

			internal TemperatureSetAction(TemperatureRangeCalibrator owner, double temperature)
			{
				this.owner = owner;
				this.temperature = temperature;
			}

			public void execute()
			{
				owner.SetTargetTemperature(temperature);
				owner.currentTargetTemperature = temperature;
				owner.currentTemperatureData = new DataSet();
				owner.currentTemperatureData.setFloat("temperature", (DoubleEx) temperature);
				owner.logEvent("Setting temperature: " + temperature);
			}
		}

		class TemperatureStableCondition : Sequencer.Condition
		{
			TemperatureRangeCalibrator owner;

			internal TemperatureStableCondition(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void initialize()
			{
				owner.logEvent("Waiting for temperature to stabilize");
				// Zeroing discards in-tolerance time gathered earlier, for example at the previous
				// point's temperature.
				owner.temperatureOkDuration = 0;
				owner.knowTimeTemperatureStable = false;
			}

			public bool isSatisfied()
			{
				if(owner.temperatureOkDuration < MIN_OK_TEMPERATURE_DURATION)
					return false;
				owner.logEvent("Temperature is stable");
				// Stored for IsothermalDurationCondition, which cannot pass until this time is
				// known.
				owner.timeTemperatureStable = AbsTime.Now;
				owner.knowTimeTemperatureStable = true;
				return true;
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				return 0;
			}
		}

		class CouplerCalmCondition : Sequencer.Condition
		{
			TemperatureRangeCalibrator owner;

			internal CouplerCalmCondition(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void initialize()
			{
				owner.logEvent("Waiting for coupler to calm down");
			}

			public bool isSatisfied()
			{
				// Passes at once. Only its initialize adds a log entry.
				return true;
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				return 0;
			}
		}

		class CalibrateRTAction : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;

			internal CalibrateRTAction(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.logEvent("Starting RT calibration");
				// Builds milliTemperatureSequencer, which OnPtT polls alongside the point's
				// sequencer.
				owner.startRTCalibration();
			}
		}

		class RTCalibrationDoneCondition : Sequencer.Condition
		{
			TemperatureRangeCalibrator owner;

			internal RTCalibrationDoneCondition(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void initialize()
			{
				// Clears the flag so a completion from an earlier point is not taken as this
				// one's.
				owner.isRTCalibrationDone = false;
			}

			public bool isSatisfied()
			{
				if(owner.isRTCalibrationDone)
				{
					owner.logEvent("RT calibration is done");
					return true;
				}
				return false;
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				return 0;
			}
		}

		class CalibrateCalibrateesAction : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;

			internal CalibrateCalibrateesAction(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.logEvent("Starting calibratees");
				for(int i = 0; i < owner.calibratees.Length; ++i) 
				{
					// Every calibratee starts at the point's target, not at any pulsed or nudged
					// setpoint.
					owner.calibratees[i].startCalibration(owner.currentTargetTemperature);
				}
			}
		}

		/// <summary>
		/// True when both have the same number of actions, with an equal wait and relative
		/// temperature at each index, compared exactly. Only such sequences can be run together on
		/// one setpoint.
		/// </summary>
		bool areEqual(TemperatureNudgeSequence seq1, TemperatureNudgeSequence seq2)
		{
			int n1 = seq1.getNumActions();
			if(seq2.getNumActions() != n1)
				return false;
			for(int i = 0; i < n1; ++i)
			{
				if(seq1.getApproximateWait(i) != seq2.getApproximateWait(i))
					return false;
				if(seq1.getRelativeTemperature(i) != seq2.getRelativeTemperature(i))
					return false;
			}
			return true;
		}


		class CalibrateesDoneCondition : Sequencer.Condition
		{
			TemperatureRangeCalibrator owner;
			internal CalibrateesDoneCondition(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}
			public void initialize()
			{
			}
			/// <summary>
			/// Not satisfied while a nudge run is active. Otherwise it collects new nudge requests
			/// and checks that every other calibratee reports done.
			/// </summary>
			public bool isSatisfied()
			{
				if(owner.nudgeSequenceExecutor != null)
					return false;

				bool all = true;
				bool needSog = false;
				for(int i = 0; i < owner.calibratees.Length; ++i)
				{
					TemperatureRangeCalibrateeInterface calibratee = owner.calibratees[i];
					if(owner.pendingNudgeSequences[i] != null)
					{
						needSog = true;
						continue;
					}
					TemperatureNudgeSequence nudge = calibratee.getTemperatureSequence();
					if(nudge != null) 
					{
						owner.pendingNudgeSequences[i] = nudge;
						needSog = true;
						continue;
					}
					if(!owner.calibratees[i].isCalibrationDone())
					{
						all = false;
						continue;
					}
				}
				// One device still calibrating without a nudge request holds back both completion
				// and any new nudge run.
				if(!all) 
					return false;
				// Groups every pending sequence equal to the first one found and runs them
				// together. Unequal ones stay pending for a later round. Example: if A and B ask
				// for the same nudges and C for different ones, A and B run first and C runs
				// after.
				if(needSog)
				{
					TemperatureNudgeSequence sequence0 = null;
					ArrayList sequences = new ArrayList();
					for(int i = 0; i < owner.pendingNudgeSequences.Length; ++i)
					{
						TemperatureNudgeSequence sequenceI = owner.pendingNudgeSequences[i];
						if(sequenceI != null)
						{
							if(sequence0 == null)
							{
								sequence0 = sequenceI;
								sequences.Add(sequence0);
								owner.pendingNudgeSequences[i] = null;
							}
							else if(owner.areEqual(sequence0, sequenceI))
							{
								sequences.Add(sequenceI);
								owner.pendingNudgeSequences[i] = null;
							}
						}
					}
					if(sequence0 != null) 
					{
						TemperatureNudgeSequence[] sequenceArray = (TemperatureNudgeSequence[]) ArrayUtilities.toArray(sequences, typeof(TemperatureNudgeSequence));
						owner.nudgeSequenceExecutor = new NudgeSequenceExecutor(owner, sequenceArray);
					}
					// Always false after starting a run, so completion is checked again once the
					// executor finishes and finds no pending or new requests.
					return false;
				}
				owner.logEvent("All calibratees are done!");
				return true;
			}
			public double ApproximateRemainingDuration(bool isInited)
			{
				return 0;
			}
		}


		class StoreThermostatDataAction : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;

			internal StoreThermostatDataAction(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.storeCurrentTemperatureData();
			}
		}

		class StoreAction : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;

			internal StoreAction(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.Store();
			}
		}

		class IsothermalDurationCondition : Sequencer.Condition
		{
			TemperatureRangeCalibrator owner;
			double duration;

			internal IsothermalDurationCondition(TemperatureRangeCalibrator owner, double duration)
			{
				this.owner = owner;
				this.duration = duration;
			}

			public void initialize()
			{
			}

			/// <summary>
			/// Example: stable at 1000, setpoint last changed at 1500, duration 2400. The condition
			/// passes only once now exceeds 3900, because the test is strictly greater.
			/// </summary>
			public bool isSatisfied()
			{
				if(!owner.knowTimeTemperatureStable)
					return false;
				AbsTime baseTime = owner.timeTemperatureStable;
				if(owner.knowTimeLastTemperatureSet && owner.timeLastTemperatureSet > baseTime)
					baseTime = owner.timeLastTemperatureSet;
				AbsTime now = AbsTime.Now;
				double delta = now.ToDouble() - baseTime.ToDouble();
				return delta > duration;
			}

			public double ApproximateRemainingDuration(bool isInited)
			{
				return 0;
			}
		}

		class AddHeatflowCalibrationAction : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;

			internal AddHeatflowCalibrationAction(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				try
				{
					AbsTime now = AbsTime.Now;
					AbsTime from = new AbsTime(now.ToDouble() - HeatflowCalibrationDuration);
				} 
				catch(Exception exc)
				{
					owner.logException(exc);
				}
			}
		}

		class FullRangeDone : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;

			internal FullRangeDone(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.Done();
			}
		}

		#endregion Perform Calibration: 

		#region Utilities

		/// <summary>
		/// Each calibratee clears its own results, then the thermostat's whole temperature
		/// calibration vector is emptied.
		/// </summary>
		private void ClearPreviousCalibrations()
		{
			for(int i = 0; i < calibratees.Length; ++i)
			{
				calibratees[i].ClearPreviousCalibrations();
			}

			DataSet systemData = server.thermostatData;
			VectorValue resultVector = systemData.getVector("persistentData.privateData.temperatureCalibrationVector");
			resultVector.Clear();
		}

		/// <summary>
		/// Calibratees store first. Each held thermostat record then replaces any vector entry for
		/// the same temperature before being appended. Emptying calibratedData means the extra
		/// Store in Done adds nothing twice.
		/// </summary>
		private void Store()
		{
			for(int i = 0; i < calibratees.Length; ++i)
			{
				calibratees[i].Store();
			}

			DataSet systemData = server.thermostatData;
			try 
			{
				VectorValue resultVector = systemData.getVector("persistentData.privateData.temperatureCalibrationVector");
				for(int i = 0; i < calibratedData.Count; ++i)
				{
					DataSet data = (DataSet) calibratedData[i];
					double temperature = data.getRawFloat("temperature");
					TemperatureRangeCalibrationDefs.Clear( resultVector, temperature, true);
					resultVector.Add(calibratedData[i]);
				}
				calibratedData.Clear();
			} 
			catch(DataSetException err)
			{
				Unexpected.exception(err);
			}
		}

		/// <summary>
		/// Order matters: restore parameters, then store held results, then conclude each
		/// calibratee session. Only after that are the internal and published flags cleared.
		/// </summary>
		private void Done()
		{
			RemoveSubscriptions();

			RestoreState();

			Store();
			for(int i = 0; i < calibratees.Length; ++i)
			{
				calibratees[i].Conclude();
			}

			isCalibrating = false;

			DataSet systemData = server.thermostatData;
			systemData.setBoolean("volatileData.publicData.stateData.isCalibratingTemperatureRange", false);
		}

		#endregion Utilities

		#region Access

		internal bool IsCalibrating
		{
			get
			{
				return isCalibrating;
			}
		}

		#endregion Access

		#region Fields

		TAM4ThermostatServerDevice server;

		/// <summary>
		/// Set by Start. Every log helper does nothing while it is null.
		/// </summary>
		CalibrationLog calibrationLog;
		TemperatureRangeCalibrateeInterface[] calibratees;
		/// <summary>
		/// Parallel to calibratees: a non-null entry is a nudge request not yet run.
		/// </summary>
		TemperatureNudgeSequence[] pendingNudgeSequences;

		bool append;

		bool isCalibrating;

		double startTemperature;

		Sequencer fullRangeSequencer;

		double currentTargetTemperature;
		/// <summary>
		/// Time spent within MAX_ACCEPTABLE_TEMPERATURE_ERROR of currentTargetTemperature, built up
		/// from sample time deltas in OnPtT.
		/// </summary>
		double temperatureOkDuration;
		bool isRTCalibrationDone;

		Sequencer milliTemperatureSequencer;

		DoubleDelta ptDeltaTimer;
		/// <summary>
		/// Record for the current point, created by TemperatureSetAction and null again once
		/// stored.
		/// </summary>
		DataSet currentTemperatureData;
		VectorValue calibratedData;
		/// <summary>
		/// Non-null while a grouped nudge run is in progress. OnPtT drops it when its poll reports
		/// completion.
		/// </summary>
		NudgeSequenceExecutor nudgeSequenceExecutor;

		bool knowTimeLastTemperatureSet;
		AbsTime timeLastTemperatureSet;
		bool knowTimeTemperatureStable;
		AbsTime timeTemperatureStable;

		private object temperatureSetObject = new Object();

		/// <summary>
		/// Moves the record once and nulls it. A second call, or a call with no setpoint since the
		/// last one, adds nothing.
		/// </summary>
		private void storeCurrentTemperatureData()
		{
			if(currentTemperatureData != null) 
			{
				DataSet systemData = server.thermostatData;
				calibratedData.Add(currentTemperatureData);
				currentTemperatureData = null;
			}
		}

		#endregion Fields

		#region Logging

		private void sequencer_PerformPtCalibration()
		{
			logEvent("Performing PT Calibration");
		}

		private void logEvent(string description)
		{
			if(calibrationLog != null) 
			{
				calibrationLog.addComment(description);
			}
		}

		private void logError(string description)
		{
			if(calibrationLog != null) 
			{
				calibrationLog.addErrorReport(description);
			}
		}

		private void logException(Exception e)
		{
			if(calibrationLog != null) 
			{
				calibrationLog.addExceptionReport(e);
			}
		}

		#endregion Logging

		#region Set/restore RT pars, temperature set/wait, OnPtT

		private void ClearRTPars()
		{
		}

		private void RestoreRTPars()
		{
			try 
			{
				DataSet systemData = server.thermostatData;
				systemData.getRawFloat("persistentData.publicData.coupler.tau");
			}
			catch(Exception e)
			{
				logException(e);
			}
		}

		/// <summary>
		/// First removes vector entries at the current target, then queues the pulse train. Example
		/// at 25.0: 25.05 for 300 s and 25.0 for 240 s, three times, then 300 s and
		/// RTCalibrationDone.
		/// </summary>
		private void startRTCalibration()
		{
			// clear
			try 
			{
				VectorValue resultVector = server.thermostatData.getVector("persistentData.privateData.temperatureCalibrationVector");
				TemperatureRangeCalibrationDefs.Clear( resultVector, currentTargetTemperature, true);
			} 
			catch(DataSetException err)
			{
				logException(err);
			}

			ClearRTPars();

			double temperature = currentTargetTemperature;
    
			milliTemperatureSequencer = new Sequencer();
			for(int i = 0; i < NUM_RT_CALIBRATION_PULSES; ++i)
			{
				milliTemperatureSequencer.addAction( new MilliTemperatureSetAction(this, temperature + RT_CALIBRATION_PULSE_AMPLITUDE));
				milliTemperatureSequencer.addWait(RT_CALIBRATION_PULSE_DURATION);
				// Pulses call SetTargetTemperature directly, so currentTargetTemperature stays at
				// the point's value. isOk keeps judging samples against that value.
				milliTemperatureSequencer.addAction(new MilliTemperatureSetAction(this, temperature) );
				milliTemperatureSequencer.addWait(RT_CALIBRATION_WAIT_DURATION);
			}
			milliTemperatureSequencer.addWait(RT_CALIBRATION_FINAL_WAIT_DURATION);
			milliTemperatureSequencer.addAction(new RTCalibrationDone(this));
			milliTemperatureSequencer.initialize();
		}

		class MilliTemperatureSetAction : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;
			double temperature;

			internal MilliTemperatureSetAction(TemperatureRangeCalibrator owner, double temperature)
			{
				this.owner = owner;
				this.temperature = temperature;
			}

			public void execute()
			{
				owner.SetTargetTemperature(temperature);
			}
		}

		class RTCalibrationDone : Sequencer.Action
		{
			TemperatureRangeCalibrator owner;

			internal RTCalibrationDone(TemperatureRangeCalibrator owner)
			{
				this.owner = owner;
			}

			public void execute()
			{
				owner.endRTCalibration();
			}
		}

		private void endRTCalibration()
		{
		}

		/// <summary>
		/// The recorded time is what IsothermalDurationCondition measures from. Every pulse, nudge
		/// or new point restarts it.
		/// </summary>
		private void SetTargetTemperature(double temperature) 
		{
			server.setTargetTemperature(temperature);

			timeLastTemperatureSet = GaltaVan.Util.AbsTime.Now;
			knowTimeLastTemperatureSet = true;
		}

		private void sequencer_ClearPreviousCalibrations()
		{
			ClearPreviousCalibrations();
		}

		private void sequencer_TaskCompleted()
		{
			if(!FetchNextTask())
			{
				Done();
			}
		}

		private bool isOk(double temperature)
		{
			return System.Math.Abs(temperature - currentTargetTemperature) < MAX_ACCEPTABLE_TEMPERATURE_ERROR;
		}

		/// <summary>
		/// Updates the stability counter before polling, so conditions see this sample. It then
		/// polls the point's sequencer, the pulse sequencer and the nudge executor, in that order.
		/// </summary>
		private void OnPtT(double time, double ptT)
		{
			double deltaT = ptDeltaTimer.delta(time);
			if(isOk(ptT))
			{
				temperatureOkDuration += deltaT;
			} 
			else
			{
				temperatureOkDuration = 0;
			}
			if(fullRangeSequencer != null)
				fullRangeSequencer.poll(time);
			if(milliTemperatureSequencer != null)
				milliTemperatureSequencer.poll(time);
			if(nudgeSequenceExecutor != null)
			{
				if(nudgeSequenceExecutor.poll())
					nudgeSequenceExecutor = null;
			}
		}
		#endregion Set/restore RT pars, temperature set/wait, OnPtT

		/// <summary>
		/// Collects temperatures into a double vector through addTemperature.
		/// </summary>
		internal class Description
		{
			internal void addTemperature(double temperature)
			{
				temperatureVector.Add(temperature);
			}

			internal IDoubleVector temperatureVector = new ArrayDoubleVector();
		}

		/// <summary>
		/// Drives a group of sequences, equal by areEqual, in lockstep on one setpoint. It takes
		/// the action count and relative temperatures from the first sequence.
		/// </summary>
		class NudgeSequenceExecutor
		{
			TemperatureRangeCalibrator owner;
			TemperatureNudgeSequence[] sequences;
			int nActions;
			int index;

			internal NudgeSequenceExecutor(TemperatureRangeCalibrator owner, TemperatureNudgeSequence[] sequences)
			{
				this.owner = owner;
				this.sequences = sequences;
				nActions = sequences[0].getNumActions();
				for(int i = 0; i < sequences.Length; ++i)
					sequences[i].start();
				// index is still 0 here, so construction starts every sequence and applies the
				// first action's setpoint immediately.
				goAction(index);
			}

			/// <summary>
			/// Past the last action it stops every sequence and sets the rise back to 0. Example:
			/// rises [0.2, 0.1] on target 25 give 25.2, then 25.1, then 25.0.
			/// </summary>
			void goAction(int index)
			{
				this.index = index;
				double targetTemperatureRise = 0;
				if(index < nActions)
				{
					targetTemperatureRise = sequences[0].getRelativeTemperature(index);
					for(int i = 0; i < sequences.Length; ++i)
						sequences[i].actionStarted(index);
				}
				else
				{
					for(int i = 0; i < sequences.Length; ++ i)
						sequences[i].stop();
				}
				double target = owner.currentTargetTemperature + targetTemperatureRise;
				owner.SetTargetTemperature(target);
			}

			/// <summary>
			/// Advances only when every sequence in the group asks for the next action. It returns
			/// true once past the last action, which makes OnPtT drop the executor.
			/// </summary>
			internal bool poll()
			{
				if(index >= nActions)
				{
					return true;
				}
				for(int i = 0; i < sequences.Length; ++i)
				{
					TemperatureNudgeSequence sequence = sequences[i];
					if(!sequence.shouldStartNextAction())
					{
						return false;
					}
				}
				++index;
				goAction(index);
				// True right after the final goAction has stopped the sequences and restored the
				// target.
				return index >= nActions;
			}
		}
	}
}
