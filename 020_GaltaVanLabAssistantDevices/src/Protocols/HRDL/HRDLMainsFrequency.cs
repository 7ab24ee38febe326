/*
 * Mains frequency choices, with implicit values 0 for 50 Hz and 1 for 60 Hz.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL {
    public enum HRDLMainsFrequency {
        _50Hz,
        _60Hz
    }
}
