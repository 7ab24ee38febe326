/*
 * Two hardware variants named ADC20 and ADC24, with implicit values 0 and 1.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL {
    public enum HRDLVariant {
        ADC20,
        ADC24
    }
}
