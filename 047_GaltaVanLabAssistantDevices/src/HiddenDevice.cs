/*
 * Wraps another device and presents a reduced view of it. Identity and display members (IdDevice,
 * SerialNumber, Name, ShortName, FullName), the logger lookups and the ACO id lookup are forwarded
 * to the wrapped device. Lock, calibration, settings, public-value and device-map members return
 * fixed empty, null or neutral results. Setting Name or ShortName is ignored, but setting
 * SerialNumber writes through to the wrapped device.
 */
using System;
using GaltaVan.ApplicationHost;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Calibrations;
using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Collections;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices {
    public class HiddenDevice : Device {
        private Device actualDevice;

        /// <summary>
        /// The argument is not checked, so a null device makes every forwarding member throw
        /// NullReferenceException.
        /// </summary>
        public HiddenDevice(Device actualDevice) {
            this.actualDevice = actualDevice;
        }

        /// <summary>
        /// Leaves security uninitialised and ignores the category id.
        /// </summary>
        public override void InitSecurity(AcoId deviceCategorySecurityId) {

        }

        protected internal override AcoId GetDeviceAcoId( string internalId ) {
            return actualDevice.GetDeviceAcoId(internalId);
        }

        protected internal override IDetailedLogger GetStandardLogger(string internalId) {
            return actualDevice.GetStandardLogger(internalId);
        }

        protected internal override IDetailedLogger GetSecurityLogger(string internalId) {
            return actualDevice.GetSecurityLogger(internalId);
        }

        /// <summary>
        /// Always reports no owner: the out value is SessionId.Empty and the result is false.
        /// </summary>
        protected override bool GetDeviceLockOwner( string internalId, out SessionId lockOwner )
        {
            lockOwner = SessionId.Empty;
            return false;
        }

        public override UserId[] GetDeviceLockOwners() {
            return new UserId[0];
        }

        public override String IdDeviceType {
            get {
                // Returns this wrapper's own type name, not the wrapped device's. So IdDeviceType
                // differs from the actual device, while IdDevice matches it.
                return typeof(HiddenDevice).ToString();
            }
        }

        public override String IdDevice {
            get {
                return actualDevice.IdDevice;
            }
        }

        public override String SerialNumber {
            get {
                return actualDevice.SerialNumber;
            }
            set {
                // Unlike the Name and ShortName setters, this setter changes the wrapped device.
                actualDevice.SerialNumber = value;
            }
        }

        public override DeviceFileReadError DeviceFileReadError {
            get {
                return DeviceFileReadError.None;
            }
        }

        public override void PermitFileCreation() {

        }

        public override void SaveSettingsNow() {
        }

        public override string GetPersistentDataString() {
            // Returns null rather than an empty string, so there is no persistent data to save.
            return null;
        }

        public override TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes( string idDevice, string containedDevice, String serialNumber, bool reload ) {
            return null;
        }

        public override TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes( string idDevice, string serialNumber, bool reload ) {
            return null;
        }

        public override DeviceCategory Category {
            get {
                return DeviceCategory.Unknown;
            }
        }

        public override String Name {
            get {
                return actualDevice.Name;
            }
            // Assignments are discarded, and the getter keeps returning the wrapped device's name.
            set {
                // Do nothing
            }
        }

        public override void ClearAssignedName()
        {
        }

        public override String ShortName {
            get {
                return actualDevice.ShortName;
            }
            set {
                // Do nothing
            }
        }

        public override String FullName {
            get {
                return actualDevice.FullName;
            }
        }

        public override CalibrationState CalibrationState {
            get {
                return CalibrationState.NotApplicable;
            }
        }

        public override SubDeviceInfoSummary DeviceInfoSummary {
            get {
                return null;
            }
        }

        /// <summary>
        /// Reports NoLock whatever the wrapped device's lock state is.
        /// </summary>
        public override DeviceLockState LockState {
            get {
                return DeviceLockState.NoLock;
            }
        }

        public override Device[] GetContainerDevices()
        {
            return new Device[0];
        }

        protected override GaltaVan.Util.AcquiredRemoteLock Lock( string internalId, string description, DeviceInterfaceLockType lockType ) {
            // Acquires no lock and returns null instead of a lock object.
            return null;
        }

        public override bool HasPublicValue( string path ) {
            // No public values are exposed: HasPublicValue is false, GetPublicValue and
            // GetPublicLocalizedPath return null, and GetPublicValuePaths returns an empty array.
            return false;
        }

        public override Value GetPublicValue( string path ) {
            return null;
        }

        public override string GetPublicLocalizedPath(string path)
        {
            return null;
        }

        public override LocalizedPath[] GetPublicValuePaths( IDataSetFilter filter, bool recurse, bool onlyIncludeLocalizedValues ) {
            return new LocalizedPath[0];
        }

        public Device ActualDevice {
            // Gives callers the wrapped device, the same instance that was passed to the
            // constructor.
            get {
                return actualDevice;
            }
        }
    }
}
