using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
    public partial class DeviceProductIds {
        /// <summary>
        /// Product id string for the TAM family, kept as a constant so all code compares against
        /// one spelling.
        /// </summary>
        public const string PID_2277_TAM = "TM_2277";
    }
}

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam {

    /* Enums used by different levels of TAM implementations: */
      
    // The calorimeter control form names the raw measurement the heat flow and the corrected one
    // the dynamic correction; those names share the values.
    public enum TamCalorimeterMeasurementType { Raw, Corrected, HeatFlow = Raw, DynamicCorrection = Corrected };

    /// <summary>
    /// Names the two heaters that StartHeaterPulse can drive.
    /// </summary>
    public enum HeaterId { A, B };

}
