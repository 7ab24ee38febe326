/*
 * Each alarm is a distinct bit, so several can be combined; None is zero.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	internal enum PreThermostatAlarm {
		None = 0,
		Missing = 1 << 0,
		Cooling = 1 << 1,
		MotorOverload = 1 << 2,
		LiquidLevel = 1 << 3,
		OverTemperature = 1 << 4,
		Other = 1 << 5
	}
}
