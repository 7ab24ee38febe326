/*
 * Event data pairing a temperature with the AbsTime it belongs to; both are set once in the
 * constructor and exposed through read-only properties.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
	[Serializable]
	public class TemperatureSetEventArgs : EventArgs
	{
		private double temperature;
		private AbsTime time;

		public TemperatureSetEventArgs(double temperature,AbsTime time)
		{
			this.temperature = temperature;
			this.time = time;
		}


		public double Temperature
		{
			get { return temperature; }
		}

		public AbsTime Time
		{
			get { return time; }
		}
	}
}
