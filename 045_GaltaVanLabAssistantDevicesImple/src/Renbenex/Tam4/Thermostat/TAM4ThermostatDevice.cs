/*
 * Abstract thermostat device that extends the TAM3 device with direct hardware controls. It
 * declares setters and getters for heater, cooler, valve and pump outputs, for PID parameter sets
 * and on/off flags, and for two thermistor filters; a concrete subclass supplies them. Both RPC
 * commanders are always null here, so inherited code that asks for them gets nothing to send
 * through. The inherited ResetOverflowPump is routed to the subclass's ReSetUseOverflowPump.
 */
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
	/// <summary>
	/// The client's view of the USB thermostat: the thermostat device of the suite, with the USB
	/// thermostat's direct controls (heaters, coolers, pump, valve, regulator settings and
	/// thermistor filters). It has no RPC link, so it gives no RPC commanders.
	/// </summary>
	public abstract class TAM4ThermostatDevice : TAM3ThermostatDevice
	{
		/// <summary>
		/// Holds no state of its own and passes both arguments straight to the base device.
		/// </summary>
		protected TAM4ThermostatDevice(IServerDeviceBase serverDevice, DataSet thermostatData)
			: base(serverDevice, thermostatData)
		{
		}

		/// <summary>
		/// Always null; callers must handle the absence of a thermostat commander.
		/// </summary>
		public override RPCCommander GetThermostatRPCCommander()
		{
			return null;
		}

		/// <summary>
		/// Also always null, the same as the thermostat commander.
		/// </summary>
		public override RPCCommander GetSupervisorRPCCommander()
		{
			return null;
		}

		/// <summary>
		/// Delegates the reset entirely to the concrete subclass.
		/// </summary>
		public override void ResetOverflowPump()
		{
			ReSetUseOverflowPump();
		}

		public abstract void ReSetUseOverflowPump();

		public abstract void SetFineHeater(double value);
		public abstract void SetCourseHeater(double value);
		public abstract void SetInnerCooler(double value);
		public abstract void SetOuterCooler(double value);
		public abstract void SetValveDAC(double value);
		public abstract void SetPumpDAC(double value);
		public abstract void SetBathBoxHeater(double value);
		public abstract void SetCalBoxHeater(double value);
		/// <summary>
		/// The low heater PID takes a set point and a low threshold, while the high heater below
		/// takes no set point and a high threshold.
		/// </summary>
		public abstract void SetPIDLowHeater(double setPoint, double pValue, double iValue, double dValue, double lowThreshold);
		public abstract void SetPIDHighHeater(double pValue, double iValue, double dValue, double highThreshold);
		public abstract void SetPIDCooler(double setPoint, double pValue, double iValue, double dValue);
		public abstract void SetPIDPump(double setPoint, double pValue, double iValue, double dValue);
		public abstract void SetPIDBathBox(double setPoint, double pValue, double iValue, double dValue);
		/// <summary>
		/// These flags switch between manual and regulated control and turn features such as the
		/// fans, the overflow pump, the alternate ADC and the buzzer on or off.
		/// </summary>
		public abstract void SetUseManualHeaterControl(bool value);
		public abstract void SetUsePIDHighHeater(bool value);
		public abstract void SetUseManualCoolersControl(bool value);
		public abstract void SetUseCoolingFans(bool value);
		public abstract void SetUseManualPumpControl(bool value);
		public abstract void SetUseOverflowPump(bool value);
		public abstract void SetUseAltADC(bool value);
		public abstract void SetUseBuzzer(bool value);

		/// <summary>
		/// The getters return through out parameters in the same order as the setters' arguments,
		/// so the values read can be passed back positionally.
		/// </summary>
		public abstract void GetFineHeater(out double value);
		public abstract void GetCourseHeater(out double value);
		public abstract void GetInnerCooler(out double value);
		public abstract void GetOuterCooler(out double value);
		public abstract void GetValveDAC(out double value);
		public abstract void GetPumpDAC(out double value);
		public abstract void GetBathBoxHeater(out double value);
		public abstract void GetCalBoxHeater(out double value);
		/// <summary>
		/// Same order as SetPIDLowHeater: set point, P, I, D, low threshold.
		/// </summary>
		public abstract void GetPIDLowHeater(out double setPoint, out double pValue, out double iValue, out double dValue, out double lowThreshold);
		/// <summary>
		/// Like its setter, this getter has no set point, only P, I, D and the high threshold.
		/// </summary>
		public abstract void GetPIDHighHeater(out double pValue, out double iValue, out double dValue, out double highThreshold);
		public abstract void GetPIDCooler(out double setPoint, out double pValue, out double iValue, out double dValue);
		public abstract void GetPIDPump(out double setPoint, out double pValue, out double iValue, out double dValue);
		public abstract void GetPIDBathBox(out double setPoint, out double pValue, out double iValue, out double dValue);
		public abstract void GetUseManualHeaterControl(out bool value);
		public abstract void GetUsePIDHighHeater(out bool value);
		public abstract void GetUseManualCoolersControl(out bool value);
		public abstract void GetUseCoolingFans(out bool value);
		public abstract void GetUseManualPumpControl(out bool value);
		public abstract void GetUseOverflowPump(out bool value);
		public abstract void GetUseAltADC(out bool value);
		public abstract void GetUseBuzzer(out bool value);

		/// <summary>
		/// Each thermistor filter has a time constant and a shift, set for thermistor 1 and 2
		/// separately.
		/// </summary>
		public abstract void SetFilterTherm1TimeConstant(double value);
		public abstract void SetFilterTherm2TimeConstant(double value);
		public abstract void SetFilterTherm1Shift(double value);
		public abstract void SetFilterTherm2Shift(double value);
		/// <summary>
		/// Reset clears one thermistor's filter without changing its settings through these
		/// setters.
		/// </summary>
		public abstract void ResetFilterTherm1();
		public abstract void ResetFilterTherm2();
		/// <summary>
		/// Unlike the out-parameter getters, these return DoubleEx, so a value can be reported as
		/// not valid.
		/// </summary>
		public abstract DoubleEx GetFilterTherm1TimeConstant();
		public abstract DoubleEx GetFilterTherm2TimeConstant();
		public abstract DoubleEx GetFilterTherm1Shift();
		public abstract DoubleEx GetFilterTherm2Shift();
	}
}
