/*
 * Five conversion times, where the implicit values 0 to 4 follow the listed order, so reordering
 * the members changes their values.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL {
    public enum HRDLConversionTime {
        _60ms,
        _100ms,
        _180ms,
        _340ms,
        _660ms
    }
}
