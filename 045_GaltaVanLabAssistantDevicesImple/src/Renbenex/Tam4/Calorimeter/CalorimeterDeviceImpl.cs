/*
 * Exposes one calorimeter to the rest of the server as a device object, and almost all of its work
 * is passed on to a CalorimeterServerDevice. Nearly every public member first calls one of the
 * base class's Demand* checks, then forwards to the server device's SupervisorServer or to its
 * calorimeter or supervisor RPC channels. Device information, calibration state and measuring
 * ranges are worked out here from paths in the CalData tree. Internal Report* methods let the
 * server side raise the base class's change notifications through this object. The
 * greenfront-panel LED state is the only value held in this class besides the server device
 * reference.
 */
using System;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.Diagnostics;
using GaltaVan.Diagnostics.Collections;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using TAM4CalorimeterMeasurementType = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.TAM3CalorimeterMeasurementType;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Hands the base class the server device and its calibration data tree, so CalData in this
	/// class refers to the server device's CalData.
	/// </summary>
	public class CalorimeterDeviceImpl : TAM4CalorimeterDevice
	{
		/// <summary>
		/// Set once in the constructor; every command, RPC call and supervisor query in this class
		/// goes through this reference.
		/// </summary>
		private CalorimeterServerDevice serverDevice;

		/// <summary>
		/// serverDevice.CalData is read in the base-constructor call, before the field is assigned,
		/// so a null argument fails there.
		/// </summary>
		public CalorimeterDeviceImpl( CalorimeterServerDevice serverDevice )
			: base( serverDevice, serverDevice.CalData )
		{
			this.serverDevice = serverDevice;
		}

		protected CalorimeterServerDevice ServerDevice
		{
			get
			{
				return serverDevice;
			}
		}

		/// <summary>
		/// Resolves the user of the current session through the user manager; with no access token
		/// it yields UserId.Empty instead of throwing. CalculateAndDefineGain uses it to pass the
		/// user on with the new gain.
		/// </summary>
		internal static UserId IdCurrentUser
		{
			get
			{
				AccessToken access = UserManagerProxy.Current.GetAccessToken( SessionTracker.CurrentSession );
				if ( access == null )
					return UserId.Empty;
				return access.UserId;
			}
		}

		/// <summary>
		/// Marking calibration data as modified is left to the supervisor, which flags that the
		/// calibrated constants changed.
		/// </summary>
		protected override void FlagCalibrationDataModified()
		{
			serverDevice.SupervisorServer.FlagCalibratedConstantsChanged();
		}

		public override Device[] GetContainerDevices()
		{
			return ServerSideDevice.GetContainerDevices( ServerDevice );
		}

		/// <summary>
		/// The internal Report* methods are entry points for server-side code; each forwards to the
		/// matching base-class notifier.
		/// </summary>
		internal void ReportNameChanged( string name, string shortName )
		{
			OnNameChanged( name, shortName );
		}

		/// <summary>
		/// Logs the type names of the current container devices at debug level, then raises the
		/// container-set notification. Names are joined with no separator and null entries add
		/// nothing; for two devices of types X and Y the message is "ReportContainerDevicesChanged(
		/// {XY } )".
		/// </summary>
		internal void ReportContainerDevicesChanged()
		{
			Device[] containerDevices = this.GetContainerDevices();
			string msg = "ReportContainerDevicesChanged( {";
			for ( int ix = 0; ix < containerDevices.Length; ix++ )
			{
				if ( containerDevices[ ix ] == null )
					msg = msg??"";
				else
					msg += ( containerDevices[ ix ] ).GetType().ToString();
			}
			msg += " } )";
			serverDevice.AdvancedLogger.Debug( msg );
			// The notification is raised after the debug line is written, whatever the array held.
			OnContainerDeviceSetChanged();
		}

		/// <summary>
		/// Reads persistentData.publicData.&lt;key&gt;, clones it and adds the clone to dst under
		/// the same key, so the info set gets a Clone result and not the stored object. The cast
		/// throws if the value at that path is not a DataSet.
		/// </summary>
		private void CopyPersistent( DataSet dst, string key, string localizedName )
		{
			DataSet source = (DataSet)(CalData.getValue( "persistentData.publicData." + key ).Clone());
			dst.addValue( source, key, localizedName );
		}


		/// <summary>
		/// Needs view permission. It builds a DataSet tagged with a heritage chain and fills it
		/// from device properties and from the persistent public calibration data, then wraps it in
		/// a SerializableValue.
		/// </summary>
		public override SerializableValue GetDeviceInformation()
		{
			DemandViewDevice();
			DataSet info = new DataSet();
			info.Heritage = new Heritage( "TAM4NanoCalorimeterInfo:TAM4CalorimeterInfo:RenbenexTAM4DeviceInfo:DeviceInfo" );
			info.setString( "idDevice", "Device id", IdDevice );
			info.SetIntEx( "sn", "Unit s/n", ServerDevice.UnitSN );
			// The PROM version is written in lowercase hex; a version of 258 is stored as "102".
			// RPCVersion and Slot each make their own getExtensiveRPCInfo call, so this method
			// queries the device twice.
			info.setString( "promVer", "PROM version", RPCVersion.ToString( "x" ) );
			info.setInteger( "slot", "Slot", Slot );

			AcoId uid = GetDeviceAcoId( null );
			info.setString( "acoId", uid.ToGuid().ToString() );

			// publicData is resolved once for the scalar reads below, while each CopyPersistent
			// call resolves its own path again.
			DataSet publicData = CalData.getDataSet( "persistentData.publicData" );

			info.setInteger( "calorimeterType", "Calorimeter type", (int)CalorimeterType );
			info.SetIntEx( "ampoulePeltierType", "Ampoule peltier type", publicData.GetIntEx( "ampoulePeltierType" ) );
			info.setInteger( "measurementType", "Measurement type", (int)MeasurementType );
			// counter power
			info.setFloat( "counterPower", "Counter power", publicData.GetFloat( "heaterData.counterPower" ) );

			// peltier regulator
			info.setBoolean( "peltierRegulatorEnabled", "Active heatsink control enabled", PeltierRegulatorEnabled );
			// Enum properties are stored as plain integers, so readers must cast them back.
			info.setInteger( "peltierMethod", "Active heatsink control method", (int)PeltierMethod );
			info.setInteger( "peltierMode", "Active heatsink control mode", (int)PeltierMode );

			// Heater persistent
			DataSet heaterData = info.addDataSet( "heaterData", "Heater data" );
			// Heater settings are read from publicData.heaterData and written into a new
			// heaterData sub-dataset of the info set.
			heaterData.SetIntEx( "gainMode", "Heater gain mode", publicData.GetIntEx( "heaterData.gainMode" ) );
			heaterData.setFloat( "fixGain", "Fix gain", publicData.GetFloat( "heaterData.fixGain" ) );
			heaterData.SetIntEx( "regulationHeater", "Regulation heater", publicData.GetIntEx( "heaterData.regulationHeater" ) );
			heaterData.SetIntEx( "counterHeater", "Counter heater", publicData.GetIntEx( "heaterData.counterHeater" ) );
			// The value read from heaterData.calibrationHeater is written under the key
			// calibrationHeaterHeater; readers of the info set must use that key.
			heaterData.SetIntEx( "calibrationHeaterHeater", "Calibration heater", publicData.GetIntEx( "heaterData.calibrationHeater" ) );

			// Linear persistent
			CopyPersistent( info, "linTransformData", "Linear transformation" );
			// Dynamic corrections.
			CopyPersistent( info, "dynamicCorrection", "Dynamic correction" );
			// Filter persistent
			CopyPersistent( info, "feedbackDynamicCorrection", "Feedback dynamic correction" );
			// Each copied block keeps the key it has in publicData, and the blocks are added in
			// the order of these calls.
			CopyPersistent( info, "filterData", "Filter data" );
			// AD constants persistent
			CopyPersistent( info, "adCoefficients", "AD Data" );
			CopyPersistent( info, "pressureSensor", "Calorimeter pressure sensor" );
			CopyPersistent( info, "ampoulePressureSensor", "Ampoule pressure sensor" );
			return new SerializableValue( info, false );
		}

		/// <summary>
		/// Runs six independent checks. Each pass sets someCalibrated and each fail clears
		/// allCalibrated. All six passing gives Calibrated, at least one gives PartiallyCalibrated,
		/// none gives NotCalibrated. For example, an empty temperature vector with the other five
		/// passing gives PartiallyCalibrated.
		/// </summary>
		public override CalibrationState CalibrationState
		{
			get
			{
				bool someCalibrated = false;
				bool allCalibrated = true;
				// The temperature calibration counts as present when its vector holds at least one
				// entry.
				VectorValue tempCurve = CalData.getVector( "persistentData.privateData.temperatureCalibrationVector" );
				if ( tempCurve.Count > 0 )
					someCalibrated = true;
				else
					allCalibrated = false;
				// IsCalibrated comes from the base class; some calls also pass a key and a number,
				// others pass only the dataset.
				if ( IsCalibrated( CalData.getDataSet( "persistentData.publicData.heaterAdData" ), "A.rRef", 50 ) )
					someCalibrated = true;
				else
					allCalibrated = false;
				if ( IsCalibrated( CalData.getDataSet( "persistentData.publicData.adCoefficients" ) ) )
					someCalibrated = true;
				else
					allCalibrated = false;
				if ( IsCalibrated( CalData.getDataSet( "persistentData.publicData.adCoefficients.loGainData" ) ) )
					someCalibrated = true;
				else
					allCalibrated = false;
				if ( IsCalibrated( CalData.getDataSet( "persistentData.publicData.heaterData.A" ), "resistance", 50 ) )
					someCalibrated = true;
				else
					allCalibrated = false;
				if ( IsCalibrated( CalData.getDataSet( "persistentData.publicData.heaterData.B" ), "resistance", 50 ) )
					someCalibrated = true;
				else
					allCalibrated = false;
				// allCalibrated is tested first, because someCalibrated is also true whenever
				// every check passed.
				if ( allCalibrated )
					return CalibrationState.Calibrated;
				if ( someCalibrated )
					return CalibrationState.PartiallyCalibrated;
				return CalibrationState.NotCalibrated;
			}
		}

		/// <summary>
		/// Changing the measurement type needs advanced-settings permission, not ordinary settings
		/// permission.
		/// </summary>
		public override void SetMeasurementType( TAM4CalorimeterMeasurementType measurementType )
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.SetMeasurementType( measurementType );
		}

		/// <summary>
		/// Last value requested through the setter. It starts false and is never read back from the
		/// hardware.
		/// </summary>
		private bool lastGreenFrontpanelState;

		/// <summary>
		/// The getter returns the cached value with no permission check and no RPC call.
		/// </summary>
		public override bool GreenFrontpanelLedLit
		{
			get
			{
				return lastGreenFrontpanelState;
			}
			set
			{
				DemandViewDevice();
				// The RPC is sent only when the value changes. The cache is updated before the
				// call, so if the call throws, the cache already holds the new value and setting
				// the same value again sends nothing.
				if ( value != lastGreenFrontpanelState )
				{
					lastGreenFrontpanelState = value;
					// Any exception from the LED call is swallowed, so the caller never learns
					// whether the LED changed.
					try
					{
						serverDevice.calorimeterRPC.SetGreenFrontpanelLed( value );
					}
					catch ( Exception ) // suppress exceptions at this level
					{}
				}
			}
		}

		/// <summary>
		/// Needs settings permission; the supervisor does the actual bracing for the given
		/// approximate duration.
		/// </summary>
		public override void BraceForPeak( double approxDuration )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.BraceForPeak( approxDuration );
		}

		public override void StartHeaterPulse( HeaterId heater, double power, DoubleEx duration, bool brace, HeaterPulseCompletedListener completionListener )
		{
			DemandChangeSettings();
			// Only a valid duration is checked. A valid 0 or -5 throws ArgumentException, while an
			// invalid DoubleEx is passed through to the supervisor.
			if ( duration.Valid && duration.Value <= 0 )
				throw new ArgumentException( "duration must be positive" );
			serverDevice.SupervisorServer.StartHeaterPulse( heater, power, duration, brace, completionListener );
		}

		/// <summary>
		/// Aborting a heater pulse is carried out by the supervisor's abortStaticCalibration.
		/// </summary>
		public override void AbortHeaterPulse()
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.abortStaticCalibration();
		}

		/// <summary>
		/// Maps the heater id to the supervisor's heater index, then asks for the output that power
		/// would produce at that index, with the extra flag false.
		/// </summary>
		public override DoubleEx PredictHeaterPulseOutput( HeaterId idHeater, double power )
		{
			DemandViewDevice();
			int indexHeater = serverDevice.SupervisorServer.HeaterIdToIndex( idHeater );
			return serverDevice.SupervisorServer.CalculateWouldBeOutput( indexHeater, power, false );
		}

		/// <summary>
		/// Unlike PredictHeaterPulseOutput, this takes a heater index directly, with no id mapping.
		/// </summary>
		public override DoubleEx GetActualHeaterOutput( int indexHeater )
		{
			DemandViewDevice();
			return serverDevice.SupervisorServer.GetActualHeaterOutput( indexHeater );
		}

		/// <summary>
		/// Reading needs view permission and writing needs settings permission; the value lives
		/// only in the supervisor.
		/// </summary>
		public override bool GainSelectorEnabled
		{
			get
			{
				DemandViewDevice();
				return serverDevice.SupervisorServer.GainSelectorEnabled;
			}
			set
			{
				DemandChangeSettings();
				serverDevice.SupervisorServer.GainSelectorEnabled = value;
			}
		}

		public override void ResetInitialShortCircuit()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.ResetInitialShortCircuit();
		}

		/// <summary>
		/// A tweak needs ordinary settings permission and a full calibration needs advanced
		/// permission. The supervisor call always gets true as its third argument.
		/// </summary>
		public override void StartGainCalibration( bool tweak, bool pulse )
		{
			if ( tweak )
				DemandChangeSettings();
			else
				DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.StartGainCalibration( tweak, pulse, true );
		}

		public override void AbortGainCalibration()
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.stopGainCalibration();
		}

		public override DoubleEx GetRemainingDurationCalibration()
		{
			DemandViewDevice();
			return serverDevice.SupervisorServer.GetRemainingDurationCalibration();
		}

		public override void SampleAndAddSteadyState()
		{
			DemandChangeAdvancedSettings();
			AbsTime now = AbsTime.Now;
			AbsTime from = AbsTime.FromDouble( now.ToDouble() - 600 );
			CalibrationLog log = new CalibrationDiagnosticLog( ServerDevice.AdvancedLogger );
			serverDevice.SupervisorServer.SampleAndAddSteadyState( from, now, log );
		}

		/// <summary>
		/// Only the UOffset and ADOffset constants have point lists; any other value throws
		/// ArgumentException.
		/// </summary>
		public override TemperatureCalibrationPoint[] GetCalibrationPoints( SteadyStateConstant constant )
		{
			DemandViewAdvancedSettings();
			switch ( constant )
			{
				case SteadyStateConstant.UOffset:
					return serverDevice.SupervisorServer.GetUHeatsinkOffsetCalibrationPoints();
				case SteadyStateConstant.ADOffset:
					return serverDevice.SupervisorServer.GetADOffsetCalibrationPoints();
				default:
					throw new ArgumentException( "Illegal SteadyStateConstant" );
			}
		}

		/// <summary>
		/// Unlike GetCalibrationPoints, an unknown constant is ignored here and nothing is removed.
		/// </summary>
		public override void RemoveCalibrationPoint( SteadyStateConstant constant, TemperatureCalibrationPoint pt )
		{
			DemandChangeAdvancedSettings();
			switch ( constant )
			{
				case SteadyStateConstant.UOffset:
					serverDevice.SupervisorServer.RemoveUHeatsinkOffsetCalibrationPoint( pt );
					break;
				case SteadyStateConstant.ADOffset:
					serverDevice.SupervisorServer.RemoveADOffsetCalibrationPoint( pt );
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// This property and GainCalibrationSampleDuration return static calibrator settings with
		/// no permission check.
		/// </summary>
		public override double GainCalibrationTimeBeforeSample
		{
			get
			{
				return UtoPCalibrator.TimeBeforeSample;
			}
		}

		public override double GainCalibrationSampleDuration
		{
			get
			{
				return UtoPCalibrator.SampleDuration;
			}
		}

		public override double GainCalibrationOutputPower
		{
			get
			{
				// Macro calorimeters get the calibrator's macro output power. If reading
				// CalorimeterType throws a DataSetException, the error is reported through
				// Unexpected.exception and the general default is returned.
				try
				{
					// macro calorimeters use a reduced default power level.
				if ( CalorimeterType == CalorimeterType.MacroCalorimeter )
					return UtoPCalibrator.DefaultOutputPowerMacroCal;
				}
				catch ( DataSetException e )
				{
					Unexpected.exception( e );
				}
				return UtoPCalibrator.DefaultOutputPower;
			}
		}

		/// <summary>
		/// Follows the same pattern as GainCalibrationOutputPower: a macro value for macro
		/// calorimeters, otherwise the default, which is also used when the type cannot be read.
		/// </summary>
		public override double GainCalibrationIntegralPulseDuration
		{
			get
			{
				try
				{
					if ( CalorimeterType == CalorimeterType.MacroCalorimeter )
						return IntegralUtoPCalibrator.DefaultPulseDurationMacroCal;
				}
				catch ( DataSetException e )
				{
					Unexpected.exception( e );
				}
				return IntegralUtoPCalibrator.DefaultPulseDuration;
			}
		}

		/// <summary>
		/// Takes the pulse power from the integral calibrator, using the same macro-or-default
		/// choice and DataSetException fallback.
		/// </summary>
		public override double GainCalibrationIntegralPulsePower
		{
			get
			{
				try
				{
					if ( CalorimeterType == CalorimeterType.MacroCalorimeter )
						return IntegralUtoPCalibrator.DefaultOutputPowerMacroCal;
				}
				catch ( DataSetException e )
				{
					Unexpected.exception( e );
				}
				return IntegralUtoPCalibrator.DefaultOutputPower;
			}
		}

		/// <summary>
		/// Takes the trailing integral duration from the integral calibrator, with the same
		/// macro-or-default choice.
		/// </summary>
		public override double GainCalibrationIntegralTrailDuration
		{
			get
			{
				try
				{
					if ( CalorimeterType == CalorimeterType.MacroCalorimeter )
						return IntegralUtoPCalibrator.DefaultIntegralDurationMacroCal;
				}
				catch ( DataSetException e )
				{
					Unexpected.exception( e );
				}
				return IntegralUtoPCalibrator.DefaultIntegralDuration;
			}
		}

		/// <summary>
		/// timeConstantsOnly is passed unchanged to the supervisor's raw dynamics calibration.
		/// </summary>
		public override void StartRawDynamicsCalibration( bool timeConstantsOnly )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.startRawDynamicsCalibration( timeConstantsOnly );
		}

		public override void AbortRawDynamicsCalibration()
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.stopRawDynamicsCalibration();
		}

		/// <summary>
		/// Passes the three reference resistances to the supervisor, with null as the supervisor's
		/// first argument.
		/// </summary>
		public override void StartHeaterADCalibration( double refResA, double refResB, double refResX )
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.StartHeaterADCalibration( null, refResA, refResB, refResX );
		}

		public override void AbortHeaterADCalibration()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.AbortHeaterADCalibration();
		}

		internal void ReportHeaterGainModeChanged()
		{
			OnHeaterGainModeChanged();
		}

		/// <summary>
		/// Both reading and writing the heater gain mode need advanced-settings permission.
		/// Gain-mode changes are reported back through ReportHeaterGainModeChanged.
		/// </summary>
		public override HeaterGainMode HeaterGainMode
		{
			get
			{
				DemandViewAdvancedSettings();
				return serverDevice.SupervisorServer.HeaterGainMode;
			}
			set
			{
				DemandChangeAdvancedSettings();
				serverDevice.SupervisorServer.HeaterGainMode = value;
			}
		}

		/// <summary>
		/// The fixed heater gain has the same advanced view and change permissions as the gain
		/// mode.
		/// </summary>
		public override double HeaterFixGain
		{
			get
			{
				DemandViewAdvancedSettings();
				return serverDevice.SupervisorServer.HeaterFixGain;
			}
			set
			{
				DemandChangeAdvancedSettings();
				serverDevice.SupervisorServer.HeaterFixGain = value;
			}
		}

		/// <summary>
		/// Starts and stops of the heater and gain-ratio calibrations all need advanced-settings
		/// permission.
		/// </summary>
		public override void StartHeaterCalibration()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.startHeaterCalibration();
		}

		public override void AbortHeaterCalibration()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.stopHeaterCalibration();
		}

		public override void StartGainRatioCalibration()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.startGainRatioCalibration();
		}

		public override void AbortGainRatioCalibration()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.stopGainRatioCalibration();
		}

		/// <summary>
		/// Upload and download results from the flash memory are reported back through these two
		/// methods with a success flag and a message.
		/// </summary>
		internal void ReportUploadedCalibrationDataToFlash( bool succeeded, string message )
		{
			OnUploadedCalibrationDataToFlash( succeeded, message );
		}

		internal void ReportDownloadedCalibrationDataFromFlash( bool succeeded, string message )
		{
			OnDownloadedCalibrationDataFromFlash( succeeded, message );
		}

		/// <summary>
		/// Reading flash info needs advanced change permission, not view permission. This applies
		/// to PeekFlashInfo too.
		/// </summary>
		public override FlashInfo GetFlashInfo( bool allowIgnore )
		{
			DemandChangeAdvancedSettings();
			return serverDevice.SupervisorServer.GetFlashInfo( allowIgnore );
		}

		public override FlashInfo PeekFlashInfo( bool allowIgnore )
		{
			DemandChangeAdvancedSettings();
			return serverDevice.SupervisorServer.PeekFlashInfo( allowIgnore );
		}

		public override void FlagIgnoreFlash()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.FlagIgnoreFlash();
		}

		/// <summary>
		/// Both string forms come from the supervisor's FlashManager; the second is the form the
		/// flash content would take.
		/// </summary>
		public override string GetFlashStringRep()
		{
			DemandChangeAdvancedSettings();
			return serverDevice.SupervisorServer.FlashManager.GetFlashStringRep();
		}

		public override string GetWouldBeFlashStringRep()
		{
			DemandChangeAdvancedSettings();
			return serverDevice.SupervisorServer.FlashManager.GetWouldBeFlashStringRep();
		}

		/// <summary>
		/// Upload and download are handed to the supervisor; their outcome comes back later through
		/// the Report*Flash methods.
		/// </summary>
		public override void UploadCalibrationDataToFlash()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.UploadCalibrationDataToFlash();
		}

		public override void DownloadCalibrationDataFromFlash()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.DownloadCalibrationDataFromFlash();
		}

		/// <summary>
		/// relative is passed unchanged to the supervisor; offset changes are reported back through
		/// ReportOffsetSet.
		/// </summary>
		public override void SetOffset( double offset, bool relative )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.setOffset( offset, relative );
		}

		public override void CalculateAndSetOffset( AbsTime from, AbsTime to )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.CalculateAndSetOffset( from, to );
		}

		/// <summary>
		/// Defines the gain from a measured signal and its known output; unlike
		/// CalculateAndDefineGain, it passes no user.
		/// </summary>
		public override void DefineGain( double measuredSignal, double output )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.defineGain( measuredSignal, output );
		}

		/// <summary>
		/// The current user is read before the call so the supervisor can record who defined the
		/// gain from the time window.
		/// </summary>
		public override void CalculateAndDefineGain( AbsTime from, AbsTime to, double output )
		{
			DemandChangeSettings();
			UserId userId = IdCurrentUser;
			serverDevice.SupervisorServer.CalculateAndDefineGain( from, to, output, userId );
		}

		public override DoubleEx GetCurrentHeaterOutput()
		{
			DemandViewDevice();
			return serverDevice.SupervisorServer.GetCurrentHeaterOutput();
		}

		/// <summary>
		/// Takes the sum and the product of two time constants; constants of 100 and 20 are passed
		/// as 120 and 2000.
		/// </summary>
		public override void SetDynamicModel( double tau1PlusTau2, double tau1MulTau2 )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.setDynamicModel( tau1PlusTau2, tau1MulTau2 );
		}

		public override void SetFeedbackDynCorrTimeConstants( double timeConstant )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.setFeedbackDynCorrTimeConstants( timeConstant );
		}

		/// <summary>
		/// Reading needs view permission and writing needs settings permission, like the other
		/// filter settings.
		/// </summary>
		public override double RawDynamicCorrectorDifferentiatorTimeconstant
		{
			get
			{
				DemandViewDevice();
				return serverDevice.SupervisorServer.RawDynamicCorrectorDifferentiatorTimeconstant;
			}
			set
			{
				DemandChangeSettings();
				serverDevice.SupervisorServer.RawDynamicCorrectorDifferentiatorTimeconstant = value;
			}
		}

		/// <summary>
		/// The three filter time constants are set together in one supervisor call.
		/// </summary>
		public override void SetFilters( double rawTimeConstant, double rawCorrTimeConstant, double feedbackTimeConstant )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.SetFilters( rawTimeConstant, rawCorrTimeConstant, feedbackTimeConstant );
		}

		/// <summary>
		/// BeginFitFeedbackBaseline opens a fit that EndFitFeedbackBaseline later closes and
		/// returns, using the chosen method and flags.
		/// </summary>
		public override void BeginFitFeedbackBaseline()
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.BeginFitFeedbackBaseline();
		}

		public override FeedbackBaseline EndFitFeedbackBaseline( FeedbackBaselineFitMethod method, bool zeroPMeasured, bool modelHeatsink )
		{
			DemandChangeSettings();
			return serverDevice.SupervisorServer.EndFitFeedbackBaseline( method, zeroPMeasured, modelHeatsink );
		}

		/// <summary>
		/// The baseline passed in is typically one returned by EndFitFeedbackBaseline.
		/// </summary>
		public override void SetFeedbackAgitation( double agitation, FeedbackBaseline baseline )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.SetFeedbackAgitation( agitation, baseline );
		}

		public override void SetFeedbackBaseline( FeedbackBaseline baseline )
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.SetFeedbackBaseline( baseline );
		}

		internal void ReportPeltierRegulatorEnabledChanged()
		{
			OnPeltierRegulatorEnabledChanged();
		}

		/// <summary>
		/// The property is read-only; it changes through Activate and Deactivate, which drive the
		/// supervisor's heatsink regulator.
		/// </summary>
		public override bool PeltierRegulatorEnabled
		{
			get
			{
				DemandViewDevice();
				return serverDevice.SupervisorServer.PeltierRegulatorEnabled;
			}
		}

		public override void ActivatePeltierRegulator()
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.ActivateHeatsinkRegulator();
		}

		public override void DeactivatePeltierRegulator()
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.DeactivateHeatsinkRegulator();
		}


		/// <summary>
		/// Raises the metaPeltierRegulatorEnabledChanged event with this object as sender and
		/// EventArgs.Empty.
		/// </summary>
		internal void ReportMetaPeltierRegulatorEnabledChanged()
		{
			metaPeltierRegulatorEnabledChanged.Invoke( this, EventArgs.Empty );
		}

		/// <summary>
		/// The meta regulator needs advanced permissions to read and to write, unlike
		/// PeltierRegulatorEnabled, which needs only view permission.
		/// </summary>
		public override bool MetaPeltierRegulatorEnabled
		{
			get
			{
				DemandViewAdvancedSettings();
				return serverDevice.SupervisorServer.MetaPeltierRegulatorEnabled;
			}
			set
			{
				DemandChangeAdvancedSettings();
				serverDevice.SupervisorServer.MetaPeltierRegulatorEnabled = value;
			}
		}

		public override void ActivateMetaPeltierRegulator()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.ActivateMetaPeltierRegulator();
		}

		public override void DeactivateMetaPeltierRegulator()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.DeactivateMetaPeltierRegulator();
		}

		/// <summary>
		/// The default model and both Dbg calls act on the supervisor's MetaPeltierRegulator3
		/// object directly.
		/// </summary>
		public override void SetMetaPeltierDefaultModel( HeatsinkRegulationDynamicsParameters dynModel )
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.MetaPeltierRegulator3.SetDefaultParameters( dynModel );
		}

		public override void DbgTrustMetaPeltierParameters()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.MetaPeltierRegulator3.TrustParameters();
		}

		public override void DbgConcludeMetaPeltierRegulation()
		{
			DemandChangeAdvancedSettings();
			serverDevice.SupervisorServer.MetaPeltierRegulator3.HackBeDoneWithIt();
		}

		/// <summary>
		/// Serializes a value into a string under the root name "root". A null value gives null.
		/// The value is locked with argument 3 only while it is written, and the lock is released
		/// before the string is built.
		/// </summary>
		private string ValueToString( Value val )
		{
			if ( val == null )
				return null;
			StringDatasetOutputStream sbuf = new StringDatasetOutputStream();
			using ( val.Lock( 3 ) )
			{
				val.write( sbuf, PlainWriteContext.WriteContext, "root", null );
			}
			return sbuf.ToString();
		}

		/// <summary>
		/// Returns the stored temperature calibration vector as text, in the form produced by
		/// ValueToString.
		/// </summary>
		public override string GetTemperatureCalibrationDataString()
		{
			DemandViewAdvancedSettings();
			VectorValue tempCurve = serverDevice.CalData.getVector( "persistentData.privateData.temperatureCalibrationVector" );
			return ValueToString( tempCurve );
		}

		/// <summary>
		/// Heater indexes 0 and 1 become heaters A and B. A single "now" is used for every
		/// corrected constant, so all four values refer to the same instant.
		/// </summary>
		public override CalorimeterHeaterData GetCurrentHeaterData()
		{
			DemandViewAdvancedSettings();
			CalorimeterSupervisorServer.HeaterParameters heaterParametersA = serverDevice.SupervisorServer.GetHeaterParameters( 0 );
			CalorimeterSupervisorServer.HeaterParameters heaterParametersB = serverDevice.SupervisorServer.GetHeaterParameters( 1 );
			AbsTime now = AbsTime.Now;
			CalorimeterSingleHeaterData heaterDataA = new CalorimeterSingleHeaterData( 
				heaterParametersA.resistance.getCorrectedConstant( now ), 
				heaterParametersA.currentReference.getCorrectedConstant( now ) );
			CalorimeterSingleHeaterData heaterDataB = new CalorimeterSingleHeaterData( 
				heaterParametersB.resistance.getCorrectedConstant( now ), 
				heaterParametersB.currentReference.getCorrectedConstant( now ) );
			return new CalorimeterHeaterData( heaterDataA, heaterDataB );
		}

		/// <summary>
		/// Returns the AD constants that apply at the current time, not the stored uncorrected
		/// values.
		/// </summary>
		public override CalorimeterADData GetCurrentADData()
		{
			DemandViewAdvancedSettings();
			CalorimeterSupervisorServer.AdConstants adConstants = serverDevice.SupervisorServer.getADConstants( AbsTime.Now );
			return new CalorimeterADData( adConstants.uToP, adConstants.adOffset );
		}

		/// <summary>
		/// High gain always returns 10000; low gain reads the stored gain from
		/// adCoefficients.loGainData, so a missing entry shows up here.
		/// </summary>
		private double GetHardwareGain( bool hiGain )
		{
			if ( hiGain )
				return 10000;

			DataSet ds = CalData.getDataSet( "persistentData.publicData.adCoefficients.loGainData" );
			double csgain = ds.getRawFloat( "gain" );

			return csgain;
		}

		/// <summary>
		/// range = hwFS / hwGain * UToP * linear gain, returned as its absolute value, so it is
		/// never null or negative. With high gain, UToP 2 and linear gain -1, this gives 2.5 /
		/// 10000 * 2 * -1 = -0.0005, returned as 0.0005.
		/// </summary>
		private double? GetRange( bool hiGain )
		{
			// First, get the linear transformation gain
			DataSet device = CalData;
			DataSet linTransform = device.getDataSet( "persistentData.publicData.linTransformData" );
			double gainsA = linTransform.getRawFloat( "gain" );

			// Get the AD coefficients from the calorimeter at this moment
			CalorimeterADData adData = GetCurrentADData();
	
			// Calculate using the input sensitivity and the gain setting what is the full 
			// range of the calorimeter
			double hwGain = GetHardwareGain( hiGain );
			double hwFS = 2.5;

			double gainAD = hwFS / hwGain;
			double range = gainAD * adData.UToP * gainsA;

			return System.Math.Abs( range );
		}

		/// <summary>
		/// The full range is always calculated for low gain.
		/// </summary>
		public override double? FullRange
		{
			get
			{
				DemandViewDevice();
				return GetRange( false );
			}
		}

		/// <summary>
		/// Uses the gain setting recorded at the last calibration, or high gain when
		/// linTransformData has no hiGainLastCalibration entry.
		/// </summary>
		public override double? CalibrationRange
		{
			get
			{
				DemandViewDevice();
				DataSet device = CalData;
				DataSet linTransform = device.getDataSet( "persistentData.publicData.linTransformData" );
				// Use the gain setting of the last calibration; high gain if none is recorded.
				bool hiGain = true;

				if ( linTransform.isDefined( "hiGainLastCalibration" ) )
					hiGain = linTransform.getRawBoolean( "hiGainLastCalibration" );
				return GetRange( hiGain );
			}
		}

		/// <summary>
		/// Returns the container device holding this calorimeter that reads a target temperature.
		/// </summary>
		/// <returns></returns>
		public override Device GetThermostatDevice()
		{
			// Scans every local device for a container that holds this calorimeter and also
			// implements ITargetTemperatureReader. The first such container in GetDevices order is
			// returned, and null is returned if there is none. A matching container that is not a
			// reader is skipped.
			foreach ( Device d in DeviceManager.Local.GetDevices() )
			{
				if ( d is ContainerDevice )
				{
					ContainerDevice dc = (ContainerDevice)d;
					foreach ( Device g in dc.getContainedDevices() )
					{
						if ( g == this )
						{
							if ( d is ITargetTemperatureReader )
							{
								return d;
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Offset and raw-dynamics events are passed straight to the base class's DoReport*
		/// methods.
		/// </summary>
		internal void ReportOffsetSet( AbsTime absTime, double newOffset, double oldOffset )
		{
			DoReportOffsetSet( absTime, newOffset, oldOffset );
		}

		internal void ReportRawDynamicsCalibrationStarted( AbsTime absTime )
		{
			DoReportRawDynamicsCalibrationStarted( absTime );
		}

		internal void ReportRawDynamicsCalibrationDone( AbsTime absTime )
		{
			DoReportRawDynamicsCalibrationDone( absTime );
		}

		internal void ReportRawDynamicsCalibrationAborted( AbsTime absTime )
		{
			DoReportRawDynamicsCalibrationAborted( absTime );
		}

		/// <summary>
		/// This method and the next three send a board number straight to the calorimeter RPC, and
		/// each needs advanced change permission.
		/// </summary>
		public override string ReadInfo( int board )
		{
			DemandChangeAdvancedSettings();
			return serverDevice.calorimeterRPC.readInfo( board );
		}

		public override void WriteInfo( int board, string info )
		{
			DemandChangeAdvancedSettings();
			serverDevice.calorimeterRPC.writeInfo( board, info );
		}

		public override string ReadType( int board )
		{
			DemandChangeAdvancedSettings();
			return serverDevice.calorimeterRPC.readType( board );
		}

		public override void WriteType( int board, string type )
		{
			DemandChangeAdvancedSettings();
			serverDevice.calorimeterRPC.writeType( board, type );
		}

		/// <summary>
		/// Each read of RPCVersion or Slot makes a fresh RPC call and needs no permission.
		/// </summary>
		public override int RPCVersion
		{
			get
			{
				ExtensiveRPCInfo info = serverDevice.calorimeterRPC.getExtensiveRPCInfo();
				return info.version;
			}
		}

		public override int Slot
		{
			get
			{
				ExtensiveRPCInfo info = serverDevice.calorimeterRPC.getExtensiveRPCInfo();
				return info.slot;
			}
		}

		/// <summary>
		/// Always reads from board 0; only offset and length come from the caller.
		/// </summary>
		public override string ReadAdditionalData( int offset, int length )
		{
			DemandChangeAdvancedSettings();
			return serverDevice.calorimeterRPC.ReadAdditionalData( 0, offset, length );
		}


		/// <summary>
		/// Each call returns a new commander on the calorimeter or supervisor RPC channel, and each
		/// needs advanced change permission.
		/// </summary>
		public override RPCCommander GetCalorimeterRPCCommander()
		{
			DemandChangeAdvancedSettings();
			return new RPCCommander( serverDevice.calorimeterRPC );
		}

		public override RPCCommander GetSupervisorRPCCommander()
		{
			DemandChangeAdvancedSettings();
			return new RPCCommander( serverDevice.supervisorRPC );
		}

		/// <summary>
		/// Both volatile UI datasets are returned as the stored objects, with no Clone, unlike the
		/// blocks copied in GetDeviceInformation.
		/// </summary>
		public override DataSet GetHeatFlowGainCalibrationData()
		{
			DemandViewDevice();
			return CalData.getDataSet( "volatileData.publicData.uiAssemblies.heatFlowGainCalData" );
		}

		public override DataSet GetHeaterPulseData()
		{
			DemandViewDevice();
			return CalData.getDataSet( "volatileData.publicData.uiAssemblies.heaterPulse" );
		}
	}
	
}
