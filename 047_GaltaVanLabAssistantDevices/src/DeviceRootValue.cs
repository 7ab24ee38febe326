using System;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices {
    /// <summary>
    /// DataSet value class that can be used as a root value to store a devices data.
    /// </summary>
    [Serializable]
    public class DeviceRootValue : RootValue {

        static DataType type = new WrappedValue.WrappedType("DeviceRoot", typeof(DeviceRootValue));

        /// <summary>
        /// The time origin is the application start time for every construction path.
        /// </summary>
        public DeviceRootValue() : base(type) { header.setTimeOrigin(LabAssistantCore.ApplicationStartTime); }

        /// <summary>
        ///  Interface for resolving devices by their ids.
        /// </summary>
        public interface IDeviceResolver {
            /// <summary>
            /// Resolves the device associated with a particular id (as specified by IdDevice property).
            /// </summary>
            /// <param name="idDevice">The id of the device.</param>
            /// <returns>The device object for the specified id, null iff no such device is known.</returns>
            Device Resolve(string idDevice);
        }

        static IDeviceResolver s_deviceResolver;

        /// <summary>
        /// Gets or sets the IDeviceResolver that will be used to resolve devices by their ids.
        /// </summary>
        public static IDeviceResolver DeviceResolver {
            get { return s_deviceResolver; }
            set { s_deviceResolver = value; }
        }

        string deviceId;
        string deviceName;
        string deviceSerialNumber;
        DeviceRootReference rootReference;
        bool rootReferenceResolved;

        HeadedValue header = new HeadedValue(null);

        /// <summary>
        /// Constructs a DeviceRootValue object with the specified root reference.
        /// </summary>
        /// <param name="rootReference">The root to which the DeviceRootValue relates.</param>
        /// <seealso cref="DeviceRootReference">
        /// </seealso>
        public DeviceRootValue(RootReference rootReference) : base(type) {
            // Throws InvalidCastException if the reference is not a DeviceRootReference.
            this.rootReference = (DeviceRootReference)rootReference;
            rootReferenceResolved = true;
            header.setTimeOrigin(LabAssistantCore.ApplicationStartTime);
            // Failures while reading name or device leave identity fields partly unset instead of
            // aborting construction.
            try {
                deviceName = rootReference.Name;
                Device synthDevice = this.rootReference.getDevice();
                if (synthDevice != null) {
                    deviceId = synthDevice.IdDevice;
                    deviceSerialNumber = synthDevice.SerialNumber;
                }
            } catch (Exception) {
                // Ignore possible exceptions
                // (Argument exception, if a wrapped device, and transient root is later requested.)
            }
        }

        /// <summary>
        /// Copy constructor. Support for value copying paradigm.
        /// </summary>
        /// <param name="other"></param>
        public DeviceRootValue(DeviceRootValue other) : base(type) {
            rootReference = other.rootReference;
            deviceId = other.deviceId;
            deviceName = other.deviceName;
            deviceSerialNumber = other.deviceSerialNumber;
            rootReferenceResolved = other.rootReferenceResolved;
            header.setTimeOrigin(LabAssistantCore.ApplicationStartTime);
        }
        protected override Value cloneMe() {
            return new DeviceRootValue(this);
        }

        /// <summary>
        /// Resolves the device root value by locating the associated device through the installed device resolver.
        /// </summary>
        /// <param name="allowUI">Not used by this implementation.</param>
        /// <param name="forceUpdate">Specifies whether root reference should be resolved again, even if it has already been resolved and found (i.e. exists). By default, root is not resolved again.</param>
        public override void Resolve(bool allowUI, bool forceUpdate) {
            // Only re-resolves when unresolved or forced; without a stored id the current
            // reference is kept unchanged.
            if (rootReference == null || forceUpdate) {
                Device synthDevice = null;
                IDeviceResolver deviceResolver = s_deviceResolver;
                if (deviceId != null) {
                    if (deviceResolver != null) {
                        synthDevice = deviceResolver.Resolve(deviceId);
                    }
                    // A missing resolver and an unknown id both leave the reference null.
                    if (synthDevice != null) {
                        rootReference = DeviceRootReference.GetRootReference(synthDevice);
                    } else {
                        // Device not found
                        rootReference = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the root reference this value has been resolved to, or null if it has not been resolved.
        /// </summary>
        public override RootReference RootReference {
            get {
                return rootReference;
            }
        }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        public override string RootName {
            get {
                if (rootReference != null) {
                    return rootReference.Name;
                }
                return deviceName;
            }
        }

        /// <summary>
        /// Prefers live values from the resolved reference; non-fatal failures fall back to the
        /// stored identity fields.
        /// </summary>
        protected override Value getValue() {
            DataSet dataSet = new DataSet();
            dataSet.BeginBuild();
            bool valuesSet = false;
            if (rootReference != null) {
                try {
                    dataSet.setString("deviceName", rootReference.Name);
                    dataSet.setString("deviceId", rootReference.getDevice().IdDevice);
                    dataSet.setString("deviceSerialNumber", rootReference.getDevice().SerialNumber);
                    valuesSet = true;
                } catch (Exception ex) {
                    if (ExceptionManager.IsFatalException(ex)) {
                        throw;
                    }
                }
            }
            if (!valuesSet) {
                // This is probably a transient value with invalid reference...
                dataSet.setString("deviceName", deviceName);
                dataSet.setString("deviceId", deviceId);
                dataSet.setString("deviceSerialNumber", deviceSerialNumber);
            }
            dataSet.EndBuild();
            return dataSet;
        }

        /// <summary>
        /// Loading new identity drops the reference, so Resolve must run again before RootReference
        /// is usable.
        /// </summary>
        protected override void setValue(Value value) {
            DataSet dataSet = (DataSet)value;
            deviceName = dataSet.getString("deviceName");
            deviceId = dataSet.getString("deviceId");
            deviceSerialNumber = dataSet.getString("deviceSerialNumber");

            rootReference = null;
            rootReferenceResolved = false;
        }

        /// <summary>
        /// Registers the corresponding root type id with the DataTypeManager. Also registers class
        /// as root, associating the root type with a DeviceRootReference.
        /// </summary>
        public static void RegisterType() {
            DataTypeManager.register(type);
            RootValue.RegisterRootValue(typeof(DeviceRootValue), typeof(DeviceRootReference));
        }
    }
}
