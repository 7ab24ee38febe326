/*
 * Input mode choice, where differential is 0 and single-ended is 1.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols {
    public enum HRDLSingleEndedSetting {
        Differential = 0,
        SingleEnded = 1
    }
}
