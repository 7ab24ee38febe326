/*
 * Declares passing a vapor pressure, given as a ratio over P0, to a unit.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow {
    internal interface IVaporPressureAwareUnit {
        void SetVaporPressure( double vaporPressureOverP0 );
    }
}
