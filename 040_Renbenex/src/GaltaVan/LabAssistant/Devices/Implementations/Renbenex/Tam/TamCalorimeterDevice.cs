/*
 * Abstract base for TAM calorimeter devices that answers the base Device members with fixed
 * values, passes node mapping to DeviceMapTamAir, and leaves data and commands to subclasses.
 * Subclasses supply three data sets: public persistent, private persistent and public volatile.
 * History reads go to the public persistent set under the "histories." key prefix. HasValue and
 * GetValue take one full path, let Lookup choose the data set from its prefix, and query that set
 * with the rest of the path.
 */
using System;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam {
    /*
   * Base class for TAM calorimeter instruments
   * 
   * The base class does not provide a Factory nor a Finder. So even though it looks 
   * like a regular Device the base class is not really a complete device implementation.
   * 
   * Subclasses must override the peristent and volatile data set accessors.
   */

    public abstract class TamCalorimeterDevice : Device {

        /*********************************** 
        * Base Device implementation 
        ************************************/

        // Device file handling *******************

        override public DeviceFileReadError DeviceFileReadError { get { return DeviceFileReadError.DeviceFileOK; } }
        /// <summary>
        /// Does nothing, and DeviceFileReadError always reports DeviceFileOK.
        /// </summary>
        override public void PermitFileCreation() { }

        // Device identity ************************

        override public string IdDeviceType { get { return typeof(TamCalorimeterDevice).ToString(); } }
        /// <summary>
        /// The value is kept in the serialNumber field as given, without checks.
        /// </summary>
        override public string SerialNumber { get { return this.serialNumber; } set { this.serialNumber = value; } }

        // Device saving **************************

        public override void SaveSettingsNow() { }

        // Export/import **************************
        public override string GetPersistentDataString() {
            // Returns fixed text rather than any content of the data sets.
            return "Not available";
        }

        // Mapping of device top and bath nodes to user nodes ***************************
        public override TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes(string idDevice, string containedDevice, String serialNumber, bool reload) {
            // The reload flag and identifiers are passed through unchanged.
            return DeviceMapTamAir.GetThermostatNodes(idDevice, containedDevice, serialNumber, reload);
        }

        public override TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes(string idDevice, string serialNumber, bool reload) {
            return DeviceMapTamAir.GetCalorimeterNodes(idDevice, serialNumber, reload);
        }

        // Device category ***************************

        public override DeviceCategory Category { get { return DeviceCategory.DeviceCategoryRenbenex; } }

        /*********************************** 
         * Methods of the TAM class
         ************************************/


        // Data sets mapping

        abstract protected GaltaVan.DataSets.DataSet PublicPersistentData { get; }
        abstract protected GaltaVan.DataSets.DataSet PrivatePersistentData { get; }
        abstract protected GaltaVan.DataSets.DataSet PublicVolatileData { get; }

        // Commands

        // Set operational mode
        abstract public void SetMeasurementType(TamCalorimeterMeasurementType measurementType);

        public GaltaVan.DataSets.TableValue GetHistory(String historyName) {
            // The name is prefixed with "histories.", so a name "X" reads table "histories.X" from
            // the public persistent set.
            GaltaVan.DataSets.TableValue t = this.PublicPersistentData.getTable("histories." + historyName);
            return t;
        }

        public string GetHistoryLocalizedName(String historyName) {
            // Uses the same "histories." key as GetHistory, so both calls with one name refer to
            // the same entry.
            return this.PublicPersistentData.getLocalizedName("histories." + historyName);
        }
        
        // Generic lookup
        private struct DataSetAndPath {
            /// <summary>
            /// Pairs the chosen data set with the path relative to it, so one Lookup result serves
            /// both HasValue and GetValue.
            /// </summary>
            GaltaVan.DataSets.DataSet dataset; string path;
            internal DataSetAndPath(GaltaVan.DataSets.DataSet dataset, string path) { this.dataset = dataset; this.path = path; }
            internal GaltaVan.DataSets.DataSet DataSet { get { return this.dataset; } }
            internal string Path { get { return this.path; } }
        }
        /// <summary>
        /// Checks three distinct prefixes and strips the matched one. For example,
        /// "volatileData.publicData.a.b" gives PublicVolatileData with "a.b". Any other path gives
        /// a null data set, which callers must test. A null path throws NullReferenceException at
        /// StartsWith.
        /// </summary>
        private DataSetAndPath Lookup(string path) {
            if (path.StartsWith("persistentData.publicData.")) {
                return new DataSetAndPath(this.PublicPersistentData, path.Substring("persistentData.publicData.".Length));
            }
            if (path.StartsWith("persistentData.privateData.")) {
                return new DataSetAndPath(this.PrivatePersistentData, path.Substring("persistentData.privateData.".Length));
            }
            if (path.StartsWith("volatileData.publicData.")) {
                return new DataSetAndPath(this.PublicVolatileData, path.Substring("volatileData.publicData.".Length));
            }
            // Both fields are null here; a null DataSet marks the path as unrecognised.
            return new DataSetAndPath(null, null); // nonsense info in all fields
        }
        /// <summary>
        /// An unrecognised prefix gives false rather than an exception.
        /// </summary>
        public bool HasValue(String path) {
            DataSetAndPath o = this.Lookup(path);
            if (o.DataSet == null) { // path was wrong
                return false;
            }
            return o.DataSet.exists(o.Path);
        }
        /// <summary>
        /// An unrecognised prefix throws DataSetException; otherwise the result comes from the
        /// chosen set's getValue.
        /// </summary>
        public GaltaVan.DataSets.Value GetValue(String path) {
            DataSetAndPath o = this.Lookup(path);
            if (o.DataSet == null) {
                throw new GaltaVan.DataSets.DataSetException("Invalid path");
            }
            return o.DataSet.getValue(o.Path);
        }

        // Member fields  ***********************

        string serialNumber = "";

        // Construction *************************

        protected TamCalorimeterDevice() : base() {
        }

        /**************************************************
         * Methods to be overridden by the immediate subclass
         * *************************************************/
        
        // commands *****************************
        
        public abstract void StartGainCalibration();
        public abstract void AbortGainCalibration();
        public abstract void StartRawDynamicsCalibration(bool timeConstantsOnly);
        public abstract void AbortRawDynamicsCalibration();
        /// <summary>
        /// Heater, power and duration go to the subclass as given; this class sets no range for
        /// them.
        /// </summary>
        public abstract void StartHeaterPulse(HeaterId heater, double power, int duration);
        public abstract void AbortHeaterPulse();

        /// <summary>
        /// The two times bound the span of data that the subclass uses to work out the offset.
        /// </summary>
        public abstract void CalculateAndSetOffset(GaltaVan.Util.AbsTime from, GaltaVan.Util.AbsTime to);
        /// <summary>
        /// The model takes the sum and the product of two time constants; for constants 2 and 3 the
        /// arguments are 5 and 6.
        /// </summary>
        public abstract void SetDynamicModel(double tau1PlusTau2, double tau1MulTau2);

    }
}
