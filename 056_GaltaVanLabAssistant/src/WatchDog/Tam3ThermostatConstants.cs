/*
 * Defines the codes for shutdowns: what to do on shutdown, which kind of client is involved, the
 * failures reported by the thermostat module and by the thermostat server, and the full list of
 * shutdown reasons. All values are implicit, declaration-ordered integers plus alias names.
 */
namespace GaltaVan.LabAssistant.WatchDog
{
    public enum ShutDownAction { Exit, Restart, PowerOff, PowerDown = PowerOff }

    /// <summary>
    /// Embedded equals Application (1) and Worker equals Router (0), so a default ClientType is
    /// Router.
    /// </summary>
    public enum ClientType { Router, Application, Embedded = Application, Worker = Router }

    /// <summary>
    /// Module failures are numbered 0 to 3 and do not line up with ShutDownType: TempLow is 1 here
    /// but ModuleTempLow is 3 there, so a plain cast gives the wrong reason.
    /// </summary>
    public enum ThermostatModuleFailure
    {
        None,
        TempLow,
        TempHigh,
        CommunicationError,

        // The thermostat server's names for the same failures
        ThermostatModuleLowerLimitCondition = TempLow,
        ThermostatModuleUpperLimitCondition = TempHigh,
        ThermostatModuleCommWatchdogShutDown = CommunicationError
    }

    /// <summary>
    /// Server failures run from 0 to 13; TempLow is 2 while ShutDownType.ServerTempLow is 10, so
    /// these cannot be cast across either.
    /// </summary>
    public enum ThermostatServerFailure
    {
        None,
        RegulationFailed,
        TempLow,
        TempHigh,
        SecondaryTempLow,
        SecondaryTempHigh,
        SecondaryTempDiscrepancy,
        IllegalReferenceVoltage,
        IllegalFuseVoltage,
        HardwareTempMonitor,
        OilLevel,
        IllegalFanRate,
        IllegalElectronicsTemperature,
        TempIllegalCorr,

        // The thermostat watchdog's names for the same failures
        TemperatureRegulationFailure = RegulationFailed,
        LowPtReadout = TempLow,
        HighPtReadout = TempHigh,
        LowSlavePtReadout = SecondaryTempLow,
        HighSlavePtReadout = SecondaryTempHigh,
        SlavePtReadoutOutOfRange = SecondaryTempDiscrepancy,
        PtReferenceOutOfRange = IllegalReferenceVoltage,
        FuseReferenceOutOfRange = IllegalFuseVoltage,
        OvertemperatureAlarm = HardwareTempMonitor,
        LevelAlarm = OilLevel,
        FanRpsOutOfRange = IllegalFanRate,
        ElectronicsTemperatureOutOfRange = IllegalElectronicsTemperature,
        PtReadoutCorrectionOverflow = TempIllegalCorr
    }

    /// <summary>
    /// Reasons are numbered by position, from Normal 0 to ServerTempIllegalCorr 26, so inserting a
    /// member anywhere but the end renumbers every later reason.
    /// </summary>
    public enum ShutDownType
    {
        Normal,
        Unknown,
        RepeatedUnknown,
        ModuleTempLow,
        ModuleTempHigh,
        ModuleCommunicationError,
        ServerFailedToStart,
        ServerThermostatNotFound,
		ServerCommunicationError,
        ServerRegulationFailed,
        ServerTempLow,
        ServerTempHigh,
        ServerSecondaryTempLow,
        ServerSecondaryTempHigh,
        ServerSecondaryTempDiscrepancy,
        ServerIllegalReferenceVoltage,
        ServerIllegalFuseVoltage,
        ServerTerminated,
        ApplicationFailedToStart,
        ApplicationTimeOut,
        ApplicationTerminated,
        ServerDeadLock,
        HardwareTempMonitor,
        OilLevel,
        ServerIllegalFanRate,
        ServerIllegalElectronicsTemperature,
        ServerTempIllegalCorr,

        // The embedded panel's names: no recorded shutdown, and the three that the thermostat
        // module starts itself (the only ones with an information text there).
        NotDefined = Normal,
        NotSet = Normal,
        /// <summary>
        /// The panel aliases reuse module codes: Demanded is 3, IdleTimeOut 4 and KeyBoxKeyPull 5,
        /// so each of these values reads both ways.
        /// </summary>
        Demanded = ModuleTempLow,
        IdleTimeOut = ModuleTempHigh,
        KeyBoxKeyPull = ModuleCommunicationError
    }
}
