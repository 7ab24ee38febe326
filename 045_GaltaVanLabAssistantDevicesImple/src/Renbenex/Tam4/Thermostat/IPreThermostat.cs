/*
 * Connection to a pre-thermostat: raises TemperatureRead and exposes bath and settable target
 * temperatures as possibly undefined values, an alarm state, and Reset.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {

	internal interface IPreThermostat : IDisposable {
		event SingleDataEventHandler TemperatureRead;
		bool IsConnected { get; }

		DoubleEx BathTemperature { get; }
		DoubleEx TargetTemperature { get; set; }
		PreThermostatAlarm AlarmState { get; }

		void Reset();
	}
}
