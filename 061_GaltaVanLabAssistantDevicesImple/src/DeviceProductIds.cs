namespace GaltaVan.LabAssistant.Devices.Implementations.Hart {
    /// <summary>
    /// Define devicde product ids not defined in commmon yet.
    /// </summary>
    public class DeviceProductIds {
        /// <summary>
        /// Devices of type Hart 1522 Thermometer gets product id "Hart1522".
        /// </summary>
        public const string PIDHartThermometer1522 = "Hart1522";
        /// <summary>
        /// Devices of type Fluke 1523 Thermometer gets product id "Fluke1523".
        /// </summary>
        public const string PIDFlukeThermometer1523 = "Fluke1523";
    }
}
