/*
 * Runs one server-side multi-calorimeter device built from several hardware units, each reached
 * through its own unit RPC, plus one supervisor RPC. Each calorimeter channel is mapped to an (RPC
 * index, AD index) pair, and that mapping sizes and orders the persistent, volatile and history
 * datasets built during construction. After construction, RPCSnooper collects unit RPCs whose
 * serials match the configured ones and a supervisor RPC whose device id matches this one. Once
 * all unit slots and the supervisor are present, it runs Startup once, which initializes the
 * supervisor, configures the RPCs and registers the device with the device managers. The RPC
 * slots, the supervisor references and the started flag are shared between the connection
 * callbacks and the device, guarded by locking this instance.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

using GaltaVan.Com.Socket;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Diagnostics;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;

using GaltaVan.LabAssistant.Analysis;

using GaltaVan.LabAssistant.Security;

using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Server.Device;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
using MeasurementSelection = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiMeasurementSelection;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	public class MultiCalorimeterServerDevice : RPCServerDevice, TemperatureRangeCalibratee, IDeviceContainee
	{
		#region Static helper methods
		/// <summary>
		/// Returns an ascending copy of the input using a pairwise exchange sort, so the caller's
		/// array is never reordered. Example: [3,1,2] becomes [1,3,2] after the first swap, then
		/// [1,2,3] after 3 and 2 swap when i is 1.
		/// </summary>
		private static int[] SortIntArray(int[] intArray)
		{
			int[] sortedArray = (int[])intArray.Clone();

			// The i + 1 bound means empty and one-element arrays run no iterations and come back
			// as plain clones.
			for (int i = 0; i + 1 < sortedArray.Length; i++)
			{
				for (int j = i + 1; j < sortedArray.Length; j++)
				{
					if (sortedArray[i] > sortedArray[j])
					{
						// Swap
						int tmp = sortedArray[i];
						sortedArray[i] = sortedArray[j];
						sortedArray[j] = tmp;
					}
				}
			}

			return sortedArray;
		}

		/// <summary>
		/// Collects the distinct unit serials referenced by the configured hardware ids, in
		/// first-seen order, skipping entries without a value. It sorts them ascending only when
		/// asked. A serial's position in the result becomes that unit's RPC index. Example: serials
		/// 7, 3, 7 give [7,3], or [3,7] when sort is true.
		/// </summary>
		private static int[] ExtractSerials(MiniCalDeviceConfig deviceConfig, bool sort)
		{
			List<int> serialList = new List<int>();
			// Used only as a set, so each serial is added to the list once.
			Dictionary<int, bool> visitedSerials = new Dictionary<int, bool>();

			MiniCalHardwareIdList hardwareIdList = deviceConfig.IdList;

			for (int i = 0; i < hardwareIdList.Count; i++)
			{
				MiniCalHardwareId hardwareId = hardwareIdList[i];
				if (hardwareId.HasValue)
				{
					if (!visitedSerials.ContainsKey(hardwareId.UnitSN.Value))
					{
						serialList.Add(hardwareId.UnitSN.Value);
						visitedSerials.Add(hardwareId.UnitSN.Value, true);
					}
				}
			}

			int[] serials = serialList.ToArray();
			if (sort)
			{
				serials = SortIntArray(serials);
			}

			return serials;
		}
		#endregion

		#region Private members
		// Account for wierd bug when the fuse tripped
		private class SubscriberRemover
		{
			private MultiCalorimeterServerDevice owner;

			internal SubscriberRemover(MultiCalorimeterServerDevice owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Background body started once startup has been claimed. After 60 seconds it
			/// unsubscribes the owner's snooper, so later connection events no longer reach this
			/// device. An interrupt during the sleep ends it without unsubscribing.
			/// </summary>
			internal void run()
			{
				try
				{
					Thread.Sleep(60000); // wait for 60 seconds and then remove the rpcsnooper from the remotedevicemanager	

					RemoteDeviceManager.removeSubscriber(owner.m_rpcSnooper);
				}
				catch (ThreadInterruptedException)
				{ }
			}
		}

		/// <summary>
		/// The legacy single-RPC constructor uses this to map channels 0 to 11 onto ADs 0 to 11 of
		/// unit 0. It matches the twelve values passed to ADReadout.
		/// </summary>
		internal const int NumADsPerUnit = 12;

		private const int TIMEOUT_ADDITIONAL_DEVICES = 60; // timeout (in seconds) for additional devices - when these have timed out, the additional devices are removed from the device manager

		/// <summary>
		/// Null when the device was built from a single legacy RPC. ConfigType, MaxNumCalorimeters,
		/// GetCalorimeterHardwareId and GuessLegacySNOrder branch on that.
		/// </summary>
		private readonly MiniCalDeviceConfig m_deviceConfig;

		/// <summary>
		/// Serial per unit index, parallel to m_multicalorimeterRPCs. In legacy mode it holds a
		/// single null, which never equals a reported serial, so the snooper fills no slot there.
		/// </summary>
		private int?[] m_rpcSNs;

		/// <summary>
		/// Maps a unit serial to its unit index. Only the configuration constructor fills it. Its
		/// keys come from ExtractSerials, which removes duplicates, so Add cannot collide.
		/// </summary>
		private Dictionary<int, int> m_rpcIndexBySN = new Dictionary<int, int>();

		/// <summary>
		/// One entry per channel. A null entry marks a channel with no hardware assigned. Its
		/// length defines NumCalorimeters.
		/// </summary>
		private ADReference[] m_adReferences;
		/// <summary>
		/// Reverse lookup from an (RPC, AD) pair to a channel index. It is rebuilt by
		/// SetADReferenceArray, where the first channel listed for a pair wins.
		/// </summary>
		private Dictionary<ADReference, int> m_calorimeterIndexByADRef = new Dictionary<ADReference, int>();

		/// <summary>
		/// One slot per unit, null until that unit's RPC connects. Its length defines NumUnits
		/// whether or not the slots are filled.
		/// </summary>
		private TAM4MultiCalorimeterRPC[] m_multicalorimeterRPCs;
		private TAM4MultiCalorimeterSupervisorRPC m_supervisorRPC;
		private MultiCalorimeterSupervisorServer m_supervisorServer;

		/// <summary>
		/// Lazily creates one audit logger per channel, keyed by the device access-control id of
		/// the channel's decimal index string. The array is sized from NumCalorimeters when this
		/// object is built, so the AD references must already be set. An index outside that size
		/// throws from the array access.
		/// </summary>
		internal class AuditLoggers
		{
			private MultiCalorimeterServerDevice owner;
			private AuditLogger[] loggers;
			private string loggerType;
			private Guid categoryId;

			internal AuditLoggers(MultiCalorimeterServerDevice owner, string loggerType, Guid categoryId)
			{
				this.owner = owner;
				this.loggerType = loggerType;
				this.categoryId = categoryId;
				loggers = new AuditLogger[owner.NumCalorimeters];
			}

			/// <summary>
			/// Drops every cached logger, so the next indexer access builds a fresh one for that
			/// channel.
			/// </summary>
			internal void UpdateObjects()
			{
				for (int i = 0; i < loggers.Length; i++)
				{
					loggers[i] = null;
				}
			}

			internal AuditLogger this[int index]
			{
				get
				{
					AuditLogger logger = loggers[index];
					if (logger == null)
					{
						logger = new AuditLogger(loggerType, owner.GetDeviceAcoId(index.ToString()).ToGuid(),
							ObjectIdType.DeviceId, categoryId);
						loggers[index] = logger;
					}
					return logger;
				}
			}
		}

		private AuditLoggers securityLoggers;
		private AuditLoggers standardLoggers;
		private AuditLoggers advancedLoggers;

		/// <summary>
		/// Keeps one channel's isVacant flag equal to "none of the four busy flags is set". It is
		/// attached to the ValueChanged event of that channel's state dataset.
		/// </summary>
		private class StateMonitor
		{
			private MultiCalorimeterServerDevice owner;
			private int index;
			private DataSet calStateData;
			private BooleanValue isPerformingHeaterPulseVal;
			private BooleanValue isCalibratingGainVal;
			private BooleanValue isCalibratingRawDynVal;
			private BooleanValue isCalibratingHeaterGainVal;
			private BooleanValue isVacantVal;

			internal StateMonitor(MultiCalorimeterServerDevice owner, int index, DataSet calStateData)
			{
				this.owner = owner;
				this.index = index;
				this.calStateData = calStateData;
				isPerformingHeaterPulseVal = (BooleanValue)calStateData.getValue("isPerformingHeaterPulse");
				isCalibratingGainVal = (BooleanValue)calStateData.getValue("isCalibratingGain");
				isCalibratingRawDynVal = (BooleanValue)calStateData.getValue("isCalibratingRawDyn");
				isCalibratingHeaterGainVal = (BooleanValue)calStateData.getValue("isCalibratingHeaterGain");
				isVacantVal = (BooleanValue)calStateData.getValue("isVacant");
			}

			internal void StateChanged(object source, ValueChangedEventArgs e)
			{
				// Example: if only isCalibratingGain is true, isBusy is true and isVacant becomes
				// false. When all four are false, isVacant returns to true.
				bool isBusy = isPerformingHeaterPulseVal.GetRaw()
					|| isCalibratingGainVal.GetRaw()
					|| isCalibratingRawDynVal.GetRaw()
					|| isCalibratingHeaterGainVal.GetRaw();
				bool isVacant = !isBusy;

				// Writing only when the flag differs means that if the write raises ValueChanged
				// on the same dataset again, the nested call finds nothing to change and stops.
				if (isVacant != isVacantVal.GetRaw())
				{
					isVacantVal.Set(isVacant);
				}
			}
		}

		// Account for wierd bug when the fuse tripped
		private class RPCSnooper : RPCSubscriberAdapter
		{
			private readonly MultiCalorimeterServerDevice owner;

			internal RPCSnooper(MultiCalorimeterServerDevice owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Called for every remote component that connects. The unit and supervisor checks are
			/// not exclusive else branches, so one client is tested against both. Any client that
			/// matches nothing returns before the counting and startup logic.
			/// </summary>
			public override void clientConnected(RemoteDeviceComponent client)
			{
				// 1. If MCRPC [Done+ok], add its reference to mcRPC array
				//  1.1 If all MCRPCs present, open + start
				// 2. If Supervisor RPC, set supervisor and open + start

				try
				{
					// Carries the decision to start out of the lock, so the remover thread and the
					// lengthy Startup run without holding the owner's monitor.
					bool raceConditionRPCs = false;
					// Same monitor as CreateSupervisor's lock(this) and the isStarted reset below,
					// so slot filling, supervisor creation and the start claim are serialized.
					lock (owner)
					{
						if (!(client is RPCClient))
						{
							return;
						}

						RPCClient rpcClient = (RPCClient)client;
						bool matchesReferences = false;

						if (rpcClient is TAM4MultiCalorimeterSupervisorRPC)
						{
							TAM4MultiCalorimeterSupervisorRPC supervisorRPC = (TAM4MultiCalorimeterSupervisorRPC)rpcClient;
							string idDevice;
							// If the supervisor cannot report its id, the connection is ignored
							// rather than aborting the callback.
							try
							{
								idDevice = supervisorRPC.GetIdDevice();
							}
							catch (Exception)
							{
								// Fail
								return;
							}

							// A supervisor belonging to another device id is ignored. A later
							// matching supervisor simply overwrites the reference.
							if (idDevice != owner.IdDevice)
							{
								return;
							}

							owner.m_supervisorRPC = supervisorRPC;
							matchesReferences = true;
						}

						if (rpcClient is TAM4MultiCalorimeterRPC)
						{
							TAM4MultiCalorimeterRPC multiCalRPC = (TAM4MultiCalorimeterRPC)rpcClient;
							int? sn = MultiCalRPCManager.GetSerialNo(multiCalRPC);

							if (sn.HasValue)
							{
								// Fills each empty slot whose configured serial equals the
								// reported one. Serials in m_rpcSNs are distinct, so at most one
								// slot takes the RPC, and a reconnect for an already filled slot
								// is not stored.
								for (int i = 0; i < owner.NumUnits; i++)
								{
									if (owner.m_multicalorimeterRPCs[i] == null && owner.m_rpcSNs[i] == sn.Value)
									{
										owner.m_multicalorimeterRPCs[i] = multiCalRPC;

										matchesReferences = true;
									}
								}
							}
						}

						if (!matchesReferences)
						{
							return;
						}

						int numConnectedRPCs = owner.CountNumConnectedRPCs();
						int numUnits = owner.NumUnits;

						// Example: with three units, the third matching unit RPC makes the count
						// 3, and 3 >= 3 completes RPC setup.
						bool finishedRPCSetup = numConnectedRPCs >= numUnits;

						// The supervisor server is created as soon as all units are present, even
						// before the supervisor RPC arrives. CreateSupervisor re-enters the same
						// monitor, which C# allows on the owning thread.
						if (finishedRPCSetup && owner.m_supervisorServer == null)
						{
							owner.CreateSupervisor();
						}

						bool supervisorRPCSetup = owner.m_supervisorRPC != null && finishedRPCSetup;

						// Claiming isStarted inside the lock ensures only one connection event
						// proceeds to Startup, even if several complete the set concurrently.
						if (supervisorRPCSetup && !owner.isStarted)
						{
							owner.isStarted = true;
							raceConditionRPCs = true;
						}
					}

					if (raceConditionRPCs)
					{
						// The remover starts before Startup runs. It therefore takes the snooper
						// off the manager 60 seconds later whether or not this startup succeeds.
						SubscriberRemover remover = new SubscriberRemover(owner);
						ThreadEx removerThread = new ThreadEx(new ThreadStart(remover.run));
						removerThread.IsBackground = true;
						removerThread.Start();

						try
						{
							owner.Startup();
						}
						catch (RPCException e)
						{
							// Lets a later connection event try the startup again.
							lock (owner)
							{
								owner.isStarted = false;
							}
							Unexpected.exception(e);
						}
					}
				}
				catch (RPCException)
				{
				}
				catch (DataSetException e)
				{
					Unexpected.exception(e);
				}
			}
		}

		/// <summary>
		/// Listener whose callbacks all do nothing. StartupRPCs registers one shared instance with
		/// every connected unit RPC. fuseData is virtual, so a subclass can react to fuse readings.
		/// </summary>
		public class RegulatorListener : TAM4MultiCalorimeterListener
		{
			public void setDifferentialMeasurementCallback(double _time, int board, bool useDifferentialMeasurement)
			{
			}

			public void setCalibrationHeaterDACallback(double _time, int board, bool bHeater, int value)
			{
			}

			public void ADReadout(double time, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12)
			{
			}

			public void DifferentialADReadout(double time, int mask, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12)
			{
			}

			public void SeparateADReadout(double time, int board, int rawDiff, int rawA, int rawB)
			{
			}

			public virtual void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6, int fuse7, int cpuTemp)
			{
				// Do nothing
			}
		}
		#endregion

		#region Obsolete Members
		/// <summary>
		/// One-shot guard for CreateSupervisor. It is set before the server object exists, so a
		/// second caller does not start a second build while m_supervisorServer is still null.
		/// </summary>
		private bool isSupervisorCreated = false;
		/// <summary>
		/// Read and written only under the instance lock. Startup failure resets it so a later
		/// connection can retry.
		/// </summary>
		private bool isStarted = false;
	
		private WarningServerImpl m_warningServer;

		/// <summary>
		/// Root dataset holding the persistent, volatile and histories datasets under fixed names.
		/// Startup hands it to the supervisor's Initialize.
		/// </summary>
		internal DataSet multicalorimeterData = null;
		private DataSet[] volatileChannelDatas;
		private DataSet[] calorimeterDatas;

		/// <summary>
		/// Per-unit history appenders, indexed by RPC index and built in AddHistories.
		/// </summary>
		internal class UnitHistorySet
		{
			public DelayedAppender cpuTemperature;
			public DelayedAppender filteredCPUTemperature;
		}

		/// <summary>
		/// Per-channel history appenders, indexed by channel and built in AddHistories.
		/// </summary>
		internal class HistorySet
		{
			internal DelayedAppender signalHistory;
			internal DelayedAppender filteredCorrPHistory;
			internal DelayedAppender rawPHistory;
			internal DelayedAppender rawPSideAHistory;
			internal DelayedAppender rawPSideBHistory;
			internal DelayedAppender rawADHistory;
			internal DelayedAppender filteredRawPHistory;
			internal DelayedAppender filteredDynCorrHistory;
			internal DelayedAppender adAmpoulePressureHistory;
			internal DelayedAppender uAmpoulePressureHistory;
			internal DelayedAppender ampoulePressureHistory;
			internal DelayedAppender tempAmpouleAHistory;
			internal DelayedAppender tempAmpouleBHistory;
			internal DelayedAppender tempHeatsinkHistory;
		}

		internal DelayedAppender bathTemperatureHistory;
		
		/// <summary>
		/// Shared by every DelayedSetter and DelayedAppender here. Init starts it before
		/// InitDataSet creates them, and Terminate stops it.
		/// </summary>
		private SequentialWorker workPostponer = new SequentialWorker();

		// Unsorted signals set by [shared?] listeners
		internal DelayedSetter[] currentSignals;

		/// <summary>
		/// Records a successful channel action as an Info entry in that channel's standard audit
		/// log.
		/// </summary>
		public void ActionSuccess(int index, String message)
		{
			standardLoggers[index].Info(message);
		}

		public void ActionSuccess(int index, String message, String detailsText)
		{
			standardLoggers[index].Info(message, detailsText);
		}

		/// <summary>
		/// Logs the error to the channel's standard audit log and always throws
		/// DeviceActionException. A caller that uses this in a catch block never returns normally.
		/// </summary>
		public void ActionFailure(int index, String message)
		{
			standardLoggers[index].Error(message);

			throw new DeviceActionException(message);
		}

		/// <summary>
		/// Fatal exceptions, as judged by ExceptionManager, are rethrown unchanged. Every other
		/// exception is wrapped in a DeviceActionException that carries the message.
		/// </summary>
		public void ActionFailure(int index, String message, Exception e)
		{
			standardLoggers[index].Error(message, e);

			if(ExceptionManager.IsFatalException(e))
			{
				throw e;
			}

			throw new DeviceActionException(message, e);
		}

		/// <summary>
		/// Same pattern as ActionSuccess, but writes to the advanced-settings audit log.
		/// </summary>
		public void AdvancedActionSuccess(int index, String message)
		{
			advancedLoggers[index].Info(message);
		}

		public void AdvancedActionSuccess(int index, String message, String detailsText)
		{
			advancedLoggers[index].Info(message, detailsText);
		}

		/// <summary>
		/// Like ActionFailure, logs to the advanced log and then always throws.
		/// </summary>
		public void AdvancedActionFailure(int index, String message)
		{
			advancedLoggers[index].Error(message);

			throw new DeviceActionException(message);
		}

		public void AdvancedActionFailure(int index, String message, String detailsText)
		{
			advancedLoggers[index].Error(message, detailsText);

			throw new DeviceActionException(message);
		}

		/// <summary>
		/// Fatal exceptions pass through unchanged. Others are wrapped, as in ActionFailure.
		/// </summary>
		public void AdvancedActionFailure(int index, String message, Exception e)
		{
			advancedLoggers[index].Error(message, e);

			if(ExceptionManager.IsFatalException(e))
			{
				throw e;
			}

			throw new DeviceActionException(message, e);
		}

		internal void AddWarningEntry(LogLevel logLevel, String message)
		{
		}

		/// <summary>
		/// Ignores the channel and returns the single shared worker, so all channels' delayed work
		/// goes through one worker.
		/// </summary>
		internal SequentialWorker GetChannelWorkPostponer(int channel)
		{
			return workPostponer;
		}

		/// <summary>
		/// Valid only after AddHistories has built the array. An index of NumUnits or more throws.
		/// </summary>
		internal UnitHistorySet GetUnitHistorySet(int indexRPC)
		{
			return unitHistories[indexRPC];
		}

		internal HistorySet GetHistorySet(int indexChannel)
		{
			return histories[indexChannel];
		}
		#endregion

		#region Member access

		/// <summary>
		/// Member access to the supervisor.
		/// </summary>
		internal MultiCalorimeterSupervisorServer SupervisorServer
		{
			get
			{
				// Null until CreateSupervisor has run. StartupRPCs, AddContainer, RemoveContainer
				// and UpdateUIAssembly dereference it without checking.
				return m_supervisorServer;
			}
		}

		internal MultiCalorimeterDeviceImpl DeviceImpl
		{
			get
			{
				return deviceImpl;
			}
		}

		internal DataSet MultiCalData
		{
			get
			{
				return multicalorimeterData;
			}
		}

		internal SequentialWorker WorkPostponer
		{
			get
			{
				return workPostponer;
			}
		}

		internal WarningServerImpl WarningServer
		{
			get
			{
				return m_warningServer;
			}
		}

		internal AuditLoggers SecurityLoggers
		{
			get
			{
				return securityLoggers;
			}
		}

		internal AuditLoggers StandardLoggers
		{
			get
			{
				return standardLoggers;
			}
		}

		internal AuditLoggers AdvancedLoggers
		{
			get
			{
				return advancedLoggers;
			}
		}
		#endregion
		#region DataSets
		/// <summary>
		/// Builds or extends the whole dataset tree. It must run after the constructor has set the
		/// unit slots and AD references, because every vector here is sized from NumUnits and
		/// NumCalorimeters. Histories are added before the channel setters, and unit hardware
		/// vectors are ordered by serial before per-AD entries are placed, so unit index i in
		/// persisted data matches RPC index i. Any DataSetException is reported and the rest of the
		/// build is skipped.
		/// </summary>
		protected void InitDataSet()
		{
			try
			{
				base.InitDataSet(true);

				// The root only groups the three base datasets under fixed names for the
				// supervisor. It adds no data of its own.
				multicalorimeterData = new DataSet("MultiCalorimeterData");
				multicalorimeterData.addValue(PersistentData, "persistentData");
				multicalorimeterData.addValue(VolatileData, "volatileData");
				multicalorimeterData.addValue(HistoriesData, "histories"); 
				

				DataSet persistent = PersistentData;
				DataSet volatil = VolatileData;

				DataSetUtil.addVector(persistent, "privateData.warningList");

				volatil.setString("publicData.idThermostat", null);

				// Calibration data
				DataSet calibrationData = DataSetUtil.addDataSet(persistent, "publicData.calibrationData");
				DataSetUtil.addFloatValue(calibrationData, "power", 0.001, "W");
				DataSetUtil.addFloatValue(calibrationData, "duration", 30.0, "s");
				DataSetUtil.addIntegerValue(calibrationData, "side", 0);

				// Correction data?!
				DataSet correctionData = DataSetUtil.addDataSet(persistent, "privateData.correctionData");
				DataSetUtil.addFloatValue(correctionData, "filterTimeConstant", 30.0, "s");
				DataSetUtil.AddFloatValue(correctionData, "dynCorrFilterTimeConstant", 30.0, "s", 2);

				// TM4x050: Histories
				AddHistories();

				// TM4x050: Calorimeters
				VectorValue calorimeterMetaDatas = DataSetUtil.addVector(volatil, "publicData.channels");
				// Drops trailing channel entries left from a configuration with more channels.
				TrimSize(calorimeterMetaDatas, NumCalorimeters);

				int numChannels = NumCalorimeters;

				volatileChannelDatas = new DataSet[numChannels];

				currentSignals = new DelayedSetter[numChannels];
				// For each channel, creates its metadata entry and a currentSignal value written
				// through the shared work postponer.
				for (int i = 0; i < numChannels; i++)
				{
					DataSet channelDataset = DataSetUtil.addDataSet(calorimeterMetaDatas, i);
					volatileChannelDatas[i] = channelDataset;

					currentSignals[i] = new DelayedSetter(GetChannelWorkPostponer(i), 
						DataSetUtil.addFloatValue(channelDataset, "currentSignal", "W"),
						DelayedSetMethod.All);
				}

				// Hardware data
				if(MultiCalConfiguratorImpl.Instance.IsConfigured(IdDevice))
				{
					// For a configured device, any leftover privateData.calorimeters entry is
					// removed from the persistent data.
					if(persistent.exists("privateData.calorimeters"))
					{
						persistent.removeValue("privateData.calorimeters");
					}
				}

				// The unit hardware vector must exist before ReconstructSerialNos and
				// OrderHardwareVectors read it by path.
				DataSetUtil.addVector(persistent, unitHardwareVectorPath);

				// Replaced by UnitSN...
				ReconstructSerialNos();

				// Both AD hardware vectors are created here because OrderHardwareVectors reads
				// them by path and keeps them parallel to the unit vector.
				VectorValue publicHwDataDatasets = DataSetUtil.addVector(persistent, publicADHardwareVectorPath);
				VectorValue privateHwDataDatasets = DataSetUtil.addVector(persistent, privateADHardwareVectorPath);

				// Could rearrange the device's indices here to match hardware serials's order
				// Also, if missing serials were found, they could be added here
				// Lastly, surplus information should be removed (garbage collected?)
				OrderHardwareVectors();

				// For MultiCalorimeter - only supposed to hold calibration data
				for (int indexUnit = 0; indexUnit < NumUnits; indexUnit++)
				{
					// After ordering, position indexUnit in these vectors belongs to the unit with
					// RPC index indexUnit.
					VectorValue publicHardwareDataSubVector = DataSetUtil.addVector(publicHwDataDatasets, indexUnit);
					VectorValue privateHardwareDataSubVector = DataSetUtil.addVector(privateHwDataDatasets, indexUnit);

					// Gives positional AD indices to legacy entries that have none, so the search
					// below can match them.
					ReconstructADIndices(publicHardwareDataSubVector);
					int[] rpcADIndices = GetRPCADIndices(indexUnit);

					// Places each AD's entry at its rank in the sorted AD list. Example: ADs [2,5]
					// with stored entries for 5 then 2 move 2 to position 0, and 5 is then already
					// at 1. Missing ADs get new entries inserted, pushing leftovers toward the
					// end.
					for (int indexADIndex = 0; indexADIndex < rpcADIndices.Length; indexADIndex++)
					{
						int AD = rpcADIndices[indexADIndex];
						
						int? existingIndex = FindADHardwareData(publicHardwareDataSubVector, AD);
						
						if (existingIndex.HasValue)
						{
							// The private vector is moved with the public vector's positions, so
							// the two must stay parallel.
							MoveVectorElement(publicHardwareDataSubVector, existingIndex.Value, indexADIndex);
							MoveVectorElement(privateHardwareDataSubVector, existingIndex.Value, indexADIndex);
						} 
						else
						{
							publicHardwareDataSubVector.Insert(indexADIndex, new DataSet());
							privateHardwareDataSubVector.Insert(indexADIndex, new DataSet());
						}

						DataSet publicDataset = (DataSet)publicHardwareDataSubVector[indexADIndex];
						DataSet privateDataset = (DataSet)privateHardwareDataSubVector[indexADIndex];

						// Rewritten on every start, so the stored index always matches the AD this
						// entry now represents.
						publicDataset.setInteger("indexAD", AD);
						privateDataset.setInteger("indexAD", AD);

						DataSetUtil.addIntegerValue(publicDataset, "calorimeterType"); // 0=>smal,1=>viamps,2=>qc
						DataSetUtil.addIntegerValue(publicDataset, "referenceType"); // 0=>none,1=>external,2=>internal
						DataSetUtil.addIntegerValue(publicDataset, "ampoulePeltierType", 0); // 0=>none,1=>air,2=>water

						DataSet adData = DataSetUtil.addDataSet(publicDataset, "adData");
						DataSetUtil.addFloatValue(adData, "offset", 0.5d);
						DataSetUtil.addFloatValue(adData, "uToP", -1.7d);
						DataSetUtil.addBooleanValue(adData, "isEnabled", true);
						DataSetUtil.addBooleanValue(adData, "isABFlipped", false);
						DataSetUtil.addFloatValue(adData, "temperatureLastCalibration");
						DataSetUtil.addTimeValue(adData, "timeLastCalibration");

						// Linear transform (gain and offset)
						// Should be split (for MultiCalorimeter) into a channel-based part (all but LTP>offset) and a hardware-based (adData).
						// Move LTP to channel-based data (for old and MultiCalorimeter). Then mapping is trivial (indices)
						// #1: Single (standard & thermostat+calorimeter) calorimeter device
						// #2: Single (standard & thermostat+calorimeter) calorimeter device, retaining hardware
						// ?: Multi
						// ?: Multi, removing hardward
						DataSet linTransformationData = DataSetUtil.addDataSet(publicDataset, "linTransformData");
						DataSetUtil.addFloatValue(linTransformationData, "gain", 1.0d);
						DataSetUtil.addFloatValue(linTransformationData, "unregulated.offset", 0.0d);
						DataSetUtil.addFloatValue(linTransformationData, "feedback.offset", 0.0d);
						DataSetUtil.addFloatValue(linTransformationData, "temperatureLastCalibration");
						DataSetUtil.addTimeValue(linTransformationData, "timeLastCalibration");
						DataSetUtil.addStringValue(linTransformationData, "guidUserLastCalibration", null);
						DataSetUtil.addStringValue(linTransformationData, "guidResultsLastCalibration", null);
						DataSetUtil.addIntegerValue(linTransformationData, "methodLastCalibration");

						// Dunno if this should be here, as well..
						DataSet dynamicCorrectionData = DataSetUtil.addDataSet(publicDataset, "dynamicCorrection");
						DataSetUtil.addFloatValue(dynamicCorrectionData, "tau1PlusTau2", 35.0);
						DataSetUtil.addFloatValue(dynamicCorrectionData, "tau1MulTau2", 0.0);
						DataSetUtil.AddFloatValue(dynamicCorrectionData, "diffTimeConstant", 30.0d, 2);
						DataSetUtil.addFloatValue(dynamicCorrectionData, "temperatureLastCalibration");
						DataSetUtil.addTimeValue(dynamicCorrectionData, "timeLastCalibration");
						DataSetUtil.addStringValue(dynamicCorrectionData, "guidUserLastCalibration", null);
						DataSetUtil.addStringValue(dynamicCorrectionData, "guidResultsLastCalibration", null);

						// da data a/b (well, two in one)
						DataSet daData = DataSetUtil.addDataSet(publicDataset, "daData");
						DataSet daaData = DataSetUtil.addDataSet(daData, "A");
						DataSetUtil.addFloatValue(daaData, "daSpan", 2.77);
						DataSetUtil.addFloatValue(daaData, "gain", 1.0);
						DataSetUtil.addFloatValue(daaData, "resistance", 200.0);
						DataSet dabData = DataSetUtil.addDataSet(daData, "B");
						DataSetUtil.addFloatValue(dabData, "daSpan", 2.77);
						DataSetUtil.addFloatValue(dabData, "gain", 1.0);
						DataSetUtil.addFloatValue(dabData, "relativeGain", 1.0);
						DataSetUtil.addFloatValue(dabData, "resistance", 200.0);
						DataSetUtil.addBooleanValue(daData, "isABFlipped", false);
						DataSetUtil.addFloatValue(daData, "temperatureLastCalibration");
						DataSetUtil.addTimeValue(daData, "timeLastCalibration");

						DataSetUtil.addFloatValue(daaData, "temperatureLastGainCalibration");
						DataSetUtil.addTimeValue(daaData, "timeLastGainCalibration");
						DataSetUtil.addFloatValue(dabData, "temperatureLastGainCalibration");
						DataSetUtil.addTimeValue(dabData, "timeLastGainCalibration");

						// Without a valid gain-calibration time, a side's gain is put back to 1.0.
						if (!daaData.GetFloat("timeLastGainCalibration").Valid)
						{
							daaData.setFloat("gain", 1.0d);
						}
						if (!dabData.GetFloat("timeLastGainCalibration").Valid)
						{
							dabData.setFloat("gain", 1.0d);
						}

						// Side B's gain is derived from side A's, after A's possible reset: gainB
						// = gainA × relativeGain. Example: gainA 1.02 and relativeGain 0.98 give
						// 0.9996. With the default relativeGain of 1.0, B equals A.
						DoubleEx dabRelGain = dabData.GetFloat("relativeGain");
						if (dabRelGain.Valid)
						{
							dabData.setFloat("gain", daaData.getRawFloat("gain") * dabRelGain.Value);
						}

						// pressure sensor
						DataSet pressureSensorData = DataSetUtil.addDataSet(publicDataset, "pressureSensor");
						DataSetUtil.addBooleanValue(pressureSensorData, "hasSensor", false);
						DataSetUtil.addFloatValue(pressureSensorData, "uZeroBar", 0.0d);
						DataSetUtil.addFloatValue(pressureSensorData, "uOneBar", 2.32);
						DataSetUtil.addFloatValue(pressureSensorData, "P_A");// April measurements gave -0.005458;
						DataSetUtil.addFloatValue(pressureSensorData, "P_B");// April measurements gave 2.13782;
						DataSetUtil.addIntegerValue(pressureSensorData, "calibrationType");
						DataSetUtil.addStringValue(pressureSensorData, "idSensor", null);
						DataSetUtil.addTimeValue(pressureSensorData, "timeLastCalibration");
						DataSet pressureSensorAD = DataSetUtil.addDataSet(pressureSensorData, "adData");
						DataSetUtil.addFloatValue(pressureSensorAD, "adOffset", 0.5d);
						DataSetUtil.addFloatValue(pressureSensorAD, "uSpan", 5.0d);
						DataSetUtil.addTimeValue(pressureSensorAD, "timeLastCalibration");

						// Unknown AD data (including a few flags)
						DataSet temperatureDynamics = DataSetUtil.addDataSet(publicDataset, "temperatureDynamics");
						// Instantaneous (mV/K or rather V/K)
						DataSetUtil.addFloatValue(temperatureDynamics, "uAToDT", 0.0d);
						DataSetUtil.addFloatValue(temperatureDynamics, "uBToDT", 0.0d);
						DataSetUtil.addFloatValue(temperatureDynamics, "uAToDTDt", 0.0d);
						DataSetUtil.addFloatValue(temperatureDynamics, "uBToDTDt", 0.0d);
						// Bath dT/dt divided by diffTime, also impacting phase diff for private
						DataSetUtil.addFloatValue(temperatureDynamics, "DTBathToDTDt", 0.0008333333333333334d);
						DataSetUtil.addFloatValue(temperatureDynamics, "tauB", 0.0d); // Old - for regulator
						DataSetUtil.addFloatValue(temperatureDynamics, "temperatureLastCalibration");
						DataSetUtil.addTimeValue(temperatureDynamics, "timeLastCalibration");

						DataSetUtil.addVector(privateDataset, "temperatureCalibrationVector");

						// Registers this AD's datasets under its (unit, AD) pair. AD indices are
						// distinct per unit, so Add sees each key once per InitDataSet call.
						ADReference reference = new ADReference(indexUnit, AD);
						m_publicADHardwareDatas.Add(reference, publicDataset);
						m_privateADHardwareDatas.Add(reference, privateDataset);
					}

					// Removes leftover entries pushed past the last placed AD, so each sub-vector
					// holds exactly this unit's ADs in sorted order.
					TrimSize(publicHardwareDataSubVector, rpcADIndices.Length);
					TrimSize(privateHardwareDataSubVector, rpcADIndices.Length);
				}


				VectorValue settings = DataSetUtil.addVector(persistent, "publicData.settings");
				// One settings entry per channel. Extra entries from a larger earlier
				// configuration are cut off first.
				TrimSize(settings, NumCalorimeters);
				for (int i = 0; i < numChannels; i++)
				{
					DataSet set = DataSetUtil.addDataSet(settings, i);

					// New for MultiCalorimeter
					DataSetUtil.addIntegerValue(set, "measurementSelection", (int)MeasurementSelection.THERMOELECTRIC);
					// New for MultiCalorimeter
					DataSetUtil.addIntegerValue(set, "measurementType", (int)MultiMeasurementType.STANDARD);
					// New for MultiCalorimeter
					// Should be default; real one should be set in code (setup time when MultiMeasurementType changes)
					DataSetUtil.addFloatValue(set, "feedbackCounterPower", 0.1 * 1E-3);
				}

				// volatile
				
				// Device state data (so far, thankfully, independent of MultiCal-configuration)
				DataSet calStateData = DataSetUtil.addDataSet(volatil, "publicData.stateData");
				DataSetUtil.addBooleanValue(calStateData, "isCalibratingHeaters", false);
				DataSetUtil.addBooleanValue(calStateData, "isCalibratingTemperatureDynamics", false);
				VectorValue perCalorimeterDatasets = DataSetUtil.addVector(calStateData, "calorimeters");

				// Each channel's state dataset starts vacant. Its StateMonitor recomputes isVacant
				// whenever any value in that dataset changes.
				for (int indexCalorimeter = 0; indexCalorimeter < numChannels; indexCalorimeter++)
				{
					DataSet calorimeterStateData = DataSetUtil.addDataSet(perCalorimeterDatasets, indexCalorimeter);
					DataSetUtil.addBooleanValue(calorimeterStateData, "isPerformingHeaterPulse", false);
					DataSetUtil.addBooleanValue(calorimeterStateData, "isCalibratingGain", false);
					DataSetUtil.addBooleanValue(calorimeterStateData, "isCalibratingRawDyn", false);
					DataSetUtil.addBooleanValue(calorimeterStateData, "isCalibratingHeaterGain", false);
					DataSetUtil.addBooleanValue(calorimeterStateData, "isVacant", true);

					StateMonitor stateMonitor = new StateMonitor(this, indexCalorimeter, calorimeterStateData);
					calorimeterStateData.ValueChanged.Add(new ValueChangedEventHandler(stateMonitor.StateChanged));
				}

				int numUnits = NumUnits;
				VectorValue unitHardwareDataVector = DataSetUtil.addVector(calStateData, "unitHardware");

				// Seven fuse values per unit, named fuse1 to fuse7, matching the seven fuse
				// arguments of the fuseData callback.
				for (int indexUnit = 0; indexUnit < numUnits; indexUnit++)
				{
					DataSet unitHardwareDataSet = DataSetUtil.addDataSet(unitHardwareDataVector, indexUnit);
					DataSet fuseData = DataSetUtil.addDataSet(unitHardwareDataSet, "fuseData");

					for (int fuse = 0; fuse < 7; fuse++)
					{
						DataSetUtil.addFloatValue(fuseData, "fuse" + (fuse + 1), 0.0d);
					}
				}


				DataSet uiAssembliesData = DataSetUtil.addDataSet(volatil, "publicData.uiAssemblies");
				VectorValue uiAssemblyDatasets = DataSetUtil.addVector(uiAssembliesData, "calorimeters");

				// Builds per-channel UI views. Heater pulse settings come from the shared
				// calibration data, and the running and allowStart flags come from the channel's
				// state dataset.
				for (int indexCalorimeter = 0; indexCalorimeter < numChannels; indexCalorimeter++)
				{
					DataSet uiAssemblyDataset = DataSetUtil.addDataSet(uiAssemblyDatasets, indexCalorimeter);
					DataSet calorimeterStateData = (DataSet)perCalorimeterDatasets[indexCalorimeter];

					// Heater pulse (config)
					DataSet heaterPulseData = DataSetUtil.addDataSet(uiAssemblyDataset, "heaterPulse");
					heaterPulseData.addValue(calibrationData.getValue("power"), "power");
					heaterPulseData.addValue(calibrationData.getValue("duration"), "duration");
					heaterPulseData.addValue(calibrationData.getValue("side"), "side");

					// Last (?) start button pressed (can be reset) (??)
					heaterPulseData.addValue(calorimeterStateData.getValue("isPerformingHeaterPulse"), "running");

					// Bad name, should be "isVacant".
					heaterPulseData.addValue(calorimeterStateData.getValue("isVacant"), "allowStart");

					// Heat flow gain calibration (config, result, state)
					DataSet heatFlowGainCalData = DataSetUtil.addDataSet(uiAssemblyDataset, "heatFlowGainCalData");
					heatFlowGainCalData.addValue(
						calorimeterStateData.getValue("isCalibratingGain"), "running");
					// These gain, offset and time values are placeholders. UpdateUIAssembly
					// replaces them with the channel's linTransformData values during Startup.
					heatFlowGainCalData.addValue(new FloatValue(1.0d), "gain");
					heatFlowGainCalData.addValue(new FloatValue(0.0d), "offset");
					heatFlowGainCalData.addValue(new TimeValue(), "timeLastCalibration");
					heatFlowGainCalData.addValue(calorimeterStateData.getValue("isVacant"), "allowStart");

					// T dyn calibration (config, result, state) (p diff, filter offset, tau 1, tau 2)
					DataSet dynCalData = DataSetUtil.addDataSet(uiAssemblyDataset, "dynCalData");
					dynCalData.addValue(new TimeValue(), "timeLastCalibration");
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Sets the switch delay on each connected unit, ignoring RPC errors per unit, then has the
		/// supervisor send its settings. It finally attaches one shared RegulatorListener to each
		/// connected unit. The supervisor server must already exist.
		/// </summary>
		private void StartupRPCs()
		{
			// setup a persistent connection between the regulator and device
			for (int indexUnit = 0; indexUnit < NumUnits; indexUnit++)
			{
				TAM4MultiCalorimeterRPC rpc = GetMultiCalorimeterRPC(indexUnit);
				if (rpc != null)
				{
					try
					{
						rpc.setSwitchDelay(1000);
					}
					catch (RPCException)
					{ }
				}
			}

			SupervisorServer.sendSettings();

			regulatorListener = new RegulatorListener();
			for (int indexUnit = 0; indexUnit < NumUnits; indexUnit++)
			{
				if (GetMultiCalorimeterRPC(indexUnit) != null)
				{
					GetMultiCalorimeterRPC(indexUnit).addListener(regulatorListener);
				}
			}
		}
		#endregion
		#region Constructors and construction
		/// <summary>
		/// Starts the worker first because InitDataSet creates delayed setters and appenders on it.
		/// Loggers follow the datasets, and deviceImpl is created before the warning server that
		/// takes it. The snooper is subscribed last, so connection callbacks only arrive once
		/// datasets, loggers and deviceImpl are ready.
		/// </summary>
		private void Init()
		{
			workPostponer.Start(ThreadPriority.Normal, true, "MultiCalorimeter");

			InitDataSet();
			InitLoggers();

			deviceImpl = new MultiCalorimeterDeviceImpl(this);
			m_rpcSnooper = new RPCSnooper(this);

			DataSetBase privateDataset = PersistentData;
			VectorValue warningList = privateDataset.getVector("privateData.warningList");
			m_warningServer = new WarningServerImpl(warningList, this, deviceImpl);

			RemoteDeviceManager.addSubscriber(m_rpcSnooper);

			for (int i = 0; i < 6; i++)
			{
				AddWarningEntry(LogLevel.DEVICE_FATAL,
					"Bad fit ch#" + (i + 1));
			}
			AddWarningEntry(LogLevel.DEVICE_WARNING,
				"Temperature dynamics calibration timed out");
		}

		/// <summary>
		/// Registers the device as pending with the local device manager. Startup later passes the
		/// handle to AddDevice.
		/// </summary>
		private MultiCalorimeterServerDevice(string deviceId)
			: base("TM0x4000", deviceId)
		{
			hPendingDevice = DeviceManager.Local.AddPendingDevice(
				deviceId, "");
		}

		private IPendingDeviceHandle hPendingDevice;

		// Construction with a single RPC for the LegacyMode based configuration mechanism
		internal MultiCalorimeterServerDevice(TAM4MultiCalorimeterRPC singleRPC, int temporaryDeviceId)
			: this(DeviceUtil.getIdDeviceString(temporaryDeviceId))
		{
			// Legacy mode uses a single unit that is already connected and has no known serial.
			// Its twelve channels map to ADs 0 to 11 on unit 0. The supervisor is created
			// immediately because the unit slot is already full.
			m_multicalorimeterRPCs = new TAM4MultiCalorimeterRPC[] { singleRPC };
			m_rpcSNs = new int?[] { null };
			ADReference[] adReferences = new ADReference[NumADsPerUnit];

			for (int indexAD = 0; indexAD < NumADsPerUnit; indexAD++)
			{
				adReferences[indexAD] = new ADReference(0, indexAD);
			}

			SetADReferenceArray(adReferences);

			Init();
			CreateSupervisor();
		}

		// Construction based on configuration object is the default, and only supported configuration type for MultiCalorimeter
		internal MultiCalorimeterServerDevice(MiniCalDeviceConfig deviceConfig) : 
			// Chickens and eggs! 
			this(deviceConfig.DeviceId)
		{
			// Stored before anything else so later steps can consult the configuration.
			m_deviceConfig = deviceConfig;

			MultiCalConfiguratorImpl configurator = MultiCalConfiguratorImpl.Instance;
			bool isConfigured = configurator.IsConfigured(IdDevice);

			// Serials are sorted only for a configured device. Otherwise they keep first-seen
			// order, and that order decides each unit's RPC index.
			int[] serials = ExtractSerials(deviceConfig, isConfigured);
			m_rpcSNs = new int?[serials.Length];
			for (int i = 0; i < serials.Length; i++)
			{
				m_rpcSNs[i] = serials[i];
				m_rpcIndexBySN.Add(serials[i], i);
			}

			m_multicalorimeterRPCs = new TAM4MultiCalorimeterRPC[serials.Length];
			
			MiniCalHardwareIdList idList = deviceConfig.IdList;
			// Needed ref array size
			ADReference[] adReferences = new ADReference[idList.Count];
			for (int indexChannel = 0; indexChannel < idList.Count; indexChannel++)
			{
				MiniCalHardwareId elem = idList[indexChannel];
				// Entries without a value leave a null reference, making that channel undefined.
				if (elem.HasValue)
				{
					// The configured AD number is one-based and stored zero-based. Example: serial
					// 42 at RPC index 1 with AD 3 gives ADReference(1, 2).
					int indexRPC = m_rpcIndexBySN[elem.UnitSN.Value];
					adReferences[indexChannel] = new ADReference(indexRPC, elem.AD.Value - 1);
				}
			}

			SetADReferenceArray(adReferences);

			Init();
		}
		#endregion

		/// <summary>
		/// Always passes false for showChildren, whatever the caller requests.
		/// </summary>
		public override void InitSecurity(AcoId deviceCategorySecurityId,
			string name, int sortOrder, bool showChildren)
		{
			base.InitSecurity(deviceCategorySecurityId, name, sortOrder, false);
		}

		/// <summary>
		/// Builds three per-channel logger sets after the base loggers. NumCalorimeters must be
		/// known by now because each set is sized from it.
		/// </summary>
		protected override void InitLoggers()
		{
			base.InitLoggers();

			securityLoggers = new AuditLoggers(this, "$Security.Device",
				StandardAuditCategoryIds.Security);
			standardLoggers = new AuditLoggers(this, "$Standard.Device",
				DeviceAuditCategoryIds.ChangedSetting);
			advancedLoggers = new AuditLoggers(this, "$Standard.Device.Advanced",
				DeviceAuditCategoryIds.ChangedAdvancedSetting);
		}

		/// <summary>
		/// Accepts only a decimal index within [0, NumCalorimeters). Example: with six channels,
		/// "3" gives 3, while "6" or "x" throws ArgumentException.
		/// </summary>
		private int GetChannelFromId(string internalId)
		{
			int indexChannel;
			if (int.TryParse(internalId, out indexChannel) && 0 <= indexChannel && indexChannel < NumCalorimeters)
			{
				return indexChannel;
			}
			
			throw new ArgumentException("Invalid internalId", "internalId");
		}

		/// <summary>
		/// A null id selects the device-wide logger from the base class. Any other id selects a
		/// channel logger or throws for an invalid id.
		/// </summary>
		public override IDetailedLogger GetStandardLogger(string internalId)
		{
			if(internalId != null)
			{
				int index = GetChannelFromId(internalId);

				return standardLoggers[index];
			}

			return base.GetStandardLogger(internalId);
		}
	
		public override IDetailedLogger GetSecurityLogger(string internalId)
		{
			if(internalId != null)
			{
				int index = GetChannelFromId(internalId);

				return securityLoggers[index];
			}

			return base.GetSecurityLogger(internalId);
		}

		/// <summary>
		/// Runs on the thread pool. Under the instance lock it publishes the current thermostat's
		/// device id, or null when the reader is not a ServerDevice or is absent, to
		/// publicData.idThermostat.
		/// </summary>
		private void updateIdThermostat(object state)
		{
			try
			{
				TemperatureReader thermostat;
				string idThermostat;

				lock (this)
				{
					thermostat = temperatureReader;

					idThermostat = null;
					if (thermostat is ServerDevice)
					{
						idThermostat = ((ServerDevice)thermostat).IdDevice;
					}

					VolatileData.setString("publicData.idThermostat", idThermostat);
				}
			}
			catch (Exception e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Returns null both for an out-of-range index and for a unit whose RPC has not connected
		/// yet.
		/// </summary>
		internal TAM4MultiCalorimeterRPC GetMultiCalorimeterRPC(int index)
		{
			if (index < 0 || index >= m_multicalorimeterRPCs.Length)
			{
				return null;
			}
			return m_multicalorimeterRPCs[index];
		}

		internal TAM4MultiCalorimeterSupervisorRPC SupervisorRPC
		{
			get
			{
				return m_supervisorRPC;
			}
		}

		private void StreamCalorimeterData(int indexCalorimeter, DatasetOutputStream output)
		{
		}

		/// <summary>
		/// Only a TemperatureReader container changes the reader and refreshes every channel's
		/// heatsink listener, which needs the supervisor server to exist. The thermostat id is then
		/// updated on a worker thread. deviceImpl is told about every container change.
		/// </summary>
		public void AddContainer(IServerDevice device)
		{
			if (device is TemperatureReader)
			{
				temperatureReader = (TemperatureReader) device;
				
				for (int i = 0; i < NumCalorimeters; i++)
				{
					SupervisorServer.UpdateHeatsinkListener(i);
				}

				ThreadPoolEx.QueueUserWorkItem(updateIdThermostat);
			}
			deviceImpl.ReportContainerDevicesChanged();
		}

		public void RemoveContainer(IServerDevice device)
		{
			// Matches by reference, so only the currently held reader is cleared.
			if (device == temperatureReader)
			{
				temperatureReader = null;
				for (int i = 0; i < NumCalorimeters; i++)
				{
					SupervisorServer.UpdateHeatsinkListener(i);
				}

				ThreadPoolEx.QueueUserWorkItem(updateIdThermostat);
			}
			deviceImpl.ReportContainerDevicesChanged();
		}

		public TemperatureRangeCalibrateeInterface initiateTemperatureRangeCalibration(
			UserId idUser, CalibrationLog calibrationLog, bool append)
		{
			return SupervisorServer.startTempRangeCalibrationHandler(idUser, calibrationLog, append);
		}

		// Used in a static context, so should probably be cleaned up.
		internal static String[] getDeviceIds(RPCClient rpcClient)
		{
			if (rpcClient is TAM4MultiCalorimeterRPC)
			{
				TAM4MultiCalorimeterRPC multiCalRPC = (TAM4MultiCalorimeterRPC)rpcClient;
				
				int[] devIds;
				if (multiCalRPC.hasAdditionalInfo("devIds"))
				{
					devIds = (int[])multiCalRPC.getAdditionalInfo("devIds");
				}
				else
				{
					string infoString = MultiCalRPCManager.GetInfoString(multiCalRPC);

					devIds = DeviceUtil.parseDeviceIds(infoString);

					multiCalRPC.setAdditionalInfo("devId", devIds);
				}

				string[] ids = new string[devIds.Length];
				for (int i = 0; i < ids.Length; i++)
				{
					ids[i] = devIds[i].ToString();
				}

				return ids;
			}
			if (rpcClient is TAM4MultiCalorimeterSupervisorRPC)
			{
				TAM4MultiCalorimeterSupervisorRPC supervisorRPC = (TAM4MultiCalorimeterSupervisorRPC)rpcClient;

				if (supervisorRPC.hasAdditionalInfo("idDevice"))
				{
					return new string[] { (string)supervisorRPC.getAdditionalInfo("idDevice") };
				}
				else
				{
					string idDevice = supervisorRPC.GetIdDevice();
					supervisorRPC.setAdditionalInfo("idDevice", idDevice);
					return new string[] { idDevice };
				}
			}
		
			return null;
		}

		/// <summary>
		/// Reads multiIndex from the first info string, with 0 as the parse default, and caches it
		/// on the RPC as a CInteger. An RPC failure also yields 0.
		/// </summary>
		private static int getMultiIndex(TAM4MultiCalorimeterRPC multiCalRPC)
		{
			try
			{
				int multiIndex;
				if (multiCalRPC.hasAdditionalInfo("multiIndex"))
				{
					multiIndex = ((CInteger)multiCalRPC.getAdditionalInfo("multiIndex")).intValue();
				}
				else
				{
					string infoString = multiCalRPC.ReadInfo(0);

					multiIndex = DeviceUtil.parseInfoInt(infoString, "multiIndex", 0);

					multiCalRPC.setAdditionalInfo("multiIndex", new CInteger(multiIndex));
				}

				return multiIndex;
			}
			catch (RPCException)
			{
				return 0;
			}
		}

		#region Helper methods
		/// <summary>
		/// Replaces the Value object at path under a write lock. If the same instance is already
		/// there, it returns without locking or replacing.
		/// </summary>
		private void SetValue(DataSet ds, Value val, string path)
		{
			Value existing = ds.getValue(path);
			if (existing == val)
			{
				return;
			}
			using (ds.Lock(LockType.WRITE))
			{
				ds.replaceValue(val, path);
			}
		}

		/// <summary>
		/// Copies gain, offset and calibration time from the channel's linTransformData into its UI
		/// view. A channel without hardware data is skipped.
		/// </summary>
		internal void UpdateUIAssembly(int indexCalorimeter)
		{
			// set Calorimeter parameters only
			DataSet uiAssembly = VolatileData.getDataSet("publicData.uiAssemblies.calorimeters[" + indexCalorimeter + "]");

			DataSet publicHardwareData = GetPublicADHardwareData(indexCalorimeter);
			if (publicHardwareData == null)
			{
				return;
			}

			DataSet linTransformationData = publicHardwareData.getDataSet("linTransformData");

			FloatValue gainToSet = (FloatValue)(linTransformationData.getValue("gain"));
			FloatValue offsetToSet = (FloatValue)(linTransformationData.getValue("unregulated.offset"));
			TimeValue timeToSet = (TimeValue)(linTransformationData.getValue("timeLastCalibration"));

			MultiMeasurementType measurementType = SupervisorServer.GetMeasurementType(indexCalorimeter);

			// DYNAMIC measurements show feedback.offset. Every other type keeps
			// unregulated.offset.
			switch (measurementType)
			{
				case MultiMeasurementType.DYNAMIC:
					offsetToSet = (FloatValue)(linTransformationData.getValue("feedback.offset"));
					break;
			}

			// fix gains (gain, (unregulated.offset), timeLastCalibration)
			DataSet uicHeatFlowGainData = uiAssembly.getDataSet("heatFlowGainCalData");
			SetValue(uicHeatFlowGainData, gainToSet, "gain");
			SetValue(uicHeatFlowGainData, offsetToSet, "offset");
			SetValue(uicHeatFlowGainData, timeToSet, "timeLastCalibration");

			// fix diffs (diffTimeConstant, timeLastCalibration)
			TimeValue tldToSet = (TimeValue)(publicHardwareData.getValue("dynamicCorrection.timeLastCalibration"));
			DataSet dyncaldata = uiAssembly.getDataSet("dynCalData");
			SetValue(dyncaldata, tldToSet, "timeLastCalibration");
		}

		/// <summary>
		/// Counts filled unit slots. This is compared against NumUnits, which counts all slots.
		/// </summary>
		private int CountNumConnectedRPCs()
		{
			int numConnectedRPCs = 0;
			for (int i = 0; i < m_multicalorimeterRPCs.Length; i++)
			{
				if (m_multicalorimeterRPCs[i] != null)
				{
					numConnectedRPCs++;
				}
			}
			return numConnectedRPCs;
		}

		/// <summary>
		/// Checks and claims creation under the lock, then builds outside it. A call made after the
		/// server exists, or while another caller is building it, returns without doing anything.
		/// </summary>
		private void CreateSupervisor()
		{
			bool createSupervisor = false;
			lock (this)
			{
				if (m_supervisorServer != null)
				{
					return;
				}
				// Entering setup...
				if (!isSupervisorCreated)
				{
					createSupervisor = true;
					isSupervisorCreated = true;
				}
			}

			if (createSupervisor)
			{
				// Create server side
				// Create socket pair
				BottomFemaleSocket socketPair = new BottomFemaleSocket("Multical SupervisorRPC");
				// The two ends of one socket pair. The supervisor server receives on one end, and
				// the other end is multiplexed and offered as a socket provider to its opener.
				ReceiverSocket receiverSocket = socketPair.getSocket(true);
				ReceiverSocket senderSocket = socketPair.getSocket(false);

				// Create multiplexer
				ManagedMultiplexerSocket senderMultiplexerSocket = new ManagedMultiplexerSocket(
					senderSocket, 2, 10000, false);

				senderMultiplexerSocket.open(true);

				// Create socket provider
				SocketProvider multiplexedSocketProvider = new ManagedMultiplexedSocketProvider(
					senderMultiplexerSocket);

				// Create supervisor socket
				m_supervisorServer = new MultiCalorimeterSupervisorServer(this, receiverSocket);

				// Finally start open
				m_supervisorServer.startOpener(multiplexedSocketProvider);
			}
		}

		internal GaltaVan.LabAssistant.Devices.Implementations.IHeatsinkSetListener HeatsinkSetListener
		{
			get
			{
				// Null when there is no reader or the reader does not implement the listener
				// interface.
				return temperatureReader as GaltaVan.LabAssistant.Devices.Implementations.IHeatsinkSetListener;
			}
		}
		#endregion
		#region IDeviceContainee Members

		internal GaltaVan.LabAssistant.Devices.Device GetThermostatDevice()
		{
			GaltaVan.LabAssistant.Devices.IDeviceServer containee = temperatureReader as GaltaVan.LabAssistant.Devices.IDeviceServer;
			if (containee == null)
			{
				return null;
			}
			return containee.Device;
		}
		#endregion
		#region Misc internal code
		/// <summary>
		/// Just a shortcut because we have no TyepDef in C#...
		/// </summary>
		internal class ADReference
		{
			/// <summary>
			/// IndexRPC is the unit position in m_multicalorimeterRPCs. IndexAD is zero-based
			/// within that unit.
			/// </summary>
			internal readonly int IndexRPC;
			internal readonly int IndexAD;

			internal ADReference(int indexRPC, int indexAD)
			{
				IndexRPC = indexRPC;
				IndexAD = indexAD;
			}

			/// <summary>
			/// Value equality on both indices, so separately created references can find the same
			/// dictionary entries.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj.GetType() != typeof(ADReference))
				{
					return false;
				}

				ADReference other = (ADReference)obj;

				return other.IndexRPC == IndexRPC && other.IndexAD == IndexAD;
			}

			/// <summary>
			/// Equal references always hash the same. Example: (1, 2) hashes to 2 + 3232 = 3234.
			/// </summary>
			public override int GetHashCode()
			{
				return IndexAD + IndexRPC * 3232;
			}
		}

		internal int NumUnits
		{
			get
			{
				// Counts configured unit slots, connected or not.
				return m_multicalorimeterRPCs.Length;
			}
		}

		internal int? GetUnitSN(int indexUnit)
		{
			return m_rpcSNs[indexUnit];
		}

		internal MiniCalGrouping ConfigType
		{
			get
			{
				if (m_deviceConfig == null)
				{
					return MiniCalGrouping.LEGACY;
				}

				return m_deviceConfig.Grouping;
			}
		}

		internal int NumCalorimeters
		{
			get
			{
				// Includes undefined channels, which have null references.
				return m_adReferences.Length;
			}
		}

		/// <summary>
		/// Example: a group size of 8 with 6 channels gives 8. Legacy devices or a missing group
		/// size give the channel count.
		/// </summary>
		internal int MaxNumCalorimeters
		{
			get
			{
				int numCalorimeters = NumCalorimeters;
				if (m_deviceConfig != null)
				{
					int? groupSize = m_deviceConfig.GroupSize;
					if (groupSize.HasValue)
					{
						return Math.Max(groupSize.Value, numCalorimeters);
					}
				}
				return numCalorimeters;
			}
		}

		internal GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator.MiniCalHardwareId GetCalorimeterHardwareId(int indexCalorimeter)
		{
			// Out-of-range channels and legacy devices yield an empty hardware id rather than
			// throwing.
			if (indexCalorimeter < 0 || indexCalorimeter >= NumCalorimeters)
			{
				return new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator.MiniCalHardwareId();
			}

			if (m_deviceConfig != null)
			{
				return m_deviceConfig.IdList[indexCalorimeter];
			}

			return new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator.MiniCalHardwareId();
		}

		internal ADReference GetADReference(int indexCalorimeter)
		{
			if (indexCalorimeter < 0 || indexCalorimeter >= m_adReferences.Length)
			{
				return null;
			}

			return m_adReferences[indexCalorimeter];
		}

		/// <summary>
		/// Looks up a temporary key, which works because ADReference compares by value. Returns
		/// null for pairs not mapped to a channel.
		/// </summary>
		internal int? GetCalorimeterIndex(int indexRPC, int indexAD)
		{
			ADReference reference = new ADReference(indexRPC, indexAD);

			if (!m_calorimeterIndexByADRef.ContainsKey(reference))
			{
				return null;
			}

			return m_calorimeterIndexByADRef[reference];
		}

		/// <summary>
		/// Follows channel to reference to unit RPC to AD info. It returns null at the first
		/// missing link.
		/// </summary>
		internal string GetInfo(int indexCalorimeter)
		{
			ADReference reference = GetADReference(indexCalorimeter);
			if (reference == null)
			{
				return null;
			}

			TAM4MultiCalorimeterRPC rpc = GetMultiCalorimeterRPC(reference.IndexRPC);
			if (rpc == null)
			{
				return null;
			}

			return MultiCalRPCManager.GetInfo(rpc, reference.IndexAD);
		}

		internal IntEx GetCalorimeterSN(int indexCalorimeter)
		{
			string infoString = GetInfo(indexCalorimeter);

			return IntEx.FromNullable(MultiCalRPCManager.GetCalorimeterSN(infoString));
		}

		internal IntEx GetADSN(int indexCalorimeter)
		{
			string infoString = GetInfo(indexCalorimeter);

			return IntEx.FromNullable(MultiCalRPCManager.GetADSN(infoString));
		}

		private void DoSetOffset(int index, double offset, bool relative)
		{
			SupervisorServer.DoSetOffset(index, offset, relative);
		}

		/// <summary>
		/// On success, audits the new or relative offset. On failure, ActionFailure throws, so
		/// callers see a DeviceActionException or the original fatal exception.
		/// </summary>
		internal void SetOffset(int index, double offset, bool relative)
		{
			try
			{
				DoSetOffset(index, offset, relative);

				string fmt = relative ? "Offset changed with {0} W, relative to previous offset." : "Offset changed to {0} W";

				ActionSuccess(index, String.Format(fmt, offset));
			}
			catch (Exception e)
			{
				ActionFailure(index, "Failed to set offset.", e);
			}
		}

		/// <summary>
		/// Computes every offset first and applies them only afterwards, so a calculation failure
		/// on any channel changes no offset. Each offset is the filtered raw heat flow averaged
		/// over [from, to], multiplied by the channel's linear-transform gain. Example: 2.0e-6 W
		/// average and gain 1.05 give 2.1e-6 W. A failure while applying can leave earlier channels
		/// already changed.
		/// </summary>
		internal void CalculateAndSetOffset(int[] indices, double from, double to)
		{
			try
			{
				double[] offsets = new double[indices.Length];
				// Calculate in a "smart" order
				for (int i = 0; i < indices.Length; i++)
				{
					int indexCalorimeter = indices[i];

					TableValue rawPTableValue = histories[indexCalorimeter].filteredRawPHistory.History;

					Integrator signalIntegrator = new Integrator(rawPTableValue,
						"heatFlow", "time");

					try
					{
						double averageSignal = signalIntegrator.calculateAverage(from, to);
						double averageOutput = averageSignal; // Because of polynom, sum is average...
						double signalGain = SupervisorServer.GetLinTransformGain(indexCalorimeter, true) ;
							
						double offset = averageOutput * signalGain;
						
						// Results failing the validity check abort the whole batch before anything
						// is applied.
						if (!DoubleUtilities.IsValid(offset))
						{
							throw new CalculationFailedException("Failed to calculate offset");
						}

						offsets[i] = offset;
					}
					catch (Exception)
					{
						// Replaces any failure with a message naming the one-based channel number.
						throw new CalculationFailedException(
							String.Format("Failed to calculate offset for channel {0}", indexCalorimeter + 1));
					}
				}

				// Set in the "same" order as calculated, for easier debugging
				for (int i = 0; i < indices.Length; i++)
				{
					int indexCalorimeter = indices[i];
					double offset = offsets[i];

					DoSetOffset(indexCalorimeter, offset, false);
					const string fmt = "Offset changed to {0} W";
					ActionSuccess(indexCalorimeter, String.Format(fmt, offset));
				}
			}
			catch (Exception e)
			{
				ActionFailure("Failed to calculate and set offset", e);
			}
		}

		/// <summary>
		/// The timestamp is taken before the supervisor call, and NaN is passed as the final
		/// argument.
		/// </summary>
		internal void DefineGain(int index, double measuredSignal, double output, UserId idUser)
		{
			AbsTime time = AbsTime.Now;
			try
			{
				SupervisorServer.DefineGain(index, measuredSignal, output, idUser, time, Double.NaN);
				ActionSuccess(index, String.Format("New gain defined at output {0} W, measured signal was {1} W", output, measuredSignal));
			}
			catch (Exception e)
			{
				ActionFailure(index, "Failed to define gain.", e);
			}
		}

		/// <summary>
		/// Measures every channel first and defines gains only afterwards, so a measurement failure
		/// changes nothing. outputs must be parallel to indices, and all channels share one
		/// timestamp.
		/// </summary>
		internal void CalculateAndDefineGain(int[] indices, double from, double to, double[] outputs, UserId idUser)
		{
			AbsTime time = AbsTime.Now;
			try
			{
				double[] measuredSignals = new double[indices.Length];
				// Calculate in a "smart" order
				for (int i = 0; i < indices.Length; i++)
				{
					int indexCalorimeter = indices[i];
					TableValue rawPTableValue = histories[indexCalorimeter].filteredRawPHistory.History;

					Integrator signalIntegrator = new Integrator(rawPTableValue,
						"heatFlow", "time");

					try
					{
						double measuredSignal = signalIntegrator.calculateAverage(from, to);
						measuredSignals[i] = measuredSignal;
					}
					catch (Exception)
					{
						throw new CalculationFailedException(
							String.Format("Failed to calculate gain for channel {0}", indexCalorimeter + 1));
					}
				}

				// Set in the "same" order as calculated, for easier debugging
				for (int i = 0; i < indices.Length; i++)
				{
					int indexCalorimeter = indices[i];
					double measuredSignal = measuredSignals[i];

					SupervisorServer.DoDefineGainRaw(indexCalorimeter, measuredSignal, outputs[i], idUser, time, Double.NaN);
					const string fmt = "New gain defined at output {0} W, calculated signal was {1} W";
					ActionSuccess(indexCalorimeter, String.Format(fmt, outputs[i], measuredSignal));
				}
			}
			catch (Exception e)
			{
				ActionFailure("Failed to calculate and set gain", e);
			}
		}

		internal DoubleEx GetCurrentHeaterOutput(int index)
		{
			try
			{
				// Selects the channel by bit mask. Example: index 3 gives mask 8. A NaN reading or
				// an RPC failure yields an undefined result.
				double res = SupervisorServer.getHeaterOutput(1L << index);
				if(Double.IsNaN(res))
				{
					return DoubleEx.Undefined;
				}
				return new DoubleEx(res);
			}
			catch(RPCException)
			{
				return DoubleEx.Undefined;
			}
		}

		internal DoubleEx GetCurrentHeaterOutput(int[] indices)
		{
			try
			{
				long pattern = 0;
				for (int i = 0; i < indices.Length; i++)
				{
					// Builds a bit mask of the selected channels. Example: [0, 2] gives 5, and an
					// empty array gives 0. C# masks a long shift count to six bits, so only
					// indices 0 to 63 map to distinct bits.
					pattern |= 1L << indices[i];
				}
				double res = SupervisorServer.getHeaterOutput(pattern);
				if (Double.IsNaN(res))
				{
					return DoubleEx.Undefined;
				}
				return new DoubleEx(res);
			}
			catch (RPCException)
			{
				return DoubleEx.Undefined;
			}
		}

		internal bool IsDefined(int indexCalorimeter)
		{
			// A channel is defined only if it is within range and has a hardware reference.
			if (indexCalorimeter < 0 || indexCalorimeter >= m_adReferences.Length)
			{
				return false;
			}

			return m_adReferences[indexCalorimeter] != null;
		}

		/// <summary>
		/// Exposes as sub-devices the channels the supervisor reports as enabled, plus any listed
		/// in additionalEnables. Ids are decimal channel indices.
		/// </summary>
		internal void InitInternalIds(IntVector additionalEnables)
		{
			int numCalorimeters = NumCalorimeters;
			ArrayList l = new ArrayList();
			for(int i = 0; i < numCalorimeters; i++)
			{
				if(SupervisorServer.HasCalorimeterBeenEnabled(i) || additionalEnables.IndexOf(i) >= 0)
				{
					l.Add(i.ToString());
				}
			}

			InitInternalIds((string[])(l.ToArray(typeof(string))), true);
		}

		internal static readonly string publicADHardwareVectorPath = "publicData.calorimeterHardwareDatas";
		internal static readonly string privateADHardwareVectorPath = "privateData.privateHardwareData";
		internal static readonly string unitHardwareVectorPath = "publicData.unitHardwareDatas";

		// Reads serials from RPC and updates datavalues
		private void ReconstructSerialNos()
		{
			VectorValue unitHardwareDataVector = PersistentData.getVector(unitHardwareVectorPath);

			bool hasSerials = false;
			for (int i = 0; i < unitHardwareDataVector.Count; i++)
			{
				int? serialNo = DataSetUtil.GetOptionalInt((DataSet)(unitHardwareDataVector[i]), "serialNo");
				hasSerials |= serialNo.HasValue && serialNo.Value != 0;
			}

			if (hasSerials)
			{
				return;
			}

			int[] serials = GuessLegacySNOrder();

			if (serials == null)
			{
				return;
			}

			for (int indexUnit = 0; indexUnit < Math.Min(unitHardwareDataVector.Count, serials.Length); indexUnit++)
			{
				DataSet unitHardwareDataset = (DataSet)(unitHardwareDataVector[indexUnit]);

				int SN = serials[indexUnit];

				unitHardwareDataset.setInteger("serialNo", SN); 
			}
		}

		private TableValue addAdditionalHistory(DataSet histories, string tableName, string localizedTableName,
			string yValuesName, string localizedYValuesName, string unit)
		{
			return DataSetUtil.addTimedHistory(histories, tableName, localizedTableName, yValuesName, localizedYValuesName, unit);
		}

		/// <summary>
		/// Trims the unit and channel history vectors to the current counts, then builds the
		/// appenders for each unit and channel plus one bath temperature history. All appenders use
		/// the shared work postponer, either directly or through GetChannelWorkPostponer.
		/// </summary>
		private void AddHistories()
		{
			DataSet historiesDataSet = HistoriesData;

			int numUnits = NumUnits;
			VectorValue units = DataSetUtil.addLocalVector(historiesDataSet, "units", "Units");
			while (units.Count > numUnits)
			{
				units.RemoveAt(numUnits);
			}

			DataSet[] unitDataSets = new DataSet[numUnits];
			for (int i = 0; i < numUnits; i++)
			{
				unitDataSets[i] = DataSetUtil.addDataSet(units, i);
			}

			unitHistories = new UnitHistorySet[numUnits];
			for (int indexUnit = 0; indexUnit < numUnits; indexUnit++)
			{
				UnitHistorySet unitHistory = new UnitHistorySet();
				unitHistories[indexUnit] = unitHistory;
				DataSet unitHistoriesData = unitDataSets[indexUnit];

				unitHistory.cpuTemperature = new DelayedAppender(workPostponer,
					DataSetUtil.addTimedHistory(
					unitHistoriesData, "cpuTemperature",
					"CPU Temperature " + (indexUnit + 1),
					"temperature", LabAssistantResources.GetDefaultString("temperature"),
					"°C"), "temperature");
				unitHistory.filteredCPUTemperature = new DelayedAppender(workPostponer,
					DataSetUtil.addTimedHistory(
					unitHistoriesData, "filtCpuTemperature",
					"Filtered CPU Temperature " + (indexUnit + 1),
					"temperature", LabAssistantResources.GetDefaultString("temperature"),
					"°C"), "temperature");
			}

			int numChannels = NumCalorimeters;
			VectorValue units2 = DataSetUtil.addLocalVector(historiesDataSet, "channels", "Channels");
			while (units2.Count > numChannels)
			{
				units2.RemoveAt(numChannels);
			}

			DataSet[] channelDataSets = new DataSet[numChannels];
			for (int i = 0; i < numChannels; i++)
			{
				channelDataSets[i] = DataSetUtil.addDataSet(units2, i);
			}

			histories = new HistorySet[numChannels];
			for (int indexChannel = 0; indexChannel < numChannels; indexChannel++)
			{
				HistorySet history = new HistorySet();

				histories[indexChannel] = history;

				SequentialWorker postponer = GetChannelWorkPostponer(indexChannel);
				DataSet channelHistoriesData = channelDataSets[indexChannel];

				string fmt = LabAssistantResources.GetDefaultString("tam4MultiCalsignalHistory");
				string name  = string.Format(fmt, (indexChannel + 1).ToString());
				history.signalHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(channelHistoriesData, "signal", name,
					"heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W", 0.0000002),
					"heatFlow");

				history.tempAmpouleAHistory = new DelayedAppender(workPostponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "ampouleATemperature",
					"Ampoule A Temperature " + (indexChannel + 1),
					"temperature", LabAssistantResources.GetDefaultString("temperature"),
					"°C"), "temperature");

				history.ampoulePressureHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "ampoulePressure",
					"Ampoule pressure " + (indexChannel + 1),
					"pressure", "Pressure", "bar"), "pressure");

				// Registers a line-scatter plot of heat flow against time for the signal history.
				PredefinedValuePlot.addLineScatter(history.signalHistory.History, "signal", name,
					"time", "heatFlow", true);

				history.filteredCorrPHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "filteredCorrP",
					"Corrected heatflow " + (indexChannel + 1),
					"heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W"),
					"heatFlow");

				history.rawPHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "rawP",
					"Raw heatflow " + (indexChannel + 1),
					"heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W"),
					"heatFlow");

				history.rawPSideAHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "rawSignalSideA",
					"Raw heatflow side A " + (indexChannel + 1),
					"heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W"),
					"heatFlow");

				history.rawPSideBHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "rawSignalSideB",
					"Raw heatflow side B " + (indexChannel + 1),
					"heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W"),
					"heatFlow");

				history.rawADHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "rawAD",
					"Raw AD " + (indexChannel + 1),
					"ad", "AD", null),
					"ad");

				history.filteredRawPHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "filteredRawP",
					"Filtered heatflow " + (indexChannel + 1),
					"heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W"),
					"heatFlow");

				history.filteredDynCorrHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "filteredDynCorrP",
					"Filtered dynamically corrected heatflow " + (indexChannel + 1),
					"heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W"),
					"heatFlow");

				history.adAmpoulePressureHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "adAmpoulePressureSensor",
					"Ampoule pressure sensor AD " + (indexChannel + 1),
					"ad", "AD", null),
					"ad");

				history.uAmpoulePressureHistory = new DelayedAppender(postponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "uAmpoulePressureSensor",
					"Ampoule pressure sensor voltage " + (indexChannel + 1),
					"potential", "Potential", "V"),
					"potential");

				history.tempAmpouleBHistory = new DelayedAppender(workPostponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "ampouleBTemperature",
					"Ampoule B Temperature " + (indexChannel + 1),
					"temperature", LabAssistantResources.GetDefaultString("temperature"),
					"°C"), "temperature");

				history.tempHeatsinkHistory = new DelayedAppender(workPostponer,
					DataSetUtil.addTimedHistory(
					channelHistoriesData, "heatsinkTemperature",
					"Heatsink Temperature " + (indexChannel + 1),
					"temperature", LabAssistantResources.GetDefaultString("temperature"),
					"°C"), "temperature");
			}

			bathTemperatureHistory = new DelayedAppender(workPostponer,
				DataSetUtil.addTimedHistory(historiesDataSet, "bathTemperature",
				"Bath temperature",
				"temperature", LabAssistantResources.GetDefaultString("temperature"),
				"°C"), "temperature");
		}

		/// <summary>
		/// Returns the configured unit serials in first-seen order without sorting, or null for a
		/// legacy device.
		/// </summary>
		private int[] GuessLegacySNOrder()
		{
			if (m_deviceConfig == null)
			{
				return null;
			}
			List<int> serials = new List<int>();
			Dictionary<int, bool> guessedSerials = new Dictionary<int, bool>();

			MiniCalHardwareIdList configIdList = m_deviceConfig.IdList;
			for (int i = 0; i < configIdList.Count; i++)
			{
				MiniCalHardwareId configId = configIdList[i];
				if (configId.HasValue)
				{
					if (!guessedSerials.ContainsKey(configId.UnitSN.Value))
					{
						guessedSerials.Add(configId.UnitSN.Value, true);
						serials.Add(configId.UnitSN.Value);
					}
				}
			}

			return serials.ToArray();
		}

		/// <summary>
		/// Returns the distinct AD indices this unit serves, in ascending order. Example:
		/// references (0,4), (1,0), (0,1), (0,4) give [1,4] for unit 0.
		/// </summary>
		private int[] GetRPCADIndices(int indexRPC)
		{
			List<int> indices = new List<int>();
			for (int i = 0; i < m_adReferences.Length; i++)
			{
				ADReference referenceElement = m_adReferences[i];
				if (referenceElement != null
					&&
					referenceElement.IndexRPC == indexRPC
					&&
					!indices.Contains(referenceElement.IndexAD))
				{
					indices.Add(referenceElement.IndexAD);
				}
			}

			int[] sortedIndices = SortIntArray(indices.ToArray());

			return sortedIndices;

		}

		// Moves calorimeters to the indices specified by SNs
		// SNs are stored in config and/or in hardware
		// Hardware at the end of the unit vector without corresponding hardware
		// (ie it has been removed from the device config) remains empty.
		// It may be moved back into the device at any time.
		private void OrderHardwareVectors()
		{
			VectorValue unitHardwareDataVector = PersistentData.getVector(unitHardwareVectorPath);
			VectorValue publicHardwareDataSubVectors = PersistentData.getVector(publicADHardwareVectorPath);
			VectorValue privateHardwareDataSubVectors = PersistentData.getVector(privateADHardwareVectorPath);

			// Brings the stored entry whose serial matches unit i to position i. If none matches,
			// new empty entries are inserted there. Example: configured [17, 42] and stored [42,
			// 99] insert 17 at 0, leave 42 at 1 and make 99 surplus. A null serial in legacy mode
			// stops the loop.
			for (int i = 0; i < m_rpcSNs.Length; i++) 
			{
				int? SN = m_rpcSNs[i];
				if (!SN.HasValue)
				{
					break;
				}

				// Scan for existing unit hardware index
				 int? existingIndex = null;
				 for (int testIndex = 0; testIndex < unitHardwareDataVector.Count; testIndex++ ) 
				 {
					 DataSet datasetToTest = (DataSet)(unitHardwareDataVector[testIndex]);

					 int? curSN = DataSetUtil.GetOptionalInt(datasetToTest, "serialNo");
					 if(curSN.HasValue) 
					 {
						 if (curSN == SN.Value)
						 {
							 existingIndex = testIndex;
							 break;
						 }
					 }
				 }

				 if (existingIndex.HasValue)
				 {
					 // The unit, public and private vectors are moved by the same positions, so
					 // they stay parallel.
					 MoveVectorElement(unitHardwareDataVector, existingIndex.Value, i);
					 MoveVectorElement(publicHardwareDataSubVectors, existingIndex.Value, i);
					 MoveVectorElement(privateHardwareDataSubVectors, existingIndex.Value, i);
				 }
				 else
				 {
					 DataSet unitHardwareDataset = new DataSet();
					 unitHardwareDataVector.Insert(i, unitHardwareDataset);
					 unitHardwareDataset.setInteger("serialNo", SN.Value);

					 // Add empty ADs (those still remaining will be kept!)
					 publicHardwareDataSubVectors.Insert(i, new VectorValue());
					 privateHardwareDataSubVectors.Insert(i, new VectorValue());
				 }
			}

			// Remove surplus units
			for (int i = m_rpcSNs.Length; i < unitHardwareDataVector.Count; i++)
			{
				DataSet deviceHardwareDataset = (DataSet)(unitHardwareDataVector[i]);

				int? SN = DataSetUtil.GetOptionalInt(deviceHardwareDataset, "serialNo");
				if (!SN.HasValue || SN.Value == 0)
				{
					// Means device entry was added to surplus positions within the length, removed and re-added (as below)
					continue;
				}

				VectorValue publicHardwareDataSubVector = (VectorValue)(publicHardwareDataSubVectors[i]);
				VectorValue privateHardwareDataSubVector = (VectorValue)(privateHardwareDataSubVectors[i]);

				// Check AD association, in case associations have been updated
				ReconstructADIndices(publicHardwareDataSubVector);

				for (int j = 0; j < publicHardwareDataSubVector.Count; j++)
				{
					DataSet publicDataset = (DataSet) (publicHardwareDataSubVector[j]);
					DataSet privateDataset = (DataSet) (privateHardwareDataSubVector[j]);
					int? index = DataSetUtil.GetOptionalInt(publicDataset, "indexAD");
					if (index.HasValue)
					{
						int? adSerial = DataSetUtil.GetOptionalInt(publicDataset, "adSN");
						PurgedADCalibrationData purged = new PurgedADCalibrationData(publicDataset, privateDataset);
						PurgedCalibrationDataManager.Purge(SN.Value, index.Value, adSerial, purged);
					}
				}
			}

			TrimSize(unitHardwareDataVector, m_rpcSNs.Length);
			TrimSize(publicHardwareDataSubVectors, m_rpcSNs.Length);
			TrimSize(privateHardwareDataSubVectors, m_rpcSNs.Length);
		}

		/// <summary>
		/// Returns the position of the first entry whose stored indexAD matches, or null when there
		/// is none.
		/// </summary>
		private int? FindADHardwareData(VectorValue publicADSubVector, int indexAD)
		{
			for (int i = 0; i < publicADSubVector.Count; i++)
			{
				DataSet publicADDataset = (DataSet)(publicADSubVector[i]);
				int? curAD = DataSetUtil.GetOptionalInt(publicADDataset, "indexAD");

				if (curAD.HasValue && curAD.Value == indexAD)
				{
					return i;
				}
			}
			return null;
		}

		/// <summary>
		/// Removes the element, then reinserts it at the target, shifting the elements in between.
		/// Example: moving index 2 to 0 in [a,b,c] gives [c,a,b].
		/// </summary>
		private static void MoveVectorElement(VectorValue vector, int srcIndex, int dstIndex)
		{
			if (srcIndex == dstIndex)
			{
				return;
			}

			Value elem = vector[srcIndex];
			vector.RemoveAt(srcIndex);
			vector.Insert(dstIndex, elem);
		}

		private bool AnyADIndices(VectorValue publicADSubVector)
		{
			for (int i = 0; i < publicADSubVector.Count; i++)
			{
				DataSet curADData = (DataSet)(publicADSubVector[i]);
				if (DataSetUtil.GetOptionalInt(curADData, "indexAD").HasValue)
				{
					return true;
				}
			}

			return false;
		}

		// Maintains consistency with ADReferences
		private void ReconstructADIndices(VectorValue publicADSubVector)
		{
			// Quite ok: For backwards compatability, to match legacy RPC parsing
			if (AnyADIndices(publicADSubVector))
			{
				return;
			}

			for (int indexADRef = 0; indexADRef < publicADSubVector.Count; indexADRef++)
			{
				DataSet currentADDataset = (DataSet)(publicADSubVector[indexADRef]);
				currentADDataset.setInteger("indexAD", indexADRef);
			}
		}

		/// <summary>
		/// Removes elements from the end until at most maxCount remain. A vector already that small
		/// is left unchanged.
		/// </summary>
		private void TrimSize(VectorValue vectorValue, int maxCount)
		{
			while (vectorValue.Count > maxCount)
			{
				vectorValue.RemoveAt(maxCount);
			}
		}

		/// <summary>
		/// Builds the new reverse map before replacing either field, skipping null entries and
		/// keeping the first channel for each pair. The array is cloned so later changes to the
		/// caller's array do not affect the device.
		/// </summary>
		private void SetADReferenceArray(ADReference[] adReferences)
		{
			Dictionary<ADReference, int> calorimeterIndexByADRef = new Dictionary<ADReference, int>();
			for (int i = 0; i < adReferences.Length; i++)
			{
				ADReference adRef = adReferences[i];

				if (adRef == null)
				{
					continue;
				}

				if (!calorimeterIndexByADRef.ContainsKey(adRef))
				{
					calorimeterIndexByADRef.Add(adRef, i);
				}
			}
			m_adReferences = (ADReference[])adReferences.Clone();
			m_calorimeterIndexByADRef = calorimeterIndexByADRef;
		}
		#endregion

		#region Member access
		/// <summary>
		/// Returns null when the id is unknown or belongs to another device type.
		/// </summary>
		internal static MultiCalorimeterServerDevice GetDevice(int idDevice)
		{
			string serverDeviceString = DeviceUtil.getIdDeviceString(idDevice);
			IServerDevice interfaceDevice = ServerDeviceManager.getDevice(serverDeviceString);
			if (interfaceDevice is MultiCalorimeterServerDevice)
			{
				return (MultiCalorimeterServerDevice)interfaceDevice;
			}
			return null;
		}

		/// <summary>
		/// Filled in InitDataSet with one entry per configured (unit, AD) pair and read through the
		/// channel accessors below.
		/// </summary>
		private Dictionary<ADReference, DataSet> m_publicADHardwareDatas = new Dictionary<ADReference, DataSet>();
		private Dictionary<ADReference, DataSet> m_privateADHardwareDatas = new Dictionary<ADReference, DataSet>();

		internal DataSet GetPublicADHardwareData(int indexCalorimeter)
		{
			ADReference adRef = GetADReference(indexCalorimeter);
			if (adRef == null)
			{
				// Not defined
				return null;
			}

			if (!m_publicADHardwareDatas.ContainsKey(adRef))
			{
				return null;
			}
			return m_publicADHardwareDatas[adRef];
		}

		internal DataSet GetPrivateADHardwareData(int indexCalorimeter)
		{
			ADReference adRef = GetADReference(indexCalorimeter);
			if (adRef == null)
			{
				// Not defined
				return null;
			}

			if (!m_privateADHardwareDatas.ContainsKey(adRef))
			{
				return null;
			}
			return m_privateADHardwareDatas[adRef];
		}

		/// <summary>
		/// Finds the stored dataset by reference and builds an indexed path such as
		/// publicData.calorimeterHardwareDatas[1][3]. It returns null when the dataset is not
		/// found.
		/// </summary>
		internal string GetPathPublicADHardwareData(int indexCalorimeter)
		{
			DataSet dataSet = GetPublicADHardwareData(indexCalorimeter);
			VectorValue vector = PersistentData.getVector(publicADHardwareVectorPath);

			// Yeah, yeah, O(C^2)...
			for (int indexRPC = 0; indexRPC < vector.Count; indexRPC++)
			{
				VectorValue subVector = (VectorValue)(vector[indexRPC]);
				for (int indexAD = 0; indexAD < subVector.Count; indexAD++)
				{
					DataSet compDataSet = (DataSet)(subVector[indexAD]);
					if (compDataSet == dataSet)
					{
						return publicADHardwareVectorPath + "[" + indexRPC + "][" + indexAD + "]";
					}
				}
			}
			return null;
		}
		#endregion

		#region IDevice Members

		protected override void ReportNameChanged(string name, string shortName)
		{
			DeviceImpl.ReportNameChanged(name, shortName);
		}

		/// <summary>
		/// Gets a short, "product type" description of the device, used e.g. when
		/// suggesting a default name for a device. Should not include data such as serial no.
		/// Intended to be product specific (e.g. localized product name) and should return
		/// something such as "TAM4", "Thermodect" etc.
		/// </summary>
		/// <returns>Short device product name description.</returns>
		protected override string getProductNameShort()
		{
			return "Multicalorimeter";
		}

		/// <summary>
		/// Generates a generic device name with a device identifier and the current hostname.
		/// </summary>
		/// <param name="hostName">The current host name of the machine.</param>
		/// <returns>The device name with a generic name.</returns>
		protected override String GetGenericName(string hostName)
		{
			string nameFormat = LabAssistantResources.GetDefaultString("tam4MultiCalDeviceName");

			return string.Format(nameFormat, IdDevice, hostName);
		}

		/// <summary>
		/// Terminates the device.
		/// </summary>
		public override void Terminate()
		{
			workPostponer.Stop();
			m_warningServer.Dispose();
		}

		protected override string GetSubDeviceName(string internalId)
		{
			// Converts the zero-based internal id into a one-based label. Example: "2" becomes
			// channel 3. A non-numeric id throws.
			int indexCalorimeter = int.Parse(internalId) + 1;
			return String.Format(LabAssistantResources.GetDefaultString("mc_ch#"), indexCalorimeter);
		}
		#endregion

		/// <summary>
		/// Runs once per successful start claim. The supervisor is initialized with the root
		/// dataset before the RPCs are configured, and UI views and sub-device ids exist before the
		/// device is published to both managers. RPC errors propagate to the snooper, which resets
		/// the started flag. Dataset errors are only reported.
		/// </summary>
		private void Startup()
		{
			try
			{
				m_supervisorServer.Initialize(multicalorimeterData);
				StartupRPCs();

				// Create all UI assemblies based on hardware data
				int numCalorimeters = NumCalorimeters;
				for (int i = 0; i < numCalorimeters; i++)
				{
					// Make sure UI assembly data exists
					UpdateUIAssembly(i);
				}

				InitInternalIds();

				ServerDeviceManager.newDevice(this);

				DeviceManager.Local.AddDevice(deviceImpl, hPendingDevice);

				// Clears the purged-calibration cache once the device is registered.
				PurgedCalibrationDataManager.ClearCache();
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		internal void InitInternalIds()
		{
			// Publishes only the channels the supervisor reports as enabled.
			InitInternalIds(new IntVector());
		}

		private RegulatorListener regulatorListener;
		private MultiCalorimeterDeviceImpl deviceImpl;
		private RPCSnooper m_rpcSnooper;

		private UnitHistorySet[] unitHistories = null;
		private HistorySet[] histories = null;
		#region IDeviceContainee Members
		/// <summary>
		/// Set by AddContainer and RemoveContainer, and read under the instance lock by
		/// updateIdThermostat.
		/// </summary>
		internal TemperatureReader temperatureReader;
		#endregion
	}
}
