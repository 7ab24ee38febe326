/*
 * Runs a thermostat calibration over a queue of temperature points, driven entirely by the OnPtT
 * sample callback that Start subscribes to the server. Start collects the contained devices that
 * can be calibrated, then FetchNextTask takes the head of the schedule and builds a Sequencer of
 * waits, actions and conditions for that point. Every PT sample updates the stability timer and
 * polls that sequencer, the RT pulse sequencer and any running nudge executor. The last step of
 * each point's sequence fetches the next point or, when the queue is empty, calls Done, which
 * stores results and restores the measurement settings, while Abort undoes the same overrides
 * early. The schedule list is shared with callers that edit it, so it is guarded by
 * syncRootSchedule.
 */
using System;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Com;
using System.Collections.Generic;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	
	/// <summary>
	/// Holds per-run state in instance fields and timing settings in static fields, so
	/// calibration.ini overrides read by any instance apply to every instance.
	/// </summary>
	class TemperatureRangeCalibrator
	{
    /// <summary>
    /// DEBUG is false, so each DEBUG ? a : b field below takes its second value; for example
    /// MIN_OK_TEMPERATURE_DURATION is 1200 seconds.
    /// </summary>
    private static readonly bool DEBUG = false;
    /// <summary>
    /// Waits added at the start and end of each point's sequence; both default to zero and can be
    /// set from calibration.ini.
    /// </summary>
    private static double start_wait = 0;
    private static double end_wait = 0;

    private static double PrePtCalibrationWait = 900;    //< Wait time before PT calibration in seconds.
    private static double PostPtCalibrationWait = 300;     //< Wait time after PT calibration in seconds.

		//	Temperature range calibration
    private static readonly double MAX_ACCEPTABLE_TEMPERATURE_ERROR = 0.01;	//< Maximum deviation from the target temperature
																			//< considered ok.
    private static double MIN_OK_TEMPERATURE_DURATION = DEBUG ? 60 : 1200;	   //< Duration temperature must be stable
																			//< before calibration in seconds.
		//	Real time calibration
    private static double MIN_COUPLER_CAP = DEBUG ? 1 : 70;
    /// <summary>
    /// With the defaults, three pulses of +0.05 lasting 300 s each, separated by 240 s waits, plus
    /// the 300 s final wait, give an RT calibration of 3 × (300 + 240) + 300 = 1920 s.
    /// </summary>
    private static readonly int NUM_RT_CALIBRATION_PULSES = DEBUG ? 2 : 3;	//	The number of pulses
    private static double RT_CALIBRATION_PULSE_AMPLITUDE = DEBUG ? 0.01 : 0.05;	//	The amplitude of the calibration pulses
    private static double RT_CALIBRATION_PULSE_DURATION = DEBUG ? 60 : 300;	//	The duration of the calibration pulses
    private static double RT_CALIBRATION_WAIT_DURATION = DEBUG ? 60 : 240;		//	The wait between the calibration pulses
    private static double RT_CALIBRATION_FINAL_WAIT_DURATION = DEBUG ? 60 : 300;	//  Time to wait after finished RT cal.
    private static double HIGAIN_TRANSITION_WAIT_DURATION = DEBUG ? 60 : 120;	//	Time to wait for capacitance compensation\
                                                                               //  etc to become stable when increasing gain.
    private static double MinWaitBeforeHeatflowCalibration = DEBUG ? 0 : 1800;
    private static double HeatflowCalibrationDuration = DEBUG ? 60 : 600;

		/// <summary>
		/// One interface per device chosen in Start; pendingNudgeSequences is index-aligned with it
		/// and holds a nudge sequence a calibratee has handed over but that has not yet been
		/// executed.
		/// </summary>
		private TemperatureRangeCalibrateeInterface[] calibratees;
    private TemperatureNudgeSequence[] pendingNudgeSequences;
		private BathSupervisorServer server;
		private CalibrationLog calibrationLog;
    /// <summary>
    /// When false, the first point's sequence wipes earlier calibrations before storing new ones.
    /// </summary>
    private bool append;

    /// <summary>
    /// Guards schedule, and the currentTask and hasCurrentTask values that GetSchedule reads,
    /// because callers can edit the queue while OnPtT consumes it.
    /// </summary>
    private object syncRootSchedule = new object();
    private List<ScheduledSystemCalibrationPoint> schedule =
      new List<ScheduledSystemCalibrationPoint>();

    private bool isCalibrating = false;
    private double startTemperature = 0;
    private bool hasCurrentTask = false;
    /// <summary>
    /// The point being processed; it is no longer in schedule, but GetSchedule reports it as entry
    /// 0 while calibrating.
    /// </summary>
    private ScheduledSystemCalibrationPoint currentTask;
    private bool isFirstTask = true;
    /// <summary>
    /// Built anew by FetchNextTask for each point; OnPtT polls whatever sequencer this field holds.
    /// </summary>
    private Sequencer fullRangeSequencer;
    /// <summary>
    /// Separate key for the gain override held from setting a point's temperature until it is
    /// stable, so that override can be removed independently of the one keyed on this during RT
    /// calibration.
    /// </summary>
    private object temperatureSetObject = new object();
    /// <summary>
    /// Setpoint of the current point. isOk, RT pulses, calibratees and nudges all measure from it,
    /// while the SetTargetTemperature calls for pulses and nudges leave it unchanged.
    /// </summary>
    private double currentTargetTemperature = 0;
    /// <summary>
    /// Seconds of consecutive PT samples within MAX_ACCEPTABLE_TEMPERATURE_ERROR of the target; one
    /// out-of-range sample resets it to zero.
    /// </summary>
    private double temperatureOkDuration = 0;
    private bool isRTCalibrationDone = false;
    private Sequencer milliTemperatureSequencer;
    /// <summary>
    /// Turns the absolute sample times passed to OnPtT into intervals; recreated in Start.
    /// </summary>
    private DoubleDelta ptDeltaTimer;

    /// <summary>
    /// Results for the current point. TemperatureSetAction creates it with the point's temperature,
    /// endRTCalibration extends it, and it is moved to calibratedData only when the point
    /// calibrates the thermostat.
    /// </summary>
    private DataSet currentTemperatureData;
    /// <summary>
    /// Per-point results waiting for Store to write them into the calibration vector.
    /// </summary>
    private VectorValue calibratedData;
    private NudgeSequenceExecutor nudgeSequenceExecutor;

    /// <summary>
    /// Time of the latest setpoint change, including RT pulses and nudges;
    /// IsothermalDurationCondition measures from the later of this and timeTemperatureStable.
    /// </summary>
    private bool knowTimeLastTemperatureSet = false;
    private AbsTime timeLastTemperatureSet;

    private bool knowTimeTemperatureStable = false;
    private AbsTime timeTemperatureStable;

		/// <summary>
		/// Keeps the server and replaces the static timing defaults with any values found in the
		/// tam3_thermostat_temperature_range section of calibration.ini. An exception while reading
		/// is caught, so construction still succeeds, but it stops any overrides after the failing
		/// read.
		/// </summary>
		internal TemperatureRangeCalibrator(BathSupervisorServer server)
		{
			this.server = server;

      if (calibrationLog != null)
      {
        calibrationLog.addComment("TAM3.Thermostat.TemperatureRangeCalibrator called");
      }

	    // Override defaults if they exist in calibration.ini file
	    try
	    {
	      var iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
	      if (iniFile != null)
	      {
	        if (calibrationLog != null)
	        {
	          calibrationLog.addComment("TAM3.Thermostat.TemperatureRangeCalibrator overriding defaults using calibration.ini file");
	        }

	        // A null result means the key is absent, and the current value is kept.
	        double? timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "start_wait", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
            TemperatureRangeCalibrator.start_wait = (double)timeSpan;
	        }

	        timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "end_wait", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
            TemperatureRangeCalibrator.end_wait = (double)timeSpan;
	        }

	        timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "pre_pt_calibration_wait", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.PrePtCalibrationWait = (double)timeSpan;
	        }

	        timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "post_pt_calibration_wait", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.PostPtCalibrationWait = (double)timeSpan;
	        }

          timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "min_ok_temperature_duration", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.MIN_OK_TEMPERATURE_DURATION = (double)timeSpan;
	        }

          timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "min_coupler_cap", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.MIN_COUPLER_CAP = (double)timeSpan;
	        }

	        timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "rt_calibration_pulse_duration", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.RT_CALIBRATION_PULSE_DURATION = (double)timeSpan;
	        }

          timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "rt_calibration_wait_duration", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.RT_CALIBRATION_WAIT_DURATION = (double)timeSpan;
	        }

	        timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "rt_calibration_final_wait_duration", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.RT_CALIBRATION_FINAL_WAIT_DURATION = (double)timeSpan;
	        }

          timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "higain_transition_wait_duration", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.HIGAIN_TRANSITION_WAIT_DURATION = (double)timeSpan;
	        }

          timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "min_wait_before_heatflow_calibration", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.MinWaitBeforeHeatflowCalibration = (double)timeSpan;
	        }

          timeSpan = iniFile.ReadDoubleAndConvert("tam3_thermostat_temperature_range", "heatflow_calibration_duration", IniFile.TimeUnits.seconds);
	        if (timeSpan != null)
	        {
	          TemperatureRangeCalibrator.HeatflowCalibrationDuration = (double)timeSpan;
	        }
	      }
	    }
	    catch (Exception ex)
	    {
	      if (calibrationLog != null)
	      {
	        calibrationLog.addComment(ex.Message);
	      }
	    }
		}

    /// <summary>
    /// Detaching OnPtT stops all sequencer and executor polling; Done and Abort call this first.
    /// </summary>
    private void RemoveSubscriptions()
		{
			server.OnPtT -= OnPtT;
		}

    /// <summary>
    /// Drops the gain overrides under both keys and the watchdog override, then reapplies the
    /// stored coupler tau and RT parameters. A DataSetException is reported through Unexpected
    /// rather than thrown.
    /// </summary>
    private void RestoreState(){
        DataSet dataSet = server.device.thermostatData;
        try
        {
            server.GainSelector.removeOverride(this);
            server.GainSelector.removeOverride(temperatureSetObject);
            server.Watchdog.removeOverride(this);
            RestoreRTPars();
        }
        catch (DataSetException ex)
        {
            Unexpected.exception(ex);
        }
    }

		/// <summary>
		/// Contained device ids are stored under idDevice1 to idDeviceN, with N from numDevices;
		/// missing ids are skipped, and only devices that are TemperatureRangeCalibratee are
		/// returned. Start applies the same filter.
		/// </summary>
		internal string[] GetIdCalibrateeCandidates()
		{
			List<string> candidates = new List<string>();
			DataSet dataSet = server.device.thermostatData.getDataSet("persistentData.publicData.containedDevices");
			int numDevices = dataSet.getRawInteger("numDevices");
			for (int i = 0; i < numDevices; i++)
			{
				string idDevice = dataSet.getString("idDevice" + (i + 1));
				if (idDevice == null)
				{
					continue;
				}
				GaltaVan.LabAssistant.Devices.IServerDevice device = Server.Device.ServerDeviceManager.getDevice(idDevice);
				if (device is TemperatureRangeCalibratee)
				{
					candidates.Add(idDevice);
				}
			}
			return candidates.ToArray();
		}

    /// <summary>
    /// Returns a copy, so callers can read it without holding the lock. While calibrating, the
    /// current task comes first, which is why the index-based editors shift indexes with
    /// ConvertOfficialIndexToLocalIndex.
    /// </summary>
    internal ScheduledSystemCalibrationPoint[] GetSchedule()
    {
      lock (syncRootSchedule)
      {
        List<ScheduledSystemCalibrationPoint> points = new List<ScheduledSystemCalibrationPoint>();
        if (isCalibrating && hasCurrentTask)
        {
          points.Add(currentTask);
        }
        for (int i = 0; i < schedule.Count; i++)
        {
          points.Add(schedule[i]);
        }
        return points.ToArray();
      }
    }

    /// <summary>
    /// Sets up a run: resets per-run data, clears the RT parameters, builds the calibratee list,
    /// subscribes to PT samples, takes a watchdog override and marks the device as calibrating. It
    /// then starts the first point, or finishes at once if the schedule is empty. A
    /// DataSetException anywhere in this is caught here and not reported, so setup can stop
    /// partway.
    /// </summary>
    internal void Start(string[] idCalibratees, bool append, CalibrationLog calibrationLog)
    {
      this.calibrationLog = calibrationLog;
      this.append = append;
      try
      {
        currentTemperatureData = null;
        DataSet thermostatData = server.device.thermostatData;
        calibratedData = new VectorValue();
        nudgeSequenceExecutor = null;

        UserId user = TAM3ThermostatDeviceImpl.IdCurrentUser;

        startTemperature = thermostatData.getRawFloat("persistentData.publicData.finalTemperature");

        ptDeltaTimer = new DoubleDelta();
        // The run starts from the cleared RT parameters and the fixed coupler tau that ClearRTPars
        // sets.
        ClearRTPars();

        List<TemperatureRangeCalibrateeInterface> calibratees = new List<TemperatureRangeCalibrateeInterface>();
				DataSet dataSet = server.device.thermostatData.getDataSet("persistentData.publicData.containedDevices");
				int numDevices = dataSet.getRawInteger("numDevices");
				for (int i = 0; i < numDevices; i++)
				{
					string idDevice = dataSet.getString("idDevice" + (i + 1));
					if (idDevice == null)
					{
						continue;
					}
					GaltaVan.LabAssistant.Devices.IServerDevice device = Server.Device.ServerDeviceManager.getDevice(idDevice);
					if (!(device is TemperatureRangeCalibratee))
					{
						continue;
					}
					// A null idCalibratees selects every eligible device; otherwise only listed
					// ids are kept.
					if (idCalibratees != null)
					{
						bool found = false;
						for (int j = 0; j < idCalibratees.Length; j++)
						{
							if (idCalibratees[j] == idDevice)
							{
								found = true;
								break;
							}
						}
						if (!found)
						{
							continue;
						}
					}
					TemperatureRangeCalibratee calibratee = (TemperatureRangeCalibratee)device;
          CalibrationLog myCalibrationLog = null;
          if (calibrationLog != null)
          {
            // Each calibratee logs into its own sub-log named after its device.
            myCalibrationLog = calibrationLog.createSubLog(((Server.Device.ServerDevice)device).Name);
          }
          TemperatureRangeCalibrateeInterface calibrateeInterface = calibratee.initiateTemperatureRangeCalibration(user, myCalibrationLog, append);
					calibratees.Add(calibrateeInterface);
				}
				this.calibratees = calibratees.ToArray();
        // All slots start null, meaning no nudge sequence is waiting.
        pendingNudgeSequences = new TemperatureNudgeSequence[this.calibratees.Length];
        // From here on OnPtT drives the calibration; the watchdog override is released in
        // RestoreState.
        server.OnPtT += OnPtT;
        server.Watchdog.addOverride(this);
        thermostatData.setBoolean("volatileData.publicData.stateData.isCalibratingTemperatureRange", true);

        // Set before FetchNextTask, so GetSchedule and the index conversion already treat the
        // fetched point as the current task.
        isCalibrating = true;
        if (!FetchNextTask())
        {
            Done();
        }
      }
      catch (DataSetException)
      {
      }
    }

    /// <summary>
    /// Does nothing unless a run is active. Makes the bath's present temperature the setpoint so it
    /// holds there, aborts each calibratee and discards the current point's data. Store is not
    /// called, so results still waiting in calibratedData are not written.
    /// </summary>
    internal void Abort()
    {
      if (!isCalibrating)
      {
        return;
      }
      RemoveSubscriptions();
      RestoreState();

      double temperature = server.AbsoluteBathRegulator.getCurrentTemperature();
      SetTargetTemperature(temperature);

      currentTemperatureData = null;
      for (int i = 0; i < calibratees.Length; i++)
      {
        calibratees[i].abort();
      }
      isCalibrating = false;
      server.device.thermostatData.setBoolean("volatileData.publicData.stateData.isCalibratingTemperatureRange", false);
      server.NotifyTemperatureRangeCalibrationAborted();
    }

    private void NotifyScheduleChanged()
    {
      server.NotifyTemperatureRangeCalibrationScheduleChanged();
    }

    /// <summary>
    /// Maps an index in the GetSchedule view to an index in schedule. While calibrating with a
    /// current task, view index 0 is that task, so view index 2 becomes schedule[1] and view index
    /// 0 becomes -1. The callers reject -1, so the running point cannot be removed or modified.
    /// </summary>
    private int ConvertOfficialIndexToLocalIndex(int indexPoint)
    {
      if (isCalibrating && hasCurrentTask)
      {
        return indexPoint - 1;
      }
      else
      {
        return indexPoint;
      }
    }

    /// <summary>
    /// Removes a queued point only if the index still refers to the point the caller passed. An
    /// edit based on an outdated GetSchedule view therefore returns false instead of removing a
    /// different point.
    /// </summary>
    internal bool RemovePoint(int indexPoint, ScheduledSystemCalibrationPoint point)
    {
      int localIndex;
      lock (syncRootSchedule)
      {
        localIndex = ConvertOfficialIndexToLocalIndex(indexPoint);
        if (localIndex < 0 || localIndex >= schedule.Count)
        {
          return false;
        }
        ScheduledSystemCalibrationPoint foundPoint = schedule[localIndex];
        if (!object.Equals(foundPoint, point))
        {
          return false;
        }
        schedule.RemoveAt(localIndex);
      }
      // Listeners are notified outside the lock.
      NotifyScheduleChanged();
      return true;
    }

    /// <summary>
    /// Replaces a queued point under the same stale-view check as RemovePoint, comparing with ==
    /// rather than Equals.
    /// </summary>
    internal bool ModifyPoint(int indexPoint, ScheduledSystemCalibrationPoint oldPoint, ScheduledSystemCalibrationPoint modifiedPoint)
    {
      int localIndex;
      lock (syncRootSchedule)
      {
        localIndex = ConvertOfficialIndexToLocalIndex(indexPoint);
        if (localIndex < 0 || localIndex >= schedule.Count)
        {
          return false;
        }
        ScheduledSystemCalibrationPoint currentPoint = schedule[localIndex];
        if (!(currentPoint == oldPoint))
        {
          return false;
        }
        schedule[localIndex] = modifiedPoint;
      }
      NotifyScheduleChanged();
      return true;
    }

    /// <summary>
    /// Points can be queued while a run is active; FetchNextTask picks them up when the current
    /// point finishes.
    /// </summary>
    internal void EnqueuePoint(ScheduledSystemCalibrationPoint point)
    {
      lock (syncRootSchedule)
      {
        schedule.Add(point);
      }
      NotifyScheduleChanged();
    }

    /// <summary>
    /// Moves the head of the queue into currentTask and builds its sequence. Returns false, leaving
    /// currentTask unchanged, when the queue is empty. The steps run in order: settle at the point,
    /// optional PT, thermostat and calorimeter calibration, store, optional heatflow sample, then
    /// fetch the next point.
    /// </summary>
    private bool FetchNextTask()
    {
      ScheduledSystemCalibrationPoint point;
      lock (syncRootSchedule)
      {
        if (schedule.Count == 0)
        {
          return false;
        }
        currentTask = schedule[0];
        hasCurrentTask = true;
        schedule.RemoveAt(0);
        point = currentTask;
      }
      NotifyScheduleChanged();

      // Log to say what is done
      if (calibrationLog != null)
      {
        calibrationLog.addComment("TAM3.Thermostat.TemperatureRangeCalibrator.FetchNextTask called");
      }

      fullRangeSequencer = new Sequencer();

      fullRangeSequencer.addWait(start_wait);
      double temperature = point.Temperature;
      fullRangeSequencer.addAction(new TemperatureSetAction(this, temperature));
      // The point must be stable, and then the coupler calm, before any calibration step runs;
      // each condition is re-polled on every PT sample.
      fullRangeSequencer.addCondition(new TemperatureStableCondition(this));
      fullRangeSequencer.addCondition(new CouplerCalmCondition(this));

      if (point.CalibratePt)
      {
        fullRangeSequencer.addWait(PrePtCalibrationWait);
        fullRangeSequencer.addAction(sequencer_PerformPtCalibration);
        fullRangeSequencer.addWait(PostPtCalibrationWait);
      }
      if (point.CalibrateThermostat)
      {
        // startRTCalibration only schedules the pulses, so the condition after it holds the
        // sequence until endRTCalibration sets isRTCalibrationDone.
        fullRangeSequencer.addAction(new CalibrateRTAction(this));
        fullRangeSequencer.addCondition(new RTCalibrationDoneCondition(this));
      }
      else
      {
        // Without thermostat calibration, the stored RT parameters are put back in place of those
        // cleared in Start or at the end of the previous point.
        fullRangeSequencer.addAction(RestoreRTPars);
      }
      if (point.CalibrateCalorimeters)
      {
        fullRangeSequencer.addWait(HIGAIN_TRANSITION_WAIT_DURATION);
        fullRangeSequencer.addAction(new CalibrateCalibrateesAction(this));
        fullRangeSequencer.addCondition(new CalibrateesDoneCondition(this));
      }
      // Only the first point of a non-append run clears earlier calibrations. It does so after its
      // own measurements and before its first Store, so the new results land in an emptied
      // calibration vector.
      if (! append && isFirstTask )
      {
          fullRangeSequencer.addAction(sequencer_ClearPreviousCalibrations);
      }
      if (point.CalibrateThermostat)
      {
          // Moves this point's thermostat results into calibratedData just before Store writes
          // them.
          fullRangeSequencer.addAction(new StoreThermostatDataAction(this));
      }
      fullRangeSequencer.addAction(new StoreAction(this));
      // Set while building, so later points never get the clearing step.
      isFirstTask = false;

      if (point.CalibrateHeatflow)
      {
        // Measured from stability or the last setpoint change, whichever is later.
        fullRangeSequencer.addCondition(new IsothermalDurationCondition(this,
          MinWaitBeforeHeatflowCalibration + HeatflowCalibrationDuration));
        fullRangeSequencer.addAction(new AddHeatflowCalibrationAction(this));
      }
      // RT parameters are cleared again so the next point starts from the same state as the first.
      fullRangeSequencer.addAction(ClearRTPars);
      // Ends the point by building the next point's sequence or, with an empty queue, finishing
      // the run.
      fullRangeSequencer.addAction(sequencer_TaskCompleted);

      fullRangeSequencer.addWait(end_wait);

      //Start the sequencer working
      fullRangeSequencer.initialize();

      return true;
    }

    /// <summary>
    /// Clears each calibratee's earlier calibrations and empties the whole temperature calibration
    /// vector.
    /// </summary>
    private void ClearPreviousCalibrations()
    {
			for (int i = 0; i < calibratees.Length; i++)
			{
				calibratees[i].ClearPreviousCalibrations();
			}
      DataSet thermometerData = server.device.thermostatData;
      VectorValue calibration = thermometerData.getVector("persistentData.privateData.temperatureCalibrationVector");
      calibration.Clear();
    }

      //	At the end of the process store the information in RAM (which will send a
      //  change data event), then
    private void Store()
    {
			// Called after every point and again from Done; each entry is written only once,
			// because calibratedData is emptied afterwards.
			for (int i = 0; i < calibratees.Length; i++)
			{
				calibratees[i].Store();
			}
      //	Store the information into the flash
      DataSet thermometerData = server.device.thermostatData;
      try
      {
        VectorValue calibration = thermometerData.getVector("persistentData.privateData.temperatureCalibrationVector");
        // Each entry is preceded by a call to TemperatureRangeCalibrationDefs.Clear for its own
        // temperature before it is appended.
        for (int i = 0; i < calibratedData.Count; i++)
        {
          DataSet dsCalibratedData = (DataSet) calibratedData[i];
          double temperature = dsCalibratedData.getRawFloat("temperature");
          TemperatureRangeCalibrationDefs.Clear(calibration, temperature, true);
          calibration.Add(calibratedData[i]);
        }
        // Emptying the buffer keeps the Store in Done from appending the same entries a second
        // time.
        calibratedData.Clear();
      }
      catch (DataSetException e)
      {
        Unexpected.exception(e);
      }
    }

    /// <summary>
    /// Finishes a run normally: detaches from samples, restores overrides and parameters, writes
    /// pending results, lets each calibratee conclude, reapplies RT parameters, clears the
    /// calibrating flag and notifies the server.
    /// </summary>
    private void Done()
    {
        RemoveSubscriptions();
        RestoreState();
        Store();
			for (int i = 0; i < calibratees.Length; i++)
			{
				calibratees[i].Conclude();
			}
			server.setRTParametersFunction();
    	isCalibrating = false;
        DataSet thermostatData = server.device.thermostatData;
        thermostatData.setBoolean("volatileData.publicData.stateData.isCalibratingTemperatureRange", false);
		server.NotifyTemperatureRangeCalibrationDone();
    }

    internal bool IsCalibrating
    {
      get
      {
        return isCalibrating;
      }
    }

    /// <summary>
    /// Moves the current point's data into the store buffer; nulling it keeps a second call from
    /// adding it again.
    /// </summary>
    private void storeCurrentTemperatureData()
    {
      if (currentTemperatureData != null)
      {
        calibratedData.Add(currentTemperatureData);
        currentTemperatureData = null;
      }
    }

    /// <summary>
    /// Starts a point: holds a gain override under temperatureSetObject, changes the setpoint, and
    /// opens a fresh results data set recording the target temperature.
    /// </summary>
    private class TemperatureSetAction : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      double temperature;
      internal TemperatureSetAction(TemperatureRangeCalibrator owner, double temperature)
      {
        this.owner = owner;
        this.temperature = temperature;
      }
      public void execute()
      {
        owner.server.GainSelector.addOverride(owner.temperatureSetObject, false);
        owner.SetTargetTemperature(temperature);   // Base temperature
        // Updated after the setpoint call; from here on isOk judges samples against the new point.
        owner.currentTargetTemperature = temperature;
        owner.currentTemperatureData = new DataSet();
        owner.currentTemperatureData.setFloat("temperature", temperature);
        owner.logEvent("Setting temperature: " + temperature);
      }
    }

    /// <summary>
    /// Satisfied once temperatureOkDuration reaches MIN_OK_TEMPERATURE_DURATION. It then records
    /// the time of stability for the heatflow wait and releases the gain override taken by
    /// TemperatureSetAction.
    /// </summary>
    private class TemperatureStableCondition : Sequencer.Condition
    {
      private TemperatureRangeCalibrator owner;
      internal TemperatureStableCondition(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void initialize()
      {
        owner.logEvent("Waiting for temperature to stabilize");
        // Resetting here discards any in-tolerance time counted before this condition began.
        owner.temperatureOkDuration = 0;
        owner.knowTimeTemperatureStable = false;
      }
      public bool isSatisfied()
      {
        if (owner.temperatureOkDuration < MIN_OK_TEMPERATURE_DURATION)
        {
          return false;
        }
        owner.logEvent("Temperature is stable");
        owner.timeTemperatureStable = AbsTime.Now;
        owner.knowTimeTemperatureStable = true;
        owner.server.GainSelector.removeOverride(owner.temperatureSetObject);
        return true;
      }
      public double ApproximateRemainingDuration(bool isInited)
      {
        return 0;
      }
    }

    /// <summary>
    /// Satisfied when BathMeasurer.MaxCouplerTau has reached MIN_COUPLER_CAP, 70 by default; until
    /// then it is checked on each PT sample.
    /// </summary>
    private class CouplerCalmCondition : Sequencer.Condition
    {
      private TemperatureRangeCalibrator owner;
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
        double maxCouplerTau = owner.server.BathMeasurer.MaxCouplerTau;
        if (maxCouplerTau < MIN_COUPLER_CAP)
        {
          return false;
        }
        owner.logEvent("Coupler seems calm");
        return true;
      }
      public double ApproximateRemainingDuration(bool isInited)
      {
        return 0;
      }
    }

    /// <summary>
    /// Only schedules the RT pulse sequence; completion is signalled later through
    /// isRTCalibrationDone.
    /// </summary>
    private class CalibrateRTAction : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      internal CalibrateRTAction(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void execute()
      {
        owner.logEvent("Starting RT calibration");
        owner.startRTCalibration();
      }
    }

    /// <summary>
    /// Clears the done flag on initialize, so a result from a previous point cannot satisfy it.
    /// </summary>
    private class RTCalibrationDoneCondition : Sequencer.Condition
    {
      private TemperatureRangeCalibrator owner;
      internal RTCalibrationDoneCondition(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void initialize()
      {
        owner.isRTCalibrationDone = false;
      }
      public bool isSatisfied()
      {
        if (owner.isRTCalibrationDone)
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

    /// <summary>
    /// Starts every calibratee at the current point's setpoint.
    /// </summary>
    private class CalibrateCalibrateesAction : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      internal CalibrateCalibrateesAction(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void execute()
      {
        owner.logEvent("Starting calibratees");
        for (int i = 0; i < owner.calibratees.Length; i++)
				{
					owner.calibratees[i].startCalibration(owner.currentTargetTemperature);
        }
      }
    }

    /// <summary>
    /// Coordinates calibratees that ask for temperature nudges. It collects any sequences offered
    /// and waits until each calibratee has either offered one or reports done. Pending sequences
    /// then run in groups: the first pending one plus every other pending one equal to it under
    /// areEqual. If A and C offer equal sequences and B a different one, A and C run together, then
    /// B in a later round. It is satisfied only when nothing is pending and all calibratees are
    /// done.
    /// </summary>
    private class CalibrateesDoneCondition : Sequencer.Condition
    {
      private TemperatureRangeCalibrator owner;

      internal CalibrateesDoneCondition(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }

      public void initialize()
      {
      }

      public bool isSatisfied()
      {
        // Nothing is checked while a nudge group is still running; OnPtT clears the executor when
        // the group finishes.
        if (owner.nudgeSequenceExecutor != null)
        {
            return false;
        }
        bool allDone = true;
        bool havePendingSequences = false;
				for (int i = 0; i < owner.calibratees.Length; i++)
				{
					TemperatureRangeCalibrateeInterface calibratee = owner.calibratees[i];
          if (owner.pendingNudgeSequences[i] != null)
          {
            havePendingSequences = true;
          }
          else
          {
            TemperatureNudgeSequence sequence = calibratee.getTemperatureSequence();
            if (sequence != null)
            {
              owner.pendingNudgeSequences[i] = sequence;
              havePendingSequences = true;
            }
          else if (!owner.calibratees[i].isCalibrationDone())
          {
            allDone = false;
          }
          }
        }
        // A calibratee that is neither done nor holding a sequence keeps the nudge groups from
        // starting.
        if (!allDone)
        {
          return false;
        }

        if (havePendingSequences)
        {
          TemperatureNudgeSequence firstSequence = null;
          System.Collections.ArrayList sequences = new System.Collections.ArrayList();
          for (int i = 0; i < owner.pendingNudgeSequences.Length; i++)
          {
            TemperatureNudgeSequence sequence = owner.pendingNudgeSequences[i];
            if (sequence != null)
            {
              if (firstSequence == null)
              {
                firstSequence = sequence;
                sequences.Add(firstSequence);
                // Cleared slots mark sequences as taken; unequal ones stay pending for a later
                // round.
                owner.pendingNudgeSequences[i] = null;
              }
              else
              {
                if (owner.areEqual(firstSequence, sequence))
                {
                  sequences.Add(sequence);
                  owner.pendingNudgeSequences[i] = null;
                }
              }
            }
          }
          if (firstSequence != null)
          {
            TemperatureNudgeSequence [] sequencesArray = (TemperatureNudgeSequence [])ArrayUtilities.toArray(sequences, typeof(TemperatureNudgeSequence));
            owner.nudgeSequenceExecutor = new NudgeSequenceExecutor(owner, sequencesArray);
          }
          // Returns false even after starting a group, so completion is rechecked once the group
          // has run.
          return false;

        }
        //	We are done
        owner.logEvent("All calibratees are done!");
        return true;
      }
      public double ApproximateRemainingDuration(bool isInited)
      {
        return 0;
      }
    }

    /// <summary>
    /// Runs only for points that calibrate the thermostat.
    /// </summary>
    private class StoreThermostatDataAction : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      internal StoreThermostatDataAction(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void execute()
      {
          owner.storeCurrentTemperatureData();
      }
    }

    private class StoreAction : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      internal StoreAction(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void execute()
      {
        owner.Store();
      }
    }

    /// <summary>
    /// Never satisfied before stability is known. After that, it is satisfied once more than
    /// duration seconds have passed since the later of stability and the last setpoint change, so a
    /// nudge or pulse restarts the count.
    /// </summary>
    private class IsothermalDurationCondition : Sequencer.Condition
    {
      private TemperatureRangeCalibrator owner;
      double duration;
      internal IsothermalDurationCondition(TemperatureRangeCalibrator owner, double duration)
      {
        this.owner = owner;
        this.duration = duration;
      }
      public void initialize()
      {
      }
      // Wait until duration since last temperature set.
      public bool isSatisfied()
      {
        if (! owner.knowTimeTemperatureStable)
        {
          return false;
        }
        AbsTime temperatureStartTime = owner.timeTemperatureStable;
        if (owner.knowTimeLastTemperatureSet && owner.timeLastTemperatureSet > temperatureStartTime)
        {
          temperatureStartTime = owner.timeLastTemperatureSet;
        }
        AbsTime now = AbsTime.Now;
        double durationSinceSetTemperature = now.ToDouble() - temperatureStartTime.ToDouble();
        return durationSinceSetTemperature > duration;
      }
      public double ApproximateRemainingDuration(bool isInited)
      {
        return 0;
      }
    }

    /// <summary>
    /// Samples heatflow over the HeatflowCalibrationDuration seconds ending now and adds the result
    /// as a calibration point. A failure is logged and the sequence continues.
    /// </summary>
    private class AddHeatflowCalibrationAction : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      internal AddHeatflowCalibrationAction(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void execute()
      {
        try
        {
          AbsTime now = AbsTime.Now;
          AbsTime endTime = now;
          AbsTime startTime = new AbsTime(endTime.ToDouble() - HeatflowCalibrationDuration);
          owner.server.SampleAndAddHeatflowCalibrationPoint(
            startTime, endTime, DoubleEx.Undefined, true, owner.calibrationLog);
        }
        catch (Exception e)
        {
          owner.logException(e);
        }
      }
    }

    /// <summary>
    /// Ends the run through Done when executed.
    /// </summary>
    private class FullRangeDone : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      internal FullRangeDone(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void execute()
      {
        owner.Done();
      }
    }

    /// <summary>
    /// Changes only the setpoint and leaves currentTargetTemperature at the base, so pulses stay
    /// relative to it.
    /// </summary>
    private class MilliTemperatureSetAction : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      double temperature;
      internal MilliTemperatureSetAction(TemperatureRangeCalibrator owner, double temperature)
      {
        this.owner = owner;
        this.temperature = temperature;
      }
      public void execute()
      {
        owner.SetTargetTemperature(temperature);   // Base temperature
      }
    }

    /// <summary>
    /// Final step of the pulse sequence; hands over to endRTCalibration.
    /// </summary>
    private class RTCalibrationDone : Sequencer.Action
    {
      private TemperatureRangeCalibrator owner;
      internal RTCalibrationDone(TemperatureRangeCalibrator owner)
      {
        this.owner = owner;
      }
      public void execute()
      {
        owner.endRTCalibration();
      }
    }

    /// <summary>
    /// Collects temperatures into a vector through addTemperature.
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
    /// Steps a group of equal nudge sequences through their actions together. Each action's
    /// relative temperature is taken from the first sequence, which is valid because the group was
    /// formed with areEqual.
    /// </summary>
    private class NudgeSequenceExecutor
    {
      TemperatureRangeCalibrator owner;
      TemperatureNudgeSequence [] sequences;
      int nActions;
      int index;
      internal NudgeSequenceExecutor(TemperatureRangeCalibrator owner, TemperatureNudgeSequence [] sequences)
      {
        this.owner = owner;
        this.sequences = sequences;
        // The action count comes from the first sequence; areEqual guarantees the others match.
        nActions = sequences[0].getNumActions();
        //	Start the sequences
        for (int i = 0; i < sequences.Length; i++)
        {
            sequences[i].start();
        }
        // index is still zero here, so the first action begins immediately.
        goAction(index);
      }

      /// <summary>
      /// For an index inside the range, sets the setpoint to the base target plus that action's
      /// offset and tells each sequence the action has started. Past the end, it stops each
      /// sequence and returns the setpoint to the base target. A base of 30 and an offset of 0.2
      /// give a setpoint of 30.2. With zero actions, the first call already stops the sequences.
      /// </summary>
      private void goAction(int index)
      {
        this.index = index;
        double relativeTemperature = 0;
        if (index < nActions)
        {
          relativeTemperature = sequences[0].getRelativeTemperature(index);
          for (int i = 0; i < sequences.Length; i++)
          {
            sequences[i].actionStarted(index);
          }
        }
        else
        {
          for (int i = 0; i < sequences.Length; i++)
          {
            sequences[i].stop();
          }
        }
        double temperature = owner.currentTargetTemperature + relativeTemperature;
        owner.SetTargetTemperature(temperature);
      }
      /// <summary>
      /// Advances only when every sequence agrees the next action may start. Returns true once the
      /// last action has been passed, and OnPtT then discards the executor.
      /// </summary>
      internal bool poll()
      {
        if (index >= nActions)
        {
          return true;
        }
        for (int i = 0; i < sequences.Length; i++)
        {
          TemperatureNudgeSequence sequence = sequences[i];
          if (! sequence.shouldStartNextAction())
          {
            return false;
          }
        }
        index++;
        goAction(index);
         return (index >= nActions);
      }
    }


    /// <summary>
    /// Prepares RT calibration at the current target. It clears stored calibration entries for that
    /// temperature and the RT parameters, and holds the gain with an override keyed on this. It
    /// soft-resets the bath measurer, inhibits further soft resets and clears the bad-readout flag,
    /// so only readouts from this calibration count. It then builds the pulse sequencer that OnPtT
    /// polls.
    /// </summary>
    private void startRTCalibration()
    {
        // Clear former calibration
        try
        {
            DataSet thermostatData = server.device.thermostatData;
            VectorValue calibrationVector = thermostatData.getVector("persistentData.privateData.temperatureCalibrationVector");
            TemperatureRangeCalibrationDefs.Clear(calibrationVector, currentTargetTemperature, true);
        }
        catch (DataSetException e)
        {
            logException(e);
        }

        ClearRTPars();

        server.GainSelector.addOverride(this, false);
        BathMeasurer bathMeasurer = server.BathMeasurer;
        bathMeasurer.trigSoftReset();
        isRTCalibrationDone = false;
        bathMeasurer.addSoftResetInhibit(this);
        bathMeasurer.clearHasHadBadReadouts();
        //	Set up a Sequencer to do the calibration
        double base_temp = currentTargetTemperature;
        milliTemperatureSequencer = new Sequencer();
        // Each pulse raises the setpoint by the amplitude for the pulse duration, then returns it
        // to base for the wait duration. With the defaults that is base + 0.05 for 300 s, then
        // base for 240 s, three times.
        for (int i = 0; i < NUM_RT_CALIBRATION_PULSES; i++)
        {
          milliTemperatureSequencer.addAction(new MilliTemperatureSetAction(this, base_temp + RT_CALIBRATION_PULSE_AMPLITUDE));
          milliTemperatureSequencer.addWait(RT_CALIBRATION_PULSE_DURATION);
          milliTemperatureSequencer.addAction(new MilliTemperatureSetAction(this, base_temp));
          milliTemperatureSequencer.addWait(RT_CALIBRATION_WAIT_DURATION);
        }
        milliTemperatureSequencer.addWait(RT_CALIBRATION_FINAL_WAIT_DURATION);
        milliTemperatureSequencer.addAction(new RTCalibrationDone(this));
        milliTemperatureSequencer.initialize();
    }

    /// <summary>
    /// Used at Start, before each RT calibration and at the end of each point, so every point
    /// begins from the same cleared state.
    /// </summary>
    private void ClearRTPars(){
        server.BathMeasurer.getRtCalibrator().clearRTParametersFunction();
        server.BathMeasurer.setCouplerTau(6000);
        server.BathMeasurer.trigSoftReset();
    }

    /// <summary>
    /// Reapplies the coupler tau stored in persistent data and the server's RT parameter function.
    /// Failures are logged rather than thrown, so cleanup continues.
    /// </summary>
    private void RestoreRTPars(){
        try
        {
            DataSet thermostatData = server.device.thermostatData;
            double tau = thermostatData.getRawFloat("persistentData.publicData.coupler.tau");
            server.BathMeasurer.setCouplerTau(tau);
            server.setRTParametersFunction();
        }
        catch (Exception ex)
        {
            logException(ex);
        }
    }

    /// <summary>
    /// Collects the results of the pulse sequence into the current point's data under
    /// postDetectorDynPars. It releases the soft-reset inhibit and gain override taken in
    /// startRTCalibration and sets isRTCalibrationDone for RTCalibrationDoneCondition. Saturation
    /// during calibration is logged as an error, but the results are kept.
    /// </summary>
    private void endRTCalibration()
    {
        BathMeasurer bathMeasurer = server.BathMeasurer;
        // Covers readouts since startRTCalibration cleared the flag.
        bool allWell = !bathMeasurer.getHasHadBadReadouts();
        bathMeasurer.removeSoftResetInhibit(this);
        DynamicParameters dynamicParameters = bathMeasurer.getDynamicParameters();
        double rtUOffset = bathMeasurer.getRtUOffset();
        //	add DynamicParameters and Uoffset
        DataSet descr = GaltaVan.LabAssistant.DataSets.DataSetUtil.addDataSet(currentTemperatureData, "postDetectorDynPars");
        descr.setFloat("seebeck", dynamicParameters.seebeck);
        descr.setFloat("tau", dynamicParameters.tau);
        descr.setFloat("rtUOffset", rtUOffset);
        server.GainSelector.removeOverride(this);
        isRTCalibrationDone = true;
        if (!allWell)
        {
            logError("Calibration error: PostDetector AD was 'saturated' during calibration");
        }
    }

    /// <summary>
    /// Every setpoint change goes through here, so the change time is recorded for
    /// IsothermalDurationCondition.
    /// </summary>
    private void SetTargetTemperature(double temperature){
        server.setTargetTemperature(temperature);
        timeLastTemperatureSet = AbsTime.Now;
        knowTimeLastTemperatureSet = true;
    }

    /// <summary>
    /// A failed PT calibration is logged and the sequence continues.
    /// </summary>
    private void sequencer_PerformPtCalibration() {
      logEvent("Performing PT Calibration");
      try
      {
        server.CalibratePTByThermometer(null);
      }
      catch (Exception e)
      {
        logEvent("Failed to perform PT Calibration");
        logException(e);
      }
    }

    private void sequencer_ClearPreviousCalibrations() {
        ClearPreviousCalibrations();
    }

    /// <summary>
    /// Runs as a point's last action. FetchNextTask replaces fullRangeSequencer, or Done ends the
    /// run when nothing is queued.
    /// </summary>
    private void sequencer_TaskCompleted() {
        if (!FetchNextTask())
        {
            Done();
        }
    }

    /// <summary>
    /// The logging helpers do nothing when Start was given no log.
    /// </summary>
    private void logEvent(string description) {
      if (calibrationLog != null) {
        calibrationLog.addComment(description);
      }
    }

    private void logError(string description) {
      if (calibrationLog != null) {
        calibrationLog.addErrorReport(description);
      }
    }

    private void logException(Exception e) {
      if (calibrationLog != null) {
        calibrationLog.addExceptionReport(e);
      }
    }

    /// <summary>
    /// Strict bound: with a target of 25.000, a reading of 25.008 is ok and 25.012 is not.
    /// </summary>
    private bool isOk(double temperature) {
      return Math.Abs(temperature - currentTargetTemperature) < MAX_ACCEPTABLE_TEMPERATURE_ERROR;
    }

    /// <summary>
    /// Sample-driven heartbeat of the run. The stability timer is updated before polling, so
    /// conditions see this sample. Time since the previous sample is added while within tolerance,
    /// and one out-of-tolerance sample resets the total. Then the point sequence, the RT pulse
    /// sequence and any nudge executor are polled, in that order.
    /// </summary>
    private void OnPtT(double time, double ptT) {
      double deltaTime = ptDeltaTimer.delta(time);
      if (isOk(ptT))
      {
        temperatureOkDuration += deltaTime;
      }
      else
      {
        temperatureOkDuration = 0;
      }

      if (fullRangeSequencer != null)
      {
        fullRangeSequencer.poll(time);
      }
      if (milliTemperatureSequencer != null)
      {
        milliTemperatureSequencer.poll(time);
      }
      if (nudgeSequenceExecutor != null)
      {
        if (nudgeSequenceExecutor.poll())
        {
          nudgeSequenceExecutor = null;
        }
      }
    }

    /// <summary>
    /// Two sequences match when they have the same action count and identical approximate waits and
    /// relative temperatures at every index, using exact double comparison.
    /// </summary>
    private bool areEqual(TemperatureNudgeSequence seq1, TemperatureNudgeSequence seq2)
    {
      int nActions = seq1.getNumActions();
      if (seq2.getNumActions() != nActions)
      {
        return false;
      }
      for (int i = 0; i < nActions; i++)
      {
        if (seq1.getApproximateWait(i) != seq2.getApproximateWait(i))
        {
          return false;
        }
        if (seq1.getRelativeTemperature(i) != seq2.getRelativeTemperature(i))
        {
          return false;
        }
      }
      return true;
    }
	}
}
