namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Fluke1523 
{
    #region usings...


    using GaltaVan.DataSets;
    using GaltaVan.Util;
    using GaltaVan.LabAssistant.Devices.DeviceTypes;
    using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
    using GaltaVan.LabAssistant.Devices.DeviceTypes.Instruments;
    using GaltaVan.LabAssistant.Security;

    #endregion
    /// <summary>
    /// Interface to fluke OS1523 thermometer.
    /// </summary>
    public class Fluke1523Interface : DeviceInterface {

        /// <summary>
        /// The factory checks wanted capabilities against this set, so any request that needs a
        /// capability is refused.
        /// </summary>
        internal static readonly DeviceCapabilityCollection DefaultCapabilities = DeviceCapabilityCollection.Empty;

        private Fluke1523Device device;

        /// <summary>
        /// Constructs a device interfaces for the specified device.
        /// </summary>
        public Fluke1523Interface(ServerConnection connection, Fluke1523Device device)
            : base(connection) {

            this.device = device;
            this.Init();
        }

        /// <summary>
        /// Create an interface from recreation data.
        /// </summary>
        public Fluke1523Interface(ServerConnection connection, DeviceManager deviceManager, Value recreationData)
            : base(connection) {

            // The recreation data must be the StringValue made by GetRecreationDataImpl; any other
            // Value type fails the cast.
            string idDevice = ((StringValue)recreationData).Get();

            // A device with this id that is not a Fluke 1523 makes the cast throw instead of
            // reaching the null check.
            this.device = (Fluke1523Device)deviceManager.GetDeviceWithId(idDevice);

            // An unknown id is reported as DeviceNotFoundException rather than leaving an
            // interface with no device.
            if (device == null) {
                throw new DeviceNotFoundException(idDevice);
            }

            this.Init();
        }

        private void Init() {
        }

        /// <summary>
        /// Returns a unique identifier for the interface.
        /// </summary>
        public override string getTypeIdentifier() {
            return "thermometer.fluke";
        }

        /// <summary>
        /// A short human readable name suitable for labeling the interface.
        /// </summary>
        public override string Name {
            get {
                return device.Name;
            }
        }

        /// <summary>
        /// When connecting to a calorimotor server, we need to recreate device interfaces
        /// on the client, and in order to do this, we need something we can feed to a factory.
        /// </summary>
        protected override Value GetRecreationDataImpl() {
            // Only the device id is sent; the recreating constructor looks the device up again by
            // this id.
            return new StringValue(device.IdDevice);
        }

        #region IKjhDevice Members

        /// <summary>
        /// Retrieves the devices wrapped by this interface.
        /// </summary>
        public override Device[] getDevices() {
            // A new array is built on each call, so callers cannot change the interface's device
            // through it.
            Device[] devices = new Device[1];
            devices[0] = device;
            return devices;
        }

        /// <summary>
        /// Indicates to what extent this interface is capable of performing specific operations
        /// </summary>
        public override DeviceCapabilityCollection Capabilities {
            get {
                return DefaultCapabilities;
            }
        }

        /// <summary>
        /// Compares to see if two interfaces wrap the same device.
        /// </summary>
        public override bool IsSameInterface(DeviceInterface other) {
            // Exact type comparison, so a subclass of this interface never counts as the same
            // interface even on the same device.
            return (other.GetType() == typeof(Fluke1523Interface)) &&
                (((Fluke1523Interface)other).device == this.device);
        }

        #endregion

        /// <summary>
        /// Retrieves a single bit of data from the device
        /// </summary>
        public override Value getValue(string name) {
            // No single values are served through this interface; callers always get null.
            return null;
        }

        /// <summary>
        /// Retrieves the time-history for one of the device variables
        /// </summary>
        /// <param name="name">The name must be one of the names provided by "getInterestingHistories" or "getHistories".</param>
        public override Value getHistory(string name) {
            // A missing or unreadable history gives null instead of a DataSetException.
            try {
                return device.GetHistory(name);
            } catch (DataSetException) {
            }
            return null;
        }
        /// <summary>
        /// Gets the localized name of the history with the given key.
        /// </summary>
        public override string getLocalizedHistoryName(string key) {
            // A history without a localized name gives null instead of a DataSetException.
            try {
                return device.GetHistoryLocalizedName(key);
            } catch (DataSetException) {
            }
            return null;
        }


        /// <summary>
        /// Gets a description of how the history with the given key should be interpreted.
        /// </summary>
        public override string GetHistoryHeritage(string key) {
            return null;
        }


        /// <summary>
        /// Retrieves a list of interesting names to be used in connection with getHistory.
        /// </summary>
        public override string[] getInterestingHistories() {
            // A new array each call; "temperature" maps to "histories.temperature" in the device
            // data.
            string[] names = { "temperature" };
            return names;
        }
        /// <summary>
        /// Retrieves a list of names (even the uninteresting) to be used in connection 
        /// with getHistory. Note that getInterestingHistories() returns a subsequence of this
        /// list.
        /// </summary>
        public override string[] getHistories() {
            // Appending an empty array gives the same names, so all histories are also the
            // interesting ones.
            return ArrayUtilities.AddRange(getInterestingHistories(), new string[0]);
        }
    }
}
