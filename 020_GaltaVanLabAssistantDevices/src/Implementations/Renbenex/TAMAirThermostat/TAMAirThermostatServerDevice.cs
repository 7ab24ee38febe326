/*
 * Drives a temperature controller on an RS-485 CompoWay bus as a lab-assistant server device. The
 * constructor identifies the controller model, builds the persistent, volatile and history data
 * sets, pushes a device setup and a target temperature, then starts a background poller. Roughly
 * every second the poller reads the raw process value, scales it to degrees, maps it back to a
 * sensor voltage through the current linear transform, and turns that voltage into a corrected
 * temperature from the calibration points; it then records all three and checks whether the target
 * was reached. Editing calibration points or the target marks the transform dirty, so the poller
 * recomputes it and writes it to the controller through VariableWriter, which enters write mode
 * only when a value differs. Disconnect, reached from Terminate or from a non-timeout I/O error in
 * the poller, runs once and tears down the worker, poller, registrations and bus.
 */
#region Using directives

using System;
using System.Threading;
using System.Collections.Generic;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Reflection;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Support;
using GaltaVan.LabAssistant.Compatibility;
using GaltaVan.LabAssistant.ExceptionTypes;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Core.Xml;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Action;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Devices.Protocols.RS485;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    public class TAMAirThermostatServerDevice : ServerDevice, IDeviceServer
    {
        private CompoWay485Bus compowayBus;
        private CompoWay485Bus.Dest busAddress;
        private Model model;
        private TAMAirThermostatDeviceImpl deviceImpl;
        /// <summary>
        /// Background thread that reads the controller; it also owns the dirty flag that forces the
        /// linear transform to be recomputed and written to the controller.
        /// </summary>
        private DataPoller poller;
        private bool isConnected = false;
		/// <summary>
		/// Sequential worker bound to the delayed history appenders and the current-temperature
		/// setter; Startup starts it near its end and Disconnect stops it first.
		/// </summary>
		private SequentialWorker workPostponer = new SequentialWorker();
        /// <summary>
        /// Smoothed sensor voltage, fed on every readout; the private
        /// AddTemperatureCalibrationPoint pairs its value with a measured temperature, so that
        /// needs readouts to have been filtered first.
        /// </summary>
        private RCFilter uSensorFilter = new RCFilter(60);
        /// <summary>
        /// Cached copy of the persistent useNonLinTemperatureCorrection flag; each readout reads it
        /// to choose the corrected or the linear temperature for the main history and the current
        /// value.
        /// </summary>
        private bool m_useNonLinearTemperatureCorrection;
        private TemperatureRangeCalibrator m_temperatureRangeCalibrator;
        internal DataSet thermostatData;
        private DelayedAppender uSensorHistory;
        private DelayedAppender temperatureHistory;
        private DelayedAppender linTemperatureHistory;
        private DelayedAppender corrTemperatureHistory;
        private DelayedSetter currentTemperature;
        /// <summary>
        /// Target set through SetTargetTemperature that has not yet been reported as reached, or
        /// null when nothing is pending; guarded by lock(this) together with
        /// m_timeTemperatureReached.
        /// </summary>
        private double? m_pendingTemperature;
        /// <summary>
        /// Time the readings first came within 0.3 °C of the pending target, or AbsTime.Undefined
        /// while they are outside that band.
        /// </summary>
        private AbsTime m_timeTemperatureReached;
        /// <summary>
        /// Makes Disconnect run its teardown on the first call only, whether that call comes from
        /// Terminate or from the poller thread.
        /// </summary>
        private Once disconnectOnce = new Once();

		
        internal const double MinSettableTemperature = 0;
        /// <summary>
        /// Upper bound that both SetTargetTemperature and ReadTargetTemperature check; both compare
        /// the lower end against a literal 0.
        /// </summary>
        internal const double MaxSettableTemperature = 90.0;
        internal const double DefaultTemperature0V = 0;
        private const double DefaultTemperatureURef50mV = 95;
        private const double DefaultTemperatureURef5V = 95;
        /// <summary>
        /// Fallback temperature for the reference voltage, used by TransmitLinearTempTransform when
        /// the computed value is above 99.9; the model decides which constant is returned.
        /// </summary>
        internal double DefaultTemperatureURef
        {
            get
            {
                if (IsAnyE5CN_Q2(model))
                    return DefaultTemperatureURef5V;
                else
                    return DefaultTemperatureURef50mV;
            }
        }
        /// <summary>
        /// Attempts per write in SetDWordVariable; only timeouts are retried, so other errors
        /// surface on the first attempt.
        /// </summary>
        private const int NumWriteRetries = 5;

        /// <summary>
        /// Talks to the controller before it returns: it reads the controller attributes, and
        /// Startup then writes the setup and target and starts the poller. A bus error or an
        /// unrecognised model string therefore throws out of the constructor.
        /// </summary>
        public TAMAirThermostatServerDevice(CompoWay485Bus compowayBus,
            CompoWay485Bus.Dest busAddress, string deviceIdentifier)
			: base("TAMAirThermostat", "TAMAirTh" + deviceIdentifier, DeviceMapTamAir.GetThermostatSerialNumber("TAMAirTh" + deviceIdentifier))
		{
            this.compowayBus = compowayBus;
            this.busAddress = busAddress;

            // Determine model
            CompoWay485Bus.ControllerAttributes controllerAttributes =
                compowayBus.ReadControllerAttribues(busAddress);
            // The upper-cased model number is compared exactly, including its last character, so
            // two strings that differ only in a trailing space versus '-' map to separate enum
            // members; any other string throws.
            string modelStr = controllerAttributes.ModelNo.ToUpper();
            if (modelStr == "E5GN-R03TC")
                model = Model.E5GN_R03TC;
            else if (modelStr == "E5GN-Q03TC")
                model = Model.E5GN_Q03TC;
            else if (modelStr == "E5CN-Q2ML ")
                model = Model.E5CN_Q2ML;
            else if (modelStr == "E5CN-Q2ML-")
                model = Model.E5CN_Q2ML_minus;
            else
                throw new Exception("Unknown model");

            // The poller is created before InitDataSet because the data set's change handler and
            // Startup both reach it through UpdateUseNonLinearTemperatureCorrection.
            poller = new DataPoller(this);

            InitDataSet();
            InitLoggers();
            deviceImpl = new TAMAirThermostatDeviceImpl(this);

            // The calibrator must exist before Startup starts the poller, since every readout is
            // passed to it.
            m_temperatureRangeCalibrator = new TemperatureRangeCalibrator(this);

            // Set up listeners
            DeviceManager.Local.DeviceAdded.Add(this.DeviceManager_DeviceAdded);
            DeviceManager.Local.DeviceRemoved.Add(this.DeviceManager_DeviceRemoved);

            Startup();
        }

        internal DataSet ThermostatData
        {
            get
            {
                return thermostatData;
            }
        }

        internal TAMAirThermostatDeviceImpl DeviceImpl
        {
            get
            {
                return deviceImpl;
            }
        }

        /// <summary>
        /// Exposes the device implementation as this server's device.
        /// </summary>
        public Device Device
        {
            get
            {
                return DeviceImpl;
            }
        }

        /// <summary>
        /// Name changes are forwarded to the device implementation, which does the reporting.
        /// </summary>
        protected override void ReportNameChanged(string name, string shortName)
        {
            DeviceImpl.ReportNameChanged(name, shortName);
        }

        protected override string getProductNameShort()
        {
            return "TAMAirThermostat";
        }

        /// <summary>
        /// Name used when none is set; for host name "host1" it gives "TAM Air Thermostat at
        /// host1".
        /// </summary>
        protected override string GetGenericName(string hostName)
        {
            return string.Format("TAM Air Thermostat at {0}", hostName);
        }

		#region Life time

		/// <summary>
		/// Teardown order: stop the sequential worker, tell the poller to stop, unregister from the
		/// local and server device managers, then close the bus. When this runs on the poller
		/// thread after an I/O error, poller.Terminate only sets the stop flag, and the loop exits
		/// at its next check.
		/// </summary>
		private void Disconnect()
		{
            if (!disconnectOnce.FirstTime)
                return;

            workPostponer.Stop();
            poller.Terminate();

            DeviceManager.Local.RemoveDevice(deviceImpl);

            ServerDeviceManager.lostDevice(this);
            compowayBus.Close();
		}

		public override void Terminate()
		{
            Disconnect();
		}

		#endregion

        /// <summary>
        /// Creates four timed histories in HistoriesData (sensor voltage, linear, corrected and
        /// chosen temperature) and wraps each in a DelayedAppender bound to workPostponer;
        /// ReportTemperatureReadout appends to all four.
        /// </summary>
        private void AddHistories()
        {
            DataSet hd = HistoriesData;
            uSensorHistory = new DelayedAppender(workPostponer,
                GaltaVan.LabAssistant.DataSets.DataSetUtil.addTimedHistory(hd, "uSensor", "Sensor voltage", "voltage", "Voltage", "V"), "voltage");
            linTemperatureHistory = new DelayedAppender(workPostponer,
                GaltaVan.LabAssistant.DataSets.DataSetUtil.addTimedHistory(hd, "linTemperature", "Linear temperature", "temperature", "Temperature", "°C", 0.05), "temperature");
            corrTemperatureHistory = new DelayedAppender(workPostponer,
                GaltaVan.LabAssistant.DataSets.DataSetUtil.addTimedHistory(hd, "corrTemperature", "Corrected temperature", "temperature", "Temperature", "°C", 0.05), "temperature");
            temperatureHistory = new DelayedAppender(workPostponer,
                GaltaVan.LabAssistant.DataSets.DataSetUtil.addTimedHistory(hd, "temperature", "Temperature", "temperature", "Temperature", "°C", 0.05), "temperature");
        }

        /// <summary>
        /// Builds ThermostatData with persistentData, volatileData and histories children. The
        /// defaults set here (uHeaters 23.125, rRef 25.0) are the same values that
        /// GetCalibratedVoltage and GetCalibratedResistance fall back to and that
        /// SetCalibratedVoltage and SetCalibratedResistance test for, so changing one side means
        /// changing the other.
        /// </summary>
        protected void InitDataSet()
        {
            try
            {
                InitDataSet(true);

                thermostatData = new DataSet("ThermostatData");
                thermostatData.addValue(PersistentData, "persistentData");
                thermostatData.addValue(VolatileData, "volatileData");
                thermostatData.addValue(HistoriesData, "histories");

                DataSet pData = PersistentData;
                DataSet vData = VolatileData;

                // Device setup data
                pData.addStringValue("publicData.containedDevice", null);
                pData.addStringValue("publicData.serialNumber", null);
                // Initial target 40.0 °C; Startup replaces it with the controller's set point when
                // that set point is within 0..90 °C.
                pData.addFloatValue("publicData.targetTemperature", 40.0);

                DataSet hwCalData = pData.addDataSet("publicData.hwCalibrationData");
                hwCalData.addFloatValue("uHeaters", 23.125);
                hwCalData.addFloatValue("rRef", 25.0);

                // Temperature calibration data
                DataSet temperatureCalibration = pData.addDataSet("privateData.temperatureCalibration");
                temperatureCalibration.addVector("calibrationPoints");

                // Temperature calculation
                DataSet temperatureCalculation = pData.addDataSet("publicData.temperatureCalculation");
                // The change handler is attached when the value is created, so every later change
                // to the flag reaches useNonLinTemperatureCorrection_ValueChanged.
                temperatureCalculation.addBooleanValue("useNonLinTemperatureCorrection", false)
                    .ValueChanged.Add(this.useNonLinTemperatureCorrection_ValueChanged);

                // State data
                DataSet stateData = vData.addDataSet("publicData.stateData");
                stateData.addBooleanValue("isCalibratingTemperatureRange", false);
                stateData.addBooleanValue("isStable", false);
                stateData.addBooleanValue("hasRegulationFailed", false);
                // Current temperature as a DelayedSetter on workPostponer;
                // ReportTemperatureReadout sets it on every readout.
                currentTemperature = new DelayedSetter(workPostponer, stateData.addFloatValue("temperature"), DelayedSetMethod.OnFirstSetOnly);

                AddHistories();                
            }
            catch (DataSetException ex)
            {
                // Data set construction errors are reported through Unexpected rather than thrown,
                // so construction goes on.
                Unexpected.exception(ex);
            }
        }

        // Reference voltage for temperature reading
        internal double U_Ref
        {
            // Reference voltage in volts, chosen by model: 4.708 V for the models that
            // IsAnyE5CN_Q2 accepts, 0.05 V for the others.
            get
            {
                if (IsAnyE5CN_Q2(model))
                    return 4708.0 / 1000; // [V]
                else
                    return 50.0 / 1000; // [V]
            }
        }

        internal double? CurrentTemperature
        {
            get
            {
                return currentTemperature.Value.Get().ToNullable();
            }
        }

        /// <summary>
        /// Pairs the given measured temperature with the filtered sensor voltage and throws
        /// InvalidOperationException if the filter value is invalid. Any stored point within 2 °C
        /// of the new one is replaced: adding 40.0 removes a point at 38.5 (difference 1.5) but
        /// keeps one at 37.9 (difference 2.1). The caller marks the transform dirty.
        /// </summary>
        private void AddTemperatureCalibrationPoint(double measuredTemperature)
        {
            double uSensor = uSensorFilter.Get();
            if(!DoubleUtilities.IsValid(uSensor))
                throw new InvalidOperationException("Insufficient data when adding temperature calibration point.");

            VectorValue points = ThermostatData.getVector("persistentData.privateData.temperatureCalibration.calibrationPoints");
            using (points.Lock())
            {
                // Remove all points close to the specified temperature
                for (int pos = points.Count; --pos >= 0; )
                {
                    DataSet entry = (DataSet)points[pos];
                    double temperature = entry.getRawFloat("temperature");
                    if (Math.Abs(temperature - measuredTemperature) < 2.0)
                        points.RemoveAt(pos);
                }

                DataSet entryNew = new DataSet();
                // The new entry is appended and then filled, all while the vector lock is still
                // held.
                points.Add(entryNew);
                entryNew.setFloat("temperature", measuredTemperature);
                entryNew.setTime("timeLastCalibration", AbsTime.Now.ToDouble());
                entryNew.setFloat("uSensor", uSensor);
            }
        }

        /// <summary>
        /// Applies the same replace-within-2 °C rule as the private overload, but the caller
        /// supplies the voltage and the timestamp instead of the filter and the clock. It does not
        /// mark the transform dirty; the caller uses TrigTransformUpdate for that.
        /// </summary>
        public void AddTemperatureCalibrationPoint(double measuredTemperature, AbsTime time, double uSensor)
        {
            VectorValue points = ThermostatData.getVector("persistentData.privateData.temperatureCalibration.calibrationPoints");
            using (points.Lock())
            {
                // Remove all points close to the specified temperature
                for (int pos = points.Count; --pos >= 0; )
                {
                    DataSet entry = (DataSet)points[pos];
                    double temperature = entry.getRawFloat("temperature");
                    if (Math.Abs(temperature - measuredTemperature) < 2.0)
                        points.RemoveAt(pos);
                }

                DataSet entryNew = new DataSet();
                points.Add(entryNew);
                entryNew.setFloat("temperature", measuredTemperature);
                entryNew.setTime("timeLastCalibration", time.ToDouble());
                entryNew.setFloat("uSensor", uSensor);
            }
        }

        /// <summary>
        /// Builds a point from an entry's temperature and uSensor fields; timeLastCalibration is
        /// not read.
        /// </summary>
        private TemperatureCalibrationPoint ParsePrimaryCalibrationPoint(DataSet entry)
        {
            double temperature = entry.getRawFloat("temperature");
            double uSensor = entry.getRawFloat("uSensor");
            return new TemperatureCalibrationPoint(temperature, uSensor);
        }

        /// <summary>
        /// Parses every stored entry into a new point under a read lock, so UpdateTransform gets an
        /// array that later edits to the vector do not touch.
        /// </summary>
        internal TemperatureCalibrationPoint[] GetTemperatureCalibrationPoints()
        {
            VectorValue points = ThermostatData.getVector("persistentData.privateData.temperatureCalibration.calibrationPoints");
            using (points.Lock(LockType.READ))
            {
                int count = points.Count;
                List<TemperatureCalibrationPoint> arr = new List<TemperatureCalibrationPoint>();
                for (int i = 0; i < count; i++)
                {
                    DataSet entry = (DataSet)points[i];
                    TemperatureCalibrationPoint pt = ParsePrimaryCalibrationPoint(entry);
                    arr.Add(pt);
                }

                return arr.ToArray();
            }
        }

        /// <summary>
        /// Removes every stored entry whose parsed point compares equal to pt with ==, then has the
        /// poller recompute the transform. Finding no match is logged as a failure outside the try
        /// block, apart from the exception path.
        /// </summary>
        internal void RemoveTemperatureCalibrationPoint(TemperatureCalibrationPoint pt)
        {
            bool anyRemoved = false;
            try
            {
                VectorValue points = ThermostatData.getVector("persistentData.privateData.temperatureCalibration.calibrationPoints");
                using (points.lockNonRecursive(LockType.WRITE))
                {
                    for (int pos = points.Count; --pos >= 0; )
                    {
                        DataSet entry = (DataSet)points[pos];
                        TemperatureCalibrationPoint ptEntry = ParsePrimaryCalibrationPoint(entry);
                        if (ptEntry == pt)
                        {
                            points.RemoveAt(pos);
                            anyRemoved = true;
                        }
                    }
                }
                if (anyRemoved)
                {
                    // Only an actual removal marks the transform dirty and logs success.
                    poller.TrigTransformUpdate();
                    AdvancedActionSuccess(string.Format(
                        "Temperature calibration point removed for temperature {0} °C",
                        pt.Temperature));
                }
            }
            catch (Exception ex)
            {
                AdvancedActionFailure(string.Format(
                    "Failed to remove temperature calibration point for temperature {0} °C",
                    pt.Temperature), ex);
                return;
            }

            // Get out of try-catch block
            if (!anyRemoved)
            {
                AdvancedActionFailure(string.Format(
                    "Failed to remove temperature calibration point for temperature {0} °C",
                    pt.Temperature));
            }
        }

        /// <summary>
        /// Clears the vector back to front under a write lock; an already empty vector logs neither
        /// success nor failure.
        /// </summary>
        public void RemoveAllTemperatureCalibrationPoints()
        {
            bool anyRemoved = false;
            try
            {
                VectorValue points = ThermostatData.getVector("persistentData.privateData.temperatureCalibration.calibrationPoints");
                using (points.lockNonRecursive(LockType.WRITE))
                {
                    for (int pos = points.Count; --pos >= 0; )
                    {
                        points.RemoveAt(pos);
                        anyRemoved = true;
                    }
                }
                if (anyRemoved)
                {
                    AdvancedActionSuccess(string.Format(
                        "All temperature calibration points were removed."));
                }
            }
            catch (Exception ex)
            {
                AdvancedActionFailure(string.Format(
                    "Failed to remove all temperature calibration points."), ex);
            }
        }

        /// <summary>
        /// Public way to mark the transform dirty, for example after the public
        /// AddTemperatureCalibrationPoint overload; the poller rebuilds and transmits the transform
        /// on its next pass.
        /// </summary>
        public void TrigTransformUpdate()
        {
            poller.TrigTransformUpdate();
        }

        /// <summary>
        /// Refreshes the cached flag from the data set and mirrors it into the poller, so the
        /// critical temperature feeds the transform only while non-linear correction is on. The
        /// poller's setter marks the transform dirty when the value changes.
        /// </summary>
        private void UpdateUseNonLinearTemperatureCorrection()
        {
            m_useNonLinearTemperatureCorrection = thermostatData.getRawBoolean(
                "persistentData.publicData.temperatureCalculation.useNonLinTemperatureCorrection");
            poller.EnableCriticalTemperature = m_useNonLinearTemperatureCorrection;
        }

        /// <summary>
        /// The getter reads the data set, not the cache. The setter writes only the data set; the
        /// registered change handler then updates the cache and the poller on a pool thread.
        /// </summary>
        internal bool UseNonLinearTemperatureCorrection
        {
            get
            {
                return thermostatData.getRawBoolean(
                    "persistentData.publicData.temperatureCalculation.useNonLinTemperatureCorrection");
            }
            set
            {
                try
                {
                    thermostatData.setBoolean(
                        "persistentData.publicData.temperatureCalculation.useNonLinTemperatureCorrection",
                        value);
                    AdvancedActionSuccess(string.Format(
                        "Set UseNonLinearTemperatureCorrection to {0}", value));
                }
                catch (Exception ex)
                {
                    AdvancedActionFailure(string.Format(
                        "Failed to set UseNonLinearTemperatureCorrection to {0}", value), ex);

                }
            }
        }

        /// <summary>
        /// Runs on a pool thread: it refreshes the cache and the poller, then notifies the device
        /// implementation.
        /// </summary>
        private void useNonLinTemperatureCorrection_ValueChanged_Work(object state)
        {
            UpdateUseNonLinearTemperatureCorrection();
            DeviceImpl.ReportUseNonLinearTemperatureCorrectionChanged();
        }

        /// <summary>
        /// Runs inside the data set's change notification; the work is queued to the thread pool,
        /// so the update and the report happen outside that call.
        /// </summary>
        private void useNonLinTemperatureCorrection_ValueChanged(
            object sender, ValueChangedEventArgs e)
        {
            ThreadPoolEx.QueueUserWorkItem(useNonLinTemperatureCorrection_ValueChanged_Work);
        }

        internal bool IsPerformingTemperatureRangeCalibration
        {
            get
            {
                return m_temperatureRangeCalibrator.IsCalibrating;
            }
        }

        /// <summary>
        /// If the log file cannot be opened, the error is reported and null is returned, and
        /// StartTemperatureRangeCalibration passes that null on to the calibrator.
        /// </summary>
        private CalibrationLog CreateRangeCalibrationLog()
        {
            try
            {
                return new TextFileCalibrationLog(@"c:\RangeCalibrationLog.txt", false);
            }
            catch (Exception e)
            {
                Unexpected.exception(e);
                return null;
            }
        }

        /// <summary>
        /// Formats a schedule point for action messages: a 40 °C point with CalibrateTemperature
        /// set gives "40 °C: Temperature", and without it the text ends after the colon.
        /// </summary>
        private string ScheduledPointToString(ScheduledSystemCalibrationPoint pt)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.AppendFormat("{0} °C: ", pt.Temperature.ToString());
            bool first = true;
            if (pt.CalibrateTemperature)
            {
                if (!first) s.Append(",");
                s.Append("Temperature");
                first = false;
            }
            return s.ToString();
        }

        internal ScheduledSystemCalibrationPoint[] GetTemperatureRangeCalibrationSchedule()
        {
            return m_temperatureRangeCalibrator.GetSchedule();
        }

        /// <summary>
        /// Schedule edits are delegated to the calibrator; success or failure goes to the advanced
        /// action log rather than being thrown.
        /// </summary>
        internal void EnqueueTemperatureCalibration(ScheduledSystemCalibrationPoint pt)
        {
            try
            {
                m_temperatureRangeCalibrator.EnqueuePoint(pt);
                AdvancedActionSuccess("Enqueued temperature calibration point: " + ScheduledPointToString(pt));
            }
            catch (Exception e)
            {
                AdvancedActionFailure("Failed to enqueue temperature calibration point: " + ScheduledPointToString(pt), e);
            }
        }

        /// <summary>
        /// Same pattern as enqueueing: the calibrator removes the point by index, and the outcome
        /// is logged, not thrown.
        /// </summary>
        internal void RemoveTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint pt)
        {
            try
            {
                m_temperatureRangeCalibrator.RemovePoint(indexPoint, pt);
                AdvancedActionSuccess("Removed temperature calibration point: " + ScheduledPointToString(pt));
            }
            catch (Exception e)
            {
                AdvancedActionFailure("Failed to remove temperature calibration point: " + ScheduledPointToString(pt), e);
            }
        }

        /// <summary>
        /// Unlike enqueue and remove, errors from ModifyPoint propagate to the caller and nothing
        /// is logged.
        /// </summary>
        internal void ModifyTemperatureCalibration(int indexPoint,
            ScheduledSystemCalibrationPoint oldPt,
            ScheduledSystemCalibrationPoint modifiedPt)
        {
            m_temperatureRangeCalibrator.ModifyPoint(indexPoint, oldPt, modifiedPt);
        }

        /// <summary>
        /// Refuses to start while a calibration is running or when the schedule is empty, both as
        /// logged failures. The success message lists the schedule read before Start, one point per
        /// line.
        /// </summary>
        internal void StartTemperatureRangeCalibration(string[] idDevices)
        {
            try
            {
                if(m_temperatureRangeCalibrator.IsCalibrating)
                    throw new InvalidOperationException("Cannot start a new calibration while one is in progress");

                ScheduledSystemCalibrationPoint[] schedule = m_temperatureRangeCalibrator.GetSchedule();
                if (schedule.Length == 0)
                    throw new InvalidOperationException("No schedule has been added");

                CalibrationLog log = CreateRangeCalibrationLog();
                m_temperatureRangeCalibrator.Start(idDevices, log);

                System.Text.StringBuilder s = new System.Text.StringBuilder(
                    "Temperature range calibration started.");
                for (int i = 0; i < schedule.Length; i++)
                {
                    s.Append("\n");
                    ScheduledSystemCalibrationPoint pt = schedule[i];
                    string str = ScheduledPointToString(pt);
                    s.Append(str);
                }
                AdvancedActionSuccess(s.ToString());
            }
            catch (Exception e)
            {
                AdvancedActionFailure(string.Format(
                    "Failed to start a temperature range calibration"), e);
            }
        }

        /// <summary>
        /// Logs success once Abort returns; the null check only skips the abort and the log when no
        /// calibrator exists.
        /// </summary>
        internal void StopTemperatureRangeCalibration()
        {
            try
            {
                if (m_temperatureRangeCalibrator != null)
                {
                    m_temperatureRangeCalibrator.Abort();
                    AdvancedActionSuccess("Temperature range calibration stopped.");
                }
            }
            catch (Exception e)
            {
                AdvancedActionFailure("Failed to stop temperature range calibration.", e);
            }
        }

        /// <summary>
        /// Hook through which schedule changes reach the device implementation.
        /// </summary>
        internal void NotifyTemperatureRangeCalibrationScheduleChanged()
        {
            DeviceImpl.ReportTemperatureRangeCalibrationScheduleChanged();
        }

        /// <summary>
        /// Replaces the calibrator with a new instance after a run ends or is aborted, then reports
        /// a schedule change so that listeners read the schedule from the new instance.
        /// </summary>
        private void RefreshTemperatureRangeCalibrator()
        {
            m_temperatureRangeCalibrator = new TemperatureRangeCalibrator(this);
            NotifyTemperatureRangeCalibrationScheduleChanged();
        }

        internal void NotifyTemperatureRangeCalibrationAborted()
        {
            RefreshTemperatureRangeCalibrator();
        }

        internal void NotifyTemperatureRangeCalibrationDone()
        {
            RefreshTemperatureRangeCalibrator();
        }

        #region Protocol

        /// <summary>
        /// Model codes with the control-output type folded into bits 8 and 9. The mask is 0|256|512
        /// = 768. The relay member is 1|256 = 257, and 257 &amp; 768 = 256, which SendDeviceSetup
        /// reads as relay. The other members have no bits inside the mask, so they read as the
        /// voltage value 0.
        /// </summary>
        private enum Model
        {
            BitControlOutputTypeVoltage = 0,
            BitControlOutputTypeRelay = 256,
            BitControlOutputCurrent = 512,

            BitMaskControlOutputType = BitControlOutputTypeVoltage
                | BitControlOutputTypeRelay
                | BitControlOutputCurrent,

            E5GN_R03TC = 1 | BitControlOutputTypeRelay,
            E5GN_Q03TC = 2,
            E5CN_Q2ML = 3,
            E5CN_Q2ML_minus = 4,
        }

        /// <summary>
        /// Scoped writer: the controller enters write mode lazily, on the first value that actually
        /// differs, and Dispose soft-resets it only if that happened. Use it in a using block; a
        /// block whose values already match costs only reads and no reset.
        /// </summary>
        private class VariableWriter : IDisposable
        {
            private TAMAirThermostatServerDevice owner;
            private bool hasEnteredWriteMode = false;

            internal VariableWriter(TAMAirThermostatServerDevice owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Sends the bus instructions and the Area0 writes and reads in this fixed order.
            /// hasEnteredWriteMode is set only after all of them succeed, so a failure partway
            /// leaves it false and Dispose skips the reset.
            /// </summary>
            private void EnterWriteMode()
            {
                owner.compowayBus.InstructOperation(owner.busAddress,
                    CompoWay485Bus.InstructionCode.CommunicationsWriting, 1);
                owner.compowayBus.InstructOperation(owner.busAddress,
                    CompoWay485Bus.InstructionCode.RunStop, 1);
                owner.compowayBus.InstructOperation(owner.busAddress,
                    CompoWay485Bus.InstructionCode.WriteMode, 0);
                owner.compowayBus.InstructOperation(owner.busAddress,
                    CompoWay485Bus.InstructionCode.MoveToSetupArea1, 0);
                owner.SetDWordVariable(CompoWay485Bus.Area.Area0,
                    CompoWay485Bus.ReadWrite.ReadWrite,
                    0, 0);
                owner.SetDWordVariable(CompoWay485Bus.Area.Area0,
                    CompoWay485Bus.ReadWrite.ReadWrite,
                    2, 0);
                owner.SetDWordVariable(CompoWay485Bus.Area.Area0,
                    CompoWay485Bus.ReadWrite.ReadWrite,
                    1, 0);
                owner.ReadDWordVariable(CompoWay485Bus.Area.Area0,
                    CompoWay485Bus.ReadWrite.ReadWrite,
                    0);
                owner.ReadDWordVariable(CompoWay485Bus.Area.Area0,
                    CompoWay485Bus.ReadWrite.ReadWrite,
                    1);

                hasEnteredWriteMode = true;
            }

            private void EnsureWriteMode()
            {
                if (!hasEnteredWriteMode)
                    EnterWriteMode();
            }

            /// <summary>
            /// Reads first and enters write mode only for a differing value; owner.SetDWordVariable
            /// then reads once more and retries timeouts.
            /// </summary>
            internal void SetDWordVariable(CompoWay485Bus.Area area, CompoWay485Bus.ReadWrite readwrite,
                int variableAddress, int val)
            {
                int currentValue = owner.ReadDWordVariable(area, readwrite, variableAddress);
                if (currentValue != val)
                {
                    EnsureWriteMode();
                    owner.SetDWordVariable(area, readwrite, variableAddress, val);
                }
            }

            /// <summary>
            /// Reset failures are swallowed, so Dispose never throws out of the using block;
            /// because of the sleep, a block that wrote anything takes at least three seconds.
            /// </summary>
            public void Dispose()
            {
                if (hasEnteredWriteMode)
                {
                    try
                    {
                        // SoftReset ("SWE.") to reset the device to RUN mode
                        owner.compowayBus.InstructOperation(owner.busAddress,
                            CompoWay485Bus.InstructionCode.SoftwareReset, 0);

                        // Reseting takes 3 seconds
                        Thread.Sleep(3000);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Polling thread. The dirty-transform flag and the critical temperature are changed under
        /// lock(this), while the bus I/O in Run happens outside the lock, so callers of those
        /// setters do not wait on a slow read.
        /// </summary>
        private class DataPoller
        {
            private TAMAirThermostatServerDevice m_owner;
            private bool m_isRunning = false;
            private bool shouldTerminate;
            /// <summary>
            /// Starts true, so the first pass computes and transmits a transform before any
            /// temperature is converted.
            /// </summary>
            private bool m_shouldUpdateTransform = true;
            private double? m_criticalTemperature;
            private TemperatureCalculator m_temperatureCalculator;
            private LinearTempTransform m_currentTransform;
            /// <summary>
            /// Mirrors the non-linear correction setting; when it is false, UpdateTransform passes
            /// null instead of the critical temperature.
            /// </summary>
            private bool m_enableCriticalTemperature = true;

            internal DataPoller(TAMAirThermostatServerDevice owner)
            {
                this.m_owner = owner;
                m_temperatureCalculator = new TemperatureCalculator(owner);
            }

            /// <summary>
            /// A second call while running does nothing.
            /// </summary>
            internal void Start()
            {
                if (m_isRunning)
                    return;
                else
                    m_isRunning = true;
                ThreadEx thread = new ThreadEx(Run);
                thread.Start();
            }

            /// <summary>
            /// Sets the stop flag, then pulses under the lock to cut short the one-second wait, so
            /// Run exits promptly.
            /// </summary>
            internal void Terminate()
            {
                shouldTerminate = true;
                lock (this)
                {
                    Monitor.Pulse(this);
                    m_isRunning = false;
                }
            }

            internal void TrigTransformUpdate()
            {
                lock (this)
                {
                    m_shouldUpdateTransform = true;
                }
            }

            /// <summary>
            /// A repeated value is ignored and a change marks the transform dirty;
            /// TrigTransformUpdate re-enters lock(this), which the monitor allows on the same
            /// thread.
            /// </summary>
            internal void SetCriticalTemperature(double? criticalTemperature)
            {
                lock (this)
                {
                    if (criticalTemperature == m_criticalTemperature)
                        return;
                    m_criticalTemperature = criticalTemperature;
                    TrigTransformUpdate();
                }
            }

            internal bool EnableCriticalTemperature
            {
                get
                {
                    return m_enableCriticalTemperature;
                }
                set
                {
                    if (m_enableCriticalTemperature == value)
                        return;
                    m_enableCriticalTemperature = value;
                    TrigTransformUpdate();
                }
            }

            /// <summary>
            /// Takes a snapshot of the calibration points, computes the linear transform and writes
            /// it to the controller. The transform is stored before it is transmitted, so readouts
            /// use it even if the write fails.
            /// </summary>
            private void UpdateTransform()
            {
                TemperatureCalibrationPoint[] pts = m_owner.GetTemperatureCalibrationPoints();
                m_temperatureCalculator.CalibrationPoints = pts;

                double? critTemp = null;
                if (m_enableCriticalTemperature)
                    critTemp = m_criticalTemperature;

                m_currentTransform = m_temperatureCalculator.CalculateLinearTempTransform(critTemp);
                m_owner.TransmitLinearTempTransform(m_currentTransform);
            }

            private int ReadStatusInt(int address)
            {
				return m_owner.ReadDWordVariable(CompoWay485Bus.Area.Area0,
					CompoWay485Bus.ReadWrite.ReadOnly, address);
            }

            /// <summary>
            /// Each pass waits up to one second under the lock, takes and clears the dirty flag,
            /// then does the bus I/O outside the lock. If this pass was updating the transform, a
            /// timeout sets the flag again so the update is retried on the next pass. Any other
            /// IOException disconnects the device, which sets the stop flag, so the next pass
            /// breaks out.
            /// </summary>
            private void Run()
            {
                try
                {
                    while (true)
                    {
                        bool shouldUpdateTransform = false;
                        lock (this)
                        {
                            if (shouldTerminate)
								break;
							Monitor.Wait(this, 1000);

                            if (shouldTerminate)
                                break;
                            if (m_shouldUpdateTransform)
                            {
                                shouldUpdateTransform = true;
                                m_shouldUpdateTransform = false;
                            }
						}

                        try
                        {
                            if (shouldUpdateTransform)
                            {
                                UpdateTransform();
                            }

                            // Status address 0 holds the process value as a raw integer in device
                            // units.
                            int rawTemperature = ReadStatusInt(0);
                            AbsTime timeNow = AbsTime.Now;

                            double linTemperature = m_owner.IntTempRepToTemp(rawTemperature);
                            // linTemperature came from the transform last sent to the controller,
                            // so CalculateVoltage maps it back to a sensor voltage, and the
                            // calibration-point calculator turns that voltage into the corrected
                            // temperature.
                            double uSensor = m_currentTransform.CalculateVoltage(linTemperature);
                            double corrTemperature = m_temperatureCalculator.CalculateTemperature(uSensor);

                            m_owner.ReportTemperatureReadout(timeNow, linTemperature, uSensor, corrTemperature);

                            // Reading the set point on every pass picks up changes made on the
                            // controller itself.
                            m_owner.PollThermostatTargetTemperature();

                            // Note: Control status word must be read after variable area word, because it clears status
                            // the "PV out of range" status
                            // (as per heat control communication manual section 4.5.2.15)
                            int dummyControlRead = ReadStatusInt(1);
                        }
                        catch (System.IO.IOException e)
                        {
                            // Timeouts are treated as transient; only other I/O errors end the
                            // connection.
                            if(!(e is IOTimeoutException))
                                m_owner.Disconnect();
                            else if (shouldUpdateTransform)
                                TrigTransformUpdate();
                        }
                    }
                } 
                catch(ThreadInterruptedException)
                {
                }
            }
        }

        private int ReadDWordVariable(CompoWay485Bus.Area area, CompoWay485Bus.ReadWrite readwrite,
            int variableAddress)
        {
            int val = compowayBus.ReadDWordFromVariableArea(busAddress, area, readwrite, variableAddress);
            return val;
        }

        /// <summary>
        /// Read, compare, then write, with up to NumWriteRetries attempts. A matching value ends
        /// the loop without a write, and a completed write ends it without a read-back. An
        /// IOTimeoutException retries until the last attempt, which rethrows; other exceptions
        /// propagate at once.
        /// </summary>
        private void SetDWordVariable(CompoWay485Bus.Area area, CompoWay485Bus.ReadWrite readWrite,
            int variableAddress, int val)
        {
            for (int attempt = 0; attempt < NumWriteRetries; attempt++)
            {
                try
                {
                    int currentValue = compowayBus.ReadDWordFromVariableArea(busAddress, area, readWrite, variableAddress);
                    if (currentValue == val)
                        break;
                    compowayBus.WriteDWordToVariableArea(busAddress, area, variableAddress, val);
                }
                catch (IOTimeoutException)
                {
                    if (attempt + 1 >= NumWriteRetries)
                        throw;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Writes set-point limits of 91.0 and 4.0 °C in device units: 9100 and 400 on centi-degree
        /// models, 910 and 40 otherwise.
        /// </summary>
        private void SetSetPointBounds(VariableWriter writer)
        {
            // Set point upper limit
            writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                5, TempToIntTempRep(91.0));
            // Set point lower limit
            writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                6, TempToIntTempRep(4.0));
        }

        /// <summary>
        /// Writes the transform's two temperatures to Area1 addresses 1 and 2 and re-applies the
        /// set-point limits in one VariableWriter, after replacing a T_URef above 99.9 with
        /// DefaultTemperatureURef. A RunStop instruction with 0 follows once the writer is
        /// disposed, and the controller is reset if anything changed.
        /// </summary>
        private void TransmitLinearTempTransform(LinearTempTransform linTransform)
        {
            using (VariableWriter writer = new VariableWriter(this))
            {
                double temperatureUref = linTransform.T_URef;
                if (temperatureUref > 99.9)
                    temperatureUref = DefaultTemperatureURef;

                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    1, TempToIntTempRep(temperatureUref));
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    2, TempToIntTempRep(linTransform.T_0V));
                SetSetPointBounds(writer);
            }
            compowayBus.InstructOperation(busAddress, CompoWay485Bus.InstructionCode.RunStop, 0);
        }
        
        /// <summary>
        /// All setup writes share one VariableWriter, so the controller enters write mode and is
        /// reset at most once per call, and only if some value differs.
        /// </summary>
        private void SendDeviceSetup()
        {
            using (VariableWriter writer = new VariableWriter(this))
            {
                // Variable Area 0

                // Control output assignment: Heating 
                int valueOutAssign = IsAnyE5CN_Q2(model) ? 3 : 16;
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    0, valueOutAssign);

                // Set temperature unit and number of decimal places
                int valueUnit = ModelHasCentiDegrees(model) ? 2 : 1;
                // Unit setting chosen by ModelHasCentiDegrees, the same test that decides the
                // scaling in TempToIntTempRep.
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    3, valueUnit);

                // Set Control output type: Voltage/Current
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    4, 0); // Voltage/Current

                // The value at Area1 address 1 is only raised, never lowered: it is replaced only
                // when it is below 91.0 °C in device units (9100 or 910).
                int curSPU = ReadDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    1);
                if (curSPU < TempToIntTempRep(91.0))
                {
                    writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                        1, TempToIntTempRep(91.0)); // Set point Upper Limit
                }

                // The value at Area1 address 2 is touched only when it is above 4.0 °C in device
                // units.
                int curSPL = ReadDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    2);
                if (curSPL > TempToIntTempRep(4.0))
                {
                    writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                        2, 4); // Set point Lower Limit
                }

                // Addresses 5 and 6 then get the fixed limits, whatever the checks above found.
                SetSetPointBounds(writer);

                // ON/OFF mode
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    7, 1);

                // Read out the control output type (this is needed to choose proper propertional band below)
                CompoWay485Bus.ControllerAttributes controllerAttribues = 
                    compowayBus.ReadControllerAttribues(busAddress);
                // Relay detection masks the model code; only the relay member yields 256.
                bool controlOutputTypeIsRelay = (model
                    & (Model.BitMaskControlOutputType)) == Model.BitControlOutputTypeRelay;

                // Propotional band
                int propBand = controlOutputTypeIsRelay ? 20 : 1;
                // A zero here overrides the 20-or-1 choice for these models; the same value is
                // then written as both proportional band and adjustment sensitivity.
                if (IsAnyE5CN_Q2(model))
                    propBand = 0;
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    10, propBand);
                // Adjustment sensitivity
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    11, propBand);
                // Integral time
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    12, 0);
                // Derivative time
                writer.SetDWordVariable(CompoWay485Bus.Area.Area1, CompoWay485Bus.ReadWrite.ReadWrite,
                    13, 8);

                // Variable Area 2

                // ST
                writer.SetDWordVariable(CompoWay485Bus.Area.Area0, CompoWay485Bus.ReadWrite.ReadWrite,
                    18, 0);
                // P
                writer.SetDWordVariable(CompoWay485Bus.Area.Area0, CompoWay485Bus.ReadWrite.ReadWrite,
                    19, 0);
                // I
                writer.SetDWordVariable(CompoWay485Bus.Area.Area0, CompoWay485Bus.ReadWrite.ReadWrite,
                    20, 0);
                // D
                writer.SetDWordVariable(CompoWay485Bus.Area.Area0, CompoWay485Bus.ReadWrite.ReadWrite,
                    21, 15);
                // AT exe./cancel
                writer.SetDWordVariable(CompoWay485Bus.Area.Area0, CompoWay485Bus.ReadWrite.ReadWrite,
                    22, 72);
                // Manual reset value
                writer.SetDWordVariable(CompoWay485Bus.Area.Area0, CompoWay485Bus.ReadWrite.ReadWrite,
                    23, 12);
                // MV
                writer.SetDWordVariable(CompoWay485Bus.Area.Area0, CompoWay485Bus.ReadWrite.ReadWrite,
                    2, 0);
            }
            // As in TransmitLinearTempTransform, a RunStop with 0 follows the disposed writer.
            compowayBus.InstructOperation(busAddress, CompoWay485Bus.InstructionCode.RunStop, 0);
        }

        /// <summary>
        /// Writes the stored target to Area0 address 3 and passes it to the poller as the critical
        /// temperature; if the stored value is invalid, nothing is sent.
        /// </summary>
        private void SendTargetTemperature()
        {
            DoubleEx t = PersistentData.GetFloat("publicData.targetTemperature");
            if (t.Valid)
            { 
                int val = TempToIntTempRep(t.Value);
                SetDWordVariable(CompoWay485Bus.Area.Area0,
                    CompoWay485Bus.ReadWrite.ReadWrite, 3, val);
                poller.SetCriticalTemperature(t.Value);
            }
        }

		private static bool IsAnyE5CN_Q2(Model model)
		{
            return model == Model.E5CN_Q2ML || model == Model.E5CN_Q2ML_minus;
		}

		/// <summary>
		/// Converts degrees to the controller's integer units, rounding to nearest: 37.25 °C gives
		/// 3725 on centi-degree models, and on tenths models 372.5 rounds to the even 372.
		/// </summary>
		private int TempToIntTempRep(double temperature)
		{
			if (ModelHasCentiDegrees(model))
				return (int) Math.Round(temperature*100); // hundreds of a degree
			else
				return (int) Math.Round(temperature*10); // tenths of a degree
		}

        /// <summary>
        /// Centi-degree resolution goes with the models that IsAnyE5CN_Q2 accepts; both scaling
        /// methods depend on this test, so they stay in step.
        /// </summary>
        private static bool ModelHasCentiDegrees(Model model)
        {
            return IsAnyE5CN_Q2(model);
        }

        /// <summary>
        /// Inverse of TempToIntTempRep: 4012 becomes 40.12 on centi-degree models and 401.2 on
        /// tenths models.
        /// </summary>
        private double IntTempRepToTemp(double intTempRep)
        {
			if (ModelHasCentiDegrees(model))
				return intTempRep/100.0;
			else
				return intTempRep/10.0;
        }

        /// <summary>
        /// Reads the controller's set point. A value outside 0..90 °C returns None with no bits,
        /// though the out value is still filled. Otherwise, a value that differs from the stored
        /// target, or a missing stored target, is written to PersistentData and the poller and
        /// gives BitSuccess plus BitChanged; stored 40.0 and controller 42.5 give both bits.
        /// </summary>
        private ReadTemperatureStatus ReadTargetTemperature(out double temperature)
        {
            int rawTemperature = ReadDWordVariable(CompoWay485Bus.Area.Area0, 
                CompoWay485Bus.ReadWrite.ReadWrite, 3);
            temperature = IntTempRepToTemp(rawTemperature);

            if (temperature < 0 || temperature > MaxSettableTemperature)
            {
                return ReadTemperatureStatus.None;
            }
            
            double? oldTemperature = PersistentData.GetFloat(
                "publicData.targetTemperature").ToNullable();
            if (!oldTemperature.HasValue || oldTemperature.Value != temperature)
            {
                // Write new temperature to data set
                PersistentData.setFloat("publicData.targetTemperature", temperature);

                // Update data poller
                poller.SetCriticalTemperature(temperature);
                return ReadTemperatureStatus.BitSuccess | ReadTemperatureStatus.BitChanged;
            }
            else
            {
                return ReadTemperatureStatus.BitSuccess;
            }
        }

        /// <summary>
        /// Overload used by Startup, which needs only the status bits.
        /// </summary>
        private ReadTemperatureStatus ReadTargetTemperature()
        {
            double temperature;
            return ReadTargetTemperature(out temperature);
        }

        /// <summary>
        /// Sends the setup first, then settles the target: the controller's in-range set point
        /// wins, and the stored target is sent only when the controller's value is outside 0..90
        /// °C. It then caches the correction flag, hooks contained-device changes, starts the
        /// poller and the worker, and last registers with the server and local device managers.
        /// </summary>
        private void Startup()
        {
            SendDeviceSetup();

            // Send target temperature on startup,
            // unless we could read it from device
            if((ReadTargetTemperature() & ReadTemperatureStatus.BitSuccess) == 0)
            {
                SendTargetTemperature();
            }

            UpdateUseNonLinearTemperatureCorrection();

            ThermostatData.getValue("persistentData.publicData.containedDevice").ValueChanged.Add(
                this.containedDevice_ValueChanged);
            ReportContainedDevice();

            poller.Start();
			workPostponer.Start(ThreadPriority.Normal, true, "TAMAirThermostat");
            ServerDeviceManager.newDevice(this);

            DeviceManager.Local.AddDevice(deviceImpl);
            isConnected = true;
        }

        /// <summary>
        /// Pushes the stored contained-device id to ContainerManager; called at startup and on
        /// every change.
        /// </summary>
        internal  void ReportContainedDevice()
        {
            string idDeviceContained = ThermostatData.getString("persistentData.publicData.containedDevice");
            ContainerManager.setContainedDevice(this, idDeviceContained);            
        }

        /// <summary>
        /// Re-registers the containment, then reports the changed contained set.
        /// </summary>
        private void containedDevice_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            ReportContainedDevice();
            DeviceImpl.ReportContainedDeviceSetChanged();
        }

        /// <summary>
        /// Compares the device id string with the persistent containedDevice value.
        /// </summary>
        private bool IsDeviceContained(Device device)
        {
            string idDevice = device.IdDevice;
            string idDeviceContained = ThermostatData.getString("persistentData.publicData.containedDevice");
            return (idDeviceContained == idDevice);
        }

        /// <summary>
        /// Only additions or removals of the contained device itself trigger a report.
        /// </summary>
        private void DeviceManager_DeviceAdded(object source, DeviceEventArgs e)
        {
            if (IsDeviceContained(e.Device))
                DeviceImpl.ReportContainedDeviceSetChanged();
        }

        private void DeviceManager_DeviceRemoved(object source, DeviceEventArgs e)
        {
            if (IsDeviceContained(e.Device))
                DeviceImpl.ReportContainedDeviceSetChanged();
        }

        #endregion

        #region Public interface

        /// <summary>
        /// Holds the calibration data set lock across adding the point and marking the transform
        /// dirty; the poller rebuilds and transmits the transform on its next pass. Errors,
        /// including an invalid filtered voltage, become a logged failure.
        /// </summary>
        internal void CalibrateToMeasuredTemperature(double measuredTemperature)
        {
            try
            {
                DataSet temperatureCalibration = ThermostatData.getDataSet("persistentData.privateData.temperatureCalibration");
                using (temperatureCalibration.Lock())
                {
                    AddTemperatureCalibrationPoint(measuredTemperature);
                    poller.TrigTransformUpdate();
                }
                AdvancedActionSuccess(string.Format(
                    "Absolute temperature calibrated at {0} °C",
                    measuredTemperature));
            }
            catch (Exception e)
            {
                AdvancedActionFailure(string.Format("Failed to calibrate absolute temperature at {0} °C",
                    measuredTemperature), e);
            }
        }

        /// <summary>
        /// Picks a thermometer by id if one is given, otherwise the single
        /// ICurrentTemperatureReader that is not a TAMAirThermostatDevice; zero or several
        /// candidates throw. These errors go to the caller, while CalibrateToMeasuredTemperature
        /// logs its own failures.
        /// </summary>
        internal void CalibrateTemperatureByThermometer(string idDeviceThermometer)
        {
            ICurrentTemperatureReader thermo = null;
            if (idDeviceThermometer != null)
            {
                Device dev = DeviceManager.Local.GetDeviceWithId(idDeviceThermometer);
                if (dev == null)
                    throw new ArgumentException("Unknown idDevice");
                if (!(dev is ICurrentTemperatureReader))
                    throw new ArgumentException("Device with given id does not implement ICurrentTemperatureReader");
                thermo = (ICurrentTemperatureReader)dev;
            }
            else
            {
                foreach (Device dev in DeviceManager.Local.GetDevices())
                {
                    if (dev is TAMAirThermostatDevice)
                        continue;
                    if (dev is ICurrentTemperatureReader)
                    {
                        if (thermo != null)
                            throw new ArgumentException("More than one thermometer found. Please specify which one.");
                        thermo = (ICurrentTemperatureReader)dev;
                    }
                }
                if (thermo == null)
                    throw new ArgumentException("Could not find a thermometer");
                string idThermo = ((Device) thermo).IdDevice;
            }
            DoubleEx temp = thermo.GetAverageTemperature(600);
            if (!temp.Valid)
                throw new InvalidOperationException("Could not sample temperature");

            CalibrateToMeasuredTemperature(temp.Value);
        }

        /// <summary>
        /// The target is stored before it is written to the controller, so the next poll reads a
        /// matching value and does not report it as an external change. The change is then reported
        /// and the pending target armed for reach detection with its timer cleared.
        /// </summary>
        internal void SetTargetTemperature(double temperature)
        {
            try
            {
                if (temperature < 0 || temperature >
                    MaxSettableTemperature)
                {
                    throw new ArgumentException(
                        string.Format("Temperature must be between {0}ºC and {1}ºC",
                        0.0, MaxSettableTemperature));
                }

                PersistentData.setFloat("publicData.targetTemperature", temperature);
                SendTargetTemperature();
                AbsTime timeNow = AbsTime.Now;
                DeviceImpl.ReportTargetTemperatureSet(timeNow, temperature);
                lock (this)
                {
                    m_pendingTemperature = temperature;
                    m_timeTemperatureReached = AbsTime.Undefined;
                }
                ActionSuccess(string.Format("Target temperature changed to {0} °C",
                    temperature));
            }
            catch (Exception e)
            {
                ActionFailure(string.Format("Failed to change target temperature to {0} °C",
                    temperature), e);
            }
        }

        /// <summary>
        /// Polls the external target temperature (not initiated by the LabA code).
        /// Uses ReportTargetTemperatureSet and adds an action log entry.
        /// Internal target temperature changes are reported from SetTargetTemperature.
        /// </summary>
        private void PollThermostatTargetTemperature()
        {
            double temperature;
            ReadTemperatureStatus s = ReadTargetTemperature(out temperature);
            // If no target temperature change is indicate
            if ((s & ReadTemperatureStatus.BitChanged)==0)
                return;

            // External changes are reported and logged but do not arm m_pendingTemperature, so no
            // reached event follows them.
            AbsTime timeNow = AbsTime.Now;
            DeviceImpl.ReportTargetTemperatureSet(timeNow, temperature);

            ActionSuccess(string.Format("Target temperature externally changed to {0} °C",
                    temperature));
        }

        // We use a time interval of 2 minutes
        private static readonly TimeSpan DurationStableBeforeReachReport = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Reports the target as reached once readings stay within 0.3 °C of it for more than two
        /// minutes. With target 40.0: 39.8 at t0 starts the timer, and 40.1 at t0 plus 2m01s
        /// reports 40.0 and clears the target. A 39.6 in between (0.4 off) clears the timer and
        /// restarts the wait. The report is made after the lock is released.
        /// </summary>
        private void CheckIfTargetTemperatureReached(AbsTime time, double temperature)
        {
            double? targetTemperatureReached = null;
            lock (this)
            {
                if (m_pendingTemperature.HasValue
                    && Math.Abs(temperature - m_pendingTemperature.Value) < 0.3)
                {
                    if (m_timeTemperatureReached.Valid)
                    {
                        // If temperature has been stable around target temperature
                        // for at least two minutes
                        if (((time - m_timeTemperatureReached) > DurationStableBeforeReachReport))
                        {
                            targetTemperatureReached = m_pendingTemperature.Value;
                            m_pendingTemperature = null;
                            m_timeTemperatureReached = AbsTime.Undefined;
                        }
                    }
                    else
                    {
                        m_timeTemperatureReached = time;
                    }
                }
                else
                {
                    m_timeTemperatureReached = AbsTime.Undefined;
                }
            }
            if (targetTemperatureReached!=null)
            {
                DeviceImpl.ReportTargetTemperatureReached(time, targetTemperatureReached.Value);
            }
        }

        /// <summary>
        /// Called from the poller thread for each readout. It appends all three values and picks
        /// the corrected or linear temperature by the cached flag for the main history, the current
        /// value and the reach check. It also feeds the voltage filter and passes the linear
        /// temperature to the range calibrator.
        /// </summary>
        private void ReportTemperatureReadout(AbsTime time, double linTemperature,
            double uSensor, double corrTemperature)
        {
            uSensorHistory.Append(time, uSensor);
            linTemperatureHistory.Append(time, linTemperature);
            corrTemperatureHistory.Append(time, corrTemperature);

            // Only this choice and what is derived from it depend on the correction setting; the
            // linear and corrected histories are recorded either way.
            double temperature = m_useNonLinearTemperatureCorrection ?
                corrTemperature : linTemperature;
            temperatureHistory.Append(time, temperature);
            currentTemperature.Set(temperature);

            uSensorFilter.FilterAbsolute(uSensor, time);
            m_temperatureRangeCalibrator.InputTemperatureReadout(time.ToDouble(), linTemperature);
            CheckIfTargetTemperatureReached(time, temperature);
        }

		/// <summary>
		/// Falls back to the InitDataSet default 23.125 if the value cannot be read;
		/// GetCalibratedResistance does the same with 25.0.
		/// </summary>
		public double GetCalibratedVoltage()
		{
			try
			{
				return ThermostatData.getRawFloat("persistentData.publicData.hwCalibrationData.uHeaters");
			}
			catch (DataSetException) { }
			return 23.125;
		}

		public double GetCalibratedResistance()
		{
			try
			{
				return ThermostatData.getRawFloat("persistentData.publicData.hwCalibrationData.rRef");
			}
			catch (DataSetException) { }
			return 25.0;
		}

		/// <summary>
		/// Writes only while the stored value still equals the 23.125 default, so the first call
		/// sets it and later calls leave it unchanged; data set errors are swallowed.
		/// </summary>
		public void SetCalibratedVoltage(double uHeaters)
		{
			try
			{
				double oldUHeaters = ThermostatData.getRawFloat("persistentData.publicData.hwCalibrationData.uHeaters");
				if (oldUHeaters == 23.125)
					ThermostatData.setFloat("persistentData.publicData.hwCalibrationData.uHeaters", uHeaters);
			}
			catch (DataSetException) { }
		}

		/// <summary>
		/// Same first-write-only rule as SetCalibratedVoltage, keyed on the 25.0 default.
		/// </summary>
		public void SetCalibratedResistance(double rRef)
		{
			try
			{
				double oldRRef = ThermostatData.getRawFloat("persistentData.publicData.hwCalibrationData.rRef");
				if (oldRRef == 25.0)
					ThermostatData.setFloat("persistentData.publicData.hwCalibrationData.rRef", rRef);
			}
			catch (DataSetException) { }
		}

		#endregion
    }
}
