/*
 * Abstract base for Hart 1522 thermometer devices: it holds the DataSet passed at construction and
 * serves value and history lookups from it, while derived classes implement reading the current
 * temperature and its average. Hart1522Interface calls GetHistory and GetHistoryLocalizedName,
 * catching DataSetException as null, and PublicData hands the framework only the "histories"
 * sub-set.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522 {

    using GaltaVan.LabAssistant.Devices.Implementations;
    using GaltaVan.LabAssistant.Devices.DeviceTypes;
    using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
    using GaltaVan.LabAssistant.Devices.DeviceTypes.Instruments;
    using GaltaVan.DataSets;
    using GaltaVan.Util;

    /// <summary>
    /// Abstract device for a hart Hart 1522 Thermometer.
    /// </summary>
    public abstract class Hart1522Device : ServedDevice, ICurrentTemperatureReader {

        /// <summary>
        /// Assigned once by the constructor and never changed here, so all lookups share this one
        /// data set.
        /// </summary>
        private DataSet data;

        /// <summary>
        /// Creates a device.
        /// </summary>
        public Hart1522Device(IServerDeviceBase serverDevice, DataSet data)
            : base(serverDevice) {
            this.data = data;
        }

        protected DataSet Data {
            get {
                return this.data;
            }
        }

        /// <summary>
        /// typeof on the abstract class, not GetType, so every subclass returns the same type id.
        /// </summary>
        public override string IdDeviceType {
            get { return typeof(Hart1522Device).ToString(); }
        }

        public override DeviceCategory Category {
            get { return DeviceCategoryInternal.Instrument; }
        }

        #region Abstract methods.

        /// <summary>
        /// Reads the current temperature (in Kelvin) measured by the thermometer
        /// </summary>
        public abstract double ReadCurrentTemperature();

        /// <summary>
        /// Overriden in the derived class
        /// </summary>
        public abstract DoubleEx GetAverageTemperature(double windowWidth);
        #endregion

        /// <summary>
        /// Exposes just the "histories" sub-set; other entries are read only through GetValue and
        /// HasValue.
        /// </summary>
        protected override DataSet PublicData {
            get { return this.Data.getDataSet("histories"); }
        }

        public bool HasValue(string path) {
            return Data.exists(path);
        }

        public Value GetValue(string path) {
            return Data.getValue(path);
        }

        /// <summary>
        /// Adds the "histories." prefix, so the interface's only listed name "temperature" becomes
        /// "histories.temperature".
        /// </summary>
        public Value GetHistory(string path) {
            return Data.getValue("histories." + path);
        }

        /// <summary>
        /// Same prefix as GetHistory, keeping a history's name and value under one key.
        /// </summary>
        public string GetHistoryLocalizedName(string path) {
            return Data.getLocalizedName("histories." + path);
        }

    }
}
