/*
 * Maps the AD channels of one or more TAM4 multi-calorimeter units onto numbered virtual
 * calorimeters. It turns raw AD readouts into heat-flow, ampoule-temperature and pressure signals,
 * and turns requested heater powers into DA codes, all served through the RPC base class. Init
 * builds per-unit and per-calorimeter state from the device's hardware datasets. Initialize loads
 * filters, linear transforms and settings, starts the regulators and enables receiving.
 * startOpener attaches one CalorimeterListener per unit, and readouts then flow through
 * ReportCalorimeterSignalReadout into histories, delegates and the regulator. Regulator outputs
 * are queued per channel and flushed per unit by considerUnit, while offset, gain and AD-data
 * changes run under linTransformSyncRoot and are written back to the datasets.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Com;
using GaltaVan.DataSets;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.HPCommon;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;



/** \addtogroup calorimetry
 * \{
 * \defgroup server Server
 * 
 * \defgroup MULTICAL_SERVER Multi TAM4 Calorimeter Server
 *
 * The Multi TAM4 Calorimeter Server takes a real Multi TAM4 Calorimeter and maps
 * it to a virtual calorimeter. 
 *
 * All access to the RPCServer must go through an instance of this class. This class
 * is the single source of truth about how pick signals off the calorimeter, how
 * to set up calibration heater output, and what parameters the signal from the
 * calorimeter represents. (This class is the implementation of the plugins. Only
 * this class is allowed to access AD readouts directly.)
 *
 * The translation process goes like this:
 *
 * - The calorimeter to be mapped from is selected using  #startOpener(SocketProvider). The
 *   new instance of this class will subscribe to notifications about readouts
 *   from the target calorimeter.
 *
 * - This class is handed a mask of the 12 AD channels to be mapped to calorimeter
 *   channels. 
 * 
 * - Virtual sockets are created for each calorimeter plugin, so each mapped
 *   calorimeter has its own set of parameters for calibration constants etc.
 *   (This also supports having virtual calorimeters backed by AD channels from 
 *   different TAM4 calorimeters.)
 * 
 * - When all the mapping is done, calling #startOpener(SocketProvider) tells
 *   this class to start playing actual readouts form the target calorimeter,
 *   and transmit them to the virtual sockets.
 *   
 * \ingroup Tam4MultiCalorimeterServer
 *
 */

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	/** Encapsulates all the important behaviour of the Multi TAM4 calorimeter server.
	 * \ingroup MultiTam4CalorimeterServer CALORIMETRY_SERVER_CORE
	 */
	public class MultiCalorimeterSupervisorServer : MultiCalorimeterSupervisorServerRPC
	{
		#region Constants
		/// <summary>
		/// Polynomial degree passed to every TemperaturePolynomialInterpolator created in this
		/// class, so all temperature-corrected constants here use the same degree of fit.
		/// </summary>
		private const int TempCorrPolyDegree	= 2;

		/// <summary>
		/// With 10 bits the mask is (1 &lt;&lt; 10) - 1 = 1023 and the multiplier is 1/1023, so a
		/// full-scale count of 1023 maps to 1.0.
		/// </summary>
		private const int P5AD_NUM_BITS = 10;
		private const int P5AD_MASK = (1 << P5AD_NUM_BITS) - 1;
		private const double P5AD_MULTIPLIER = 1.0 / P5AD_MASK;
		
		/// <summary>
		/// Initial time constant of each channel's heatflowFilter; Initialize replaces it with
		/// filterTimeConstant from the persisted correctionData, and setFilter can change it later.
		/// </summary>
		internal const double DefaultHeatFlowFilterTimeConstant = 30.0;
		
		/// <summary>
		/// Initial time constant of each channel's dynCorrFilter; Initialize and
		/// SetDynamicCorrectionFilter overwrite it from or into
		/// correctionData.dynCorrFilterTimeConstant.
		/// </summary>
		internal const double DefaultDynCorrFilterTimeConstant = 30.0;
		internal const double DefaultDynCorrDiffTimeConstant = 30.0;

		/// <summary>
		/// Operation codes passed to selectMeasurementInput. EXTERNAL_INPUT_NORMAL is what the code
		/// sends to put a channel back on its normal input; the other two are only matched to names
		/// in SelectExternalMeasurementInput's success message.
		/// </summary>
		private const int EXTERNAL_INPUT_NORMAL = 1;
		private const int EXTERNAL_INPUT_VOLTAGE = 13;
		private const int EXTERNAL_INPUT_CURRENT = 6;

		/// <summary>
		/// Interval handed to bathTempCollectIntervaller, which throttles how often
		/// CollectBathTemperature appends to the bath temperature history, however fast readouts
		/// arrive.
		/// </summary>
		private const double BathCollectInterval = 1.0;
		#endregion


		#region Fields
		/// <summary>
		/// Owning device: it supplies unit and calorimeter counts, the AD mapping (GetADReference,
		/// GetCalorimeterIndex), the hardware datasets, RPC connections, histories and the
		/// action-success/failure reporting used throughout.
		/// </summary>
		internal MultiCalorimeterServerDevice device;
		/// <summary>
		/// Built in the constructor with this server as owner; the flash upload and download entry
		/// points delegate to it.
		/// </summary>
		FlashManager m_flashManager;

		
		/** Array of listeners, one for each calorimeter.
		 */
		private CalorimeterListener[] calorimeterListeners;

		/** Listener to changes in selected measurement type.
		 */
		private SettingsListener settingsListener;

		/** The temperature source used to apply corrections.
		 */
		private TemperatureRetriever temperatureSource;
		/// <summary>
		/// Temperature source handed to every temperature-corrected constant built in Init.
		/// EnableTemperatureCorrection toggles it independently of temperatureSource, so when
		/// disabled those constants are fed NaN while getTemperature still reads the bath.
		/// </summary>
		private TemperatureRetriever corrConstantTemperatureSource;
		/// <summary>
		/// RPC identity of this server; its timeStart is copied from unit 0 in
		/// createExtensiveRPCInfo so relative times line up with that unit.
		/// </summary>
		protected ExtensiveRPCInfo rpcInfo;

		/// <summary>
		/// connectionFailed polls this in 500 ms steps and waits while it is true before detaching
		/// the listeners.
		/// </summary>
		private bool openerRunning = false;
		/// <summary>
		/// Gate checked by the listener readout callbacks; set as the last step of Initialize, so
		/// readouts are dropped until filters, transforms and regulators exist.
		/// </summary>
		private bool m_enableReceive = false;

		/// <summary>
		/// Indexed by unit (RPC) index; holds heater-transmission state per unit.
		/// </summary>
		private UnitData[] unitDatas;
		/// <summary>
		/// Indexed by calorimeter index; entries stay null for calorimeters the device does not
		/// define, and the index getters then return null.
		/// </summary>
		private ChannelData[] channelDatas;
		/// <summary>
		/// Indexed by calorimeter index like channelDatas; holds AD parameters, AD data, linear
		/// transform and pressure monitors.
		/// </summary>
		private ADAndPhysicalCalorimeterData[] adAndPhysCalorimeterDatas;

		/// <summary>
		/// Server-wide calibrators; stopAllCalibrators stops and clears both together with every
		/// per-channel calibrator.
		/// </summary>
		private HeaterCalibrator heaterCalibrator;
		private TemperatureDynamicsCalibrator temperatureDynamicsCalibrator;
		private TemperatureRangeCalibrationHandler temperatureRangeCalibrationHandler;
		/// <summary>
		/// The StaticCalibrator that currently owns the external measurement input; ReleaseExternal
		/// uses it with indexRPCExternalHeater and indexADExternalHeater to reset that input once
		/// it is no longer active.
		/// </summary>
		private ICalibrator currentExternalCalibrator;

		/// <summary>
		/// Per-calorimeter multicast delegates, created empty in Init. They are modified only under
		/// eventSyncRoot and invoked by the Report methods from a local copy.
		/// </summary>
		internal RawSignalHandler[] OnRaw;
		internal SeparateRawSignalHandler[] OnSeparateRaw;
		internal RawSeparateUHandler[] OnRawSeparateU;

		/// <summary>
		/// Calorimeter whose input was last routed to an external source by
		/// SelectExternalMeasurementInput, or -1 when none is.
		/// </summary>
		private int indexExternallyMeasuredCalorimeter = -1;
		/// <summary>
		/// Throttles CollectBathTemperature to one sample per BathCollectInterval.
		/// </summary>
		private Intervaller bathTempCollectIntervaller = new Intervaller( BathCollectInterval );
		/// <summary>
		/// Unit and AD index of the channel whose input a static calibration on the External side
		/// switched over; -1 when no such pulse holds an input.
		/// </summary>
		private int indexRPCExternalHeater = -1;
		private int indexADExternalHeater = -1;

		/// <summary>
		/// Guards the OnRaw, OnSeparateRaw and OnRawSeparateU delegate arrays.
		/// </summary>
		private readonly object eventSyncRoot = new object();
		/// <summary>
		/// Serializes readout processing in ReportCalorimeterSignalReadout and
		/// reportNonDifferentialReadout with updates to offsets, gains and AD constants, so a
		/// readout does not see a half-applied calibration.
		/// </summary>
		private readonly TrackedMonitor linTransformSyncRoot = new TrackedMonitor();
		
		#endregion

		#region Construction and Initialization

		/// <summary>
		/// Builds rpcInfo from unit 0 first and passes its timeStart to the base class before Init,
		/// so relative times used later agree with that unit's clock.
		/// </summary>
		internal MultiCalorimeterSupervisorServer( MultiCalorimeterServerDevice device, ReceiverSocket receiver )
			: base( receiver )
		{					
			this.device = device;
			// A null unit 0 connection is allowed; createExtensiveRPCInfo then falls back to
			// AbsTime.Now.
			this.rpcInfo = createExtensiveRPCInfo( device.GetMultiCalorimeterRPC( 0 ), device.IdDevice );
			base.setTimeStart( rpcInfo.timeStart );
			m_flashManager = new FlashManager( this );
			// Init needs device, and needs m_flashManager only through later calls, so it runs
			// last.
			Init();
		}

		
		/// <summary>
		/// Removes the element at position size until Count is no larger than size; e.g. Count 5
		/// and size 3 removes two elements, and a size at or above Count changes nothing.
		/// </summary>
		private void TrimToSize( VectorValue vector, int size )
		{
			while( vector.Count > size )
			{
				vector.RemoveAt( size );				
			}
		}

		/// <summary>
		/// Joins a dataset path prefix with a key: concat(null, "adData") gives "adData", and
		/// concat("calorimeterHardwareDatas[1][3]", "adData") gives
		/// "calorimeterHardwareDatas[1][3].adData".
		/// </summary>
		private string concat( string path, string key )
		{
			if( path == null )
				return key;

			return path + "." + key;
		}

		/// <summary>
		/// Allocates per-unit and per-calorimeter state and builds the temperature-corrected AD, DA
		/// and temperature-dynamics constants from the hardware datasets. It runs from the
		/// constructor, and Initialize relies on the ChannelData and ADAndPhysicalCalorimeterData
		/// entries created here.
		/// </summary>
		internal void Init() /* throws RPCException */
		{
			int numUnits = device.NumUnits;
			int numCalorimeters = device.NumCalorimeters;

			unitDatas = new UnitData[ numUnits ];
			for( int indexRPC = 0; indexRPC < numUnits; indexRPC++ )
			{
				UnitData unitData = new UnitData();

				// Counts how many of the unit's 12 AD slots map to a calorimeter. Only a fully
				// mapped unit (s == 12) starts with grouped setHeaters transmission; with 11
				// mapped slots the unit uses per-channel setCalibrationHeaterDA from the start.
				int s = 0;
				for( int indexAd = 0; indexAd < 12; indexAd++ )
				{
					int? x = device.GetCalorimeterIndex( indexRPC, indexAd );
					if( x != null )
						s++;
				}
				if( s == 12 )
					unitData.useSetHeaterGroup = true;

				unitDatas[ indexRPC ] = unitData;
			}

			// Only calorimeters the device defines get a ChannelData and a Heatsink; the others
			// stay null.
			channelDatas = new ChannelData[ numCalorimeters ];
			for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
			{
				if( device.IsDefined( indexCalorimeter ) )
				{					
					ChannelData channelData = new ChannelData();
					channelDatas[ indexCalorimeter ] = channelData;

					channelData.heatsink = new Heatsink( this, indexCalorimeter );
				}
			}

			// The two temperature retrievers are separate objects so that
			// EnableTemperatureCorrection can switch off correction without affecting
			// getTemperature.
			settingsListener     = new SettingsListener( this );
			temperatureSource    = new TemperatureRetriever( this );
			corrConstantTemperatureSource    = new TemperatureRetriever( this );

			// Delegate arrays are sized by calorimeter count, and their entries stay null until a
			// subscriber is added.
			this.OnRaw = new RawSignalHandler[ numCalorimeters ];
			this.OnSeparateRaw = new SeparateRawSignalHandler[ numCalorimeters ];
			this.OnRawSeparateU = new RawSeparateUHandler[ numCalorimeters ];

			// One listener per unit. The listener's constructor reads the AD mapping and the
			// pressure-sensor flags from the device, so the mapping must already be in place here.
			calorimeterListeners     = new CalorimeterListener[ numUnits ];
			for( int indexRPC = 0; indexRPC < numUnits; indexRPC++ )
				calorimeterListeners[indexRPC] = new CalorimeterListener( this, indexRPC ); 

			// Created for the same set of defined calorimeters as channelDatas; the parameter loop
			// below fills them only where hardware data and an AD reference also exist.
			adAndPhysCalorimeterDatas = new ADAndPhysicalCalorimeterData[ numCalorimeters ];
			for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
			{
				if( device.IsDefined( indexCalorimeter ) )
				{
					ADAndPhysicalCalorimeterData aPCD = new ADAndPhysicalCalorimeterData();
					adAndPhysCalorimeterDatas[ indexCalorimeter ] = aPCD;
				}
			}
			
			// Unit-wide temperature calibration vector, used as a fallback when a calorimeter's
			// own vector is empty; it may be null.
			VectorValue tempCalVec = (VectorValue) device.MultiCalData.getValueWeak("persistentData.privateData.temperatureCalibrationVector");
			
			for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
			{
				DataSet publicADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
				DataSet privateADHardwareData = device.GetPrivateADHardwareData( indexCalorimeter );

				MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );

				// Calorimeters lacking either dataset or an AD reference keep null adParameters,
				// and the second loop below then creates no heat-flow calculator or ampoule
				// estimator for them.
				if( publicADHardwareData != null && privateADHardwareData != null && adRef != null )
				{
					AdParameters adParams = new AdParameters();
				
					DataSet adDataset = publicADHardwareData.getDataSet("adData");
				
					VectorValue vec;
					string pathToTempCalibrationVector;
				
					// Chooses where the temperature coefficients come from. A non-empty
					// per-calorimeter vector is used with no path prefix, so keys start at
					// "adData". Otherwise the shared vector is used with a prefix that selects
					// this channel, e.g. IndexRPC 1 and IndexAD 3 give keys like
					// "calorimeterHardwareDatas[1][3].adData.uToP".
					if( privateADHardwareData.getVector("temperatureCalibrationVector").Count == 0 && tempCalVec != null && tempCalVec.Count > 0 && adRef != null )
					{					
						vec = tempCalVec;
						pathToTempCalibrationVector = "calorimeterHardwareDatas[" + adRef.IndexRPC + "][" + adRef.IndexAD + "]";
					}
					else
					{
						vec = privateADHardwareData.getVector("temperatureCalibrationVector");
						pathToTempCalibrationVector = null;
					}

					// Key prefix for the AD coefficients inside the chosen vector; it is null-safe
					// because concat returns "adData" when no prefix applies.
					string pathToADData = concat( pathToTempCalibrationVector, "adData" );

					// uToP is a scaled constant and offset an offsetted one. The A/B parts are
					// plain TemperatureConstant objects; all of them draw their temperature from
					// corrConstantTemperatureSource.
					TemperatureFunction tempFuncUtoP = new TemperaturePolynomialInterpolator(vec, pathToADData + ".uToP", TempCorrPolyDegree);
				
					adParams.uToPConstant = new TemperatureScaledConstant(tempFuncUtoP, adDataset, "uToP", corrConstantTemperatureSource);

					TemperatureFunction tempFuncUtoPAOverAB = new TemperaturePolynomialInterpolator(vec, pathToADData + ".uToPAOverAB", TempCorrPolyDegree);

					adParams.uToPAOverABConstant = new TemperatureConstant(tempFuncUtoPAOverAB, corrConstantTemperatureSource);

					TemperatureFunction tempFuncOffset = new TemperaturePolynomialInterpolator(vec, pathToADData + ".offset", TempCorrPolyDegree);

					adParams.offsetConstant = new TemperatureOffsettedConstant(tempFuncOffset, adDataset, "offset", corrConstantTemperatureSource);

					TemperatureFunction tempFuncOffsetA = new TemperaturePolynomialInterpolator(vec, pathToADData + ".offsetA", TempCorrPolyDegree);

					adParams.offsetAConstant = new TemperatureConstant(tempFuncOffsetA, 0.5, corrConstantTemperatureSource);

					TemperatureFunction tempFuncOffsetB = new TemperaturePolynomialInterpolator(vec, pathToADData + ".offsetB", TempCorrPolyDegree);

					adParams.offsetBConstant = new TemperatureConstant(tempFuncOffsetB, 0.5, corrConstantTemperatureSource);

					// Read once here. setCalorimeterFlip later updates both this in-memory copy
					// and the dataset, and reportNonDifferentialReadout uses it to swap sides.
					adParams.isABFlipped = adDataset.getRawBoolean("isABFlipped");

					DaParameters daParams = new DaParameters();

					// DA coefficient keys use the same prefix scheme as the AD keys, e.g.
					// "calorimeterHardwareDatas[1][3].daData.A.resistance" in the shared-vector
					// case.
					string pathToDAData = concat( pathToTempCalibrationVector, "daData" );

					DataSet daDataset = publicADHardwareData.getDataSet("daData");

					// Per heater side, resistance and daSpan are temperature-scaled because
					// calculateHeaterIntegerOutput and calculateHeaterPowerOutput evaluate them at
					// a timestamp. The gains are plain numbers, changed later by SetHeaterAGain
					// and SetBOverAHeaterGain.
					TemperatureFunction tempFunc1 = new TemperaturePolynomialInterpolator(vec, pathToDAData + ".A.resistance", TempCorrPolyDegree);
					daParams.A.resistanceConstant = new TemperatureScaledConstant(tempFunc1, daDataset, "A.resistance", corrConstantTemperatureSource);

					TemperatureFunction tempFunc2 = new TemperaturePolynomialInterpolator(vec, pathToDAData + ".A.daSpan", TempCorrPolyDegree);
					daParams.A.daSpanConstant = new TemperatureScaledConstant(tempFunc2, daDataset, "A.daSpan", corrConstantTemperatureSource);

					daParams.A.gain = daDataset.getRawFloat("A.gain");

					TemperatureFunction tempFunc3 = new TemperaturePolynomialInterpolator(vec, pathToDAData + ".B.resistance", TempCorrPolyDegree);
					daParams.B.resistanceConstant = new TemperatureScaledConstant(tempFunc3, daDataset, "B.resistance", corrConstantTemperatureSource);

					TemperatureFunction tempFunc4 = new TemperaturePolynomialInterpolator(vec, pathToDAData + ".B.daSpan", TempCorrPolyDegree);
					daParams.B.daSpanConstant = new TemperatureScaledConstant(tempFunc4, daDataset, "B.daSpan", corrConstantTemperatureSource);
					daParams.B.gain = daDataset.getRawFloat("B.gain");

					// The heater flip lives on the DA parameters and the detector flip on the AD
					// parameters; they are read from different dataset keys and can differ.
					daParams.isABFlipped = publicADHardwareData.getRawBoolean("daData.isABFlipped");

					// Pressure monitors are built for every calorimeter with hardware data,
					// whether or not a sensor is fitted. PressureDataMonitor subscribes to the
					// dataset's ValueChanged event so that HasSensor stays current.
					var pressureSensorData = publicADHardwareData.getDataSet( "pressureSensor" );
					var pressADData = new PressureADDataMonitor( this, pressureSensorData.getDataSet( "adData" ) );
					var pressData = new PressureDataMonitor( this, indexCalorimeter, pressureSensorData );

					// Each temperature-dynamics constant also reads temperatureLastCalibration
					// from the same dataset, through CreateStdTempConstant.
					TemperatureDynamicsParameters tempDynParams = new TemperatureDynamicsParameters();

					string pathToTempDynData = concat( pathToTempCalibrationVector, "temperatureDynamics" );

					DataSet tempDynDataset  = publicADHardwareData.getDataSet("temperatureDynamics");
					tempDynParams.uAToDT = CreateStdTempConstant( vec, tempDynDataset, pathToTempDynData, "uAToDT" );
					tempDynParams.uBToDT = CreateStdTempConstant( vec, tempDynDataset, pathToTempDynData, "uBToDT" );
					tempDynParams.uAToDTDt = CreateStdTempConstant( vec, tempDynDataset, pathToTempDynData, "uAToDTDt" );
					tempDynParams.uBToDTDt = CreateStdTempConstant( vec, tempDynDataset, pathToTempDynData, "uBToDTDt" );
					tempDynParams.DTBathToDTDt = CreateStdTempConstant( vec, tempDynDataset, pathToTempDynData, "DTBathToDTDt" );
					tempDynParams.tauB = CreateStdTempConstant( vec, tempDynDataset, pathToTempDynData, "tauB" );

					// Publishes the built parameters; the parameters for a calorimeter are stored
					// only after all of them have been created without an exception.
					adAndPhysCalorimeterDatas[indexCalorimeter].adParameters = adParams;
					adAndPhysCalorimeterDatas[indexCalorimeter].pressureADDataMonitor = pressADData;
					adAndPhysCalorimeterDatas[ indexCalorimeter ].pressureDataMonitor = pressData;
					channelDatas[indexCalorimeter].daParameters = daParams;
					channelDatas[indexCalorimeter].temperatureDynamicsParameters = tempDynParams;
				}
			}

			// Runs after the parameter loop because it keys off GetADParameters; calorimeters
			// without AD parameters get no heatflowCalculator or ampouleTemperatureEstimator.
			for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
			{
				AdParameters adParams = GetADParameters( indexCalorimeter );
				if( adParams != null )
				{
					channelDatas[ indexCalorimeter ].heatflowCalculator     = new HeatflowCalculator(    this, indexCalorimeter );
					channelDatas[ indexCalorimeter ].ampouleTemperatureEstimator    = new AmpouleTemperatureEstimator(   this, indexCalorimeter );					
				}
			}
		}
		#endregion Construction and Initialization

		/// <summary>
		/// Exposes the device's lock rather than one of this class's own.
		/// </summary>
		internal TrackedMonitor SyncRoot
		{
			get { return device.SyncRoot; }
		}

		/// <summary>
		/// The three factories share one pattern: read the calibrated value and its
		/// temperatureLastCalibration from the dataset, and build an interpolator for key
		/// pathDataset.key. They differ only in the wrapper: scaled, offsetted or plain.
		/// </summary>
		private TemperatureCorrectedConstant CreateStdTempScaledConstant( VectorValue tempCalVec, DataSet calDataset, string pathDataset, string key )
		{
			FloatValue value = (FloatValue) calDataset.getValue( key );
			FloatValue tempLastCal = (FloatValue) calDataset.getValue( "temperatureLastCalibration" );
			string pathConstant = concat( pathDataset, key );

			TemperatureFunction tempFunc = new TemperaturePolynomialInterpolator(tempCalVec, pathConstant, TempCorrPolyDegree);

			TemperatureCorrectedConstant crc = new TemperatureScaledConstant(tempFunc, value, tempLastCal, corrConstantTemperatureSource);

			return crc;
		}

		private TemperatureCorrectedConstant CreateStdTempOffsettedConstant( VectorValue tempCalVec, DataSet calDataset, string pathDataset, string key )
		{
			FloatValue value = (FloatValue) calDataset.getValue( key );
			FloatValue tempLastCal = (FloatValue) calDataset.getValue( "temperatureLastCalibration" );
			string pathConstant = concat( pathDataset, key );

			TemperatureFunction tempFunc = new TemperaturePolynomialInterpolator(tempCalVec, pathConstant, TempCorrPolyDegree);

			TemperatureCorrectedConstant crc = new TemperatureOffsettedConstant(tempFunc, value, tempLastCal, corrConstantTemperatureSource);

			return crc;
		}

		private TemperatureConstant CreateStdTempConstant( VectorValue tempCalVec, DataSet calDataset, string pathDataset, string key )
		{
			FloatValue value = (FloatValue) calDataset.getValue( key );
			FloatValue tempLastCal = (FloatValue) calDataset.getValue( "temperatureLastCalibration" );
			string pathConstant = concat( pathDataset, key );

			TemperatureFunction tempFunc = new TemperaturePolynomialInterpolator(tempCalVec, pathConstant, TempCorrPolyDegree);

			TemperatureConstant crc = new TemperatureConstant(tempFunc, value, tempLastCal, corrConstantTemperatureSource);

			return crc;
		}

		#region Opening/closing, listening, subscribing to pios

		/** Starts the RPCServer of this multi-calorimeter server/opener.
		 * @param provider The SocketProvider to create the RPCServer from.
		 *
		 */
		public void startOpener( SocketProvider provider )
		{				
			// subscribe to measurements from my corresponding calorimeters
			for( int indexRPC = 0, n = device.NumUnits; indexRPC < n; indexRPC++ )
			{
    			// Units without an RPC connection are skipped, so their listener stays unattached.
    			if( device.GetMultiCalorimeterRPC( indexRPC ) != null )
	    			device.GetMultiCalorimeterRPC( indexRPC ).addListener( calorimeterListeners[indexRPC] );
			}
				
			// tell the various calorimeters to start reconnecting
			new RPCServerOpener( provider, this, rpcInfo ).Start();						
		}

		/// <summary>
		/// Mirrors startOpener: detaches each unit's listener where a connection exists, then
		/// closes the RPC server through the base class.
		/// </summary>
		public void disconnect()
		{
			// unsubscribe from measurements from my corresponding calorimeters
			for( int indexRPC = 0, n = device.NumUnits; indexRPC < n; indexRPC++ )
			{
				if( device.GetMultiCalorimeterRPC( indexRPC ) != null )
					device.GetMultiCalorimeterRPC( indexRPC ).removeListener( calorimeterListeners[indexRPC] );
			}

			close();
		}

		/// <summary>
		/// Waits while openerRunning is set, then detaches the unit listeners. An interrupt ends
		/// the wait early, and the listeners are still detached.
		/// </summary>
		override protected void connectionFailed()
		{
			try
			{
				while( openerRunning )
					Thread.Sleep( 500 );
			}
			catch( ThreadInterruptedException )
			{}
			
			// tell my corresponding calorimeters to stop reporting
			for( int indexRPC = 0, n = device.NumUnits; indexRPC < n; indexRPC++ )
			{
				if( device.GetMultiCalorimeterRPC( indexRPC ) != null )
					device.GetMultiCalorimeterRPC( indexRPC ).removeListener( calorimeterListeners[indexRPC] );
			}
		}
		#endregion opening/closing, listening, subscribing to pios

		
		/// <summary>
		/// Hands out server ids as a fixed base plus a static counter under staticSyncRoot, so
		/// concurrently created servers get distinct ids: the first call gets base + 0, the next
		/// base + 1.
		/// </summary>
		private static int AllocateIDRPCServer()
		{
			lock( staticSyncRoot ) 
			{
				int id = 131072 + s_multiCalServerCounter;
				s_multiCalServerCounter++;
				return id;			
			}
		}

		/// <summary>
		/// Fills the fixed identity fields of this virtual server and gives it a fresh id from
		/// AllocateIDRPCServer.
		/// </summary>
		private static ExtensiveRPCInfo createExtensiveRPCInfo( TAM4MultiCalorimeterRPC calorimeter, string idDevice )
		{
			ExtensiveRPCInfo info = new ExtensiveRPCInfo();
			info.idProduct			= 9281;
			info.version			= 65536;
			info.rpcProtocolVersion	= 65537;
			
			info.location			= 2;
			info.slot				= 0;
			info.idRPCServer		= AllocateIDRPCServer();
			// Defaults to now, but is replaced by the unit's own timeStart when a connection
			// exists, so readout times converted through both servers share one origin.
			info.timeStart			= AbsTime.Now;
			
			// synchronize with calorimeter
			if( calorimeter != null )
				info.timeStart		= calorimeter.getExtensiveRPCInfo().timeStart;

			return info;
		}

		/// <summary>
		/// Guards s_multiCalServerCounter across all instances.
		/// </summary>
		static private readonly object staticSyncRoot = new object();

		static private int s_multiCalServerCounter = 0;
	
		#region Init

		/// <summary>
		/// Order matters. The filters are set and regulators created first, because
		/// updateMeasurementType writes regulator.Enabled. AD data and transforms come next, then
		/// the settings values are bound and applied, the listener subscribed and the regulators
		/// started. m_enableReceive is raised last, so readouts are processed only once all of this
		/// exists.
		/// </summary>
		internal void Initialize( DataSet data ) /* throws DataSetException */
		{
			// Persisted filter time constants override the defaults that ChannelData's filters
			// were built with.
			double filterTimeConstant = data.getRawFloat("persistentData.privateData.correctionData.filterTimeConstant");
			double dynFilterTimeConstant = data.getRawFloat("persistentData.privateData.correctionData.dynCorrFilterTimeConstant");
			int numCalorimeters = device.NumCalorimeters;
			for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
			{
				ChannelData channelData = GetChannelData( indexCalorimeter );
				if( channelData != null )
				{
					channelData.heatflowFilter.setTimeConstant( filterTimeConstant );
					channelData.dynCorrFilter.setTimeConstant( dynFilterTimeConstant );

					// Set up regulators
					channelData.regulator = new Regulator( this, indexCalorimeter );
				}
			}

			// adData and linTransformData are created only where public hardware data exists;
			// readout handlers return early when either is null.
			for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
			{
				DataSet publicADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );

				if( publicADHardwareData != null )
				{
					ADAndPhysicalCalorimeterData adAndphysCalorimeterData = GetADAndPhysCalorimeterData( indexCalorimeter );
					DataSet adDataset = publicADHardwareData.getDataSet("adData");
					adAndphysCalorimeterData.adData = new MultiCalorimeterAdData( adDataset );
				
					DataSet linearTransformDataset = publicADHardwareData.getDataSet("linTransformData");
					adAndphysCalorimeterData.linTransformData = new LinTransformData( linearTransformDataset );
				}
			}

			DataSet persistent = data.getDataSet("persistentData.publicData");
			// Settings are positional: element i of the vector holds the settings DataSet of
			// calorimeter i.
			VectorValue  settingsVector = persistent.getVector("settings");
			for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
			{
				ChannelData channelData = GetChannelData( indexCalorimeter );
				DataSet calorimeterSettings = (DataSet) settingsVector[indexCalorimeter];

				if( channelData != null && calorimeterSettings != null )
				{
					// The stored Value objects are later compared by reference in SettingsListener
					// to find which calorimeter a change belongs to.
					channelData.measSelectionValue     = (IntegerValue) calorimeterSettings.getValue("measurementSelection");
					channelData.measurementTypeValue   = (IntegerValue) calorimeterSettings.getValue("measurementType");
					channelData.feedbackCounterPowerValue   = (FloatValue) calorimeterSettings.getValue("feedbackCounterPower");

					// Applies the persisted measurement type and counter power by hand, since the
					// subscription below is only added afterwards.
					updateMeasurementType( indexCalorimeter );
					updateFeedbackCounterPower( indexCalorimeter );
			   }
			}

			// One subscription covers the whole settings vector; SettingsListener then works out
			// which channel and which setting changed.
			settingsVector.subscribe( settingsListener );

			// Regulators start only after their enabled state and counter power have been set from
			// the settings.
			for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
			{
				ChannelData channelData = GetChannelData( indexCalorimeter );
				if( channelData != null )
					channelData.regulator.Start();
			}

			// From here the listener callbacks stop discarding readouts.
			m_enableReceive = true;
		}
		#endregion

		/// <summary>
		/// Out-of-range unit indices give null instead of throwing.
		/// </summary>
		internal UnitData GetUnitData( int indexRPC )
		{
			if( indexRPC < 0 || indexRPC >= unitDatas.Length )
				return null;

			return unitDatas[ indexRPC ];
		}

		#region Setaccessors
		internal int NumRPCs
		{
			get { return device.NumUnits; }
		}

		internal object EventSyncRoot
		{
			get { return eventSyncRoot; }
		}

		/// <summary>
		/// Converts a supervisor-relative time to absolute time through the device's supervisor
		/// RPC.
		/// </summary>
		internal AbsTime ToAbsoluteTime( double time )
		{
			return device.SupervisorRPC.toAbsTime( time );
		}
		#endregion

		#region Internal power/gain measurements

		/// <summary>
		/// The add and remove methods below change the multicast delegate under eventSyncRoot, so
		/// concurrent subscribers do not lose each other's handlers; removing a handler that was
		/// never added leaves the delegate unchanged.
		/// </summary>
		internal void OnRawAdd( int indexCalorimeter, RawSignalHandler handler )
		{
			lock( eventSyncRoot )
				OnRaw[ indexCalorimeter ] +=  handler;
		}

		internal void OnRawRemove( int indexCalorimeter, RawSignalHandler handler )
		{
			lock( eventSyncRoot )
				OnRaw[ indexCalorimeter ] -=  handler;
		}

		/** Registers interest in separated measuremens ('uA', 'uB', 'A' and 'B')
		 * from a single calorimeter.
		 */
		internal void OnSeparateRawAdd( int indexCalorimeter, SeparateRawSignalHandler handler )
		{
			lock( eventSyncRoot )
				OnSeparateRaw[ indexCalorimeter ] +=  handler;
		}

		/** Cancels a subscription to separated measurements made via
		 * #OnSeparateRawAdd.
		 */
		internal void OnSeparateRawRemove( int indexCalorimeter, SeparateRawSignalHandler handler )
		{
			lock( eventSyncRoot )
				OnSeparateRaw[ indexCalorimeter ] -=  handler;
		}

		/** Registers interest in separated voltages ('uA', 'uB') ignoring heater
		 * correction from a single calorimeter.
		 */
		internal void OnRawSeparateUAdd( int indexCalorimeter, RawSeparateUHandler handler )
		{
			lock( eventSyncRoot )
				OnRawSeparateU[ indexCalorimeter ] +=  handler;
		}

		/** Cancels a subscription made via #OnRawSeparateUAdd.
		 */
		internal void OnRawSeparateURemove( int indexCalorimeter, RawSeparateUHandler handler )
		{
			lock( eventSyncRoot )
				OnRawSeparateU[ indexCalorimeter ] -=  handler;
		}

		#endregion Internal power/gain measurements

		#region Reporting measurements

		/// <summary>
		/// The device is notified first; subscribers are then called through a local copy of the
		/// delegate, so a concurrent removal after the read cannot turn the call target null.
		/// </summary>
		private void ReportOnRaw( int indexCalorimeter, double time, AbsTime absTime, double rawAd, double linCorrHeatflow )
		{
			device.DeviceImpl.ReportRawDataReceived( indexCalorimeter, absTime, rawAd, linCorrHeatflow );

			RawSignalHandler delegatedRaw = OnRaw[ indexCalorimeter ];
			if( delegatedRaw != null )
				delegatedRaw( time, indexCalorimeter, rawAd, linCorrHeatflow );
		}

		/// <summary>
		/// Called from reportNonDifferentialReadout with the flip-adjusted sides and their
		/// gain-applied powers; nothing happens without a subscriber.
		/// </summary>
		private void ReportSeparateRaw( int indexCalorimeter, double time, AbsTime absTime, double adMeasumentSide, double adReferenceSide, double linCorrHeatflowMeasurementSide, double linCorrHeatflowReferenceSide )
		{
			SeparateRawSignalHandler delegatedSeparateRaw = OnSeparateRaw[ indexCalorimeter ];
			if( delegatedSeparateRaw != null )
				delegatedSeparateRaw( time, indexCalorimeter, adMeasumentSide, adReferenceSide, linCorrHeatflowMeasurementSide, linCorrHeatflowReferenceSide );
		}

		private void ReportDynCorr( int indexCalorimeter, double time, AbsTime absTime, double linCorrDynCorr )
		{
		}

		/// <summary>
		/// Keeps the channel's heatsink registered with whichever heatsink set listener the device
		/// currently exposes. When the listener changed, the heatsink is removed from the old one
		/// and added to the new one, and the returned IHeatsinkListener is stored; an unchanged
		/// listener means nothing is done.
		/// </summary>
		internal void UpdateHeatsinkListener( int indexCalorimeter )
		{
			ChannelData channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return;

			IHeatsinkSetListener newListener = device.HeatsinkSetListener;
			if( channelData.heatsinkSetListener != newListener )
			{
				if( channelData.heatsinkSetListener != null )
				{
					channelData.heatsinkSetListener.RemoveHeatsink( channelData.heatsinkListener );
					channelData.heatsinkListener = null;
				}

				channelData.heatsinkSetListener = newListener;

				// A null new listener leaves heatsinkListener null, and ReportAmpouleTemperature
				// then skips the forwarding step.
				if( newListener != null )
					channelData.heatsinkListener = newListener.AddHeatsink( channelData.heatsink );
			}
		}

		/// <summary>
		/// Negative indices are ignored. Otherwise the heatsink and both ampoule temperatures are
		/// appended to the calorimeter's histories, and the heatsink temperature is passed on to
		/// the registered heatsink listener if there is one.
		/// </summary>
		internal void ReportAmpouleTemperature( int indexCalorimeter, AbsTime absTime, double tempHeatsink, AmpouleTemperatureEstimator.AmpouleTemperature ampouleTemp )
		{
			if( indexCalorimeter < 0 )
				return;

			var hs = device.GetHistorySet( indexCalorimeter );
			hs.tempHeatsinkHistory.Append(   absTime, tempHeatsink );
			hs.tempAmpouleAHistory.Append(   absTime, ampouleTemp.temperatureAmpouleA );
			hs.tempAmpouleBHistory.Append(   absTime, ampouleTemp.temperatureAmpouleB );

			var channelData = GetChannelData( indexCalorimeter );
			if( channelData != null )
			{
				var listener = channelData.heatsinkListener;
				if( listener != null )
					listener.InputHeatsinkTemperature( absTime, tempHeatsink );
			}
		}

		/// <summary>
		/// Delivers the uncorrected per-side voltages from reportNonDifferentialReadout to
		/// subscribers registered via OnRawSeparateUAdd.
		/// </summary>
		private void ReportRawSeparateU( int indexCalorimeter, double time, AbsTime absTime, double uA, double uB )
		{
			RawSeparateUHandler delegatedSeparateRawU = OnRawSeparateU[ indexCalorimeter ];
			if( delegatedSeparateRawU != null )
				delegatedSeparateRawU( time, indexCalorimeter, uA, uB );
		}

		/// <summary>
		/// Appends the final heat-flow value to the signal history and publishes it as the
		/// calorimeter's current signal; a calorimeter without a history set is skipped entirely.
		/// </summary>
		internal void ReportHeatflow( AbsTime absTime, int indexCalorimeter, double heatflow )
		{
			var hs = device.GetHistorySet( indexCalorimeter );
			if( hs == null )
				return;
			hs.signalHistory.Append( absTime, heatflow );
			device.currentSignals[ indexCalorimeter ].Set( heatflow, absTime );
		}

		#endregion

		#region Various helper functions

		internal TAM4MultiCalorimeterRPC GetCalorimeterRPC( int indexRPC )
		{
			return device.GetMultiCalorimeterRPC( indexRPC );
		}

		/// <summary>
		/// A calorimeter counts as set up when the device maps it to a unit and AD slot.
		/// </summary>
		internal bool IsChannelSetup( int indexCalorimeter )
		{
			MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
			return adRef != null;
		}

		/// <summary>
		/// Throws ArgumentException for unmapped indices; the calibration methods call it inside
		/// their own try blocks.
		/// </summary>
		internal void CheckChannelSetup( int indexCalorimeter )
		{
			if( !IsChannelSetup( indexCalorimeter ) )
				throw new ArgumentException( String.Format( "Illegal calorimeter index - {0}", indexCalorimeter ) );
		}
		#endregion


		#region Getters
		
		/// <summary>
		/// Resolves a unit/AD-slot pair through the device mapping; unmapped slots give null.
		/// </summary>
		private ChannelData GetChannelData( int indexRPC, int indexAd )
		{
			int? idxCal = device.GetCalorimeterIndex( indexRPC, indexAd );

			if( idxCal == null )
				return null;

			return channelDatas[ idxCal.Value ];
		}

		/// <summary>
		/// Bounds-checked lookup: negative or too-large indices give null instead of an exception.
		/// </summary>
		private ChannelData GetChannelData( int indexCalorimeter )
		{
			if( indexCalorimeter < 0 || indexCalorimeter >= channelDatas.Length )
				return null;

			return channelDatas[ indexCalorimeter ];
		}

		/// <summary>
		/// Same pair lookup as GetChannelData(int, int), over the AD/physical data array.
		/// </summary>
		private ADAndPhysicalCalorimeterData GetADAndPhysCalorimeterData( int indexRPC, int indexAd )
		{
			int? idxCal = device.GetCalorimeterIndex( indexRPC, indexAd );

			if( idxCal == null )
				return null;

			return adAndPhysCalorimeterDatas[ idxCal.Value ];
		}

		private ADAndPhysicalCalorimeterData GetADAndPhysCalorimeterData( int indexCalorimeter )
		{
			if( indexCalorimeter < 0 || indexCalorimeter >= adAndPhysCalorimeterDatas.Length )
				return null;

			return adAndPhysCalorimeterDatas[ indexCalorimeter ];
		}

		/// <summary>
		/// Both overloads return null when the channel is unknown, so callers must handle a missing
		/// parameter set.
		/// </summary>
		internal TemperatureDynamicsParameters GetTemperatureDynamicsParameters( int indexRPC, int indexAD )
		{
			ChannelData channelData = GetChannelData( indexRPC, indexAD );
			if( channelData == null )
				return null;

			return channelData.temperatureDynamicsParameters;
		}

		internal TemperatureDynamicsParameters GetTemperatureDynamicsParameters( int indexCalorimeter )
		{
			ChannelData channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return null;

			return channelData.temperatureDynamicsParameters;
		}

		/// <summary>
		/// Returns 150.0 when the calorimeter has no AD/physical data entry; otherwise the gain
		/// last stored by sendSettings or loaded with the AD data.
		/// </summary>
		internal double GetADHardwareGain( int indexCalorimeter )
		{
			var adAndPhysCalData = GetADAndPhysCalorimeterData( indexCalorimeter );
			if( adAndPhysCalData == null )
				return 150.0;

			return adAndPhysCalData.adData.gain;
		}


		/// <summary>
		/// Uses the stored calorimeterType when present. Without one, an AC or ABC grouping implies
		/// MiniCalAC and any other grouping gives null, meaning unknown.
		/// </summary>
		internal MultiCalCalorimeterType? GuessCalorimeterType( int indexCalorimeter )
		{
			var hardware = device.GetPublicADHardwareData( indexCalorimeter );
			var calorimeterType = hardware.GetIntEx( "calorimeterType" );
			if( !calorimeterType.Valid )
			{
				if( device.ConfigType == MiniCalGrouping.AC || device.ConfigType == MiniCalGrouping.ABC )
					return MultiCalCalorimeterType.MiniCalAC;
				return null;
			}
			return (MultiCalCalorimeterType) calorimeterType.Value;
		}


		/**
		 * @return The requested measurement selection, or Error upon error. 
		 */
		
		internal MultiMeasurementSelection getMeasurementSelection( int indexCalorimeter )
		{
			var channelData = GetChannelData( indexCalorimeter );

			if( channelData == null )
				return MultiMeasurementSelection.Error;

			// The stored integer is cast straight to the enum, so the value in the dataset decides
			// the result.
			return (MultiMeasurementSelection) channelData.measSelectionValue.GetRaw();
		}

		#endregion Getters

		#region Setters

		/// <summary>
		/// Failures, including an unknown index, are reported through ActionFailure rather than
		/// thrown to the caller.
		/// </summary>
		internal void setMeasurementSelection( int indexCalorimeter, MultiMeasurementSelection measurementSelection )
		{
			try
			{
				var channelData = GetChannelData( indexCalorimeter );

				if( channelData == null )
					throw new ArgumentException( String.Format( "Illegal calorimeter index - {0}", indexCalorimeter ) );

				channelData.measSelectionValue.Set( (int) measurementSelection );
				device.ActionSuccess( indexCalorimeter, string.Format( "Set measurement selection to {0}", measurementSelection ) );
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to set measurement selection.", exc );
			}
		}

		/// <summary>
		/// Returns the cached measurementType as last applied by updateMeasurementType, not the raw
		/// setting value.
		/// </summary>
		internal MultiMeasurementType GetMeasurementType( int indexCalorimeter )
		{
			var channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return MultiMeasurementType.None;

			return channelData.measurementType;			
		}

		/// <summary>
		/// Copies the measurementType setting into the cached enum, enables the regulator only in
		/// Feedback mode and asks the device to refresh its UI. An unset value leaves the previous
		/// type in place.
		/// </summary>
		private void updateMeasurementType( int indexCalorimeter )
		{
			var channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return ;

			var val = channelData.measurementTypeValue.Get();
			if( val == null )
				return;

			channelData.measurementType =  (MultiMeasurementType) val.intValue();

			// The regulator must already exist here; Initialize creates it before the first call.
			channelData.regulator.Enabled = channelData.measurementType == MultiMeasurementType.Feedback;
			
			device.UpdateUIAssembly( indexCalorimeter );				
		}

		/// <summary>
		/// Pushes the counter power setting into the regulator; an invalid value leaves the
		/// regulator's current counter power unchanged.
		/// </summary>
		private void updateFeedbackCounterPower( int indexCalorimeter )
		{
			var channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return;

			var val = channelData.feedbackCounterPowerValue.Get();
			if( !val.Valid )
				return;

			channelData.regulator.CounterPower = val.Value;								
		}

		/// <summary>
		/// Returns the same cached value as GetMeasurementType.
		/// </summary>
		internal MultiMeasurementType getMeasurementType( int indexCalorimeter )
		{
			var channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return MultiMeasurementType.None;

			return channelData.measurementType;
		}
		#endregion Setters

		/// <summary>
		/// Sends a calorimeter's measurement selection to its unit. Any selection other than None
		/// counts as differential, and that flag is set on the local calculators as well as sent to
		/// the unit. A and B also select the matching AD input, while None and other values send
		/// only the flag; RPC failures are swallowed.
		/// </summary>
		private void sendMeasurementSelection( int indexCalorimeter )
		{
			try
			{
				ChannelData channelData = GetChannelData( indexCalorimeter );
				MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
				if( channelData == null || adRef == null )
					return ;

				var measSelectionValue = channelData.measSelectionValue;

				MultiMeasurementSelection measurementSelection = (MultiMeasurementSelection) measSelectionValue.GetRaw();
				// Error means the stored selection is unusable, so nothing is sent or changed
				// locally.
				if( measurementSelection == MultiMeasurementSelection.Error )
					return ;

				bool isDifferential = measurementSelection != MultiMeasurementSelection.None;
				channelData.ampouleTemperatureEstimator.UsingDifferentialMeasurement = isDifferential;
				channelData.heatflowCalculator.UsingDifferentialMeasurement = isDifferential;

				// The local flags are updated even when the unit has no connection, so local
				// processing follows the selection regardless.
				TAM4MultiCalorimeterRPC rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
				if( rpcConnection == null )
					return ;

				// Unit AD channels are addressed from 1 in these calls, so IndexAD 0 is sent as
				// channel 1.
				rpcConnection.setDifferentialMeasurement( 1 + adRef.IndexAD, isDifferential );

				switch( measurementSelection )
				{
					case MultiMeasurementSelection.A :
						rpcConnection.selectAdInput( 1 + adRef.IndexAD, (int) AdInput.SideA );
						break;
					case MultiMeasurementSelection.B :
						rpcConnection.selectAdInput( 1 + adRef.IndexAD, (int) AdInput.SideB );
						break;
				}
			    
			}
			catch( RPCException )
			{
			}
		}

		/// <summary>
		/// Resends the selection of every calorimeter index; indices without channel data or an AD
		/// reference return early inside the per-index overload.
		/// </summary>
		internal void sendMeasurementSelection()
		{
			for( int indexCalorimeter = 0, n = device.NumCalorimeters; indexCalorimeter < n; indexCalorimeter++ )
				sendMeasurementSelection( indexCalorimeter );
		}

		/// <summary>
		/// Reads a numeric entry from the calorimeter's info string, e.g. key "i0". A missing key,
		/// an unreadable info string or a parse failure all give defaultValue.
		/// </summary>
		private double GetFlashInfoValue( int indexCalorimeter, string key, double defaultValue )
		{
			try
			{
				string info = device.GetInfo( indexCalorimeter );
				string value = DeviceUtil.lookupInfoData( info, key );

				if( value == null )
					return defaultValue;

				return DoubleUtilities.parse( value );
			}
			catch( Exception )
			{
				return defaultValue;				
			}
		}

		/// <summary>
		/// Resends the measurement selections, then for each mapped calorimeter configures the
		/// input amplifier from the info entries i0 and u0 (0.0 when absent). It then reads the AD
		/// info and type back from the unit to derive an approximate gain and reloads the dynamic
		/// model. An exception ends the loop silently, leaving later calorimeters untouched.
		/// </summary>
		internal void sendSettings()
		{
			sendMeasurementSelection();

			DataSet multiCalibrationData = device.multicalorimeterData;

			try
			{
				// update ADData
				for( int indexCalorimeter = 0, n = device.NumCalorimeters; indexCalorimeter < n; indexCalorimeter++ )
				{
					// Update gain
					MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
					ADAndPhysicalCalorimeterData adAndPhysCalData = GetADAndPhysCalorimeterData( indexCalorimeter );
					if( adRef == null || adAndPhysCalData == null )
						continue;

					TAM4MultiCalorimeterRPC rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
					if( rpcConnection == null )
						continue;

					double current = GetFlashInfoValue( indexCalorimeter, "i0", 0.0 );
					double voltage = GetFlashInfoValue( indexCalorimeter, "u0", 0.0 );

					// Current and voltage are narrowed to float for the RPC call.
					rpcConnection.setupInputAmplifier( 1 + adRef.IndexAD, (float) current, (float) voltage );					

					string info = MultiCalRPCManager.GetInfoString( rpcConnection, 1 + adRef.IndexAD );
					string type = MultiCalRPCManager.GetTypeString( rpcConnection, 1 + adRef.IndexAD );
					// This gain divides the AD voltage in ReportCalorimeterSignalReadout and
					// reportNonDifferentialReadout, so changing it rescales all later heat-flow
					// values.
					double gain = BoardRevUtil.GetMiniCalADApproxGain( info, type );
					adAndPhysCalData.adData.gain = gain;
					UpdateDynamicModel( indexCalorimeter );
				}
			}
			catch( Exception )
			{
			}
		}

		/// <summary>
		/// A missing referenceType entry defaults to Pyrocell.
		/// </summary>
		internal MultiCalReferenceType GetReferenceType( int indexCalorimeter )
		{
			var hardware = device.GetPublicADHardwareData( indexCalorimeter );
			var referenceType = hardware.GetIntEx( "referenceType" );
			if( !referenceType.Valid )
				return MultiCalReferenceType.Pyrocell;
			return (MultiCalReferenceType) referenceType.Value;
		}

		internal bool EnableTemperatureCorrection
		{
			// Affects only the constants built from corrConstantTemperatureSource; getTemperature
			// is unaffected.
			set { corrConstantTemperatureSource.Enabled = value; }
		}

		internal MultiCalorimeterAdData getADData( int indexCalorimeter )
		{
			var data = GetADAndPhysCalorimeterData( indexCalorimeter );
			
			if( data == null )
				return null;

			return data.adData;
		}

		/// <summary>
		/// Evaluates the temperature-corrected uToP and AD offset at absTime. A calorimeter without
		/// AD parameters gets a default struct with both fields 0.0.
		/// </summary>
		internal AdConstants getADConstants( int indexCalorimeter, AbsTime absTime )
		{
			var channelData = GetADParameters( indexCalorimeter );
			if( channelData == null )
				return new AdConstants();

			double uToP = channelData.uToPConstant.getCorrectedConstant( absTime );
			double adOffset = channelData.offsetConstant.getCorrectedConstant( absTime );
			var adConstants = new AdConstants { adOffset = adOffset, uToP = uToP };


			return adConstants;
		}

		/// <summary>
		/// Evaluates both heater sides' temperature-corrected resistance and DA span at absTime;
		/// without DA parameters the result is the default, all zeros.
		/// </summary>
		internal DAConstants getDAConstants( int indexCalorimeter, AbsTime absTime )
		{
			var channelData = GetDAParameters( indexCalorimeter );
			if( channelData == null )
				return new DAConstants();

			double aDASpan = channelData.A.daSpanConstant.getCorrectedConstant( absTime );
			double aResistance = channelData.A.resistanceConstant.getCorrectedConstant( absTime );

			double bDASpan = channelData.B.daSpanConstant.getCorrectedConstant( absTime ); ;
			double bResistance = channelData.B.resistanceConstant.getCorrectedConstant( absTime );

			var a = new SingleDAConstants( aResistance, aDASpan );
			var b = new SingleDAConstants( bResistance, bDASpan );

			var daConstants = new DAConstants( a, b );
			
			return daConstants;
		}

		private LinTransformData getLinTransformData( int indexCalorimeter )
		{
			var data = GetADAndPhysCalorimeterData( indexCalorimeter );
			if( data == null )
				return null;

			return data.linTransformData;
		}
		
		/** @return AD hardware data, or null upon least error. */
		internal DataSet getADDataset( int indexCalorimeter )
		{
			// Returns null when the calorimeter has no public hardware data.
			DataSet pubADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
			if( pubADHardwareData == null )
				return null;

			return pubADHardwareData.getDataSet( "adData" );
		}

		internal AdParameters GetADParameters( int indexCalorimeter )
		{
			var adAndPhysCalData = GetADAndPhysCalorimeterData( indexCalorimeter );
			if( adAndPhysCalData == null )
				return null;

			return adAndPhysCalData.adParameters;
		}

		internal AdParameters GetADParameters( int indexRPC, int indexAD )
		{
			var adAndPhysCalData = GetADAndPhysCalorimeterData( indexRPC, indexAD );
			if( adAndPhysCalData == null )
				return null;

			return adAndPhysCalData.adParameters;
		}


		private DaParameters GetDAParameters( int indexCalorimeter )
		{
			var channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return null;

			return channelData.daParameters;
		}

		/// <summary>
		/// bSide true selects "daData.B", false selects "daData.A".
		/// </summary>
		internal DataSet GetDADataset( int indexCalorimeter, bool bSide )
		{
			DataSet pubADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
			if( pubADHardwareData == null )
				return null;

			DataSet daSideDataset = pubADHardwareData.getDataSet( "daData." + (bSide ? "B" : "A") );
			return daSideDataset;

		}

		private UnitData GetUnitDataFromCalorimeter( int indexCalorimeter )
		{
			MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
			if( adRef == null )
				return null;

			return GetUnitData( adRef.IndexRPC );
		}

		/// <summary>
		/// Maps a heater side to whether it is the reference heater, honouring the heater flip:
		/// bSide true gives true when not flipped and false when flipped.
		/// </summary>
		internal bool isReference( int indexCalorimeter, bool bSide )
		{
			var daParams = GetDAParameters( indexCalorimeter );

			if( !daParams.isABFlipped )
				return bSide;

			return !bSide;
		}

		/// <summary>
		/// The active offset depends on the measurement type: Feedback uses feedbackHeatflowOffset
		/// and every other type uses unregulatedHeatflowOffset. A missing channel or transform
		/// gives 0.0.
		/// </summary>
		private double getLinTransformOffset( int indexCalorimeter )
		{
			ChannelData channelData = GetChannelData( indexCalorimeter );
			LinTransformData lTD = getLinTransformData( indexCalorimeter );

			if( channelData == null || lTD == null )
				return 0.0;

			MultiMeasurementType measurementType = channelData.measurementType;

			if( measurementType == MultiMeasurementType.Feedback )
				return lTD.feedbackHeatflowOffset;

			else
				return lTD.unregulatedHeatflowOffset;
		}

		/// <summary>
		/// Expresses the active offset before gain: offset / (heatflowGain × A.gain), e.g. 0.002 /
		/// (1.0 × 2.0) = 0.001. Missing data gives 0.0.
		/// </summary>
		private double getLinTransformPreGainOffset( int indexCalorimeter )
		{
			double offset = getLinTransformOffset( indexCalorimeter );
			LinTransformData lTD = getLinTransformData( indexCalorimeter );
			DaParameters daParams = GetDAParameters( indexCalorimeter );
			
			if( lTD == null || daParams == null )
				return 0.0;

			double gain    = lTD.heatflowGain * daParams.A.gain;
			return offset / gain;
		}

		/// <summary>
		/// With includingHeaterGain the result is heatflowGain × A.gain, e.g. 1.0 × 2.0 = 2.0.
		/// Without it, or when DA parameters are missing, only heatflowGain is returned; with no
		/// transform it is 1.0.
		/// </summary>
		internal double GetLinTransformGain( int indexCalorimeter, bool includingHeaterGain )
		{
			LinTransformData lTD = getLinTransformData( indexCalorimeter );
			if( lTD == null )
				return 1.0;
			
			if( includingHeaterGain )
			{
				DaParameters daParams = GetDAParameters( indexCalorimeter );
				if( daParams != null )
					return lTD.heatflowGain * daParams.A.gain;
			}
			
			return lTD.heatflowGain;
		}

		/// <summary>
		/// Writes whichever offset getLinTransformOffset would read, chosen by the current
		/// measurement type.
		/// </summary>
		private void setLinTransformOffset( int indexCalorimeter, double offset )
		{
			ChannelData channelData = GetChannelData( indexCalorimeter );
			LinTransformData lTD = getLinTransformData( indexCalorimeter );
			
			if( channelData == null || lTD == null )
				return;

			MultiMeasurementType measurementType = channelData.measurementType;

			if( measurementType == MultiMeasurementType.Feedback )
				lTD.feedbackHeatflowOffset = offset;

			else
				lTD.unregulatedHeatflowOffset = offset;
		}

		/** @return the resulting offset. */
		private double setLinTransformPreGainOffset( int indexCalorimeter, double preGainOffset )
		{
			// Inverse of getLinTransformPreGainOffset: 0.001 × 2.0 stores 0.002 as the active
			// offset and returns it.
			double currentGain = GetLinTransformGain( indexCalorimeter, true );

			double offset = preGainOffset * currentGain;
			setLinTransformOffset( indexCalorimeter, offset );
			return offset;
		}

		/// <summary>
		/// Guid.Empty becomes null, so the dataset stores no value instead of an all-zero
		/// identifier.
		/// </summary>
		private static string GuidToString( Guid guid )
		{
			if( guid.Equals( Guid.Empty ) )
				return null;
			else
				return guid.ToString();
		}

		/// <summary>
		/// Persists a gain and the active-mode offset together with calibration metadata, under one
		/// write lock. An invalid time, an empty user or results id, and the Unknown method are all
		/// stored as null.
		/// </summary>
		private void SetLinTransformDataset( int indexCalorimeter, double newOffset, double newGain, UserId idUser, Guid guidResults, MultiCalGainCalibrationMethod method, AbsTime timeCalibration, DoubleEx temperature )
		{
			var channelData = GetChannelData( indexCalorimeter );
			var measurementType = channelData.measurementType;

			var multiCalibrationData = device.multicalorimeterData;
			var adHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
			var linTransformDataset = adHardwareData.getDataSet( "linTransformData" );
			
			// The write lock keeps readers from seeing the gain updated without its offset and
			// metadata.
			using( linTransformDataset.Lock( LockType.WRITE ) ) 
			{
				linTransformDataset.setFloat( "gain", newGain );
				if( measurementType == MultiMeasurementType.Feedback )
				{
					linTransformDataset.setFloat( "feedback.offset", newOffset );
				}
				else
				{
					linTransformDataset.setFloat( "unregulated.offset", newOffset);
				}

				if( timeCalibration.Valid )
					linTransformDataset.setTime( "timeLastCalibration", timeCalibration.ToDouble() );
				else
					linTransformDataset.setTime( "timeLastCalibration", null );

				linTransformDataset.setFloat( "temperatureLastCalibration", temperature );
				linTransformDataset.setString( "guidUserLastCalibration", GuidToString( idUser.ToGuid() ) );
				linTransformDataset.setString( "guidResultsLastCalibration", GuidToString( guidResults ) );

				// Both sides are cast to int before comparing, so the comparison is on the
				// underlying numbers.
				if( (int)method == (int)MultiCalGainCalibrationMethod.Unknown )
					linTransformDataset.setInteger( "methodLastCalibration", null );
				else
					linTransformDataset.setInteger( "methodLastCalibration", (int)method );
				
			}
		}

		/// <summary>
		/// Installs new AD constants (uToP and offset). Because these change the meaning of the
		/// heat-flow transform, heatflowGain is reset to 1.0 and the active-mode offset to 0.0,
		/// both in memory and in the dataset. Everything runs under linTransformSyncRoot, so no
		/// readout uses new AD constants with the old transform.
		/// </summary>
		internal void setAdData( int indexCalorimeter, double adOffset, double uToP, UserId idUser, Guid guidResults, MultiCalGainCalibrationMethod method, AbsTime timeCalibration, double temperature )
		{
			using( var lck = linTransformSyncRoot.Lock() ) 
			{
				var channelData = GetADAndPhysCalorimeterData( indexCalorimeter );
				var adData = channelData.adData;
				var linTransformData = getLinTransformData( indexCalorimeter );
				var measurementAndHeatersData = GetChannelData( indexCalorimeter );

				if( adData == null || linTransformData == null || measurementAndHeatersData == null)
					return;

				// update in-memory constants
				adData.uToP = uToP;
				adData.offset = adOffset;
				
				var measurementType = measurementAndHeatersData.measurementType;
				
				// Only the offset of the current measurement type is reset; the other mode's
				// offset keeps its value.
				linTransformData.heatflowGain = 1.0;
				setLinTransformOffset( indexCalorimeter, 0.0 );
					
				try
				{
					// update dataset
					DataSet pubADHardwareData = getADDataset( indexCalorimeter );
					using( pubADHardwareData.Lock( LockType.WRITE ) ) 
					{
						pubADHardwareData.setFloat( "uToP", uToP );
						pubADHardwareData.setFloat( "offset", adOffset );

						if( timeCalibration.Valid )
							pubADHardwareData.setTime("timeLastCalibration", timeCalibration.ToDouble());
						else
							pubADHardwareData.setTime("timeLastCalibration", null);

						// A NaN temperature is stored as null.
						if( !Double.IsNaN( temperature ) )
							pubADHardwareData.setFloat( "temperatureLastCalibration", temperature );
						else
							pubADHardwareData.setFloat( "temperatureLastCalibration", null );
					}

					// update in-memory linear transform
					SetLinTransformDataset( indexCalorimeter, 0.0, 1.0, idUser, guidResults, method, timeCalibration, temperature );

				}
				catch( DataSetException exc )
				{
					Unexpected.exception(exc);
				}   
			}
		}
	
		/// <summary>
		/// Installs a complete heat-flow gain and active-mode offset in memory and in the dataset
		/// under linTransformSyncRoot; unknown calorimeters are ignored.
		/// </summary>
		internal void setHeatflowCorrection( int indexCalorimeter, double heatflowOffset, double gain, UserId idUser, Guid guidResults, MultiCalGainCalibrationMethod method, AbsTime timeCalibration, DoubleEx temperature )
		{
			using( var lck = linTransformSyncRoot.Lock() ) 
			{
				var linTransformData = getLinTransformData( indexCalorimeter );
				var channelData = GetChannelData( indexCalorimeter );

				if( linTransformData == null || channelData == null )
					return;

				// update in-memory constants
				var measurementType = channelData.measurementType;
				
				linTransformData.heatflowGain = gain;
				setLinTransformOffset( indexCalorimeter, heatflowOffset );

				// update dataset				
				SetLinTransformDataset( indexCalorimeter, heatflowOffset, gain, idUser, guidResults, method, timeCalibration, temperature );				
			}
		}

		/// <summary>
		/// Limits val to [min, max], e.g. clamp(1.3, 0.0, 1.0) = 1.0.
		/// </summary>
		private static double clamp( double val, double min, double max )
		{
			if( val < min )
				return min;
			if( val > max )
				return max;
			return val;
		}
	    
		/**
		 * @return The integer DA output.
		 */
		internal int calculateHeaterIntegerOutput( int indexCalorimeter, bool referenceHeater, double power, bool includeGain, AbsTime absTime )
		{
			// Converts a requested heater power into a DA code. Since P = U²/R, the code takes U =
			// √(P·R), divides by the DA span, clamps to [0, 1] and scales to 0..4095. Example:
			// power 0.01, gain excluded, resistance 100, span 4 gives U = 1.0, ratio 0.25, and
			// Math.Round(1023.75) = 1024. Errors are reported and give 0.
			try
			{
				var daParams = GetDAParameters( indexCalorimeter );
				if( daParams == null )
					return 0;

				// referenceHeater names the logical reference heater; a heater flip turns it into
				// the physical A side.
				bool isReference = daParams.isABFlipped ? !referenceHeater : referenceHeater;

				var sideDAData = isReference ?  daParams.B : daParams.A;
				double daSpan     = sideDAData.daSpanConstant.getCorrectedConstant( absTime );
                double resistance = sideDAData.resistanceConstant.getCorrectedConstant( absTime );

                double effectivePower;
                if( includeGain )
                {
                    double gain     = sideDAData.gain;
                    // With includeGain the requested power is divided by the side's gain first,
                    // e.g. 0.02 with gain 2.0 gives an effective 0.01.
                    effectivePower  = power / gain;
                }
                else
                    effectivePower  = power;

                double u = Math.Sqrt( effectivePower * resistance );
                double onePartTen = clamp( u / daSpan, 0.0, 1.0 );

                // Math.Round uses round-half-to-even, so 409.5 becomes 410 and 408.5 becomes 408.
                int outputInt = (int) Math.Round( onePartTen * 4095.0 );

				return outputInt;
			}
			catch(  Exception throwable )
			{
				Unexpected.exception(throwable);
				return 0;
			}
		}

		/**
		 * @returns The power corresponding to the given integer DA output.
		 */
		internal double calculateHeaterPowerOutput( int indexCalorimeter, bool referenceHeater,
                                                    int output, bool includeGain, AbsTime absTime )
		{
			// Inverse of calculateHeaterIntegerOutput: U = output·span/4095 and P = U²/R,
			// multiplied by the gain when includeGain is set. Code 1024 with span 4 and resistance
			// 100 gives U ≈ 1.0002 and P ≈ 0.010004, which shows how quantization differs from the
			// requested 0.01.
			try
			{
				var daParams = GetDAParameters( indexCalorimeter );
				if( daParams == null )
					return 0.0d;

				bool isReference = daParams.isABFlipped ? !referenceHeater : referenceHeater;

				var sideDAData = isReference ? daParams.B : daParams.A;
				double daSpan     = sideDAData.daSpanConstant.getCorrectedConstant( absTime );
                double resistance = sideDAData.resistanceConstant.getCorrectedConstant( absTime );

				double u = output * daSpan / 4095.0;
				double effectivePower = u * u / resistance;

                double power;
                if( includeGain )
                {
                    var gain = sideDAData.gain;
                    power = effectivePower * gain;
                }
                else
                    power = effectivePower;

                return power;
			}
			catch( Exception throwable )
			{
				Unexpected.exception(throwable);
				return 0.0d;
			}
		}

		/// <summary>
		/// Flushes a unit's queued heater codes. In grouped mode each round collects at most one
		/// pending side per channel (A before B) into one setHeaters call, and rounds repeat until
		/// nothing is pending; a channel with both sides pending therefore sends A first and B in
		/// the next round. On an RPC failure the unit falls back to per-channel
		/// setCalibrationHeaterDA calls.
		/// </summary>
		private void transmitPendingHeaterOutputs( int indexRPC, double time )
		{
			var rpcConnection = device.GetMultiCalorimeterRPC( indexRPC );

			if( rpcConnection == null )
				return;

			var unitData = GetUnitData( indexRPC );
			// Also marks where the pending flag is cleared: only at the end of a full flush.
			if( !unitData.hasPendingHeaterOutputs )
				return;

			if( unitData.useSetHeaterGroup )
			{
				// Reused across rounds, so slots outside a round's mask still hold whatever an
				// earlier round wrote.
				var heaterOutputs = new int[12];

				try
				{
					while( true )
					{
						int mask = 0;
						int aSideMask = 0;

						// Grouped mode is chosen in Init only when all 12 AD slots map to a
						// calorimeter, which is what lets this loop read every slot's channel
						// data.
						for( int i = 0; i < 12; i++ )
						{
							var ch = GetChannelData( indexRPC, i );
							var p = ch.pendingHeaterOutput;
							if( p.A.pending )
							{
								mask |= 1 << i;
								heaterOutputs[i] = p.A.output;
								p.A.pending = false;

								// notify is raised by setAdditionalOutputPower so that the next
								// transmission of that side reports OutputPowerSet once; it is
								// cleared after the side is sent.
								if( p.A.notify )
									OutputPowerSet( time, LookupCalorimeter( indexRPC, i ), false, p.A.output );
								p.A.notify = false;
							}
							else if( p.B.pending )
							{
								mask |= 1 << i;
								// Bits in aSideMask mark slots whose entry in this round is a
								// B-side output.
								aSideMask |= 1 << i;
								heaterOutputs[i] = p.B.output;
								p.B.pending = false;

								if( p.B.notify )
									OutputPowerSet( time, LookupCalorimeter( indexRPC, i ), true, p.B.output );
								p.B.notify = false;
							}
						}

						// An empty mask means every pending side has been sent.
						if( mask == 0 )
							break;

						rpcConnection.setHeaters( mask, aSideMask,
													heaterOutputs[0], heaterOutputs[1], heaterOutputs[2], heaterOutputs[3],
													heaterOutputs[4], heaterOutputs[5], heaterOutputs[6], heaterOutputs[7],
													heaterOutputs[8], heaterOutputs[9], heaterOutputs[10], heaterOutputs[11] );
					}
				}
				catch(  RPCException )
				{
					// setHeater failed, let's try the slow setCalibrationHeaterDA
					// then
					//
					for( int i = 0; i < 12; i++ )
					{
						// Every side that has ever held a code (output other than -1) is marked
						// pending again, since it is not known which writes reached the unit; the
						// per-channel path below then resends them.
						var ch = GetChannelData( indexRPC, i );
						if( ch != null )
						{
							var p = ch.pendingHeaterOutput;
							if( p.A.output != -1 )
								p.A.pending = true;
							if( p.B.output != -1 )
								p.B.pending = true;
						}
					}

					// The switch is permanent for this unit: later flushes and considerUnit's
					// interval both use the per-channel behaviour.
					unitData.useSetHeaterGroup = false;
				}
			}

			if(  !unitData.useSetHeaterGroup )
			{
				for( int i = 0; i < 12; i++ )
				{
					var ch = GetChannelData( indexRPC, i );
					if( ch != null )
					{
						// Per-channel calls address the unit's AD channels from 1.
						int idxAd = i + 1;

						var p = ch.pendingHeaterOutput;
						if( p.A.pending )
						{
							rpcConnection.setCalibrationHeaterDA( idxAd, false, p.A.output );
							p.A.pending = false;
						}
						if( p.B.pending )
						{
							rpcConnection.setCalibrationHeaterDA( idxAd, true, p.B.output );
							p.B.pending = false;
						}
					}
				}
			}

			unitData.hasPendingHeaterOutputs = false;
		}

		/// <summary>
		/// Queues a DA code for one heater side, honouring the heater flip. An unchanged code
		/// returns false, so the same value is not re-sent; a new code marks the side and its unit
		/// pending and returns true. E.g. queuing 1024 twice in a row gives true, then false.
		/// </summary>
		internal bool setPendingHeaterIntegerOutput( int indexCalorimeter, bool referenceHeater, int output )
		{
			var channelData = GetChannelData( indexCalorimeter );

			if( channelData == null )
				return false;

			// Uses the heater flip stored on the DA parameters, like calculateHeaterIntegerOutput.
			bool isReference = channelData.daParameters.isABFlipped ? !referenceHeater : referenceHeater;

			var sidePendingData = isReference ? channelData.pendingHeaterOutput.B : channelData.pendingHeaterOutput.A;

			if( sidePendingData.output == output )
				return false;

			sidePendingData.output = output;
			sidePendingData.pending = true;

			var unitData = GetUnitDataFromCalorimeter( indexCalorimeter );
			if( unitData != null )
				unitData.hasPendingHeaterOutputs = true;

			return true;
		}

		/// <summary>
		/// Makes the next considerUnit for this calorimeter's unit transmit regulation data without
		/// waiting for the interval.
		/// </summary>
		internal void regulatorIsPanicking( int indexCalorimeter )
		{
			var unitData = GetUnitDataFromCalorimeter( indexCalorimeter );
			if( unitData != null )
				unitData.isRegulatorPanicking = true;
		}

		/// <summary>
		/// Polls each mapped channel's regulator for its current DA code and heater side and queues
		/// it. A channel without a regulator queues code 0 for the non-reference side. The pending
		/// outputs are flushed at once if any code changed.
		/// </summary>
		private void transmitRegulationData( int indexRPC, double time )
		{
			var rpcConnection = device.GetMultiCalorimeterRPC( indexRPC );

			if( rpcConnection == null )
				return ;
			
			var unitData = GetUnitData( indexRPC );

			// set heating to match 

			bool madeChanges = false;
			for( int i = 0; i < 12; i++ )
			{
				ChannelData p = GetChannelData( indexRPC, i );
				int? x = device.GetCalorimeterIndex( indexRPC, i );

				if( p != null && x != null )
				{
					int pLimAB = 0;
					bool useReferenceHeater = false;

					if( p.regulator != null )
					{
						pLimAB = p.regulator.getHeaterOutput( time );
						useReferenceHeater = p.regulator.UseReferenceHeater;
					}

					int indexCalorimeter = x.Value;

					if( setPendingHeaterIntegerOutput( indexCalorimeter, useReferenceHeater, pLimAB ) )
						madeChanges = true;
				}
			}

			if( madeChanges )
				transmitPendingHeaterOutputs( indexRPC, time );
		}

		/// <summary>
		/// Writes a heater code directly to the unit, outside the pending queue, and returns the
		/// power that code actually produces. Both conversions use the same timestamp, so the
		/// returned power matches the code that was sent. Errors are reported and give 0.0.
		/// </summary>
		internal double setOutputPower( int indexCalorimeter, bool referenceHeater, double power, bool includeGain )
		{
			try
			{
				var daParams = GetDAParameters( indexCalorimeter );
				var adRef = device.GetADReference( indexCalorimeter );
				
				if( daParams == null || adRef == null )
					return 0.0;

				bool isReference = daParams.isABFlipped ? !referenceHeater : referenceHeater;

                AbsTime now = AbsTime.Now;

				// The unflipped referenceHeater is passed because calculateHeaterIntegerOutput
				// applies the flip itself; the RPC call below gets the already flipped side.
				int outputInt = calculateHeaterIntegerOutput( indexCalorimeter, referenceHeater, power, includeGain, now );

				var rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
				rpcConnection.setCalibrationHeaterDA( 1 + adRef.IndexAD, isReference, outputInt  );

                return calculateHeaterPowerOutput( indexCalorimeter, referenceHeater, outputInt, includeGain, now );
			}
			catch( Exception exc )
			{
				Unexpected.exception(exc);
				return 0.0;
			}
		}


		/// <summary>
		/// In Feedback mode with a regulator, the extra power goes to the regulator and the side's
		/// notify flag is raised, so the next transmission reports OutputPowerSet; the requested
		/// power is returned unchanged. In any other mode the power is written at once with gain
		/// via setOutputPower, which returns the quantized power.
		/// </summary>
		internal double setAdditionalOutputPower( int indexCalorimeter, bool referenceHeater, double power )
		{
			var channelData = GetChannelData( indexCalorimeter );

			if( channelData == null )
				return 0.0;

			if( channelData.measurementType == MultiMeasurementType.Feedback && channelData.regulator != null )
			{
				bool isReference = channelData.daParameters.isABFlipped ? !referenceHeater : referenceHeater;

				if( isReference )
					channelData.pendingHeaterOutput.B.notify = true;
				else
					channelData.pendingHeaterOutput.A.notify = true;

				channelData.regulator.SetAdditionalHeaterPower( referenceHeater, power );

				return power;
			}
			else
			{
				return setOutputPower( indexCalorimeter, referenceHeater, power, true );
			}
		}

		/// <summary>
		/// Sends a raw DA code to one heater, bypassing power conversion, flip handling and the
		/// pending queue.
		/// </summary>
		internal void SetCalibrationHeaterDAOverride( int indexCalorimeter, bool bHeater, int output )
		{
			try
			{
				var adRef = device.GetADReference( indexCalorimeter );

				if( adRef == null )
					return ;

				var rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );

				rpcConnection.setCalibrationHeaterDA( 1 + adRef.IndexAD, bHeater, output );
				device.AdvancedActionSuccess( indexCalorimeter, string.Format( "Calibration heater DA override set to {0}.", output ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to override calibration heater DA.", exc );
			}
			
		}

		/// <summary>
		/// Allows one externally measured calorimeter at a time. A different previous calorimeter
		/// is first put back on EXTERNAL_INPUT_NORMAL; a negative index only deselects. Otherwise
		/// the new channel gets the requested operation. The deselection message is reported even
		/// when nothing had been selected.
		/// </summary>
		internal void SelectExternalMeasurementInput( int indexCalorimeter, bool bHeater, int operation )
		{
			try
			{
				if( indexExternallyMeasuredCalorimeter >= 0 && indexCalorimeter != indexExternallyMeasuredCalorimeter )
				{
					var adRef = device.GetADReference( indexExternallyMeasuredCalorimeter );
					if( adRef != null )
					{
						var rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
						if( rpcConnection != null )
						{
							int idxAd = adRef.IndexAD + 1;
							rpcConnection.selectMeasurementInput( idxAd, false, EXTERNAL_INPUT_NORMAL );
						}
					}
				}

				device.AdvancedActionSuccess( "External measurement type deselected for all calorimeters." );

				// Recorded before the new selection is sent, so a failing RPC call still leaves
				// this calorimeter marked as the external one.
				indexExternallyMeasuredCalorimeter = indexCalorimeter;
				if( indexCalorimeter < 0 )
					return ;

				var adRef2 = device.GetADReference( indexCalorimeter );
				if( adRef2 != null )
				{
					var rpcConnection = device.GetMultiCalorimeterRPC( adRef2.IndexRPC );
				
					if( rpcConnection != null )
					{
						int idxAd = adRef2.IndexAD + 1;
						rpcConnection.selectMeasurementInput( idxAd, bHeater, operation );

						string opDescr;
						switch( operation )
						{
							case EXTERNAL_INPUT_NORMAL:
								opDescr = "Normal";
								break;
							case EXTERNAL_INPUT_CURRENT:
								opDescr = "Current";
								break;
							case EXTERNAL_INPUT_VOLTAGE:
								opDescr = "Voltage";
								break;
							default:
								opDescr = "(unknown)";
								break;
						}
						device.AdvancedActionSuccess(indexCalorimeter, string.Format("External measurement type set to {0}.", opDescr) );
					}
				}
			}
			catch( Exception exc )
			{
				if( indexCalorimeter >= 0 )
					device.AdvancedActionFailure(indexCalorimeter, "Failed to select external measurement type.", exc);
				else
					device.AdvancedActionFailure( "Failed to select external measurement type.", exc );
			}
		}

		/// <summary>
		/// Writes one heater side's resistance and DA span, plus the shared DA calibration time and
		/// temperature, under the daData write lock. NaN time or temperature are stored as null.
		/// The success message then lists the new values.
		/// </summary>
		internal void setDAData( int indexCalorimeter, bool bSide, double resistance, double daSpan, double timeCalibration, double temperatureCalibration )
		{
			try
			{
                DataSet pubADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
				if( pubADHardwareData == null )
					return ;

				DataSet daDataset = pubADHardwareData.getDataSet("daData");
				DataSet daSideDataset = daDataset.getDataSet(bSide ? "B" : "A");

                // Stays Undefined when timeCalibration is NaN, and the message then formats that
                // undefined time.
                AbsTime time = AbsTime.Undefined;

				using( daDataset.Lock( LockType.WRITE ) ) 
				{
					daSideDataset.setFloat( "daSpan", daSpan );
					daSideDataset.setFloat( "resistance", resistance );

					if( !Double.IsNaN( timeCalibration ) )
					{
						time = device.SupervisorRPC.toAbsTime( timeCalibration );
						daDataset.setTime( "timeLastCalibration", time.ToDouble() );
					}
					else
						daDataset.setTime( "timeLastCalibration", null );

					if( !Double.IsNaN( temperatureCalibration ) )
						daDataset.setFloat( "temperatureLastCalibration", temperatureCalibration );
					else
						daDataset.setFloat( "temperatureLastCalibration", null );
				} 
				string info = string.Format( "Side:\t{0}" + Environment.NewLine +
												"Resistance:\t{1} ohm" + Environment.NewLine +
												"DA span:\t{2}" + Environment.NewLine +
												"Calibration time:\t{3}" + Environment.NewLine +
												"Temperature:\t{4} °C",
					bSide ? "B" : "A", resistance, daSpan, TimeConvert.DoubleAbsTimeToString( time.ToDouble(), new TimeFormat(DateTimeFormat.LongDate, TimeBase.MilliSeconds, TimeBase.ZuluTime) ), temperatureCalibration );
				device.AdvancedActionSuccess( indexCalorimeter, string.Format( "DA data on side {0} changed.", (bSide ? "B" : "A") ), info );
			}

			catch(  Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to set DA data.", exc );
				Unexpected.exception(exc);
			}
		}

		#region Calibration related

		#region Constants

		/// <summary>
		/// Aborts any running temperature-range handler before creating the new one, so at most one
		/// exists; the caller's log is wrapped so entries also reach the device's warning server.
		/// </summary>
		internal TemperatureRangeCalibrationHandler startTempRangeCalibrationHandler( UserId idUser, CalibrationLog calibrationLog, bool append )
		{
			if( temperatureRangeCalibrationHandler != null )
				temperatureRangeCalibrationHandler.abort();

			CalibrationLog wrappedLog = WarningServerCalibrationLog.WrapLogger( device.WarningServer, calibrationLog );
			
			temperatureRangeCalibrationHandler = new TemperatureRangeCalibrationHandler( this, idUser, wrappedLog, append );
			return temperatureRangeCalibrationHandler;
		}
		
		#endregion

		/**
		 * @return List of calorimeterIndices for calorimeters that are enabled. */
		internal int[] getEnabledCalorimeters()
		{
			// Collects the indices for which GetCalorimeterEnabled is true, in ascending order.
			IntVector v = new IntVector();

			for( int indexCalorimeter = 0, n = device.NumCalorimeters; indexCalorimeter < n; indexCalorimeter++ )
			{
				if( GetCalorimeterEnabled( indexCalorimeter ) )
					v.Add( indexCalorimeter );
			}
			
			return v.ToArray();
		}

		/// <summary>
		/// Stops and clears every per-channel calibrator plus the server-wide heater and
		/// temperature-dynamics calibrators.
		/// </summary>
		private void stopAllCalibrators()
		{
			for( int indexCalorimeter = 0, n = device.NumCalorimeters; indexCalorimeter < n; indexCalorimeter++ )
			{
				ChannelData channelData = GetChannelData( indexCalorimeter );
				if( channelData != null && channelData.calibrator != null )
				{
					channelData.calibrator.Stop();
					channelData.calibrator = null;
				}
			}

			if( heaterCalibrator != null )
			{
				heaterCalibrator.Stop();
				heaterCalibrator = null;
			}

			if( temperatureDynamicsCalibrator != null )
			{
				temperatureDynamicsCalibrator.Stop();
				temperatureDynamicsCalibrator = null;
			}
		}

		/// <summary>
		/// Stops every running calibrator before looking for a multimeter. Without one, the error
		/// is logged and the method returns with nothing running.
		/// </summary>
		internal void StartFullHeaterCalibration( CalibrationLog calibrationLog_ ) // throws UnsupportedOperationException
		{
			var calibrationLog = WarningServerCalibrationLog.WrapLogger( device.WarningServer, calibrationLog_ );

			stopAllCalibrators();
			
			var multimeterManager = MultiMeterManager.FindHPDeviceManager();

			if( multimeterManager == null )
			{
				if( calibrationLog != null )
					calibrationLog.addErrorReport( "Couldn't find an HP34401aServerDevice for HeaterCalibration" );

				Console.WriteLine( "Couldn't find an HP34401aServerDevice for HeaterCalibration" );
				return;
			}
			// Wraps the multimeter manager so HeaterCalibrator allocates meters through HPManager.
			var manager = new HPManager( this, multimeterManager );

			heaterCalibrator = new HeaterCalibrator( this, calibrationLog );
			heaterCalibrator.Start( manager );
		}

		/// <summary>
		/// Unit-level info and type use slot 0, while calorimeter-level calls below use IndexAD +
		/// 1. Missing connections give null.
		/// </summary>
		internal string ReadUnitInfo( int indexRPC )
		{
			var rpcConnection = device.GetMultiCalorimeterRPC( indexRPC );
			if( rpcConnection == null )
				return null;
			return rpcConnection.ReadInfo( 0 );
		}

		internal string ReadUnitType( int indexRPC )
		{
			var rpcConnection = device.GetMultiCalorimeterRPC( indexRPC );
			if( rpcConnection == null )
				return null;
			return rpcConnection.ReadType( 0 );
		}

		internal void WriteUnitInfo( int indexRPC, string info )
		{
			try
			{
				var rpcConnection = device.GetMultiCalorimeterRPC( indexRPC );
				if( rpcConnection == null )
					return ;
				rpcConnection.WriteInfo( 0, info );
				device.AdvancedActionSuccess( string.Format( "Unit info written: \"{0}\".", info ) );
			}
			catch( Exception )
			{
				device.AdvancedActionFailure( "Failed to write unit info." );
			}
		}
		/// <summary>
		/// Read failures from the unit give null rather than an exception.
		/// </summary>
		public override string readCalorimeterInfo( int indexCalorimeter )
		{
			var adRef = device.GetADReference( indexCalorimeter );
			if( adRef == null )
				return null;
			var rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
			if( rpcConnection == null )
				return null;
			try
			{
				return rpcConnection.ReadInfo( adRef.IndexAD + 1 );
			}
			catch( RPCException )
			{
				return null;
			}
		}
		internal string ReadCalorimeterADType( int indexCalorimeter )
		{
			var adRef = device.GetADReference( indexCalorimeter );
			if( adRef == null )
				return null;
			var rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
			if( rpcConnection == null )
				return null;
			try
			{
				return rpcConnection.ReadType( adRef.IndexAD + 1 );
			}
			catch( RPCException )
			{
				return null;
			}
		}
		/// <summary>
		/// Writes go to the calorimeter's own AD slot (IndexAD + 1) and are reported as advanced
		/// actions.
		/// </summary>
		public override void writeCalorimeterInfo( int indexCalorimeter, string info )
		{
			try
			{
				var adRef = device.GetADReference( indexCalorimeter );
				if( adRef == null )
					return ;
				var rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
				if( rpcConnection == null )
					return ;
				rpcConnection.WriteInfo( adRef.IndexAD + 1, info );
				device.AdvancedActionSuccess( indexCalorimeter, string.Format( "Calorimeter info written: \"{0}\".", info ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to write calorimeter info.", exc );
			}
		}
		internal void WriteCalorimeterADType( int indexCalorimeter, string type )
		{
			try
			{
				var adRef = device.GetADReference( indexCalorimeter );
				if( adRef == null )
					return ;
				var rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
				if( rpcConnection == null )
					return ;
				rpcConnection.WriteType( adRef.IndexAD + 1, type );
				device.AdvancedActionSuccess( indexCalorimeter, string.Format( "Calorimeter type written: \"{0}\".", type ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to write calorimeter type.", exc );
			}
		}
		/// <summary>
		/// offset and length are passed unchanged to the unit; RPC failures give null.
		/// </summary>
		internal string ReadCalorimeterAdditionalData( int indexCalorimeter, int offset, int length )
		{
			var adRef = device.GetADReference( indexCalorimeter );
			if( adRef == null )
				return null;
			var rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
			if( rpcConnection == null )
				return null;
			try
			{
				return rpcConnection.ReadAdditionalData( adRef.IndexAD + 1, offset, length );
			}
			catch( RPCException )
			{
				return null;
			}
		}

		/// <summary>
		/// RPC entry point; its log goes to a ServerCoreCalibrationLogger.
		/// </summary>
		public override void StartFullHeaterCalibration()
		{
			StartFullHeaterCalibration( new ServerCoreCalibrationLogger() );
		}

		/// <summary>
		/// Stops only the heater calibrator; per-channel calibrators keep running.
		/// </summary>
		public override void AbortHeaterCalibration()
		{
			if( heaterCalibrator != null )
			{
				heaterCalibrator.Stop();
				heaterCalibrator = null;
			}
		}

		/// <summary>
		/// Needs the device's temperature reader to be a TemperatureNudger; with any other reader
		/// nothing starts, although every calibrator has already been stopped.
		/// </summary>
		public override void startTemperatureDynamicsCalibration()
		{
			stopAllCalibrators();

			var reader = device.temperatureReader;
			if( reader is TemperatureNudger )
			{
				var nudger = (TemperatureNudger) reader;
				temperatureDynamicsCalibrator = new TemperatureDynamicsCalibrator( this );
				temperatureDynamicsCalibrator.Start( nudger, new ServerCoreCalibrationLogger() );
			}
		}

		internal void StartTemperatureDynamicsCalibration( TemperatureNudger nudger, CalibrationLog calibrationLog_ )
		{
			stopAllCalibrators();

			var calibrationLog = WarningServerCalibrationLog.WrapLogger( device.WarningServer, calibrationLog_ );

			temperatureDynamicsCalibrator = new TemperatureDynamicsCalibrator( this );
			temperatureDynamicsCalibrator.Start( nudger, calibrationLog );
		}

		/// <summary>
		/// The field is cleared even when no calibrator was running.
		/// </summary>
		public override void stopTemperatureDynamicsCalibration()
		{
			if( temperatureDynamicsCalibrator != null )
				temperatureDynamicsCalibrator.Stop();

			temperatureDynamicsCalibrator = null;
		}

		
		/** @param pulse Use heater-pulse calibration instead of the old open-loop method.
		 */
		internal void StartGainCalibration( int indexCalorimeter, bool bothSides, bool tweak, bool pulse, bool extended, UserId idUser, CalibrationLog calibrationLog )
        {
			// Pulse calibration of both sides is rejected before the try block, so this exception
			// reaches the caller instead of being reported as an action failure.
			if( bothSides )
			{
				if( pulse )
					throw new NotImplementedException( "Pulse-calibration of B-side not implemented" );
			}

			try
			{
                ChannelData channelData = GetChannelData( indexCalorimeter );
                if( channelData == null )
                    return ;

                // A running calibrator of any kind on this channel is stopped and replaced.
                if( channelData.calibrator != null )
                    channelData.calibrator.Stop();

				// pulse selects IntegralUtoPCalibrator; otherwise UtoPCalibrator, which also takes
				// bothSides.
				if( pulse )
				{
					var cal = new IntegralUtoPCalibrator( this, indexCalorimeter, tweak, extended, idUser, calibrationLog );
					channelData.calibrator = cal;
					cal.Start();
				}
				else
				{
					var cal = new UtoPCalibrator( this, indexCalorimeter, bothSides, tweak, extended, idUser, calibrationLog );
					channelData.calibrator = cal;
					cal.Start();
				}

                // tweak marks an ordinary gain calibration, reported as a normal action; a full
                // calibration is reported as an advanced action.
                if( tweak )
                    device.ActionSuccess( indexCalorimeter, "Gain calibration started.");
                else
                    device.AdvancedActionSuccess( indexCalorimeter, "Full gain calibration started." );
            }
			catch( Exception )
			{
				if( tweak )
					device.ActionFailure( indexCalorimeter, "Failed to start gain calibration." );
				else
					device.AdvancedActionFailure( indexCalorimeter, "Failed to start full gain calibration." );
			}
		}

		/// <summary>
		/// RPC clients always get pulse calibration without the extended option, so bothSides true
		/// leads to the NotImplementedException thrown by StartGainCalibration.
		/// </summary>
		public override void startGainCalibration( int indexAd, bool bothSides, bool tweak )
		{
			UserId idUser = MultiCalorimeterDeviceImpl.IdCurrentUser;
			StartGainCalibration( indexAd, bothSides, tweak, true, false, idUser, new ServerCoreCalibrationLogger() );
		}

        /// <summary>
        /// Stops the channel's calibrator only if it is a gain calibrator; success is reported even
        /// when nothing was running.
        /// </summary>
        public override void stopGainCalibration( int indexCalorimeter )
		{
			try
			{
                ChannelData channelData = GetChannelData( indexCalorimeter );
                if( channelData == null )
                    return ;

				ICalibrator calibrator = channelData.calibrator;
                if( calibrator is UtoPCalibrator || calibrator is IntegralUtoPCalibrator )
                {
                    calibrator.Stop();
                    channelData.calibrator = null;
                }

                device.ActionSuccess( indexCalorimeter, "Gain calibration stopped." );
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to stop gain calibration.", exc );
			}
		}

		/**
		 * @param calorimeters List of calorimeterIndices for the calorimeters for
		 * which we want to know the duration.
		 * @return The estimated remaining duration (in seconds) of the longest of the calibrations.
		 */
		internal double GetRemainingDurationCalibration( int[] indexCalorimeters )
		{
			// Returns the longest remaining duration among the listed calorimeters' running
			// calibrators, or 0.0 when none runs; unknown indices are skipped.
			double remainingTime = 0.0;
			for( int i = 0; i < indexCalorimeters.Length; i++ )
			{
				ChannelData channelData = GetChannelData( indexCalorimeters[i] );
				if( channelData != null )
				{
					ICalibrator calibrator = channelData.calibrator;
					if( calibrator != null )
					{
						double t = calibrator.ApproxRemainingDuration;
						if( t > remainingTime )
							remainingTime = t;
					}
				}
			}

			return remainingTime;
		}

		private void ReleaseExternal()
		{
			ICalibrator cur = currentExternalCalibrator;
			int indexRPC = indexRPCExternalHeater;
			int indexAD = indexADExternalHeater;
			// The external input is released only once its calibrator has finished. It resets the
			// AD input that was routed to the external source.
			if( cur != null && !cur.IsActive && indexRPC >= 0 )
			{
				var rpcConnection = device.GetMultiCalorimeterRPC( indexRPC );
				if( rpcConnection != null )
				{
					rpcConnection.selectMeasurementInput( 1 + indexAD, false, EXTERNAL_INPUT_NORMAL );
				}

				currentExternalCalibrator = null;
				indexRPCExternalHeater = -1;
				indexADExternalHeater = -1;
			}
		}

		/// <summary>
		/// Starts a heater pulse of the given power and duration. A running calibrator is stopped
		/// first and a finished external input is released. On the External side the input is
		/// switched over, and a second active external pulse is refused. The success message
		/// reports the power the quantized DA code will actually deliver.
		/// </summary>
		internal void StartStaticCalibration( int indexCalorimeter, CalibrationHeater side, double power, double duration, HeaterPulseCompletedListener completionListener ) // throws ArgumentException, RPCException
		{
			ChannelData channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return ;

			try
			{
                if( channelData.calibrator != null )
				{
                    channelData.calibrator.Stop();
					device.ActionSuccess( indexCalorimeter, "Heater pulse ended, since a new one will be started.");
				}

				ReleaseExternal();

				// The side selection, calibrator creation and external bookkeeping happen together
				// under this lock.
				lock( this )
				{
					bool isReference;
					int indexExternalRPC = -1;
					int indexExternalAD = -1;

					switch( side )
					{
						case CalibrationHeater.A :
							isReference = false;
							break;
						case CalibrationHeater.B :
							isReference = true;
							break;
						// External is driven through the non-reference heater.
						case CalibrationHeater.External :
							isReference = false;

							var curCal = currentExternalCalibrator;
							if( curCal != null && curCal.IsActive )
								throw new ArgumentException( "External calibration already in progress" );

							var adRef = device.GetADReference( indexCalorimeter );

							if( adRef != null )
							{
								indexExternalRPC = adRef.IndexRPC;
								indexExternalAD = adRef.IndexAD;
								var rpcConnection = device.GetMultiCalorimeterRPC( indexExternalRPC );
								// The channel's input is switched before the calibrator starts;
								// ReleaseExternal later restores EXTERNAL_INPUT_NORMAL.
								rpcConnection.selectMeasurementInput( 1 + adRef.IndexAD, false, 10 );
							}

							break;
						default:
							throw new ArgumentException( "Illegal 'side': " + side );
					}

					var completeReporter = new HeaterPulseCompleteReporter( this, side, completionListener );
					var calibrator = new StaticCalibrator( this, indexCalorimeter, isReference, power, duration, completeReporter );
					channelData.calibrator = calibrator;
					calibrator.Start();

					// The external bookkeeping is only recorded after Start returns, so a failing
					// Start leaves it unset.
					if( side == CalibrationHeater.External )
					{
						currentExternalCalibrator = calibrator;
						indexRPCExternalHeater = indexExternalRPC;
						indexADExternalHeater = indexExternalAD;
					}
				}

				double predictedPower = PredictHeaterPulseOutput( indexCalorimeter, side, power );
				device.ActionSuccess( indexCalorimeter, string.Format( "Heater pulse started on side {0}, requested power: {1} W, predicted power: {2} W, duration: {3} s", side, power, predictedPower, duration ) );
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to start heater pulse.", exc );
			}
		}

		/// <summary>
		/// Maps 0, 1 and 2 to A, B and External; any other value falls back to A. No completion
		/// listener is attached.
		/// </summary>
		public override void StartStaticCalibration( int indexCalorimeter, int side, double power, double duration )
		{
			CalibrationHeater g = CalibrationHeater.A;
			switch( side )
			{
			case 0:
				g = CalibrationHeater.A;
				break;
			case 1:
				g = CalibrationHeater.B;
				break;
			case 2:
				g = CalibrationHeater.External;
				break;
			}
			StartStaticCalibration( indexCalorimeter, g, power, duration, null );
		}

		/// <summary>
		/// Stops the channel's calibrator only if it is a static one, then releases the external
		/// input if its calibrator has finished.
		/// </summary>
		public override void StopStaticCalibration( int indexCalorimeter )
		{
			try
			{
                ChannelData channelData = GetChannelData( indexCalorimeter );
                if( channelData == null )
                    return ;

				ICalibrator calibrator = channelData.calibrator;
				if( calibrator is StaticCalibrator )
				{
					calibrator.Stop();
					channelData.calibrator = null;
				}

				ReleaseExternal();
				
				device.ActionSuccess( indexCalorimeter, "Heater pulse stopped." );
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to stop heater pulse.", exc );
			}
		}

		/**
		 * Called by Calibrator to notify that they are done.
		 */
		internal void calibrationIsDone( int indexCalorimeter )
		{
			// Lets a calibrator detach itself when it is done.
			ChannelData channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return ;

			channelData.calibrator = null;
		}


		/** Returns whether the given side is the reference heater.
		*/
		private bool IsReference( CalibrationHeater side )
		{
			// External shares the A side's answer, matching the isReference choice in
			// StartStaticCalibration.
			switch( side )
			{
				case CalibrationHeater.A :
				case CalibrationHeater.External :
					return false;

				case CalibrationHeater.B :
					return true;

				default:
					throw new ArgumentException( "Unknown side" );
			}
		}

		/** Predicts the output of a calibrator. If the calibrator is
		* static, this is the absolute power. If the calibrator is
		* dynamic, it is the average power output, but the gains
		* due to the B/A gains are included.
		* (That means, if the A-side is calibrated, you get the A-power,
		*  and if the B side is calibrated, you get the B-power,
		*  multiplied with the B/A gain. That is, the generated power
		*  divided by the heat input to the ampoules.)
		*/
		internal double PredictHeaterPulseOutput( int indexCalorimeter, CalibrationHeater side, double power )
		{
			// Round-trips the request through the DA code, so the result is the quantized power:
			// 0.01 becomes about 0.010004 in the example at calculateHeaterPowerOutput.
			bool isReference = IsReference( side );

			// Now find the integer corresponding to this power level

			var daParams = GetDAParameters( indexCalorimeter );

			if( daParams == null )
				return 0.0d;

			AbsTime now = AbsTime.Now;

			int outputInt = calculateHeaterIntegerOutput( indexCalorimeter, isReference, power, true, now );

			double truePower = calculateHeaterPowerOutput( indexCalorimeter, isReference, outputInt, true, now );

			return truePower;
		}

		/// <summary>
		/// Only a running static calibrator can report an actual output; anything else gives 0.0.
		/// </summary>
		internal double GetActualHeaterOutput( int indexCalorimeter, CalibrationHeater side )
		{
			ChannelData channelData = GetChannelData( indexCalorimeter );
			if( channelData == null )
				return 0.0;

			ICalibrator calibrator = channelData.calibrator;
			if( calibrator is StaticCalibrator )
			{
				StaticCalibrator c = (StaticCalibrator) calibrator;

				bool isReference = IsReference( side );
				double outputPower = c.GetActualHeaterOutput( isReference );
				return outputPower;
			}

			return 0.0;
		}
		/// <summary>
		/// Pressure flash transfers go through the same FlashManager as calibration data; failures
		/// are reported, not thrown.
		/// </summary>
		internal void UploadPressureCalibrationDataToFlash( int indexCalorimeter )
		{
			try
			{
				m_flashManager.CommenceUploadingPressureFlashData( indexCalorimeter );
				device.ActionSuccess( indexCalorimeter, "Uploaded pressure calibration data" );
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to upload pressure calibration data", exc );
			}
		}
        internal void DownloadPressureCalibrationDataFromFlash( int indexCalorimeter )
        {
            try
            {
                m_flashManager.CommenceDownloadingPressureFlashData( indexCalorimeter );
                device.AdvancedActionSuccess( indexCalorimeter, "Initiated download of calibration data from flash." );
            }
            catch( Exception exc )
            {
                device.AdvancedActionFailure( indexCalorimeter, "Failed to download calibration data from flash.", exc );
            }
        }
		#endregion Calibration related

		#region Temperature

		/// <summary>
		/// Returns the bath temperature retriever, which temperature correction cannot switch off.
		/// </summary>
		internal TemperatureSource getTemperatureSource()
		{
			return this.temperatureSource;
		}

		/// <summary>
		/// Gives NaN when no temperature reader is configured.
		/// </summary>
		internal double getTemperature( AbsTime absTime )
		{
			return temperatureSource.getTemperature( absTime );
		}
		#endregion Temperature

		#region Interface implementations

		#region MultiCalorimeter

		public override string GetIdDevice()
		{
			return device.IdDevice;
		}

		/// <summary>
		/// Packs the unit index into the upper 16 bits and the AD slot into the lower ones: unit 1
		/// and slot 3 give 65539. Unmapped calorimeters give -1.
		/// </summary>
		public override int ReverseLookupCalorimeter( int indexCalorimeter )
		{
			MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
			if( adRef == null )
				return -1;
			return (adRef.IndexRPC<<16) + adRef.IndexAD;
		}

		/// <summary>
		/// Returns -1 for an unmapped unit/slot pair.
		/// </summary>
		public override int LookupCalorimeter( int indexRPC, int indexAd )
		{
			int? x = device.GetCalorimeterIndex( indexRPC, indexAd );
			if( x == null )
				return -1;
			return x.Value;
		}
		#endregion

		#region MultiCalorimeterDevice

		/* readonly
		 * @see MultiCalorimeterDevice#getCalorimeterEnabled
		 */
		
		public override bool GetCalorimeterEnabled( int indexCalorimeter )
		{
			// A calorimeter without an AD reference or AD data reports disabled.
			MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
			ADAndPhysicalCalorimeterData adAndPhysCalData = GetADAndPhysCalorimeterData( indexCalorimeter );
			if( adAndPhysCalData == null || adRef == null )
				return false;
			MultiCalorimeterAdData multiCalibrationData = adAndPhysCalData.adData;
			return multiCalibrationData.isEnabled;
		}

		/*
		 * @see MultiCalorimeterDevice#getEnabled
		 */
		
		public override bool GetEnabled( int indexRPC, int indexAd )
		{
			// Looks up by unit/slot, so an unmapped pair gives false before the data is consulted.
			int? x = device.GetCalorimeterIndex( indexRPC, indexAd );
			if( x == null )
				return false;

			var adAndPhysCalData = GetADAndPhysCalorimeterData( indexRPC, indexAd );
			if( adAndPhysCalData == null )
				return false;

			MultiCalorimeterAdData multiCalibrationData = adAndPhysCalData.adData;
			return multiCalibrationData.isEnabled;
		}
		/// <summary>
		/// True if the calorimeter is enabled now or was enabled at some earlier point, using the
		/// hasBeenEnabled latch kept by SetCalorimeterEnabled.
		/// </summary>
		internal bool HasCalorimeterBeenEnabled( int indexCalorimeter )
		{
			MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
			ADAndPhysicalCalorimeterData adAndPhysCalData = GetADAndPhysCalorimeterData( indexCalorimeter );
			if( adAndPhysCalData == null || adRef == null )
				return false;
			MultiCalorimeterAdData multiCalibrationData = adAndPhysCalData.adData;
			return multiCalibrationData.isEnabled || multiCalibrationData.hasBeenEnabled;
		}

		/**
		 * @see DeviceType#assignCalorimeter
		 */
		
		public override void AssignCalorimeter( int indexRPC, int indexAd, int indexCalorimeter )
		{
		}

		/**
		 * @see DeviceType#swapCalorimeters
		 */
		
		public override void SwapCalorimeters( int indexCalorimeter1, int indexCalorimeter2 )
		{
		}

		/**
		 * @see DeviceType#setCalorimeterEnabled
		 */
		
		public override void SetCalorimeterEnabled( int indexCalorimeter, bool enabled )
		{
			// Updates the in-memory enable flags and the dataset's isEnabled, then notifies the
			// device. Enabling also initializes the device's internal ids for this calorimeter
			// first.
			try
			{
				ADAndPhysicalCalorimeterData adAndPhysCalData = GetADAndPhysCalorimeterData( indexCalorimeter );
				if( adAndPhysCalData == null )
					return ;
				MultiCalorimeterAdData multiCalibrationData = adAndPhysCalData.adData;

				if( enabled )
				{
					var indices = new IntVector();
					indices.Add( indexCalorimeter );
					device.InitInternalIds( indices );
				}

				// hasBeenEnabled is set when the calorimeter either was already enabled or is
				// being enabled, and |= keeps it true from then on.
				multiCalibrationData.hasBeenEnabled |= multiCalibrationData.isEnabled ? true : enabled;
				multiCalibrationData.isEnabled = enabled;
				try
				{
					DataSet pubADHardwareData = getADDataset( indexCalorimeter );
					pubADHardwareData.setBoolean( "isEnabled", enabled );
				}
				catch( DataSetException exc ) {
					Unexpected.exception(exc);
				}   

				device.DeviceImpl.ReportCalorimeterEnablesChanged();

				// Channel numbers in messages are shown from 1.
				device.AdvancedActionSuccess( String.Format( "Calorimeter ch {0} was {1}.", indexCalorimeter + 1, enabled ? "enabled" : "disabled" ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( String.Format( "Failed to {0} calorimeter ch {1}", enabled ? "enable" : "disable", indexCalorimeter + 1 ), exc );
			}
		}

		/// <summary>
		/// Reads hasSensor straight from the dataset. AD slots 6 and above return false, because a
		/// sensor's signal is read on the slot six places higher.
		/// </summary>
		internal bool HasPressureSensor_Slow( int indexCalorimeter )
		{
			var adRef = device.GetADReference( indexCalorimeter );
			if( adRef == null )
				return false;

			if( adRef.IndexAD >= 6 )
				return false;

			var pubADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
			if( pubADHardwareData == null )
				return false;

			var pressureSensor = pubADHardwareData.getDataSet( "pressureSensor" );

			return pressureSensor.getRawBoolean( "hasSensor" );
		}

		/// <summary>
		/// Uses the cached monitor when it exists and falls back to reading the dataset otherwise.
		/// </summary>
		internal bool HasPressureSensor( int indexCalorimeter )
		{
			var adRef = device.GetADReference( indexCalorimeter );
			var chanData = GetADAndPhysCalorimeterData( indexCalorimeter );
			if( adRef == null || chanData == null )
				return false;

			if( adRef.IndexAD >= 6 )
				return false;

			var ampPressData = chanData.pressureDataMonitor;
			if( ampPressData == null )
				return HasPressureSensor_Slow( indexCalorimeter );

			return ampPressData.HasSensor;
		}
		/// <summary>
		/// Writes hasSensor to the dataset; the calorimeter's PressureDataMonitor picks this up
		/// through its ValueChanged subscription.
		/// </summary>
		internal void SetHasPressureSensor( int indexCalorimeter, bool hasSensor )
		{
			try
			{
				var adRef = device.GetADReference( indexCalorimeter );
				var pubADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
				if( adRef == null || pubADHardwareData == null )
					return;

				if( adRef.IndexAD >= 6 )
					return;

				var pressureSensor = pubADHardwareData.getDataSet( "pressureSensor" );
				pressureSensor.setBoolean( "hasSensor", hasSensor );

				device.ActionSuccess( indexCalorimeter, string.Format( "HasPressureSensor was set to {0}", hasSensor ) );
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, string.Format( "Failed to set HasPressureSensor to {0}", hasSensor ), exc );
			}
		}

		/// <summary>
		/// Changes the stored setting value; the cached measurementType follows when
		/// updateMeasurementType runs for it.
		/// </summary>
		internal void SetMeasurementType( int indexCalorimeter, MultiMeasurementType measurementType )
		{
			try
			{
				var channelData = GetChannelData( indexCalorimeter );
				if( channelData == null )
					return;

				channelData.measurementTypeValue.Set( (int) measurementType );
				device.ActionSuccess( indexCalorimeter, string.Format( "Measurement type set to {0}", measurementType ) );
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to set measurement type.", exc );
			}
		}

		public override void setMeasurementType( int indexCalorimeter, int measurementType )
		{
			SetMeasurementType( indexCalorimeter, (MultiMeasurementType) measurementType );
		}
		
		/// <summary>
		/// Stores the counter power setting; the regulator receives it through
		/// updateFeedbackCounterPower.
		/// </summary>
		public override void setFeedbackCounterPower( int indexCalorimeter, double power )
		{
			try
			{
				var channelData = GetChannelData( indexCalorimeter );
				if( channelData == null )
					return ;

				channelData.feedbackCounterPowerValue.Set( power );
				device.ActionSuccess( indexCalorimeter, string.Format( "Feedback counter power set to {0} W.", power ) );
			}
			catch( Exception )
			{
				device.ActionFailure( indexCalorimeter, "Failed to set feedback counter power." );
			}
		}

		/// <summary>
		/// RPC overload without a calibration temperature, which is stored as null.
		/// </summary>
		public override void setDAData( int indexCalorimeter, bool bSide, double resistance, double daSpan, double timeCalibration )
		{
			setDAData( indexCalorimeter, bSide, resistance, daSpan, timeCalibration, Double.NaN );
		}

		/// <summary>
		/// Updates the heater and detector flips in memory and in the dataset; a missing parameter
		/// set is ignored silently.
		/// </summary>
		public override void setCalorimeterFlip( int indexCalorimeter, bool isHeaterABFlipped, bool isDetectorABFlipped )
		{
			try
			{
				var daParams = GetDAParameters( indexCalorimeter );
				var adParams = GetADParameters( indexCalorimeter );

				if( daParams == null || adParams == null )
					return;

				daParams.isABFlipped = isHeaterABFlipped;
				adParams.isABFlipped = isDetectorABFlipped;

				DataSet publicADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
				DataSet daDataset = publicADHardwareData.getDataSet("daData");
				daDataset.setBoolean("isABFlipped", isHeaterABFlipped);
				DataSet adDataset = getADDataset( indexCalorimeter );
				adDataset.setBoolean("isABFlipped", isDetectorABFlipped);

				string heaterVal = isHeaterABFlipped ? "flipped" : "not flipped";
				string detectorVal = isDetectorABFlipped ? "flipped" : "not flipped";
				device.AdvancedActionSuccess( indexCalorimeter, string.Format( "Calorimeter heater AB {0}, detector AB {1}.", heaterVal, detectorVal ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to set calorimeter flip.", exc );
			}
		}

		/// <summary>
		/// Sends the amplifier settings directly to the unit; an unmapped index or missing
		/// connection is reported as an advanced action failure.
		/// </summary>
		public override void setupInputAmplifier( int indexCalorimeter, float current, float voltage, bool updateDataset )
		{
			try
			{
				MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
				if( adRef == null )
					throw new ArgumentException( String.Format( "Illegal calorimeter index - {0}", indexCalorimeter ) );

				TAM4MultiCalorimeterRPC rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
				if( rpcConnection == null )
					throw new InvalidOperationException( "Calorimeter doesn't seem to be properly initialized (yet?)" );

				rpcConnection.setupInputAmplifier( 1 + adRef.IndexAD, current, voltage );

				device.AdvancedActionSuccess( indexCalorimeter, string.Format("Input amplifier voltage set to {0} V and current set to {1} A.", voltage, current ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to setup input amplifier.", exc );
			}
		}

		/// <summary>
		/// Same as setupInputAmplifier, taking double arguments that are narrowed to float.
		/// </summary>
		internal void TransmitInputAmplifierSettings( int indexCalorimeter, double current, double voltage )
		{
			try
			{
				
				MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
				if( adRef == null )
					throw new ArgumentException( String.Format( "Illegal calorimeter index - {0}", indexCalorimeter ) );

				TAM4MultiCalorimeterRPC rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );
				if( rpcConnection == null )
					throw new InvalidOperationException( "Calorimeter doesn't seem to be properly initialized (yet?)" );

				rpcConnection.setupInputAmplifier( 1 + adRef.IndexAD, (float) current, (float) voltage );

				device.AdvancedActionSuccess( indexCalorimeter, string.Format("Input amplifier voltage set to {0} V and current set to {1} A.", voltage, current ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to setup input amplifier.", exc );
			}
		}
		/// <summary>
		/// Forwards an AD input code to the unit; only codes 0 to 3 get a descriptive name in the
		/// message.
		/// </summary>
		public override void selectAdInput( int indexCalorimeter, int input )
		{
			try
			{
				MultiCalorimeterServerDevice.ADReference adRef = device.GetADReference( indexCalorimeter );
				
				if( adRef == null )
					return ;

				TAM4MultiCalorimeterRPC rpcConnection = device.GetMultiCalorimeterRPC( adRef.IndexRPC );

				if( rpcConnection == null )
					return ;

				rpcConnection.selectAdInput( 1 + adRef.IndexAD, input );

				string inputS;
				switch( input )
				{
				case 0 :
					inputS = "Normal";
					break;
				case 1 :
					inputS = "Short circuit";
					break;
				case 2 :
					inputS = "A side";
					break;
				case 3 :
					inputS = "B side";
					break;
				default:
					inputS = "(unknown)";
					break;
				}
				device.AdvancedActionSuccess( indexCalorimeter, string.Format("AD input selected: {0}", inputS) );
				
			} catch( Exception )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to select AD input." );
			}
		}


        #region Offsets
        
		/** We have to delay the offset send event to the DataSet since we can't
		 * change data in Tam4Server as a result of external calls to the TAM4Server core. */
		private void DelayedOffsetSet( Object source, EventArgs e )
		{
			// Runs later from the device's WorkPostponer, with the values captured when the offset
			// was changed.
			OffsetSetEventArgs offsetEventArgs = (OffsetSetEventArgs) e;

			device.DeviceImpl.ReportOffsetSet( offsetEventArgs.indexCalorimeter, offsetEventArgs.absTime, offsetEventArgs.newOffset, offsetEventArgs.oldOffset );
		}

		/// <summary>
		/// Carries a snapshot of an offset change to DelayedOffsetSet.
		/// </summary>
		private class OffsetSetEventArgs : EventArgs
		{
			internal int indexCalorimeter;
			internal AbsTime absTime;
			internal double newOffset;
			internal double oldOffset;

			internal OffsetSetEventArgs( int indexCalorimeter, AbsTime absTime, double newOffset, double oldOffset )
			{
				this.indexCalorimeter = indexCalorimeter;
				this.absTime = absTime;
				this.newOffset = newOffset;
				this.oldOffset = oldOffset;
			}

		}

		/// <summary>
		/// Sets the active-mode offset under linTransformSyncRoot, absolutely or relative to the
		/// current value: old 0.002 plus relative 0.001 gives 0.003. It updates memory and dataset,
		/// notifies RPC clients, queues the device report and breaks the signal history. Returns
		/// the offset applied.
		/// </summary>
		internal double DoSetOffset( int indexCalorimeter, double offset, bool relative ) /* throws IllegalArgumentException, DataSetException */
		{
			using( var lck = linTransformSyncRoot.Lock() ) 
			{
				var linTransformData = getLinTransformData( indexCalorimeter );
				var channelData = GetChannelData( indexCalorimeter );

				var pubADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );

				if( linTransformData == null || channelData == null || pubADHardwareData == null )
					throw new InvalidOperationException( "Calorimeter doesn't appear to have been properly initialized (yet?)" );

				double oldOffset = getLinTransformOffset( indexCalorimeter );
				double newOffset = relative ? oldOffset + offset : offset;

				// A NaN result is refused while the old offset is valid, but allowed to recover to
				// 0.0 when the old offset was NaN too.
				if( Double.IsNaN( newOffset ) )
				{
					if( !Double.IsNaN( oldOffset ) )
						throw new CalculationFailedException();

					newOffset = 0.0;
				}
			    
				var measurementType = channelData.measurementType;
				setLinTransformOffset( indexCalorimeter, newOffset );

				// update dataset
				DataSet linTransformDataset = pubADHardwareData.getDataSet( "linTransformData" );
				if( measurementType == MultiMeasurementType.Feedback )
					linTransformDataset.setFloat( "feedback.offset", newOffset );
				else
					linTransformDataset.setFloat( "unregulated.offset", newOffset );

				AbsTime now = AbsTime.Now;
				double time = base.toRelativeTime( now );
				// RPC clients are told at once; the device report waits for the WorkPostponer.
				onOffsetChanged( indexCalorimeter, time, newOffset, oldOffset );

				device.WorkPostponer.PostJob( DelayedOffsetSet, new OffsetSetEventArgs( indexCalorimeter, now, newOffset, oldOffset ) );

				var historySet = device.GetHistorySet( indexCalorimeter );
				// Breaks the signal history so the curve is not joined across the offset step.
				historySet.signalHistory.Break();          

				return newOffset;
			}
		}

		/// <summary>
		/// Wraps DoSetOffset and turns exceptions into an action failure message.
		/// </summary>
		internal void SetOffset( int indexCalorimeter, double offset, bool relative ) /* throws IllegalArgumentException */
		{
			try
			{
				double newOffset = DoSetOffset( indexCalorimeter, offset, relative );
				device.ActionSuccess( indexCalorimeter, string.Format( "Set offset to {0}W", newOffset ) );

			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to *really* set offset", exc );
			}
		}

		public override void setOffset( int indexCalorimeter, double offset, bool relative ) /* throws IllegalArgumentException */
		{
			// A negative index applies the offset to every enabled calorimeter in turn.
			if( indexCalorimeter < 0 )
			{
				int[] enabledCalorimeters = getEnabledCalorimeters();
				for( int i = 0; i < enabledCalorimeters.Length; i++ )
					SetOffset( enabledCalorimeters[i], offset, relative );
			}
			else
				SetOffset( indexCalorimeter, offset, relative );
		}

		/// <summary>
		/// Like DoSetOffset, but the value is a pre-gain offset scaled by the full gain: raw 0.001
		/// with gain 2.0 gives 0.002. Failures are reported as action failures, not thrown.
		/// </summary>
		private void DoSetOffsetRaw( int indexCalorimeter, double rawPOffset ) /* throws IllegalArgumentException, DataSetException */
		{
			using( var lck = linTransformSyncRoot.Lock() ) 
			{
				try 
				{
					CheckChannelSetup( indexCalorimeter );

					LinTransformData linTransformData =	getLinTransformData( indexCalorimeter );
					ChannelData channelData = GetChannelData( indexCalorimeter );
					DataSet pubADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );

					if( linTransformData == null || channelData == null || pubADHardwareData == null )
						throw new ArgumentException( String.Format( "Illegal calorimeter index - {0}", indexCalorimeter ) );
 
					double currentGain = GetLinTransformGain( indexCalorimeter, true );
					double oldOffset = getLinTransformOffset( indexCalorimeter );
					double newOffset = rawPOffset * currentGain;

					if( Double.IsNaN( newOffset ) ) 
					{
						if( !Double.IsNaN( oldOffset ) )
							throw new CalculationFailedException();
				   
						newOffset = 0.0;
					}
				

					MultiMeasurementType measurementType = channelData.measurementType;
					setLinTransformOffset( indexCalorimeter, newOffset );

					// update dataset
					DataSet linTransformDataset = pubADHardwareData.getDataSet("linTransformData");

					if( measurementType == MultiMeasurementType.Feedback ) 
						linTransformDataset.setFloat("feedback.offset", newOffset);
					else 
						linTransformDataset.setFloat("unregulated.offset", newOffset);

					
					AbsTime now = AbsTime.Now;
					double time = base.toRelativeTime( now );
					onOffsetChanged( indexCalorimeter, time, newOffset, oldOffset );

					device.WorkPostponer.PostJob( DelayedOffsetSet, new OffsetSetEventArgs( indexCalorimeter, now, newOffset, oldOffset ) );
					var historySet = device.GetHistorySet( indexCalorimeter );
					historySet.signalHistory.Break();
				}
				catch( Exception exc ) 
				{
					device.ActionFailure( indexCalorimeter, "Failed to *really* set raw offset", exc );
				}
			}
		}

		#endregion Offsets

		#region Gain 

		/// <summary>
		/// Rescales the heat-flow gain so that measuredSignal maps to the known output. Both are
		/// first taken back through the current transform. Example: offset 0, full gain 2.0
		/// (heatflowGain 1.0 × A.gain 2.0), measured 0.010 and output 0.012 give pristine signal
		/// 0.005, a new full gain of 2.4 and a new heatflowGain of 2.4 / 2.0 = 1.2.
		/// </summary>
		internal void DefineGain( int indexCalorimeter, double measuredSignal, double output, UserId idUser, AbsTime timeCalibration, double temperature )
		{
			try
			{
				using( var lck = linTransformSyncRoot.Lock() ) 
				{
					CheckChannelSetup( indexCalorimeter );

					LinTransformData linTransformData = getLinTransformData( indexCalorimeter );
					ChannelData channelData = GetChannelData( indexCalorimeter );
					DaParameters daParams = GetDAParameters( indexCalorimeter );

					if( linTransformData == null || channelData == null || daParams == null )
						throw new ArgumentException( string.Format( "Illegal calorimeter index - {0}", indexCalorimeter ) );

					double currentOffset = getLinTransformOffset( indexCalorimeter );
					double currentGain = GetLinTransformGain( indexCalorimeter, true );
					double sideAGain = GetLinTransformGain( indexCalorimeter, false );

					// measuredSignal + currentOffset undoes the offset subtraction, and dividing
					// by currentGain undoes the gain.
					double pristineSignal = (measuredSignal + currentOffset) / currentGain;
					double pristineOffset = currentOffset / currentGain;
		            
					double newPGain = output / ( pristineSignal - pristineOffset );

					double newPOffset = pristineOffset * newPGain;			    
					// The full gain is split back into heatflowGain by dividing out the A heater
					// gain, since readouts multiply the two together.
					double newDAGain = newPGain / daParams.A.gain;
					
					// An invalid result is refused while the previous gain or offset is valid;
					// when both were already invalid it falls back to gain 1.0 and offset 0.0.
					if(    !DoubleUtilities.IsValid( newDAGain ) || !DoubleUtilities.IsValid( newPOffset ) ) 
					{
						if(  DoubleUtilities.IsValid( sideAGain ) || DoubleUtilities.IsValid( currentOffset ) )
							throw new CalculationFailedException();
				
						newDAGain = 1.0;
						newPOffset = 0.0;
					}


					MultiMeasurementType measurementType = channelData.measurementType;

					linTransformData.heatflowGain = newDAGain;
					setLinTransformOffset( indexCalorimeter, newPOffset );

					// update dataset			
					SetLinTransformDataset( indexCalorimeter, newPOffset, newDAGain, idUser, Guid.Empty, MultiCalGainCalibrationMethod.Unpulsed, timeCalibration, temperature );

					AbsTime now = AbsTime.Now;
					double time = toRelativeTime( now );
					// RPC clients and the device both receive the new and the previous values.
					onGainAndOffsetChanged( indexCalorimeter, time, newDAGain, newPOffset, sideAGain, currentOffset );
					device.DeviceImpl.ReportGainAndOffsetSet( indexCalorimeter, now, newDAGain, newPOffset, sideAGain, currentOffset );

					device.ActionSuccess( indexCalorimeter, String.Format("Set gain to {0} and offset to {1}W. measured: {2}W, output: {3}W.", newDAGain, newPOffset, measuredSignal, output ) );
				}
			}
			catch( Exception exc ) 
			{
				device.ActionFailure( indexCalorimeter, "Failed to set gain.", exc );
			}
		}

		/// <summary>
		/// RPC entry point: uses the current user and time, and stores no calibration temperature.
		/// </summary>
		public override void defineGain( int indexCalorimeter, double measuredSignal, double output )
		{
			UserId idUser = MultiCalorimeterDeviceImpl.IdCurrentUser;

			DefineGain( indexCalorimeter, measuredSignal, output, idUser, AbsTime.Now, Double.NaN );
		}

		/// <summary>
		/// Like DefineGain, but measuredRawSignal is already a pre-gain value, so only the offset
		/// is undone: raw 0.005 with offset 0 and output 0.012 gives a full gain of 2.4. Unlike
		/// DefineGain it throws on failure and returns the new offset and gain.
		/// </summary>
		internal OffsetAndGain DoDefineGainRaw( int indexCalorimeter, double measuredRawSignal, double output, UserId userId, AbsTime timeCalibration, double temperature )
		{
			using( GaltaVan.LabAssistant.Util.TrackedMonitorLock lck = linTransformSyncRoot.Lock() ) 
			{
				if( !IsChannelSetup( indexCalorimeter ) )
					throw new InvalidOperationException( "Channel has not been setup" );

				LinTransformData linTransformData = getLinTransformData( indexCalorimeter );
				ChannelData channelData = GetChannelData( indexCalorimeter );
				DaParameters daParams = GetDAParameters( indexCalorimeter );

				if( linTransformData == null || channelData == null || daParams == null )
					throw new InvalidOperationException( "Channel has not been assigned" );

				double currentOffset = getLinTransformOffset( indexCalorimeter );
				double currentGain = GetLinTransformGain( indexCalorimeter, true );
				double sideAGain = GetLinTransformGain( indexCalorimeter, false );
	            
				double pristineOffset = currentOffset / currentGain;
				double newPGain = output / ( measuredRawSignal - pristineOffset );

				double newPOffset = pristineOffset*newPGain;			    
				double newDAGain = newPGain / daParams.A.gain;
	    		
				// Only NaN is checked here. NaN results are refused while the current gain and
				// offset are both non-NaN, and otherwise reset to 1.0 and 0.0.
				if( double.IsNaN( newDAGain ) || double.IsNaN( newPOffset ) )
				{
					if( !double.IsNaN( currentGain ) && !double.IsNaN( currentOffset )  )
						throw new CalculationFailedException( "Invalid gain and/or offset" );
			
					newDAGain = 1.0;
					newPOffset = 0.0;
				}

				MultiMeasurementType measurementType = channelData.measurementType;

				linTransformData.heatflowGain = newDAGain;
				setLinTransformOffset( indexCalorimeter, newPOffset );

				// update dataset			
				SetLinTransformDataset( indexCalorimeter, newPOffset, newDAGain, userId, Guid.Empty, MultiCalGainCalibrationMethod.Unpulsed, timeCalibration, temperature );


				AbsTime now = AbsTime.Now;
				double time = toRelativeTime( now );
				onGainAndOffsetChanged( indexCalorimeter, time, newDAGain, newPOffset, sideAGain, currentOffset );
				device.DeviceImpl.ReportGainAndOffsetSet( indexCalorimeter, now, newDAGain, newPOffset, sideAGain, currentOffset );

				return new OffsetAndGain( newPOffset, newDAGain );
			}
		}

		/** Set the gain of the A calorimeter only (not the B channel, even
		 * if we are measuring differentially). */
		internal void DefineGainRaw( int indexCalorimeter, double measuredRawSignal, double output, UserId userId, AbsTime timeCalibration, double temperature )
		{
			try
			{
				OffsetAndGain offsetAndGain = DoDefineGainRaw( indexCalorimeter, measuredRawSignal, output, userId, timeCalibration, temperature );
				device.ActionSuccess( indexCalorimeter, string.Format("Set gain to {0} and offset to {1}W. measured: {2}W, output: {3}W", offsetAndGain.Gain, offsetAndGain.Offset, measuredRawSignal, output) );
			}
			catch( Exception exc ) 
			{
				device.ActionFailure( indexCalorimeter, string.Format("Failed to set gain"), exc );
			}
		}
		#endregion

		#region Dynamic corrections

		/// <summary>
		/// Changes the dynamic correction constants in memory only; the dataset and any later
		/// UpdateDynamicModel call override them.
		/// </summary>
		internal void SneakSetDynamicModel( int indexCalorimeter, double tau1PlusTau2, double tau1MulTau2 )
		{
			var channelData = GetChannelData( indexCalorimeter );
			if( channelData != null )
				channelData.dynamicCorrector.setConstants( tau1PlusTau2, tau1MulTau2 );
		}

		/// <summary>
		/// Loads the differentiator time constant and the two tau terms from the dynamicCorrection
		/// dataset under a read lock into the channel's dynamic corrector. The cast relies on
		/// ChannelData constructing the corrector with an RCDifferentiator.
		/// </summary>
		internal void UpdateDynamicModel( int indexCalorimeter )
		{
			var channelData = GetChannelData( indexCalorimeter );

			if( channelData == null )
				return;

            DataSet publicADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
            DataSet dynamicCorrection = publicADHardwareData.getDataSet( "dynamicCorrection" );

            // The lock is disposed in finally, so it is released even if a key is missing.
            var dynamicCorrectionLock = dynamicCorrection.Lock( LockType.READ );
            try
            {
                double diffTimeConstant = dynamicCorrection.getRawFloat( "diffTimeConstant" );
                ((RCDifferentiator)channelData.dynamicCorrector.Differentiator).setTimeConstant( diffTimeConstant );

                double tau1PlusTau2 = dynamicCorrection.getRawFloat( "tau1PlusTau2" );
                double tau1MulTau2 = dynamicCorrection.getRawFloat( "tau1MulTau2" );

                channelData.dynamicCorrector.setConstants( tau1PlusTau2, tau1MulTau2 );
            }
            finally
            {
                if( dynamicCorrectionLock != null )
                    dynamicCorrectionLock.Dispose();
            }
		}

		/// <summary>
		/// Persists the tau terms and calibration metadata under a write lock, then reloads them
		/// through UpdateDynamicModel so memory and dataset agree.
		/// </summary>
		internal void SetDynamicModel( int indexCalorimeter, double tau1PlusTau2, double tau1MulTau2, UserId idUser, Guid guidResults, AbsTime time, DoubleEx temperature )
		{
			try
			{
				if( !IsChannelSetup( indexCalorimeter ) )
				{
					device.ActionFailure( string.Format( "Failed to set dynamic model because of illegal calorimeter index - {0}.", indexCalorimeter ) );
					return;
				}

				DataSet publicADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
				DataSet dynamicCorrection = publicADHardwareData.getDataSet("dynamicCorrection");

				using( dynamicCorrection.Lock( LockType.WRITE ) )
				{
					dynamicCorrection.setFloat( "tau1PlusTau2", tau1PlusTau2 );
					dynamicCorrection.setFloat( "tau1MulTau2", tau1MulTau2 );
					dynamicCorrection.setString( "guidUserLastCalibration", GuidToString( idUser.ToGuid() ) );
					dynamicCorrection.setString( "guidResultsLastCalibration", GuidToString( guidResults ) );
					dynamicCorrection.SetTime( "timeLastCalibration", time );
					dynamicCorrection.setFloat( "temperatureLastCalibration", temperature );
				}

				UpdateDynamicModel( indexCalorimeter );

				device.ActionSuccess( indexCalorimeter, string.Format( "Dynamic model was set. tau1PlusTau2: {0}, tau1MulTau2: {1}", tau1PlusTau2, tau1MulTau2 ) );
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, string.Format( "Failed to set dynamic model." ), exc );
			}
		}

		/// <summary>
		/// Replaces any running calibrator on the channel with a raw dynamics calibrator;
		/// timeConstantsOnly is passed to its Start.
		/// </summary>
		internal void StartRawDynamicsCalibration( int indexCalorimeter, bool timeConstantsOnly, UserId idUser )
		{
			try
			{
				var channelData = GetChannelData( indexCalorimeter );
				if( channelData == null )
				{
					device.ActionFailure( string.Format( "Failed to start raw dynamics calibration. Illegal calorimeter index - {0}.", indexCalorimeter ) );
					return;
				}

				if( channelData.calibrator != null )
					channelData.calibrator.Stop();
				
				var calibrator = new RawDynamicsCalibrator( this, indexCalorimeter, idUser, new ServerCoreCalibrationLogger() );

				channelData.calibrator = calibrator;
				calibrator.Start( timeConstantsOnly );
				device.ActionSuccess( indexCalorimeter, "Started raw dynamics calibration." );

			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to start raw dynamics calibration.", exc );
			}
		}

		/// <summary>
		/// Stops the channel's calibrator only when it is a raw dynamics calibrator, and reports
		/// failure otherwise. The calibrator field is left set.
		/// </summary>
		internal void StopRawDynamicsCalibration( int indexCalorimeter )
		{
			try
			{
				var channelData = GetChannelData( indexCalorimeter );
				if( channelData == null )
				{
					device.ActionFailure( string.Format( "Failed to abort raw dynamics calibration. Illegal calorimeter index - {0}.", indexCalorimeter ) );
					return;
				}

				if( channelData != null && channelData.calibrator is RawDynamicsCalibrator )
				{
					channelData.calibrator.Stop();
					device.ActionSuccess( indexCalorimeter, "Aborted raw dynamics calibration." );
				}
				else
				{
					device.ActionFailure( indexCalorimeter, "Failed to abort raw dynamics calibration because dynamics was not being calibrated." );
				}
			}
			catch( Exception exc )
			{
				device.ActionFailure( indexCalorimeter, "Failed to abort raw dynamics calibration.", exc );
			}
		}
		#endregion Dynamic corrections
		
		#region  MultiCalorimeterBGCalibrationDevice

		/** @see MultiCalorimeterDevice#getHeaterOutput
		 */
		public override double getHeaterOutput( long calorimeterMask )
		{
			// Bit i of the 64-bit mask selects calorimeter i, e.g. mask 0b101 selects 0 and 2.
			// Each selected calorimeter must be running a static calibrator, and all must report
			// the same current output; anything else, including an empty selection, gives NaN.
			int first = device.NumCalorimeters;
			
			/** Heater output (the external measurement side correction is 
			* included).
			*/
			
			double heater = Double.NaN;
			bool first_ = false;
			
			for( int indexCalorimeter = 0; indexCalorimeter < first; indexCalorimeter++ )
			{
				if( ( ( calorimeterMask >> indexCalorimeter ) & 1L ) != 0L )
				{
					ChannelData channelData = GetChannelData( indexCalorimeter );
					if( channelData == null ) /* Illegal calorimeter index. */ 
						return Double.NaN;

					ICalibrator calibrator = channelData.calibrator;

					if( !( calibrator is StaticCalibrator ) )
						return Double.NaN;

					StaticCalibrator staticCalibrator = (StaticCalibrator) calibrator;
					double heat = staticCalibrator.CurrentOutput;
					
					if( !first_ )
					{
						heater = heat;
						first_ = true;
					}
					else
					if( heater != heat )
						return Double.NaN;
				}
			}
			
			return heater;
		}

		/** Set the gain of the A calorimeter only (not the B channel, even
		 * if we are measuring differentially). */
		internal void SetHeaterAGain( int indexCalorimeter, double gain ) /* throws DataSetException */
		{
			// Sets the A heater gain in memory and in the dataset. If a B/A ratio is stored, the B
			// gain is recomputed from it (A 2.0 × 0.95 = 1.9). The A calibration time and
			// temperature are cleared because the value was set by hand.
			try
			{
				using( var lck = linTransformSyncRoot.Lock() ) 
				{
					if( !IsChannelSetup( indexCalorimeter ) )
					{
						device.ActionFailure( string.Format( "Failed to set heater A gain. Illegal calorimeter index - {0}.", indexCalorimeter ) );
						return ;
					}

					var channelData = GetChannelData( indexCalorimeter );
					channelData.daParameters.A.gain = gain;

					var publicADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
					var daDataset = publicADHardwareData.getDataSet( "daData" ); 

					using( daDataset.Lock( LockType.WRITE ) )
					{
						daDataset.setFloat( "A.gain", gain );
						var relGainEx = daDataset.GetFloat( "B.relativeGain" );
						if( relGainEx.Valid )
						{
							double relGain = relGainEx.Value;
							double newBGain = gain * relGain;
							daDataset.setFloat( "B.gain", newBGain );

							channelData.daParameters.B.gain = newBGain;
						}

						daDataset.setTime( "A.timeLastGainCalibration", null );
						daDataset.setFloat( "A.temperatureLastCalibration", null );
					}
				}
				device.AdvancedActionSuccess( indexCalorimeter, string.Format( "Set heater A gain to {0}", gain ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to set heater A gain", exc );
			}
		}

		/// <summary>
		/// Replaces any running calibrator on the channel with a heater balance calibrator; its log
		/// is wrapped so entries also reach the warning server.
		/// </summary>
		internal void StartHeaterBalanceCalibration( int indexCalorimeter, UserId idUser, CalibrationLog calibrationLog_ ) /* throws IllegalArgumentException, RPCException, DataSetException */
		{
			var calibrationLog = WarningServerCalibrationLog.WrapLogger( device.WarningServer, calibrationLog_ );

			// Stop any ongoing calibrations on the calorimeter that I'm
			// calibrated
			try 
			{
				ChannelData channelData = GetChannelData( indexCalorimeter );
				if( channelData == null )
				{
					device.ActionFailure( string.Format( "Failed to start heater balance calibration. Illegal calorimeter index - {0}.", indexCalorimeter ) );
					return;
				}

				if( channelData.calibrator != null )
					channelData.calibrator.Stop();

				var newCalibrator = new HeaterBalanceCalibrator( this, indexCalorimeter, idUser, calibrationLog );

				channelData.calibrator = newCalibrator;
				newCalibrator.Start();

				device.AdvancedActionSuccess( indexCalorimeter, "Heater balance calibration started." );
			} 
			catch( Exception exc ) 
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to start heater balance calibration.", exc );
			}
		}

		/// <summary>
		/// Stops the channel's calibrator only if it is a heater balance calibrator; success is
		/// reported in either case.
		/// </summary>
		internal void StopHeaterBalanceCalibration( int indexCalorimeter )
		{
			try 
			{
				ChannelData channelData = GetChannelData( indexCalorimeter );
				if( channelData == null )
				{
					device.ActionFailure( string.Format( "Failed to stop heater balance calibration. Illegal calorimeter index - {0}.", indexCalorimeter ) );
					return;
				}

				ICalibrator calibrator = channelData.calibrator;
				if( calibrator is HeaterBalanceCalibrator )
				{
					((HeaterBalanceCalibrator) calibrator).Stop();
					channelData.calibrator = null;
				}

				device.AdvancedActionSuccess( indexCalorimeter, "Heater balance calibration stopped." );
			} 
			catch( Exception exc ) 
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to stop heater balance calibration.", exc );
			}
		}

		/* @see MultiCalorimeterBGCalibrationDevice#setBOverAHeaterGain */
		internal void SetBOverAHeaterGain( int indexCalorimeter, double bOverAHeaterGain, UserId idUser, Guid guidResults, AbsTime timeCalibration, double temperature )
		{
			// Stores a B/A heater gain ratio. The in-memory B gain is derived from the in-memory A
			// gain, and the dataset's B gain from the dataset's A gain: 2.0 × 0.95 = 1.9. An
			// invalid time or NaN temperature is stored as null.
			try
			{
				using( var lck = linTransformSyncRoot.Lock() ) 
				{
					if( !IsChannelSetup( indexCalorimeter ) )
					{
						device.ActionFailure( string.Format( "Failed to set B/A gain. Illegal calorimeter index - {0}.", indexCalorimeter ) );
						return;
					}

					ChannelData channelData = GetChannelData( indexCalorimeter );
					if( channelData == null )
						throw new ArgumentException( /* localize_off */ String.Format( "Illegal calorimeter index - {0}", indexCalorimeter ), "indexCalorimeter"/* localize_on */ );

					channelData.daParameters.B.gain = channelData.daParameters.A.gain * bOverAHeaterGain;

					var publicADHardwareData = device.GetPublicADHardwareData( indexCalorimeter );
					var daDataset = publicADHardwareData.getDataSet( "daData" ); 

					using( daDataset.Lock( LockType.WRITE ) )
					{
						daDataset.setFloat( "B.relativeGain", bOverAHeaterGain );
						double aHeaterGain = (double) daDataset.getRawFloat( "A.gain" );

						daDataset.setFloat( "B.gain", bOverAHeaterGain * aHeaterGain );
						if( timeCalibration.Valid )
							daDataset.setTime( "B.timeLastGainCalibration", timeCalibration.ToDouble() );
						else
							daDataset.setTime( "B.timeLastGainCalibration", null );

						if( !Double.IsNaN( temperature ) )
							daDataset.setFloat( "B.temperatureLastCalibration", temperature );
						else
							daDataset.setFloat( "B.temperatureLastCalibration", null );
					}
				}
			
				device.AdvancedActionSuccess( indexCalorimeter, string.Format( "Set B/A gain to {0}.", bOverAHeaterGain ) );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to set B/A gain", exc );
			}
		}
		#endregion   

		#region Flash

		/*
		* @see MultiCalorimeterBGCalibrationDevice#uploadCalibrationDataToFlash
		*/
		public override void uploadCalibrationDataToFlash( int indexCalorimeter ) // throws DataSetException 
		{
			// Only starts the transfer in FlashManager; success means it was initiated.
			try
			{
				m_flashManager.CommenceUploadingFlashData( indexCalorimeter );
				device.AdvancedActionSuccess( indexCalorimeter, "Initiated upload of calibration data to flash." );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to upload calibration data to flash.", exc );
			}
		}

		/*
		 * @see MultiCalorimeterBGCalibrationDevice#downloadCalibrationDataFromFlash
		 */
		public override void downloadCalibrationDataFromFlash( int indexCalorimeter )
		{
			try
			{
				m_flashManager.CommenceDownloadingFlashData( indexCalorimeter );
				device.AdvancedActionSuccess( indexCalorimeter, "Initiated download of calibration data from flash." );
			}
			catch( Exception exc )
			{
				device.AdvancedActionFailure( indexCalorimeter, "Failed to download calibration data from flash.", exc );
			}
		}
		#endregion

		#region MultiCalorimeterCalibrationSupervisorDevice
		
		/// <summary>
		/// Validates the time constant, applies it to every defined channel's heat-flow filter and
		/// persists it so that Initialize restores it.
		/// </summary>
		public override void setFilter( double timeConstant )
		{
			try
			{
				if( timeConstant <= 0.0d )
					throw new ArgumentException( "timeConstant must be positive" );

				int numCalorimeters = device.NumCalorimeters;
				for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
				{
					ChannelData channelData = GetChannelData( indexCalorimeter );
					if( channelData != null )
						channelData.heatflowFilter.setTimeConstant( timeConstant );
				}
				
				DataSet multiCalibrationData = device.multicalorimeterData;
				multiCalibrationData.setFloat( "persistentData.privateData.correctionData.filterTimeConstant", timeConstant );
				
				device.ActionSuccess( string.Format( "Set filter time constant to {0}s.", timeConstant ) );
			}
			catch( Exception exc ) 
			{
				device.ActionFailure( "Failed to set filter time constant.", exc );
			}
		}

		internal void SetDynamicCorrectionFilter( double timeConstant ) /* throws IllegalArgumentException */
		{
			// This check sits outside the try block, so an invalid value throws to the caller
			// instead of being reported.
			if( timeConstant <= 0.0d )
				throw new ArgumentException( "timeConstant must be positive" );

			try
			{
				int numCalorimeters = device.NumCalorimeters;
				for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
				{
					ChannelData channelData = GetChannelData( indexCalorimeter );
					if( channelData != null )
						channelData.dynCorrFilter.setTimeConstant( timeConstant );
				}
				
				DataSet multiCalibrationData = device.multicalorimeterData;
				DataSet correctionData = multiCalibrationData.getDataSet("persistentData.privateData.correctionData");
				correctionData.setFloat( "dynCorrFilterTimeConstant", timeConstant );
				// Marks the stored value as changed by the user.
				DataSetUtil.FlagUserModified( correctionData, "dynCorrFilterTimeConstant" );

				device.ActionSuccess( string.Format( "Set filter time-constant of dynamiccaly corrected signal to {0}s.", timeConstant ) );
			}
			catch( Exception exc ) 
			{
				device.ActionFailure( "Failed to set filter time-constant of dynamically corrected signal.", exc );
			}
		}
		#endregion
		#endregion MultiCalorimeterDevice
		#endregion Interface implementations

		#region Data collection

		/// <summary>
		/// Appends a bath temperature sample when a reader exists and the intervaller allows it;
		/// otherwise it does nothing.
		/// </summary>
		private void CollectBathTemperature( AbsTime time )
		{
			var reader = device.temperatureReader;
			if( reader == null )
				return;

			if( !bathTempCollectIntervaller.isItTimeYet( time.ToDouble() ) )
				return;

			var bathTemp = reader.readTemperature( time );
			device.bathTemperatureHistory.Append( time, bathTemp );
		}

		#endregion


		#region AD reading callbacks

		/// <summary>
		/// Main readout path. The 32-bit code becomes a fraction, then a voltage, then a power via
		/// the corrected AD constants; it is then filtered and dynamically corrected and put
		/// through the linear transform. The heat-flow value is chosen by measurement type, the
		/// regulator is fed, the ampoule estimator updated and the result reported. All of it runs
		/// under linTransformSyncRoot.
		/// </summary>
		private void ReportCalorimeterSignalReadout( double time, int indexCalorimeter, int intAd )
		{
			using( var lck = linTransformSyncRoot.Lock() ) 
			{
				// discard readings from disabled calorimeters
				if( indexCalorimeter < 0 )
					return ;
				
				// The listener passes server-relative time; absolute time is needed for the
				// temperature-corrected constants and the histories.
				AbsTime absTime = device.SupervisorRPC.toAbsTime( time );
				// Treats the code as an unsigned 32-bit value divided by 2^32: 1073741824 gives
				// 0.25, and -2147483648 gives -0.5 + 1.0 = 0.5.
				double ad = intAd / 4294967296.0;
				if( intAd < 0 )
					ad += 1.0;
				
				var adData = getADData( indexCalorimeter );
				var adParams = GetADParameters( indexCalorimeter );
				var linTransformData = getLinTransformData( indexCalorimeter );
				var daParams = GetDAParameters( indexCalorimeter );
				var channelData = GetChannelData( indexCalorimeter );
				
				if( adData == null || adParams == null || linTransformData == null || daParams == null || channelData == null )
					return ;
				
				// When the static HeatflowCalculator switch is on, the calculator receives the raw
				// code and this method does not report heat flow itself further down.
				if( HeatflowCalculator.Enabled )
					channelData.heatflowCalculator.InputDifferential( time, intAd );
				
				// Employ temperature correction
				double uToP = adParams.uToPConstant.getCorrectedConstant( absTime );
				double adOffset = adParams.offsetConstant.getCorrectedConstant( absTime );
				
				// apply transforms   
				double adSpan = adData.adSpan;
				// Example: span 10, fraction 0.5 and offset 0.4 give 1.0; dividing by an AD gain
				// of 150 gives about 0.00667, which uToP then scales into power.
				double adMeasureU = adSpan * ( ad - adOffset );
				double pGain = adMeasureU / adData.gain;

				double pAdjusted = pGain * uToP;
				
				double rawP;
				
				// A NaN power is passed through as NaN instead of being fed to the filter.
				if( double.IsNaN( pAdjusted ) ) 
					rawP = Double.NaN;
				else 
					rawP = channelData.heatflowFilter.filterAbsolute( pAdjusted, time );         

                // The dynamically corrected value uses the unfiltered power and is filtered
                // afterwards by dynCorrFilter.
                double dynCorrPAdjusted = channelData.dynamicCorrector.correctAbsolute( pAdjusted, time );
                double dynCorrP;

                if( double.IsNaN( dynCorrPAdjusted ) )
                    dynCorrP = Double.NaN;
                else
                    dynCorrP = channelData.dynCorrFilter.filterAbsolute( dynCorrPAdjusted, time );         

                // The full gain is heatflowGain × A heater gain, the same product
                // GetLinTransformGain(…, true) returns.
                double heatflowGain = linTransformData.heatflowGain;
                double daGainA = daParams.A.gain;
                double gain = heatflowGain * daGainA;

                // Four variants, unfiltered and filtered, plain and dynamically corrected. Each is
                // scaled by the full gain and has the unregulated offset subtracted; the feedback
                // offset is applied to the regulator's output below.
                double rawPOffset = pAdjusted * gain - linTransformData.unregulatedHeatflowOffset;
                double filteredRawPOffset = rawP * gain - linTransformData.unregulatedHeatflowOffset;
                double dynCorrPOffset = dynCorrPAdjusted * gain - linTransformData.unregulatedHeatflowOffset;
                double filteredDynCorrPOffset = dynCorrP * gain - linTransformData.unregulatedHeatflowOffset;

                // Measurement types other than None and Feedback leave 0.0, unless later replaced.
                double heatflowSignal = 0.0;

                // read out signal
                switch( channelData.measurementType )
                {
                case MultiMeasurementType.None :
                    heatflowSignal = filteredRawPOffset;
                    break;
                case MultiMeasurementType.Feedback :
                    heatflowSignal = filteredDynCorrPOffset;
                    break;
                }

				// Report measurements                 
				try
				{
					// An RPCException while reporting is swallowed, so histories, regulation and
					// heat-flow reporting still happen for this readout.
					ReportOnRaw( indexCalorimeter, time, absTime, ad, rawPOffset );
					ReportDynCorr( indexCalorimeter, time, absTime, dynCorrPOffset );                    
				}
				catch( RPCException )
				{ /* clients   */ }



                // Update historical information
				{
					// Histories store the intermediate stages too, so raw, filtered and corrected
					// signals can be compared.
					var historySet = device.GetHistorySet( indexCalorimeter );
					historySet.rawPHistory.Append(            absTime, pAdjusted );
					historySet.filteredRawPHistory.Append(    absTime, rawP );
					historySet.rawADHistory.Append(           absTime, ad );
					historySet.filteredCorrPHistory.Append(   absTime, filteredRawPOffset );
					historySet.filteredDynCorrHistory.Append( absTime, filteredDynCorrPOffset );					
				}

				// Engage regulation
				if( channelData.regulator != null )
				{
					// unadjusted power output
					double rawPOUnadj = pAdjusted * gain;
					// The regulator gets the gain-applied power without an offset and returns the
					// feedback signal, from which the feedback offset is then subtracted.
					double feedbackOutputSignal = channelData.regulator.inputSignal( time, rawPOUnadj );

                    // adjust
					double feedbackOutputSignalAdj = feedbackOutputSignal - linTransformData.feedbackHeatflowOffset;

                    
                    // In Feedback mode the regulator's adjusted signal replaces the value chosen
                    // by the switch above.
                    if( channelData.measurementType == MultiMeasurementType.Feedback )
                    {
					    try
					    {
                            heatflowSignal = feedbackOutputSignalAdj;
					    }
					    catch( RPCException )
					    {}
                    }
				}

                //Temperature and ampoule temperature update
                channelData.ampouleTemperatureEstimator.InputDifferentialSignal( absTime, adMeasureU );
				// The ampoule estimator gets the pre-gain voltage and the bath temperature for the
				// same instant.
				double bathTemp = getTemperature( absTime );
        		channelData.ampouleTemperatureEstimator.InputBathTemperature( absTime, bathTemp );
				
      			// Skipped when HeatflowCalculator is enabled, since that path reports heat flow
      			// itself.
      			if( !HeatflowCalculator.Enabled )
        			ReportHeatflow( absTime, indexCalorimeter, heatflowSignal );
				
				// Bath sampling piggybacks on readouts, so no readouts means no bath history.
				CollectBathTemperature( absTime );
			}
		}
		
		/// <summary>
		/// Handles the separate A and B side codes of one calorimeter. Both are converted like the
		/// differential code, with the B side's sign inverted. Sides are swapped when the detector
		/// is flipped, and the results are reported raw and with gain applied. Runs under
		/// linTransformSyncRoot.
		/// </summary>
		private void reportNonDifferentialReadout( double time, int indexCalorimeter, int intAdA, int intAdB )
		{
			using( var lck = linTransformSyncRoot.Lock() ) 
			{
				var adData = getADData( indexCalorimeter );
				var adParams = GetADParameters( indexCalorimeter );
				var linTransformData = getLinTransformData( indexCalorimeter );
				var daParams = GetDAParameters( indexCalorimeter );
				var channelData = GetChannelData( indexCalorimeter );
				
				if( adData == null || adParams == null || linTransformData == null || daParams == null || channelData == null )
					return ;
				
				// convert to [0. . 1)-fraction
				double adA = intAdA / 4294967296.0;
				// Same unsigned 32-bit conversion as in ReportCalorimeterSignalReadout.
				if( intAdA < 0 )
					adA += 1.0;
				
				double adB = intAdB / 4294967296.0;
				if( intAdB < 0 )
					adB += 1.0;
				
				if( HeatflowCalculator.Enabled )
					channelData.heatflowCalculator.InputNonDifferential( time, intAdA, intAdB );
				
				AbsTime absTime = device.SupervisorRPC.toAbsTime( time );
				
				// Employ temperature correction
				double uToP = adParams.uToPConstant.getCorrectedConstant( absTime );
				double adOffset = adParams.offsetConstant.getCorrectedConstant( absTime );

				// apply transforms                        
				double adSpan = adData.adSpan;
				double adMeasureUA1 = adSpan * ( adA - adOffset );
				double pGainA1 = adMeasureUA1 / adData.gain;
				double rawPA1 = pGainA1 * uToP;
				
				double adMeasureUB1 = adSpan * ( adB - adOffset );
				// The B side's sign is inverted relative to A.
				double pGainB1 = -adMeasureUB1 / adData.gain;
				double rawPB1 = pGainB1 * uToP;
				
				double rawPA;
				double rawPB;
				// The detector flip swaps which physical side counts as A, so that subscribers
				// always get the logical sides.
				if( adParams.isABFlipped ) 
				{
					rawPA = rawPB1;
					rawPB = rawPA1;
				}
				else 
				{
					rawPA = rawPA1;
					rawPB = rawPB1;
				}

				// compute output power on raw data
				double pAoutRawOutput = linTransformData.heatflowGain * daParams.A.gain;
				double pAoutRaw = rawPA * pAoutRawOutput;
				double pBoutRaw = rawPB * pAoutRawOutput;
				
				// Per-side voltages before uToP are reported separately from the powers.
				ReportRawSeparateU( indexCalorimeter, time, absTime, pGainA1, pGainB1 );
				
				ReportSeparateRaw( indexCalorimeter, time, absTime, rawPA, rawPB, pAoutRaw, pBoutRaw );

				if( channelData != null )
					channelData.ampouleTemperatureEstimator.InputNonDifferentialSignal( absTime, pGainA1, pGainB1 );

				// Histories store the unswapped sides rawPA1 and rawPB1.
				var historySet = device.GetHistorySet( indexCalorimeter );
				historySet.rawPSideAHistory.Append( absTime, rawPA1 );
				historySet.rawPSideBHistory.Append( absTime, rawPB1 );
			}
		}

		/// <summary>
		/// Converts a pressure slot's code to an AD fraction, then to the sensor voltage, then to
		/// pressure. It appends each stage to the history and stops where a monitor is missing.
		/// Unlike the heat-flow path it does not take linTransformSyncRoot.
		/// </summary>
		private void ReportPressureReadout( double time, int indexCalorimeter, int intAD )
		{
			if( indexCalorimeter < 0 )
				return;

			var adData = getADData( indexCalorimeter );
			var adParams = GetADParameters( indexCalorimeter );
			var channelData = GetChannelData( indexCalorimeter );
			var adAndPhysChannelData = GetADAndPhysCalorimeterData( indexCalorimeter );
			if( adData == null || adParams == null || channelData == null )
				return;

			// convert to [0 .. 1)-fraction
			
			AbsTime absTime = device.SupervisorRPC.toAbsTime( time );

			var historySet = device.GetHistorySet( indexCalorimeter );
			// Same unsigned 32-bit conversion, done by PressureADDataMonitor.
			double ad = PressureADDataMonitor.ConvertIntADToAD( intAD );
			historySet.adAmpoulePressureHistory.Append( absTime, ad );

			var ampPressADData = adAndPhysChannelData.pressureADDataMonitor;
			if( ampPressADData != null )
			{
				// NaN when the sensor's AD offset or voltage span is unset.
				double uAmpPressure = ampPressADData.ConvertADToVoltage( ad );
				historySet.uAmpoulePressureHistory.Append( absTime, uAmpPressure );

				var ampPressData = adAndPhysChannelData.pressureDataMonitor;
				if( ampPressData != null )
				{
					double ampPressure = ampPressData.ConvertVoltageToPressure( uAmpPressure );
					historySet.ampoulePressureHistory.Append( absTime, ampPressure );
				}
			}
		}

		/// <summary>
		/// Stores the raw and filtered CPU temperature in the unit's history set.
		/// </summary>
		private void ReportCPUTemperature( AbsTime time, int indexRPC, double cpuTemp, double filteredCPUTemperature )
		{
			var uhs = device.GetUnitHistorySet( indexRPC );
			uhs.cpuTemperature.Append( time, cpuTemp );
			uhs.filteredCPUTemperature.Append( time, filteredCPUTemperature );
		}

		/// <summary>
		/// Called after each unit readout. Regulation data is sent when the time since the last
		/// transmission exceeds 1.0 (grouped units) or 5.0 (per-channel units), or when a regulator
		/// panicked. Any remaining pending outputs are then flushed. Math.Abs also triggers a
		/// transmission if the clock jumps backwards.
		/// </summary>
		private void considerUnit( int indexRPC, double time )
		{
			var unitData = GetUnitData( indexRPC );
			if( unitData == null )
				return ;

			double expire = unitData.useSetHeaterGroup ? 1.0 : 5.0;
			if( Math.Abs( time - unitData.timeLastRegulationTransmit ) > expire || unitData.isRegulatorPanicking )
			{
				transmitRegulationData( indexRPC, time );
				
				unitData.isRegulatorPanicking = false;
				unitData.timeLastRegulationTransmit = time;
			}

			if( unitData.hasPendingHeaterOutputs )
				transmitPendingHeaterOutputs( indexRPC, time );
		}

		/// <summary>
		/// Per-unit transmission state shared between the regulation, pending-output and flash
		/// paths.
		/// </summary>
		internal class UnitData
		{
			/// <summary>
			/// Starts true only when all 12 slots are mapped, and switches off for good after a
			/// grouped transmission fails.
			/// </summary>
			internal bool useSetHeaterGroup;
			/// <summary>
			/// Set whenever setPendingHeaterIntegerOutput queues a new code for one of the unit's
			/// channels; cleared after a flush.
			/// </summary>
			internal bool hasPendingHeaterOutputs;
			/// <summary>
			/// Raised by regulatorIsPanicking, cleared by considerUnit after the forced
			/// transmission.
			/// </summary>
			internal bool isRegulatorPanicking;
			/// <summary>
			/// Relative time of the last regulation transmission; it starts at 0.0.
			/// </summary>
			internal double timeLastRegulationTransmit;
			internal object flashUploadSyncObject = new object();
		}


		/** Listens to signals from one of the Multi-calorimeter's TAM4 units.
		 */
		private class CalorimeterListener : TAM4MultiCalorimeterAdapter
		{
			/// <summary>
			/// Unit this listener serves; also selects the unit's fuse dataset and history.
			/// </summary>
			private int indexRPC;
			/// <summary>
			/// Connection captured at construction and used to convert unit timestamps to absolute
			/// time.
			/// </summary>
			readonly TAM4MultiCalorimeterRPC rpc;

			/// <summary>
			/// Smooths the CPU temperature reported in fuseData.
			/// </summary>
			private GaltaVan.LabAssistant.Util.Filter.RCFilter cpuTempFilter = new GaltaVan.LabAssistant.Util.Filter.RCFilter( 300.0 );
			MultiCalorimeterSupervisorServer owner;
			/// <summary>
			/// Seven fuse values, bound to fuse1 to fuse7 in the unit's fuse dataset.
			/// </summary>
			FloatValue[]           fuseValues;
			/// <summary>
			/// Maps AD slot to calorimeter index, or -1 when unmapped. It is filled once in the
			/// constructor, so later mapping changes are not seen.
			/// </summary>
			readonly int[] calSignalIndices = new int[12];
			/// <summary>
			/// A slot carries a pressure signal when it is unmapped, lies at 6 or above, and the
			/// slot six below maps to a calorimeter with a sensor. E.g. slot 8 unmapped and slot 2
			/// mapped to calorimeter 5 with a sensor gives pressureSignalIndices[8] = 5.
			/// </summary>
			readonly int[] pressureSignalIndices = new int[12];
			/// <summary>
			/// Scratch array reused by each readout callback so the 12 arguments can be looped by
			/// slot.
			/// </summary>
			readonly int[] tmpADs = new int[12];


			internal CalorimeterListener( MultiCalorimeterSupervisorServer owner, int indexRPC )
			{
				this.owner = owner;
				this.indexRPC = indexRPC;
				
				// Fuse values come from a per-unit dataset path built from indexRPC.
				DataSet fuseData = owner.device.multicalorimeterData.getDataSet("volatileData.publicData.stateData.unitHardware[" + indexRPC + "].fuseData");
				this.fuseValues = new FloatValue[ 7 ];
				for( int i = 0; i < fuseValues.Length; i++ )
					fuseValues[ i ] =  (FloatValue) fuseData.getValue( ( "fuse" + (i + 1) ) );

				rpc = owner.device.GetMultiCalorimeterRPC( indexRPC );				

				for( int idxAd = 0; idxAd < 12; idxAd++ )
				{
					var index = owner.device.GetCalorimeterIndex( indexRPC, idxAd );
					calSignalIndices[ idxAd ] = index ?? -1;
				}
				for( int idxAd = 0; idxAd < 12; idxAd++ )
				{
					int? x = null;

					if( calSignalIndices[ idxAd ] < 0 && idxAd >= 6 )
					{
						var sourceCalIdx = calSignalIndices[ idxAd - 6 ];
						if( sourceCalIdx >= 0 )
						{
							if( owner.HasPressureSensor_Slow( sourceCalIdx ) )
							{
								x = sourceCalIdx;
							}
						}
					}
					pressureSignalIndices[ idxAd ] = x ?? -1;
				}
			}

			private int GetCalIndex( int indexAd )
			{
				return calSignalIndices[ indexAd ];
			}

			/// <summary>
			/// The unit numbers boards from 1, so board 1 is AD slot 0. The timestamp goes through
			/// the unit's clock to server-relative time before OutputPowerSet is reported.
			/// </summary>
			public override void setCalibrationHeaterDACallback( double _time, int board, bool bHeater, int value )
			{
				try
				{
					// translate time stamp to common reference
					AbsTime time = rpc.toAbsTime( _time );
					var relTime = owner.toRelativeTime( time );

					int idxAd = board - 1;
					owner.OutputPowerSet( relTime, GetCalIndex( idxAd ), bHeater, value );
				}
				catch( RPCException )
				{}
			}


			/// <summary>
			/// Full readout of all 12 slots. Each slot can feed the heat-flow path, the pressure
			/// path or neither; the unit's heater transmission is considered afterwards.
			/// </summary>
			public override void ADReadout( double _time, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12 )
			{
				// Readouts before Initialize completes are dropped here.
				if( !owner.m_enableReceive )
					return ;

				// translate time stamp to common reference

				AbsTime time = rpc.toAbsTime( _time );
				double relTime = owner.toRelativeTime( time );

				tmpADs[0] = ad1;
				tmpADs[1] = ad2;
				tmpADs[2] = ad3;
				tmpADs[3] = ad4;
				tmpADs[4] = ad5;
				tmpADs[5] = ad6;
				tmpADs[6] = ad7;
				tmpADs[7] = ad8;
				tmpADs[8] = ad9;
				tmpADs[9] = ad10;
				tmpADs[10] = ad11;
				tmpADs[11] = ad12;

				for( int idxAd = 0; idxAd < 12; idxAd++ )
				{
					int rawAD = tmpADs[idxAd];
					int idx = calSignalIndices[idxAd];
					if( idx >= 0 )
						owner.ReportCalorimeterSignalReadout( relTime, idx, rawAD );
					int pressureIdx = pressureSignalIndices[idxAd];
					if( pressureIdx >= 0 )
						owner.ReportPressureReadout( relTime, pressureIdx, rawAD );
				}
					
				owner.considerUnit( indexRPC, relTime );
			}

		    /// <summary>
		    /// Tests one bit: mask 0b101 with bit 2 gives true, with bit 1 false.
		    /// </summary>
		    bool isSet( int mask, int bit )
            {
                return ( ( mask >> bit ) & 1 ) != 0;
            }

			/// <summary>
			/// Like ADReadout, but only slots whose bit is set in mask carry new values; the other
			/// arguments are ignored. The unit's present time is updated first.
			/// </summary>
			public override void DifferentialADReadout( double _time, int mask, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7, int ad8, int ad9, int ad10, int ad11, int ad12 )
			{
				if( !owner.m_enableReceive )
				    return ;

				rpc.updatePresent( _time );

				tmpADs[0] = ad1;
				tmpADs[1] = ad2;
				tmpADs[2] = ad3;
				tmpADs[3] = ad4;
				tmpADs[4] = ad5;
				tmpADs[5] = ad6;
				tmpADs[6] = ad7;
				tmpADs[7] = ad8;
				tmpADs[8] = ad9;
				tmpADs[9] = ad10;
				tmpADs[10] = ad11;
				tmpADs[11] = ad12;


				// translate time stamp to common reference
				
				AbsTime time = rpc.toAbsTime( _time );
				double relTime = owner.toRelativeTime( time );

				for( int idxAd = 0; idxAd < 12; idxAd++ )
				{
					int rawAD = tmpADs[idxAd];
					if( isSet( mask, idxAd ) )
					{
						int idx = calSignalIndices[idxAd];
						if( idx >= 0 )
							owner.ReportCalorimeterSignalReadout( relTime, idx, rawAD );

						int pressureIdx = pressureSignalIndices[idxAd];
						if( pressureIdx >= 0 )
							owner.ReportPressureReadout( relTime, pressureIdx, rawAD );
					}
				}

				owner.considerUnit( indexRPC, relTime );
			}

			/// <summary>
			/// Single-board readout with the differential code and the separate A and B codes. The
			/// differential code feeds both the heat-flow and the pressure paths, while A and B go
			/// to reportNonDifferentialReadout. No heater transmission is considered here.
			/// </summary>
			public override void SeparateADReadout( double _time, int board, int rawDiff, int rawA, int rawB )
			{
				if( !owner.m_enableReceive )
				return ;

				// translate time stamp to common reference
				AbsTime time = rpc.toAbsTime( _time );
				double relTime = owner.toRelativeTime( time );

				int idx = calSignalIndices[board - 1];
				if( idx >= 0 )
				{
					owner.ReportCalorimeterSignalReadout( relTime, idx, rawDiff );
					owner.reportNonDifferentialReadout( relTime, idx, rawA, rawB );
				}

				int pressureIdx = pressureSignalIndices[board - 1];
				if( pressureIdx >= 0 )
					owner.ReportPressureReadout( relTime, pressureIdx, rawDiff );
			}

			/// <summary>
			/// Thin wrappers around the fuse conversion helpers.
			/// </summary>
			private double IntADToAD( int fuseIntAD )
			{
				return C167P5Utilities.IntADToAD( fuseIntAD );
			}
			
			private double FuseADToU( double fuseAD, double fuse5AD )
			{
				return C167P5Utilities.FuseADToU( fuseAD, fuse5AD );
			}


			/// <summary>
			/// Converts fuse readings to voltages, using fuse5's reading as the reference for the
			/// others. fuseValues[4] receives ten times fuse5's value, so the fuse6 and fuse7
			/// inputs land in fuseValues[5] and [6]. The CPU temperature is filtered and reported
			/// with the unit's converted timestamp.
			/// </summary>
			public override void fuseData( double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6, int fuse7, int adCpuTemp ) /* throws RPCException */
			{
				if( !owner.m_enableReceive )
					return ;

				double fuse5Volt = IntADToAD( fuse5 );
				double fuse6Volt = 10.0 * fuse5Volt;

				fuseValues[0].Set( FuseADToU( IntADToAD( fuse1 ), fuse5Volt ) );
				fuseValues[1].Set( FuseADToU( IntADToAD( fuse2 ), fuse5Volt ) );
				fuseValues[2].Set( FuseADToU( IntADToAD( fuse3 ), fuse5Volt ) );
				fuseValues[3].Set( FuseADToU( IntADToAD( fuse4 ), fuse5Volt ) );
				fuseValues[4].Set( fuse6Volt );
				fuseValues[5].Set( FuseADToU( IntADToAD( fuse6 ), fuse5Volt ) );
				fuseValues[6].Set( FuseADToU( IntADToAD( fuse7 ), fuse5Volt ) );
				
				double cpuTemp = C167P5Utilities.ToCPUTemperature( adCpuTemp );
				// The filter is fed the unit's own timestamp rather than server-relative time.
				double filteredCPUTemperature = cpuTempFilter.filterAbsolute( cpuTemp, time );
				AbsTime cpuTime = rpc.toAbsTime( time );
				owner.ReportCPUTemperature( cpuTime, indexRPC, cpuTemp, filteredCPUTemperature );
			}
		}
		#endregion


		/// <summary>
		/// Exposes one calorimeter as a heatsink to the device's heatsink set listener; values are
		/// looked up on demand from the owner.
		/// </summary>
		private class Heatsink : IHeatsink
		{
			MultiCalorimeterSupervisorServer owner;
			int indexCalorimeter;

			internal Heatsink( MultiCalorimeterSupervisorServer owner, int indexCalorimeter )
			{
				this.owner = owner;
				this.indexCalorimeter = indexCalorimeter;
			}

			#region IHeatsink Members

			public HeatsinkId Id
			{
				// A new id is built on each access from the device id and calorimeter index.
				get { return new MultiCalHeatsinkId( owner.device.IdDevice, indexCalorimeter );	}
			}

			/// <summary>
			/// Coaxing is allowed only for an enabled calorimeter whose current tauB is positive
			/// and valid.
			/// </summary>
			public bool AllowsCoaxing
			{
				get
				{
					ADAndPhysicalCalorimeterData adAndPhysCalData = owner.GetADAndPhysCalorimeterData( indexCalorimeter );
					ChannelData channelData = owner.GetChannelData( indexCalorimeter );

					if( adAndPhysCalData == null || channelData == null )
						return false;

					var adData = adAndPhysCalData.adData;
					if( !adData.isEnabled )
						return false;

					var dynamics = channelData.temperatureDynamicsParameters;

					AbsTime time = AbsTime.Now;
					double tauB = dynamics.tauB.getCorrectedConstant( time );
					if( tauB <= 0.0 || !DoubleUtilities.IsValid( tauB ) )
						return false;

					return true;
				}
			}

			/// <summary>
			/// Tau is the inverse of the DTBathToDTDt coefficient at the given time: 0.01 gives
			/// 100. Without channel data the result is 1000.0.
			/// </summary>
			public double GetTau( AbsTime time )
			{
				var channelData = owner.GetChannelData( indexCalorimeter );
				if( channelData == null )
					return 1000.0;

				var dynamics = channelData.temperatureDynamicsParameters;

				double dTBathToDtDt = dynamics.DTBathToDTDt.getCorrectedConstant( time );
				double tau = 1.0 / dTBathToDtDt;

				return tau;
			}

			public double Tau
			{
				get { return GetTau( AbsTime.Now ); }
			}

			/// <summary>
			/// This heatsink reports no regulator and refuses activation.
			/// </summary>
			public bool HasRegulator { get { return false; } }

			public bool ActivateRegulator()
			{
				return false;
			}

			#endregion
		}

		/** 
		 * Listens for events that influence the heater outputs. The events must
		 * be delegated since each event causes a bunch of others to be fired.
		*/      
		private class SettingsListener : ValueSubscriberAdapter
		{
			MultiCalorimeterSupervisorServer owner;

			internal SettingsListener( MultiCalorimeterSupervisorServer owner )
			{
				this.owner = owner;
			}

			/// <summary>
			/// Finds the changed setting by type and by reference among the channels' stored
			/// values: BooleanValue is compared with measSelectionValue, IntegerValue with
			/// measurementTypeValue and FloatValue with feedbackCounterPowerValue. The first match
			/// is handled alone and returns; a change matching none of them resends all settings.
			/// </summary>
			public override void valueChanged( Value value, ValueChange change, AbsTime time )
			{
				int numCalorimeters = owner.device.NumCalorimeters;

				if( value is BooleanValue )
				{
					for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
					{
						var channelData = owner.GetChannelData( indexCalorimeter );
						if( channelData != null && channelData.measSelectionValue == value )
						{
							owner.sendMeasurementSelection( indexCalorimeter );
							return ;
						}
					}
				}

				if( value is IntegerValue )
				{
					for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
					{
						var channelData = owner.GetChannelData( indexCalorimeter );
						if( channelData != null && channelData.measurementTypeValue == value )
						{
							owner.updateMeasurementType( indexCalorimeter );
							return ;
						}
					}
				}

				if( value is FloatValue )
				{
					for( int indexCalorimeter = 0; indexCalorimeter < numCalorimeters; indexCalorimeter++ )
					{
						var channelData = owner.GetChannelData( indexCalorimeter );
						if( channelData != null && channelData.feedbackCounterPowerValue == value )
						{
							owner.updateFeedbackCounterPower( indexCalorimeter );
							return ;
						}
					}
				}

				// Fallback for changes in the settings vector that belong to no channel's tracked
				// value.
				owner.sendSettings();
			}
		}

		#region AD and DA Params 

		private class TemperatureRetriever : TemperatureSource
		{
			private MultiCalorimeterSupervisorServer owner;
			
			/// <summary>
			/// Starts enabled; EnableTemperatureCorrection can switch off the correction instance.
			/// </summary>
			private bool enabled = true;
			
			internal TemperatureRetriever( MultiCalorimeterSupervisorServer owner ) 
			{
				this.owner = owner;
			}
			
			public bool Enabled
			{
				set { enabled = value; }
			}

			/// <summary>
			/// Reads the device's temperature at the given time; a disabled retriever or a missing
			/// reader gives NaN.
			/// </summary>
			public double getTemperature( AbsTime time )
			{
				if( !enabled )
					return Double.NaN;
				
				var reader = owner.device.temperatureReader;
				if( reader != null )
					return reader.readTemperature( time );
				
				return Double.NaN;
			}
		}


		private class HPManager : ISingleChannelMultimeterManager
		{
			readonly MultiCalorimeterSupervisorServer m_owner;
			readonly MultiMeterManager m_multimeterManager;
		
			internal HPManager( MultiCalorimeterSupervisorServer owner, MultiMeterManager multimeterManager )
			{
				m_owner = owner;
				m_multimeterManager = multimeterManager;
			}

			/// <summary>
			/// Wraps each allocated meter for the calibrator; a failed allocation passes null
			/// through.
			/// </summary>
			public SingleChannelMultimeter Allocate()
			{
				var alloc = m_multimeterManager.Allocate();
				if( alloc != null )
					return new HackHPMultimeterImpl(m_multimeterManager, alloc);
				else
					return null;
			}
		}

		/** Whenever the heater pulse ends, the pulse is stopped and
		* handleHeaterPulseCompleted() invoked. I.e. the maximal errors
		* is on the order of milliseconds').
		*/
		private class HeaterPulseCompleteReporter : StaticCalibrator.IHeaterPulseCompletedListener
		{
			private MultiCalorimeterSupervisorServer owner;
			private CalibrationHeater heater;
			private HeaterPulseCompletedListener completionListener;
			/// <summary>
			/// .NET Remoting sponsor that keeps a remote completion listener's lease alive until
			/// the pulse completes.
			/// </summary>
			private System.Runtime.Remoting.Lifetime.ClientSponsor clientSponsor;
			
			/// <summary>
			/// A sponsor is created only when a listener is given; otherwise completion is a no-op.
			/// </summary>
			internal HeaterPulseCompleteReporter( MultiCalorimeterSupervisorServer owner, CalibrationHeater heater, HeaterPulseCompletedListener completionListener )
			{
				this.owner = owner;
				this.heater = heater;
				this.completionListener = completionListener;

				if( completionListener != null )
				{
					this.clientSponsor = new System.Runtime.Remoting.Lifetime.ClientSponsor();
					this.clientSponsor.Register( completionListener );
				}
			}

			/// <summary>
			/// The listener field is cleared before the call, so a second completion does not
			/// notify again; the sponsor is released just before notifying.
			/// </summary>
			public void HeaterPulseComplete( double truePower, double trueDuration )
			{
				var eventArgs = new HeaterPulseCompletedEventArgs( truePower, trueDuration, heater );

				var heaterPulseCompletedListener = completionListener;
				completionListener = null;

				if( heaterPulseCompletedListener != null )
				{
					clientSponsor.Unregister( heaterPulseCompletedListener );
					heaterPulseCompletedListener.HeaterPulseCompleted( owner.device.DeviceImpl, eventArgs );
				}
			}
		}

		#endregion AD and DA Params 

		private class PressureADDataMonitor
		{
			readonly MultiCalorimeterSupervisorServer m_owner;

			/// <summary>
			/// Readers for the sensor's AD offset and voltage span in the pressure AD dataset.
			/// </summary>
			readonly FloatValueReader m_adOffsetReader;
			readonly FloatValueReader m_uSpanReader;

			internal PressureADDataMonitor( MultiCalorimeterSupervisorServer owner, DataSet pressureADData ) 
			{
				m_adOffsetReader = new FloatValueReader(pressureADData, "adOffset");
				m_uSpanReader = new FloatValueReader(pressureADData, "uSpan");
			}

			/// <summary>
			/// Unsigned 32-bit fraction: -2147483648 gives 0.5, 0 gives 0.0.
			/// </summary>
			internal static double ConvertIntADToAD( int intAD )
			{
				double ad = intAD / 4294967296.0;
				if( intAD < 0 )
					ad += 1.0;
				return ad;
			}

			/// <summary>
			/// Voltage = (fraction - offset) × span, e.g. (0.6 - 0.1) × 10 = 5.0; an unset offset
			/// or span gives NaN.
			/// </summary>
			internal double ConvertADToVoltage( double ad )
			{
				double? adOffset = m_adOffsetReader.Value;
				double? uSpan = m_uSpanReader.Value;
				if( adOffset == null || uSpan == null )
					return Double.NaN;

				// The span multiplies after the offset is removed, so the offset is in fraction
				// units.
				double uPressureSensor = ( ad - adOffset.Value ) * uSpan.Value;
				return uPressureSensor;
			}

			/// <summary>
			/// Combines the two steps for a raw code.
			/// </summary>
			internal double ConvertIntADToVoltage( int intAD )
			{
				double ad = ConvertIntADToAD( intAD );
				return ConvertADToVoltage( ad );
			}

		}
	
		/** Monitors a specific ampoule pressure.
		 */
		private class PressureDataMonitor
		{
			readonly MultiCalorimeterSupervisorServer m_owner;
			readonly int m_indexCalorimeter;

			/// <summary>
			/// Cached copies of hasSensor and the two voltages that define the pressure scale; they
			/// are refreshed whenever the dataset changes.
			/// </summary>
			bool m_hasSensor = false;
			double m_uZeroBar;
			double m_uOneBar;
			DataSet m_pressureData;

			/// <summary>
			/// Subscribes before the first load, so the cache is filled at construction and kept
			/// current afterwards.
			/// </summary>
			internal PressureDataMonitor( MultiCalorimeterSupervisorServer owner, int indexCalorimeter, DataSet pressureData )
			{
				m_owner = owner;
				m_indexCalorimeter = indexCalorimeter;
				m_pressureData = pressureData;
				m_pressureData.ValueChanged += m_pressureData_ValueChanged;

				UpdatePressureData();
			}
		
			private void UpdatePressureData()
			{
				m_hasSensor = m_pressureData.getRawBoolean( "hasSensor" );
				m_uZeroBar = m_pressureData.getRawFloat( "uZeroBar" );
				m_uOneBar = m_pressureData.getRawFloat( "uOneBar" );
			}

			internal bool HasSensor
			{
				get { return m_hasSensor; }
			}

			/// <summary>
			/// Linear interpolation between the two calibration voltages: uZeroBar 1.0, uOneBar 2.0
			/// and a reading of 1.5 give 0.5.
			/// </summary>
			internal double ConvertVoltageToPressure( double uPressureSensor )
			{
				double pressure = ( uPressureSensor - m_uZeroBar ) / ( m_uOneBar - m_uZeroBar );
				return pressure;                
			}

			/// <summary>
			/// Reloads all cached values on any change, but notifies the device only when hasSensor
			/// flips.
			/// </summary>
			private void m_pressureData_ValueChanged( object sender, ValueChangedEventArgs e )
			{
				bool oldHasSensor = m_hasSensor;

				UpdatePressureData();

				if( oldHasSensor != m_hasSensor )
				{
					m_owner.device.DeviceImpl.NotifyHasAmpoulePressureSensorChanged( m_indexCalorimeter );
				}
			}
		}
		/// <summary>
		/// Snapshot of AD constants evaluated at one time by getADConstants.
		/// </summary>
		internal struct AdConstants
		{
			internal double uToP;
			internal double adOffset;
		}
		/// <summary>
		/// Temperature-corrected AD constants of one calorimeter plus its detector flip; built in
		/// Init.
		/// </summary>
		internal class AdParameters
		{
			internal TemperatureCorrectedConstant uToPConstant;
			internal TemperatureCorrectedConstant offsetConstant;
			
			internal bool isABFlipped;

			internal TemperatureCorrectedConstant uToPAOverABConstant;
			internal TemperatureCorrectedConstant offsetAConstant;
			
			internal TemperatureCorrectedConstant offsetBConstant;
		}

		/// <summary>
		/// In-memory copy of the heat-flow gain and the two mode offsets. The setters in this class
		/// write both this copy and the dataset to keep them in step.
		/// </summary>
		private class LinTransformData
		{
			internal double heatflowGain;
			internal double unregulatedHeatflowOffset;
			internal double feedbackHeatflowOffset;

			/// <summary>
			/// Loaded once from the linTransformData dataset when Initialize runs.
			/// </summary>
			internal LinTransformData( DataSet data )
			{
				this.heatflowGain                 = data.getRawFloat("gain");
				this.unregulatedHeatflowOffset  = data.getRawFloat("unregulated.offset");
				this.feedbackHeatflowOffset    = data.getRawFloat("feedback.offset");
			}
		}

		/// <summary>
		/// One heater side: temperature-corrected DA span and resistance, plus a plain gain.
		/// </summary>
		private class SingleHeaterData
		{
			internal TemperatureCorrectedConstant daSpanConstant;
			internal TemperatureCorrectedConstant resistanceConstant;

			internal double gain;
		}

		/// <summary>
		/// Heater parameters for both sides and the heater flip that decides which side is the
		/// reference.
		/// </summary>
		private class DaParameters
		{
			internal bool isABFlipped;

			internal SingleHeaterData A = new SingleHeaterData();
			internal SingleHeaterData B = new SingleHeaterData();
		}

		/// <summary>
		/// Evaluated resistance and DA span of one heater side at one time.
		/// </summary>
		internal struct SingleDAConstants
		{
			internal double resistance;
			internal double daSpan;

			internal SingleDAConstants( double resistance, double daSpan ) 
			{
				this.resistance = resistance;
				this.daSpan = daSpan;
			}
		}

		internal struct DAConstants
		{
			internal SingleDAConstants A;
			internal SingleDAConstants B;

			internal DAConstants( SingleDAConstants A, SingleDAConstants B ) 
			{
				this.A = A;
				this.B = B;
			}
		}

		/// <summary>
		/// Queue slot for one heater side's DA code. output stays -1 until a first code is queued;
		/// pending marks a code not yet sent and notify asks for an OutputPowerSet report on
		/// sending.
		/// </summary>
		internal class PendingSingleHeaterOutput
		{
			internal bool pending;
			internal bool notify;
			internal int output = -1;
		}

		/// <summary>
		/// Pending codes for both heater sides of a channel.
		/// </summary>
		internal class PendingHeaterOutput
		{
			internal PendingSingleHeaterOutput A = new PendingSingleHeaterOutput();
			internal PendingSingleHeaterOutput B = new PendingSingleHeaterOutput();
		}

		/// <summary>
		/// Per-calorimeter runtime state: DA and dynamics parameters, the calibrator, bound setting
		/// values, the regulator, the heatsink registration, the signal filters and queued heater
		/// outputs.
		/// </summary>
		private class ChannelData
		{
			internal DaParameters daParameters;
			internal TemperatureDynamicsParameters temperatureDynamicsParameters;

			/// <summary>
			/// At most one calibrator per channel; the Start methods stop the previous one before
			/// replacing it.
			/// </summary>
			internal ICalibrator calibrator;

			internal IntegerValue measSelectionValue;
			internal FloatValue feedbackCounterPowerValue;
			internal IntegerValue measurementTypeValue;

			/// <summary>
			/// Cached enum, refreshed from measurementTypeValue by updateMeasurementType.
			/// </summary>
			internal MultiMeasurementType measurementType;
			
			internal HeatflowCalculator heatflowCalculator;
			internal AmpouleTemperatureEstimator ampouleTemperatureEstimator;

			internal Regulator regulator;

			internal Heatsink heatsink;

			internal IHeatsinkSetListener heatsinkSetListener;
			internal IHeatsinkListener heatsinkListener;

			
			/// <summary>
			/// Filters are created with default time constants and changed later by Initialize,
			/// setFilter and SetDynamicCorrectionFilter.
			/// </summary>
			internal GaltaVan.LabAssistant.Util.Filter.RCFilter heatflowFilter = new GaltaVan.LabAssistant.Util.Filter.RCFilter( DefaultHeatFlowFilterTimeConstant );
			
			/// <summary>
			/// Its constants are replaced from the dataset by UpdateDynamicModel, and
			/// UpdateDynamicModel's cast relies on the RCDifferentiator created here.
			/// </summary>
			internal DynamicCorrector dynamicCorrector = new DynamicCorrector( new RCDifferentiator( 2.0 ), 70.0, 0.0 );
			internal GaltaVan.LabAssistant.Util.Filter.RCFilter dynCorrFilter = new GaltaVan.LabAssistant.Util.Filter.RCFilter( DefaultDynCorrFilterTimeConstant );

			/// <summary>
			/// Filled by setPendingHeaterIntegerOutput and drained by transmitPendingHeaterOutputs.
			/// </summary>
			internal PendingHeaterOutput pendingHeaterOutput = new PendingHeaterOutput();
		}
		
		/// <summary>
		/// AD-side data of one calorimeter: the AD parameters from Init, and AD data and transform
		/// from Initialize. The pressure monitors are null where no hardware data existed.
		/// </summary>
		private class ADAndPhysicalCalorimeterData
		{
			internal AdParameters adParameters;
			internal MultiCalorimeterAdData adData;			
			internal LinTransformData linTransformData;

			internal PressureADDataMonitor pressureADDataMonitor;
			internal PressureDataMonitor pressureDataMonitor;
		}
	}
}
