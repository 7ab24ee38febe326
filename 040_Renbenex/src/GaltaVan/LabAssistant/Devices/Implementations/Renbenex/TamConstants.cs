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
      
    public enum TamCalorimeterMeasurementType { Raw, Corrected,
        // The calorimeter's control form names them by what they show.
        HeatFlow = Raw, DynamicCorrection = Corrected };

    /// <summary>
    /// Names the two heaters that StartHeaterPulse can drive.
    /// </summary>
    public enum HeaterId { A, B };

}
