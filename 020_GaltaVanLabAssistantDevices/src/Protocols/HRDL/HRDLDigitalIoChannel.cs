/*
 * Each digital I/O channel occupies its own bit (1, 2, 4, 8), so channels can be combined bitwise,
 * and None (0) means no channel.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL {
    public enum HRDLDigitalIoChannel {
        None = 0,
        DigitalIOChannel1 = 1,
        DigitalIOChannel2 = 0x2,
        DigitalIOChannel3 = 0x4,
        DigitalIOChannel4 = 0x8
    }
}
