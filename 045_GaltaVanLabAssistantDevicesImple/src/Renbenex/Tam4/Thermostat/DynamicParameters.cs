/*
 * Holds a thermostat's seebeck and tau values as plain fields.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
    class DynamicParameters {
        internal double seebeck;
        internal double tau;
    }
}
