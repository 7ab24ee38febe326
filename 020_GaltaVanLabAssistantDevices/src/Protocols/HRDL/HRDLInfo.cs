/*
 * Selects which information item to query, with explicit values 0 to 8 covering versions,
 * identity, calibration date and errors.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols.HRDL {
    public enum HRDLInfo {
        DriverVersion = 0,
        USBVersion = 1,
        HardwareVersion = 2,
        VariantInfo = 3,
        BatchAndSerial = 4,
        CalDate = 5,
        KernelDriverVersion = 6,
        Error = 7,
        SettingsError = 8
    }

}
