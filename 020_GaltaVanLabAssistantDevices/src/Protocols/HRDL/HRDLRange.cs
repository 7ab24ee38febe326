/*
 * Input ranges listed largest first, each roughly half the previous one, with implicit values 0 to
 * 6.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL {
    public enum HRDLRange
    {
        _2500mV,
        _1250mV,
        _625mV,
        _313mV,
        _156mV,
        _78mV,
        _39mV
    }
}
