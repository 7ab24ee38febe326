/*
 * Integer codes selecting voltage (0) or current (1) measurement mode.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
    class SingleChannelMultimeterDefs {
        public const int MODE_VOLTAGE = 0;
        public const int MODE_CURRENT = 1;
    }
}
