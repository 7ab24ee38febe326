using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.Haake
{
    /// <summary>
    /// The status flags that the pre-thermostat returns for its "R BS" request, one character per
    /// flag; the last character is bit 0. The unit reports its two external alarms (the external
    /// sensor and the external connection) separately; HaakeUnit treats both as one.
    /// </summary>
    [Flags]
    internal enum OperatingStatus
    {
        None = 0,
        AlarmExternal1 = 1 << 0,
        AlarmInternalSensor = 1 << 1,
        WarningLiquidLevel = 1 << 2,
        AlarmControl = 1 << 3,
        AlarmCooling = 1 << 4,
        AlarmExternal2 = 1 << 5,
        AlarmMotorOverload = 1 << 6,
        AlarmLiquidLevel = 1 << 7,
        AlarmOverTemperature = 1 << 8,
        MainRelayMissing = 1 << 9,
        ExternalControl = 1 << 10,
        TemperatureControlOn = 1 << 11
    }
}
