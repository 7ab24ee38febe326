/*
 * Exposes one multi-calorimeter instrument to clients as a MultiCalorimeterDevice by handing each
 * call to a MultiCalorimeterServerDevice and its SupervisorServer. Most public members first run a
 * Demand check that fits the call: view or change, device-wide or per channel, basic or advanced.
 * Only after that check do they read data sets or forward the command. Calorimeters are addressed
 * by a zero-based channel index and mapped to an RPC unit and AD board through ADReference; -1 is
 * returned where no mapping exists. The internal Report methods let the server device raise the
 * base class events on this object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using GaltaVan;
using GaltaVan.Com;
using GaltaVan.Util;
using System.Threading;
using System.Globalization;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Supervisor;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
	/// <summary>
	/// Holds no calorimeter state of its own: every value comes from the server device given to the
	/// constructor, and that device's MultiCalData is also passed to the base class for path
	/// lookups.
	/// </summary>
	public class MultiCalorimeterDeviceImpl : MultiCalorimeterDevice {
		private MultiCalorimeterServerDevice serverDevice;

		/// <summary>
		/// The same server device both supplies the base data set and is kept for delegation, so
		/// the two views always belong to one instrument.
		/// </summary>
		public MultiCalorimeterDeviceImpl( MultiCalorimeterServerDevice serverDevice ) 
		: base ( serverDevice, serverDevice.MultiCalData )
		{
			this.serverDevice = serverDevice;
		}

		protected MultiCalorimeterServerDevice ServerDevice {
			get {
				return serverDevice;
			}
		}

		/// <summary>
		/// Container devices are resolved through the server-side device rather than stored here,
		/// so the answer follows the server's current device tree.
		/// </summary>
		public override Device[] GetContainerDevices()
		{
			return ServerSideDevice.GetContainerDevices( ServerDevice );
		}

		internal void ReportNameChanged( string name, string shortName ) 
		{
			OnNameChanged( name, shortName );
		}

		public override DeviceLockState LockState
		{
			get {
				return serverDevice.LockState;
			}
		}

		public override void InitSecurity( AcoId deviceCategorySecurityId ) 
		{
			base.InitSecurity( deviceCategorySecurityId );
			lock ( this ) {
			}
		}
		
		/// <summary>
		/// The user comes from the access token of the current session; with no token the result is
		/// UserId.Empty, so calibration and gain calls still pass a value to the server device even
		/// without a logged-in session.
		/// </summary>
		internal static UserId IdCurrentUser {
			get {
				AccessToken accessToken = UserManagerProxy.Current.GetAccessToken( SessionTracker.CurrentSession );
				if ( accessToken == null ) {
					return UserId.Empty;
				} else {
					return accessToken.UserId;
				}
			}
		}
		
		internal void ReportContainerDevicesChanged()
		{
			OnContainerDeviceSetChanged();
		}
		
		internal void ReportCalorimeterEnablesChanged()
		{
			OnCalorimeterEnablesChanged();
		}

		public override bool GetCalorimeterEnabled( int index )
		{
			return serverDevice.SupervisorServer.GetCalorimeterEnabled( index );
		}

		/// <summary>
		/// Builds a per-channel information set: hardware mapping, unit and AD serial numbers,
		/// enable state, ACO id, hardware gain, and copies of the AD, linear transform and DA
		/// sub-values from the public AD hardware data.
		/// </summary>
		public override SerializableValue GetDeviceInformation( int indexCalorimeter )
		{
			DemandViewDevice();
			
			DataSet deviceInfoData = new DataSet();
			// The heritage is a colon-joined chain of four type names, starting with the most
			// specific one.
			deviceInfoData.Heritage = new Heritage( "TAM4MiniCalorimeterInfo" + ":" +
                                                    "TAM4CalorimeterInfo" + ":" +
                                                    "RenbenexTAM4DeviceInfo" + ":" +
                                                    "DeviceInfo" );
			deviceInfoData.setString( "idDevice", "Device id", IdDevice );

			deviceInfoData.setInteger( "indexCalorimeter", "Calorimeter index", indexCalorimeter );

			// A null ADReference means the channel is not assigned to a unit; the module and AD
			// indices are then stored as undefined.
			MultiCalorimeterServerDevice.ADReference adRef = ServerDevice.GetADReference( indexCalorimeter );

			deviceInfoData.SetIntEx( "indexRPC", "Module index", adRef == null ? IntEx.Undefined : (IntEx) adRef.IndexRPC );
			deviceInfoData.SetIntEx( "indexAD", "AD index", adRef == null ? IntEx.Undefined : (IntEx) adRef.IndexAD );
			// For an unassigned channel the code version is read from unit 0. The PROM version is
			// stored as lowercase hex, so a version of 258 becomes "102", and it is null when the
			// version is undefined.
			IntEx codeVersion = GetUnitCodeVersion( adRef != null ? adRef.IndexRPC : 0 );
			deviceInfoData.setString( "promVer", "PROM version", codeVersion.Valid ? codeVersion.Value.ToString("x") : null );

			MiniCalHardwareId hardwareId = ServerDevice.GetCalorimeterHardwareId( indexCalorimeter );
			// A null unit serial number becomes an undefined IntEx through FromNullable, not zero.
			deviceInfoData.SetIntEx( "sn", "Unit s/n", IntEx.FromNullable( hardwareId.UnitSN ) );

			IntEx adSerialNumber = ServerDevice.GetADSN( indexCalorimeter );
			IntEx calorimeterSerialNumber = ServerDevice.GetCalorimeterSN ( indexCalorimeter );

			deviceInfoData.SetIntEx ( "snAD", "AD s/n", adSerialNumber );
			deviceInfoData.SetIntEx ( "snCal", "Calorimeter s/n", calorimeterSerialNumber );
			deviceInfoData.setBoolean ( "enabled", "Enabled", GetCalorimeterEnabled ( indexCalorimeter ) );
			// Channel ACO ids are keyed by the channel index written with the invariant culture,
			// so channel 3 always uses the key "3".
			AcoId acoId = GetDeviceAcoId( indexCalorimeter.ToString( CultureInfo.InvariantCulture ) );
			deviceInfoData.setString( "acoId", acoId.ToGuid().ToString() );

			double hwGain = ServerDevice.SupervisorServer.GetADHardwareGain( indexCalorimeter );
			deviceInfoData.setFloat( "hwGain", "Hardware gain", hwGain );

			DataSet adHardwareData = ServerDevice.GetPublicADHardwareData( indexCalorimeter );
			DataSet privateADHardwareData = ServerDevice.GetPrivateADHardwareData( indexCalorimeter );
			
			deviceInfoData.SetIntEx( "calorimeterType", adHardwareData.GetIntEx ( "calorimeterType" ) );
			deviceInfoData.SetIntEx( "referenceType", adHardwareData.GetIntEx ( "referenceType" ) );
			deviceInfoData.SetIntEx( "ampoulePeltierType", adHardwareData.GetIntEx ( "ampoulePeltierType" ) );

			// These values are cloned before being added, not added directly from the hardware
			// data set.
			deviceInfoData.addValue ( (Value)adHardwareData.getValue ( "adData" ).Clone(), "adData", "AD data" );
			deviceInfoData.addValue ( (Value)adHardwareData.getValue ( "linTransformData" ).Clone(), "linTransformData", "Linear transformation" );
			deviceInfoData.addValue ( (Value)adHardwareData.getValue ( "daData" ).Clone(), "daData", "DA Data" );
			return new SerializableValue ( deviceInfoData, false );
		}

		
		/// <summary>
		/// Builds the device-level information set: the device id, the grouping configuration as an
		/// integer, and an "rpcs" vector with one entry per RPC unit.
		/// </summary>
		public override SerializableValue GetDeviceInformation()
		{
			DemandViewDevice();
			
			DataSet deviceInfoData = new DataSet();
			deviceInfoData.Heritage = new Heritage( "TAM4MiniCalorimeterDeviceInfo" + ":" +
			                                        "TAM4CalorimeterInfo" + ":" +
			                                        "RenbenexTAM4DeviceInfo" + ":" +
			                                        "DeviceInfo" );
			deviceInfoData.setString( "idDevice", "Device id", IdDevice );

			MiniCalGrouping configType = ServerDevice.ConfigType;
			deviceInfoData.setInteger( "configType", "Config type", (int) configType );

			// The vector is attached before it is filled; the loop then adds unit entries to this
			// same instance.
			VectorValue rpcsVector = new VectorValue();
			deviceInfoData.addValue( rpcsVector, "rpcs", "RPCs" );

			int numModules = NumRPCs;
			// Entries are added in unit order, so the vector position equals the RPC index used by
			// GetUnitSN and GetUnitCodeVersion.
			for ( int i = 0; i < numModules; i++ ) {
				DataSet unitInfo = new DataSet();
				int? serialNumber = ServerDevice.GetUnitSN( i );
				unitInfo.SetIntEx( "sn", "Unit s/n", IntEx.FromNullable( serialNumber ) );
				IntEx binCode = GetUnitCodeVersion( i );
				unitInfo.setString( "promVec", "PROM version", binCode.Valid ? binCode.Value.ToString("x") : null );
				rpcsVector.Add( unitInfo );
			}

			return new SerializableValue ( deviceInfoData, false );
		}

		

		/// <summary>
		/// Scores only the enabled channels. Each one is tested twice: once for a non-empty
		/// temperature calibration vector and once for the DA span check on heater A. Any passed
		/// test sets someCalibrated, and any failed test clears allCalibrated. With one enabled
		/// channel that has a temperature calibration but fails the DA check, the result is
		/// SemiCalibrated. With no enabled channels allCalibrated stays true and the result is
		/// Calibrated.
		/// </summary>
		public override CalibrationState CalibrationState {
			get {
				bool someCalibrated = false;
				bool allCalibrated = true;
				
				// The channel count is read again on every loop pass.
				for ( int i = 0; i < GetNumCalorimeters(); i++ ) {
					if ( GetCalorimeterEnabled( i ) ) {
						DataSet publicADHardwareData = ServerDevice.GetPublicADHardwareData( i );
						DataSet privateADHardwareData = ServerDevice.GetPrivateADHardwareData( i );

						VectorValue temperatureCalibrationVector = privateADHardwareData.getVector( "temperatureCalibrationVector" );
						if ( temperatureCalibrationVector.Count > 0 ) {
							someCalibrated = true;
						} else {
							allCalibrated = false;
						}
						
						DataSet daData = publicADHardwareData.getDataSet( "daData" );
						if ( IsCalibrated ( daData, "A.daSpan", 2.77 ) ) {
							someCalibrated = true;
						} else {
							allCalibrated = false;
						}
					}
				}
				
				if ( allCalibrated ) {
					return CalibrationState.Calibrated;
				} else if ( someCalibrated ) {
					return CalibrationState.SemiCalibrated;
				} else {
					return CalibrationState.NotCalibrated;
				}
			}
		}

		/// <summary>
		/// Builds one summary for every channel, enabled or not, labelled from one, so channel
		/// index 0 becomes "Ch 1". Each summary carries that channel's full information set.
		/// </summary>
		public override SubDeviceInfoSummary[] GetSubDeviceInfoSummaries()
		{
			List<SubDeviceInfoSummary> summaries = new List<SubDeviceInfoSummary>();
			
			AcoId[] aids = GetChannelAcoIds();

			for ( int i = 0; i < GetNumCalorimeters(); i++ ) {
				SerializableValue deviceInfo = GetDeviceInformation ( i );
				summaries.Add( new SubDeviceInfoSummary("Ch " + (i + 1), GetDeviceAcoId( i.ToString( CultureInfo.InvariantCulture ) ), deviceInfo ) );
			}
			
			return summaries.ToArray();
		}

		/// <summary>
		/// Returns the ACO ids of the enabled channels only, packed in channel order. For enables
		/// {true, false, true, true} the result holds the ids for channels 0, 2 and 3.
		/// </summary>
		public override AcoId[] GetChannelAcoIds()
		{
			// The count and the enable flags are read under SyncRoot, so all of them come from one
			// locked pass.
			lock ( SyncRoot ) {
				int numChannels = GetNumCalorimeters();
				// The array is sized for the worst case where every channel is enabled;
				// resultIndex counts the filled slots, and only those are copied to the exact-size
				// result.
				AcoId[] preliminaryResult = new AcoId[numChannels];

				int resultIndex = 0;
				for ( int i = 0; i < numChannels; i++ ) {
					if ( serverDevice.SupervisorServer.GetCalorimeterEnabled( i ) ) {
						preliminaryResult[resultIndex++] = serverDevice.GetDeviceAcoId( i.ToString( CultureInfo.InvariantCulture ) );
					}
				}

				AcoId[] result = new AcoId[resultIndex];
				Array.Copy( preliminaryResult, 0, result, 0, resultIndex );

				return result;
			}
		}

		/// <summary>
		/// Returns one flag per channel, indexed by channel number, each read through
		/// GetCalorimeterEnabled.
		/// </summary>
		public override bool[] GetCalorimeterEnables()
		{
			int numChannels = GetNumCalorimeters();
			bool[] result = new bool[numChannels];
			
			for ( int i = 0; i < numChannels; i++ ) {
				result[i] = GetCalorimeterEnabled ( i );
			}
			
			return result;
		}

		/// <summary>
		/// Turns the enable flags into the list of enabled channel indices. The first pass counts
		/// them to size the array; the second fills it in ascending order. Enables {true, false,
		/// true} give {0, 2}, and no enabled channel gives an empty array.
		/// </summary>
		public override int[] GetEnabledCalorimeters()
		{
			bool[] enables = GetCalorimeterEnables ();
			
			int numEnabled = 0;
			for ( int i = 0; i < enables.Length; i++ ) {
				if ( enables[i] ) {
					numEnabled++;
				}
			}

			int[] result = new int[numEnabled];
			int resultIndex = 0;
			for ( int i = 0; i < enables.Length; i++ ) {
				if ( enables[i] ) {
					result[resultIndex++] = i;
				}
			}
			
			return result;
		}
		
		public override MiniCalGrouping ConfigType {
			get {
				return serverDevice.ConfigType;
			}
		}
		
		/// <summary>
		/// Returns this device's position among the devices of its thermostat container, or -1 when
		/// there is no position to report.
		/// </summary>
		public override int GetThermostatPosition() 
		{
			// Both Quad3 grouping configurations always report -1, before the thermostat is looked
			// at.
			if ( this.ConfigType == MiniCalGrouping.Quad3_Config1 ||
				this.ConfigType == MiniCalGrouping.Quad3_Config2 ) {
				return -1;
			}

			Device thermostatDevice = ThermostatDevice;
			// A missing thermostat (null) also fails the type test, so it reports -1 as well.
			if ( ! ( thermostatDevice is ContainerDevice ) ) {
				return -1;
			} else {
				ContainerDevice containerDevice = (ContainerDevice) thermostatDevice;
				Device[] containedDevices = containerDevice .getContainedDevices();
				for ( int i = 0; i < containedDevices.Length; i++ ) {
					// Devices are matched with ==, and the first matching slot gives the position.
					if ( containedDevices[i] == this ) {
						return i;
					}
				}
				
				return -1;
			}
		}

		public override Implementations.Renbenex.Tam3.WarningServer WarningServer {
			get {
				return serverDevice.WarningServer;
			}
		}

		
		/// <summary>
		/// Needs only view rights on the device, while the matching setter needs the right to
		/// change advanced settings.
		/// </summary>
		public override bool HasAmpoulePressureSensor( int indexCalorimeter ) 
		{
			DemandViewDevice();

			return serverDevice.SupervisorServer.HasPressureSensor( indexCalorimeter );
		}
		
		public override void SetHasAmpoulePressureSensor( int indexCalorimeter, bool hasSensor ) 
		{
			DemandChangeAdvancedSettings();

			serverDevice.SupervisorServer.SetHasPressureSensor( indexCalorimeter, hasSensor );
		}

		/// <summary>
		/// The channel index is not passed on; listeners get only the sender and empty event
		/// arguments.
		/// </summary>
		internal void NotifyHasAmpoulePressureSensorChanged( int indexCalorimeter ) 
		{
			hasAmpoulePressureSensorsChanged.Invoke( this, EventArgs.Empty );
		}
		
		
		
		/// <summary>
		/// Stores the pressure AD calibration in the channel's "pressureSensor.adData" set and then
		/// logs the action. The conversion constants are stored in the parent "pressureSensor" set
		/// instead.
		/// </summary>
		public override void SetPressureADConstants( int indexCalorimeter, PressureADCalibrationType calibrationType, double adOffset, double uSpan ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			// The time is taken before the lock is held, so waiting for the lock does not shift
			// the recorded calibration time.
			AbsTime now = AbsTime.Now;

			DataSet publicADHardwareData = serverDevice.GetPublicADHardwareData( indexCalorimeter );
			DataSet pressureSensorData = publicADHardwareData.getDataSet( "pressureSensor.adData" );

			// All four fields are written under one lock of the data set, so a reader never sees a
			// new offset together with an old calibration type or time.
			using ( pressureSensorData.Lock( 3 ) ) {
				pressureSensorData.setFloat( "adOffset", adOffset );
				pressureSensorData.setFloat( "uSpan", uSpan );
				pressureSensorData.setInteger( "calibrationType", (int) calibrationType );
				
				// Only a user calibration records when it was done; any other calibration type
				// clears the time to Undefined.
				if ( calibrationType == PressureADCalibrationType.UserCalibrated ) {
					pressureSensorData.SetTime( "timeLastCalibration", now );	
				} else {
					pressureSensorData.SetTime( "timeLastCalibration", AbsTime.Undefined );
				}
			}
			
			// The success message is logged only after the lock is released and every field has
			// been written.
			serverDevice.AdvancedActionSuccess( indexCalorimeter, string.Format( "Ampoule pressure AD constants were set. adOffset: {0}, uSpan: {1}V", adOffset, uSpan ) );
		
		}

		/// <summary>
		/// Stores the voltages at zero and one bar and the optional P_A and P_B coefficients; a
		/// null coefficient is stored as the undefined value from CDouble.FromNullable.
		/// </summary>
		public override void SetAmpoulePressureConversionConstants( int indexCalorimeter, PressureCalibrationType calibrationType, double U_0bar, double U_1bar, double? P_A, double? P_B )
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			AbsTime now = AbsTime.Now;

			DataSet publicADHardwareData = serverDevice.GetPublicADHardwareData( indexCalorimeter );
			DataSet pressureSensorData = publicADHardwareData.getDataSet( "pressureSensor" );

			using ( pressureSensorData.Lock( 3 ) ) {
				pressureSensorData.setFloat( "uZeroBar", U_0bar );
				pressureSensorData.setFloat( "uOneBar", U_1bar );
				pressureSensorData.setFloat( "P_A", CDouble.FromNullable( P_A ) );
				pressureSensorData.setFloat( "P_B", CDouble.FromNullable( P_B ) );
				pressureSensorData.setInteger( "calibrationType", (int) calibrationType );
				// As with the AD constants, the time is kept only for a user calibration and
				// cleared for any other type.
				if ( calibrationType == PressureCalibrationType.UserCalibrated ) {
					pressureSensorData.SetTime( "timeLastCalibration", now );	
				} else {
					pressureSensorData.SetTime( "timeLastCalibration", AbsTime.Undefined );
				}
			}
			
			serverDevice.AdvancedActionSuccess( indexCalorimeter, string.Format( "Ampoule pressure conversion was set. U_0bar: {0}V, U_1bar: {1}V", U_0bar, U_1bar ) );

		}
		
		/// <summary>
		/// The log message numbers channels from one, so indexCalorimeter 0 appears as "channel 1".
		/// </summary>
		public override void SetAmpoulePressureSensorId(int indexCalorimeter, string id) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );

			DataSet publicADHardwareData = serverDevice.GetPublicADHardwareData( indexCalorimeter );

			DataSet pressureSensorData = publicADHardwareData.getDataSet( "pressureSensor" );
			using ( pressureSensorData.Lock( 3 ) ) {
				pressureSensorData.setString( "idSensor", id );
			}
			
			serverDevice.AdvancedActionSuccess( indexCalorimeter, string.Format( "Ampoule pressure sensor id of channel {0} was set. Id: \"{1}\"", indexCalorimeter + 1, id ) );
		}

		public override string GetAmpoulePressureSensorId(int indexCalorimeter) 
		{
			DemandViewChannel( indexCalorimeter );

			DataSet publicADHardwareData = serverDevice.GetPublicADHardwareData( indexCalorimeter );

			DataSet pressureSensorData = publicADHardwareData.getDataSet( "pressureSensor" );
			string result;
			// The read is done under the same data set lock that the setters use.
			using ( pressureSensorData.Lock( 3 ) ) {
				result = pressureSensorData.getString( "idSensor" );
			}
			
			return result;
		}
		
		/// <summary>
		/// Best effort: a missing unit is skipped, and any exception from looking up or calling the
		/// RPC is swallowed, so this call does not throw after the permission check has passed.
		/// </summary>
		public override void SetGreenFrontpanelLed( int indexRPC, bool on )
		{
			DemandViewDevice();
			
			try {
				TAM4MultiCalorimeterRPC rpc = serverDevice.GetMultiCalorimeterRPC( indexRPC );
				if ( rpc != null ) {
					rpc.SetGreenFrontpanelLed( on );
				}
			} catch ( System.Exception ) {
			}
		}
		
		/// <summary>
		/// The output is predicted for the requested power before the static calibration starts,
		/// and that prediction is what the caller gets back. The completion listener is handed to
		/// the supervisor, which owns the pulse from then on.
		/// </summary>
		public override double StartHeaterPulse ( int indexCalorimeter, CalibrationHeater side, double power, double duration, HeaterPulseCompletedListener completionListener )
		{
			DemandChangeChannelSettings( indexCalorimeter );
			
			double outputPower = PredictHeaterPulseOutput ( indexCalorimeter, side, power );

			serverDevice.SupervisorServer.StartStaticCalibration( indexCalorimeter, side, power, duration, completionListener );
			
			return outputPower;
		}

		public override void StopHeaterPulse( int indexCalorimeter ) 
		{
			DemandChangeChannelSettings( indexCalorimeter );

			serverDevice.SupervisorServer.StopStaticCalibration( indexCalorimeter );
		}

		public override double PredictHeaterPulseOutput( int indexCalorimeter, CalibrationHeater side, double power )
		{
			return serverDevice.SupervisorServer.PredictHeaterPulseOutput( indexCalorimeter, side, power );
		}

		public override double GetActualHeaterOutput( int indexCalorimeter, CalibrationHeater side ) 
		{
			return serverDevice.SupervisorServer.GetActualHeaterOutput( indexCalorimeter, side );
		}

		
		/// <summary>
		/// A tweak of an existing gain needs only the right to change channel settings; a full gain
		/// calibration needs advanced channel rights.
		/// </summary>
		public override void StartHeatFlowGainCalibration( int indexCalorimeter, bool bothSides, bool tweak ) 
		{
			if ( tweak ) {
				DemandChangeChannelSettings( indexCalorimeter );
			} else {
				DemandChangeAdvancedChannelSettings( indexCalorimeter );
			}

			serverDevice.SupervisorServer.startGainCalibration( indexCalorimeter, bothSides, tweak );
		}

		public override void StopHeatFlowGainCalibration( int indexCalorimeter ) 
		{
			DemandChangeChannelSettings( indexCalorimeter );

			serverDevice.SupervisorServer.stopGainCalibration( indexCalorimeter );
		}
		
		/// <summary>
		/// Every listed channel is checked for view rights before the remaining time is asked for
		/// across the whole set.
		/// </summary>
		public override double GetRemainingDurationCalibration( int[] indexCalorimeters ) 
		{
			for ( int i = 0; i < indexCalorimeters.Length; i++ ) {
				DemandViewChannel( indexCalorimeters[i] );
			}
			
			return serverDevice.SupervisorServer.GetRemainingDurationCalibration( indexCalorimeters );
		}
		
		public override double GainCalibrationTimeBeforeSample {
			get {
				return UtoPCalibrator.TimeBeforeSample;
			}
		}
		
		public override double GainCalibrationSampleDuration {
			get {
				return UtoPCalibrator.SampleDuration;
			}
		}
		
		
		public override double GainCalibrationOutputPower {
			get {
				return UtoPCalibrator.OutputPower;
			}
		}
		
		/// <summary>
		/// This method and the next two look up defaults for the integral gain calibration from the
		/// channel's guessed calorimeter type, which may be null; they check no permission.
		/// </summary>
		public override double GetGainCalibrationIntegralPulseDuration( int indexCalorimeter ) 
		{
			MultiCalCalorimeterType? calorimeterType = serverDevice.SupervisorServer.GuessCalorimeterType( indexCalorimeter );
			
			return IntegralUtoPExecutor.GetDefaultPulseDuration( calorimeterType );
		}
		
		public override double GetGainCalibrationIntegralPulsePower( int indexCalorimeter ) 
		{
			MultiCalCalorimeterType? calorimeterType = serverDevice.SupervisorServer.GuessCalorimeterType( indexCalorimeter );
			
			return IntegralUtoPExecutor.GetDefaultOutputPower( calorimeterType );
		}
		
		public override double GetGainCalibrationIntegralTrailDuration( int indexCalorimeter ) 
		{
			MultiCalCalorimeterType? calorimeterType = serverDevice.SupervisorServer.GuessCalorimeterType( indexCalorimeter );
			
			return IntegralUtoPExecutor.GetDefaultIntegralDuration( calorimeterType );
		}
		
		public override void SetFeedbackCounterPower( int indexCalorimeter, double power )
		{
			DemandChangeChannelSettings( indexCalorimeter );

			serverDevice.SupervisorServer.setFeedbackCounterPower( indexCalorimeter, power );
		}
		
		public override void SetOffset( int index, double offset, bool relative ) 
		{
			DemandChangeChannelSettings( index );
			
			serverDevice.SetOffset( index, offset, relative );
		}
		
		/// <summary>
		/// All permission checks run before the first change, so a check that throws stops the call
		/// before any channel offset is computed or set.
		/// </summary>
		public override void CalculateAndSetOffset( int[] indices, double from, double to ) 
		{
			for ( int i = 0; i < indices.Length; i++ ) {
				DemandChangeChannelSettings( indices[i] );
			}
			
			serverDevice.CalculateAndSetOffset( indices, from, to );
		}
		
		/// <summary>
		/// The current user is passed on with the new gain, so the server device gets the user who
		/// defined it.
		/// </summary>
		public override void DefineGain( int index, double measuredSignal, double output ) 
		{
			DemandChangeChannelSettings( index );

			UserId user = IdCurrentUser;

			serverDevice.DefineGain( index, measuredSignal, output, user );
		}
		
		/// <summary>
		/// As with the offsets, every channel is checked first, and only then is the gain computed
		/// and defined for the whole set.
		/// </summary>
		public override void CalculateAndDefineGain( int[] indices, double from, double to, double[] outputs ) 
		{
			for ( int i = 0; i < indices.Length; i++ ) {
				DemandChangeChannelSettings( indices[i] );
			}
			
			UserId user = IdCurrentUser;

			serverDevice.CalculateAndDefineGain( indices, from, to, outputs, user );
		}
		
		#region New feedback control
		
		public override void StartRawDynamicsCalibration ( int indexCalorimeter, bool timeConstantsOnly ) 
		{
			DemandChangeChannelSettings( indexCalorimeter );
			
			UserId user = IdCurrentUser;

			serverDevice.SupervisorServer.StartRawDynamicsCalibration( indexCalorimeter, timeConstantsOnly, user );
		}
		
		public override void AbortRawDynamicsCalibration ( int indexCalorimeter ) 
		{
			DemandChangeChannelSettings( indexCalorimeter );

			serverDevice.SupervisorServer.StopRawDynamicsCalibration( indexCalorimeter  );
		}
		
		#endregion //New feedback control
		
		public override DoubleEx GetCurrentHeaterOutput( int index ) 
		{
			DemandViewChannel( index );

			return serverDevice.GetCurrentHeaterOutput( index );
		}

		/// <summary>
		/// Returns one combined heater output for the listed channels, after view rights have been
		/// checked on each of them.
		/// </summary>
		public override DoubleEx GetCurrentHeaterOutput( int[] indices ) 
		{
			for ( int i = 0; i < indices.Length; i++ ) {
				DemandViewChannel( indices[i] );
			}
			
			return serverDevice.GetCurrentHeaterOutput( indices );
		}
		
		
		/// <summary>
		/// Rights are checked on every channel in a first loop and the gain is applied in a second,
		/// so a check that throws leaves no channel changed.
		/// </summary>
		public override void SetHeaterAGain( int[] indices, double gain ) 
		{
			for ( int i = 0; i < indices.Length; i++ ) {
				DemandChangeAdvancedChannelSettings( indices[i] );
			}

			for ( int i = 0; i < indices.Length; i++ ) {
				int indexCalorimeter = indices[i];
				ServerDevice.SupervisorServer.SetHeaterAGain( indexCalorimeter, gain );
			}
		}
		
		/// <summary>
		/// The supervisor is given the current user and a null third argument.
		/// </summary>
		public override void StartHeaterBalanceCalibration( int indexCalorimeter ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );

			UserId user = IdCurrentUser;
			
			ServerDevice.SupervisorServer.StartHeaterBalanceCalibration ( indexCalorimeter, user, null );
		}
		
		public override void StopHeaterBalanceCalibration ( int indexCalorimeter ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			ServerDevice.SupervisorServer.StopHeaterBalanceCalibration( indexCalorimeter  );
		}

		public override Device ThermostatDevice {
			get {
				return serverDevice.GetThermostatDevice();
			}
		}

		internal void ReportRawDataReceived( int indexCalorimeter, AbsTime time, double rawAD, double rawHeatflow )
		{
			OnRawDataReceived( indexCalorimeter, time, rawAD, rawHeatflow);
		}

		public override int GetNumCalorimeters() 
		{
			return serverDevice.NumCalorimeters;
		}
		
		public override int NumRPCs {
			get {
				return serverDevice.NumUnits;
			}
		}

		/// <summary>
		/// Returns the zero-based RPC index, or -1 when the channel has no AD mapping.
		/// </summary>
		public override int GetIndexRPC( int indexCalorimeter )
		{
			this.DemandViewAdvancedSettings();
			
			MultiCalorimeterServerDevice.ADReference adRef = serverDevice.GetADReference( indexCalorimeter );
			if ( adRef == null ) {
				return -1;
			} else {
				return adRef.IndexRPC;
			}
		}
		
		/// <summary>
		/// Boards are reported from one: AD index 0 is board 1. An unmapped channel still gives -1.
		/// </summary>
		public override int GetBoard( int indexCalorimeter ) 
		{
			this.DemandViewAdvancedSettings();
			
			MultiCalorimeterServerDevice.ADReference adRef = serverDevice.GetADReference( indexCalorimeter );
			if ( adRef == null ) {
				return -1;
			} else {
				return adRef.IndexAD + 1;
			}
		}

		
		/// <summary>
		/// The reverse lookup of GetIndexRPC and GetBoard; it takes the zero-based AD index, not
		/// the board number, and a null result from the server becomes -1.
		/// </summary>
		public override int GetIndexCalorimeter( int indexRPC, int indexAD )
		{
			this.DemandViewAdvancedSettings();

			int? result = serverDevice.GetCalorimeterIndex( indexRPC, indexAD );
			if ( result == null ) {
				return -1;
			} else {
				return (int) result;
			}
		}

		internal void ReportUnitSetChanged()
		{
			OnUnitSetChanged();
		}
		
		public override MultiMeasurementType GetMeasurementType( int indexCalorimeter )
		{
			DemandViewChannel( indexCalorimeter );
			
			return serverDevice.SupervisorServer.getMeasurementType( indexCalorimeter );
		}
		
		public override MultiCalReferenceType GetReferenceType( int indexCalorimeter )
		{
			DemandViewChannel( indexCalorimeter );
			
			return serverDevice.SupervisorServer.GetReferenceType( indexCalorimeter );
		}

		
		public override MultiCalCalorimeterType? GuessCalorimeterType( int indexCalorimeter )
		{
			DemandViewChannel( indexCalorimeter );
			
			return serverDevice.SupervisorServer.GuessCalorimeterType( indexCalorimeter );
		}


		public override void SetMeasurementType( int indexCalorimeter, MultiMeasurementType measurementType )
		{
			DemandChangeChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.SetMeasurementType( indexCalorimeter, measurementType );
		}
		
		/// <summary>
		/// Enabling or disabling a channel needs device-wide advanced rights, not rights on that
		/// channel.
		/// </summary>
		public override void SetCalorimeterEnabled( int indexCalorimeter, bool enabled )
		{
			DemandChangeAdvancedSettings();
			
			serverDevice.SupervisorServer.SetCalorimeterEnabled( indexCalorimeter, enabled );
		}

		internal void ReportCalorimeterAssigned( int indexCalorimeter, int indexRPC, int indexAD ) 
		{
			OnCalorimeterAssigned( indexCalorimeter, indexRPC, indexAD );
		}
		
		public override void AssignCalorimeter( int indexRPC, int indexAD, int indexCalorimeter )
		{
			DemandChangeAdvancedSettings();

			serverDevice.SupervisorServer.AssignCalorimeter( indexRPC, indexAD, indexCalorimeter );
		}
		
		public override void SwapCalorimeters( int indexCalorimeter1, int indexCalorimeter2 ) 
		{
			DemandChangeAdvancedSettings();

			serverDevice.SupervisorServer.SwapCalorimeters( indexCalorimeter1, indexCalorimeter2 );
		}
		
		public override void SetCalibrationHeaterDAOverride ( int indexCalorimeter, bool bHeater, int output ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.SetCalibrationHeaterDAOverride( indexCalorimeter, bHeater, output );
		}
		
		/// <summary>
		/// A negative channel index needs device-wide advanced rights; any other index needs
		/// advanced rights on that channel. The index is passed on unchanged in both cases.
		/// </summary>
		public override void SelectExternalMeasurementInput ( int indexCalorimeter, bool bHeater, int operation ) 
		{
			if ( indexCalorimeter >= 0 ) {
				DemandChangeAdvancedChannelSettings( indexCalorimeter );
			} else {
				DemandChangeAdvancedSettings();
			}
			
			serverDevice.SupervisorServer.SelectExternalMeasurementInput( indexCalorimeter, bHeater, operation );
		}
		
		public override void SetDAData( int indexCalorimeter, 
		                                bool bSide, 
		                                double resistance, 
		                                double daSpan, 
		                                AbsTime timeCalibration ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );

			serverDevice.SupervisorServer.setDAData ( indexCalorimeter, bSide, resistance, daSpan, timeCalibration.ToDouble() );
		}
		
		
		public override void SetCalorimeterFlip ( int indexCalorimeter, bool isHeaterABFlipped, bool isDetectorABFlipped )
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.setCalorimeterFlip( indexCalorimeter, isHeaterABFlipped, isDetectorABFlipped );
		}

		
		public override void TransmitInputAmplifierSettings( int indexCalorimeter, double current, double voltage ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );

			serverDevice.SupervisorServer.TransmitInputAmplifierSettings( indexCalorimeter, current, voltage );
		}
		
		public override void SelectAdInput( int indexCalorimeter, int input )
		{
			this.DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.selectAdInput( indexCalorimeter, input );
		}

		/// <summary>
		/// Takes the DA constants in effect now and copies each side's resistance and DA span into
		/// the heater data returned.
		/// </summary>
		public override MultiCalHeaterData GetCurrentHeaterData ( int indexCalorimeter ) 
		{
			DemandViewAdvancedChannelSettings( indexCalorimeter );
			
			AbsTime now = AbsTime.Now;
			
			MultiCalorimeterSupervisorServer.DAConstants d = serverDevice.SupervisorServer.getDAConstants( indexCalorimeter, now );
			MultiCalSingleHeaterData aData = new MultiCalSingleHeaterData ( d.A.resistance, d.A.daSpan );
			MultiCalSingleHeaterData bData = new MultiCalSingleHeaterData ( d.B.resistance, d.B.daSpan );
			return new MultiCalHeaterData ( aData, bData );
		}

		/// <summary>
		/// Takes the AD constants in effect now; the U-to-P factor becomes the gain and the AD
		/// offset the offset.
		/// </summary>
		public override MultiCalADData GetCurrentADData( int indexCalorimeter ) 
		{
			DemandViewAdvancedChannelSettings( indexCalorimeter );
			
			AbsTime now = AbsTime.Now;

			MultiCalorimeterSupervisorServer.AdConstants adConstants = serverDevice.SupervisorServer.getADConstants( indexCalorimeter, now );
			
			double ad = adConstants.adOffset;
			double gain = adConstants.uToP;
			
			return new MultiCalADData ( gain, ad );
		}

		/// <summary>
		/// Turns a data value into its text form by writing it to a string stream under the value's
		/// own lock, so the text is one consistent snapshot. A null value gives null.
		/// </summary>
		private string ValueToString( Value val ) 
		{
			if ( val == null ) {
				return null;
			} else {
				StringDatasetOutputStream stringStream = new StringDatasetOutputStream ();
				using ( val.Lock( 3 ) ) {
					val.write ( stringStream, PlainWriteContext.WriteContext, "root", null );
				}
				return stringStream.ToString();
			}
		}
		
		/// <summary>
		/// Makes the server's data set path absolute under the persistent data root: a path "p" is
		/// returned as "persistentData.p", and a null path stays null.
		/// </summary>
		public override string GetPathPublicADHardwareData( int indexCalorimeter ) 
		{
			DemandViewDevice();
			
			string dataSetPath = ServerDevice.GetPathPublicADHardwareData( indexCalorimeter );
			if ( dataSetPath == null ) {
				return null;
			} else {
				return "persistentData." + dataSetPath;
			}
		}
		
		public override string GetCalorimeterPublicHardwareDataString ( int indexCalorimeter ) 
		{
			DemandViewAdvancedChannelSettings( indexCalorimeter );
			
			DataSet publicADHardwareData = serverDevice.GetPublicADHardwareData( indexCalorimeter );

			return ValueToString ( publicADHardwareData );
		}

		public override string GetCalorimeterPrivateHardwareDataString ( int indexCalorimeter ) 
		{
			DemandViewAdvancedChannelSettings( indexCalorimeter );
			
			DataSet privateADHardwareData = serverDevice.GetPrivateADHardwareData( indexCalorimeter );
			
			return ValueToString ( privateADHardwareData );
		}
		
		/// <summary>
		/// Reading unit info needs the right to change advanced settings, the same right as writing
		/// it.
		/// </summary>
		public override string ReadUnitInfo( int indexRPC )
		{
			DemandChangeAdvancedSettings();
			
			return serverDevice.SupervisorServer.ReadUnitInfo( indexRPC );
		}
		
		public override string ReadUnitType ( int indexRPC )
		{
			DemandChangeAdvancedSettings();

			return serverDevice.SupervisorServer.ReadUnitType( indexRPC );
		}
		
		public override void WriteUnitInfo( int indexRPC, string info )
		{
			DemandChangeAdvancedSettings();
			
			serverDevice.SupervisorServer.WriteUnitInfo( indexRPC, info );
		}
		
		
		/// <summary>
		/// Returns the unit's firmware version from its extensive RPC info, or Undefined when the
		/// unit index has no RPC. The int converts to IntEx on return.
		/// </summary>
		public override IntEx GetUnitCodeVersion( int indexRPC ) 
		{
			this.DemandViewAdvancedSettings();

			TAM4MultiCalorimeterRPC mcRPC = serverDevice.GetMultiCalorimeterRPC( indexRPC );
			
			if ( mcRPC == null ) {
				return IntEx.Undefined;
			} else {
			
				ExtensiveRPCInfo info = mcRPC.getExtensiveRPCInfo();

				int version = info.version;
				return version;
			}
		}

		
		/// <summary>
		/// Reads of calorimeter information need change rights on the channel, like the writes.
		/// </summary>
		public override string ReadCalorimeterInfo( int indexCalorimeter )
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			return serverDevice.SupervisorServer.readCalorimeterInfo( indexCalorimeter );
		}

		public override string ReadCalorimeterADType( int indexCalorimeter )
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			return serverDevice.SupervisorServer.ReadCalorimeterADType( indexCalorimeter );
		}
		
		
		public override void WriteCalorimeterInfo( int indexCalorimeter, string info )
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.writeCalorimeterInfo( indexCalorimeter, info );
		}

		public override void WriteCalorimeterADType( int indexCalorimeter, string type )
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.WriteCalorimeterADType( indexCalorimeter, type );
		}
		
		
		public override string ReadCalorimeterAdditionalData( int indexCalorimeter, int offset, int length ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );

			return serverDevice.SupervisorServer.ReadCalorimeterAdditionalData( indexCalorimeter, offset, length );
		}
		
		/// <summary>
		/// Wraps the unit's RPC for direct commands; a null is returned when the unit does not
		/// exist. Both commander getters need device-wide advanced change rights.
		/// </summary>
		public override RPCCommander GetMultiCalorimeterRPCCommander( int indexRPC ) 
		{
			DemandChangeAdvancedSettings();
			TAM4MultiCalorimeterRPC mcRPC = serverDevice.GetMultiCalorimeterRPC( indexRPC );
			
			if ( mcRPC == null ) {
				return null;
			} else {
				return new RPCCommander ( mcRPC );
			}
		}
		
		public override RPCCommander GetSupervisorRPCCommander() 
		{
			DemandChangeAdvancedSettings();
			
			return new RPCCommander ( serverDevice.SupervisorRPC );
		}
	
		
		internal void ReportUploadedCalibrationDataToFlash( int indexCalorimeter, bool succeeded, string message ) {
			OnUploadedCalibrationDataToFlash( indexCalorimeter, succeeded, message );
		}

		internal void ReportDownloadedCalibrationDataFromFlash( int indexCalorimeter, bool succeeded, string message ) {
			OnDownloadedCalibrationDataFromFlash( indexCalorimeter, succeeded, message );
		}
		
		
		public override void UploadCalibrationDataToFlash ( int indexCalorimeter ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.uploadCalibrationDataToFlash( indexCalorimeter );
		}
	
		public override void DownloadCalibrationDataFromFlash( int indexCalorimeter ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.downloadCalibrationDataFromFlash( indexCalorimeter );
		}
		
		internal void ReportUploadedPressureCalibrationDataToFlash( int indexCalorimeter, bool succeeded, string message ) {
			OnUploadedPressureCalibrationDataToFlash( indexCalorimeter, succeeded, message );
		}

		internal void ReportDownloadedPressureCalibrationDataFromFlash( int indexCalorimeter, bool succeeded, string message ) {
			OnDownloadedPressureCalibrationDataFromFlash( indexCalorimeter, succeeded, message );
		}
		
		
		public override void UploadPressureCalibrationDataToFlash( int indexCalorimeter ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.UploadPressureCalibrationDataToFlash( indexCalorimeter );
		}
	
		public override void DownloadPressureCalibrationDataFromFlash( int indexCalorimeter ) 
		{
			DemandChangeAdvancedChannelSettings( indexCalorimeter );
			
			serverDevice.SupervisorServer.DownloadPressureCalibrationDataFromFlash( indexCalorimeter );
		}
	
		/// <summary>
		/// Reads from the volatile public UI data, with the index written into the path; channel 2
		/// reads "...calorimeters[2].heatFlowGainCalData".
		/// </summary>
		public override DataSet GetHeatFlowGainCalibrationData( int indexCalorimeter ) 
		{
			DemandViewChannel( indexCalorimeter );

			return MultiCalData.getDataSet( "volatileData.publicData.uiAssemblies.calorimeters[" + indexCalorimeter + "].heatFlowGainCalData" );
		}
		
		public override DataSet GetHeaterPulseData( int indexCalorimeter ) 
		{
			DemandViewChannel( indexCalorimeter );

			return MultiCalData.getDataSet( "volatileData.publicData.uiAssemblies.calorimeters[" + indexCalorimeter + "].heaterPulse" );
		}
		
		/// <summary>
		/// Scales the fixed AD input range through the hardware gain, the current U-to-P factor and
		/// the linear transform gain, and returns the magnitude. With hwGain 10, UToP 2 and gain
		/// -1: 2.5/10 = 0.25, then 0.25 × 2 × -1 = -0.5, so 0.5 is returned. A value is always
		/// returned, never null.
		/// </summary>
		public override double? GetFullRange( int indexCalorimeter ) 
		{
			DemandViewChannel( indexCalorimeter );
			
			DataSet publicHardwareData = ServerDevice.GetPublicADHardwareData( indexCalorimeter );
			DataSet linTransform = publicHardwareData.getDataSet( "linTransformData" );
			double gain = linTransform.getRawFloat( "gain" );
			
			// GetCurrentADData runs its own advanced view check, so this call needs both view
			// rights and advanced view rights on the channel.
			MultiCalADData adData = GetCurrentADData( indexCalorimeter );
			
			double hwGain = ServerDevice.SupervisorServer.GetADHardwareGain( indexCalorimeter );
			double range = 2.5;
			double rangeHw = range / hwGain;
			double transformed = rangeHw * adData.UToP * gain;
			
			return Math.Abs( transformed );
		}

		
		/// <summary>
		/// The calibration range is the same value as the full range.
		/// </summary>
		public override double? GetCalibrationRange( int indexCalorimeter ) 
		{
			return GetFullRange ( indexCalorimeter );
		}
		
		/// <summary>
		/// This method and the four after it pass server-side calibration and offset changes on to
		/// the base class reporting methods, with the same channel index and time.
		/// </summary>
		internal void ReportOffsetSet ( int indexChannel, AbsTime absTime, double newOffset, double oldOffset ) 
		{
			DoReportOffsetSet ( indexChannel, absTime, newOffset, oldOffset );
		}
		
		internal void ReportGainAndOffsetSet ( int indexChannel, AbsTime absTime, double newGain, double newOffset, double oldGain, double oldOffset ) 
		{
			DoReportGainAndOffsetSet ( indexChannel, absTime, newGain, newOffset, oldGain, oldOffset );
		}
		
		internal void ReportRawDynamicsCalibrationStarted ( int indexChannel, AbsTime absTime ) 
		{
			DoReportRawDynamicsCalibrationStarted ( indexChannel, absTime );
		} 
		
		internal void ReportRawDynamicsCalibrationDone ( int indexChannel, AbsTime absTime ) 
		{
			DoReportRawDynamicsCalibrationDone ( indexChannel, absTime );
		} 
		
		internal void ReportRawDynamicsCalibrationAborted ( int indexChannel, AbsTime absTime ) 
		{
			DoReportRawDynamicsCalibrationAborted ( indexChannel, absTime );
		}

		private void DbgMockAmpoule ( int val ) 
		{
		}

		public override void EquilibrateMockAmpouleSet()
		{
			DbgMockAmpoule( 0 );
		}
		
		public override void MeasureMockAmpouleSet()
		{
			DbgMockAmpoule( 1 );
		}
		
		public override void RemoveMockAmpouleSet()
		{
			DbgMockAmpoule( 2 );
		}
	}
}
