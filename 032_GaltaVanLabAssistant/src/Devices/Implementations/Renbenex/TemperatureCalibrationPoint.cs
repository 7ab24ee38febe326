/*
 * Immutable, serializable pair of a temperature and an associated value; both are set once by the
 * constructor and exposed through read-only properties.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
	[Serializable]
	public struct TemperatureCalibrationPoint
	{
		private double temperature;
		private double val;

		public TemperatureCalibrationPoint(double temperature,double val)
		{
			this.temperature = temperature;
			this.val = val;
		}

		public double Temperature
		{
			get { return temperature; }
		}

		public double Value
		{
			get { return val; }
		}
	}
}
