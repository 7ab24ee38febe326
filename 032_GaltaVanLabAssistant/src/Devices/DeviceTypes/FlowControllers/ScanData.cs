/*
 * Holds the start and end RH readings and times of one scan as values that can't change after
 * construction, and works out the scan rate from them each time it is read.
 */
using System;
using GaltaVan.Util;
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
    [Serializable]
	public class ScanData
	{
		private double startRH;
		private double endRH;
        private AbsTime startTime;
        private AbsTime endTime;

        public ScanData(double startRH, double endRH, AbsTime startTime, AbsTime endTime)
		{
			this.startRH = startRH;
			this.endRH = endRH;
            this.startTime = startTime;
			this.endTime = endTime;
		}
		
		public double StartRH
		{
			get
			{
				return startRH;
			}
		}

		public double EndRH
		{
			get
			{
				return endRH;
			}
		}

		public double ScanRate
		{
			get
			{
				return Math.Abs((endRH - startRH)/(this.endTime.ToDouble() - this.startTime.ToDouble()));
			}
		}	

		public AbsTime StartTime
		{
			get
			{
				return startTime;
			}
		}

		public AbsTime EndTime
		{
			get
			{
				return endTime;
			}
		}
		
	}

}
