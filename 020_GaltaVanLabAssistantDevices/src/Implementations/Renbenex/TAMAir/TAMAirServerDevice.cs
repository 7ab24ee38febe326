/*
 * Drives a multi-channel calorimeter through an HRDLInterface on the server side. The constructor
 * sets the channel count, builds the dataset tree, audit loggers and per-channel runtime state,
 * and then starts a poller thread. That thread passes each pass's readings to the Report methods.
 * They turn voltages into heat flow through the AD parameters, filters, dynamic correction and the
 * gain/offset transform, and append the results to histories through one shared SequentialWorker.
 * Setting methods update cached parameter objects and their persisted datasets under per-object
 * locks, and log each outcome to per-channel audit loggers. Only one calibrator or heater pulse
 * runs at a time, guarded by SyncRoot and isBusy; further requests wait in per-kind queues that
 * PollQueues serves.
 */
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat;
using GaltaVan.LabAssistant.Devices.Protocols.HRDL;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;
using System;
using System.Collections.Generic;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    public partial class TAMAirServerDevice : ServerDevice
    {
        /// <summary>
        /// Indices into the poller's zero-based channel table: 12 carries the heatsink bottom
        /// sensor, 13 the roving sensor that ReportRovingSensorReadout routes by location, and 14
        /// the heater reference resistor voltage.
        /// </summary>
        const int IndexChannelHeatsinkBottomTemperature = 12;
        const int IndexChannelHeatsinkTopTemperature = 13;
        const int IndexChannelRefResistor = 14;
        /// <summary>
        /// Range used for calorimeter channels when the persisted default lies outside the valid
        /// 0..6 span; FetchCalorimeterRange falls back to it.
        /// </summary>
        const HRDLRange DefaultDefaultCalorimeterRange = HRDLRange._313mV;
        /// <summary>
        /// Digital output bits; TransmitDigitalOuts passes all four channels as its mask on every
        /// write, together with the bits computed from isHeating and outputOverrides.
        /// </summary>
        const HRDLDigitalIoChannel BitAmpouleAHeatersLastFour = HRDLDigitalIoChannel.DigitalIOChannel1;
        const HRDLDigitalIoChannel BitAmpouleAHeatersAll = HRDLDigitalIoChannel.DigitalIOChannel2;
        const HRDLDigitalIoChannel BitAmpouleAHeatersFirstFour = HRDLDigitalIoChannel.DigitalIOChannel3;
        const HRDLDigitalIoChannel BitHeatsinkHeater = HRDLDigitalIoChannel.DigitalIOChannel4;
        /// <summary>
        /// The three ampoule heater bits. OutputOverrideBits uses this mask to tell whether a
        /// change touched ampoule heating, and GetApproximateCurrentAmpouleHeaterOutput uses it to
        /// classify the heater state.
        /// </summary>
        const HRDLDigitalIoChannel BitAmpouleAHeatersMask = BitAmpouleAHeatersLastFour | BitAmpouleAHeatersAll | BitAmpouleAHeatersFirstFour;
        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(TAMAirServerDevice));

        /// <summary>
        /// Maps a calorimeter index to the poller channel that holds its differential signal.
        /// Calorimeters 0-3 use the even channels 0, 2, 4 and 6, and the next odd channel is their
        /// side channel. Calorimeters 4-7 use channels 8-11. For example, calorimeter 2 reads
        /// channel 4 and its side channel 5.
        /// </summary>
        static readonly int[] IndexChannelDiffSignals = new int[] { 0, 2, 4, 6, 8, 9, 10, 11 };

        /// <summary>
        /// Defaults in seconds for the heat-flow filter, the dynamic-correction filter and the
        /// dynamic-correction differentiator. UpdateTimeConstant overwrites the filter constants
        /// from persisted correction data, and UpdateDynamicModel loads the differentiator constant
        /// from the hardware dataset.
        /// </summary>
        const double DefaultHeatFlowFilterTimeConstant = 30; // s
        const double DefaultDynCorrFilterTimeConstant = 30; // s
        const double DefaultDynCorrDiffTimeConstant = 30; // s

        /// <summary>
        /// The constructor sets this to 3 or 8 before any table is built. Every per-channel array,
        /// vector and logger table is sized from it during construction, so changing it afterwards
        /// would leave those at the old size.
        /// </summary>
        private int numCalorimeters = 8;
        /// <summary>
        /// Paths relative to persistentData. GetHardwareDataset and GetPrivateHardwareDataset put
        /// "persistentData." in front of them and append an index in brackets.
        /// </summary>
        internal static readonly string calorimeterHardwareVectorPath = "publicData.calorimeterHardwareDatas";
        internal static readonly string calorimeterPrivateHardwareVectorPath = "privateData.privateHardwareData";

        /// <summary>
        /// The poller thread and TransmitDigitalOuts both lock this object around interface calls,
        /// so a readout and an output write never overlap.
        /// </summary>
        private HRDLInterface hrdlInterface;

        private TAMAirDeviceImpl deviceImpl;
        private DataPoller poller;
        private bool isConnected;
        /// <summary>
        /// Single background worker for history appends, current-signal setters and offset reports.
        /// It is started in the constructor and stopped first in Disconnect.
        /// </summary>
        private SequentialWorker workPostponer = new SequentialWorker();
        /// <summary>
        /// Per-channel audit logger tables for security events, ordinary setting changes and
        /// advanced setting changes.
        /// </summary>
        private AuditLoggers securityLoggers;
        private AuditLoggers standardLoggers;
        private AuditLoggers advancedLoggers;
        /// <summary>
        /// Root dataset that mounts persistentData, volatileData and histories, so every path this
        /// class reads starts with one of those three names.
        /// </summary>
        private DataSet tamAirData;

        // These are housed in tamAirData. Reason: performance.
        private DataSet[] volatileChannelDatas;
        /// <summary>
        /// One currentSignal setter per calorimeter, created on the shared worker;
        /// ReportDifferentialReadout sets it to each channel's selected signal.
        /// </summary>
        internal DelayedSetter[] currentSignals;
        private DataSet[] calorimeterHardwareDatas;
        private DataSet[] privateCalorimeterHardwareDatas;
        /// <summary>
        /// Indexed by calorimeter like calDatas; AddHistories fills it.
        /// </summary>
        private HistorySet[] histories;
        /// <summary>
        /// Device-wide histories. The heatsink top and room tables are fed only while the roving
        /// sensor is at the matching location.
        /// </summary>
        private DelayedAppender heatsinkBottomTemperatureHistory;
        private DelayedAppender heatsinkTopTemperatureHistory;
        private DelayedAppender rawRoomTemperatureHistory;
        private DelayedAppender roomTemperatureHistory;
        private DelayedAppender heaterRefResistorVoltageHistory;
        /// <summary>
        /// Smooths room temperature before it goes into roomTemperatureHistory; it is fed only
        /// while the roving sensor is at Room.
        /// </summary>
        private RCFilter m_roomTempFilter = new RCFilter(60);
        private SettingsListener m_settingsListener;

        /// <summary>
        /// Runtime state per calorimeter: cached AD and gain/offset parameters, filters, dynamic
        /// corrector and measurement type. InitCalorimeterDatas builds it.
        /// </summary>
        CalorimeterData[] calDatas;

        /// <summary>
        /// The running calibrator or heater pulse, or null. It is replaced and cleared under
        /// SyncRoot together with isBusy, and ReportDifferentialReadout feeds it raw voltages.
        /// </summary>
        private ICalibrator calibrator;

        /// <summary>
        /// Appenders for one channel. The ones created in the additional-data branch of
        /// AddHistories stay null when that branch is not taken.
        /// </summary>
        internal class HistorySet
        {
            public DelayedAppender signalHistory = null;
            public DelayedAppender filteredCorrPHistory = null;
            public DelayedAppender filteredDynCorrPHistory = null;
            public DelayedAppender rawPHistory = null;
            public DelayedAppender rawPSideAHistory = null;
            public DelayedAppender rawPSideBHistory = null;
            public DelayedAppender rawADHistory = null;
            public DelayedAppender rawUHistory = null;
            public DelayedAppender filteredRawPHistory = null;
            public DelayedAppender tempAmpouleAHistory = null;
            public DelayedAppender tempAmpouleBHistory = null;
            public DelayedAppender tempHeatsinkHistory = null;
        }

        /// <summary>
        /// Carries the values of one offset change from DoSetOffset to DelayedOffsetSet, which runs
        /// later on the worker thread.
        /// </summary>
        class OffsetSetEventArgs : System.EventArgs
        {
            public OffsetSetEventArgs(int indexCalorimeter, AbsTime absTime, double newOffset, double oldOffset)
            {
                this.indexCalorimeter = indexCalorimeter;
                this.absTime = absTime;
                this.newOffset = newOffset;
                this.oldOffset = oldOffset;
            }

            internal int indexCalorimeter;
            internal AbsTime absTime;
            internal double newOffset;
            internal double oldOffset;
        }

        /// <summary>
        /// The base constructor receives an id built from the interface's batch/serial string and a
        /// serial number looked up through the device map. The steps below depend on their order.
        /// NumCalorimeters must be final before InitDataSet and InitLoggers size their per-channel
        /// structures. InitDataSet must run before InitCalorimeterDatas reads those datasets.
        /// Startup enables polling only after all of this exists.
        /// </summary>
        internal TAMAirServerDevice(HRDLInterface hrdlInterface)
            : base("TAMAir", GetIdDeviceFromPicoSerialNumber(hrdlInterface), GetSerialNumberFromThermostatCalibrationFile(hrdlInterface))
        {
            this.hrdlInterface = hrdlInterface;
		    
			// The device map's calorimeter type selects the channel count: the three-channel type
			// gives 3, and every other type gives 8.
			CalorimeterType calorimeterType = (CalorimeterType)DeviceMapTamAir.GetCalorimeterType(this.IdDevice, this.SerialNumber);

            if (calorimeterType == CalorimeterType.TamAir3Channel)
            {
                this.NumCalorimeters = 3;
            }
            else
            {
                this.NumCalorimeters = 8;
            }

            // Started before any appender or setter is created, so it can take their jobs from the
            // first sample on.
            workPostponer.Start(System.Threading.ThreadPriority.Normal, true, "TAMAir");

            // The poller sizes its channel table from hrdlInterface, which is why that field is
            // assigned above. Its thread starts only in Startup, and it collects nothing until
            // StartScan lifts its inhibit.
            poller = new DataPoller(this);

            InitDataSet();
            InitLoggers();

			deviceImpl = new TAMAirDeviceImpl(this);
            InitCalorimeterDatas();

            // Starts the poll thread, registers the device and enables scanning.
            Startup();

            // Wait for the containing thermostat to show up.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // Up to five tries one second apart, so this waits at most about five seconds. If
                // no container appears, the transfer below returns without doing anything.
                Device[] containers = ServerSideDevice.GetContainerDevices(this);
                if (containers != null && containers.Length > 0)
                {
                    break;
                }
                System.Threading.Thread.Sleep(1000);
            }
            // Copies heater voltage and reference resistance values, if any are stored in this
            // device's persisted data, to the thermostat.
            this.TransferOldVoltageAndResistanceCalibrationValuesToThermostat();
        }

        /// <summary>
        /// Builds a device id by replacing every backslash and forward slash in the interface's
        /// batch/serial string with a space. For example, "AB12/345" becomes "AB12 345"; a string
        /// without slashes comes back unchanged.
        /// </summary>
        private static string GetIdDeviceFromPicoSerialNumber(HRDLInterface hrdlInterface)
        {
            string hrdlSerialNumber = hrdlInterface.BatchAndSerial;
            string serialNumber = hrdlSerialNumber;

            // Replace slashes with spaces.
            while (true)
            {
                int n = serialNumber.IndexOfAny(new char[] { '\\', '/' });
                if (n < 0)
                {
                    break;
                }
                serialNumber = serialNumber.Substring(0, n) + " " + serialNumber.Substring(n + 1);
            }

            return serialNumber;
        }

        /// <summary>
        /// Static because the base constructor needs the result before the instance exists. The
        /// device map entry for the id names the contained device and its serial number.
        /// </summary>
        private static string GetSerialNumberFromThermostatCalibrationFile(HRDLInterface hrdlInterface)
        {
            string idTamAir = GetIdDeviceFromPicoSerialNumber(hrdlInterface);
            ContainedDeviceAndSerialNumber thermostatDeviceAndSerialNumber = DeviceMapTamAir.GetContainedDeviceAndSerialNumber(idTamAir);
            return thermostatDeviceAndSerialNumber._serialNumber;
        }

        public int NumCalorimeters
        {
            get { return numCalorimeters; }
            set { numCalorimeters = value; }
        }



        /// <summary>
        /// Root of every path used by this class and its nested helpers.
        /// </summary>
        internal DataSet TAMAirData
        {
            get { return tamAirData; }
        }

        internal HRDLInterface HRDLInterface
        {
            get
            {
                return hrdlInterface;
            }
        }

        /// <summary>
        /// Each table below is sized from NumCalorimeters at this moment, so the count must already
        /// be final.
        /// </summary>
        protected override void InitLoggers()
        {
            base.InitLoggers();

            securityLoggers = new AuditLoggers(this, "$Security.Device", StandardAuditCategoryIds.Security);
            standardLoggers = new AuditLoggers(this, "$Standard.Device", DeviceAuditCategoryIds.ChangedSetting);
            advancedLoggers = new AuditLoggers(this, "$Standard.Device.Advanced", DeviceAuditCategoryIds.ChangedAdvancedSetting);
        }

        /// <summary>
        /// Per-channel table of AuditLogger objects of one type and category, created lazily. Each
        /// logger's object id comes from the owner's per-channel device id.
        /// </summary>
        internal class AuditLoggers
        {
            private TAMAirServerDevice owner;
            private AuditLogger[] loggers;
            private string loggerType;
            private Guid categoryId;

            internal AuditLoggers(TAMAirServerDevice owner, string loggerType, Guid categoryId)
            {
                this.owner = owner;
                this.loggerType = loggerType;
                this.categoryId = categoryId;
                this.loggers = new AuditLogger[owner.NumCalorimeters];
            }

            /// <summary>
            /// Drops every cached logger, so the next indexer access builds it again with the
            /// current object id.
            /// </summary>
            internal void UpdateObjects()
            {
                for (int i = 0; i < loggers.Length; i++)
                    loggers[i] = null;
            }

            /// <summary>
            /// Creates a channel's logger on first access and caches it. An index outside
            /// 0..NumCalorimeters-1 throws IndexOutOfRangeException from the array.
            /// </summary>
            internal AuditLogger this[int index]
            {
                get
                {
                    AuditLogger logger = loggers[index];
                    if (logger == null)
                    {
                        logger = new AuditLogger(loggerType, owner.GetDeviceAcoId(index.ToString()).ToGuid(),
                            ObjectIdType.SingleDevice, categoryId);
                        loggers[index] = logger;
                    }

                    return logger;
                }
            }
        }

        /// <summary>
        /// Accepts only the decimal ids that InitInternalIds registers. For example, "3" gives 3,
        /// while "8" on an eight-channel device, or "x", throws ArgumentException.
        /// </summary>
        private int GetChannelFromId(string internalId)
        {
            int channel;
            if (int.TryParse(internalId, out channel) && channel >= 0 && channel < this.NumCalorimeters)
            {
                return channel;
            }
            throw new System.ArgumentException("Invalid internalId", "internalId");
        }

        /// <summary>
        /// A null id means the device as a whole and goes to the base logger. Any other id must
        /// name an existing channel.
        /// </summary>
        public override IDetailedLogger GetStandardLogger(string internalId)
        {
            if (internalId != null)
            {
                int channel = GetChannelFromId(internalId);
                return standardLoggers[channel];
            }
            return base.GetStandardLogger(internalId);
        }

        public override IDetailedLogger GetSecurityLogger(string internalId)
        {
            if (internalId != null)
            {
                int channel = GetChannelFromId(internalId);
                return securityLoggers[channel];
            }
            return base.GetSecurityLogger(internalId);
        }

        /// <summary>
        /// Logs a success for one channel to its standard audit logger.
        /// </summary>
        public void ActionSuccess(int index, string message)
        {
            standardLoggers[index].Info(message);
        }

        public void ActionSuccess(int index, string message, string detailsText)
        {
            standardLoggers[index].Info(message, detailsText);
        }

        /// <summary>
        /// Logs the failure and then always throws DeviceActionException. Callers use it as the
        /// last step of their catch blocks, and code after it never runs.
        /// </summary>
        public void ActionFailure(int index, string message)
        {
            standardLoggers[index].Error(message);
            throw new DeviceActionException(message);
        }

        /// <summary>
        /// Fatal exceptions, as ExceptionManager classifies them, are rethrown as they are. All
        /// others are wrapped in DeviceActionException with the original as the inner exception.
        /// </summary>
        public void ActionFailure(int index, string message, Exception e)
        {
            standardLoggers[index].Error(message, e);
            if (ExceptionManager.IsFatalException(e))
            {
                throw e;
            }

            throw new DeviceActionException(message, e);
        }

        /// <summary>
        /// Success entries go to the channel's advanced-setting audit logger.
        /// </summary>
        public void AdvancedActionSuccess(int index, string message)
        {
            advancedLoggers[index].Info(message);
        }

        public void AdvancedActionSuccess(int index, string message, string detailsText)
        {
            advancedLoggers[index].Info(message, detailsText);
        }

        /// <summary>
        /// Logs to the advanced-setting logger and always throws DeviceActionException.
        /// </summary>
        public void AdvancedActionFailure(int index, string message)
        {
            advancedLoggers[index].Error(message);
            throw new DeviceActionException(message);
        }

        public void AdvancedActionFailure(int index, string message, string detailsText)
        {
            advancedLoggers[index].Error(message, detailsText);
            throw new DeviceActionException(message);
        }

        /// <summary>
        /// Handles fatal exceptions the same way as ActionFailure with an exception.
        /// </summary>
        public void AdvancedActionFailure(int index, string message, Exception e)
        {
            standardLoggers[index].Error(message, e);
            if (ExceptionManager.IsFatalException(e))
            {
                throw e;
            }

            throw new DeviceActionException(message, e);
        }

        

        /// <summary>
        /// Makes Disconnect's teardown run only once, whether it is reached from Terminate, from
        /// the poller thread after an error or from the watchdog timer.
        /// </summary>
        private Once disconnectOnce = new Once();

        /// <summary>
        /// Stops the worker, then the poller thread, then unregisters the device and closes the
        /// interface. Exceptions from closing are ignored.
        /// </summary>
        public void Disconnect()
        {
            if (!disconnectOnce.FirstTime)
                return;

            dbgLogger.Debug("Disconnect");

            workPostponer.Stop();

            dbgLogger.Debug("Disconnect.Terminate");
            // Blocks until the poller's run loop has exited. When Disconnect is called from the
            // poller thread itself, run has already set eventExited, so this call does not wait on
            // its own thread.
            poller.Terminate();
            dbgLogger.Debug("Disconnect.Terminated");

            // Have to do this before closing hrdlInterface. Otherwise, we'll get contract
            // validation failures complaining about closed interfaces.
            DeviceManager.Local.RemoveDevice(deviceImpl);
            ServerDeviceManager.lostDevice(this);
            try
            {
                dbgLogger.Debug("Disconnect.Close");
                hrdlInterface.Close();
                dbgLogger.Debug("Disconnect.Closed");
            }
            catch (Exception)
            {
                // Ignore...
            }
        }

        /// <summary>
        /// Termination is the same as Disconnect, including the run-once guard.
        /// </summary>
        public override void Terminate()
        {
            this.Disconnect();
        }

        /// <summary>
        /// Every channel gets the same worker, so appends and setters for all channels run in one
        /// ordered sequence.
        /// </summary>
        internal SequentialWorker GetChannelWorkPostponer(int channel)
        {
            // Bypass separate delay threads for each channel.
            return workPostponer;
        }

        /// <summary>
        /// No range check; an invalid index throws from the array.
        /// </summary>
        internal HistorySet GetHistorySet(int indexChannel)
        {
            return histories[indexChannel];
        }

        /// <summary>
        /// Returns null for an index outside 0..NumCalorimeters-1. It also returns null when the
        /// lookup throws DataSetException, after reporting it. Index 2, for example, resolves
        /// persistentData.publicData.calorimeterHardwareDatas[2].
        /// </summary>
        internal DataSet GetHardwareDataset(int indexCalorimeter)
        {
            if (indexCalorimeter < 0 || indexCalorimeter >= NumCalorimeters)
            {
                return null;
            }
            DataSet d = this.TAMAirData;
            try
            {
                return d.getDataSet("persistentData." + calorimeterHardwareVectorPath + "[" + indexCalorimeter + "]");
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
                return null;
            }
        }

        /// <summary>
        /// Same lookup and null results as GetHardwareDataset, but on the private hardware vector.
        /// </summary>
        internal DataSet GetPrivateHardwareDataset(int indexCalorimeter)
        {
            if (indexCalorimeter < 0 || indexCalorimeter >= NumCalorimeters)
            {
                return null;
            }
            DataSet d = this.TAMAirData;
            try
            {
                return d.getDataSet("persistentData." + calorimeterPrivateHardwareVectorPath + "[" + indexCalorimeter + "]");
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
                return null;
            }
        }

        /// <summary>
        /// Always true, so AddHistories always builds the additional per-channel histories.
        /// </summary>
        private bool ShouldCollectAdditionalData()
        {
            return true;
        }

        /// <summary>
        /// Builds the history tables under the histories dataset: a channels vector with one
        /// dataset per calorimeter, and device-wide tables for the heatsink, room temperature and
        /// reference resistor voltage. Each table gets a DelayedAppender bound to the shared
        /// worker. The appenders are kept in the HistorySet objects and fields, so the Report
        /// methods append without looking up paths.
        /// </summary>
        private void AddHistories()
        {
            DataSet publicHistoriesData = HistoriesData;

            int numChannels = this.NumCalorimeters;
            // All channel datasets exist before the loop below fills each one with that channel's
            // tables.
            VectorValue channelHistories = DataSetUtil.addLocalVector(publicHistoriesData, "channels", "Channels");
            DataSet[] channelHistoryDatas = new DataSet[numChannels];
            for (int i = 0; i < numChannels; ++i)
                channelHistoryDatas[i] = DataSetUtil.addDataSet(channelHistories, i);

            histories = new HistorySet[this.NumCalorimeters];

            for (int i = 0; i < this.NumCalorimeters; ++i)
            {
                // histories is indexed like calDatas, so histories[i] and calDatas[i] describe the
                // same calorimeter.
                HistorySet historySet = new HistorySet();
                histories[i] = historySet;

                SequentialWorker channelJobPostponer = this.GetChannelWorkPostponer(i);
                DataSet channelHistoryData = channelHistoryDatas[i];

                string nameFmt = "Signal - Channel {0}";
                // Display names count from 1 while indices start at 0, so channel index 0 is shown
                // as "Signal - Channel 1".
                string name = string.Format(nameFmt, i + 1);
                TableValue signalData = DataSetUtil.addTimedHistory(channelHistoryData, "signal", name, "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W", 1e-05);
                historySet.signalHistory = new DelayedAppender(channelJobPostponer, signalData, "heatFlow");

                TableValue tempAmpouleAData = DataSetUtil.addTimedHistory(channelHistoryData, "ampouleATemperature", "Ampoule A Temperature " + (i + 1), "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C");
                historySet.tempAmpouleAHistory = new DelayedAppender(this.workPostponer, tempAmpouleAData, "temperature");
                // Attaches a line-scatter plot of heatFlow against time to the signal table.
                PredefinedValuePlot.addLineScatter(historySet.signalHistory.History, "signal", name, "time", "heatFlow", true);

                // ReportDifferentialReadout and ReportNonDiffReadout append to these histories
                // without null checks. The raw, filtered and side A/B appenders must therefore
                // exist whenever readouts arrive.
                if (this.ShouldCollectAdditionalData())
                {
                    TableValue filteredCorrPData = DataSetUtil.addTimedHistory(channelHistoryData, "filteredCorrP", "Corrected heatflow " + (i + 1), "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W");
                    historySet.filteredCorrPHistory = new DelayedAppender(channelJobPostponer, filteredCorrPData, "heatFlow");

                    TableValue filteredDynCorrPData = DataSetUtil.addTimedHistory(channelHistoryData, "filteredDynCorrP", "Filtered dynamically corrected heatflow " + (i + 1), "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W");
                    historySet.filteredDynCorrPHistory = new DelayedAppender(channelJobPostponer, filteredDynCorrPData, "heatFlow");

                    TableValue rawPData = DataSetUtil.addTimedHistory(channelHistoryData, "rawP", "Raw heatflow " + (i + 1), "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W");
                    historySet.rawPHistory = new DelayedAppender(channelJobPostponer, rawPData, "heatFlow");

                    TableValue rawPSideAData = DataSetUtil.addTimedHistory(channelHistoryData, "rawSignalSideA", "Raw heatflow side A " + (i + 1), "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W");
                    historySet.rawPSideAHistory = new DelayedAppender(channelJobPostponer, rawPSideAData, "heatFlow");

                    TableValue rawPSideBData = DataSetUtil.addTimedHistory(channelHistoryData, "rawSignalSideB", "Raw heatflow side B " + (i + 1), "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W");
                    historySet.rawPSideBHistory = new DelayedAppender(channelJobPostponer, rawPSideBData, "heatFlow");

                    TableValue rawADData = DataSetUtil.addTimedHistory(channelHistoryData, "rawAD", "Raw AD " + (i + 1), "ad", "AD", null);
                    historySet.rawADHistory = new DelayedAppender(channelJobPostponer, rawADData, "ad");

                    TableValue rawUData = DataSetUtil.addTimedHistory(channelHistoryData, "rawU", "Raw U " + (i + 1), "voltage", "Voltage", "V");
                    historySet.rawUHistory = new DelayedAppender(channelJobPostponer, rawUData, "voltage");

                    TableValue filteredRawPData = DataSetUtil.addTimedHistory(channelHistoryData, "filteredRawP", "Filtered heatflow " + (i + 1), "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W");
                    historySet.filteredRawPHistory = new DelayedAppender(channelJobPostponer, filteredRawPData, "heatFlow");

                    TableValue tempAmpouleBData = DataSetUtil.addTimedHistory(channelHistoryData, "ampouleBTemperature", "Ampoule B Temperature " + (i + 1), "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C");
                    historySet.tempAmpouleBHistory = new DelayedAppender(this.workPostponer, tempAmpouleBData, "temperature");

                    TableValue tempHeatsink = DataSetUtil.addTimedHistory(channelHistoryData, "heatsinkTemperature", "Heatsink Temperature " + (i + 1), "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C");
                    historySet.tempHeatsinkHistory = new DelayedAppender(this.workPostponer, tempHeatsink, "temperature");
                }
                else
                {
                    // Removes any tables of these names from the channel dataset when additional
                    // data is not collected.
                    channelHistoryData.removeValue("filteredCorrP");
                    channelHistoryData.removeValue("rawP");
                    channelHistoryData.removeValue("rawAD");
                    channelHistoryData.removeValue("rawU");
                    channelHistoryData.removeValue("rawSignalSideA");
                    channelHistoryData.removeValue("rawSignalSideB");
                    channelHistoryData.removeValue("filteredRawP");
                    channelHistoryData.removeValue("ampouleBTemperature");
                    channelHistoryData.removeValue("heatsinkTemperature");
                }
            }

            // Device-wide tables for the sensors that are not tied to a channel. The roving sensor
            // feeds either the heatsink top table or the two room tables, depending on
            // rovingSensorLocation.
            TableValue heatsinkBottomTemperatureData = DataSetUtil.addTimedHistory(publicHistoriesData, "heatsinkBottomTemperature", "Heatsink bottom temperature", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C");
            heatsinkBottomTemperatureHistory = new DelayedAppender(this.workPostponer, heatsinkBottomTemperatureData, "temperature");

            TableValue heatsinkTopTemperatureData = DataSetUtil.addTimedHistory(publicHistoriesData, "heatsinkTopTemperature", "Heatsink top temperature", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C");
            heatsinkTopTemperatureHistory = new DelayedAppender(this.workPostponer, heatsinkTopTemperatureData, "temperature");

            TableValue rawRoomTemperatureData = DataSetUtil.addTimedHistory(publicHistoriesData, "rawRoomTemperature", "Raw room temperature", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C");
            rawRoomTemperatureHistory = new DelayedAppender(this.workPostponer, rawRoomTemperatureData, "temperature");

            TableValue roomTemperatureData = DataSetUtil.addTimedHistory(publicHistoriesData, "roomTemperature", "Room temperature", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C");
            roomTemperatureHistory = new DelayedAppender(this.workPostponer, roomTemperatureData, "temperature");

            TableValue heaterRefResistorVoltageData = DataSetUtil.addTimedHistory(publicHistoriesData, "uHeaterRef", "Heater ref resistor voltage", "voltage", "Voltage", "V");
            heaterRefResistorVoltageHistory = new DelayedAppender(this.workPostponer, heaterRefResistorVoltageData, "voltage");
        }

        /// <summary>
        /// Creates the base datasets, then every persistent, volatile and history entry this class
        /// reads later, with the defaults given here. A DataSetException anywhere is reported, and
        /// the remaining setup is skipped.
        /// </summary>
        private void InitDataSet()
        {
            try
            {
                base.InitDataSet(true);
                tamAirData = new DataSet("MultiCalorimeterData");

                DataSet persistentData = base.PersistentData;
                DataSet volatileData = base.VolatileData;

                // These three mount names are where paths such as
                // "persistentData.publicData.settings[0]", used throughout this class, come from.
                tamAirData.addValue(persistentData, "persistentData");
                tamAirData.addValue(volatileData, "volatileData");
                tamAirData.addValue(HistoriesData, "histories");

                // Device-wide state and per-channel entries below go into the base volatile
                // dataset under publicData.
                DataSet calVolatileData = volatileData;
                calVolatileData.setString("publicData.idThermostat", null);

                // Calibration data.
                DataSet calibrationData = DataSetUtil.addDataSet(persistentData, "publicData.calibrationData");
                // Heater pulse duration. Its value object is also added to each channel's
                // heaterPulse UI assembly as "duration".
                DataSetUtil.addFloatValue(calibrationData, "duration", DefaultHeatFlowFilterTimeConstant, "s");

                DataSet privateCorrectionData = DataSetUtil.addDataSet(persistentData, "privateData.correctionData");
                DataSetUtil.addFloatValue(privateCorrectionData, "filterTimeConstant", DefaultHeatFlowFilterTimeConstant, "s");
                DataSetUtil.addFloatValue(privateCorrectionData, "dynCorrFilterTimeConstant", DefaultHeatFlowFilterTimeConstant, "s");

                // The range is stored as its integer enum value. DefaultCalorimeterRange and
                // FetchCalorimeterRange cast it back.
                DataSetUtil.addIntegerValue(persistentData, "publicData.defaultCalorimeterRange", (int)DefaultDefaultCalorimeterRange);
                DataSetUtil.addIntegerValue(persistentData, "publicData.rovingSensorLocation", (int)RovingSensorLocation.HeatsinkTop);
            
                // Runs after histories has been mounted in tamAirData above.
                this.AddHistories();


                // Begin data to be stored in devices' volatile datasets.
                VectorValue calVolatileChannels = DataSetUtil.addVector(calVolatileData, "publicData.channels");
                // One volatile channel dataset and one currentSignal setter per calorimeter, with
                // the same index that ReportDifferentialReadout uses.
                this.volatileChannelDatas = new DataSet[this.NumCalorimeters];
                this.currentSignals = new DelayedSetter[this.NumCalorimeters];
                for (int i = 0; i < this.NumCalorimeters; ++i)
                {
                    DataSet calVolatileChannelData = DataSetUtil.addDataSet(calVolatileChannels, i);
                    volatileChannelDatas[i] = calVolatileChannelData;
                    currentSignals[i] = new DelayedSetter(GetChannelWorkPostponer(i),
                        DataSetUtil.addFloatValue(calVolatileChannelData, "currentSignal", "W"), DelayedSetMethod.Delayed);
                }

                VectorValue calHardwareDatas = DataSetUtil.addVector(persistentData, calorimeterHardwareVectorPath);
                calorimeterHardwareDatas = new DataSet[this.NumCalorimeters];
                // Every channel's hardware entry starts with the device-wide calorimeter type. The
                // linear transform starts neutral (gain 1, offset 0), the AD offset starts at 0,
                // and uToP and the dynamic-correction constants take the values given here.
                int calType = DeviceMapTamAir.GetCalorimeterType(this.IdDevice, this.SerialNumber);
                for (int i = 0; i < this.NumCalorimeters; ++i)
                {
                    DataSet d = DataSetUtil.addDataSet(calHardwareDatas, i);
                    DataSetUtil.addIntegerValue(d, "calorimeterType", calType);
                    DataSetUtil.addIntegerValue(d, "ampoulePeltierType", 0);
                    DataSet adData = DataSetUtil.addDataSet(d, "adData");
                    DataSetUtil.addFloatValue(adData, "offset", 0.0);
                    DataSetUtil.addFloatValue(adData, "uToP", 7.6);
                    DataSetUtil.addFloatValue(adData, "temperatureLastCalibration");
                    DataSetUtil.addTimeValue(adData, "timeLastCalibration");
                    DataSet linTransformData = DataSetUtil.addDataSet(d, "linTransformData");
                    DataSetUtil.addFloatValue(linTransformData, "gain", 1.0);
                    DataSetUtil.addFloatValue(linTransformData, "offset", 0.0);
                    DataSetUtil.addFloatValue(linTransformData, "temperatureLastCalibration");
                    DataSetUtil.addTimeValue(linTransformData, "timeLastCalibration");
                    DataSetUtil.addStringValue(linTransformData, "guidUserLastCalibration", null);
                    DataSetUtil.addStringValue(linTransformData, "guidResultsLastCalibration", null);
                    DataSetUtil.addIntegerValue(linTransformData, "methodLastCalibration");
                    DataSet dynamicCorrection = DataSetUtil.addDataSet(d, "dynamicCorrection");
                    DataSetUtil.addFloatValue(dynamicCorrection, "tau1PlusTau2", 35.0);
                    DataSetUtil.addFloatValue(dynamicCorrection, "tau1MulTau2", 0.0);
                    DataSetUtil.addFloatValue(dynamicCorrection, "diffTimeConstant", DefaultDynCorrDiffTimeConstant);
                    DataSetUtil.addFloatValue(dynamicCorrection, "temperatureLastCalibration");
                    DataSetUtil.addTimeValue(dynamicCorrection, "timeLastCalibration");
                    DataSetUtil.addStringValue(dynamicCorrection, "guidUserLastCalibration", null);
                    DataSetUtil.addStringValue(dynamicCorrection, "guidResultsLastCalibration", null);
                    this.calorimeterHardwareDatas[i] = d;
                }

                // Per-channel settings: measurement selection, measurement type, and a range
                // override. InitCalorimeterDatas reads the measurement type and SettingsListener
                // watches it; FetchCalorimeterRange uses the override only when it holds a valid
                // range.
                VectorValue calSettings = DataSetUtil.addVector(persistentData, "publicData.settings");
                for (int i = 0; i < this.NumCalorimeters; ++i)
                {
                    DataSet d = DataSetUtil.addDataSet(calSettings, i);
                    DataSetUtil.addIntegerValue(d, "measurementSelection", (int)MeasurementSelection.Signal);
                    DataSetUtil.addIntegerValue(d, "measurementType", (int)MeasurementType.Power);
                    DataSetUtil.addIntegerValue(d, "calorimeterRangeOverride");
                }

                // Each channel's private data holds a temperature calibration vector, created
                // empty here.
                VectorValue calPrivateHardwareDatas = DataSetUtil.addVector(persistentData, "privateData.privateHardwareData");
                privateCalorimeterHardwareDatas = new DataSet[this.NumCalorimeters];
                for (int i = 0; i < this.NumCalorimeters; ++i)
                {
                    DataSet d = DataSetUtil.addDataSet(calPrivateHardwareDatas, i);
                    DataSetUtil.addVector(d, "temperatureCalibrationVector");
                    privateCalorimeterHardwareDatas[i] = d;
                }

                // Begin volatile device state.
                DataSet calStateData = DataSetUtil.addDataSet(calVolatileData, "publicData.stateData");
                DataSetUtil.addBooleanValue(calStateData, "isCalibratingGain", false);
                DataSetUtil.addBooleanValue(calStateData, "isCalibratingHeaters", false);
                DataSetUtil.addBooleanValue(calStateData, "isCalibratingRawDyn", false);
                DataSetUtil.addBooleanValue(calStateData, "isCalibratingTemperatureDynamics", false);
                // Kept in a local so each UI assembly below can take it as its "running" value.
                BooleanValue hasUnfinishedCalibrationFlag = DataSetUtil.addBooleanValue(calStateData, "hasUnfinishedCalibration", false);

                // Begin per-calorimeter state
                VectorValue calStates = DataSetUtil.addVector(calStateData, "calorimeters");
                // Per-channel state that StateMonitor reads. isVacant starts true and is
                // recomputed from the other flags and the device-wide state.
                for (int i = 0; i < this.NumCalorimeters; ++i)
                {
                    DataSet channelCalState = DataSetUtil.addDataSet(calStates, i);
                    DataSetUtil.addBooleanValue(channelCalState, "isPerformingHeaterPulse", false);
                    DataSetUtil.addBooleanValue(channelCalState, "isCalibratingGain", false);
                    DataSetUtil.addBooleanValue(channelCalState, "isCalibratingRawDyn", false);
                    DataSetUtil.addBooleanValue(channelCalState, "isVacant", true);
                }
                // Now all TAMAir data sets are prepared, except for UI assemblies.

                // Prepare the UI assemblies.
                DataSet uiAssemblies = DataSetUtil.addDataSet(calVolatileData, "publicData.uiAssemblies");
                VectorValue calUIAssemblies = DataSetUtil.addVector(uiAssemblies, "calorimeters");
                for (int i = 0; i < this.NumCalorimeters; ++i)
                {
                    DataSet calUIAssembly = DataSetUtil.addDataSet(calUIAssemblies, i);
                    DataSet ihpData = DataSetUtil.addDataSet(calUIAssembly, "heaterPulse");
                    ihpData.addValue(calibrationData.getValue("duration"), "duration");
                    ihpData.addValue(((DataSet)calStates[i]).getValue("isPerformingHeaterPulse"), "running");
                    ihpData.addValue(((DataSet)calStates[i]).getValue("isVacant"), "allowStart");
                    DataSet HFGainCalData = DataSetUtil.addDataSet(calUIAssembly, "heatFlowGainCalData");
                    HFGainCalData.addValue(hasUnfinishedCalibrationFlag, "running");
                    HFGainCalData.addValue(new FloatValue(1.0), "gain");
                    HFGainCalData.addValue(new FloatValue(0.0), "offset");
                    HFGainCalData.addValue(new TimeValue(), "timeLastCalibration");
                    HFGainCalData.addValue(((DataSet)calStates[i]).getValue("isVacant"), "allowStart");
                }
            }
            catch (DataSetException e)
            { // Should be unnecessary, but better safe than sorry
                Unexpected.exception(e);
            }

        }

        /// <summary>
        /// Registers the ids "0" to "N-1", one per calorimeter. GetChannelFromId parses exactly
        /// these back to indices.
        /// </summary>
        internal void InitInternalIds()
        {
            int numIds = NumCalorimeters;
            string[] ids = new string[numIds];
            for (int i = 0; i < numIds; ++i)
                ids[i] = i.ToString();

            InitInternalIds(ids, true);
        }

        /// <summary>
        /// Copies the two persisted filter time constants into every channel's heat-flow filter and
        /// dynamic-correction filter. InitCalorimeterDatas calls it at the end, once calDatas is
        /// filled.
        /// </summary>
        void UpdateTimeConstant()
        {
            double filterTimeConstant = TAMAirData.getRawFloat("persistentData.privateData.correctionData.filterTimeConstant");
            double dynCorrFilterTimeConstant = TAMAirData.getRawFloat("persistentData.privateData.correctionData.dynCorrFilterTimeConstant");
            for (int i = 0; i < calDatas.Length; ++i)
            {
                CalorimeterData calData = calDatas[i];
                calData.heatflowFilter.TimeConstant = filterTimeConstant;
                calData.dynCorrFilter.TimeConstant = dynCorrFilterTimeConstant;
            }
        }


        /// <summary>
        /// Builds the runtime state of each calorimeter from the datasets created in InitDataSet,
        /// wires each channel's StateMonitor to its state dataset and subscribes the settings
        /// listener. AdParameters and LinTransformData cache the AD and gain/offset values that
        /// ReportDifferentialReadout reads on every sample.
        /// </summary>
        void InitCalorimeterDatas()
        {
            calDatas = new CalorimeterData[this.NumCalorimeters];

            m_settingsListener = new SettingsListener(this);

            // Hardware properties
            VectorValue hardwareDatas = TAMAirData.getVector("persistentData." + calorimeterHardwareVectorPath);

            // Internal calorimeter settings
            VectorValue settings = TAMAirData.getVector("persistentData." + "publicData.settings");

            for (int i = 0; i < calDatas.Length; i++)
            {
                CalorimeterData calData = new CalorimeterData();

                // hardwareDatas[i] and settings[i] were created with the same indices in
                // InitDataSet.
                DataSet hardwareData = (DataSet)hardwareDatas[i];
                DataSet setting = (DataSet)settings[i];
                DataSet adData = hardwareData.getDataSet("adData");
                calData.adParameters = new AdParameters(adData);

                DataSet lt = hardwareData.getDataSet("linTransformData");
                calData.linTransform = new LinTransformData(lt);

                // The value object itself is kept. SettingsListener finds a changed channel by
                // comparing against it, and UpdateMeasurementType reads it again.
                calData.measurementTypeValue = (IntegerValue)setting.getValue("measurementType");
                calData.measurementType = (MeasurementType)calData.measurementTypeValue.GetRaw();

                // Each StateMonitor gets the per-channel state dataset created in InitDataSet at
                // the same index.
                DataSet stateData = this.TAMAirData.getDataSet("volatileData.publicData.stateData.calorimeters[" + i + "]");
                StateMonitor stateMonitor = new StateMonitor(this, i, stateData);

                calData.stateMonitor = stateMonitor;

                // Any change in the channel's state dataset makes its StateMonitor recompute
                // isVacant.
                stateData.ValueChanged.Add(new ValueChangedEventHandler(stateMonitor.StateChanged));

                calDatas[i] = calData;
            }

            // The listener hears changes anywhere in the settings vector and maps them back to a
            // channel through measurementTypeValue.
            settings.subscribe(m_settingsListener);

            // Filters were built with the default constants; this applies the persisted ones.
            this.UpdateTimeConstant();
        }

        /// <summary>
        /// ReportRovingSensorReadout reads m_cachedRovingSensorLocation rather than the dataset.
        /// The handler registered here keeps that copy current, and the line after it seeds the
        /// copy with the stored value.
        /// </summary>
        private void Subscribe()
        {
            this.PersistentData.getValue("publicData.rovingSensorLocation").ValueChanged.Add(new ValueChangedEventHandler(rovingSensorLocation_ValueChanged));

            // Just to be safe...
            this.m_cachedRovingSensorLocation = (RovingSensorLocation)PersistentData.getRawInteger("publicData.rovingSensorLocation");
        }

        private void SendDeviceSetup()
        {
        }

        /// <summary>
        /// The poll thread starts first but stays idle, because the poller begins inhibited.
        /// Scanning is enabled only as the last step, after ids, subscriptions and registration are
        /// in place.
        /// </summary>
        private void Startup()
        {
            ThreadEx pollThread = new ThreadEx(new System.Threading.ThreadStart(poller.run));
            pollThread.Name = "TAMAir Poller";
            pollThread.Start();
            this.InitInternalIds();
            this.Subscribe();
            this.SendDeviceSetup();
            ServerDeviceManager.newDevice(this);
            DeviceManager.Local.AddDevice(deviceImpl);
            this.isConnected = true;
            StartScan();
        }

        /// <summary>
        /// isScanning records that scanning has been started. scanInhibitCounter counts outstanding
        /// PauseScan calls, and the poller collects only while it is zero.
        /// </summary>
        private bool isScanning = false;
        private int scanInhibitCounter = 0;

        /// <summary>
        /// Pause and Unpause bracket the change, so the poller sits between passes while the flags
        /// are reset. Unpause also reloads the range settings and lifts the poller's inhibit.
        /// Resetting the counter to 0 discards any outstanding PauseScan calls.
        /// </summary>
        void StartScan()
        {
            poller.Pause();
            isScanning = true;
            scanInhibitCounter = 0;
            poller.Unpause();
        }

        /// <summary>
        /// Calls nest, and each PauseScan needs a matching ResumeScan. Because Pause waits for the
        /// poller's acknowledgment, a pass already under way finishes before this returns, and the
        /// next pass sees the raised counter.
        /// </summary>
        internal void PauseScan()
        {
            poller.Pause();
            ++scanInhibitCounter;
            poller.Unpause();
        }

        /// <summary>
        /// The counter is clamped at zero, so an extra ResumeScan leaves it at zero. Once it
        /// reaches zero and scanning had been started, StartScan restarts collection; after two
        /// PauseScan calls, for example, only the second ResumeScan restarts it.
        /// </summary>
        internal void ResumeScan()
        {
            --scanInhibitCounter;
            if (scanInhibitCounter <= 0)
            {
                scanInhibitCounter = 0;
                if (isScanning)
                    StartScan();
            }
        }

        // ===========================

        // Notification stuff

        internal TAMAirDeviceImpl DeviceImpl
        {
            get { return deviceImpl; }
        }

        /// <summary>
        /// Name changes are forwarded to the device implementation object.
        /// </summary>
        protected override void ReportNameChanged(string name, string shortName)
        {
            this.DeviceImpl.ReportNameChanged(name, shortName);
        }



        // ===========================

        private RovingSensorLocation m_cachedRovingSensorLocation;

        private void rovingSensorLocation_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            this.m_cachedRovingSensorLocation = (RovingSensorLocation)PersistentData.getRawInteger("publicData.rovingSensorLocation");
        }

        /// <summary>
        /// Guid.Empty maps to null, and any other guid to its standard string form.
        /// </summary>
        private static string GuidToString(Guid guid)
        {
            if (guid.Equals(Guid.Empty))
                return null;
            return guid.ToString();
        }

        /// <summary>
        /// Processes one differential sample for a calorimeter; the poller calls it for every
        /// channel on every pass. Raw power comes from the voltage through the AD offset and uToP.
        /// It is filtered, dynamically corrected and scaled by the gain/offset transform, and
        /// measurementType picks which result becomes the channel's signal. The raw voltage also
        /// goes to any active calibrator, and PollQueues then gives queued calibrations a chance to
        /// start.
        /// </summary>
        private void ReportDifferentialReadout(int indexChannel, AbsTime time, double adReadout,
            double uReadout)
        {
            // The dynamic corrector and the raw dynamics calibrator take the time as a double;
            // filters and histories take the AbsTime.
            double tick = time.ToDouble();

            HistorySet calHist = this.GetHistorySet(indexChannel);
            CalorimeterData cd = calDatas[indexChannel];

            calHist.rawADHistory.Append(time, adReadout);
            calHist.rawUHistory.Append(time, uReadout);

            AdParameters adParams = cd.adParameters;
            double rawP;
            // Offset and uToP are read under one lock, so a concurrent SetADParameters cannot mix
            // an old offset with a new factor. For example, u 0.002 V, offset 0.001 V and uToP 7.6
            // give rawP 0.0076 W.
            lock (adParams.SyncRoot)
            {
                rawP = (uReadout - adParams.Offset) * adParams.UToP;
            }

            double filteredRawP = cd.heatflowFilter.FilterAbsolute(rawP, time);

            calHist.rawPHistory.Append(time, rawP);
            calHist.filteredRawPHistory.Append(time, filteredRawP);

            // The dynamic corrector works on unfiltered raw power, separately from heatflowFilter.
            double dynCorrP = cd.dynamicCorrector.correctAbsolute(rawP, tick);

            double filteredDynCorrP;
            // A NaN from the corrector bypasses dynCorrFilter, so the filter only ever receives
            // numbers, and the NaN is passed on to the history.
            if (double.IsNaN(dynCorrP))
            {
                filteredDynCorrP = double.NaN;
            }
            else
            {
                filteredDynCorrP = cd.dynCorrFilter.FilterAbsolute(dynCorrP, time);
            }

            LinTransformData linTransformData = cd.linTransform;

            double corrP;
            double filteredDynCorrP2;

            // Gain and offset are read under the transform's lock, so both results use a pair
            // written together by SetLinTransformDataset. For example, filteredRawP 0.01 W, gain
            // 1.1 and offset 0.002 W give corrP 0.009 W.
            lock (linTransformData.SyncRoot)
            {
                double heatflowGain = linTransformData.Gain;
                double offset = linTransformData.Offset;
                corrP = filteredRawP * heatflowGain - offset;
                heatflowGain = linTransformData.Gain;
                offset = linTransformData.Offset;
                filteredDynCorrP2 = (filteredDynCorrP * heatflowGain) - offset;
            }

            calHist.filteredCorrPHistory.Append(time, corrP);
            calHist.filteredDynCorrPHistory.Append(time, filteredDynCorrP2);

            double signal = 0;
            // Power uses the gain-corrected filtered raw power, and Temperature the
            // gain-corrected, filtered, dynamically corrected power. Any other type leaves the
            // signal at 0.
            switch (cd.measurementType)
            {
                case MeasurementType.Power:
                    signal = corrP;
                    break;
                case MeasurementType.Temperature:
                    signal = filteredDynCorrP2;
                    break;
            }
            // The signal history receives the same value as the channel's current signal.
            calHist.signalHistory.Append(time, signal);
            // Clients read the channel's current signal (GetCurrentSignal) as its latest sample.
            currentSignals[indexChannel].Set(signal, time);

            // An active gain calibration receives the raw voltage rather than the processed power.
            IntegralUtoPCalibrator utopCal
                = calibrator as IntegralUtoPCalibrator;
            if (utopCal != null)
            {
                utopCal.InputURawDiff(indexChannel, time, uReadout);
            }

            // An active raw dynamics calibration also receives the raw voltage, with the double
            // time.
            RawDynamicsCalibrator rawDynCal
                = calibrator as RawDynamicsCalibrator;
            if (rawDynCal != null)
            {
                rawDynCal.OnRaw(tick, indexChannel, uReadout);
            }

            // A calibration queued while another was running starts from here once the running one
            // has finished, because PollQueues first clears a finished calibrator and isBusy.
            PollQueues();
        }

        /// <summary>
        /// Derives side A and side B power from the uBReadout and uDiffReadout voltages, with the
        /// same AD offset and uToP for both. Only the side histories are written.
        /// </summary>
        private void ReportNonDiffReadout(int indexChannel, AbsTime time,
            double uBReadout, double uDiffReadout)
        {
            HistorySet calHist = this.GetHistorySet(indexChannel);

            CalorimeterData cd = calDatas[indexChannel];
            AdParameters adParams = cd.adParameters;
            double rawPB, rawPDiff;
            lock (adParams.SyncRoot)
            {
                rawPB = (uBReadout - adParams.Offset) * adParams.UToP;
                rawPDiff = (uDiffReadout - adParams.Offset) * adParams.UToP;
            }

            // Side A is the difference plus side B; for example, B 0.004 W and difference 0.001 W
            // give A 0.005 W.
            double rawPA = rawPDiff + rawPB;
            calHist.rawPSideAHistory.Append(time, rawPA);
            calHist.rawPSideBHistory.Append(time, rawPB);
        }

        /// <summary>
        /// Converts a thermistor divider voltage to a temperature. The thermistor is taken to sit
        /// below a 10 kOhm resistor fed from 2.5 V, so its current is (2.5 - u) / 10000 and its
        /// resistance is u divided by that current. For example, u 1.25 V gives 0.000125 A and
        /// 10000 Ohm, which NtcConverter turns into a temperature. A u of exactly 2.5 gives a
        /// current of 0 and an infinite resistance.
        /// </summary>
        private double ConvertUNtc10kToT(double uNtc)
        {
            double vCc = 2.5;
            double r = 10000;

            double iCc = (vCc - uNtc) / r;
            double ohm = uNtc / iCc;
            double t = ntcConverter.NTCToT(ohm);
            return t;
        }

        /// <summary>
        /// Interprets the roving sensor by the cached location. HeatsinkTop fills the heatsink top
        /// history, and Room fills the raw and filtered room histories. Any other location drops
        /// the sample.
        /// </summary>
        private void ReportRovingSensorReadout(AbsTime time, double uNtc)
        {
            switch(this.m_cachedRovingSensorLocation)
            { 
                case RovingSensorLocation.HeatsinkTop:
                    double tTop = ConvertUNtc10kToT(uNtc);
                    heatsinkTopTemperatureHistory.Append(time, tTop);
                    break;

                case RovingSensorLocation.Room:
                    {
                        double t = this.ConvertUNtc10kToT(uNtc);
                        rawRoomTemperatureHistory.Append(time, t);

                        // Fed only on the Room path, so the room filter is not updated while the
                        // sensor sits elsewhere.
                        double tFiltered = m_roomTempFilter.FilterAbsolute(t, time);
                        roomTemperatureHistory.Append(time, tFiltered);
                        break;
                    }
            }
        }

        /// <summary>
        /// The bottom sensor has a fixed channel and always goes to its own history.
        /// </summary>
        private void ReportHeatsinkBottomTemperatureReadout(AbsTime time, double uNtc)
        {
            double tBottom = ConvertUNtc10kToT(uNtc);
            heatsinkBottomTemperatureHistory.Append(time, tBottom);
        }
        
        /// <summary>
        /// Stores the voltage as measured; GetApproximateCurrentAmpouleHeaterOutput averages this
        /// history.
        /// </summary>
        private void ReportRefResistorReadout(AbsTime time, double uRefResistor)
        {
            heaterRefResistorVoltageHistory.Append(time, uRefResistor);
        }

        private NtcConverter ntcConverter = new NtcConverter(10000);

        /// <summary>
        /// Asks the first container device, cast to the thermostat implementation, for its
        /// calibrated heater voltage. With no container, or when the lookup throws
        /// DataSetException, it returns the fixed fallback 23.125.
        /// </summary>
        public double GetCalibratedVoltage()
        {
            try
            {
                Device[] thermostats = ServerSideDevice.GetContainerDevices(this);
                if (thermostats.Length > 0)
                {
                    TAMAirThermostatDeviceImpl thermostat = thermostats[0] as TAMAirThermostatDeviceImpl;
                    return thermostat.GetCalibratedVoltage();
                }
            }
            catch (DataSetException)
            {
                // No calibration data available. Use fallback value.
            }
            return 23.125;
        }

        /// <summary>
        /// Same lookup as GetCalibratedVoltage for the reference resistance, with 25.0 as the
        /// fallback.
        /// </summary>
        public double GetCalibratedResistance()
        {
            try
            {
                Device[] thermostats = ServerSideDevice.GetContainerDevices(this);
                if (thermostats.Length > 0)
                {
                    TAMAirThermostatDeviceImpl thermostat = thermostats[0] as TAMAirThermostatDeviceImpl;
                    return thermostat.GetCalibratedResistance();
                }
            }
            catch (DataSetException)
            {
                // No calibration data avaliable. Use fallback value.
            }
            return 25.0;
        }

        /// <summary>
        /// Writes only when this device's dataset already holds a defined uHeaters value.
        /// Otherwise, or on DataSetException, nothing changes.
        /// </summary>
        public void SetCalibratedVoltage(double uHeaters)
        {
            try
            {
                if (this.TAMAirData.HasDefinedFloat("persistentData.publicData.hwCalibrationData.uHeaters"))
                {
                    this.TAMAirData.setFloat("persistentData.publicData.hwCalibrationData.uHeaters", uHeaters);
                }
            }
            catch (DataSetException)
            {
            }
        }

        /// <summary>
        /// Same rule as SetCalibratedVoltage, applied to rRef.
        /// </summary>
        public void SetCalibratedResistance(double rRef)
        {
            try
            {
                if (this.TAMAirData.HasDefinedFloat("persistentData.publicData.hwCalibrationData.rRef"))
                {
                    this.TAMAirData.setFloat("persistentData.publicData.hwCalibrationData.rRef", rRef);
                }
            }
            catch (DataSetException)
            {
            }
        }

        /// <summary>
        /// Moves the heater voltage and reference resistance stored in this device's persisted data
        /// to the thermostat. It does nothing when no container device exists or when either value
        /// is missing. It writes only the values that differ from the thermostat's, and then saves
        /// both devices' settings. A DataSetException ends it and skips the remaining steps.
        /// </summary>
        public void TransferOldVoltageAndResistanceCalibrationValuesToThermostat()
        {
            var oldVoltage = 0.0;
            var oldResistance = 0.0;
            double currentVoltage = 0.0f;
            double currentResistance = 0.0f;

            DataSet globalTamAirData = this.TAMAirData;
            TAMAirThermostatDeviceImpl thermostat = null;
            try
            {
                Device[] thermostats = ServerSideDevice.GetContainerDevices(this);
                if (thermostats == null || thermostats.Length == 0)
                {
                    return;
                }
                // The first container is taken to be the thermostat.
                thermostat = thermostats[0] as TAMAirThermostatDeviceImpl;

                // Check for previous calibration of heater voltage
                if (globalTamAirData.HasFloat("persistentData.publicData.hwCalibrationData.uHeaters") &&
                    globalTamAirData.HasFloat("persistentData.publicData.hwCalibrationData.rRef"))
                {
                    // Store old voltage values
                    currentVoltage = thermostat.GetCalibratedVoltage();
                    // Current thermostat values are read first, so the writes below happen only
                    // for values that differ.
                    currentResistance = thermostat.GetCalibratedResistance();
                    oldVoltage = globalTamAirData.getRawFloat("persistentData.publicData.hwCalibrationData.uHeaters");
                    oldResistance = globalTamAirData.getRawFloat("persistentData.publicData.hwCalibrationData.rRef");

                    // The server's own transfer runs in the internal session, so the thermostat's
                    // rights check on these setters does not refuse it at startup.
                    using (SessionTracker.BeginInternalSession())
                    {
                        // Exact comparison, so any difference triggers a write.
                        if (currentVoltage != oldVoltage)
                        {
                            thermostat.SetCalibratedVoltage(oldVoltage);   // Transfer to connected thermostat
                        }
                        if (currentResistance != oldResistance)
                        {
                            thermostat.SetCalibratedResistance(oldResistance);  // Transfer to connected thermostat
                        }
                    }

                    // Ensure saving of new settings to prevent accidental reversion back
                    this.SaveSettingsNow(); // Save TAMAir settings
                    thermostat.SaveSettingsNow(); // Save Thermostat settings

                    // Waits half a second after saving before returning to the constructor.
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (DataSetException)
            {
            }
        }

        /// <summary>
        /// Overwrites the stored values only when both already exist, then saves. A device without
        /// earlier values keeps none.
        /// </summary>
        public void TransferNewVoltageAndResistanceCalibrationValuesToCalorimeter(double uHeaters, double rRef)
        {
            try
            {
                // Check for previous calibration of heater voltage
                if (this.TAMAirData.HasFloat("persistentData.publicData.hwCalibrationData.uHeaters") &&
                    this.TAMAirData.HasFloat("persistentData.publicData.hwCalibrationData.rRef"))
                {
                    this.TAMAirData.setFloat("persistentData.publicData.hwCalibrationData.uHeaters", uHeaters);
                    this.TAMAirData.setFloat("persistentData.publicData.hwCalibrationData.rRef", rRef);
                    this.SaveSettingsNow();  // Save TAMAir settings
                }
            }
            catch (DataSetException)
            {
            }
        }

        /// <summary>
        /// Runs on the worker thread with the values captured when the offset was set, and reports
        /// the change to the device implementation.
        /// </summary>
        void DelayedOffsetSet(object source, System.EventArgs e)
        {
            OffsetSetEventArgs args = (OffsetSetEventArgs)e;
            deviceImpl.ReportOffsetSet(args.indexCalorimeter, args.absTime, args.newOffset, args.oldOffset);
        }

        /// <summary>
        /// Sets the channel's offset either absolutely or relative to the current one; old 0.5 W
        /// with relative +0.1, for example, gives 0.6 W. A NaN result is an error while the old
        /// offset is a number, but when the old offset is NaN too, the offset is reset to 0. Any
        /// exception goes to ActionFailure, so a failure always ends in a throw.
        /// </summary>
        void DoSetOffset(int indexCalorimeter, double offset, bool relative)
        {
            try
            {
                if (indexCalorimeter < 0 || indexCalorimeter >= NumCalorimeters)
                {
                    throw new System.ArgumentException("Illegal calorimeter index - " + indexCalorimeter);
                }

                CalorimeterData calData = calDatas[indexCalorimeter];
                LinTransformData linTransform = calData.linTransform;

                double oldOffset = linTransform.Offset;
                double newOffset = relative ? (oldOffset + offset) : offset;
                if (double.IsNaN(newOffset))
                {
                    if (!double.IsNaN(oldOffset))
                    {
                        throw new StdMath.CalculationFailedException();
                    }
                    else
                    {
                        newOffset = 0;
                    }
                }
                // The property setter updates the cached value and the persisted dataset together.
                linTransform.Offset = newOffset;

                // The report is posted with this time, so it carries the moment of the change even
                // though it runs later on the worker.
                AbsTime absTime = AbsTime.Now;
                workPostponer.PostJob(new System.EventHandler(DelayedOffsetSet), new OffsetSetEventArgs(indexCalorimeter, absTime, newOffset, oldOffset));

                HistorySet hist = this.GetHistorySet(indexCalorimeter);
                // Samples after this point use the new offset; the signal history is broken here.
                hist.signalHistory.Break();
            }
            catch (System.Exception e)
            {
                this.ActionFailure(indexCalorimeter, "Failed to *really* set offset", e);
            }
        }

        /// <summary>
        /// Reads the persisted setting directly. The setter accepts only defined enum values, and
        /// the change handler registered in Subscribe then updates the copy that
        /// ReportRovingSensorReadout uses.
        /// </summary>
        internal RovingSensorLocation RovingSensorLocation
        {
            get
            {
                return (RovingSensorLocation)base.PersistentData.getRawInteger("publicData.rovingSensorLocation");
            }

            set
            {
                try
                {
                    if (!Enum.IsDefined(typeof(RovingSensorLocation), value))
                        throw new System.ArgumentException("Illegal enum");

                    base.PersistentData.setInteger("publicData.rovingSensorLocation", (int)value);
                    this.ActionSuccess(string.Format("Set roving sensor location to {0}", value));
                }
                catch (Exception e)
                {
                    this.ActionFailure("Failed to set roving sensor location.", e);
                }
            }
        }

        /// <summary>
        /// Watches the settings vector. For a change to an integer value, it finds the calorimeter
        /// whose measurementTypeValue is that value and refreshes that channel's cached type; other
        /// changes are ignored.
        /// </summary>
        class SettingsListener : ValueSubscriberAdapter
        {
            private readonly TAMAirServerDevice m_owner;

            internal SettingsListener(TAMAirServerDevice owner)
            {
                m_owner = owner;
            }

            public override void valueChanged(GaltaVan.DataSets.Value value, ValueChange change, AbsTime time)
            {
                int nChannels = m_owner.NumCalorimeters;

                if (value is IntegerValue)
                {
                    for (int i = 0; i < nChannels; ++i)
                    {
                        CalorimeterData calData = m_owner.calDatas[i];
                        // Compared with ==, and the search stops at the first matching channel.
                        if (calData != null && calData.measurementTypeValue == value)
                        {
                            this.m_owner.UpdateMeasurementType(i);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the cached measurementType that ReportDifferentialReadout reads on every
        /// sample. If Get yields null, the old type is kept.
        /// </summary>
        private void UpdateMeasurementType(int indexCalorimeter)
        {
            CalorimeterData calData = calDatas[indexCalorimeter];
            if (calData == null)
                return;

            // abort if conversion failes
            CInteger measSelection = calData.measurementTypeValue.Get();
            if (measSelection == null)
                return;

            calData.measurementType = (MeasurementType)measSelection.intValue();
            // State of the device is unchanged, call "view changed" for this channel only...

            this.UpdateUIAssembly(indexCalorimeter);
        }

        /// <summary>
        /// A channel without runtime state reports Power.
        /// </summary>
        internal MeasurementType GetMeasurementType(int indexCalorimeter)
        {
            CalorimeterData calData = calDatas[indexCalorimeter];
            if (calData == null)
                return MeasurementType.Power;

            return calData.measurementType;
        }

        internal void SetMeasurementType(int indexCalorimeter, MeasurementType measurementType)
        {
            try
            {
                CalorimeterData calData = calDatas[indexCalorimeter];
                if (calData == null)
                    return;

                // setting measurementTypeValue will eventually get this.measurementType 
                // and the device state updated
                calData.measurementTypeValue.Set((int)measurementType);
                this.ActionSuccess(indexCalorimeter, string.Format("Measurement type set to {0}", measurementType));
            }
            catch (Exception e)
            {
                this.ActionFailure(indexCalorimeter, "Failed to set measurement type.", e);
            }
        }

        /// <summary>
        /// Adds audit logging around DoSetOffset. A failure has already been logged inside
        /// DoSetOffset and arrives here as DeviceActionException, which ActionFailure logs again
        /// under this message and throws wrapped.
        /// </summary>
        internal void SetOffset(int index, double offset, bool relative)
        {
            try
            {
                this.DoSetOffset(index, offset, relative);
                string fmt = relative ?
                    "Offset changed with {0} W, relative to previous offset." :
                    "Offset changed to {0} W";
                this.ActionSuccess(index, string.Format(fmt, offset));
            }
            catch (Exception e)
            {
                this.ActionFailure(index, "Failed to set offset.", e);
            }
        }

        /// <summary>
        /// Sets each listed channel's offset so that its corrected power averages zero over [from,
        /// to] of the filtered raw history. For example, an average of 0.002 W with gain 1.05 gives
        /// offset 0.0021 W, and 0.002 * 1.05 - 0.0021 = 0. A channel whose average cannot be
        /// computed is skipped. A failure in SetOffset throws and leaves the remaining channels
        /// untouched.
        /// </summary>
        internal void CalculateAndSetOffset(int[] indices, double from, double to)
        {
            for (int hej = 0; hej < indices.Length; hej++)
            {
                int index = indices[hej];

                TableValue history = histories[index].filteredRawPHistory.History;
                Integrator integrator = new Integrator(history, "heatFlow", "time");
                try
                {
                    double average = integrator.calculateAverage(from, to);
                    double newOffset = average;
                    CalorimeterData calData = calDatas[index];
                    double gain = calData.linTransform.Gain;
                    // The offset is applied after the gain in ReportDifferentialReadout, so the
                    // raw average is scaled by the gain first.
                    double newOffsetW = newOffset * gain;
                    this.SetOffset(index, newOffsetW, false);
                }
                catch (StdMath.CalculationFailedException)
                {
                    // Ignore this one.
                }
            }
        }

        internal void DefineGain(int index, double measuredSignal, double output, UserId idUser,
            AbsTime timeCalibration, double temperature)
        {
            try
            {
                this.ActionSuccess(index, string.Format("New gain defined at output {0} W, measured signal was {1} W", output, measuredSignal));
            }
            catch (Exception e)
            {
                this.ActionFailure(index, "Failed to define gain.", e);
            }
        }

        internal void DefineGain(int index, double measuredSignal, double output, UserId idUser)
        {
            AbsTime time = AbsTime.Now;
            this.DefineGain(index, measuredSignal, output, idUser, time, System.Double.NaN);
        }

        /// <summary>
        /// Writes gain, offset and calibration metadata together under the transform's lock, so
        /// ReportDifferentialReadout never pairs a new gain with an old offset. A NaN temperature
        /// is stored as null, and Guid.Empty user or result ids as null strings. The index is not
        /// checked here; DoSetGain and DefineGainRaw check it before calling.
        /// </summary>
        internal void SetLinTransformDataset(int indexCalorimeter,
            double newOffset, double newGain,
            UserId idUser, System.Guid guidResults,
            AbsTime timeCalibration, double temperature)
        {
            CalorimeterData cdata = calDatas[indexCalorimeter];
            LinTransformData linTransform = cdata.linTransform;


            lock (linTransform.SyncRoot)
            {
                linTransform.Gain = newGain;
                linTransform.Offset = newOffset;
                DataSet linTransformDs = linTransform.DataSet;
                linTransformDs.SetTime("timeLastCalibration", timeCalibration);
                if (!System.Double.IsNaN(temperature))
                {
                    linTransformDs.setFloat("temperatureLastCalibration", temperature);
                }
                else
                {
                    linTransformDs.setFloat("temperatureLastCalibration", null);
                }
                linTransformDs.setString("guidUserLastCalibration", GuidToString(idUser.ToGuid()));
                linTransformDs.setString("guidResultsLastCalibration", GuidToString(guidResults));
            }
        }

        /// <summary>
        /// Changes the gain and keeps the current offset; no results id is recorded, and the
        /// temperature is stored as null.
        /// </summary>
        void DoSetGain(int indexCalorimeter, double newGain, UserId idUser, AbsTime timeCalibration)
        {
            try
            {
                if (indexCalorimeter < 0 || indexCalorimeter >= NumCalorimeters)
                {
                    throw new System.ArgumentException("Illegal index");
                }

                CalorimeterData cdata = calDatas[indexCalorimeter];
                LinTransformData linTransform = cdata.linTransform;

                double offset = linTransform.Offset;

                double temperature = double.NaN;
                this.SetLinTransformDataset(indexCalorimeter, offset, newGain,
                    idUser, Guid.Empty, timeCalibration, temperature);
                this.ActionSuccess(indexCalorimeter, string.Format("Set gain to {0}", newGain));
            }
            catch (Exception e)
            {
                this.ActionFailure(indexCalorimeter, String.Format("Failed to set gain"), e);
            }
        }

        /// <summary>
        /// Passes AbsTime.Undefined as the calibration time.
        /// </summary>
        internal void SetGain(int indexCalorimeter, double newGain, UserId idUser)
        {
            DoSetGain(indexCalorimeter, newGain, idUser, AbsTime.Undefined);
        }

        /// <summary>
        /// Computes a gain that maps the measured raw signal to the known output, while keeping the
        /// zero point fixed in raw units. With offset -0.1 W and gain 1, rawOffset is -0.1. A
        /// measured 0.9 and output 2 then give newGain 2 / (0.9 + 0.1) = 2 and newOffset -0.2. If
        /// the result is NaN, a valid old pair is kept; an invalid one is reset to gain 1 and
        /// offset 0.
        /// </summary>
        internal void DefineGainRaw(int indexCalorimeter, double measuredRawSignal, double output,
            UserId idUser, AbsTime timeCalibration, double temperature)
        {
            try
            {
                if (indexCalorimeter < 0 || indexCalorimeter >= NumCalorimeters)
                {
                    throw new System.ArgumentException("Illegal index");
                }

                CalorimeterData cdata = calDatas[indexCalorimeter];
                LinTransformData linTransform = cdata.linTransform;

                // Signal, Raw signal and calibration signal are all positive numbers (above zero).
                // Offset is a negative number (below zero).

                double offset = linTransform.Offset;
                double gain = linTransform.Gain;

                // The offset expressed in raw units, i.e. before the gain is applied.
                double rawOffset = offset / gain;
                double newGain = output / (measuredRawSignal - rawOffset);
                double newOffset = rawOffset * newGain;

                if (double.IsNaN(newGain) || double.IsNaN(newOffset))
                {
                    if (!double.IsNaN(gain) && !double.IsNaN(offset))
                    {
                        return;
                    }
                    else
                    {
                        newGain = 1;
                        newOffset = 0;
                    }
                }

                this.SetLinTransformDataset(indexCalorimeter, newOffset, newGain,
                    idUser, Guid.Empty, timeCalibration, temperature);
                this.ActionSuccess(indexCalorimeter, string.Format("Set gain to {0} and offset to {1}W. measured: {2}W, output: {3}W", newGain, newOffset, measuredRawSignal, output));
            }
            catch (Exception e)
            {
                this.ActionFailure(indexCalorimeter, String.Format("Failed to set gain"), e);
            }
        }

        /// <summary>
        /// outputs[i] is the known output for indices[i], and each channel's filtered raw average
        /// over [from, to] is its measured value. Channels whose average fails are skipped. Other
        /// failures go to ActionFailure, which throws and stops the loop.
        /// </summary>
        internal void CalculateAndDefineGain(int[] indices, double from, double to,
            double[] outputs, UserId idUser)
        {
            // One calibration time is shared by all channels of this call.
            AbsTime timeCalibration = AbsTime.Now;

            for (int i = 0; i < indices.Length; ++i)
            {
                int index = indices[i];

                HistorySet hist = this.GetHistorySet(index);
                TableValue history = hist.filteredRawPHistory.History;
                Integrator integrator = new Integrator(history, "heatFlow", "time");
                try
                {
                    double average = integrator.calculateAverage(from, to);
                    this.DefineGainRaw(index, average, outputs[i], idUser, timeCalibration, double.NaN);
                    this.ActionSuccess(index, string.Format("New gain defined at output {0} W, calculated signal was {1} W", outputs[i], average));
                }
                catch (StdMath.CalculationFailedException)
                {
                    // Ignore this one.
                }
                catch (Exception e)
                {
                    this.ActionFailure(index, "Failed to calculate and define gain.", e);
                }
            }
        }

        /// <summary>
        /// Changes only the running corrector, not the persisted dynamic-correction data, so the
        /// next UpdateDynamicModel restores the stored constants.
        /// </summary>
        internal void SneakSetDynamicModel(int indexCalorimeter, double tau1PlusTau2, double tau1MulTau2)
        {
            CalorimeterData cdata = calDatas[indexCalorimeter];
            if (cdata != null)
            {
                cdata.dynamicCorrector.setConstants(tau1PlusTau2, tau1MulTau2);
            }
        }

        /// <summary>
        /// Loads the differentiator time constant and the two model constants from the persisted
        /// dynamic-correction data into the channel's corrector. This happens under a read lock, so
        /// a concurrent SetDynamicModel write is not read half done.
        /// </summary>
        internal void UpdateDynamicModel(int indexCalorimeter)
        {
            CalorimeterData cdata = calDatas[indexCalorimeter];
            if (cdata == null)
                return;

            DataSet hwData = this.GetHardwareDataset(indexCalorimeter);
            DataSet dynamicData = hwData.getDataSet("dynamicCorrection");
            AcquiredLock l = dynamicData.Lock(LockType.READ);
            try
            {
                // The cast holds because CalorimeterData builds every corrector with an
                // RCDifferentiator.
                double diffTc = dynamicData.getRawFloat("diffTimeConstant");
                ((RCDifferentiator)cdata.dynamicCorrector.Differentiator).setTimeConstant(diffTc);
                double tau1PlusTau2 = dynamicData.getRawFloat("tau1PlusTau2");
                double tau1MulTau2 = dynamicData.getRawFloat("tau1MulTau2");
                cdata.dynamicCorrector.setConstants(tau1PlusTau2, tau1MulTau2);
            }
            finally
            {
                if (l != null)
                    l.Dispose();
            }
        }

        /// <summary>
        /// Persists the model and its calibration metadata under a write lock, then loads it into
        /// the running corrector through UpdateDynamicModel after the write lock has been released.
        /// </summary>
        internal void SetDynamicModel(int indexCalorimeter, double tau1PlusTau2, double tau1MulTau2,
                 UserId idUser, System.Guid guidResults, AbsTime time, DoubleEx temperature)
        {
            try
            {
                DataSet hardwareData = GetHardwareDataset(indexCalorimeter);
                DataSet dynamicData = hardwareData.getDataSet("dynamicCorrection");
                using (AcquiredLock l = dynamicData.Lock(LockType.WRITE))
                {
                    dynamicData.setFloat("tau1PlusTau2", tau1PlusTau2);
                    dynamicData.setFloat("tau1MulTau2", tau1MulTau2);
                    dynamicData.setString("guidUserLastCalibration", GuidToString(idUser.ToGuid()));
                    dynamicData.setString("guidResultsLastCalibration", GuidToString(guidResults));
                    dynamicData.SetTime("timeLastCalibration", time);
                    dynamicData.setFloat("temperatureLastCalibration", temperature);
                }

                this.UpdateDynamicModel(indexCalorimeter);

                this.ActionSuccess(indexCalorimeter, string.Format("Dynamic model was set. tau1PlusTau2: {0}, tau1MulTau2: {1}", tau1PlusTau2, tau1MulTau2));
            }
            catch (Exception e)
            {
                this.ActionFailure(indexCalorimeter, string.Format("Failed to set dynamic model."), e);
            }
        }

        // ==========================
        // Additional hardware control
        //

        private void TransmitDigitalOuts()
        {
            // Computes the output word from isHeating and outputOverrides under SyncRoot and
            // writes it for all four output channels. isHeating adds only BitAmpouleAHeatersAll,
            // and OutputOverrideBits strips BitHeatsinkHeater, so the heatsink heater bit is never
            // set in the written value.
            HRDLDigitalIoChannel ch;
            using (TrackedMonitorLock l = this.SyncRoot.Lock())
            {
                ch = HRDLDigitalIoChannel.None;
                if (isHeating)
                    ch |= BitAmpouleAHeatersAll;

                ch |= outputOverrides;

                // This is the lock the poller holds around each readout, so an output write never
                // interleaves with a collection.
                lock (hrdlInterface)
                {
                    hrdlInterface.SetDigitalIOChannel(
                        HRDLDigitalIoChannel.DigitalIOChannel1 |
                        HRDLDigitalIoChannel.DigitalIOChannel2 |
                        HRDLDigitalIoChannel.DigitalIOChannel3 |
                        HRDLDigitalIoChannel.DigitalIOChannel4, ch, HRDLDigitalIoChannel.None);
                }
            }
        }

        /// <summary>
        /// The setter rejects values outside 0..6 with ArgumentException. The poller applies a new
        /// range at its next pass through TrigFetchSettings.
        /// </summary>
        internal HRDLRange DefaultCalorimeterRange
        {
            get
            {
                return (HRDLRange)TAMAirData.getRawInteger("persistentData.publicData.defaultCalorimeterRange");
            }

            set
            {
                if (!IsValidRange(value))
                {
                    throw new ArgumentException("Given value is not a valid range");
                }
                TAMAirData.setInteger("persistentData.publicData.defaultCalorimeterRange", (int)value);
                poller.TrigFetchSettings();
            }
        }

        /// <summary>
        /// Valid ranges are the enum values 0 to 6 inclusive.
        /// </summary>
        private static bool IsValidRange(HRDLRange range)
        {
            return (int)range >= 0 && (int)range <= 6;
        }

        /// <summary>
        /// Averages the heatsink top history over the last windowWidth of absolute time. That
        /// history grows only while the roving sensor is at HeatsinkTop.
        /// </summary>
        internal double SampleAverageTemperature(double windowWidth)
        {
            TableValue heatsinkHistory = this.heatsinkTopTemperatureHistory.History;
            Integrator heatsinkIntegrator = new Integrator(heatsinkHistory, "temperature", "time");

            double intervalEnd = AbsTime.GetDoubleAbsoluteTime();
            double heatsinkTemp = heatsinkIntegrator.calculateAverage(intervalEnd - windowWidth, intervalEnd);
            return heatsinkTemp;
        }

        internal AdParameters GetADParameters(int indexChannel)
        {
            return calDatas[indexChannel].adParameters;
        }

        /// <summary>
        /// Offset and factor change together under the parameter lock, so a sample in
        /// ReportDifferentialReadout sees either both old or both new values. The calibration time
        /// and temperature, with NaN stored as null, go to the adData dataset afterwards, outside
        /// that lock.
        /// </summary>
        internal void SetADParameters(int indexChannel, double uOffset, double uToP,
            AbsTime timeCalibration, double temperature)
        {
            AdParameters ap = this.GetADParameters(indexChannel);
            lock (ap.SyncRoot)
            {
                ap.Offset = uOffset;
                ap.UToP = uToP;
            }

            DataSet cals = GetHardwareDataset(indexChannel);
            DataSet adDataSet = cals.getDataSet("adData");
            adDataSet.SetTime("timeLastCalibration", timeCalibration);
            if (!System.Double.IsNaN(temperature))
            {
                adDataSet.setFloat("temperatureLastCalibration", temperature);
            }
            else
            {
                adDataSet.setFloat("temperatureLastCalibration", null);
            }
        }

        /// <summary>
        /// Caches a channel's AD offset and uToP from its adData dataset. The setters write the
        /// cache and the dataset together. SyncRoot is the object itself, so a caller locking it
        /// for a two-value read or write also excludes the property accessors. Update re-reads both
        /// values from the dataset.
        /// </summary>
        internal class AdParameters
        {
            private DataSet adDataSet;
            private double uToP;
            private double offset;

            internal AdParameters(DataSet adDataSet)
            {
                this.adDataSet = adDataSet;
                this.Update();
            }

            internal System.Object SyncRoot
            {
                get { return this; }
            }

            internal void Update()
            {
                this.uToP = adDataSet.getRawFloat("uToP");
                this.offset = adDataSet.getRawFloat("offset");
            }

            public double Offset
            {
                get
                {
                    lock (this.SyncRoot)
                    {
                        return this.offset;
                    }
                }

                set
                {
                    lock (this.SyncRoot)
                    {
                        this.offset = value;
                        adDataSet.setFloat("offset", value);
                    }
                }
            }

            public double UToP
            {
                get
                {
                    lock (this.SyncRoot)
                    {
                        return this.uToP;
                    }
                }

                set
                {
                    lock (this.SyncRoot)
                    {
                        this.uToP = value;
                        adDataSet.setFloat("uToP", value);
                    }
                }
            }
        }

        /// <summary>
        /// Works like AdParameters for a channel's gain and offset in linTransformData. DataSet
        /// exposes the underlying dataset, so SetLinTransformDataset can write the calibration
        /// metadata under the same lock.
        /// </summary>
        private class LinTransformData
        {
            DataSet linTransformDataSet;
            private double heatflowGain;
            private double offset;

            internal LinTransformData(DataSet linTransformDataSet)
            {
                this.linTransformDataSet = linTransformDataSet;
                this.Update();
            }

            internal System.Object SyncRoot
            {
                get { return this; }
            }

            internal DataSet DataSet
            {
                get { return linTransformDataSet; }
            }

            internal void Update()
            {
                this.heatflowGain = linTransformDataSet.getRawFloat("gain");
                this.offset = linTransformDataSet.getRawFloat("offset");
            }

            internal double Gain
            {
                get
                {
                    lock (this.SyncRoot)
                    {
                        return this.heatflowGain;
                    }
                }

                set
                {
                    lock (this.SyncRoot)
                    {
                        this.heatflowGain = value;
                        linTransformDataSet.setFloat("gain", value);
                    }
                }
            }

            internal double Offset
            {
                get
                {
                    lock (this.SyncRoot)
                    {
                        return this.offset;
                    }
                }

                set
                {
                    lock (this.SyncRoot)
                    {
                        this.offset = value;
                        linTransformDataSet.setFloat("offset", value);
                    }
                }
            }
        }

        /// <summary>
        /// Per-calorimeter runtime state. The filters start with the default time constants, which
        /// UpdateTimeConstant then overwrites from the persisted correction data.
        /// </summary>
        private class CalorimeterData
        {
            internal AdParameters adParameters;
            internal LinTransformData linTransform;
            internal ICalibrator calibrator;
            internal IntegerValue measSelectionValue;
            internal IntegerValue measurementTypeValue;
            internal MeasurementType measurementType;

            internal StateMonitor stateMonitor;

            internal RCFilter heatflowFilter = new RCFilter(DefaultHeatFlowFilterTimeConstant);

            /// <summary>
            /// The differentiator must stay an RCDifferentiator, because UpdateDynamicModel casts
            /// to it.
            /// </summary>
            internal DynamicCorrector dynamicCorrector
                = new DynamicCorrector(new RCDifferentiator(2), 70, 0);

            internal TwinRCFilter dynCorrFilter
                = new TwinRCFilter(DefaultDynCorrFilterTimeConstant);
        }

        /// <summary>
        /// Drops a calibrator that has finished, clears isBusy and refreshes the UI flags. The
        /// refresh runs after the lock is released.
        /// </summary>
        private void CheckCalibratorProgress()
        {
            bool fireChange = false;
            using (TrackedMonitorLock l = this.SyncRoot.Lock())
            {
                if (calibrator != null && !calibrator.IsActive)
                {
                    calibrator = null;
                    isBusy = false;
                    fireChange = true;
                }
            }
            if (fireChange)
                this.UpdateUIAssemblies();
        }

        /// <summary>
        /// A finished calibrator is cleared before the field is returned, so a caller sees null
        /// rather than an inactive calibrator.
        /// </summary>
        private ICalibrator CurrCalibrator
        {
            get
            {
                using (TrackedMonitorLock l = this.SyncRoot.Lock())
                {
                    this.CheckCalibratorProgress();
                }

                return this.calibrator;
            }
        }

        /// <summary>
        /// Starts at most one queued batch per call, and only while isBusy is false. Queues are
        /// served in a fixed order: system gain, tweak gain, quick dynamics, then full dynamics,
        /// and the whole queue of the chosen kind is taken at once. For example, with channels 1
        /// and 3 queued for tweak gain and 0 for quick dynamics, one call starts a tweak gain
        /// calibration of 1 and 3, and the dynamics run waits until that has finished.
        /// </summary>
        private void PollQueues(CalibrationLog calibrationLog)
        {
            this.CheckCalibratorProgress();

            int[] gainCalChannelsSys = null;
            int[] gainCalChannelsTweak = null;
            int[] dynCalChannelsQuick = null;
            int[] dynCalChannelsFull = null;
            using (TrackedMonitorLock l = this.SyncRoot.Lock())
            {
                if (this.isBusy)
                    return;

                if (this.queuedChannelsGainCalibrationSys.Count > 0)
                {
                    // isBusy is set under the lock before the calibrator starts, so a concurrent
                    // PollQueues call cannot pick another batch in between.
                    this.isBusy = true;
                    gainCalChannelsSys = this.queuedChannelsGainCalibrationSys.ToArray();
                    this.queuedChannelsGainCalibrationSys.Clear();
                }
                else if (this.queuedChannelsGainCalibrationTweak.Count > 0)
                {
                    this.isBusy = true;
                    gainCalChannelsTweak = this.queuedChannelsGainCalibrationTweak.ToArray();
                    this.queuedChannelsGainCalibrationTweak.Clear();
                }
                else if (this.queuedChannelsDynCorrCalibrationQuick.Count > 0)
                {
                    this.isBusy = true;
                    dynCalChannelsQuick = this.queuedChannelsDynCorrCalibrationQuick.ToArray();
                    this.queuedChannelsDynCorrCalibrationQuick.Clear();
                }
                else if (this.queuedChannelsDynCorrCalibrationFull.Count > 0)
                {
                    this.isBusy = true;
                    dynCalChannelsFull = this.queuedChannelsDynCorrCalibrationFull.ToArray();
                    this.queuedChannelsDynCorrCalibrationFull.Clear();
                }
            }

            if (gainCalChannelsSys != null || gainCalChannelsTweak != null)
            {
                int[] indexChannels;
                bool tweak;
                if (gainCalChannelsSys != null)
                {
                    indexChannels = gainCalChannelsSys;
                    tweak = false;
                }
                else
                {
                    indexChannels = gainCalChannelsTweak;
                    tweak = true;
                }

                // Queued runs are not user-interactive and carry an empty user id.
                bool userInteractive = false;
                CalibrationLog effectiveCalLog = calibrationLog == null ? null : calibrationLog;
                UserId idUser = UserId.Empty;
                IntegralUtoPCalibrator calibrator
                    = new IntegralUtoPCalibrator(this, indexChannels, userInteractive, idUser, effectiveCalLog);
                this.calibrator = calibrator;
                // Started outside SyncRoot, after the field already points at the new calibrator.
                calibrator.Start(tweak);
                this.UpdateUIAssemblies();
            }
            else if (dynCalChannelsFull != null || dynCalChannelsQuick != null)
            {
                int[] indexChannels;
                bool timeConstantsOnly;
                if (dynCalChannelsFull != null)
                {
                    indexChannels = dynCalChannelsFull;
                    timeConstantsOnly = false;
                }
                else
                {
                    indexChannels = dynCalChannelsQuick;
                    timeConstantsOnly = true;
                }

                CalibrationLog effectiveCalLog = calibrationLog == null ? null : calibrationLog;
                UserId idUser = UserId.Empty;
                RawDynamicsCalibrator calibrator
                    = new RawDynamicsCalibrator(this, indexChannels, idUser, effectiveCalLog);
                this.calibrator = calibrator;
                calibrator.Start(timeConstantsOnly);
                this.UpdateUIAssemblies();
            }
        }

        /// <summary>
        /// Clears calibrator and isBusy in every case, and stops the old calibrator only if it is
        /// still active. It returns true when a running calibration was stopped. Queued channels
        /// stay queued.
        /// </summary>
        private bool DoStopCalibration()
        {
            ICalibrator currCalibrator;
            using (TrackedMonitorLock l = this.SyncRoot.Lock())
            {
                currCalibrator = calibrator;
                calibrator = null;
                isBusy = false;
            }
            if (currCalibrator != null && currCalibrator.IsActive)
            {
                currCalibrator.Stop();
                this.UpdateUIAssemblies();
                return true;
            }
            else
            {
                return false;
            }
        }

        private void PollQueues()
        {
            this.PollQueues(null);
        }

        /// <summary>
        /// Channels waiting for each calibration kind. They are guarded by SyncRoot and emptied by
        /// PollQueues when it starts them.
        /// </summary>
        List<int> queuedChannelsGainCalibrationTweak = new List<int>();
        List<int> queuedChannelsGainCalibrationSys = new List<int>();
        List<int> queuedChannelsDynCorrCalibrationQuick = new List<int>();
        List<int> queuedChannelsDynCorrCalibrationFull = new List<int>();

        /// <summary>
        /// Channels that the running gain calibration accepts through TryInclude join it directly.
        /// The rest are queued by kind, and PollQueues starts them now if the device is idle. For
        /// example, requesting 0, 2 and 5 while a running calibration accepts 2 queues 0 and 5.
        /// </summary>
        internal void StartGainCalibration(int[] indexChannels, bool tweak, UserId idUser,
            CalibrationLog calibrationLog)
        {
            try
            {
                List<int> channelList = new List<int>(indexChannels);

                IntegralUtoPCalibrator utoPCal
                    = this.CurrCalibrator as IntegralUtoPCalibrator;
                if (utoPCal != null)
                {
                    // Drop the channels that the running calibration can take over.
                    for (int i = 0; i < channelList.Count; /* nop */ )
                    {
                        int currChannel = channelList[i];
                        if (utoPCal.TryInclude(currChannel, tweak))
                        {
                            channelList.RemoveAt(i);
                        }
                        else
                        {
                            ++i;
                        }
                    }
                }

                using (TrackedMonitorLock l = this.SyncRoot.Lock())
                {
                    if (tweak)
                    {
                        this.queuedChannelsGainCalibrationTweak.AddRange(channelList);
                    }
                    else
                    {
                        this.queuedChannelsGainCalibrationSys.AddRange(channelList);
                    }
                }

                this.PollQueues(calibrationLog);

                this.ActionSuccess(string.Format("Gain calibration started. tweak:{0}", tweak));
            }
            catch (Exception e)
            {
                this.ActionFailure("Gain calibration failed to start", e);
            }
        }

        /// <summary>
        /// Stops the current calibrator of any kind, including a heater pulse, and logs whether one
        /// was running.
        /// </summary>
        internal void AbortGainCalibration()
        {
            try
            {
                bool wasAborted = this.DoStopCalibration();
                if (wasAborted)
                {
                    this.ActionSuccess("Gain calibration aborted.");
                }
                else
                {
                    this.ActionSuccess("Gain calibration already aborted");
                }
            }
            catch (Exception e)
            {
                this.ActionFailure("Failed to abort gain calibration", e);
            }
        }

        /// <summary>
        /// Follows the same scheme as StartGainCalibration for raw dynamics calibration, queueing
        /// by timeConstantsOnly.
        /// </summary>
        internal void StartRawDynamicsCalibration(int[] indexChannels, bool timeConstantsOnly, UserId idUser,
            CalibrationLog calibrationLog)
        {
            try
            {
                List<int> channelList = new List<int>(indexChannels);

                RawDynamicsCalibrator rawDynCal = this.CurrCalibrator as RawDynamicsCalibrator;
                if (rawDynCal != null)
                {
                    // Drop the channels that the running calibration can take over.
                    for (int i = 0; i < channelList.Count; /* nop */ )
                    {
                        int currChannel = channelList[i];
                        if (rawDynCal.TryInclude(currChannel, timeConstantsOnly))
                        {
                            channelList.RemoveAt(i);
                        }
                        else
                        {
                            ++i;
                        }
                    }
                }

                using (TrackedMonitorLock l = this.SyncRoot.Lock())
                {
                    if (timeConstantsOnly)
                    {
                        this.queuedChannelsDynCorrCalibrationQuick.AddRange(channelList);
                    }
                    else
                    {
                        this.queuedChannelsDynCorrCalibrationFull.AddRange(channelList);
                    }
                }

                this.PollQueues(calibrationLog);

                this.ActionSuccess(string.Format("Dynamic calibration started. tweak:{0}", timeConstantsOnly));
            }
            catch (Exception e)
            {
                this.ActionFailure("Dynamic calibration failed to start", e);
            }
        }

        /// <summary>
        /// Stops the current calibrator of any kind and logs whether one was running.
        /// </summary>
        internal void AbortRawDynamicsCalibration()
        {
            try
            {
                bool wasAborted = this.DoStopCalibration();
                if (wasAborted)
                {
                    this.ActionSuccess("Dynamics calibration aborted.");
                }
                else
                {
                    this.ActionSuccess("Dynamic calibration already aborted");
                }
            }
            catch (Exception e)
            {
                this.ActionFailure("Failed to abort dynamic calibration", e);
            }
        }

        /// <summary>
        /// Returns the current calibrator's approximate remaining duration, or 0 when none is
        /// active. The Max with 0 keeps the result from going negative.
        /// </summary>
        internal double GetRemainingDurationCalibration(int[] indices)
        {
            double ret = 0;
            ICalibrator cal = this.calibrator;
            if (cal != null && cal.IsActive)
            {
                double remain = cal.ApproxRemainingDuration;
                ret = System.Math.Max(remain, ret);
            }
            return ret;
        }

        /// <summary>
        /// If a heater pulse is already running, the new listener joins it and duration is ignored.
        /// Otherwise any running calibration is stopped and a new pulse of the given duration
        /// starts. The listener is wrapped so that completion is reported once, through the device
        /// implementation.
        /// </summary>
        internal void StartHeaterPulse(double duration, HeaterPulseCompletedListener completionListener)
        {
            this.CheckCalibratorProgress();
            HeaterPulseHandler heatPulse;
            using (TrackedMonitorLock l = this.SyncRoot.Lock())
            {
                heatPulse = this.calibrator as HeaterPulseHandler;
            }

            HeaterPulseCompleteReporter compReporter
                = new HeaterPulseCompleteReporter(this, completionListener);

            if (heatPulse != null)
            {
                heatPulse.AddCompletionListener(compReporter);
            }
            else
            {
                this.DoStopCalibration();
                HeaterPulseHandler newPulse = new HeaterPulseHandler(this);
                this.calibrator = newPulse;
                newPulse.AddCompletionListener(compReporter);
                newPulse.Start(duration);
            }
        }

        /// <summary>
        /// Stops the current calibrator, whatever its kind.
        /// </summary>
        internal void AbortHeaterPulse()
        {
            this.DoStopCalibration();
        }

        public static void Test()
        {
            HRDLInterface.Test2();
        }
    }

}
