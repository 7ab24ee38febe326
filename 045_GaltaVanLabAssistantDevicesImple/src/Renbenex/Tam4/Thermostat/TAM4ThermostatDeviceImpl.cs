/*
 * Presents a TAM4 thermostat to clients as a device object. Most public members first demand a
 * permission level (view device, change settings, view or change advanced settings). They then
 * either forward the call to the server-side device held in serverDevice, or read and write the
 * thermostat DataSet by dotted paths under "persistentData" and "volatileData". Writes to advanced
 * settings report their outcome through serverDevice.AdvancedActionSuccess or
 * AdvancedActionFailure. Current temperature comes from a cached bath-temperature value, and
 * averages come from the "bathTAverage" history table. The internal Report methods let server-side
 * code raise the base class's notifications on this object.
 */
using System;
using GaltaVan.Util.Utilities;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Collections;
using GaltaVan.Com;
using GaltaVan.IO;
using GaltaVan.Diagnostics;
using GaltaVan.Threading;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Communication.Remoting;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Common;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.Tam4TypedProperties;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{    
    /// <summary>
    /// The thermostat has only fields and (a reference to) their Value objects.
    /// We use this knowledge to make the implementation simpler
    /// </summary>
    public class TAM4ThermostatDeviceImpl : TAM4ThermostatDevice
    {
        #region Fields

        /// <summary>
        /// Server-side counterpart that receives every forwarded hardware command. It is set once
        /// in the constructor and is also the source of the DataSet passed to the base class.
        /// </summary>
        private TAM4ThermostatServerDevice serverDevice;

        /// <summary>
        /// Bath temperature value looked up once by ReadCurrentTemperature and reused afterwards,
        /// so the dotted-path lookup is not repeated on every read.
        /// </summary>
        private FloatValue bathTemperatureValue;

        Random rnd = new Random();

        #endregion

        #region Constructors

        /// <summary>
        /// The base class receives the same server device plus its ThermostatData. The inherited
        /// ThermostatData paths used below therefore resolve in the data set that the server device
        /// owns.
        /// </summary>
        public TAM4ThermostatDeviceImpl(TAM4ThermostatServerDevice serverDevice) 
            : base(serverDevice, serverDevice.ThermostatData)
        {
            this.serverDevice = serverDevice;
        }
        #endregion //Constructors

        #region ServerDevice
        /// <summary>
        /// Read-only access for members that go through the property rather than the field. Both
        /// refer to the same object, because the field is only assigned in the constructor.
        /// </summary>
        protected TAM4ThermostatServerDevice ServerDevice
        {
            get { return serverDevice; }
        }
        #endregion

        #region Client access

        /// <summary>
        /// Resolves the user of the current session through the user manager's access token. If no
        /// token is returned, the null-conditional chain yields null and UserId.Empty is used
        /// instead, so callers always get a UserId value.
        /// </summary>
        static internal UserId IdCurrentUser
        {
            get { return UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession)?.UserId ?? UserId.Empty; }
        }

        /// <summary>
        /// Connection state is decided by the server device. No permission is demanded here, so any
        /// caller holding this object can query it.
        /// </summary>
        public override bool IsConnected()
        {
            return ServerDevice.IsConnected();
        }

        /// <summary>
        /// Disconnecting is delegated to the server device without a permission demand in this
        /// class.
        /// </summary>
        public override void Disconnect()
        {
            ServerDevice.Disconnect();
        }

        #endregion //Client access

        #region Containment
        public override Device[] GetContainerDevices()
        {
            // Containment is resolved by a static helper from the server device, not from anything
            // stored in this object.
            return ServerSideDevice.GetContainerDevices(ServerDevice);
        }
        #endregion

        /// <summary>
        /// Lets server-side code raise the name-change notification on this client object, passing
        /// both the full and the short name unchanged.
        /// </summary>
        internal void ReportNameChanged(string name, string shortName)
        {
            OnNameChanged(name, shortName);
        }
        #region GetDeviceInformation
        private void CopyPersistent(DataSet dst, string key, string localizedName, bool isPublic)
        {
            string baseName = isPublic ? "persistentData.publicData" : "persistentData.privateData";
            Value val = (Value)this.ThermostatData.getValue(baseName + "." + key).Clone();
            dst.addValue(val, key, localizedName);
        }

        /// <summary>
        /// Builds a fresh DataSet describing the device on each call, after demanding view rights.
        /// Nothing is cached between calls.
        /// </summary>
        public override SerializableValue GetDeviceInformation()
        {
            DemandViewDevice();
            DataSet thermostatInfo = new DataSet();
            // The Heritage string is a colon-separated chain of type names, from the most specific
            // on the left ("TAM4ThermostatInfo") to the most general on the right ("DeviceInfo").
            thermostatInfo.Heritage =
                new Heritage("TAM4ThermostatInfo:RenbenexTAM4DeviceInfo:DeviceInfo");
            thermostatInfo.setString("idDevice", "Device id", IdDevice);
            // RPCVersion is written as lowercase hexadecimal by ToString("x"). For example, 255
            // would become "ff"; with the RPCVersion property below it is "0".
            thermostatInfo.setString("promVer", "PROM version", RPCVersion.ToString("x"));
            thermostatInfo.setInteger("slot", "Slot", Slot);

            // GetDeviceAcoId is called with null. The resulting AcoId is stored as the string form
            // of its Guid, because the entry is set with setString.
            AcoId idDeviceAco = GetDeviceAcoId(null);
            thermostatInfo.setString("acoId", idDeviceAco.ToGuid().ToString());

            // The DataSet is wrapped in a SerializableValue for transfer to the caller, with the
            // constructor's flag set to false.
            return new SerializableValue(thermostatInfo, false);
        }

        public override CalibrationState CalibrationState
        {
            // The state is decided only by whether the private calibration vector in persistent
            // data has any entries. One or more entries gives Valid, and an empty vector gives
            // NoCalibration.
            get
            {
                bool haveCalData = false;
                bool mustCalibrate = false;

                VectorValue calVec = ThermostatData.getVector("persistentData.privateData.temperatureCalibrationVector");
                if (calVec.Count > 0)
                    haveCalData = true;
                else
                {
                    mustCalibrate = false;
                }
              #region state
                if (mustCalibrate)
                    return CalibrationState.Invalid;
                if (haveCalData)
                    return CalibrationState.Valid;

                return CalibrationState.NoCalibration;
                #endregion
            }
        }
        #endregion//GetDeviceInformation


        public override bool IsHeatsinkActivationUseful
        {
            get { return false; }
        }


        #region //Thermostat
        #region Heater

        /// <summary>
        /// Every heater, cooler, DAC, PID and switch setter below follows one pattern.
        /// DemandChangeSettings runs first, and only after it does the value go to the matching
        /// server device method, unchanged. Any range or unit handling is therefore up to the
        /// server device.
        /// </summary>
        public override void SetFineHeater(double value)
        {
            DemandChangeSettings();
            serverDevice.SetFineHeater(value);
        }

        public override void SetCourseHeater(double value)
        {
            DemandChangeSettings();
            serverDevice.SetCourseHeater(value);
        }
        #endregion

        #region Cooler
        public override void SetInnerCooler(double value)
        {
            DemandChangeSettings();
            serverDevice.SetInnerCooler(value);
        }

        public override void SetOuterCooler(double value)
        {
            DemandChangeSettings();
            serverDevice.SetOuterCooler(value);
        }

        public override void SetValveDAC(double value)
        {
            DemandChangeSettings();
            serverDevice.SetValveDAC(value);
        }

        public override void SetPumpDAC(double value)
        {
            DemandChangeSettings();
            serverDevice.SetPumpDAC(value);
        }
        #endregion    

        #region Bathbox and calbox
        public override void SetBathBoxHeater(double value)
        {
            DemandChangeSettings();
            serverDevice.SetBathBoxHeater(value);
        }

        public override void SetCalBoxHeater(double value)
        {
            DemandChangeSettings();
            serverDevice.SetCalBoxHeater(value);
        }

        #endregion

        #region PID

        public override void SetPIDLowHeater(double setPoint, double pValue, double iValue, double dValue, double lowThreshold)
        {
            DemandChangeSettings();
            serverDevice.SetPIDLowHeater(setPoint, pValue, iValue, dValue, lowThreshold);
        }

        public override void SetPIDHighHeater(double pValue, double iValue, double dValue, double highThreshold)
        {
            DemandChangeSettings();
            serverDevice.SetPIDHighHeater(pValue, iValue, dValue, highThreshold);
        }

        public override void SetPIDCooler(double setPoint, double pValue, double iValue, double dValue)
        {
            DemandChangeSettings();
            serverDevice.SetPIDCooler(setPoint, pValue, iValue, dValue);
        }


        public override void SetPIDPump(double setPoint, double pValue, double iValue, double dValue)
        {
            DemandChangeSettings();
            serverDevice.SetPIDPump(setPoint, pValue, iValue, dValue);
        }

        public override void SetPIDBathBox(double setPoint, double pValue, double iValue, double dValue)
        {
            DemandChangeSettings();
            serverDevice.SetPIDBathBox(setPoint, pValue, iValue, dValue);
        }
        #endregion      

        #region General switches      
        public override void SetUseManualHeaterControl(bool value)
        {
            DemandChangeSettings();
            serverDevice.SetUseManualHeaterControl(value);
        }

        public override void SetUsePIDHighHeater(bool value)
        {
            DemandChangeSettings();
            serverDevice.SetUsePIDHighHeater(value);
        }

        public override void SetUseManualCoolersControl(bool value)
        {
            DemandChangeSettings();
            serverDevice.SetUseManualCoolersControl(value);
        }

        public override void SetUseCoolingFans(bool value)
        {
            DemandChangeSettings();
            serverDevice.SetUseCoolingFans(value);
        }

        public override void SetUseManualPumpControl(bool value)
        {
            DemandChangeSettings();
            serverDevice.SetUseManualPumpControl(value);
        }

        public override void SetUseOverflowPump(bool value)
        {
            DemandChangeSettings();
            serverDevice.SetUseOverflowPump(value);
        }

        public override void SetUseAltADC(bool value)
        {
            DemandChangeSettings();
            serverDevice.SetUseAltADC(value);
        }

        public override void SetUseBuzzer(bool value)
        {
            DemandChangeSettings();
            serverDevice.SetUseBuzzer(value);
        }
        #endregion
            
        #region Getters/Setters
        #region Heater
        /// <summary>
        /// The getters mirror the setters. Each runs the same permission demand and then lets the
        /// server device fill the out parameters directly, so the returned values are exactly what
        /// the server device reports.
        /// </summary>
        public override void GetFineHeater(out double value)
        {
            DemandChangeSettings();
            serverDevice.GetFineHeater(out value);
        }

        public override void GetCourseHeater(out double value)
        {
            DemandChangeSettings();
            serverDevice.GetCourseHeater(out value);
        }
        #endregion
        #region Cooler
        public override void GetInnerCooler(out double value)
        {
            DemandChangeSettings();
            serverDevice.GetInnerCooler(out value);
        }

        public override void GetOuterCooler(out double value)
        {
            DemandChangeSettings();
            serverDevice.GetOuterCooler(out value);
        }

        public override void GetValveDAC(out double value)
        {
            DemandChangeSettings();
            serverDevice.GetValveDAC(out value);
        }

        public override void GetPumpDAC(out double value)
        {
            DemandChangeSettings();
            serverDevice.GetPumpDAC(out value);
        }
        #endregion

        #region Bathbox and calbox

        public override void GetBathBoxHeater(out double value)
        {
            DemandChangeSettings();
            serverDevice.GetBathBoxHeater(out value);
        }

        public override void GetCalBoxHeater(out double value)
        {
            DemandChangeSettings();
            serverDevice.GetCalBoxHeater(out value);
        }
        #endregion
        #region PID

        /// <summary>
        /// All five out values are assigned by the server device call. Callers receive the set
        /// point, the three gains and the low threshold in that order.
        /// </summary>
        public override void GetPIDLowHeater(out double setPoint, out double pValue, out double iValue, out double dValue, out double lowThreshold)
        {
            DemandChangeSettings();
            serverDevice.GetPIDLowHeater(out setPoint, out pValue, out iValue, out dValue, out lowThreshold);
        }

        public override void GetPIDHighHeater(out double pValue, out double iValue, out double dValue, out double highThreshold)
        {
            DemandChangeSettings();
            serverDevice.GetPIDHighHeater(out pValue, out iValue, out dValue, out highThreshold);
        }

        public override void GetPIDCooler(out double setPoint, out double pValue, out double iValue, out double dValue)
        {
            DemandChangeSettings();
            serverDevice.GetPIDCooler(out setPoint, out pValue, out iValue, out dValue);
        }

        public override void GetPIDPump(out double setPoint, out double pValue, out double iValue, out double dValue)
        {
            DemandChangeSettings();
            serverDevice.GetPIDPump(out setPoint, out pValue, out iValue, out dValue);
        }

        public override void GetPIDBathBox(out double setPoint, out double pValue, out double iValue, out double dValue)
        {
            DemandChangeSettings();
            serverDevice.GetPIDBathBox(out setPoint, out pValue, out iValue, out dValue);
        }
        #endregion
        #region General switches

        public override void GetUseManualHeaterControl(out bool value)
        {
            DemandChangeSettings();
            serverDevice.GetUseManualHeaterControl(out value);
        }

        public override void GetUsePIDHighHeater(out bool value)
        {
            DemandChangeSettings();
            serverDevice.GetUsePIDHighHeater(out value);
        }

        public override void GetUseManualCoolersControl(out bool value)
        {
            DemandChangeSettings();
            serverDevice.GetUseManualCoolersControl(out value);
        }

        public override void GetUseCoolingFans(out bool value)
        {
            DemandChangeSettings();
            serverDevice.GetUseCoolingFans(out value);
        }

        public override void GetUseManualPumpControl(out bool value)
        {
            DemandChangeSettings();
            serverDevice.GetUseManualPumpControl(out value);
        }

        public override void GetUseOverflowPump(out bool value)
        {
            DemandChangeSettings();
            serverDevice.GetUseOverflowPump(out value);
        }

        public override void GetUseAltADC(out bool value)
        {
            DemandChangeSettings();
            serverDevice.GetUseAltADC(out value);
        }

        public override void GetUseBuzzer(out bool value)
        {
            DemandChangeSettings();
            serverDevice.GetUseBuzzer(out value);
        }
        #endregion
        #endregion
        #endregion//General

        #region Temperature filter
        /// <summary>
        /// The filter members for the two thermistor channels (Therm1 and Therm2) come in matching
        /// pairs. Each demands change-settings rights and then forwards to the server device method
        /// with the same name.
        /// </summary>
        public override void SetFilterTherm1TimeConstant(double value)
        {
            DemandChangeSettings();
            serverDevice.SetFilterTherm1TimeConstant(value);
        }
        public override void SetFilterTherm2TimeConstant(double value)
        {
            DemandChangeSettings();
            serverDevice.SetFilterTherm2TimeConstant(value);
        }
        public override void SetFilterTherm1Shift(double value)
        {
            DemandChangeSettings();
            serverDevice.SetFilterTherm1Shift(value);
        }
        public override void SetFilterTherm2Shift(double value)
        {
            DemandChangeSettings();
            serverDevice.SetFilterTherm2Shift(value);
        }
        public override void ResetFilterTherm1()
        {
            DemandChangeSettings();
            serverDevice.ResetFilterTherm1();
        }
        public override void ResetFilterTherm2()
        {
            DemandChangeSettings();
            serverDevice.ResetFilterTherm2();
        }
        /// <summary>
        /// The filter getters return DoubleEx rather than double, so the server device can signal
        /// an undefined value instead of a number.
        /// </summary>
        public override DoubleEx GetFilterTherm1TimeConstant()
        {
            DemandChangeSettings();
            return serverDevice.GetFilterTherm1TimeConstant();
        }
        public override DoubleEx GetFilterTherm2TimeConstant()
        {
            DemandChangeSettings();
            return serverDevice.GetFilterTherm2TimeConstant();
        }
        public override DoubleEx GetFilterTherm1Shift()
        {
            DemandChangeSettings();
            return serverDevice.GetFilterTherm1Shift();
        }
        public override DoubleEx GetFilterTherm2Shift()
        {
            DemandChangeSettings();
            return serverDevice.GetFilterTherm2Shift();
        }
        #endregion //Thermostatfilters

        #region Heatsinks

        /// <summary>
        /// Send an order to the controller. This method returns when the command is registered.
        /// </summary>
        /// <param name="temperature">Temperature of the standard bath in Celcius</param>
        public override void SetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks)
        {
            // Only the temperature is forwarded to the server device's setTargetTemperature. The
            // command is registered there, and the method returns without waiting for the bath to
            // reach it.
            DemandChangeSettings();
            serverDevice.setTargetTemperature(temperature);
        }

        public override void StartTemperatureScan(double end, double duration, bool activateHeatsinkRegulators, HeatsinkId[] idHeatsinks)
        {
            DemandChangeSettings();
        }

        /// <summary>
        /// Used when resuming a suspended scan.
        /// </summary>
        /// <param name="timeStartScan">The absolute start time of the temperature scan</param>
        /// <param name="startTemperature">Start temperature</param>
        /// <param name="endTemperature">End temperature</param>
        /// <param name="duration">yet to be completed scan duration</param>
        public override void ResumeTemperatureScan(AbsTime timeStartScan, double startTemperature, double endTemperature, double duration)
        {
            DemandChangeSettings();
        }
        public override bool IsTemperatureValid(double temperature)
        {
            return true;
        }

        public override DoubleRange ValidTemperatureRange
        {
            get { return new DoubleRange(4.0, 150.0); }
        }

        public override double ApproximateDurationUntilTargetTemperatureReached()
        {
            DemandViewDevice();
            return 0.0;
        }
        #endregion

        #region Contained device set changed
        /// <summary>
        /// Ugly hack to send notification about contained device set change.
        /// </summary>
        protected internal virtual void ReportContainedDeviceSetChanged()
        {
            // The debug line goes to the server device's advanced logger before the notification
            // is raised.
            serverDevice.AdvancedLogger.Debug("TAM4ThermostatDeviceImpl.ReportContainedDeviceSetChanged()");
            // Raises the base-class event so clients learn that the set of contained devices
            // changed.
            OnContainedDeviceSetChanged();
        }
        #endregion

        #region Thermostat

        
        /// <summary>
        /// The target temperature is read from the stored persistent "finalTemperature" entry, not
        /// by asking the server device, so it reflects whatever has been written into the data set.
        /// </summary>
        public override double readTargetTemperature()
        {
            DemandViewDevice();
            return this.ThermostatData.getRawFloat("persistentData.publicData.finalTemperature");
        }
                
        public override double ReadCurrentTemperature()
        {
            DemandViewDevice();
            // The value object is fetched by path and cast to FloatValue only on the first call.
            // Later calls read the same object through Get(), so they see its current content
            // without another lookup.
            if (bathTemperatureValue == null)
            {
                bathTemperatureValue = (FloatValue)ThermostatData.getValue("volatileData.publicData.stateData.bathTemperature");
            }
            // An invalid DoubleEx becomes double.NaN, so callers of this double-returning method
            // must test for NaN rather than expect an exception.
            DoubleEx temp = bathTemperatureValue.Get();
            if (!temp.Valid)
                return double.NaN;
            return temp.Value;
        }

        /// <summary>
        /// Averages bath temperature over the most recent windowWidth time units of the
        /// "bathTAverage" history. Example: with time stamps running from 0 to 100 and windowWidth
        /// 30, lastTime is 100 and the integral covers 70 to 100.
        /// </summary>
        public override DoubleEx GetAverageTemperature(double windowWidth)
        {
            DemandViewDevice();
            TableValue tab = GetHistory("bathTAverage");

            double lastTime;
            // The read lock is held only while the table height and the time bounds are checked.
            // It is released before the integration starts.
            using (tab.lockNonRecursive(LockType.READ))
            {
                int height = tab.getHeight();
                // An empty history gives Undefined, because there is no last row to take lastTime
                // from.
                if (height == 0)
                    return DoubleEx.Undefined;
                IDoubleVector times = tab.getTimeColumn("time");
                lastTime = times[height - 1];
                // If the first stored time is later than the window start, the history does not
                // cover the whole window, and Undefined is returned. Example: the first time is
                // 80, lastTime is 100 and windowWidth is 30, so 80 > 70 and no average is
                // computed.
                if (times[0] > lastTime - windowWidth)
                    return DoubleEx.Undefined;
            }
            // The integrator works on the "temperature" column against the "time" column. Its
            // average over [lastTime - windowWidth, lastTime] is the value returned.
            Integrator integrator = new Integrator(tab, "temperature", "time");

            double temp = integrator.calculateAverage(lastTime - windowWidth, lastTime);
            // A result that DoubleUtilities.IsValid rejects is reported as Undefined rather than
            // passed on as a raw double.
            if (!DoubleUtilities.IsValid(temp))
            {
                return DoubleEx.Undefined;
            }
            return (DoubleEx)temp;
        }
        #region Points outside temperature range before failure

        /// <summary>
        /// Determines whether the software platinum monitor checks against the
        /// default temperature ranges defined by the hardware.
        /// </summary>
        public override bool EnableHardwareDefaultPtRangeCheck
        {
            // Reading requires view-advanced rights and writing requires change-advanced rights.
            // The flag is stored directly in persistent public data under "platinum.rangeCheck".
            get
            {
                DemandViewAdvancedSettings();
                return ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck.enableHardwareDefault");
            }
            set
            {
                DemandChangeAdvancedSettings();
                // The flag is written to the data set first, and only then is the change reported
                // as an advanced action success.
                ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck.enableHardwareDefault", value);
                serverDevice.AdvancedActionSuccess("Changed EnableHardwareDefaultPtRangeCheck to " + value);
            }
        }

        public override bool EnableSoftwareDefaultPtRangeCheck
        {
            get
            {
                DemandViewAdvancedSettings();
                return Convert.ToBoolean(ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck.enableSoftwareDefault"));
            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck.enableSoftwareDefault", value);
                serverDevice.AdvancedActionSuccess("Changed EnableSoftwareDefaultPtRangeCheck to " + value);
            }
        }

        /// <summary>
        /// This property is stored under the key "enableSecondaryPtWatchdog". Unlike most advanced
        /// setters here, its setter logs no success message.
        /// </summary>
        public override bool EnableTankTopPtRangeCheck
        {
            get
            {
                DemandViewAdvancedSettings();
                return Convert.ToBoolean(ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck." +
                    "enableSecondaryPtWatchdog"));
            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck." +
                    "enableSecondaryPtWatchdog", value);
            }
        }

        /// <summary>
        /// Stored under "enableSecondaryPtDiscrepancyWatchdog". Like the previous property, its
        /// setter writes the flag without an AdvancedActionSuccess message.
        /// </summary>
        public override bool EnableTankTopPtDiscrepancyCheck
        {
            get
            {
                DemandViewAdvancedSettings();
                return Convert.ToBoolean(ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck." +
                    "enableSecondaryPtDiscrepancyWatchdog"));
            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck." +
                    "enableSecondaryPtDiscrepancyWatchdog", value);
            }
        }
        #endregion

        #region Temperature ranges

        public override void SetPtWatchdogRange(double minTemperature, double maxTemperature)
        {
            DemandChangeAdvancedSettings();
        }

        /// <summary>
        /// The minimum may be null; it is passed through DoubleEx.FromNullable instead of being
        /// stored as a plain number. The maximum is always written as given.
        /// </summary>
        public override void SetPtCheckOverrideRange(double? minTemperature, double maxTemperature)
        {
            DemandChangeAdvancedSettings();
            DataSet overrideRange = ThermostatData.getDataSet("persistentData.publicData.platinum.rangeCheck");
            // Both override bounds are written while holding a write lock on the "rangeCheck"
            // DataSet. Other lock holders therefore never see a new low bound paired with an old
            // high bound.
            using (overrideRange.Lock(LockType.WRITE))
            {
                overrideRange.setFloat("lowOverride", DoubleEx.FromNullable(minTemperature));
                overrideRange.setFloat("highOverride", maxTemperature);
            }
            // A null minimum interpolates as an empty string. For example, null and 150 are logged
            // as "(, 150)".
            serverDevice.AdvancedActionSuccess($"Changed PtCheckOverrideRange to ({minTemperature}, {maxTemperature})");
        }
        #endregion

        #region Enable various features

        /// <summary>
        /// Stored as "enableOverride" next to the lowOverride and highOverride values written by
        /// SetPtCheckOverrideRange.
        /// </summary>
        public override bool EnablePtRangeCheckOverride
        {
            get
            {
                DemandViewAdvancedSettings();
                return ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck.enableOverride");
            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck.enableOverride", value);
                serverDevice.AdvancedActionSuccess("Changed EnablePtRangeCheckOverride to " + value);
            }
        }

        /// <summary>
        /// A new CriticalTempRangeOverrideManager is created on each call. The returned
        /// PersistentHandle is the caller's only reference to the added override.
        /// </summary>
        public override PersistentHandle AddCriticalTemperatureRangeOverride(RangeEx range)
        {
            DemandChangeSettings();
            CriticalTempRangeOverrideManager manager = new CriticalTempRangeOverrideManager();
            return manager.AddOverride(range);
        }

        /// <summary>
        /// Stored in persistent public data under "platinum". The getter returns the raw float
        /// without any validity check.
        /// </summary>
        public override double MaxIsothermalStdDev
        {
            get
            {
                DemandViewAdvancedSettings();
                return ThermostatData.getRawFloat("persistentData.publicData.platinum.maxIsothermalStdDev");
            }
            // The accepted range is greater than 0 and at most 1. For example, 0.5 is stored, 1.0
            // is stored, 1.5 fails, 0.0 fails, and any value DoubleUtilities.IsValid rejects also
            // fails.
            set
            {
                DemandChangeAdvancedSettings();
                // Validation errors are thrown inside this try block and then caught below. The
                // caller sees no exception; the outcome is reported only through
                // AdvancedActionSuccess or AdvancedActionFailure.
                try
                {
                    if (!DoubleUtilities.IsValid(value))
                    {
                        throw new ArgumentException();
                    }
                    if (value > 1.0)
                    {
                        throw new ArgumentException("Max standard deviation must be less than 1");
                    }
                    if (value <= 0.0)
                    {
                        throw new ArgumentException("Max standard deviation must be greater than 0");
                    }
                    // This line is reached only after all three checks pass, so an invalid value
                    // never reaches the data set.
                    ThermostatData.setFloat("persistentData.publicData.platinum.maxIsothermalStdDev", value);
                    serverDevice.AdvancedActionSuccess(string.Format("Set the max isothermal standard deviation to {0}K", value));
                }
                catch (Exception e)
                {
                    // The caught exception is passed along with the failure message, so the reason
                    // (for example "must be greater than 0") is kept with the report.
                    serverDevice.AdvancedActionFailure($"Failed to set the max isothermal standard deviation to {value}K", e);
                }
            }
        }

        /// <summary>
        /// Stored next to maxIsothermalStdDev under "platinum". This watchdog flag and that limit
        /// are read from the same persistent section.
        /// </summary>
        public override bool EnableIsothermalStdDevWatchdog
        {
            get
            {
                DemandViewAdvancedSettings();
                return ThermostatData.getRawBoolean("persistentData.publicData.platinum.enableIsothermalStdDevWatchdog");

            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.platinum.enableIsothermalStdDevWatchdog", value);
                serverDevice.AdvancedActionSuccess("Changed EnableIsothermalStdDevWatchdog to " + value);
            }
        }

        public override double IsothermalWatchdogSuspension
        {
            get
            {
                DemandViewDevice();
                return 0.0;
            }
            set
            {
                DemandChangeSettings();
            }
        }

        public override void AddIsothermalWatchdogSuspension(double duration)
        {
            DemandChangeSettings();
        }

        /// <summary>
        /// Stored under "fuseSettings", separate from the "platinum" range-check section.
        /// </summary>
        public override bool EnableFuseCheck
        {
            get
            {
                DemandViewAdvancedSettings();
                return ThermostatData.getRawBoolean("persistentData.publicData.fuseSettings.enableFuseWatchdog");
            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.fuseSettings.enableFuseWatchdog", value);
                serverDevice.AdvancedActionSuccess("Changed EnableFuseCheck to " + value);
            }
        }

        /// <summary>
        /// Stored under "fanSettings" as "enableFanWatchdog".
        /// </summary>
        public override bool EnableFanCheck
        {
            get
            {
                DemandViewAdvancedSettings();
                return Convert.ToBoolean(ThermostatData.getRawBoolean("persistentData.publicData.fanSettings.enableFanWatchdog"));
            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.fanSettings.enableFanWatchdog", value);
                serverDevice.AdvancedActionSuccess("Changed EnableFanCheck to " + value);
            }
        }

        /// <summary>
        /// Stored directly under persistent public data, not inside a settings subsection.
        /// </summary>
        public override bool EnableElectronicsTemperatureCheck
        {
            get
            {
                DemandViewAdvancedSettings();
                return Convert.ToBoolean(ThermostatData.getRawBoolean("persistentData.publicData.enableElectronicsTemperatureWatchdog"));
            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.enableElectronicsTemperatureWatchdog", value);
                serverDevice.AdvancedActionSuccess("Changed EnableElectronicsTemperatureCheck to " + value);
            }
        }

        /// <summary>
        /// The property is named EnableHardwareMonitor, while the logged message says
        /// "EnableHardwareMonitorCheck".
        /// </summary>
        public override bool EnableHardwareMonitor
        {
            get
            {
                DemandViewAdvancedSettings();
                return Convert.ToBoolean(ThermostatData.getRawBoolean("persistentData.publicData.enableHardwareMonitor"));
            }
            set
            {
                DemandChangeAdvancedSettings();
                ThermostatData.setBoolean("persistentData.publicData.enableHardwareMonitor", value);
                serverDevice.AdvancedActionSuccess("Changed EnableHardwareMonitorCheck to " + value);
            }
        }

        #endregion

        /// <summary>
        /// Serializes a Value into text through a StringDatasetOutputStream, with "root" as the
        /// top-level name. A null value returns null instead of an empty string.
        /// </summary>
        private string ValueToString(Value val)
        {
            if (val == null)
                return null;
            StringDatasetOutputStream sdos = new StringDatasetOutputStream();
            // The value's lock is held for the whole write, so it cannot change partway through
            // serialization.
            using (val.Lock(LockType.WRITE))
            {
                val.write(sdos, PlainWriteContext.WriteContext, "root", null);
            }
            return sdos.ToString();
        }

        /// <summary>
        /// Requires view-advanced rights. The result is the text form of the private temperature
        /// calibration vector, which is the same vector that the CalibrationState getter inspects.
        /// </summary>
        public override string GetTemperatureCalibrationDataString()
        {
            DemandViewAdvancedSettings();
            VectorValue calVec = serverDevice.ThermostatData.getVector("persistentData.privateData.temperatureCalibrationVector");
            return ValueToString(calVec);
        }

        #region Board info

        public override string ReadInfo(int board)
        {
            DemandChangeAdvancedSettings();
            return "";
        }

        public override void WriteInfo(int board, string info)
        {
            DemandChangeAdvancedSettings();
            try
            {
                serverDevice.AdvancedActionSuccess(string.Format("Info written to board no. {0}: {1}", board, info));
            }
            catch (Exception)
            {
                serverDevice.AdvancedActionFailure(string.Format("Failed to write info to board no. {0}", board));
            }
        }

        public override string ReadType(int board)
        {
            DemandChangeAdvancedSettings();
            return "";
        }

        public override void WriteType(int board, string type)
        {
            DemandChangeAdvancedSettings();
            try
            {
                serverDevice.AdvancedActionSuccess(string.Format("Type written to board no. {0}: {1}", board, type));
            }
            catch (Exception e)
            {
                serverDevice.AdvancedActionFailure(string.Format("Failed to write type to board no. {0}", board), e);
            }
        }
        #endregion

        #region TAM communications
        public override int RPCVersion
        {
            get { return 0; }
        }

        public override int Slot
        {
            get { return 0; }
        }
        #endregion


        #region Calibration

        public override double CouplerTau
        {
            get
            {
                DemandViewAdvancedSettings();
                return 0.0;
            }
            set
            {
                DemandChangeAdvancedSettings();
            }
        }

        public override void CalibratePtToMeasuredTemperature(double measuredTemperature)
        {
            DemandChangeAdvancedSettings();
        }

        #region PT Calibration
        public override FullPtCalibrationPoint[] GetPtCalibrationPoints(bool approximateTemperature)
        {
            DemandViewAdvancedSettings();
            FullPtCalibrationPoint[] stub = new FullPtCalibrationPoint[1];
            stub[0] =new FullPtCalibrationPoint();
            return stub;
        }

        public override void RemovePtCalibrationPoint(FullPtCalibrationPoint calibrationPoint)
        {
            DemandChangeAdvancedSettings();
        }
        #endregion

        #region Heatflow Calibration
        /// <summary>
        /// Ugly hack to send notification about heatflow calibration point set change.
        /// </summary>
        internal void ReportHeatflowCalibrationPointSetChanged()
        {
            // Raises the heatflow calibration point-set event directly on this object, with
            // EventArgs.Empty, for server-side code.
            heatflowCalibrationPointSetChanged.Invoke(this, EventArgs.Empty);
        }

        public override void SampleAndAddHeatflowCalibrationPoint(HeatflowSampleType sampleType)
        {
            DemandChangeAdvancedSettings();
        }

        public override HeatflowCalibrationPoint[] GetHeatflowCalibrationPoints()
        {
            DemandViewAdvancedSettings();
            return new HeatflowCalibrationPoint[1] { new HeatflowCalibrationPoint(new DataSet()) };
        }

        public override void RemoveHeatflowCalibrationPoint(HeatflowCalibrationPoint calibrationPoint)
        {
            DemandChangeAdvancedSettings();
        }

        public override ParameterSet PreviewHeatflowCalibration(bool bold)
        {
            DemandViewAdvancedSettings();
            return new ParameterSet(new Parameter("bogus",0.0));
        }

        public override void CommitHeatflowCalibration(bool bold, ParameterSet parameterSet)
        {
            DemandChangeAdvancedSettings();
        }

        public override void PerformHeatflowCalibration(bool bold)
        {
            DemandChangeAdvancedSettings();
        }

        public override void RestoreDefaultCoolerParameters()
        {
            DemandChangeAdvancedSettings();
        }

        public override void RestoreDefaultAbsoluteBathRegulationParameters()
        {
            DemandChangeAdvancedSettings();
        }

        public override void StartHarmonicOscillation(double period, double amplitude)
        {
            DemandChangeSettings();
        }
        #endregion

        #region Temperature range calibration
        /// <summary>
        /// Ugly hack to send notification about temperature range calibration schedule change.
        /// </summary>
        internal void ReportTemperatureRangeCalibrationScheduleChanged()
        {
            // Raises the temperature-range calibration schedule event with this object as sender
            // and EventArgs.Empty as arguments.
            temperatureRangeCalibrationScheduleChanged.Invoke(this, EventArgs.Empty);
        }

        public override void PerformTemperatureRangeCalibration(double[] temperatures, bool append)
        {
            DemandChangeAdvancedSettings();
        }

        public override string[] GetTemperatureRangeCalibrateeCandidates()
        {
            return new string[0];
        }

        public override ScheduledSystemCalibrationPoint[] GetTemperatureRangeCalibrationSchedule()
        {
            return new ScheduledSystemCalibrationPoint[0];
        }

        public override void EnqueueTemperatureCalibration(ScheduledSystemCalibrationPoint pt)
        {
            DemandChangeAdvancedSettings();
        }

        public override void RemoveTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint pt)
        {
            DemandChangeAdvancedSettings();
        }

        public override void ModifyTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint oldPt, ScheduledSystemCalibrationPoint modifiedPt)
        {
            DemandChangeAdvancedSettings();
        }

        public override void StartTemperatureRangeCalibration(string[] idCalibratees, bool append)
        {
            DemandChangeAdvancedSettings();
        }

        public override void StopTemperatureRangeCalibration()
        {
            DemandChangeAdvancedSettings();
        }
        #endregion

        #region Overflow pump override

        public override bool OverflowPumpOverride
        {
            set
            {
                DemandChangeAdvancedSettings();
            }
            get
            {
                DemandViewAdvancedSettings();
                return false;
            }
        }

        public override void ReSetUseOverflowPump()
        {
            DemandChangeAdvancedSettings();
        }
        #endregion
        #endregion

        #region Vacuum pump

        public override bool ImplementsVacuumPump
        {
            get { return false; }
        }

        /// <summary>
        /// Ugly hack to send vacuum pump change events
        /// </summary>
        internal void ReportVacuumPumpActiveChanged()
        {
            // Lets server-side code raise the vacuum-pump-active notification through the base
            // class.
            OnVacuumPumpActiveChanged();
        }

        public override bool VacuumPumpActive
        {
            set
            {
                DemandChangeSettings();
            }
            get
            {
                DemandViewDevice();
                return false;
            }
        }

        #endregion

        #region Drift mode

        public override bool DriftModeOverride
        {
            set
            {
                DemandChangeAdvancedSettings();
            }
            get
            {
                DemandViewAdvancedSettings();
                return false;
            }
        }

        public override void CheckDrift(bool checkpoint, bool calculateUOffset, bool setRT, bool setSetPoint)
        {
            DemandChangeAdvancedSettings();
        }

        public override void SetDriftModeConstants(double seebeck, double tau)
        {
            DemandChangeAdvancedSettings();
        }

        public override void SetDriftModeUOffset(double uOffset, bool updateCheckpoint, bool setRT, bool setSetPoint)
        {
            DemandChangeAdvancedSettings();
        }

        public override void SetDriftModeCouplerTau(double tau)
        {
            DemandChangeAdvancedSettings();
        }

        public override bool DriftModeDiffCouplerEnable
        {
            set
            {
                DemandChangeAdvancedSettings();
            }
            get
            {
                DemandViewAdvancedSettings();
                return false;
            }
        }
        #endregion

        #region Preregulation
        public override void SetPreThermostatTargetTemperature(double temperature)
        {
            DemandChangeAdvancedSettings();
        }


        public override bool EnablePrethermostatRegulation
        {
            set
            {
                DemandChangeAdvancedSettings();
            }
            get
            {
                DemandViewAdvancedSettings();
                return false;
            }
        }

        #endregion

        #region Machine
        /// <summary>
        /// This just resets, it does not test the prethermostat.
        /// </summary>
        public override void ResetPreThermostat()
        {
            DemandChangeSettings();
        }
        #endregion

        #region Scanning
        public override ScanData CurrentScan
        {
            get
            {
                return new ScanData(0.0, 0.0, new AbsTime(), new AbsTime());
            }
        }

        /// <summary>
        /// Ugly hack to send notification about scan events.
        /// </summary>
        /// <param name="scanData"></param>
        internal void ReportScanStarted(ScanData scanData)
        {
            // Hands the scan data unchanged to the base class, which raises the scan-started
            // notification.
            DoReportScanStarted(scanData);
        }

        /// <summary>
        /// Ugly hack to send notification about scan events.
        /// </summary>
        /// <param name="scanData"></param>
        internal void ReportScanEnded(ScanData scanData)
        {
            // Hands the scan data unchanged to the base class for the scan-ended notification.
            DoReportScanEnded(scanData);
        }

        /// <summary>
        /// Ugly hack to send notification about scan events.
        /// </summary>
        internal void ReportScanAborted()
        {
            // The abort notification carries no scan data, unlike the started and ended reports.
            DoReportScanAborted();
        }

        /// <summary>
        /// Ugly hack to send notification about scan events.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="temperature"></param>
        internal void ReportTargetTemperatureSet(AbsTime time, double temperature)
        {
            // Passes both the time the target was set and the target temperature to the base
            // class.
            DoReportTargetTemperatureSet(time, temperature);
        }

        /// <summary>
        /// Ugly hack to send notification about scan events.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="temperature"></param>
        internal void ReportTargetTemperatureReached(AbsTime time, double temperature)
        {
            // Passes both the time the target was reached and the reached temperature to the base
            // class.
            DoReportTargetTemperatureReached(time, temperature);
        }
        #endregion
        #endregion
    }
}
