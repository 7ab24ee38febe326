/*
 * Declares setting a target temperature and the temperature PID gains p, i and d.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow {
    internal interface IHeatedUnit {
        void SetTargetTemperature( double temperature );
        void SetTemperaturePID( double p, double i, double d );
    }
}
