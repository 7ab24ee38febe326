/*
 * Records a thermostat temperature scan by its start and end temperatures and times, and derives
 * its rate from them.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
    [Serializable]
	public class ScanData
	{
		private double startTemperature;
		private double endTemperature;
		private GaltaVan.Util.AbsTime startTime;
		private GaltaVan.Util.AbsTime endTime;

		public ScanData(
			double startTemperature, double endTemperature, GaltaVan.Util.AbsTime startTime, GaltaVan.Util.AbsTime endTime)
		{
			this.startTemperature = startTemperature;
			this.endTemperature   = endTemperature;
			this.startTime        = startTime;
			this.endTime          = endTime;
		}
			
		public double StartTemperature
		{
			get {return this.startTemperature;}
		}

		public double EndTemperature
		{
			get {return this.endTemperature;}
		}

		public double ScanRate
		{
			get {return Math.Abs((double)(this.endTemperature - this.startTemperature) / 
				(this.endTime.ToDouble() - this.startTime.ToDouble()));}
		}

		public GaltaVan.Util.AbsTime StartTime
		{
			get {return this.startTime;}
		}

		public GaltaVan.Util.AbsTime EndTime
		{
			get {return this.endTime;}
		}
	}
}
