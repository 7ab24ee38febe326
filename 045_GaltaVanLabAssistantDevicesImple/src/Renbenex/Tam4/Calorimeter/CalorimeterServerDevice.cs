/*
 * Server-side device object for a calorimeter that is reached through two RPC clients: a
 * calorimeter RPC and a supervisor RPC. The constructor builds the persistent, volatile and
 * history data sets and the delayed history appenders, then registers an RPCSnooper. Once both RPC
 * clients for this device id have connected, startup pushes revision-dependent gain, report and
 * supervisor settings to the hardware, attaches the listeners and registers the device with the
 * server and local device managers. Every DelayedAppender and the DelayedSetter share one
 * SequentialWorker, so all history writes are queued on one thread. A thermostat container becomes
 * the bath: its inflow temperature reports are wired to the supervisor server, and the nested
 * Heatsink is offered to it.
 */
using System;
using System.Threading;
using GaltaVan;
using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analyzing;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Persistence;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using TAM4CalorimeterMeasurementType = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.TAM3CalorimeterMeasurementType;
using GainMode = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.HeaterGainMode;
                 
         
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Also acts as a TemperatureRangeCalibratee, by handing the request to the supervisor server,
	/// and as an IDeviceContainee, by tracking a thermostat container as its bath.
	/// </summary>
	public class CalorimeterServerDevice : RPCServerDevice, TemperatureRangeCalibratee, IDeviceContainee
	{
		/// <summary>
		/// The board indices are passed to readType and readInfo. NumMeasuredPoints sizes
		/// heaterMeasureHistories: addHistories fills 13 slots indexed by MeasurePoint values, so
		/// every MeasurePoint used as an index must be below 13.
		/// </summary>
		const int BoardCPU = 0, BoardHeater = 1, BoardNanoAmplifier = 2, NumMeasuredPoints = 13;
	
		#region private fields
		/// <summary>
		/// Assigned in RPCSnooper.clientConnected when a calorimeter client with this device id
		/// connects. FetchRevisionData, CalorimeterRPCInfo, UnitSN and startupRPCs use it without a
		/// null check, so they depend on that connection having happened.
		/// </summary>
		internal TAM4CalorimeterRPC calorimeterRPC;
		/// <summary>
		/// Assigned in RPCSnooper.clientConnected. Startup waits until both this and calorimeterRPC
		/// are non-null.
		/// </summary>
		internal TAM4CalorimeterSupervisorRPC supervisorRPC;
				
		/// <summary>
		/// Created in clientConnected as soon as the calorimeter RPC arrives, before startup.
		/// SetBath, UpdateUIAssembly, startupRPCs and initiateTemperatureRangeCalibration all
		/// dereference it.
		/// </summary>
		internal CalorimeterSupervisorServer supervisorServer;
		/// <summary>
		/// Subscribed at the end of the constructor. clientConnected removes it again only after a
		/// startup that did not throw.
		/// </summary>
		RPCSnooper rpcSnooper;
		/// <summary>
		/// Read and written only under lock on this object. It stops a second client connection
		/// from starting the device twice, and it is set back to false when startup throws an
		/// RPCException.
		/// </summary>
		bool isStarted = false;
		/// <summary>
		/// Created and attached in startupRPCs, after the configuration calls.
		/// </summary>
		private CalorimeterListener calorimeterListener;	
		private CalorimeterSupervisorListener supervisorListener;
		private CalorimeterDeviceImpl deviceImpl;
			
		/// <summary>
		/// Read from the CPU board info key "snCal" at the end of startupRPCs. Until then it is
		/// null, and GetGenericName shows "unknown" in its place.
		/// </summary>
		private string calorimeterSerialNo;
		/// <summary>
		/// Taken from the "rev" entry of the nano amplifier board info. ApproxLoGain and
		/// startupRPCs pass it to BoardRevUtil.
		/// </summary>
		private string nanoRev;
		/// <summary>
		/// Set by FetchRevisionData, so ApproxLoGain fetches the revision lazily and only while no
		/// fetch has completed.
		/// </summary>
		private bool knowNanoRev = false;
		/// <summary>
		/// Computed in startupRPCs. It stays false if an exception ends that block before the line
		/// is reached.
		/// </summary>
		private bool hasVeryLowGain = false;
		
		/// <summary>
		/// Root set that joins the persistent, volatile and history sets under "persistentData",
		/// "volatileData" and "histories". This is why GetGenericName reads
		/// "persistentData.publicData.calorimeterType". It is also passed to
		/// CalorimeterSupervisorServer.InitDataSet.
		/// </summary>
		internal DataSet calorimeterData;
		/// <summary>
		/// The "publicData.heaterData" subset of the persistent data, created in InitDataSet.
		/// </summary>
		protected DataSet heaterData;
		
		/// <summary>
		/// Each DelayedAppender wraps one timed history table together with the name of its y
		/// column, and hands appends to workPostponer instead of writing them on the caller's
		/// thread.
		/// </summary>
		internal DelayedAppender signalHistory;
		internal DelayedAppender rawADHistory;
		internal DelayedAppender rawSignalHistory;
		internal DelayedAppender rawSignalAHistory;
		internal DelayedAppender rawSignalBHistory;
		internal DelayedAppender uRawBHistory;
		internal DelayedAppender feedbackDAHistory;
		internal DelayedAppender feedbackSignalHistory;
		internal DelayedAppender heaterTPHistory;
		internal DelayedAppender filtPHistory;
		internal DelayedAppender filtFeedbackHistory;
		internal DelayedAppender heaterHistory;
		internal DelayedAppender heaterADAHistory;
		internal DelayedAppender heaterBDAHistory;
		internal DelayedAppender heaterAHistory;
		internal DelayedAppender heaterBHistory;
		internal DelayedAppender targetPHistory;
		internal DelayedAppender qualityMeanHistory;
		internal DelayedAppender qualityStdDevHistory;
		internal DelayedAppender laplaceHeaterEstHistory;
		internal DelayedAppender laplaceRemainderHistory;
		internal DelayedAppender laplaceHeaterEstFutureHistory;
		internal DelayedAppender dynCorrFeedbackHistory;
		internal DelayedAppender filtDynCorrFeedbackHistory;
		
		internal DelayedAppender twitchynessHistory;
		internal DelayedAppender heatsinkTempHistory;
		internal DelayedAppender ampouleATempHistory;
		internal DelayedAppender ampouleBTempHistory;
		/// <summary>
		/// Unlike the tables above, this is an event history and is not wrapped in a
		/// DelayedAppender.
		/// </summary>
		protected VectorValue calibrationEventHistory;
		
		internal DelayedAppender corrPHistory;
		internal DelayedAppender filtCorrPHistory;
		
		/// <summary>
		/// Indexed by (int)MeasurePoint and sized NumMeasuredPoints; addHistories assigns all 13
		/// slots.
		/// </summary>
		internal DelayedAppender[] heaterMeasureHistories;	// uAInt, uAExt, uBInt, uBExt, uX, iRefA, iRefB, iRefX, uRef, uGND
		/// <summary>
		/// These refer to the same appender objects as the UPeltier, UPressureSensor and
		/// UAmpoulePressureSensor slots of heaterMeasureHistories.
		/// </summary>
		internal DelayedAppender uPeltierHistory, uPressureSensorHistory, uAmpoulePressureSensorHistory;
		
		internal DelayedAppender pressureHistory;
		internal DelayedAppender ampoulePressureHistory;
		
		internal DelayedAppender peltierDTHistory, peltierHeatsinkTHistory, slackerTHistory;
		internal DelayedAppender daPeltierHistory;
		
		/// <summary>
		/// The volatile "publicData.currentSignal" value, in watts.
		/// </summary>
		internal FloatValue currentSignalValue;
		/// <summary>
		/// Writes to currentSignalValue through workPostponer using DelayedSetMethod.Latest.
		/// </summary>
		internal DelayedSetter currentSignal;
		
		/// <summary>
		/// Changed only through SetBath; it is null whenever no IBath container is attached.
		/// </summary>
		private IBath bath;
		/// <summary>
		/// The nested Heatsink view of this device. SetBath offers it to a bath that implements
		/// IHeatsinkSetListener.
		/// </summary>
		private IHeatsink heatsink;
		/// <summary>
		/// The bath cast with "as", or null. SetBath keeps it so it can later call RemoveHeatsink
		/// on the same object.
		/// </summary>
		internal IHeatsinkSetListener heatsinkSetListener;
		/// <summary>
		/// The handle returned by AddHeatsink, passed back to RemoveHeatsink when the bath changes.
		/// </summary>
		internal IHeatsinkListener heatsinkListener;
		/// <summary>
		/// Cache filled by ApproxLoGain from the board revision; its Valid flag controls when it is
		/// recomputed.
		/// </summary>
		private DoubleEx approxLoGain;
		/// <summary>
		/// The one worker thread behind every delayed appender and setter. It is started in the
		/// constructor and stopped in Terminate.
		/// </summary>
		private SequentialWorker workPostponer = new SequentialWorker();
		
		#endregion
		
		#region ctor, property getters
		/// <summary>
		/// The snooper is subscribed last, after the worker, the data sets, the histories and
		/// deviceImpl exist. Connection callbacks that reach clientConnected and startup use all of
		/// these.
		/// </summary>
		public CalorimeterServerDevice(int idDevice) : base("TM0x4001", idDevice)
		{
			rpcSnooper = new RPCSnooper(this);
			
			// Started before InitDataSet, because InitDataSet and addHistories bind every
			// DelayedAppender and the DelayedSetter to this worker.
			workPostponer.Start(ThreadPriority.Normal, true, "Calorimeter");
			
			heatsink = new Heatsink(this);
			
			InitDataSet();
			InitLoggers();
			
			this.deviceImpl = new CalorimeterDeviceImpl(this);
			
			RemoteDeviceManager.addSubscriber(rpcSnooper);
		}
		
		internal CalorimeterSupervisorServer SupervisorServer
		{
			get { return supervisorServer; }
		}
		
		internal CalorimeterDeviceImpl DeviceImpl
		{
			get { return deviceImpl; }
		}
	
		internal DataSet CalData
		{
			get { return calorimeterData; }
		}
		
		internal SequentialWorker WorkPostponer
		{
			get { return workPostponer; }
		}
		
		/// <summary>
		///		Returns null if no thermostat is connected.
		/// </summary>
		/// 
		internal IBath Bath
		{
			get { return bath; }
		}
		
		/// <summary>
		/// The first read can cost RPCs: if the revision is not known yet, FetchRevisionData issues
		/// three readType calls. The gain for that revision is then cached in approxLoGain, so
		/// later reads return the cached value.
		/// </summary>
		internal double ApproxLoGain
		{
			get
			{
				if ( !knowNanoRev )
				{
					FetchRevisionData();
				}
				
				if ( !approxLoGain.Valid )
				{
					approxLoGain = BoardRevUtil.GetNanoApproxLowGain( nanoRev );
				}
				
				return approxLoGain.Value;
			}
		}
		
		/// <summary>
		/// Reflects what startupRPCs found: the amplifier revision supports very low gain and the
		/// firmware implements "EnableVeryLowGainAB".
		/// </summary>
		internal bool HasVeryLowGain
		{
			get { return hasVeryLowGain; }
		}
		#endregion
		
		

		protected override void ReportNameChanged(string name, string shortName)
		{
			DeviceImpl.ReportNameChanged( name, shortName );
		}

		protected override string getProductNameShort()
		{
			return "Calorimeter";
		}
		
		/// <summary>
		/// The integer calorimeter type selects a label: three known types map to fixed labels and
		/// any other value keeps "Unknown". The resource key is "tam4CalDeviceName" plus that
		/// label, and the serial number is put into its {0} slot. Example: type Cal3220 with no
		/// serial read yet gives key "tam4CalDeviceName3220", formatted with "unknown". When the
		/// resource is missing, a literal English fallback naming the label and the serial is
		/// returned.
		/// </summary>
		protected override string GetGenericName( string hostName )
		{
			CalorimeterType type = ( CalorimeterType   )calorimeterData.getRawInteger( "persistentData.publicData.calorimeterType" );
			
			string calTypeName = "Unknown";
			
			switch ( type )
			{
				case CalorimeterType.Cal3201:		calTypeName = "3201";	break;
				case CalorimeterType.Cal3220:		calTypeName = "3220";	break;
				case CalorimeterType.CalMicroReactor:	calTypeName = "604211";	break;
			}
		
			string	serNoStr = calorimeterSerialNo;
			
			if ( serNoStr == null ) serNoStr = "unknown";
		
			string unlocalizedName = "tam4CalDeviceName" + calTypeName;
			
			string	fmt = LabAssistantResources.GetDefaultString( unlocalizedName );
			
			if ( fmt == null )
				return "Unknown type of calorimeter \"" + calTypeName + "\" #" + serNoStr;
				
			string	res = string.Format( fmt, serNoStr );

			return res;
		}
		
		#region method Terminate
		/// <summary>
		/// Stopping the worker ends the processing of queued history appends and delayed sets.
		/// </summary>
		public override void Terminate()
		{
			workPostponer.Stop();
		}
		#endregion

		#region method FetchRevisionData
		/// <summary>
		/// Reads the type string of all three boards, but parses only the nano amplifier reply, for
		/// its "rev" entry. knowNanoRev becomes true whatever the lookup returns. An RPCException
		/// from any readType leaves it false, so ApproxLoGain tries again on its next read.
		/// </summary>
		private void FetchRevisionData()
		{			
			calorimeterRPC.readType( BoardCPU );
			calorimeterRPC.readType( BoardHeater );
				
			string nanoInfo = calorimeterRPC.readType( BoardNanoAmplifier );
			
			nanoRev = DeviceUtil.lookupInfoData( nanoInfo, "rev" );
			knowNanoRev = true;
		}
		#endregion
		
		#region method startupRPCs
		/// <summary>
		/// Runs under lock on this object, the same monitor that clientConnected and
		/// updateIdThermostat take. The order is: revision, low-gain default, very-low-gain
		/// capability, reporting setup, the supervisor configuration pushes, heater measurement and
		/// cooler setup, offset compensation, and finally the serial number. An RPCException or
		/// DataSetException is reported, the rest of the sequence is skipped, and the method still
		/// goes on to attach both listeners, so the exception does not reach startup.
		/// </summary>
		private void startupRPCs()
		{
			lock( this )
			{
				try
				{
					FetchRevisionData();
				
					{
						// Replaces the default low gain only while it has never been calibrated
						// and still equals the revision-independent value that InitDataSet wrote.
						// Any calibrated or changed gain is kept. The exact double comparison
						// works because both sides come from the same BoardRevUtil call with a
						// null revision.
						DataSet loGain = PersistentData.getDataSet( "publicData.adCoefficients.loGainData" );
						
						double	approxGain = BoardRevUtil.GetNanoApproxLowGain( null );
						
						if ( loGain.getTime( "timeLastCalibration" ) == null && loGain.getRawFloat( "gain" ) == approxGain )
						{
							double	nominalGain = BoardRevUtil.GetNanoApproxLowGain( nanoRev );
							
							loGain.setFloat( "gain", nominalGain );
						}
					}
				
					// Needs both the board revision and the firmware's support of the
					// "EnableVeryLowGainAB" call.
					hasVeryLowGain = BoardRevUtil.HasNanoVeryLowGain( nanoRev ) && calorimeterRPC.implements( "EnableVeryLowGainAB" );
					
					calorimeterRPC.SetBitMux( 0x6C8B );
					
					// Turns on TwinHeaterOutput reports, which arrive at
					// CalorimeterListener.TwinHeaterOutput once the listener is attached below.
					calorimeterRPC.SetReportEnable( "TwinHeaterOutput", true );
				
					// Pushes the data-set configuration to the supervisor in this order, ending
					// with the dynamic model update.
					supervisorServer.sendHeaterADData();
					supervisorServer.setFuzzyParameters();
					supervisorServer.sendReportCalibrationLump();
					supervisorServer.sendRegulationData();
					supervisorServer.sendADData();
					supervisorServer.sendHeatflowCorrectionData();
					supervisorServer.sendHeaterData();
					supervisorServer.UpdateDynamicModel();
				
					// -1 has every bit set in two's complement, so the whole mask is set.
					calorimeterRPC.SetHeaterMeasurementMask( -1 );
					// The cooler DA value is zeroed first and its output is then disabled.
					calorimeterRPC.setCoolerDA( 0.0f );
					calorimeterRPC.enableCoolerDA( false );
					
					calorimeterRPC.SetOffsetCompensation( 0.5 );
					calorimeterRPC.SetOffsetCompensation( 0.5 );
				
					// Reads the CPU board info again, this time for its "snCal" entry, which
					// GetGenericName uses.
					string nanoInfo = calorimeterRPC.readInfo( BoardCPU );
					calorimeterSerialNo = DeviceUtil.lookupInfoData( nanoInfo, "snCal" );
				}
				catch( RPCException e )
				{
					Unexpected.exception( e );
				}
				catch( DataSetException e )
				{
					Unexpected.exception( e );
				}
				
				// The listeners are attached only after configuration, so callbacks from the RPCs
				// above do not reach them during setup.
				calorimeterListener = new CalorimeterListener( this );
				
				calorimeterRPC.addListener( calorimeterListener );
			
				supervisorListener = new CalorimeterSupervisorListener( this );
			
				supervisorRPC.addListener( supervisorListener );
			}
		}
		#endregion
		
		#region method startup
		/// <summary>
		/// Order matters here. The RPC configuration runs first, then the supervisor is
		/// initialized. UpdateUIAssembly needs supervisorServer.CurrentMeasurementType. The device
		/// is registered with ServerDeviceManager and the local DeviceManager last, so it becomes
		/// visible only once configured. An RPCException from these steps propagates to
		/// RPCSnooper.clientConnected, which resets isStarted.
		/// </summary>
		private void startup()
		{
			startupRPCs();
		
			supervisorServer.initialize();
			UpdateUIAssembly();
			
			ServerDeviceManager.newDevice( this );
			
			DeviceManager.Local.AddDevice( deviceImpl );
		}
		#endregion
		
		#region helper methods

		/// <summary>
		/// Creates or gets the subset at path and adds the four PID entries "p", "i", "d" and
		/// "filter".
		/// </summary>
		private static void addExtendedPID( DataSet destDataset, string path, double p, double i, double d, double filter )
		{
			DataSet pid = DataSetUtil.addDataSet( destDataset, path );
			
			DataSetUtil.addFloatValue( pid, "p", p );
			DataSetUtil.addFloatValue( pid, "i", i );
			DataSetUtil.addFloatValue( pid, "d", d );
			DataSetUtil.addFloatValue( pid, "filter", filter );
		}

		/// <summary>
		/// Same as the overload above, but every entry is tagged with valueVersion through
		/// DataSetUtil.AddFloatValue.
		/// </summary>
		private static void addExtendedPID( DataSet destDataset, string path, double p, double i, double d, double filter, int valueVersion )
		{
			DataSet pid = DataSetUtil.addDataSet( destDataset, path );
			
			DataSetUtil.AddFloatValue( pid, "p", p, valueVersion );
			DataSetUtil.AddFloatValue( pid, "i", i, valueVersion );
			DataSetUtil.AddFloatValue( pid, "d", d, valueVersion );
			DataSetUtil.AddFloatValue( pid, "filter", filter, valueVersion );
		}
		
		/// <summary>
		/// Maps a HeaterIndex to the name of its sub data set: "A", "B" or "external". Any other
		/// index gives an empty name. InitDataSet calls this for each index below
		/// HeaterIndex.NumHeaters.
		/// </summary>
		private string getHeaterName( int index )
		{
			switch( ( HeaterIndex )index )
			{
				case HeaterIndex.HeaterA:	return "A";
				case HeaterIndex.HeaterB:	return "B";
				case HeaterIndex.HeaterExternal:	return "external";
				default:				return "";
			}
		}

		#endregion
		
		private bool shouldCollectAdditionalData()
		{
			return true;
		}
		
		/// <summary>
		/// A non-null expectedNoise chooses the addTimedHistory overload that stores it; otherwise
		/// the overload without noise is used. The table is wrapped in a DelayedAppender on
		/// workPostponer, bound to the yValuesName column.
		/// </summary>
		private DelayedAppender addAdditionalHistory( DataSet histories, string tableName, string localizedTableName, string yValuesName, string localizedYValuesName, string unit, double? expectedNoise )
		{
			TableValue table;
		
			if ( expectedNoise != null )
			
				table = DataSetUtil.addTimedHistory( histories, tableName, localizedTableName, yValuesName, localizedYValuesName, unit, (double)expectedNoise );
				
			else
				table = DataSetUtil.addTimedHistory( histories, tableName, localizedTableName, yValuesName, localizedYValuesName, unit );
				
			return new DelayedAppender( workPostponer, table, yValuesName );
		}
		
		/// <summary>
		/// The shortcut for histories without an expected noise value.
		/// </summary>
		private DelayedAppender addAdditionalHistory( DataSet histories, string tableName, string localizedTableName, string yValuesName, string localizedYValuesName, string unit )
		{
			return addAdditionalHistory( histories, tableName, localizedTableName, yValuesName, localizedYValuesName, unit, null );
		}
		
		/// <summary>
		/// Every table is created in the base HistoriesData set. signalHistory and the two ampoule
		/// temperature tables are built directly so they can use localized names, and signalHistory
		/// also carries an expected noise of 1e-8 W. The others go through addAdditionalHistory
		/// with fixed English names. The calibration event history is a separate event list.
		/// </summary>
		private void addHistories()
		{
			DataSet histories = base.HistoriesData;
			
			// 0.00000001 is 1e-8 W of expected noise; rawSignalHistory below uses 2e-8 W.
			signalHistory = new DelayedAppender( workPostponer, DataSetUtil.addTimedHistory( histories, "signal", LabAssistantResources.GetDefaultString( "signalHistory" ), "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"), "W", 0.00000001 ), "heatFlow" );
			
			rawADHistory = addAdditionalHistory( histories, "rawAD", "Raw AD", "ad", "AD", null );
			
			rawSignalHistory = addAdditionalHistory( histories, "rawSignal", "Raw signal", "heatFlow", "Heat flow", "W", 0.00000002 );
			
			rawSignalAHistory = addAdditionalHistory( histories, "rawSignalSideA", "Raw signal side A", "heatFlow", "Heat flow", "W" );
			rawSignalBHistory = addAdditionalHistory( histories, "rawSignalSideB", "Raw signal side B", "heatFlow", "Heat flow", "W" );
			
			uRawBHistory = addAdditionalHistory( histories, "uRawSideB", "Measured voltage side B", "potential", "Potential", "V" );
			
			feedbackDAHistory = addAdditionalHistory( histories, "feedbackDA", "Feedback DA", "da", "DA", null );
			
			feedbackSignalHistory = addAdditionalHistory( histories, "feedbackSignal", "Feedback signal", "heatFlow", "Heat flow", "W" );
			
			heaterTPHistory = addAdditionalHistory( histories, "heaterTP", "Heater TP", "ad", "AD", null );
			
			
			heaterHistory = addAdditionalHistory( histories, "heater", "Heater", "power", "Power", "W" );
			
			heaterADAHistory = addAdditionalHistory( histories, "heaterADA", "Heater A DA", "da", "DA", null );
			heaterBDAHistory = addAdditionalHistory( histories, "heaterBDA", "Heater B DA", "da", "DA", null );
			
			heaterAHistory = addAdditionalHistory( histories, "heaterA", "Heater A", "power", "Power", "W" );
			heaterBHistory = addAdditionalHistory( histories, "heaterB", "Heater B", "power", "Power", "W" );
			
			targetPHistory = addAdditionalHistory( histories, "targetP", "Target P", "heatFlow", "Heat flow", "W" );
			
			filtPHistory = addAdditionalHistory( histories, "filteredP", "Filtered P", "heatFlow", "Heat flow", "W" );
			filtFeedbackHistory = addAdditionalHistory( histories, "filteredFeedback", "Filtered feedback", "heatFlow", "Heat flow", "W" );
			
			qualityMeanHistory = addAdditionalHistory( histories, "regulationQualityMean", "Regulation quality mean", "heatFlow", "Heat flow", "W" );
			qualityStdDevHistory = addAdditionalHistory( histories, "regulationQualityStdDev", "Regulation quality std deviation", "heatFlow", "Heat flow", "W" );
			
			laplaceHeaterEstHistory = addAdditionalHistory( histories, "laplaceEstimatedHeater", "Laplace estimated heater", "power", "Power", "W" );
			laplaceRemainderHistory = addAdditionalHistory( histories, "laplaceRemainder", "Laplace remainder", "power", "Power", "W" );
			laplaceHeaterEstFutureHistory = addAdditionalHistory( histories, "laplaceEstimatedHeaterFuture", "Laplace estimated heater future", "power", "Power", "W" );
			
			dynCorrFeedbackHistory = addAdditionalHistory( histories, "dynamicallyCorrectedFeedback", "Dynamically corrected feedback", "heatFlow", "Heat flow", "W" );
			filtDynCorrFeedbackHistory = addAdditionalHistory( histories, "filteredDynamicallyCorrectedFeedback", "Filtered dynamically corrected feedback", "heatFlow", "Heat flow", "W" );
			
			twitchynessHistory = addAdditionalHistory( histories, "twitchyness", "Regulator twitchyness", "twitchyness", "", "" );
			
			heatsinkTempHistory = addAdditionalHistory( histories, "heatsinkTemperature", "Heatsink Temperature", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C" );
			ampouleATempHistory = new DelayedAppender( workPostponer, DataSetUtil.addTimedHistory( histories, "ampouleATemperature", "Ampoule A Temperature", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C" ), "temperature" ); 
			ampouleBTempHistory = new DelayedAppender( workPostponer, DataSetUtil.addTimedHistory( histories, "ampouleBTemperature", "Ampoule B Temperature", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C" ), "temperature" );
			
			corrPHistory = addAdditionalHistory( histories, "corrP", "Corr P", "heatFlow", "Heat flow", "W" );
			filtCorrPHistory = addAdditionalHistory( histories, "filtCorrP", "Filtered corr P", "heatFlow", "Heat flow", "W" );

			// Every slot is assigned below by its MeasurePoint value; a slot that was not assigned
			// would stay null.
			heaterMeasureHistories = new DelayedAppender[ NumMeasuredPoints ];
			
			heaterMeasureHistories[ ( int )MeasurePoint.UAInternal ] = addAdditionalHistory( histories, "heaterFeedbackUAInternal", "Heater feedback uAInternal", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.UAExternal ] = addAdditionalHistory( histories, "heaterFeedbackUAExternal", "Heater feedback uAExternal", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.UBInternal ] = addAdditionalHistory( histories, "heaterFeedbackUBInternal", "Heater feedback uBInternal", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.UBExternal ] = addAdditionalHistory( histories, "heaterFeedbackUBExternal", "Heater feedback uBExternal", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.UX ] = addAdditionalHistory( histories, "heaterFeedbackUX", "Heater feedback uX", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.IRefA ] = addAdditionalHistory( histories, "heaterFeedbackIRefA", "Heater feedback iRefA", "current", "Current", "A" );
			heaterMeasureHistories[ ( int )MeasurePoint.IRefB ] = addAdditionalHistory( histories, "heaterFeedbackIRefB", "Heater feedback iRefB", "current", "Current", "A" );
			heaterMeasureHistories[ ( int )MeasurePoint.IRefX ] = addAdditionalHistory( histories, "heaterFeedbackIRefX", "Heater feedback iRefX", "current", "Current", "A" );
			heaterMeasureHistories[ ( int )MeasurePoint.URef ] = addAdditionalHistory( histories, "heaterFeedbackURef", "Heater feedback uRef", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.UGND ] = addAdditionalHistory( histories, "heaterFeedbackUGround", "Heater feedback uGround", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.UPeltier ] = addAdditionalHistory( histories, "uPeltier", "Heatsink peltier detector voltage", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.UPressureSensor ] = addAdditionalHistory
				( histories, "uPressureSensor", "Pressure sensor voltage", "potential", "Potential", "V" );
			heaterMeasureHistories[ ( int )MeasurePoint.UAmpoulePressureSensor ] = addAdditionalHistory
				( histories, "uAmpoulePressureSensor", "Ampoule pressure sensor voltage", "potential", "Potential", "V" );
			
			// These aliases must be read after the array slots are filled, or they would be null.
			uPeltierHistory = heaterMeasureHistories[ ( int )MeasurePoint.UPeltier ];
			uPressureSensorHistory = heaterMeasureHistories[ ( int )MeasurePoint.UPressureSensor ];
			uAmpoulePressureSensorHistory = heaterMeasureHistories[ ( int )MeasurePoint.UAmpoulePressureSensor ];
			
			peltierDTHistory = addAdditionalHistory( histories, "peltierDT", "Peltier DT", "temperature", "Temperature", "K" );
			peltierHeatsinkTHistory = addAdditionalHistory( histories, "peltierHeatsinkT", "Peltier T", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C" );
			slackerTHistory = addAdditionalHistory( histories, "slackerT", "Slacker T", "temperature", LabAssistantResources.GetDefaultString("temperature"), "°C" );
			daPeltierHistory = addAdditionalHistory( histories, "daPeltier", "Heatsink peltier da output", "da", "DA", null );
		
			pressureHistory = addAdditionalHistory( histories, "pressure", "Pressure", "pressure", "Pressure", "bar" );
			ampoulePressureHistory = addAdditionalHistory( histories, "ampoulePressure", "Ampoule pressure", "pressure", "Pressure", "bar" );
			
			calibrationEventHistory = DataSetUtil.addEventHistory( histories, "calibrationEvent", "Calibration event" );
		}
		
		#region method InitDataSet
		/// <summary>
		/// base.InitDataSet(true) runs first, because it provides the PersistentData, VolatileData
		/// and HistoriesData sets that everything here hangs off. Defaults are then added subset by
		/// subset, including the histories and the UI assembly sets. The supervisor server adds its
		/// own part last. A DataSetException is reported, and every step after the failing one is
		/// skipped.
		/// </summary>
		protected void InitDataSet()
		{
			try
			{
				base.InitDataSet( true );
				
				calorimeterData = new DataSet( "TAM4CalorimeterData" );
				
				calorimeterData.addValue( PersistentData, "persistentData" );
				calorimeterData.addValue( VolatileData, "volatileData" );
				calorimeterData.addValue( HistoriesData, "histories" );
				
				DataSet persistentData = PersistentData;
				DataSet volatileData = VolatileData;
				
				// Starts as null; updateIdThermostat writes the bath's device id here after a
				// container change.
				volatileData.setString( "publicData.idThermostat", null );
				
				// A StringValue under this path is removed so that addIntegerValue can create the
				// integer that GetGenericName reads with getRawInteger.
				if ( persistentData.getValueWeak( "publicData.calorimeterType" ) is StringValue )
					persistentData.removeValue( "publicData.calorimeterType" );

				DataSetUtil.addIntegerValue( persistentData, "publicData.calorimeterType", ( int )CalorimeterType.Cal3201 );
				DataSetUtil.addIntegerValue( persistentData, "publicData.ampoulePeltierType", ( int )AmpoulePeltierType.None );
				
				DataSet flashInfo = DataSetUtil.addDataSet( persistentData, "publicData.flashInfo" );
				DataSetUtil.addStringValue( flashInfo, "guidSync", null);
				DataSetUtil.addTimeValue( flashInfo, "timeSync" );
				DataSetUtil.addTimeValue( flashInfo, "timeLastCalibration" );
				DataSetUtil.addStringValue( flashInfo, "guidSyncIgnore", null);
				
				DataSetUtil.addIntegerValue( persistentData, "publicData.measurementType", ( int )TAM4CalorimeterMeasurementType.DirectMeasurement );
				DataSetUtil.addBooleanValue( persistentData, "publicData.differentialMeasurement", true );

				DataSetUtil.addIntegerValue( persistentData, "publicData.shortCircuitOverride", ( int )ShortCircuitOverride.Normal );
				
				// Called after base.InitDataSet so HistoriesData exists. The worker that the
				// appenders use is already running at this point.
				addHistories();				
				
				DataSet calibrationData = DataSetUtil.addDataSet( persistentData, "publicData.calibrationData" );
				DataSetUtil.addFloatValue( calibrationData, "power", 1.0E-6 );
				DataSetUtil.addFloatValue( calibrationData, "duration", 30.0 );
				DataSetUtil.addIntegerValue( calibrationData, "heater", ( int )HeaterIndex.HeaterA );

				DataSet gainCalibrationData = DataSetUtil.addDataSet( persistentData, "publicData.gainCalibrationData" );
				DataSetUtil.addFloatValue( gainCalibrationData, "steadyStatePower", UtoPCalibrator.DefaultOutputPower );
				DataSetUtil.addFloatValue( gainCalibrationData, "pulsePower", IntegralUtoPCalibrator.DefaultOutputPower );
				DataSetUtil.addBooleanValue( gainCalibrationData, "usePulseCalibration", true );
				
				currentSignalValue = DataSetUtil.addFloatValue( volatileData, "publicData.currentSignal", "W" );
				// Later writes through currentSignal only take effect on workPostponer; with the
				// Latest method, the most recent value is the one that counts.
				currentSignal = new DelayedSetter( workPostponer, currentSignalValue, DelayedSetMethod.Latest );
				
				DataSetUtil.addPIDParameters( persistentData, "publicData.slowRegulationPID", 5.0, 0.2, 0.0 );
				
				DataSet regulationData = DataSetUtil.addDataSet( persistentData, "publicData.regulationData" );
				
				addExtendedPID( regulationData, "alertPID", 20.0, 1.0, 0.0, 0.0 );
				addExtendedPID( regulationData, "meekPID", 1.0, 0.02, 0.0, 1.0, ( int )IXULVersion.Io13 );
	
				DataSetUtil.AddFloatValue( regulationData, "braceIInhibitTau", 120.0, ( int )IXULVersion.Io13 );
				DataSetUtil.addFloatValue( regulationData, "braceIInhibitAmplitude", 10000.0 );
				DataSetUtil.addFloatValue( regulationData, "maxTimeConstant", 5.0 );

				DataSet thresholds = DataSetUtil.addDataSet( regulationData, "thresholds" );
				
				DataSetUtil.AddFloatValue( thresholds, "mean", 1.0E6, ( int )IXULVersion.AprilFools98 );
				DataSetUtil.AddFloatValue( thresholds, "stdDev", 1.0E-7, ( int )IXULVersion.AprilFools98 );
				DataSetUtil.AddFloatValue( thresholds, "peak", 1.0E6, ( int )IXULVersion.AprilFools98 );
				
				// With p = 8 the plain PID gets i = 8/40 = 0.2, d = 0 and filter = 1.
				double p = 8;
				
				addExtendedPID( regulationData, "plainPID", p, p/40, 0, 1 );
				
				DataSet heaterAdData = DataSetUtil.addDataSet( persistentData, "publicData.heaterAdData" );
				// Creates one subset per heater ("A", "B", "external"), each with a 2.5 reference
				// voltage and a 50 reference resistance.
				for( int idx = 0; idx < ( int )HeaterIndex.NumHeaters; idx++ )
				{
					string name = getHeaterName( idx );
					
					DataSet set1 = DataSetUtil.addDataSet( heaterAdData, name );
					DataSetUtil.addFloatValue( set1, "uRef", 2.5 );
					DataSetUtil.addFloatValue( set1, "rRef", 50.0 );
				}

				DataSetUtil.addTimeValue( heaterAdData, "timeLastCalibration" );

				DataSet adCoefficients = DataSetUtil.addDataSet( persistentData, "publicData.adCoefficients" );
				
				DataSetUtil.addFloatValue( adCoefficients, "offset", 0.5 );
				DataSetUtil.addFloatValue( adCoefficients, "uToP", 1.1 );
				DataSetUtil.addFloatValue( adCoefficients, "temperatureLastCalibration" );
				DataSetUtil.addTimeValue( adCoefficients, "timeLastCalibration" );
				
				// Tagged with IXULVersion.Io13, like the other AddFloatValue and AddBooleanValue
				// entries with a version argument.
				DataSetUtil.AddBooleanValue( adCoefficients, "wantVeryLowGainAB", false, ( int )IXULVersion.Io13 );
				
				// Lo gain
				DataSet lgData = DataSetUtil.addDataSet( adCoefficients, "loGainData" );
				
				// A null revision gives the revision-independent default. startupRPCs swaps it for
				// the nominal gain of the actual board while it is still uncalibrated.
				double nominalGain = BoardRevUtil.GetNanoApproxLowGain( null );
				
				DataSetUtil.addFloatValue( lgData, "gain", nominalGain );
				DataSetUtil.addFloatValue( lgData, "adAdditionalOffset", 0.0 );
				DataSetUtil.addTimeValue( lgData, "timeLastCalibration" );
				
				DataSet temperatureDynamicsData = DataSetUtil.addDataSet( persistentData, "publicData.temperatureDynamics" );
				
				DataSetUtil.addFloatValue( temperatureDynamicsData, "uAToDT", 0.0 );
				DataSetUtil.addFloatValue( temperatureDynamicsData, "uBToDT", 0.0 );
				DataSetUtil.addFloatValue( temperatureDynamicsData, "uAToDTDt", 0.0 );
				DataSetUtil.addFloatValue( temperatureDynamicsData, "uBToDTDt", 0.0 );
				// Heatsink.GetTau takes the reciprocal of this constant after correction. An
				// uncorrected 1/3600 would give a tau of 3600.
				DataSetUtil.addFloatValue( temperatureDynamicsData, "DTBathToDTDt", 1.0/3600 );
				DataSetUtil.addFloatValue( temperatureDynamicsData, "uHeatsinkToDT", -20.0 );
				DataSetUtil.addFloatValue( temperatureDynamicsData, "uHeatsinkOffset", 0.0 );
				DataSetUtil.addFloatValue( temperatureDynamicsData, "tauBath", 0.0 );
				DataSetUtil.addFloatValue( temperatureDynamicsData, "temperatureLastCalibration" );
				DataSetUtil.addTimeValue( temperatureDynamicsData, "timeLastCalibration" );
				
				DataSetUtil.addVector( persistentData, "privateData.temperatureCalibrationVector" );
				
				DataSet temperatureCalibration = DataSetUtil.addDataSet( persistentData, "privateData.temperatureCalibration" );
				
				DataSetUtil.addVector( temperatureCalibration, "uHeatsinkOffset" );
				DataSetUtil.addVector( temperatureCalibration, "adOffset" );
				
				DataSetUtil.addBooleanValue( persistentData, "publicData.gainSelectorEnabled", true );
				
				heaterData = DataSetUtil.addDataSet( persistentData, "publicData.heaterData" );
				
				DataSetUtil.addIntegerValue( heaterData, "regulationHeater", ( int )HeaterIndex.HeaterA );
				DataSetUtil.addIntegerValue( heaterData, "counterHeater", ( int )HeaterIndex.HeaterExternal );
				DataSetUtil.addIntegerValue( heaterData, "calibrationHeater", ( int )HeaterIndex.HeaterA );
				DataSetUtil.addFloatValue( heaterData, "counterPower", 0.0 );
				DataSetUtil.addIntegerValue( heaterData, "gainMode", ( int )GainMode.AutoHighGain );
				DataSetUtil.addFloatValue( heaterData, "fixGain", 1.0 );
				
				// The heater sets reuse the same names as above, each with a resistance of 50 and
				// a current reference of 1/32 = 0.03125.
				for( int idx = 0; idx < ( int )HeaterIndex.NumHeaters; idx++ )
				{
					string name = getHeaterName( idx );
					
					DataSet heaterSet = DataSetUtil.addDataSet( heaterData, name );
					
					DataSetUtil.addFloatValue( heaterSet, "resistance", 50.0 );
					DataSetUtil.addFloatValue( heaterSet, "currentReference", 1.0 / 32 );
					DataSetUtil.addFloatValue( heaterSet, "temperatureLastCalibration" );
					DataSetUtil.addTimeValue( heaterSet, "timeLastCalibration" );
				}

				// The gain is shared. The offset is split into "unregulated" and "feedback", and
				// UpdateUIAssembly chooses between them according to the measurement type.
				DataSet linTransformData = DataSetUtil.addDataSet( persistentData, "publicData.linTransformData" );
				
				DataSetUtil.addFloatValue( linTransformData, "gain", 1.0 );
				
				DataSet unregulatedData = DataSetUtil.addDataSet( linTransformData, "unregulated" );	
				
				DataSetUtil.addFloatValue( unregulatedData, "offset", 0.0 );
				
				DataSet feedbackData = DataSetUtil.addDataSet( linTransformData, "feedback" );	
				
				DataSetUtil.addFloatValue( feedbackData, "offset", 0.0 );
				
				DataSetUtil.addFloatValue( linTransformData, "temperatureLastCalibration" );
				DataSetUtil.addTimeValue( linTransformData, "timeLastCalibration" );
				DataSetUtil.addStringValue( linTransformData, "guidUserLastCalibration", null );
				DataSetUtil.addStringValue( linTransformData, "guidResultsLastCalibration", null );
				DataSetUtil.addIntegerValue( linTransformData, "methodLastCalibration" );
				DataSetUtil.addBooleanValue( linTransformData, "hiGainLastCalibration", false );
				
				DataSet dynCorrData = DataSetUtil.addDataSet( persistentData, "publicData.dynamicCorrection" );	
				
				DataSetUtil.addFloatValue( dynCorrData, "tau1PlusTau2", 35.0 );
				DataSetUtil.addFloatValue( dynCorrData, "tau1MulTau2", 0.0 );
				DataSetUtil.addFloatValue( dynCorrData, "temperatureLastCalibration" );
				DataSetUtil.addTimeValue( dynCorrData, "timeLastCalibration" );
				DataSetUtil.addStringValue( dynCorrData, "guidUserLastCalibration", null );
				DataSetUtil.addStringValue( dynCorrData, "guidResultsLastCalibration", null );
				
				DataSet feedbackDynCorrData = DataSetUtil.addDataSet( persistentData, "publicData.feedbackDynamicCorrection" );	
				DataSetUtil.addFloatValue( feedbackDynCorrData, "tau", 10.0 );	
				DataSetUtil.addTimeValue( feedbackDynCorrData, "timeLastCalibration" );

				DataSet filterData = DataSetUtil.addDataSet( persistentData, "publicData.filterData" );
				
				DataSetUtil.AddFloatValue( filterData, "rawTimeconstant", 20.0, ( int )IXULVersion.Io13 );
				DataSetUtil.AddFloatValue( filterData, "rawCorrDiffTimeconstant", 20.0, ( int )IXULVersion.Io13 );
				DataSetUtil.AddFloatValue( filterData, "rawCorrTimeconstant", 20.0, ( int )IXULVersion.Io13 );
				DataSetUtil.AddFloatValue( filterData, "feedbackTimeconstant", 25.0, ( int )IXULVersion.Io13 );
				
				DataSet regulationMethodData = DataSetUtil.addDataSet( persistentData, "publicData.regulationMethodData" );
				
				DataSetUtil.addIntegerValue( regulationMethodData, "method", ( int )RegulationMethod.DynamicModelDoubleIntegral );
				DataSetUtil.addFloatValue( regulationMethodData, "constant1", 1.0E-7 );
				DataSetUtil.addFloatValue( regulationMethodData, "constant2", 1.0E-7 );
				DataSetUtil.addFloatValue( regulationMethodData, "constant3", 0.0 );
				
				DataSet filtData = DataSetUtil.addDataSet( persistentData, "publicData.regulationFilterData" );
				
				DataSetUtil.AddFloatValue( filtData, "qualityTau", 20.0, ( int )IXULVersion.Io13 );
				DataSetUtil.AddFloatValue( filtData, "qualityPeakTau", 40.0, ( int )IXULVersion.Io13 );
				
				DataSet pressureSensor = DataSetUtil.addDataSet( persistentData, "publicData.pressureSensor" );
				
				DataSetUtil.addBooleanValue( pressureSensor, "hasSensor", false );
				DataSetUtil.addFloatValue( pressureSensor, "uZeroBar", 0.0 );
				DataSetUtil.addFloatValue( pressureSensor, "uOneBar", 2.32 );
				DataSetUtil.addFloatValue( pressureSensor, "P_A" );
				DataSetUtil.addFloatValue( pressureSensor, "P_B" );
				DataSetUtil.addIntegerValue( pressureSensor, "calibrationType" );
				
				DataSet ampouleSensor = DataSetUtil.addDataSet( persistentData, "publicData.ampoulePressureSensor" );
				
				DataSetUtil.addBooleanValue( ampouleSensor, "hasSensor", false );
				DataSetUtil.addFloatValue( ampouleSensor, "uZeroBar", 0.0 );
				DataSetUtil.addFloatValue( ampouleSensor, "uOneBar", 2.32 );
				DataSetUtil.addFloatValue( ampouleSensor, "P_A" );
				DataSetUtil.addFloatValue( ampouleSensor, "P_B" );
				DataSetUtil.addIntegerValue( ampouleSensor, "calibrationType" );
				DataSetUtil.addStringValue( ampouleSensor, "idSensor", null );
				
				// The volatile state flags. isVacant starts true and is kept up to date by
				// StateMonitor.
				DataSet prD = DataSetUtil.addDataSet( volatileData, "publicData.stateData" );
				
				DataSetUtil.addBooleanValue( prD, "isPerformingHeaterPulse", false );
				DataSetUtil.addBooleanValue( prD, "isCalibratingHeaterAD", false );
				DataSetUtil.addBooleanValue( prD, "isCalibratingHeater", false );
				DataSetUtil.addBooleanValue( prD, "isCalibratingRawDyn", false );
				DataSetUtil.addBooleanValue( prD, "isCalibratingGain", false );
				DataSetUtil.addBooleanValue( prD, "isCalibratingGainRatio", false );
				DataSetUtil.addBooleanValue( prD, "isCalibratingTemperatureDynamics", false );
				
				DataSetUtil.addBooleanValue( prD, "isHiGain", false );
				DataSetUtil.addBooleanValue( prD, "isPerformingInitialShortCircuit", false );
				DataSetUtil.addBooleanValue( prD, "isRegulatingUPtOffset", false );
				
				DataSetUtil.addBooleanValue( prD, "isVacant", true );
				
				StateMonitor monitor = new StateMonitor( this, prD );
				
				// The handler runs on every value change in this subset. Its own write to isVacant
				// fires the event again, but the second pass finds nothing to change.
				prD.ValueChanged += new ValueChangedEventHandler( monitor.StateChanged );
				
				DataSet uiAssemblies = DataSetUtil.addDataSet( volatileData, "publicData.uiAssemblies" );
				
				DataSet heaterPulse = DataSetUtil.addDataSet( uiAssemblies, "heaterPulse" );
				heaterPulse.addValue( calibrationData.getValue( "power" ), "power" );
				heaterPulse.addValue( calibrationData.getValue( "duration" ), "duration" );
				
				// The heater side shown in the UI starts at heater A and is not tied to
				// calibrationData's "heater" entry.
				IntegerValue heaterSide = new IntegerValue( ( int )HeaterIndex.HeaterA );
				
				heaterPulse.addValue( heaterSide, "side" );
				heaterPulse.addValue( prD.getValue( "isPerformingHeaterPulse" ), "running" );
				heaterPulse.addValue( prD.getValue( "isVacant" ), "allowStart" );
				
				DataSet heatFlowGainCalData = DataSetUtil.addDataSet( uiAssemblies, "heatFlowGainCalData" );
				heatFlowGainCalData.addValue( prD.getValue( "isCalibratingGain" ), "running" );
				// These placeholders (gain 1, offset 0, empty time) remain until UpdateUIAssembly
				// replaces them with the linTransformData values.
				heatFlowGainCalData.addValue( new FloatValue(1.0), "gain" );
				heatFlowGainCalData.addValue( new FloatValue(0.0), "offset" );
				heatFlowGainCalData.addValue( new TimeValue(), "timeLastCalibration" );
				heatFlowGainCalData.addValue( prD.getValue( "isVacant" ), "allowStart" );
				
				// Lets the supervisor server add its own entries to the same root set, with the
				// same path prefixes.
				CalorimeterSupervisorServer.InitDataSet( calorimeterData );
				
			}
			catch ( DataSetException e )
			{
				Unexpected.exception ( e );
			}
		}
		#endregion
		

		
		#region updateIdThermostat
		/// <summary>
		/// Runs on a thread-pool thread that AddContainer or RemoveContainer queued. It reads the
		/// current bath under lock, so a SetBath that ran in the meantime is reflected. Writes the
		/// bath's IdDevice when the bath is a ServerDevice, and null otherwise, including when no
		/// bath is attached. Any exception is only reported.
		/// </summary>
		private void updateIdThermostat( object state )
		{
			try
			{
			
				IBath currBath;
				string idDevice;
				
				lock( this )
				{
					currBath = bath;

					idDevice = null;
					
					if ( currBath is ServerDevice )
						idDevice = ( ( ServerDevice )( object )currBath ).IdDevice;

					VolatileData.setString( "publicData.idThermostat", idDevice );
				}
			}
			catch( Exception e )
			{
				Unexpected.exception( e );
			}
		}
		#endregion
	
		/// <summary>
		/// Undoes the old bath's wiring before switching: it removes the inflow temperature handler
		/// and the heatsink registration. It then wires up the new bath and resets the supervisor's
		/// temperature state. Removing with a new delegate works because C# delegates with the same
		/// target and method compare equal. supervisorServer must exist, so this runs only after a
		/// calorimeter client has connected.
		/// </summary>
		private void SetBath( IBath bath )
		{
			if ( this.bath != null )
			{
				this.bath.BathInflowTemperatureReporter.TemperatureReport -= new TemperatureEventHandler( supervisorServer.Thermostat_TemperatureInflowReport );
			}
			
			if ( heatsinkSetListener != null )
			{
				heatsinkSetListener.RemoveHeatsink( heatsinkListener );
				heatsinkListener = null;
			}
			
			
			this.bath = bath;
			// "as" yields null for a bath that does not implement IHeatsinkSetListener, and for a
			// null bath, so heatsink registration is then skipped.
			this.heatsinkSetListener = bath as IHeatsinkSetListener;
			
			if ( this.bath != null )
			{
				this.bath.BathInflowTemperatureReporter.TemperatureReport += new TemperatureEventHandler( supervisorServer.Thermostat_TemperatureInflowReport );
			}
			
			if ( heatsinkSetListener != null )
			{
				heatsinkListener = heatsinkSetListener.AddHeatsink( heatsink );
			}
			
			supervisorServer.ResetTemperatureState();
		}

		#region IDeviceContainee Members
		/// <summary>
		/// Only an IBath container changes the bath; the thermostat id is updated afterwards on the
		/// thread pool. The container change is reported for every container, bath or not.
		/// </summary>
		public void AddContainer( GaltaVan.LabAssistant.Devices.IServerDevice device )
		{
			AdvancedLogger
				.Debug( "CalorimeterServerDevice.AddContainer( " + device.GetType().ToString() + " ) id:" + IdDevice );
			
			if ( device is IBath )
			{	
				SetBath( (IBath)device );
				ThreadPoolEx.QueueUserWorkItem( new WaitCallback( updateIdThermostat ) );
			}
			
			deviceImpl.ReportContainerDevicesChanged();
		}
		#endregion

		#region IDeviceContainee Members
		/// <summary>
		/// The container is compared by reference with the current bath. SetBath(null) detaches
		/// everything and attaches nothing.
		/// </summary>
		public void RemoveContainer( GaltaVan.LabAssistant.Devices.IServerDevice device )
		{
			if ( device == bath )
			{	
				SetBath( null );
				ThreadPoolEx.QueueUserWorkItem( new WaitCallback( updateIdThermostat ) );
			}
			
			deviceImpl.ReportContainerDevicesChanged();
		}
		#endregion
		
		/// <summary>
		/// The heatsink that this device presents to a bath. Every answer is read from the owner's
		/// supervisor server when it is asked for.
		/// </summary>
		private class Heatsink : IHeatsink
		{
			CalorimeterServerDevice owner;
			
			internal Heatsink( CalorimeterServerDevice owner )
			{
				this.owner = owner;
			}
		
			#region IHeatsink Members

			/// <summary>
			/// Uses the owning device's id, so each calorimeter has a distinct heatsink id.
			/// </summary>
			public HeatsinkId Id
			{
				get { return new HeatsinkId( owner.IdDevice ); }
			}

			/// <summary>
			/// True only when the supervisor has a heatsink detector and the Peltier is in
			/// actual-temperature regulation mode.
			/// </summary>
			public bool AllowsCoaxing
			{
				get 
				{ 
					if ( !owner.SupervisorServer.HasHeatsinkDetector ) return false;
					
					return owner.SupervisorServer.PeltierRegulationMode == PeltierMode.ActualTemperatureRegulation;
				}
			}

			/// <summary>
			/// Takes the reciprocal of the corrected DTBathToDTDt constant at the given time.
			/// Example: a corrected constant of 1/3600 gives a tau of 3600.
			/// </summary>
			public double GetTau( AbsTime time )
			{
				TemperatureDynamicsParameters par = owner.SupervisorServer.getTemperatureDynamicsParameters();
				
				double denom = par.DTBathToDTDt.getCorrectedConstant( time );
				double tau = 1 / denom;
				
				return tau;
			}
			
			/// <summary>
			/// GetTau evaluated at the current time.
			/// </summary>
			public double Tau
			{
				get 
				{ 
					AbsTime time = AbsTime.Now;
					
					return GetTau( time );
				}
			}

			/// <summary>
			/// True for the Standard and SecondSensor Peltier modes; any other mode reports no
			/// regulator.
			/// </summary>
			public bool HasRegulator
			{
				get 
				{
					PeltierMode mode = owner.SupervisorServer.PeltierRegulationMode;
					
					return mode == PeltierMode.Standard || mode == PeltierMode.SecondSensor;
				}
			}
			
			/// <summary>
			/// Whatever the supervisor returns is passed back to the caller.
			/// </summary>
			public bool ActivateRegulator()
			{
				return owner.SupervisorServer.ActivateHeatsinkRegulator();
			}
			#endregion
		}
		
		#region class StateMonitor
		/// <summary>
		/// Derives isVacant from the seven activity flags in the stateData set. It holds the
		/// BooleanValue objects that were present when it was constructed.
		/// </summary>
		class StateMonitor
		{
			CalorimeterServerDevice owner;
			
			DataSet calStateData;
			BooleanValue isPerformingHeaterPulseVal;
			BooleanValue isCalibratingHeaterADVal;
			BooleanValue isCalibratingHeaterVal;
			BooleanValue isCalibratingRawDynVal;
			BooleanValue isCalibratingGainVal;
			BooleanValue isCalibratingGainRatioVal;
			BooleanValue isCalibratingTemperatureDynamicsVal;
			BooleanValue isVacantVal;
			
			internal StateMonitor( CalorimeterServerDevice owner, DataSet calStateData )
			{
				this.owner = owner;
				this.calStateData = calStateData;
				
				isPerformingHeaterPulseVal = ( BooleanValue )calStateData.getValue( "isPerformingHeaterPulse" );
				isCalibratingHeaterADVal = ( BooleanValue )calStateData.getValue( "isCalibratingHeaterAD" );
				isCalibratingHeaterVal = ( BooleanValue )calStateData.getValue( "isCalibratingHeater" );
				isCalibratingRawDynVal = ( BooleanValue )calStateData.getValue( "isCalibratingRawDyn" );
				isCalibratingGainVal = ( BooleanValue )calStateData.getValue( "isCalibratingGain" );
				isCalibratingGainRatioVal = ( BooleanValue )calStateData.getValue( "isCalibratingGainRatio" );
				isCalibratingTemperatureDynamicsVal = ( BooleanValue )calStateData.getValue( "isCalibratingTemperatureDynamics" );
				isVacantVal = ( BooleanValue )calStateData.getValue( "isVacant" );
			}

			/// <summary>
			/// Busy means at least one of the seven activity flags is set; vacant is its negation.
			/// isVacant is written only when it differs, which stops the event it raises from
			/// recursing. Example: a heater pulse starts, busy becomes true, isVacant is set to
			/// false, and the re-entrant call finds no difference.
			/// </summary>
			internal void StateChanged( object source, ValueChangedEventArgs e )
			{
				bool busy = isPerformingHeaterPulseVal.GetRaw() || isCalibratingHeaterADVal.GetRaw() || 
					isCalibratingHeaterVal.GetRaw() || isCalibratingRawDynVal.GetRaw() || 
					isCalibratingGainVal.GetRaw() || isCalibratingGainRatioVal.GetRaw() || 
					isCalibratingTemperatureDynamicsVal.GetRaw();
					
				bool vacant = !busy;
				
				if ( vacant != isVacantVal.GetRaw() )
				{
					isVacantVal.Set( vacant );
				};
			}
		}
		#endregion
		
		#region class RPCSnooper
		/// <summary>
		/// Watches remote device connections until startup has run for this device. The constructor
		/// subscribes it.
		/// </summary>
		class RPCSnooper : RPCSubscriberAdapter
		{
			CalorimeterServerDevice owner;
			
			internal RPCSnooper( CalorimeterServerDevice owner )
			{
				this.owner = owner;

			}
			
			/// <summary>
			/// Under the lock, a client is adopted only if it is an RPCClient whose device id is
			/// positive and equal to the owner's. A calorimeter client also gets its supervisor
			/// server here. getIdDevice may issue an RPC while the lock is held. An RPCException
			/// during identification falls to the outer catch, and the client is simply not
			/// adopted.
			/// </summary>
			public override void clientConnected( RemoteDeviceComponent client )
			{
				try
				{
					bool startItUp = false;
					
					lock( owner )
					{
						if ( !( client is RPCClient ) )
							return;
					
						RPCClient rpcClient = (RPCClient)client;
					
						int idDevice = getIdDevice( rpcClient );
					
						if ( idDevice <= 0 || idDevice != owner.IntIdDevice.Value )
							return;
				
						if ( client is TAM4CalorimeterRPC )
						{
							owner.calorimeterRPC = (TAM4CalorimeterRPC)client;
							
							// The two ends of the socket pair are used differently. The receiver
							// end goes to the supervisor server directly; the sender end is
							// wrapped in a managed multiplexer and handed over as a socket
							// provider.
							BottomFemaleSocket bsocket = new BottomFemaleSocket( "Calorimeter SupervisorRPC" );
							ReceiverSocket receiverSocket = bsocket.getSocket( true ),
								senderSocket = bsocket.getSocket( false );
								
							ManagedMultiplexerSocket mSocket = new ManagedMultiplexerSocket( senderSocket, 2, 10000, false );
							mSocket.open( true );
							
							SocketProvider sp = new ManagedMultiplexedSocketProvider( mSocket );
							
							owner.supervisorServer = new CalorimeterSupervisorServer( owner, receiverSocket, sp );
							
							owner.supervisorServer.startOpener();
						}
					
						// A separate check from the calorimeter case above; a supervisor client
						// only stores its reference.
						if ( client is TAM4CalorimeterSupervisorRPC )
						{
							owner.supervisorRPC = (TAM4CalorimeterSupervisorRPC)rpcClient;
						}
					
						if ( owner.calorimeterRPC != null && owner.supervisorRPC != null && !owner.isStarted )
						{
							// Need both client references before startup. 
							
							startItUp = true;
							owner.isStarted = true;
						}
					}
					
					// startup runs outside the lock on owner, so the long RPC sequence does not
					// block other connection callbacks. The snooper unsubscribes once startup has
					// succeeded; after a failure it stays subscribed, so the next connection retries.
					if ( startItUp )
					{
						try
						{
							owner.startup();
							RemoteDeviceManager.removeSubscriber( this );
						}
						catch ( RPCException e )
						{
							// The error is reported and isStarted is cleared. The snooper stays
							// subscribed, so a later connection can start the device again.
							Unexpected.exception( e );
							
							lock( owner )
							{
								owner.isStarted = false;
							}
						}
					}
					
				}
				catch ( RPCException )
				{
				}
			}
		}
		#endregion
		
		#region class CalorimeterListener
		/// <summary>
		/// Attached to calorimeterRPC in startupRPCs; it receives the calorimeter's callbacks and
		/// reports.
		/// </summary>
		private sealed class CalorimeterListener : TAM4CalorimeterListener
		{
			DoubleDelta blahDelta = new DoubleDelta();
			
			CalorimeterServerDevice owner;
			
			internal CalorimeterListener( CalorimeterServerDevice owner )
			{
				this.owner = owner;
			}
			
			#region TAM4CalorimeterListener Members

			public void SetRegulationHeaterCallback( double _time, int counterHeater, int regHeater, int calibrationHeater, double counterPower )
			{
			}

			public void SetRegulationPIDCallback( double _time, int input, double p, double i, double d )
			{
			}

			public void SetRegulationMethodCallback( double _time, int method, double data1, double data2, double data3 )
			{
			}

			public void SetRegulationQualityFilterCallback( double _time, double tau, double maxFilterTau )
			{
			}

			public void SetRegulationInputFilterCallback( double _time, double tau )
			{
			}

			public void SetHeaterLaplaceTransformCallback( double _time, int laplaceTableLength, int heaterDelay, float minTau, float maxTau )
			{
			}

			public void SetLaplaceTimingCallback( double _time, int impulseLength, int regulationTimeOffset )
			{
			}

			public void CalibrateCallback( double _time, double power, double time )
			{
			}

			public void SetADCoefficientsCallback( double _time, double adOffset, double VtoP )
			{
			}

			public void SetHeatflowCorrectionCallback( double _time, double gain, double offset )
			{
			}

			public void ResetIntegralCallback( double _time )
			{
			}

			public void SetHeaterFeedbackMUXCallback( double _time, int point, bool negate )
			{
			}

			public void SetSingleHeaterADConstantsCallback( double _time, int indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback )
			{
			}

			public void SetHeaterDAConstantsCallback( double _time, int heater, double resistance, double currentReference )
			{
			}

			public void SetHeaterGainAndOffsetCallback( double _time, int heater, double gain, double offset )
			{
			}

			public void SetDifferentialMeasurementCallback( double _time, bool enabled )
			{
			}

			public void SetTwinAdGainCallback( double _time, bool hiGain, double gain, double adAdditionalOffset )
			{
			}

			public void SetDAOutputOverrideCallback( double _time, int heater, double da )
			{
			}

			public void setCoolerDACallback( double _time, float uPeltier )
			{
			}

			public void enableCoolerDACallback( double _time, bool enable )
			{
			}

			public void SetCoolerRegDACallback( double _time, float value )
			{
			}

			public void Clear7568DACallback( double _time )
			{
			}

			public void Set7849DACallback( double _time, int heater, double value )
			{
			}

			public void ResetADCallback( double _time, bool fullReset )
			{
			}

			public void SetBitMuxCallback( double _time, int value )
			{
			}

			public void TwinRaw( double _time, double ad, double power, double heat )
			{
			}

			public void TwinSeparateRaw( double _time, double powerA, double powerB )
			{
			}

			public void TwinHeaterFeedback( double _time, double ad )
			{
			}

			public void CalibrationData( double time, double duration )
			{
			}

			public void Regulation( double _time, double da, double outputPower, double regulatedInput, double correctedFeedback )
			{
			}

			public void RegulationPIDState( double time, double p, double i, double d, double pOutput, double iOutput, double target )
			{
			}

			public void RegulationQuality( double _time, double mean, double stdDev, double gain )
			{
			}

			public void HeaterMeasurement( double _time, float uAInternal, float uAExternal, float uBInternal, float uBExternal, float uX, float iRefA, float iRefB, float iRefX, float uRef )
			{
			}
			
			public void PeltierAD( double _time, float uPeltier )
			{
			}
			
			public void PressureSensorAD( double _time, float uPressureSensor )
			{
			}

			public void AmpoulePressureSensorAD( double _time, float uAmpoulePressureSensor )
			{
			}

			public void TwinHeaterOutput( double _time, float aOut, float bOut, float xOut )
			{
			}

			public void CalibrationLump( double time, float pRaw0, float pHeat0, float pRaw1, float pHeat1, float pRaw2, float pHeat2, float pRaw3, float pHeat3, float pRaw4, float pHeat4, float pRaw5, float pHeat5, float pRaw6, float pHeat6, float pRaw7, float pHeat7, float pRaw8, float pHeat8, float pRaw9, float pHeat9 )
			{
			}

			public void LaplaceRegulation( double _time, double pHeaterEst, double pRemainder, double pEstHeaterFuture )
			{
			}

			#endregion

		}
		#endregion

		#region class CalorimeterSupervisorListener
		/// <summary>
		/// Attached to supervisorRPC in startupRPCs; it receives the supervisor's callbacks and
		/// calibration events.
		/// </summary>
		private sealed class CalorimeterSupervisorListener : TAM4CalorimeterSupervisorListener
		{
			CalorimeterServerDevice owner;
			
			internal CalorimeterSupervisorListener( CalorimeterServerDevice owner )
			{
				this.owner = owner;
			}
			
			#region TAM4CalorimeterSupervisorListener Members

			public void setMeasurementTypeCallback( double _time, int measurementType )
			{
			}

			public void SetDynamicModelCallback( double _time, double tau1PlusTau2, double tau1MulTau2 )
			{
			}

			public void SetFiltersCallback( double _time, double rawTimeConstant, double rawCorrTimeConstant, double feedbackTimeConstant )
			{
			}

			public void StartLaplaceCalibrationCallback( double _time, int nSamples, double power )
			{
			}

			public void StartAdvancedLaplaceCalibrationCallback( double _time, int nSamples, double power, int size, int heaterDelay, float minTau, float maxTau )
			{
			}

			public void StartSecondOrderLaplaceCalibrationCallback( double _time, int nSamples, double power, int size1, float minTau1, float maxTau1, int size2, float minTau2, float maxTau2 )
			{
			}

			public void onGainRatioCalibrationStarted( double started )
			{
			}

			public void onGainRatioCalibrationDone( double time )
			{
			}

			public void onGainRatioCalibrationAborted( double time )
			{
			}

			public void onGainCalibrationStarted( double started )
			{
			}

			public void onGainCalibrationDone( double time )
			{
			}

			public void onGainCalibrationAborted( double time )
			{
			}

			public void onRawDynamicCalibrationStarted( double started )
			{
			}

			public void onRawDynamicCalibrationDone( double time )
			{
			}

			public void onRawDynamicCalibrationAborted( double time )
			{
			}

			public void onAmplifierResetStarted( double time )
			{
			}

			public void onAmplifierResetEnded( double time )
			{
			}

			public void onOffsetChanged( double time, double newOffset, double oldOffset )
			{
			}

			public void onGainAndOffsetChanged( double time, double newGain, double newOffset, double oldGain, double oldOffset )
			{
			}

			#endregion
		}
		#endregion

		/// <summary>
		/// Builds the path from the folder and the base file name of the local calibration file.
		/// Example: folder D, base name N and key "Gain" give D\NCalDataGain.bin.
		/// </summary>
		internal string getCalibrationDataFilename( string key )
		{
			string baseFile = GetFilename( DeviceFileDataType.Calibration, DeviceFileType.Local );
			
			string dir = FileUtilities.getFolderPathFromFilePath( baseFile );
			string baseName = FileUtilities.getFileNameFromFilePath( baseFile, true );
			
			string fileName = dir + "\\" + baseName + "CalData" + key + ".bin";
			
			return fileName;
		}

		#region TemperatureRangeCalibratee Members
		/// <summary>
		/// Hands the request to the supervisor server, which must already exist.
		/// </summary>
		public TemperatureRangeCalibrateeInterface initiateTemperatureRangeCalibration( 
			UserId idUser, CalibrationLog calibrationLog, bool append )
		{
			return supervisorServer.startTempRangeCalibrationHandler( idUser, calibrationLog, append );
		}
		#endregion
		
		#region properties calibrationRPCInfo, UnitSN
		/// <summary>
		/// The CPU board info is cached on the RPC client under "info_0". Only the first read costs
		/// a readInfo call.
		/// </summary>
		internal string CalorimeterRPCInfo
		{
			get
			{
				if ( calorimeterRPC.hasAdditionalInfo( "info_0" ) )
				{
					return ( string )calorimeterRPC.getAdditionalInfo( "info_0" );
				}

				string info = calorimeterRPC.readInfo( BoardCPU );
				
				calorimeterRPC.setAdditionalInfo( "info_0", info );
				
				return info;
			}
		}

		/// <summary>
		/// The serial number is parsed from CalorimeterRPCInfo and cached on the client under "sn",
		/// so later reads skip both the RPC and the parsing.
		/// </summary>
		internal IntEx UnitSN
		{
			get
			{
				if ( calorimeterRPC.hasAdditionalInfo( "sn" ) )
				{
					return ( IntEx )calorimeterRPC.getAdditionalInfo( "sn" );
				}
				
				string info = CalorimeterRPCInfo;
				
				IntEx sn = DeviceUtil.ParseSerialNo( info );
				
				calorimeterRPC.setAdditionalInfo( "sn", sn );
				
				return sn;
			}
		}
		#endregion
		
		

		/// <summary>
		/// A calorimeter client caches its parsed id as a CInteger under "devId". A supervisor
		/// client caches the raw id string under "idDevice" and parses it on every call. Any other
		/// client type gives -1, which clientConnected rejects through its &lt;= 0 check. The first
		/// call for a client may issue an RPC.
		/// </summary>
		internal static int getIdDevice( RPCClient rpcClient )
		{
			if ( rpcClient is TAM4CalorimeterRPC )
			{
				TAM4CalorimeterRPC calorimeterRPC = (TAM4CalorimeterRPC)rpcClient;
				
				int idDevice;
				
				if ( calorimeterRPC.hasAdditionalInfo( "devId" ) )
				{
					idDevice = ( ( CInteger )calorimeterRPC.getAdditionalInfo( "devId" ) ).intValue();
				}
				else
				{	
					string info = calorimeterRPC.readInfo( BoardCPU );
					
					idDevice = DeviceUtil.parseIdDevice( info );
					
					calorimeterRPC.setAdditionalInfo( "devId", new CInteger( idDevice ) );
				}
				
				return idDevice;
			}
			else if ( rpcClient is TAM4CalorimeterSupervisorRPC )
			{
				TAM4CalorimeterSupervisorRPC calorimeterSupervisorRPC = (TAM4CalorimeterSupervisorRPC)rpcClient;
				
				if ( calorimeterSupervisorRPC.hasAdditionalInfo( "idDevice" ) )
				{
					return DeviceUtil.getIdDeviceInt( (string)calorimeterSupervisorRPC.getAdditionalInfo( "idDevice" ) );
				}
				
				string idDeviceString = calorimeterSupervisorRPC.GetIdDevice();
				
				calorimeterSupervisorRPC.setAdditionalInfo( "idDevice", idDeviceString );
				
				return DeviceUtil.getIdDeviceInt( idDeviceString );
			}
			return -1;
		}
		
		/// <summary>
		/// The comparison is by reference. When the same Value object is already at the path,
		/// nothing is replaced and no write lock is taken.
		/// </summary>
		private void SetValue( DataSet ds, Value val, string path )
		{
			Value oldVal = ds.getValue( path );
			
			// The important information here is whether the values actually differ;
			// since we're overwriting one we should know that we're doing it.
			if ( oldVal == val ) return;
			
			using ( ds.Lock( LockType.WRITE ) )
			{
				ds.replaceValue( val, path );
			}
		}
		
		/// <summary>
		/// Publishes the linTransformData gain, offset and calibration time into the
		/// heatFlowGainCalData UI assembly. The offset comes from "unregulated.offset" by default,
		/// and from "feedback.offset" for the four measurement types listed. Needs supervisorServer
		/// for the current measurement type.
		/// </summary>
		internal void UpdateUIAssembly()
		{
			DataSet uiAssemblies = VolatileData.getDataSet( "publicData.uiAssemblies" );
		
			DataSet linTransformData = PersistentData.getDataSet( "publicData.linTransformData" );
			
			FloatValue gain = ( FloatValue )linTransformData.getValue( "gain" );
			FloatValue offset = ( FloatValue )linTransformData.getValue( "unregulated.offset" );
			TimeValue time = ( TimeValue )linTransformData.getValue( "timeLastCalibration" );

			switch ( supervisorServer.CurrentMeasurementType )
			{
				case TAM4CalorimeterMeasurementType.DirectDifferentialMeasurement:
				case TAM4CalorimeterMeasurementType.TPMeasurement:
				case TAM4CalorimeterMeasurementType.QuantumMagnetizationMeasurement:
				case TAM4CalorimeterMeasurementType.MR_MPRound2Measurement:
					offset = ( FloatValue )linTransformData.getValue( "feedback.offset" );
					break;
			}

			DataSet heatFlowGainCalData = uiAssemblies.getDataSet( "heatFlowGainCalData" );
			SetValue( heatFlowGainCalData, gain, "gain" );
			SetValue( heatFlowGainCalData, offset, "offset" );
			SetValue( heatFlowGainCalData, time, "timeLastCalibration" );
		}
	}
}
