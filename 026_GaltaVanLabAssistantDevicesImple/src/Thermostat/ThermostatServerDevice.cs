/*
 * Runs one thermostat device on the lab server by pairing a bath regulator RPC client, given at
 * construction, with a bath supervisor RPC client that arrives later through the remote device
 * manager. The constructor builds the thermostat's data set, its histories and delayed setters,
 * and a supervisor server, and then subscribes an RPC snooper. When a supervisor client with the
 * same device id connects, the startup sequence pushes the stored settings to the hardware and
 * registers the device with the device managers. Readings and callbacks feed the data set through
 * a sequential worker. A disconnect of either client stops the supervisor server and closes both
 * clients.
 */
#region ***  Using declarations  ***

using System;

using GaltaVan.LabAssistant.DevicesCommon;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.DataSets;
using GaltaVan.Com.Socket;
using GaltaVan.Com.Socket.Benchable;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.DevicesCommon;
using GaltaVan.LabAssistant.Server.Core;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.WatchDog;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using CondShutdown = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.CondShutdown;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
using TAM3BathRegulatorListener = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorListener;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;
using TAM3BathSupervisorListener = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathSupervisorListener;
using TAM3BathSupervisorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathSupervisorRPC;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Serves as the server-side thermostat and the bath seen by other devices: reads of
	/// temperature, target temperature and nudges are forwarded to the supervisor server, and
	/// temperature events are raised through TemperatureReport or the inflow reporter.
	/// </summary>
	public class ThermostatServerDevice : GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.RPCServerDevice, TemperatureReader, TemperatureReporter, TemperatureNudger, TargetTemperatureReader, IDeviceServer, IHeatsinkSetListener, IBath
	{
		#region  ***  Constructors  ***

		/// <summary>
		/// The order matters: the regulator RPC must be stored and the worker started before
		/// InitDataSet, which queries the regulator version and binds delayed setters to the
		/// worker.
		/// </summary>
		internal ThermostatServerDevice(int idDevice, TAM3BathRegulatorRPC bathRegulatorRPC) : base("TM0x2002", idDevice)
		{
			m_bathRegulatorRPC = bathRegulatorRPC;
			rpcSnooper = new RPCSnooper(this);

			workPostponer.Start(System.Threading.ThreadPriority.Normal, true, "Thermostat");
	
			// Starts with an empty object id; InitSecurity later replaces this logger with one
			// bound to the device's own ACO id.
			comLogger = new GaltaVan.LabAssistant.Security.AuditLogger("GaltaVan.LabAssistant.Server.Com", System.Guid.Empty, GaltaVan.LabAssistant.Security.ObjectIdType.None,
				GaltaVan.LabAssistant.Server.ServerAuditCategoryIds.Communication);
			InitDataSet();

			// Loggers are set up after the data set and before the device implementation, so
			// StandardLogger and AdvancedLogger exist when later code hands them on.
			InitLoggers();

			deviceImpl = new TAM3ThermostatDeviceImpl(this);
			inflowTemperatureReporter = new InflowTemperatureReporter(this);

			// Added and removed devices are checked against the contained-device list, so the
			// device implementation can report a change in its contained set.
			DeviceManager.Local.DeviceAdded.Add(new DeviceEventHandler(DeviceManager_DeviceAdded));
			DeviceManager.Local.DeviceRemoved.Add(new DeviceEventHandler(DeviceManager_DeviceRemoved));
			// From here on, clientConnected can fire, so the fields it reads must already be set.
			RemoteDeviceManager.addSubscriber(rpcSnooper);
			// Done last; supervisorServer stays null until this call, and InitSecurity and startup
			// both dereference it.
			CreateSupervisor();
		}
		#endregion

		#region ***  Methods  ***

		#region ***  Method InitSecurity  ***
		
		/// <summary>
		/// Must run after construction, because it hands the base class's loggers to the supervisor
		/// server created in CreateSupervisor.
		/// </summary>
		public override void InitSecurity(GaltaVan.LabAssistant.Security.AcoId deviceCategorySecurityId, string name, 
			int sortOrder, bool showChildren)
		{
			base.InitSecurity(deviceCategorySecurityId, name, sortOrder, showChildren);

			supervisorServer.InitLoggers(StandardLogger, AdvancedLogger);
			lock (SyncRoot)
			{
				// Swapped under SyncRoot so a reader of ComLogger sees either the placeholder
				// logger or the device-bound one.
				comLogger = new GaltaVan.LabAssistant.Security.AuditLogger("GaltaVan.LabAssistant.Server.Com", GetDeviceAcoId(null).ToGuid(), GaltaVan.LabAssistant.Security.ObjectIdType.Device, GaltaVan.LabAssistant.Server.ServerAuditCategoryIds.Communication);
			}
		}

		#endregion

		#endregion

		#region ***  Properties  ***
		/// <summary>
		/// Root set that holds the persistent, volatile and history sets under the names
		/// persistentData, volatileData and histories; paths such as
		/// "persistentData.publicData.finalTemperature" depend on those names.
		/// </summary>
		internal DataSet ThermostatData
		{
			get
			{
				return thermostatData;
			}
		}

		internal TAM3BathRegulatorRPC BathRegulatorRPC
		{
			get
			{
				return m_bathRegulatorRPC;
			}
		}

		internal TAM3BathSupervisorRPC SupervisorRPC
		{
			get
			{
				return m_supervisorRPC;
			}
		}

		internal BathSupervisorServer SupervisorServer
		{
			get
			{
				return supervisorServer;
			}
		}

		internal TAM3ThermostatDeviceImpl DeviceImpl
		{
			get
			{
				return deviceImpl;
			}
		}

		public Device Device
		{
			get
			{
				return DeviceImpl;
			}
		}

		internal IDetailedLogger ComLogger
		{
			get
			{
				return comLogger;
			}
		}

		/// <summary>
		/// Computed lazily: the first read fetches board revisions if startup has not done so yet,
		/// derives the gain from the post-detector revision, and keeps it while it is Valid, so
		/// later reads make no RPC call.
		/// </summary>
		internal double ApproxPostDetectorLowGain
		{
			get
			{
				if (!knowPostDetectorNanoRev)
				{
					FetchRevisionData();
				}
				if (!approxPostDetectorLowGain.Valid)
				{
					approxPostDetectorLowGain = BoardRevUtil.GetNanoApproxLowGain(postDetectorNanoRev);
				}
				return approxPostDetectorLowGain.Value;
			}
		}

		internal bool HasPostDetectorVeryLowGain
		{
			get
			{
				return hasPostDetectorVeryLowGain;
			}
		}

		/// <summary>
		/// Logs an advanced setting that was changed, with the details (such as a calibration's
		/// values) that the advanced log shows beside it.
		/// </summary>
		internal void AdvancedActionSuccess(string message, string detailsText)
		{
			AdvancedLogger.Info(message, detailsText);
		}
		#endregion

		#region ***  Overriden methods  ***

		protected override void ReportNameChanged(string name, string shortName)
		{
			DeviceImpl.ReportNameChanged(name, shortName);
		}

		protected override string getProductNameShort()
		{
			return "Thermostat";
		}

		/// <summary>
		/// The localized resource string is used as a format, with the host name put in its first
		/// placeholder.
		/// </summary>
		protected override string GetGenericName(string hostName)
		{
			string format = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("tam2ThermostatDeviceName");
			return string.Format(format, hostName);
		}

		/// <summary>
		/// Only the sequential worker is stopped; RPC clients and subscriptions are left as they
		/// are.
		/// </summary>
		public override void Terminate()
		{
			workPostponer.Stop();
		}
		#endregion

		#region  ***  Methods  ***

		/// <summary>
		/// Builds a name beside the device's non-volatile XML file. For key "Pt" the result is the
		/// folder, a backslash, the short file name, then "CalDataPt.bin".
		/// </summary>
		internal string getCalibrationDataFilename(string key)
		{
			string filename = GetFilename(ServerDevice.DeviceFileDataType.NonVolatile, ServerDevice.DeviceFileType.XMLFile);
			string path = FileUtilities.getFolderPathFromFilePath(filename);
			string shortName = FileUtilities.getFileNameFromFilePath(filename, true);
			return path + '\\' + shortName + "CalData" + key + ".bin";
		}

		/// <summary>
		/// Wraps a new timed history table in a DelayedAppender, so appends are queued on the
		/// worker and do not run on the caller's thread.
		/// </summary>
		private DelayedAppender addAdditionalHistory(GaltaVan.DataSets.DataSet histories, String tableName, String localizedTableName,
			String yValuesName, String localizedYValuesName, String unit)
		{
			return new DelayedAppender(workPostponer, DataSetUtil.addTimedHistory(histories, tableName, localizedTableName,
				yValuesName, localizedYValuesName, unit), yValuesName);
		}

		/// <summary>
		/// Needs HistoriesData to exist, so it runs only at the end of InitDataSet, after
		/// base.InitDataSet has created the history set.
		/// </summary>
		private void addHistories()
		{
			DataSet histories = HistoriesData;

			tempHistory = new DelayedAppender(workPostponer, DataSetUtil.addTimedHistory(histories,
				"temperature", "Temperature", "temperature", "Temperature", "°C", 0.000005), "temperature");

			filtPtTHistory = new DelayedAppender(workPostponer, DataSetUtil.addTimedHistory(histories,
				"filtPtT", "Filtered Pt temperature", "temperature", "Temperature", "°C"), "temperature");

			postDetectorRtADHistory = addAdditionalHistory(histories, "postDetectorRtAD", "Post Rt AD", "AD", null, null);
			postDetectorRtUHistory = addAdditionalHistory(histories, "postDetectorRtU", "Post Rt U", "U", "Voltage", "V");

			ptADHistory = addAdditionalHistory(histories, "ptAD", "Pt AD", "AD", null, null);

			fineHeatDAHistory = addAdditionalHistory(histories, "fineHeatDA", "Fine Heater DA", "DA", null, null);
			ptRawADHistory = addAdditionalHistory(histories, "ptRawAD", "Raw AD", "AD", null, null);
			ptRef1ADHistory = addAdditionalHistory(histories, "ptRef1AD", "Pt reference 1 AD", "AD", null, null);
			ptRef2ADHistory = addAdditionalHistory(histories, "ptRef2AD", "Pt reference 2 AD", "AD", null, null);
			ptTHistory = addAdditionalHistory(histories, "ptT", "Pt temperature", "temperature", "Temperature", "°C");
			peltierDAHistory = addAdditionalHistory(histories, "peltierDA", "Cooler DA", "DA", null, null);
			additionalHeaterDAHistory = addAdditionalHistory(histories, "additionalHeaterDA", "Additional heater DA", "DA", null, null);
			peltierFanDAHistory = addAdditionalHistory(histories, "peltierFanDA", "Peltier fan DA", "DA", null, null);

			peltierFan1RateHistory = addAdditionalHistory(histories, "peltierFan1Rate", "Peltier fan 1 rate", "rate", "Rate", "1/s");
			peltierFan2RateHistory = addAdditionalHistory(histories, "peltierFan2Rate", "Peltier fan 2 rate", "rate", "Rate", "1/s");
			postDetectorADTargetHistory = addAdditionalHistory(histories, "postDetectorADTarget", "Post AD Target", "AD", null, null);
			boxNtcADHistory = addAdditionalHistory(histories, "boxNtcAD", "Box NTC AD History", "AD", null, null);
			boxHeaterDAHistory = addAdditionalHistory(histories, "boxHeaterDA", "Box Heater DA History", "DA", null, null);
			rtTHistory = addAdditionalHistory(histories, "rtT", "Rt temperature", "temperature", "Temperature", "°C");
			bathAverageTemperatureHistory = addAdditionalHistory(histories, "bathTAverage", "Bath temperature", "temperature", "Temperature", "°C");
			estRtADHistory = addAdditionalHistory(histories, "estRtAD", "Estimated Rt AD", "AD", null, null);
			regDAHistory = addAdditionalHistory(histories, "regDA", "Regulation DA", "DA", "DA", "DA");
			simPostADHistory = addAdditionalHistory(histories, "simPostAD", "Simulated post AD", "AD", null, null);

			// Three auxiliary channels, named auxiliary1 to auxiliary3, each with its own history.
			auxHistories = new DelayedAppender[3];
			for (int i = 0; i < auxHistories.Length; ++i)
			{
				auxHistories[i] = addAdditionalHistory(histories, "auxiliary" + (i + 1), "auxiliary" + (i + 1), "AD", null, null);
			}

			cpuTempHistory = addAdditionalHistory(histories, "cpuTemperature", "CPU Temperature", "temperature", "Temperature", "°C");
			filtCpuTempHistory = addAdditionalHistory(histories, "filtCpuTemperature", "Filtered CPU Temperature", "temperature", "Temperature", "°C");            
			secondaryPtADHistory = addAdditionalHistory(histories, "secPtAD", "SecPt AD", "AD", null, null);
			secondaryPtTHistory = addAdditionalHistory(histories, "secPtTemperature", "Second Pt Temperature", "temperature", "Temperature", "°C");
			roomTHistory = addAdditionalHistory(histories, "roomTemperature", "Room Temperature", "temperature", "Temperature", "°C");
			pcbTHistory = addAdditionalHistory(histories, "pcbTemperature", "PCB Temperature", "temperature", "Temperature", "°C");
			rRefOvenTHistory = addAdditionalHistory(histories, "rRefOvenTemperature", "RRefOven Temperature", "temperature", "Temperature", "°C");
			m_uRoomPressureHistory = addAdditionalHistory(histories, "uRoomPressure", "Room pressure sensor voltage", "U", "Voltage", "V");
			m_roomPressureHistory = addAdditionalHistory(histories, "roomPressure", "Room pressure", "pressure", "Pressure", "bar");

			stdDevRtTemperatureHistory = addAdditionalHistory(histories, "stdDevRtT", "Standard deviation Rt temperature", "temperature", "Temperature", "K");
			stdDevBathAverageTemperatureHistory = addAdditionalHistory(histories, "stdDevBathT", "Standard deviation Bath temperature", "temperature", "Temperature", "K");
			rtUOffsetHistory = addAdditionalHistory(histories, "rtUOffset", "Rt U Offset", "U", "Voltage", "V");
			couplerTauHistory = addAdditionalHistory(histories, "couplerTau", "Coupler Tau", "Tau", "Timeconstant", "s");
			prethermostatTargetTemperatureHistory = addAdditionalHistory(histories,
				"preThTrgTemperature", "Prethermostat Target Temperature", "Temperature", "Temperature", "°C");
			prethermostatBathTemperatureHistory = addAdditionalHistory(histories,
				"preThTemperature", "Prethermostat Bath Temperature", "Temperature", "Temperature", "°C");
		}

		/// <summary>
		/// Any DataSetException is passed to Unexpected.exception; entries after the failing one
		/// are not created, and later path lookups on them fail.
		/// </summary>
		protected void InitDataSet()
		{
			try
			{
				// Creates the base persistent, volatile and history sets that are added below and
				// filled by the code that follows.
				base.InitDataSet(true);

				thermostatData = new DataSet("ThermostatData");
				thermostatData.addValue(base.PersistentData, "persistentData");
				thermostatData.addValue(base.VolatileData, "volatileData");
				thermostatData.addValue(base.HistoriesData, "histories");

				DataSet persistentData = base.PersistentData;
				DataSet volatileData = base.VolatileData;

				// Holds up to four contained device ids, all null by default; IsDeviceContained
				// scans the first numDevices of them.
				DataSet publicData_containedDevices = persistentData.addDataSet("publicData.containedDevices");
				publicData_containedDevices.addIntegerValue("numDevices", 4); //default is to contain all devices
				publicData_containedDevices.addStringValue("idDevice1", null);
				publicData_containedDevices.addStringValue("idDevice2", null);
				publicData_containedDevices.addStringValue("idDevice3", null);
				publicData_containedDevices.addStringValue("idDevice4", null);

				// The final temperature is persistent, so startupRPCs can restore it as the target
				// after a restart; 25.0 is used when nothing is stored.
				persistentData.addFloatValue("publicData.finalTemperature", 25.0);
				persistentData.addFloatValue("publicData.targetTemperature");

				// Persistent so that a scan still running when the server stopped is seen at the
				// next startup, where it is cleared and the current target is sampled.
				persistentData.addBooleanValue("publicData.isScanActive", false);
				DataSet tempScan = volatileData.addDataSet(null, "publicData.temperatureScan");
				tempScan.addFloatValue("start");
				tempScan.addFloatValue("end", 25.0);
				tempScan.addFloatValue("duration", 86400.0);
				tempScan.addFloatValue("speed", null, "°C/s", GaltaVan.Util.Prefix.NONE);

				DataSet activeTempScan = volatileData.addDataSet(null, "publicData.activeTemperatureScan");
				activeTempScan.addFloatValue("start");
				activeTempScan.addFloatValue("end");
				activeTempScan.addFloatValue("duration", null, "s", GaltaVan.Util.Prefix.NONE);
				activeTempScan.addFloatValue("speed", null, "°C/h", GaltaVan.Util.Prefix.NONE);
				activeTempScan.addFloatValue("timeLeft", null, "s", GaltaVan.Util.Prefix.NONE);

				// Cold, hot and slow regulation each get their own PID set; startupRPCs sends them
				// to the hardware through supervisorServer.sendPIDParameters.
				DataSet regulation = persistentData.addDataSet("publicData.regulation.post");

				DataSetUtil.addPIDParameters(regulation, "cold.PID", 1260.0, 294.0, 630.0);
				regulation.addFloatValue("cold.temperature", 25.0);
				DataSetUtil.addPIDParameters(regulation, "hot.PID", 1260.0, 294.0, 630.0);
				regulation.addFloatValue("hot.temperature", 100.0);
				regulation.addBooleanValue("hot.enable", false);
				DataSetUtil.addPIDParameters(regulation, "slow.PID", 1500.0, 350.0, 750.0);
				regulation.addBooleanValue("slow.enable", false);
				regulation.addFloatValue("slow.absRegP");

				DataSet platinumData = persistentData.addDataSet("publicData.platinum");
				DataSet autoCalibrationData = platinumData.addDataSet("autoCalibration");

				autoCalibrationData.addIntegerValue("nPTReports", 1);
				autoCalibrationData.addIntegerValue("nPTSamples", 50);
				autoCalibrationData.addIntegerValue("nRefSamples", 10);
				autoCalibrationData.addIntegerValue("switchDelay", 300);
				autoCalibrationData.addFloatValue("ratio", 0.1);
				autoCalibrationData.addBooleanValue("polynom", false);

				platinumData.addIntegerValue("calibrationPolynomDegree", 2);

				DataSet rangeCheckData = platinumData.addDataSet("rangeCheck");
				rangeCheckData.addBooleanValue("enableHardwareDefault", true);
				rangeCheckData.addBooleanValue("enableSoftwareDefault", true);
				rangeCheckData.addBooleanValue("enableSecondaryPtWatchdog", false);
				rangeCheckData.addBooleanValue("enableSecondaryPtDiscrepancyWatchdog", false);

				rangeCheckData.addFloatValue("lowTemperatureLimit", 13.0);
				rangeCheckData.addFloatValue("highTemperatureLimit", 152.0);
				rangeCheckData.addFloatValue("lowOverride", 13.0);
				rangeCheckData.addFloatValue("highOverride", 152.0);

				rangeCheckData.addBooleanValue("enableRefWatchdog", true);
				rangeCheckData.addBooleanValue("enableOverride", false);

				platinumData.addBooleanValue("enableIsothermalStdDevWatchdog", true);
				platinumData.addFloatValue("maxIsothermalStdDev", 0.002);
				platinumData.addTimeValue("timeLastADFailure");

				DataSet privatePlatinumData = persistentData.addDataSet("privateData.platinum");
				privatePlatinumData.addVector("calibrationPoints");

				persistentData.addBooleanValue("publicData.enableHardwareMonitor", false);
				persistentData.addBooleanValue("publicData.enableElectronicsTemperatureWatchdog", true);

				DataSet heatFlowCalibration = persistentData.addDataSet("privateData.heatflow");
				heatFlowCalibration.addVector("calibrationPoints");

				DataSet boxNtc = persistentData.addDataSet("publicData.boxNtcRegulation");
				DataSetUtil.addPIDParameters(boxNtc, "PID", 20.0, 1.0, 0.0);

				DataSet vacuumPump = persistentData.addDataSet("publicData.vacuumPump");
				vacuumPump.addBooleanValue("hasPump", false);

				//temperature calibration vector
				persistentData.addVector("privateData.temperatureCalibrationVector");

				persistentData.addIntegerValue("publicData.pumpMode", 3);

				DataSet roomPressureSensor = persistentData.addDataSet("publicData.roomPressureSensor");
				roomPressureSensor.addBooleanValue("hasSensor", false);
				roomPressureSensor.addFloatValue("uZeroBar", 0.0);
				roomPressureSensor.addFloatValue("uOneBar", 2.32);

				DataSet overflowPump = persistentData.addDataSet("publicData.overflowPump");
				overflowPump.addStringValue("overflowPumpType", "Low Capacity");

				// Low capacity
				overflowPump.addFloatValue("lowPwmCycleTime", 2.0);
				overflowPump.addIntegerValue("lowPwmMaxCountMultiplier", 50);
				overflowPump.addFloatValue("lowMinimumPumpOnTime", 0.1);
				overflowPump.addFloatValue("lowPumpVolumePerTime", 0.375);

				// High capacity
				overflowPump.addFloatValue("highPwmCycleTime", 2.0);
				overflowPump.addIntegerValue("highPwmMaxCountMultiplier", 50);
				overflowPump.addFloatValue("highMinimumPumpOnTime", 0.1);
				overflowPump.addFloatValue("highPumpVolumePerTime", 1.2);


				DataSet fineHeater = persistentData.addDataSet("publicData.fineHeater");
				fineHeater.addBooleanValue("isSignFlipped", false);

				DataSet prethermostat = persistentData.addDataSet("publicData.prethermostat");
				prethermostat.addBooleanValue("enableRegulation", false);
				DataSet harmonic = volatileData.addDataSet("publicData.harmonic");
				harmonic.addFloatValue("amplitude", null, "K", GaltaVan.Util.Prefix.NONE);
				harmonic.addFloatValue("period", null, "s", GaltaVan.Util.Prefix.NONE);

				//coupler
				DataSet coupler = persistentData.addDataSet("publicData.coupler");
				coupler.addFloatValue("tau", 3600.0, "s");

				//diff coupler
				DataSet diffCoupler = persistentData.addDataSet("publicData.diffCoupler");
				diffCoupler.addFloatValue("tau", 3600.0);

				DataSet stateData = volatileData.addDataSet("publicData.stateData");

				stateData.addBooleanValue("isCalibratingEstimator", false);
				stateData.addBooleanValue("isCalibratingTemperatureRange", false);
				stateData.addBooleanValue("isStable", false);
				stateData.addBooleanValue("isScanning", false);
				stateData.addBooleanValue("isStillScanning", false);
				stateData.addBooleanValue("isOverflowPumpActive", false);
				stateData.addBooleanValue("hasRegulationFailed", false);
				// Uses DelayedSetMethod.Latest, so each queued update writes the newest value.
				bathTemperature = new DelayedSetter(workPostponer, stateData.addFloatValue("bathTemperature"), DelayedSetMethod.Latest);

				DataSet fuseData = volatileData.addDataSet("publicData.fuseData");
				// Exactly six fuse setters, fuse1 to fuse6, matching the six fuse values in the
				// regulator's fuseData callback.
				fuseSetters = new DelayedSetter[6];

				for (int i = 0; i < 6; ++i)
				{
					fuseSetters[i] = new DelayedSetter(workPostponer, fuseData.addFloatValue("fuse" + (i + 1), 0.0), DelayedSetMethod.Latest);
				}

				DataSet fuseSettings = persistentData.addDataSet("publicData.fuseSettings");
				fuseSettings.addBooleanValue("enableFuseWatchdog", true);

				DataSet fanData = volatileData.addDataSet("publicData.fanData");
				// Eight fan setters, fan1 to fan8, matching the eight rates in fanRateData.
				fanSetters = new DelayedSetter[8];

				for (int i = 0; i < fanSetters.Length; i++)
				{
					fanSetters[i] = new DelayedSetter(workPostponer, fanData.addFloatValue("fan" + (i + 1)), DelayedSetMethod.Latest);
				}

				DataSet fanSettings = persistentData.addDataSet("publicData.fanSettings");

				bool supportsFanWatchDog = m_bathRegulatorRPC.getExtensiveRPCInfo().version >= 65568;

				fanSettings.addBooleanValue("enableFanWatchdog", supportsFanWatchDog && false);

				DataSet alarmData = volatileData.addDataSet("publicData.alarmData");
				m_overtempAlarmSetter = new DelayedBoolSetter(workPostponer, alarmData.addBooleanValue("overtemp"), DelayedSetMethod.Latest);
				m_leakageAlarmSetter = new DelayedBoolSetter(workPostponer, alarmData.addBooleanValue("leakage"), DelayedSetMethod.Latest);

				DataSet postDetectorDynamicParameters = volatileData.addDataSet("publicData.postDetectorDynPars");
				postDetectorSeebeckSetter = new DelayedSetter(workPostponer, postDetectorDynamicParameters.addFloatValue("seebeck", "V/K"), DelayedSetMethod.Latest);
				postDetectorTauSetter = new DelayedSetter(workPostponer, postDetectorDynamicParameters.addFloatValue("tau", "s"), DelayedSetMethod.Latest);
				postDetectorUOffsetSetter = new DelayedSetter(workPostponer, postDetectorDynamicParameters.addFloatValue("rtUOffset", "V"), DelayedSetMethod.Latest);

				DataSet prethermostatState = volatileData.addDataSet("publicData.prethermostatState");
				// Only the prethermostat bath temperature gets a delayed setter; the other
				// prethermostat state values are created here with their defaults.
				prethermostatBathTemperatureSetter = new DelayedSetter(workPostponer, prethermostatState.addFloatValue("bathTemperature", "°C"), DelayedSetMethod.Latest);
				prethermostatState.addFloatValue("targetTemperature", null, "°C", GaltaVan.Util.Prefix.NONE);
				prethermostatState.addBooleanValue("alarmCooling", false);
				prethermostatState.addBooleanValue("alarmMotorOverload", false);
				prethermostatState.addBooleanValue("alarmLiquidLevel", false);
				prethermostatState.addBooleanValue("alarmOverTemperature", false);
				prethermostatState.addBooleanValue("alarmMissing", false);
				prethermostatState.addBooleanValue("alarmOther", false);

				// Histories are added last, once every other entry exists.
				addHistories();
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Reads the regulator's shutdown condition ("cond") and restart flag ("rst"), both 0 when
		/// missing, and reports the cause of the last shutdown to SystemControl. Any exception is
		/// swallowed, so this never stops startup.
		/// </summary>
		private void HandleShutdownConditions()
		{
			try
			{
				string info = m_bathRegulatorRPC.readInternalData();

				CondShutdown condShutdown = (CondShutdown)DeviceUtil.parseInfoInt(info, "cond", 0);
				int restartCondition = DeviceUtil.parseInfoInt(info, "rst", 0);

				bool implementsResetRestartCondition = m_bathRegulatorRPC.implements("resetRestartCondition");

				if (condShutdown != CondShutdown.Clear)
				{
					// The cause is reported unless the firmware lacks resetRestartCondition and
					// rst is 0. Example: cond is PtMax and rst is 0. With the reset call the
					// upper-limit cause is reported; without it nothing is reported.
					bool noInternalCondition = true;
					if (!implementsResetRestartCondition && restartCondition == 0)
					{
						noInternalCondition = false;					
					}
					if (noInternalCondition)
					{
						// Only the comm watchdog and the two platinum limit conditions map to a
						// cause; any other non-clear value reports nothing.
						switch (condShutdown)
						{
							case CondShutdown.CommWatchdog:
								SystemControl.Current.ReportLastShutDownCause(GaltaVan.LabAssistant.WatchDog.ThermostatModuleFailure.ThermostatModuleCommWatchdogShutDown);
								break;
							case CondShutdown.PtMin:
								SystemControl.Current.ReportLastShutDownCause(GaltaVan.LabAssistant.WatchDog.ThermostatModuleFailure.ThermostatModuleLowerLimitCondition);
								break;
							case CondShutdown.PtMax:
								SystemControl.Current.ReportLastShutDownCause(GaltaVan.LabAssistant.WatchDog.ThermostatModuleFailure.ThermostatModuleUpperLimitCondition);
								break;
						}
					}

					// Clears the regulator's restart condition after it has been looked at,
					// whenever the firmware has the call.
					if (implementsResetRestartCondition)
					{
						m_bathRegulatorRPC.resetRestartCondition();
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reads the type info of the CPU, post-detector and platinum boards, but only the
		/// post-detector's "rev" entry is kept; setting the flag stops ApproxPostDetectorLowGain
		/// from reading again.
		/// </summary>
		private void FetchRevisionData()
		{
			m_bathRegulatorRPC.readType(BoardCPU);
			string boardInfo = m_bathRegulatorRPC.readType(BoardPostDetector);
			m_bathRegulatorRPC.readType(BoardPlatinum);

			postDetectorNanoRev = DeviceUtil.lookupInfoData(boardInfo, "rev");
			knowPostDetectorNanoRev = true;
		}

		/// <summary>
		/// Pushes the stored configuration to the regulator and supervisor once both clients exist.
		/// An RPCException or DataSetException outside the inner try blocks skips the remaining
		/// steps, yet the listeners below are still registered.
		/// </summary>
		private void startupRPCs()
		{
			try
			{
				FetchRevisionData();

				hasPostDetectorVeryLowGain = false;

				double finalTemperature = thermostatData.getRawFloat("persistentData.publicData.finalTemperature");

				bool isScanActive = thermostatData.getRawBoolean("persistentData.publicData.isScanActive");

				// A scan cannot resume across a restart: the flag is cleared and the current
				// target is sampled instead of restoring finalTemperature.
				if (isScanActive)
				{
					thermostatData.setBoolean("persistentData.publicData.isScanActive", false);
					supervisorServer.SampleTargetTemperature();
				}
				else
				{
					supervisorServer.DoSetTargetTemperature(finalTemperature, false, null);
				}

				supervisorServer.sendPIDParameters();

				supervisorServer.CalculateAndSetPtConstants();

				supervisorServer.DoSendPtData();

				supervisorServer.DoSetFuseSettings();

				supervisorServer.DoSetFanSettings();

				supervisorServer.DoSetHardwareMonitorSettings();

				supervisorServer.setPumpMode();

				supervisorServer.sendBoxNtcRegulationData();

				// The coupler time constant is read from the persistent set and sent to the
				// supervisor.
				DataSet coupler = thermostatData.getDataSet("persistentData.publicData.coupler");
				double tau = coupler.getRawFloat("tau");

				supervisorServer.setCouplerTau(tau);
					
				m_bathRegulatorRPC.enableRtDynamicsCalibration(true);
				m_bathRegulatorRPC.disableRegulationOverride();

				// Each of these optional calls has its own try, so a regulator that rejects one
				// with an RPCException still gets the calls that follow.
				try
				{
					m_bathRegulatorRPC.setOverflowPWM(0, 1);
				}
				catch (RPCException)
				{
				}

				try
				{
					m_bathRegulatorRPC.setPtMultiplexEnable(true);
				}
				catch (RPCException)
				{
				}

				// Sets the Peltier cooler to full output with the relay off, and then the
				// post-detector target to 0.0.
				m_bathRegulatorRPC.setPeltierCooler(1.0f, false);

				m_bathRegulatorRPC.setRegulationPostTarget(0.0);

				try
				{
					m_bathRegulatorRPC.setPostDetectorOffsetCompensation(0.5);
				}
				catch (RPCException)
				{
				}

				try
				{
					m_bathRegulatorRPC.setRegulationOffset(0.0f);
				}
				catch (RPCException)
				{
				}

				try
				{
					m_bathRegulatorRPC.setOutputInhibit(false);
				}
				catch (RPCException)
				{
				}

				try
				{
					m_bathRegulatorRPC.setPostRegulatorIntegralClamping(false);
				}
				catch (RPCException)
				{
				}

				try
				{
					// A mask of -1 sets all bits of the slave AD mask.
					m_bathRegulatorRPC.SetPtSlaveAdMask(-1);
				}
				catch (RPCException)
				{
				}

				//monitor post-detector and platinum AD failures 
				try
				{
					// A non-zero failure state on the post-detector or platinum AD board is logged
					// as an error; startup goes on either way.
					int postFailures = m_bathRegulatorRPC.GetADFailureState(BoardPostDetector);
					if (postFailures != 0)
					{
						AdvancedLogger.Error("Post-detector AD reports failure: " + postFailures);
					}

					int ptFailures = m_bathRegulatorRPC.GetADFailureState(BoardPlatinum);
					if (ptFailures != 0)
					{
						AdvancedLogger.Error("Platinum AD reports failure: " + ptFailures);
					}
				}
				catch (RPCException)
				{
				}

				// Run after the configuration is sent, so the restart condition is reset only once
				// the regulator has been set up.
				HandleShutdownConditions();

			}
			catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException e)
			{
				Unexpected.exception(e);
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}

			// Listeners are added outside the try, so callbacks are wired up even when part of the
			// configuration failed.
			supervisorListener = new SupervisorListener(this);
			m_supervisorRPC.addListener(supervisorListener);

			regulatorListener = new RegulatorListener();
			m_bathRegulatorRPC.addListener(regulatorListener);
		}

		/// <summary>
		/// Called once, from clientConnected, after both RPC clients are known; the device is
		/// registered with the managers only after the hardware has been configured and the
		/// supervisor server initialized.
		/// </summary>
		private void startup()
		{
			startupRPCs();
			supervisorServer.initialize();

			ServerDeviceManager.newDevice(this);
			DeviceManager.Local.AddDevice(deviceImpl);

			// Set before setContainedDevices, and checked by clientConnected and
			// clientDisconnected to decide whether to start or to report a lost device.
			isConnected = true;

			supervisorServer.setContainedDevices();
		}

		/// <summary>
		/// Compares against the first numDevices id entries under a read lock. With the defaults,
		/// numDevices is 4 and every id is null, so only a device whose IdDevice is null would
		/// match.
		/// </summary>
		private bool IsDeviceContained(GaltaVan.LabAssistant.Devices.Device device)
		{
			string idDevice = device.IdDevice;
			DataSet publicData_containedDevices = thermostatData.getDataSet("persistentData.publicData.containedDevices");

			using (AcquiredLock acquiredLock = publicData_containedDevices.Lock(LockType.READ))
			{
				int numIdDevice = publicData_containedDevices.getRawInteger("numDevices");
				for (int i = 0; i < numIdDevice; ++i)
				{
					String currentIdDevice = publicData_containedDevices.getString("idDevice" + (i + 1));
					if (string.Equals(currentIdDevice, idDevice))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Both handlers react only to devices on the contained list; other devices are ignored.
		/// </summary>
		internal void DeviceManager_DeviceAdded(object source, DeviceEventArgs e)
		{
			if (IsDeviceContained(e.Device))
			{
				DeviceImpl.ReportContainedDeviceSetChanged();
			}
		}

		internal void DeviceManager_DeviceRemoved(object source, DeviceEventArgs e)
		{
			if (IsDeviceContained(e.Device))
			{
				DeviceImpl.ReportContainedDeviceSetChanged();
			}
		}

		/// <summary>
		/// Reads info block 0 once per regulator client and caches it in the client's additional
		/// info under "info_0", so later reads make no RPC call.
		/// </summary>
		internal string BathRegulatorRPCInfo
		{
			get
			{
				if (m_bathRegulatorRPC.hasAdditionalInfo("info_0"))
				{
					return (string)m_bathRegulatorRPC.getAdditionalInfo("info_0");
				}
				string info = m_bathRegulatorRPC.readInfo(0);
				m_bathRegulatorRPC.setAdditionalInfo("info_0", info);
				return info;
			}
		}

		/// <summary>
		/// The serial number is parsed from the cached info block and then cached itself under
		/// "sn".
		/// </summary>
		internal IntEx UnitSN
		{
			get
			{
				if (m_bathRegulatorRPC.hasAdditionalInfo("sn"))
				{
					return (IntEx)m_bathRegulatorRPC.getAdditionalInfo("sn");
				}
				else
				{
					String info = BathRegulatorRPCInfo;
					IntEx sn = DeviceUtil.ParseSerialNo(info);
					m_bathRegulatorRPC.setAdditionalInfo("sn", sn);
					return sn;
				}
			}
		}

		/// <summary>
		/// Resolves the device id of a regulator or supervisor client, caching it on the client
		/// under "devId" or "idDevice". Any other client type gives -1, which clientConnected
		/// rejects because it needs an id above 0.
		/// </summary>
		internal static int getIdDevice(GaltaVan.LabAssistant.Devices.Com.Rpc.RPCClient rpcClient)
		{
			if (rpcClient is TAM3BathRegulatorRPC)
			{
				TAM3BathRegulatorRPC clientRPC = (TAM3BathRegulatorRPC)rpcClient;
				if (clientRPC.hasAdditionalInfo("devId"))
				{
					return ((CInteger)clientRPC.getAdditionalInfo("devId")).intValue();
				}
				else
				{
					string info = clientRPC.readInfo(0);
					int idDevice = DeviceUtil.parseIdDevice(info);
					clientRPC.setAdditionalInfo("devId", new CInteger(idDevice));
					return idDevice;
				}
			}
			else if (rpcClient is TAM3BathSupervisorRPC)
			{
				TAM3BathSupervisorRPC supervisorRPC = (TAM3BathSupervisorRPC)rpcClient;
				String idDevice;
				if (supervisorRPC.hasAdditionalInfo("idDevice"))
				{
					return DeviceUtil.getIdDeviceInt((string)supervisorRPC.getAdditionalInfo("idDevice"));
				}
				idDevice = supervisorRPC.GetIdDevice();
				supervisorRPC.setAdditionalInfo("idDevice", idDevice);
				return DeviceUtil.getIdDeviceInt(idDevice);
			}
			else
			{
				return -1;
			}
		}

		/// <summary>
		/// Watches remote clients to find the supervisor RPC that belongs to this thermostat and to
		/// tear down when either client goes away.
		/// </summary>
		private class RPCSnooper : RPCSubscriberAdapter
		{
			private ThermostatServerDevice owner;

			internal RPCSnooper(ThermostatServerDevice owner)
			{
				this.owner = owner;
			}

			public override void clientConnected(GaltaVan.LabAssistant.Devices.Com.RemoteDeviceComponent client)
			{
				// Because && binds tighter than ||, this returns when the device is already
				// connected or both RPC clients are already set; later connections are then
				// ignored.
				if (owner.isConnected || owner.m_bathRegulatorRPC != null && owner.m_supervisorRPC != null)
				{
					return;
				}
				try
				{
					bool startupCompleted = false;
					// The lock on the owner serializes concurrent connect events, so only one of
					// them can flip isStarted and run startup.
					lock (owner)
					{
						if (!(client is GaltaVan.LabAssistant.Devices.Com.Rpc.RPCClient))
						{
							return;
						}
						GaltaVan.LabAssistant.Devices.Com.Rpc.RPCClient rpcClient = (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCClient)client;

						if (rpcClient is TAM3BathSupervisorRPC)
						{
							int idDevice = ThermostatServerDevice.getIdDevice(rpcClient);

							// Accepts only a supervisor whose id matches this device's integer id;
							// supervisors of other thermostats are passed over.
							if (idDevice > 0 && idDevice == owner.IntIdDevice.Value)
							{
								if (client is TAM3BathSupervisorRPC)
								{
									owner.m_supervisorRPC = (TAM3BathSupervisorRPC)rpcClient;
								}

								bool isStarted = owner.m_bathRegulatorRPC != null
									&& owner.m_supervisorRPC != null;

								// isStarted makes startup run at most once, even if the matching
								// supervisor connects more than once.
								if (isStarted && !owner.isStarted)
								{
									startupCompleted = true;
									owner.isStarted = true;
								}
							}
						}
					}
					// startup runs outside the lock, so its RPC traffic does not block other
					// connect events; an RPCException from it is swallowed.
					if (startupCompleted)
					{
						owner.startup();
					}
				}
				catch (RPCException)
				{
					// Do nothing
				}
			}

			/// <summary>
			/// Acts only when the departing client is one of this device's two clients: it stops
			/// the supervisor server and closes both clients, because neither works alone.
			/// </summary>
			public override void clientDisconnected(GaltaVan.LabAssistant.Devices.Com.RemoteDeviceComponent client)
			{
				if (client == owner.m_bathRegulatorRPC ||
					client == owner.m_supervisorRPC)
				{
					owner.supervisorServer.stop();
					if (owner.m_bathRegulatorRPC != null)
					{
						owner.m_bathRegulatorRPC.close();
					}

					if (owner.m_supervisorRPC != null)
					{
						owner.m_supervisorRPC.close();
					}

					// Checking isConnected means lostDevice is reported once, and only for a
					// device that startup registered.
					if (owner.isConnected)
					{
						owner.isConnected = false;
						ServerDeviceManager.lostDevice(owner);
					}
				}
			}
		}

		/// <summary>
		/// Registered on the regulator RPC at the end of startupRPCs.
		/// </summary>
		private class RegulatorListener : TAM3BathRegulatorListener
		{
			internal RegulatorListener()
			{
			}

			public void setRegulationPostTargetCallback(double _time, double postDetectorTargetOffset)
			{
			}

			public void setPostDetectorRtGainCallback(double _time, bool hi, double gain, double adOffset)
			{
			}

			public void setPeltierCoolerCallback(double _time, float da, bool relayState)
			{
			}

			public void setPtAutoCalibrationCallback(double _time, int nPTReports, int nPTSamples, int nRefSamples, int switchDelay, double ratio, bool polynom)
			{
			}

			public void setPtMultiplexEnableCallback(double _time, bool enable)
			{
			}

			public void adFailure(double time, int board, bool reset, bool timeout)
			{
			}

			public void mainLoopRate(double rate)
			{
			}

			public void blackBoxData(double time, int fine, int pre, bool bathReady, bool preNotReady)
			{
			}

			public void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6)
			{
			}

			public void auxData(double time, int aux1, int aux2, int aux3, int aux4, int adCpuTemp)
			{
			}

			public void analogInData(double time, int ad0, int ad2, int ad3, int ad4)
			{
			}

			public void fanRateData(double time, int fanRate0, int fanRate1, int fanRate2, int fanRate3, int fanRate4, int fanRate5, int fanRate6, int fanRate7)
			{
			}

			public virtual void fanStateData(double time, int fanStateBits)
			{
			}

			public void tankTopAD(double time, int rtAD)
			{
			}

			public void boxHeaterDA(double time, int ntcAd, float output)
			{
			}

			public void preDetectorRtAd(double time, double ad)
			{
			}

			public void postDetectorRt(double time, double ad, double u)
			{
			}

			public void splitflowDetectorRtAd(double time, double ad)
			{
			}

			public void ptAd(double time, double ad, double rawAD)
			{
			}

			public void secondaryPtAd(double time, double ad1, double ad2, double ad3, double ad4)
			{
			}

			public void ptReference(double time, double ref1AD, double ref2AD)
			{
			}

			public void fineHeaterDA(double time, double da)
			{

			}

			public void onHeaterPulse(double timeStart, float daOutput, float actualDuration)
			{
			}

			public void ComErrorReport(int nStrayBytes, int nInterruptedPackets, int nDiscardedPackets,
				int nBad485Checksums, int nBadTransporterChecksums, int nMissedPackets)
			{
			}

			private double adToDouble(int intAd)
			{
				return intAd / (double)(1 << 24);
			}

			public void predetectorDynCalData(double _time,
											   int pre0, int split0, int heater0, int post0,
											   int pre1, int split1, int heater1, int post1,
											   int pre2, int split2, int heater2, int post2,
											   int pre3, int split3, int heater3, int post3,
											   int pre4, int split4, int heater4, int post4,
											   int pre5, int split5, int heater5, int post5,
											   int pre6, int split6, int heater6, int post6,
											   int pre7, int split7, int heater7, int post7)
			{
			}

			public void postDetectorDynCalData(double _time,
												int heater0, int post0,
												int heater1, int post1,
												int heater2, int post2,
												int heater3, int post3,
												int heater4, int post4,
												int heater5, int post5,
												int heater6, int post6,
												int heater7, int post7)
			{
			}

			public void onRegulationDAOffsetSet(double _time, float daOffset)
			{ }
		}

		/// <summary>
		/// Registered on the supervisor RPC at the end of startupRPCs; it keeps a reference to the
		/// owning device.
		/// </summary>
		private class SupervisorListener : TAM3BathSupervisorListener
		{
			private ThermostatServerDevice owner;

			internal SupervisorListener(ThermostatServerDevice owner)
			{
				this.owner = owner;
			}

			public void setTargetTemperatureCallback(double _time, double temperature)
			{
			}

			public void startLinearScanCallback(double _time, double temperature, double duration)
			{
			}

			public void startHarmonicOscillationCallback(double _time, double period, double amplitude)
			{
			}

			public void setOverflowPumpCallback(double _time, bool on)
			{
			}

			public void OnTargetTemperatureReached(double time, double temperature)
			{
			}

			public void OnScanStarted(double time, double startTemperature, double duration, double endTemperature)
			{
			}

			public void OnScanData(double time, double dTdt, double finalTemperature, double timeLeft)
			{
			}

			public void OnScanEnded(double time, double finalTemperature)
			{
			}

			public void OnScanAborted(double time)
			{
			}

			public void OnCpuTemp(double time, double cpuTemp, double filtCpuTemp)
			{
			}

			public void OnResetResults(double seebeck, double tau)
			{
			}

			public void OnFineHeaterRtAdOffset(double time, double adOffset)
			{
			}

			private double adToDouble(int intAd)
			{
				return intAd / (double)(1 << 24);
			}

			public void OnEstimatedPostDetectorAd(double _time, int estAd0, int estAd1, int estAd2, int estAd3,
				int estAd4, int estAd5, int estAd6, int estAd7)
			{
			}

			public void OnRegulationDa(double time,
									 float heat0, float heat1, float heat2, float heat3,
									 float heat4, float heat5, float heat6, float heat7)
			{
			}

			public void OnSimulatedPost(double _time, int estAd0, int estAd1, int estAd2, int estAd3, int estAd4,
				int estAd5, int estAd6, int estAd7)
			{
			}

			public void OnPreRtT(double time, double rtT)
			{
			}

			public void onRegulationFailure(double time)
			{
			}
		}

		/// <summary>
		/// Separate event source for the bath inflow temperature, so subscribers to the inflow and
		/// to the average temperature get different events.
		/// </summary>
		private class InflowTemperatureReporter : TemperatureReporter
		{
			private ThermostatServerDevice owner;

			internal InflowTemperatureReporter(ThermostatServerDevice owner)
			{
				this.owner = owner;
			}

			public event TemperatureEventHandler TemperatureReport;

			internal void ReportTemperature(AbsTime time, double temperature)
			{
				// The handler is copied to a local first, so an unsubscribe between the null check
				// and the call cannot cause a null invocation.
				TemperatureEventHandler temperatureReport = TemperatureReport;
				if (temperatureReport != null)
				{
					temperatureReport(time, temperature);
				}
			}
		}

		/// <summary>
		/// Answers from the supervisor server's bath measurer, not from the data set.
		/// </summary>
		public double readTemperature(AbsTime time)
		{
			return supervisorServer.BathMeasurer.getBathTemperature(time);
		}

		public event TemperatureEventHandler TemperatureReport;

		/// <summary>
		/// Converts the absolute time to the regulator's remote time base before asking the
		/// regulator model, because the model's timeline uses regulator time.
		/// </summary>
		public double ReadTargetTemperature(AbsTime absTime)
		{
			double remoteTime = m_bathRegulatorRPC.toRemoteTime(absTime);
			return supervisorServer.AbsoluteBathRegulator.GetTargetTemperature(remoteTime);
		}
		public double GetTargetTemperatureRate(AbsTime absTime)
		{
			double remoteTime = m_bathRegulatorRPC.toRemoteTime(absTime);
			return supervisorServer.AbsoluteBathRegulator.GetTargetTemperatureRate(remoteTime);
		}
		public void addPendingNudgeSequence(TemperatureNudgeSequence nudgeSequence)
		{
			supervisorServer.addPendingNudgeSequence(nudgeSequence);
		}

		public void removeNudgeSequence(TemperatureNudgeSequence nudgeSequence)
		{
			supervisorServer.removeNudgeSequence(nudgeSequence);
		}

		/// <summary>
		/// Returns the persisted final temperature rather than the live target, and NaN if the data
		/// set cannot be read.
		/// </summary>
		public double readTargetTemperature()
		{
			try
			{
				return thermostatData.getRawFloat("persistentData.publicData.finalTemperature");
			}
			catch (DataSetException)
			{
				return Double.NaN;
			}
		}

		/// <summary>
		/// A failed RPC is ignored, so the caller gets no sign that the target was not set.
		/// </summary>
		public void setTargetTemperature(double targetTemperature)
		{
			try
			{
				m_supervisorRPC.setTargetTemperature(targetTemperature);
			}
			catch (RPCException)
			{
			}
		}

		/// <summary>
		/// Heatsink registration is handled entirely by the supervisor server's heatsink regulator;
		/// the returned listener is the handle RemoveHeatsink needs.
		/// </summary>
		public IHeatsinkListener AddHeatsink(IHeatsink heatsink)
		{
			return SupervisorServer.HeatsinkRegulator.AddHeatsink(heatsink);
		}

		public void RemoveHeatsink(IHeatsinkListener heatsinkListener)
		{
			SupervisorServer.HeatsinkRegulator.RemoveHeatsink(heatsinkListener);
		}

		/// <summary>
		/// The device itself is the average temperature reporter, so subscribers attach to its
		/// TemperatureReport event, raised by ReportAverageTemperature.
		/// </summary>
		public TemperatureReporter BathAverageTemperatureReporter
		{
			get
			{
				return this;
			}
		}

		public TemperatureReporter BathInflowTemperatureReporter
		{
			get
			{
				return inflowTemperatureReporter;
			}
		}

		internal void ReportAverageTemperature(GaltaVan.Util.AbsTime time, double temperature)
		{
			TemperatureEventHandler temperatureReport = TemperatureReport;
			if (temperatureReport != null)
			{
				temperatureReport(time, temperature);
			}
		}

		internal void ReportInflowTemperature(GaltaVan.Util.AbsTime time, double temperature)
		{
			inflowTemperatureReporter.ReportTemperature(time, temperature);
		}

		/// <summary>
		/// Builds the transport for the supervisor server. One socket of the bottom female socket
		/// goes straight to the server; the other is wrapped in a managed multiplexer, which
		/// provides the sockets that startOpener uses.
		/// </summary>
		private void CreateSupervisor()
		{
			BottomFemaleSocket supervisorDevice = new BottomFemaleSocket("Thermostat SupervisorRPC");

			ReceiverSocket receiverSocket = supervisorDevice.getSocket(true);
			ReceiverSocket multiplexReceiver = supervisorDevice.getSocket(false);
			ManagedMultiplexerSocket multiplexer = new ManagedMultiplexerSocket(multiplexReceiver, 2, 10000, false);
			multiplexer.open(true);

			SocketProvider provider = new ManagedMultiplexedSocketProvider(multiplexer);

			// Created here, so supervisorServer is non-null for the rest of the device's life.
			supervisorServer =
				new BathSupervisorServer(this, receiverSocket);
			supervisorServer.startOpener(provider);
		}
		#endregion

		#region ***  Private and internal fields  ***
		/// <summary>
		/// Board indices passed to readType and GetADFailureState.
		/// </summary>
		private const int BoardCPU = 0;
		private const int BoardPostDetector = 2;
		private const int BoardPlatinum = 3;

		/// <summary>
		/// Given in the constructor and never replaced; the supervisor client below is filled in
		/// later by RPCSnooper.
		/// </summary>
		private readonly TAM3BathRegulatorRPC m_bathRegulatorRPC;
		internal TAM3BathSupervisorRPC m_supervisorRPC;

		internal BathSupervisorServer supervisorServer;

		/// <summary>
		/// Runs the delayed setters and appenders in order; started in the constructor and stopped
		/// in Terminate.
		/// </summary>
		private GaltaVan.Util.SequentialWorker workPostponer = new SequentialWorker();

		/// <summary>
		/// True between a successful startup and the next disconnect of either client.
		/// </summary>
		private bool isConnected;
		private RPCSnooper rpcSnooper;

		/// <summary>
		/// Set once under the owner lock when both clients are first known; it guards startup
		/// against running twice.
		/// </summary>
		private bool isStarted;

		private SupervisorListener supervisorListener;
		private RegulatorListener regulatorListener;

		private TAM3ThermostatDeviceImpl deviceImpl;

		private String postDetectorNanoRev;
		private bool knowPostDetectorNanoRev;

		private bool hasPostDetectorVeryLowGain;

		private InflowTemperatureReporter inflowTemperatureReporter;

		private GaltaVan.LabAssistant.Security.AuditLogger comLogger;

		/// <summary>
		/// Internal so the supervisor server and listeners can read and write the same settings
		/// tree by path.
		/// </summary>
		internal DataSet thermostatData;

		/// <summary>
		/// Each appender adds to its history table through the worker; the names match the table
		/// names given in addHistories.
		/// </summary>
		internal DelayedAppender tempHistory;
		internal DelayedAppender filtPtTHistory;
		internal DelayedAppender postDetectorRtADHistory;
		internal DelayedAppender postDetectorRtUHistory;
		internal DelayedAppender ptADHistory;
		internal DelayedAppender rtTHistory;
		internal DelayedAppender bathAverageTemperatureHistory;
		internal DelayedAppender fineHeatDAHistory;
		internal DelayedAppender ptRawADHistory;
		internal DelayedAppender ptRef1ADHistory;
		internal DelayedAppender ptRef2ADHistory;
		internal DelayedAppender peltierDAHistory;
		internal DelayedAppender additionalHeaterDAHistory;
		internal DelayedAppender peltierFanDAHistory;
		internal DelayedAppender peltierFan1RateHistory;
		internal DelayedAppender peltierFan2RateHistory;
		internal DelayedAppender postDetectorADTargetHistory;
		internal DelayedAppender boxNtcADHistory;
		internal DelayedAppender boxHeaterDAHistory;
		internal DelayedAppender ptTHistory;
		internal DelayedAppender estRtADHistory;
		internal DelayedAppender regDAHistory;
		internal DelayedAppender simPostADHistory;
		internal DelayedAppender[] auxHistories;
		internal DelayedAppender cpuTempHistory;
		internal DelayedAppender filtCpuTempHistory;
		internal DelayedAppender secondaryPtADHistory;
		internal DelayedAppender secondaryPtTHistory;
		internal DelayedAppender roomTHistory;
		internal DelayedAppender pcbTHistory;
		internal DelayedAppender rRefOvenTHistory;
		internal DelayedAppender m_uRoomPressureHistory;
		internal DelayedAppender m_roomPressureHistory;
		internal DelayedAppender stdDevRtTemperatureHistory;
		internal DelayedAppender stdDevBathAverageTemperatureHistory;
		internal DelayedAppender rtUOffsetHistory;
		internal DelayedAppender couplerTauHistory;
		internal DelayedAppender prethermostatTargetTemperatureHistory;
		internal DelayedAppender prethermostatBathTemperatureHistory;

		/// <summary>
		/// Indexed from zero, so fuseSetters[0] writes fuse1 and fanSetters[7] writes fan8.
		/// </summary>
		internal DelayedSetter[] fuseSetters;
		internal DelayedSetter[] fanSetters;
		internal DelayedBoolSetter m_overtempAlarmSetter;
		internal DelayedBoolSetter m_leakageAlarmSetter;
		internal DelayedSetter bathTemperature;
		internal DelayedSetter postDetectorSeebeckSetter;
		internal DelayedSetter postDetectorTauSetter;
		internal DelayedSetter postDetectorUOffsetSetter;
		internal DelayedSetter prethermostatBathTemperatureSetter;

		/// <summary>
		/// Cache for ApproxPostDetectorLowGain, filled on first read once it is not Valid.
		/// </summary>
		private DoubleEx approxPostDetectorLowGain;
		#endregion
	}
}
