/*
 * Names three capture modes with fixed integer values 0, 1 and 2.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL {
    public enum HRDLBlockMethod {
        Block = 0,
        Window = 1,
        Stream = 2
    }
}
