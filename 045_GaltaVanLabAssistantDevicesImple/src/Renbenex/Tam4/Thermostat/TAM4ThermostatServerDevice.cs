/*
 * Wraps a thermostat reached through a USB bus as a server device, exposing its readings and
 * regulation settings through a hierarchical data set rooted at thermostatData. The constructor
 * opens the bus, starts the sequential worker and builds the data set and histories. It then
 * registers the device, copies the current regulation settings from the hardware into the
 * persistent data, and only after that subscribes OnPoll to the bus. Each poll appends one sample
 * per channel through DelayedAppender objects that queue work on workPostponer, and passes the
 * bath-bottom reading and two thermistors through RC filters. Setters store a value in the data
 * set under a lock on thermostatData and then forward it to the bus. Getters read straight from
 * the bus, and Disconnect undoes the constructor's registrations.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {

    using System;
    using System.Threading;

    using GaltaVan.Diagnostics;
    using GaltaVan.Util;

    using GaltaVan.LabAssistant.Core;
    using GaltaVan.LabAssistant.Util.Filter;
    using GaltaVan.LabAssistant.Devices;
    using GaltaVan.LabAssistant.Devices.Implementations;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
    using GaltaVan.LabAssistant.Security;
    using GaltaVan.LabAssistant.Server;
    using GaltaVan.LabAssistant.Server.Device;
    using GaltaVan.DataSets;
    using GaltaVan.LabAssistant.DataSets;
    using GaltaVan.LabAssistant.Devices.Protocols.RS485;

    using TAM4USBDeviceControlLib;

    /// <summary>
    /// Acts as its own TemperatureReporter, and BathAverageTemperatureReporter returns this
    /// instance, so subscribers to TemperatureReport receive whatever ReportAverageTemperature
    /// raises.
    /// </summary>
    public class TAM4ThermostatServerDevice : ServerDevice, TemperatureReporter {

        /// <summary>
        /// The base class receives a fixed type name and the device id. The deviceName argument is
        /// used only to open the bus.
        /// </summary>
        public TAM4ThermostatServerDevice(ITAM4USBDevice usbDevice, string idDevice, string deviceName) : base("TAM4Thermostat", idDevice, String.Empty) {
            // The bus gets a back-reference to this device plus the raw USB device handle. Its
            // polled event is wired up at the end of the constructor, not here.
            usbBus = new GaltaVan.LabAssistant.Devices.Protocols.RS485.USBBusThermostat(this, usbDevice);
            usbBus.Open(deviceName);

            // workPostponer is created by its field initializer before this body runs, so it
            // already exists here. It must be started before InitDataSet, because every
            // DelayedAppender and the DelayedSetter built there queue work on it.
            workPostponer.Start(ThreadPriority.Normal, true, "TAM4Thermostat");

            // This first logger uses an empty Guid with the User object type. InitSecurity later
            // replaces it with one keyed to the device's ACO id.
            comLogger = new AuditLogger("GaltaVan.LabAssistant.Server.Com", Guid.Empty, ObjectIdType.User, ServerAuditCategoryIds.Communication);

            // InitDataSet must run before InitUsbData, because InitUsbData writes into paths such
            // as persistentData.publicData.regulation.heater.fine that InitDataSet creates. It
            // also builds every history that OnPoll appends to.
            InitDataSet();
            InitLoggers();

            // deviceImpl must exist before Startup, which adds it to DeviceManager.Local, and
            // before any DeviceAdded or DeviceRemoved callback uses DeviceImpl.
            deviceImpl = new TAM4ThermostatDeviceImpl(this);

            // Both handlers run IsDeviceContained, which reads thermostatData, so they depend on
            // InitDataSet having completed above.
            DeviceManager.Local.DeviceAdded.Add(new DeviceEventHandler(DeviceManager_DeviceAdded));
            DeviceManager.Local.DeviceRemoved.Add(new DeviceEventHandler(DeviceManager_DeviceRemoved));

            this.Startup();
            this.InitUsbData();
            // Subscribing last means OnPoll only starts once the histories, filters and data set
            // it touches have been built and the hardware settings have been loaded.
            usbBus.polled += OnPoll;
        }

        /// <summary>
        /// Handles one bus poll. It takes a single ControlData snapshot and stamps every channel
        /// with that snapshot's AbsoluteTime, so all histories share one timestamp per poll.
        /// </summary>
        internal void OnPoll(object sender, EventArgs e) {
            USBBusThermostat.ControlData controlData = usbBus.GetControlData();
            double time = 0;
            // A nonzero Error discards the whole sample. No history, filter or state value is
            // touched, so the histories simply have a gap for that poll.
            if (controlData.Error != 0) {
                return;
            }
            // Despite its name, the local variable time holds the BathBottom temperature. That
            // value is written three ways: into tempHistory, into the bathTemperature state value,
            // and into the Pt filter.
            time = controlData.BathBottom;
            tempHistory.Append(new AbsTime(controlData.AbsoluteTime), time);
            // This writes to the data set directly with setFloat rather than through the
            // bathTemperature DelayedSetter field, so the update happens synchronously on the
            // polling thread.
            thermostatData.setFloat("volatileData.publicData.stateData.bathTemperature", time);

            // FilterAbsolute receives each sample with its absolute time, so the RC filter can
            // weigh the step by the real time between polls. Its output goes to a separate
            // filtered history alongside the raw one.
            filtPtTHistory.Append(new AbsTime(controlData.AbsoluteTime), ptTFilter.FilterAbsolute(time, new AbsTime(controlData.AbsoluteTime)));
            therm1History.Append(new AbsTime(controlData.AbsoluteTime), controlData.Therm1);
            // therm1 and therm2 each have both a raw and a filtered history. therm3 to therm5
            // below are recorded raw only, with no filter.
            filtTherm1History.Append(new AbsTime(controlData.AbsoluteTime), therm1Filter.FilterAbsolute(controlData.Therm1, new AbsTime(controlData.AbsoluteTime)));
            therm2History.Append(new AbsTime(controlData.AbsoluteTime), controlData.Therm2);
            filtTherm2History.Append(new AbsTime(controlData.AbsoluteTime), therm2Filter.FilterAbsolute(controlData.Therm2, new AbsTime(controlData.AbsoluteTime)));
            therm3History.Append(new AbsTime(controlData.AbsoluteTime), controlData.Therm3);
            therm4History.Append(new AbsTime(controlData.AbsoluteTime), controlData.Therm4);
            therm5History.Append(new AbsTime(controlData.AbsoluteTime), controlData.Therm5);
            bathTopHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.BathTop);
            // bathBottomHistory receives the same BathBottom value already appended to
            // tempHistory. The two tables differ in how they were created in addHistories.
            bathBottomHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.BathBottom);
            bathBoxTempHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.BathBoxTemp);
            calBoxTempHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.CalBoxTemp);
            ambientTempHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.AmbientTemp);
            rTSensorHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.RTSensor);
            valvePosVoltageHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.ValvePosVoltage);
            heaterOutputHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.HeaterOutput);
            pumpDACHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.PumpDAC);
            bathBoxHeaterHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.BathBoxHeater);
            innerCoolerOutputHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.InnerCoolerOutput);
            outerCoolerOutputHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.OuterCoolerOutput);
            bathBottomFullRangeThermHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.BathBottomFullRangeTherm);
            bathBottomAltADCTherm1History.Append(new AbsTime(controlData.AbsoluteTime), controlData.BathBottomAltADCTherm1);
            bathBottomAltADCTherm2History.Append(new AbsTime(controlData.AbsoluteTime), controlData.BathBottomAltADCTherm2);
            bathBottomAltRangeThermHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.BathBottomAltRangeTherm);

            // Pump and fan speeds go into histories created with a null unit in addHistories.
            pumpSpeedHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.PumpSpeed);
            coolerFan1SpeedHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.CoolerFan1Speed);
            coolerFan2SpeedHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.CoolerFan2Speed);
            chassisFan1SpeedHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.ChassisFan1Speed);
            chassisFan2SpeedHistory.Append(new AbsTime(controlData.AbsoluteTime), controlData.ChassisFan2Speed);
        }

        /// <summary>
        /// Reads the regulation settings currently held by the hardware and copies each into its
        /// persistent data set path. For these settings the hardware, not the stored data, is the
        /// source at startup. The filter settings at the end flow the other way: from the data set
        /// into the RCFilter objects.
        /// </summary>
        internal void InitUsbData() {
            double sp, p, i, d;
            // lowThreshold and highThreshold start at 25 and 100, but they are out arguments
            // below, so the values stored come from the bus calls.
            double lowThreshold = 25, highThreshold = 100;
            bool b;
            // fansOn keeps the fan flag read from the bus so that it can be sent back to the bus
            // at the end of this method.
            bool fansOn=false;

            //bath heater
            b = false;
            // Each pair of lines follows the same pattern: read one setting from the bus through
            // an out parameter, then store it under the matching persistentData path.
            usbBus.GetUseManualHeaterControl(out b);
            thermostatData.setBoolean("persistentData.publicData.regulation.heater.manual", b);

            p = 0;
            usbBus.GetFineHeater(out p);
            thermostatData.setFloat("persistentData.publicData.regulation.heater.fine", p);

            p = 0;
            usbBus.GetCourseHeater(out p);
            thermostatData.setFloat("persistentData.publicData.regulation.heater.course", p);

            b = false;
            usbBus.GetUsePIDHighHeater(out b);
            thermostatData.setBoolean("persistentData.publicData.regulation.post.hot.enable", b);

            b = true;
            // The alternate ADC flag is stored under heater.altadc. That path is not among those
            // InitDataSet creates under publicData.regulation.heater.
            usbBus.GetUseAltADC(out b);
            thermostatData.setBoolean("persistentData.publicData.regulation.heater.altadc", b);

            //PID low
            i = 0;
            d = 0;
            p = 0;
            sp = 0;
            usbBus.GetPIDLowHeater(out sp, out p, out i, out d, out lowThreshold);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cold.setpoint", sp);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cold.PID.p", p);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cold.PID.i", i);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cold.PID.d", d);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cold.threshold", lowThreshold);

            //PID high
            i =0;
            d = 0;
            p = 0;
            sp = 0;

            // The high-heater PID has no setpoint argument, so sp is reset here but not used. Its
            // results go under post.hot, whose enable flag was read above through
            // GetUsePIDHighHeater.
            usbBus.GetPIDHighHeater(out p, out i, out d, out highThreshold);
            thermostatData.setFloat("persistentData.publicData.regulation.post.hot.PID.p", p);
            thermostatData.setFloat("persistentData.publicData.regulation.post.hot.PID.i", i);
            thermostatData.setFloat("persistentData.publicData.regulation.post.hot.PID.d", d);
            thermostatData.setFloat("persistentData.publicData.regulation.post.hot.threshold", highThreshold);

            //coolers
            b = false;
            usbBus.GetUseManualCoolersControl(out b);
            thermostatData.setBoolean("persistentData.publicData.regulation.cooler.manual", b);

            p = 0;
            usbBus.GetInnerCooler(out p);
            thermostatData.setFloat("persistentData.publicData.regulation.cooler.inner", p);

            p = 0;
            usbBus.GetOuterCooler(out p);
            thermostatData.setFloat("persistentData.publicData.regulation.cooler.outer", p);

            usbBus.GetUseCoolingFans(out fansOn);
            thermostatData.setBoolean("persistentData.publicData.regulation.cooler.fans", fansOn);

            //pid cooler
            i = 0;
            d = 0;
            p = 0;
            sp = 0;
            usbBus.GetPIDCooler(out sp, out p, out i, out d);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cooler.setpoint", sp);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cooler.PID.p", p);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cooler.PID.i", i);
            thermostatData.setFloat("persistentData.publicData.regulation.post.cooler.PID.d", d);

            //pid pump
            i = 0;
            d = 0;
            p = 0;
            sp = 0;
            usbBus.GetPIDPump(out sp, out p, out i, out d);
            thermostatData.setFloat("persistentData.publicData.regulation.post.pump.setpoint", sp);
            thermostatData.setFloat("persistentData.publicData.regulation.post.pump.PID.p", p);
            thermostatData.setFloat("persistentData.publicData.regulation.post.pump.PID.i", i);
            thermostatData.setFloat("persistentData.publicData.regulation.post.pump.PID.d", d);

            //pid bath box
            i = 0;
            d = 0;
            p = 0;
            sp = 0;
            usbBus.GetPIDBathBox(out sp, out p, out i, out d);
            thermostatData.setFloat("persistentData.publicData.regulation.post.bathbox.setpoint", sp);
            thermostatData.setFloat("persistentData.publicData.regulation.post.bathbox.PID.p", p);
            thermostatData.setFloat("persistentData.publicData.regulation.post.bathbox.PID.i", i);
            thermostatData.setFloat("persistentData.publicData.regulation.post.bathbox.PID.d", d);

            //pump and valve
            b = false;
            usbBus.GetUseManualPumpControl(out b);
            thermostatData.setBoolean("persistentData.publicData.regulation.pump.manual", b);

            p = 0;
            usbBus.GetPumpDAC(out p);
            thermostatData.setFloat("persistentData.publicData.regulation.pump.pumpdac", p);

            b = false;
            usbBus.GetUseOverflowPump(out b);
            thermostatData.setBoolean("persistentData.publicData.regulation.pump.overflow", b);

            p = 0;
            usbBus.GetValveDAC(out p);
            thermostatData.setFloat("persistentData.publicData.regulation.pump.valvedac", p);

            //calbox
            p = 0;
            usbBus.GetCalBoxHeater(out p);
            // Only the cal box heater is read here. The bathbox.bathbox output level and the
            // bathbox.manual flag keep their InitDataSet defaults of 50.0 and false.
            thermostatData.setFloat("persistentData.publicData.regulation.calbox.calbox", p);

            // getFloat returns null when the path has no value. In that case the filter keeps the
            // time constant it was constructed with, BATH_TEMPERATURE_TIME_CONSTANT (60). For
            // example, a stored value of 120 makes therm1Filter use 120 instead.
            CDouble val = thermostatData.getFloat("persistentData.publicData.regulation.filterTherm1.timeConstant");
            if (val != null) { therm1Filter.TimeConstant = val.doubleValue(); }
            val = thermostatData.getFloat("persistentData.publicData.regulation.filterTherm1.shift");
            // The shift is applied through shift() rather than assigned. ptTFilter gets no
            // settings from the data set and stays at its constructor time constant.
            if (val != null) { therm1Filter.shift(val.doubleValue()); }

            val = thermostatData.getFloat("persistentData.publicData.regulation.filterTherm2.timeConstant");
            if (val != null) { therm2Filter.TimeConstant = val.doubleValue(); }
            val = thermostatData.getFloat("persistentData.publicData.regulation.filterTherm2.shift");
            if (val != null) { therm2Filter.shift(val.doubleValue()); }

            // Sends the fan flag just read back to the bus, so the value sent is the hardware's
            // own setting at the moment it was read above.
            usbBus.SetUseCoolingFans(fansOn);
        }

        //----------------------------------------------------------------
        // Device API

        #region TAM4ThermostatServerDevice Specifics

        public override void InitSecurity(AcoId deviceCategorySecurityId, string name, int sortOrder, bool showChildren) {
            // The base call runs first so that GetDeviceAcoId can return this device's id. The
            // logger is then replaced under SyncRoot so that readers taking the same lock see
            // either the old logger or the new one.
            base.InitSecurity(deviceCategorySecurityId, name, sortOrder, showChildren);

            lock (this.SyncRoot) {
                // Compared with the logger built in the constructor, this one carries the device's
                // ACO Guid and the Object type instead of an empty Guid and User.
                comLogger = new AuditLogger("GaltaVan.LabAssistant.Server.Com", GetDeviceAcoId(null).ToGuid(), ObjectIdType.Object, ServerAuditCategoryIds.Communication);
            }
        }

        /// <summary>
        /// Root data set whose children persistentData, volatileData and histories make the dotted
        /// paths used throughout this class resolve.
        /// </summary>
        internal DataSet ThermostatData {
            get {
                return this.thermostatData;
            }
        }

        internal TAM4ThermostatDeviceImpl DeviceImpl {
            get {
                return this.deviceImpl;
            }
        }

        /// <summary>
        /// Exposes deviceImpl under the general Device type for callers outside the assembly.
        /// </summary>
        public Device Device {
            get {
                return this.DeviceImpl;
            }
        }

        internal IDetailedLogger ComLogger {
            get {
                return this.comLogger;
            }
        }

        /// <summary>
        /// Computed lazily. The first read with an invalid cached DoubleEx asks BoardRevUtil for
        /// the gain of postDetectorNanoRev, and later reads return the cached value while it stays
        /// valid.
        /// </summary>
        internal double ApproxPostDetectorLowGain {
            get {
                if (!this.approxPostDetectorLowGain.Valid) {
                    this.approxPostDetectorLowGain = BoardRevUtil.GetNanoApproxLowGain(this.postDetectorNanoRev);
                }

                return this.approxPostDetectorLowGain.Value;
            }
        }

        internal bool HasPostDetectorVeryLowGain {
            get {
                return this.hasPostDetectorVeryLowGain;
            }
        }

        //-------------------------------
        // Protected methods

        protected override void ReportNameChanged(string name, string shortName) {
            // Name changes reported by the base class are handed to deviceImpl, the object
            // registered with DeviceManager.Local.
            this.DeviceImpl.ReportNameChanged(name, shortName);
        }

        protected override string getProductNameShort() {
            return "TAM4Thermostat";
        }

        protected override string GetGenericName(string hostName) {
            // The resource string is a format pattern, and the host name is substituted into it.
            return String.Format(LabAssistantResources.GetDefaultString("tam4ThermostatDeviceName"), hostName);
        }

        public override void Terminate() {
            // Stops the worker that runs queued history appends and delayed sets. The bus is left
            // open here; Disconnect is what closes it.
            this.workPostponer.Stop();
        }

        /// <summary>
        /// Builds a calibration file path next to the device's private data file. For example, a
        /// folder "D:\data", a file name "Dev1" and key "A" give "D:\data\Dev1CalDataA.bin". The
        /// separator is a hard-coded backslash.
        /// </summary>
        internal String getCalibrationDataFilename(String key) {
            String path = GetFilename(DeviceFileDataType.Data, DeviceFileType.PrivateDevice);
            String folderPath = FileUtilities.getFolderPathFromFilePath(path);
            // The true argument is passed through to FileUtilities and controls the file-name part
            // joined with "CalData" and the key.
            String fileName = FileUtilities.getFileNameFromFilePath(path, true);
            String newPath = folderPath + "\\" + fileName + "CalData" + key + ".bin";
            return newPath;
        }
        #endregion

        #region TAM4ThermostatServerDevice Private

        /// <summary>
        /// Creates one timed history table per recorded channel in HistoriesData. Each table is
        /// wrapped in a DelayedAppender so that appends from OnPoll run on workPostponer instead of
        /// the polling thread. Every field assigned here is appended to in OnPoll.
        /// </summary>
        private void addHistories() {
            DataSet histories = HistoriesData;
            // tempHistory is the only table created with an extra numeric argument, 0.000005,
            // passed to addTimedHistory. The other tables use the overload without it.
            tempHistory = new DelayedAppender(workPostponer, DataSetUtil.addTimedHistory(histories, "temperature", "Temperature", "temperature", "Temperature", "°C", 0.000005), "temperature");

            // The filtered histories are built inline, but in the same shape addAdditionalHistory
            // produces: a table plus a DelayedAppender keyed by the y-values name.
            filtPtTHistory = new DelayedAppender(workPostponer, DataSetUtil.addTimedHistory(histories, "filtPtT", "Filtered Pt temperature", "temperature", "Temperature", "°C"), "temperature");

            therm1History = addAdditionalHistory(histories, "therm1", "Thermistor1", "temperature", "Temperature", "°C");
            filtTherm1History = new DelayedAppender(workPostponer, DataSetUtil.addTimedHistory(histories, "filtTherm1", "Filtered Therm1", "temperature", "Temperature", "°C"), "temperature");

            therm2History = addAdditionalHistory(histories, "therm2", "Thermistor2", "temperature", "Temperature", "°C");
            filtTherm2History = new DelayedAppender(workPostponer, DataSetUtil.addTimedHistory(histories, "filtTherm2", "Filtered Therm2", "temperature", "Temperature", "°C"), "temperature");

            therm3History = addAdditionalHistory(histories, "therm3", "Thermistor3", "temperature", "Temperature", "°C");
            therm4History = addAdditionalHistory(histories, "therm4", "Thermistor4", "temperature", "Temperature", "°C");
            therm5History = addAdditionalHistory(histories, "therm5", "Thermistor5", "temperature", "Temperature", "°C");
            bathTopHistory = addAdditionalHistory(histories, "bathTop", "Bath Top", "temperature", "Temperature", "°C");
            bathBottomHistory = addAdditionalHistory(histories, "bathBottom", "Bath Bottom", "temperature", "Temperature", "°C");
            bathBoxTempHistory = addAdditionalHistory(histories, "bathBoxTemp", "Bath Box Temperature", "temperature", "Temperature", "°C");
            calBoxTempHistory = addAdditionalHistory(histories, "calBoxTemp", "Cal Box Temperature", "temperature", "Temperature", "°C");
            ambientTempHistory = addAdditionalHistory(histories, "ambientTemp", "Ambient Temperature", "temperature", "Temperature", "°C");
            // The RT sensor and valve position histories record volts, and the output histories
            // below record percent.
            rTSensorHistory = addAdditionalHistory(histories, "rtSensor", "rt Sensor", "V", "Voltage", "V");
            valvePosVoltageHistory = addAdditionalHistory(histories, "valvePosVoltage", "Valve Position Voltage", "V", "Voltage", "V");
            heaterOutputHistory = addAdditionalHistory(histories, "heaterOutput", "Heater Output", "%", "Percent", "%");
            pumpDACHistory = addAdditionalHistory(histories, "pumpDAC", "Pump DAC", "%", "Percent", "%");
            bathBoxHeaterHistory = addAdditionalHistory(histories, "bathBoxHeater", "Bath Box Heater", "%", "Percent", "%");
            innerCoolerOutputHistory = addAdditionalHistory(histories, "innerCoolerOutput", "Inner Cooler Output", "%", "Percent", "%");
            outerCoolerOutputHistory = addAdditionalHistory(histories, "outerCoolerOutput", "Outer Cooler Output", "%", "Percent", "%");
            bathBottomFullRangeThermHistory = addAdditionalHistory(histories, "bathBottomFullRangeTherm", "Bath Bottom Fullrange Therm", "temperature", "Temperature", "°C");
            bathBottomAltADCTherm1History = addAdditionalHistory(histories, "bathBottomAltADCTherm1", "Bath Bottom Alternating ADC Therm1", "temperature", "Temperature", "°C");
            bathBottomAltADCTherm2History = addAdditionalHistory(histories, "bathBottomAltADCTherm2", "Bath Bottom Alternating ADC Therm2", "temperature", "Temperature", "°C");
            bathBottomAltRangeThermHistory = addAdditionalHistory(histories, "bathBottomAltRangeTherm", "Bath Bottom Alternating Range Therm", "temperature", "Temperature", "°C");
            // The speed histories get a null unit, with "rpm" only as the y-values name and "RPM"
            // as its localized label.
            pumpSpeedHistory = addAdditionalHistory(histories, "pumpSpeed", "Pump Speed", "rpm", "RPM", null);
            coolerFan1SpeedHistory = addAdditionalHistory(histories, "coolerFan1Speed", "Cooler Fan1 Speed", "rpm", "RPM", null);
            coolerFan2SpeedHistory = addAdditionalHistory(histories, "coolerFan2Speed", "Cooler Fan2 Speed", "rpm", "RPM", null);
            chassisFan1SpeedHistory = addAdditionalHistory(histories, "chassisFan1Speed", "Chassis Fan1 Speed", "rpm", "RPM", null);
            chassisFan2SpeedHistory = addAdditionalHistory(histories, "chassisFan2Speed", "Chassis Fan2 Speed", "rpm", "RPM", null);
        }

        /// <summary>
        /// Adds a timed history table named tableName to histories and returns a DelayedAppender
        /// over it. Appends are queued on workPostponer and tagged with yValuesName, which is also
        /// the name of the table's y column.
        /// </summary>
        private DelayedAppender addAdditionalHistory(DataSet histories, string tableName, string localizedTableName, string yValuesName, string localizedYValuesName, string unit) {
            TableValue histAdditionalValues = DataSetUtil.addTimedHistory(histories, tableName, localizedTableName, yValuesName, localizedYValuesName, unit);
            DelayedAppender delayedHistory = new DelayedAppender(workPostponer, histAdditionalValues, yValuesName);
            return delayedHistory;
        }

        /// <summary>
        /// Builds the device's data set tree. If any step throws DataSetException, the exception is
        /// passed to Unexpected.exception and the constructor continues. Fields assigned after the
        /// failing step, including the histories, then stay unassigned.
        /// </summary>
        protected void InitDataSet() {
            try {
                // The base call creates PersistentData, VolatileData and HistoriesData. It has to
                // come first because every line below hangs values under those three sets.
                base.InitDataSet(true);

                // Create the complete device data set.
                thermostatData = new DataSet("ThermostatData");

                // Mounting the three base sets under one root is what gives paths their
                // "persistentData.", "volatileData." and "histories." prefixes.
                thermostatData.addValue(PersistentData, "persistentData");
                thermostatData.addValue(VolatileData, "volatileData");
                thermostatData.addValue(HistoriesData, "histories");

                // Construct the individual data sets, to have shorter initialization code.
                DataSet persistentDataSet = PersistentData;
                DataSet volatileDataSet = VolatileData;

                DataSet publicDataContainedDevices = DataSetUtil.addDataSet(persistentDataSet, "publicData.containedDevices");
                // numDevices sets how many idDeviceN slots IsDeviceContained scans. The four slots
                // start as null, so no device counts as contained until an id is stored.
                DataSetUtil.addIntegerValue(publicDataContainedDevices, "numDevices", 4);
                DataSetUtil.addStringValue(publicDataContainedDevices, "idDevice1", null);
                DataSetUtil.addStringValue(publicDataContainedDevices, "idDevice2", null);
                DataSetUtil.addStringValue(publicDataContainedDevices, "idDevice3", null);
                DataSetUtil.addStringValue(publicDataContainedDevices, "idDevice4", null);

                // temperature values
                DataSetUtil.addFloatValue(persistentDataSet, "publicData.finalTemperature", 25.0);
                DataSetUtil.addFloatValue(persistentDataSet, "publicData.targetTemperature");

                // Scanning values
                DataSetUtil.addBooleanValue(persistentDataSet, "publicData.isScanActive", false);

                // temperature scan
                DataSet scan = volatileDataSet.addDataSet(null, "publicData.temperatureScan");
                DataSetUtil.addFloatValue(scan, "start");
                DataSetUtil.addFloatValue(scan, "end", 25.0);
                // Default scan duration in seconds: 24 × 60 × 60 = 86400, one day.
                DataSetUtil.addFloatValue(scan, "duration", 24.0 * 60.0 * 60);
                // The editable scan speed is in °C/s, while the active-scan speed below is in
                // °C/h.
                DataSetUtil.addFloatValue(scan, "speed", null, "°C/s", Prefix.NONE);

                // active temperature scan
                DataSet activeScan = volatileDataSet.addDataSet(null, "publicData.activeTemperatureScan");
                DataSetUtil.addFloatValue(activeScan, "start");
                DataSetUtil.addFloatValue(activeScan, "end");
                DataSetUtil.addFloatValue(activeScan, "duration", null, "s", Prefix.NONE);
                DataSetUtil.addFloatValue(activeScan, "speed", null, "°C/h", Prefix.NONE);
                DataSetUtil.addFloatValue(activeScan, "timeLeft", null, "s", Prefix.NONE);

                // regulation values
                DataSet heater = DataSetUtil.addDataSet(persistentDataSet, "publicData.regulation.heater");

                // Output levels for heater, cooler, pump, bath box and cal box default to 50.0.
                // For the heater, cooler, pump and cal box, InitUsbData overwrites these with the
                // bus values during construction.
                DataSetUtil.addFloatValue(heater, "fine", 50.0);
                DataSetUtil.addFloatValue(heater, "course", 50.0);
                DataSetUtil.addBooleanValue(heater, "manual", false);
                DataSetUtil.addBooleanValue(heater, "thermistor", true);

                DataSet cooler = DataSetUtil.addDataSet(persistentDataSet, "publicData.regulation.cooler");

                DataSetUtil.addFloatValue(cooler, "inner", 50.0);
                DataSetUtil.addFloatValue(cooler, "outer", 50.0);
                DataSetUtil.addBooleanValue(cooler, "manual", false);
                DataSetUtil.addBooleanValue(cooler, "fans", false);

                DataSet pump = DataSetUtil.addDataSet(persistentDataSet, "publicData.regulation.pump");

                DataSetUtil.addFloatValue(pump, "pumpdac", 50.0);
                DataSetUtil.addFloatValue(pump, "valvedac", 50.0);
                DataSetUtil.addBooleanValue(pump, "manual", false);
                DataSetUtil.addBooleanValue(pump, "overflow", false);

                DataSet bathBox = DataSetUtil.addDataSet(persistentDataSet, "publicData.regulation.bathbox");
                
                DataSetUtil.addFloatValue(bathBox, "bathbox", 50.0);
                DataSetUtil.addBooleanValue(bathBox, "manual", false);

                DataSet calBox = DataSetUtil.addDataSet(persistentDataSet, "publicData.regulation.calbox");

                DataSetUtil.addFloatValue(calBox, "calbox", 50.0);

                DataSet post = DataSetUtil.addDataSet(persistentDataSet, "publicData.regulation.post");

                // The cold and hot PID sets share one set of default gains, and the pump, cooler
                // and bath box sets share another. InitUsbData replaces all five with the values
                // read from the bus.
                DataSetUtil.addPIDParameters(post, "cold.PID", 1260, 294, 630);

                DataSetUtil.addFloatValue(post, "cold.setpoint", 25.0);
                DataSetUtil.addFloatValue(post, "cold.threshold", 25.0);

                DataSetUtil.addPIDParameters(post, "hot.PID", 1260, 294, 630);

                DataSetUtil.addFloatValue(post, "hot.threshold", 100.0);
                DataSetUtil.addBooleanValue(post, "hot.enable", false);

                // Additional PID parameters
                DataSetUtil.addPIDParameters(post, "pump.PID", 1500, 350, 750);
                DataSetUtil.addFloatValue(post, "pump.setpoint", 25.0);

                DataSetUtil.addPIDParameters(post, "cooler.PID", 1500, 350, 750);
                DataSetUtil.addFloatValue(post, "cooler.setpoint", 25.0);

                DataSetUtil.addPIDParameters(post, "bathbox.PID", 1500, 350, 750);
                DataSetUtil.addFloatValue(post, "bathbox.setpoint", 25.0);
                
                // Therm1 filter values
                DataSet filter1 = DataSetUtil.addDataSet(persistentDataSet, "publicData.regulation.filterTherm1");


                // Both thermistor filter time constants default to the same constant the RCFilter
                // fields are constructed with. A stored value therefore only changes behaviour if
                // it differs from 60.
                DataSetUtil.addFloatValue(filter1, "timeConstant", BATH_TEMPERATURE_TIME_CONSTANT);
                DataSetUtil.addFloatValue(filter1, "shift", 0.0);

                // Therm2 filter values
                DataSet filter2 = DataSetUtil.addDataSet(persistentDataSet, "publicData.regulation.filterTherm2");

                DataSetUtil.addFloatValue(filter2, "timeConstant", BATH_TEMPERATURE_TIME_CONSTANT);
                DataSetUtil.addFloatValue(filter2, "shift", 0.0);

                DataSetUtil.addDataSet(persistentDataSet, "publicData.regulationParameters");

                DataSet stateData = DataSetUtil.addDataSet(volatileDataSet, "publicData.stateData");

                DataSetUtil.addBooleanValue(stateData, "isCalibratingEstimator", false);
                DataSetUtil.addBooleanValue(stateData, "isCalibratingTemperatureRange", false);
                DataSetUtil.addBooleanValue(stateData, "isStable", false);
                DataSetUtil.addBooleanValue(stateData, "isScanning", false);
                DataSetUtil.addBooleanValue(stateData, "isStillScanning", false);
                DataSetUtil.addBooleanValue(stateData, "isOverflowPumpActive", false);
                DataSetUtil.addBooleanValue(stateData, "hasRegulationFailed", false);

                // The bathTemperature value is wrapped in a DelayedSetter with
                // DelayedSetMethod.Latest. Sets through this field go through workPostponer
                // instead of being written immediately.
                this.bathTemperature = new DelayedSetter(workPostponer, DataSetUtil.addFloatValue(stateData, "bathTemperature"), DelayedSetMethod.Latest);

                //
                // Histories
                //
                addHistories();
            }
            catch (DataSetException e) {
                Unexpected.exception(e);
            }
        }

        private void Startup() {
            // Registers with the server-side manager first, then adds the public device object to
            // the local device manager. Adding it can fire DeviceAdded, and the handlers for that
            // are already subscribed by this point.
            ServerDeviceManager.newDevice(this);
            DeviceManager.Local.AddDevice(this.deviceImpl);
            this.isConnected = true;
        }

        /// <summary>
        /// Reports the bus's own connection state rather than the isConnected field that Startup
        /// sets.
        /// </summary>
        public bool IsConnected() {
            return this.usbBus.IsConnected();
        }

        /// <summary>
        /// Undoes the constructor's setup. The bus is closed and the worker stopped before OnPoll
        /// is unsubscribed, and only then is the device removed from both managers.
        /// </summary>
        public void Disconnect() {
            Console.WriteLine("USBBus.Close being called from TAM4ThermostatServerDevice.Disconnect");
            usbBus.Close();
            this.workPostponer.Stop();

            usbBus.polled -= OnPoll;

            DeviceManager.Local.RemoveDevice(this.DeviceImpl);
            ServerDeviceManager.lostDevice(this);
        }

        /// <summary>
        /// Tells whether a device's id is stored in one of the first numDevices idDeviceN slots.
        /// The containedDevices set stays locked while the slots are read.
        /// </summary>
        private bool IsDeviceContained(Device device) {

            string idDevice = device.IdDevice;

            DataSet persistentData = thermostatData.getDataSet ("persistentData.publicData.containedDevices");

            // The Lock result can be null. The finally block checks for that before disposing, and
            // it runs on the early return inside the loop as well.
            AcquiredLock al = persistentData.Lock(1);
            try {
                int numDevices = persistentData.getRawInteger("numDevices");
                for (int i = 0; i < numDevices; i++) {
                    // Device ids & sort orders are 1 based.
                    string deviceId = persistentData.getString("idDevice" + (i + 1));
                    // The static String.Equals is an ordinal comparison and treats two nulls as
                    // equal. A device whose IdDevice is null therefore matches any slot that is
                    // still null.
                    if (String.Equals(deviceId, idDevice)) {
                        return true;
                    }
                }
            }
            finally {
                if (al != null)
                    al.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Only additions of a device listed in containedDevices trigger
        /// ReportContainedDeviceSetChanged. All other devices joining the local manager are
        /// ignored.
        /// </summary>
        internal void DeviceManager_DeviceAdded(Object source, DeviceEventArgs e) {
            if (IsDeviceContained(e.Device)) {
                DeviceImpl.ReportContainedDeviceSetChanged();
            }
        }

        /// <summary>
        /// Mirrors DeviceManager_DeviceAdded for removals, using the same containment check.
        /// </summary>
        internal void DeviceManager_DeviceRemoved(Object source, DeviceEventArgs e) {
            if (IsDeviceContained(e.Device)) {
                DeviceImpl.ReportContainedDeviceSetChanged();
            }
        }

        //----------------------------------------------------------------
        // TemperatureReporter API

        public double readTemperature(AbsTime time) {
            // Returns 0 for any time, without consulting the histories or the bus.
            return 0;
        }

        /// <summary>
        /// Raised only by ReportAverageTemperature in this class.
        /// </summary>
        public event TemperatureEventHandler TemperatureReport;

        //----------------------------------------------------------------
        // TemperatureSetter API
        public double ReadTargetTemperature(AbsTime absTime) {
            // Returns 0 for any time. readTargetTemperature below is the method that reads the
            // stored target.
            return 0;
        }

        public double GetTargetTemperatureRate(AbsTime absTime) {
            return 0;
        }

        public void addPendingNudgeSequence(TemperatureNudgeSequence nudgeSequence) {
        }

        public void removeNudgeSequence(TemperatureNudgeSequence nudgeSequence) {
        }

        /// <summary>
        /// Reads the target from the persistent data set, not from the bus, so it returns what
        /// setTargetTemperature last stored, or the 25.0 default. A DataSetException is turned into
        /// NaN.
        /// </summary>
        public double readTargetTemperature() {
            try {
                return thermostatData.getRawFloat("persistentData.publicData.finalTemperature");
            }
            catch (DataSetException) {
                return Double.NaN;
            }
        }

        //----------------------------------------------------------------
        // Temperature Setter Methods

        public void setTargetTemperature(double targetTemperature) {
            // The data set is written before the bus, so a bus failure leaves the new value stored
            // while the exception is reported and then rethrown to the caller.
            try {
                thermostatData.setFloat("persistentData.publicData.finalTemperature", targetTemperature);
                usbBus.SetTargetTemperature(targetTemperature);
            }
            catch (Exception e) {
                Unexpected.exception(e);
                throw;
            }
        }

        /// <summary>
        /// Each output setter follows the same order: store the value under a lock on
        /// thermostatData, release the lock, then forward to the bus. The bus call therefore does
        /// not hold up other threads locking the data set.
        /// </summary>
        public void SetFineHeater(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.heater.fine", value);
            }
            this.usbBus.SetFineHeater(value);
        }

        public void SetCourseHeater(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.heater.course", value);
            }
            this.usbBus.SetCourseHeater(value);
        }

        public void SetInnerCooler(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.cooler.inner", value);
            }
            this.usbBus.SetInnerCooler(value);
        }

        public void SetOuterCooler(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.cooler.outer", value);
            }
            this.usbBus.SetOuterCooler(value);
        }

        public void SetValveDAC(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.pump.valvedac", value);
            }
            this.usbBus.SetValveDAC(value);
        }

        public void SetPumpDAC(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.pump.pumpdac", value);
            }
            this.usbBus.SetPumpDAC(value);
        }

        public void SetBathBoxHeater(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.bathbox.bathbox", value);
            }
            this.usbBus.SetBathBoxHeater(value);
        }

        public void SetCalBoxHeater(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.calbox.calbox", value);
            }
            this.usbBus.SetCalBoxHeater(value);
        }

        /// <summary>
        /// The PID setters forward to the bus only. The post.*.PID and threshold values in the data
        /// set keep what InitUsbData read at construction.
        /// </summary>
        public void SetPIDLowHeater(double setPoint, double pValue, double iValue, double dValue, double lowThreshold) {
            usbBus.SetPIDLowHeater(setPoint, pValue, iValue, dValue, lowThreshold);
        }

        public void SetPIDHighHeater(double pValue, double iValue, double dValue, double highThreshold) {
            usbBus.SetPIDHighHeater(pValue, iValue, dValue, highThreshold);
        }

        public void SetPIDCooler(double setPoint, double pValue, double iValue, double dValue) {
            usbBus.SetPIDCooler(setPoint, pValue, iValue, dValue);
        }

        public void SetPIDPump(double setPoint, double pValue, double iValue, double dValue) {
            usbBus.SetPIDPump(setPoint, pValue, iValue, dValue);
        }

        public void SetPIDBathBox(double setPoint, double pValue, double iValue, double dValue) {
            usbBus.SetPIDBathBox(setPoint, pValue, iValue, dValue);
        }

        public void SetUseManualHeaterControl(bool value) {
            lock (this.thermostatData) {
                thermostatData.setBoolean("persistentData.publicData.regulation.heater.manual", value);
            }
            this.usbBus.SetUseManualHeaterControl(value);
        }

        /// <summary>
        /// This flag is stored under post.hot.enable, the same path InitUsbData fills from
        /// GetUsePIDHighHeater.
        /// </summary>
        public void SetUsePIDHighHeater(bool value) {
            lock (this.thermostatData) {
                thermostatData.setBoolean("persistentData.publicData.regulation.post.hot.enable", value);
            }
            this.usbBus.SetUsePIDHighHeater(value);
        }

        public void SetUseManualCoolersControl(bool value) {
            lock (this.thermostatData) {
                thermostatData.setBoolean("persistentData.publicData.regulation.cooler.manual", value);
            }
            this.usbBus.SetUseManualCoolersControl(value);
        }

        public void SetUseCoolingFans(bool value) {
            lock (this.thermostatData) {
                thermostatData.setBoolean("persistentData.publicData.regulation.cooler.fans", value);
            }
            this.usbBus.SetUseCoolingFans(value);
        }

        public void SetUseManualPumpControl(bool value) {
            lock (this.thermostatData) {
                thermostatData.setBoolean("persistentData.publicData.regulation.pump.manual", value);
            }
            this.usbBus.SetUseManualPumpControl(value);
        }

        public void SetUseOverflowPump(bool value) {
            lock (this.thermostatData) {
                thermostatData.setBoolean("persistentData.publicData.regulation.pump.overflow", value);
            }
            this.usbBus.SetUseOverflowPump(value);
        }

        public void SetUseAltADC(bool value) {
            lock (this.thermostatData) {
                thermostatData.setBoolean("persistentData.publicData.regulation.heater.altadc", value);
            }
            this.usbBus.SetUseAltADC(value);
        }

        /// <summary>
        /// The buzzer flag has no data set path; it is only sent to the bus.
        /// </summary>
        public void SetUseBuzzer(bool value) {
            this.usbBus.SetUseBuzzer(value);
        }

        //-----------------------------------------------------------------
        //Temperature Getters

        public void GetFineHeater(out double value) {
            // The getters read from the bus through out parameters and do not consult or update
            // the data set. They can therefore differ from a stored value whose bus write failed.
            this.usbBus.GetFineHeater(out value);
        }

        public void GetCourseHeater(out double value) {
            this.usbBus.GetCourseHeater(out value);
        }

        public void GetInnerCooler(out double value) {
            this.usbBus.GetInnerCooler(out value);
        }

        public void GetOuterCooler(out double value) {
            this.usbBus.GetOuterCooler(out value);
        }

        public void GetValveDAC(out double value) {
            this.usbBus.GetValveDAC(out value);
        }

        public void GetPumpDAC(out double value) {
            this.usbBus.GetPumpDAC(out value);
        }

        public void GetBathBoxHeater(out double value) {
            this.usbBus.GetBathBoxHeater(out value);
        }

        public void GetCalBoxHeater(out double value) {
            this.usbBus.GetCalBoxHeater(out value);
        }

        public void GetPIDLowHeater(out double setPoint, out double pValue, out double iValue, out double dValue, out double lowThreshold) {
            this.usbBus.GetPIDLowHeater(out setPoint, out pValue, out iValue, out dValue, out lowThreshold);
        }

        public void GetPIDHighHeater(out double pValue, out double iValue, out double dValue, out double highThreshold) {
            this.usbBus.GetPIDHighHeater(out pValue, out iValue, out dValue, out highThreshold);
        }

        public void GetPIDCooler(out double setPoint, out double pValue, out double iValue, out double dValue) {
            this.usbBus.GetPIDCooler(out setPoint, out pValue, out iValue, out dValue);
        }

        public void GetPIDPump(out double setPoint, out double pValue, out double iValue, out double dValue) {
            this.usbBus.GetPIDPump(out setPoint, out pValue, out iValue, out dValue);
        }

        public void GetPIDBathBox(out double setPoint, out double pValue, out double iValue, out double dValue) {
            this.usbBus.GetPIDBathBox(out setPoint, out pValue, out iValue, out dValue);
        }

        public void GetUseManualHeaterControl(out bool value) {
            this.usbBus.GetUseManualHeaterControl(out value);
        }

        public void GetUsePIDHighHeater(out bool value) {
            this.usbBus.GetUsePIDHighHeater(out value);
        }

        public void GetUseManualCoolersControl(out bool value) {
            this.usbBus.GetUseManualCoolersControl(out value);
        }

        public void GetUseCoolingFans(out bool value) {
            this.usbBus.GetUseCoolingFans(out value);
        }

        public void GetUseManualPumpControl(out bool value) {
            this.usbBus.GetUseManualPumpControl(out value);
        }

        public void GetUseOverflowPump(out bool value) {
            this.usbBus.GetUseOverflowPump(out value);
        }

        public void GetUseAltADC(out bool value) {
            this.usbBus.GetUseAltADC(out value);
        }

        public void GetUseBuzzer(out bool value) {
            this.usbBus.GetUseBuzzer(out value);
        }

        /// <summary>
        /// The data set and the filter are updated under separate locks taken one after the other,
        /// never both held at once. The filter lock matches the one used by the filter getters and
        /// reset methods.
        /// </summary>
        public void SetFilterTherm1TimeConstant(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.filterTherm1.timeConstant", value);
            }
            lock (this.therm1Filter) {
                therm1Filter.TimeConstant = value;
            }
        }

        public void SetFilterTherm2TimeConstant(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.filterTherm2.timeConstant", value);
            }
            lock (this.therm2Filter) {
                therm2Filter.TimeConstant = value;
            }
        }

        public void SetFilterTherm1Shift(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.filterTherm1.shift", value);
            }
            lock (this.therm1Filter) {
                // The shift is applied through the filter's shift() method, the same call
                // InitUsbData makes with the stored value at startup.
                therm1Filter.shift(value);
            }
        }

        public void SetFilterTherm2Shift(double value) {
            lock (this.thermostatData) {
                thermostatData.setFloat("persistentData.publicData.regulation.filterTherm2.shift", value);
            }
            lock (this.therm2Filter) {
                therm2Filter.shift(value);
            }
        }

        /// <summary>
        /// Resetting touches only the filter object. The stored time constant and shift in the data
        /// set are left as they are.
        /// </summary>
        public void ResetFilterTherm1() {
            lock (this.therm1Filter) {
                therm1Filter.resetFilter();
            }
        }

        public void ResetFilterTherm2() {
            lock (this.therm2Filter) {
                therm2Filter.resetFilter();
            }
        }

        /// <summary>
        /// The time constant is read back from the filter object, while the shift getters below
        /// read the data set.
        /// </summary>
        public DoubleEx GetFilterTherm1TimeConstant() {
            DoubleEx val;
            lock (this.therm1Filter) {
                val = therm1Filter.TimeConstant;
            }
            return val;
        }

        public DoubleEx GetFilterTherm2TimeConstant() {
            DoubleEx val;
            lock (this.therm2Filter) {
                val = therm2Filter.TimeConstant;
            }
            return val;
        }

        public DoubleEx GetFilterTherm1Shift() {
            DoubleEx val;
            lock (this.thermostatData) {
                // Returns the last shift stored through SetFilterTherm1Shift, or the InitDataSet
                // default of 0.0, taken from the data set rather than from therm1Filter.
                val = this.thermostatData.GetFloat("persistentData.publicData.regulation.filterTherm1.shift");
            }
            return val;
        }

        public DoubleEx GetFilterTherm2Shift() {
            DoubleEx val;
            lock (this.thermostatData) {
                val = this.thermostatData.GetFloat("persistentData.publicData.regulation.filterTherm2.shift");
            }
            return val;
        }

        /// <summary>
        /// Returns null, so callers get no listener object back.
        /// </summary>
        public IHeatsinkListener AddHeatsink(IHeatsink heatsink) {
            return null;
        }

        public void RemoveHeatsink(IHeatsinkListener heatsinkListener) {
        }

        /// <summary>
        /// Returns this object, so listeners attach to this class's own TemperatureReport event.
        /// </summary>
        public TemperatureReporter BathAverageTemperatureReporter {
            get {
                return this;
            }
        }

        /// <summary>
        /// Copies the event into a local first, so that a subscriber removed between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        internal void ReportAverageTemperature(AbsTime time, double temperature) {
            TemperatureEventHandler eventHandler = TemperatureReport;
            if (eventHandler != null) {
                eventHandler(time, temperature);
            }
        }

        internal void ReportInflowTemperature(AbsTime time, double temperature) {
        }

        #endregion

        //----------------------------------------------------------------
        // Private data

        #region TAM4ThermostatConstants

        private const int BoardCPU = 0;
        private const int BoardPostDetector = 2;
        private const int BoardPlatinum = 3;
        /// <summary>
        /// Time constant used as the default for all three RCFilter fields and for both stored
        /// filterTherm timeConstant values.
        /// </summary>
        private const double BATH_TEMPERATURE_TIME_CONSTANT = 60;

        #endregion

        /// <summary>
        /// Set to true by Startup. IsConnected asks the bus instead of reading this field.
        /// </summary>
        private bool isConnected;
        private bool isStarted;

        /// <summary>
        /// The public device object registered with DeviceManager.Local. It receives name-change
        /// and contained-device notifications from this class.
        /// </summary>
        private TAM4ThermostatDeviceImpl deviceImpl;

        private string postDetectorNanoRev;
        private bool knowPostDetectorNanoRev;
        private bool hasPostDetectorVeryLowGain;

        /// <summary>
        /// Replaced in InitSecurity under SyncRoot and exposed through ComLogger.
        /// </summary>
        private AuditLogger comLogger;

        // device data set container root
        internal DataSet thermostatData;

        // thermostat data histories

        // bath temperatures (computed)
        internal DelayedAppender tempHistory;
        /// <summary>
        /// Holds the BathBottom reading after ptTFilter, appended on each successful poll next to
        /// the raw value in tempHistory.
        /// </summary>
        internal DelayedAppender filtPtTHistory;

        // bath thermistors, RT sensor
        internal DelayedAppender bathTopHistory;
        internal DelayedAppender bathBottomHistory;
        internal DelayedAppender rTSensorHistory;
        internal DelayedAppender therm1History;
        internal DelayedAppender filtTherm1History;
        internal DelayedAppender therm2History;
        internal DelayedAppender filtTherm2History;
        internal DelayedAppender therm3History;
        internal DelayedAppender therm4History;
        internal DelayedAppender therm5History;
        internal DelayedAppender bathBoxTempHistory;
        internal DelayedAppender calBoxTempHistory;
        internal DelayedAppender ambientTempHistory;

        // Control inputs and outputs
        internal DelayedAppender valvePosVoltageHistory;
        internal DelayedAppender heaterOutputHistory;
        internal DelayedAppender pumpSpeedHistory;
        internal DelayedAppender pumpDACHistory;
        internal DelayedAppender bathBoxHeaterHistory;
        internal DelayedAppender coolerFan1SpeedHistory;
        internal DelayedAppender coolerFan2SpeedHistory;
        internal DelayedAppender chassisFan1SpeedHistory;
        internal DelayedAppender chassisFan2SpeedHistory;
        internal DelayedAppender innerCoolerOutputHistory;
        internal DelayedAppender outerCoolerOutputHistory;

        // Alternative bath therm ranges
        internal DelayedAppender bathBottomFullRangeThermHistory;
        internal DelayedAppender bathBottomAltADCTherm1History;
        internal DelayedAppender bathBottomAltADCTherm2History;
        internal DelayedAppender bathBottomAltRangeThermHistory;

        // bath temperature
        internal DelayedSetter bathTemperature;

        /// <summary>
        /// Created and opened in the constructor and closed in Disconnect. Its polled event drives
        /// OnPoll, and every setter and getter forwards to it.
        /// </summary>
        internal USBBusThermostat usbBus;

        /// <summary>
        /// Cache for ApproxPostDetectorLowGain, filled the first time it is read while invalid.
        /// </summary>
        private GaltaVan.Util.DoubleEx approxPostDetectorLowGain;

        /// <summary>
        /// Runs the queued work of every DelayedAppender and the bathTemperature DelayedSetter. It
        /// is started in the constructor and stopped by Terminate or Disconnect.
        /// </summary>
        private SequentialWorker workPostponer = new SequentialWorker();

        /// <summary>
        /// Filters the BathBottom reading for filtPtTHistory. Unlike the two thermistor filters, it
        /// has no stored settings and no set, get or reset methods.
        /// </summary>
        private RCFilter ptTFilter = new RCFilter(BATH_TEMPERATURE_TIME_CONSTANT);
        private RCFilter therm1Filter = new RCFilter(BATH_TEMPERATURE_TIME_CONSTANT);
        private RCFilter therm2Filter = new RCFilter(BATH_TEMPERATURE_TIME_CONSTANT);
    }
}
