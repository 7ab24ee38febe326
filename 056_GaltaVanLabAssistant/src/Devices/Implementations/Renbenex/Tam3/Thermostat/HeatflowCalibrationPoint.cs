/*
 * Holds one thermostat heat-flow calibration point. It stores the temperature, its rate of change,
 * optional room and prethermostat temperatures, four heater, Peltier and fan drive values, and a
 * pump-speed flag. Values come either directly through one of two constructors or from a DataSet
 * read by named fields, and are then exposed read-only. Equality compares all nine values, while
 * the hash uses temperature alone. That stays consistent because equal points always share a
 * temperature.
 */
#region Using directives
using System;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

using GaltaVan.DataSets;
using GaltaVan.Util;

#endregion


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{

	/// <summary>
	/// Serialization covers every field, so the DoubleEx fields' type must be serializable as well.
	/// </summary>
	[Serializable]
	public class HeatflowCalibrationPoint
	{
		private double temperature;
		private double dTemperatureDTime;
		private DoubleEx roomTemperature;
		private double daFineHeater;
		private double daPeltier;
		private double daPeltierFan;
		private double daAdditionalHeater;
		private bool pumpSpeedLow;
        //-------------------------------------------------------------------------
        private DoubleEx prethermostatTemperature;
        //-------------------------------------------------------------------------
        public HeatflowCalibrationPoint( double temperature, double dTemperatureDTime, 
			double daFineHeater, double daPeltier, double daPeltierFan, 
			double daAdditionalHeater, bool pumpSpeedLow, DoubleEx prethermostatTemperature )
		{
            // This constructor takes no room temperature, so roomTemperature keeps the field's
            // default rather than DoubleEx.Undefined.
            this.temperature = temperature;
            this.dTemperatureDTime = dTemperatureDTime;
            this.daFineHeater = daFineHeater;
            this.daPeltier = daPeltier;
            this.daPeltierFan = daPeltierFan;
            this.daAdditionalHeater = daAdditionalHeater;
            this.pumpSpeedLow = pumpSpeedLow;
            this.prethermostatTemperature = prethermostatTemperature;
		}

        //-----------------------------------------------------------------------
        public HeatflowCalibrationPoint(double temperature, double dTemperatureDTime,
            DoubleEx roomTemperature,
            double daFineHeater, double daPeltier, double daPeltierFan,
            double daAdditionalHeater, bool pumpSpeedLow, DoubleEx prethermostatTemperature)
        {
            this.temperature = temperature;
            this.dTemperatureDTime = dTemperatureDTime;
            this.roomTemperature = roomTemperature;
            this.daFineHeater = daFineHeater;
            this.daPeltier = daPeltier;
            this.daPeltierFan = daPeltierFan;
            this.daAdditionalHeater = daAdditionalHeater;
            this.pumpSpeedLow = pumpSpeedLow;
            this.prethermostatTemperature = prethermostatTemperature;
        }

        //-----------------------------------------------------------------------
        public HeatflowCalibrationPoint(DataSet dataset)
            : base()
        {
            // Reads by fixed field names, with "dTdt" holding the rate of change. Required values
            // come through getRawFloat, while room temperature goes through getFloat so that a
            // null result maps to DoubleEx.Undefined.
            temperature = dataset.getRawFloat("temperature");
            dTemperatureDTime = dataset.getRawFloat("dTdt");
            CDouble roomTemp = dataset.getFloat("roomTemperature");
            roomTemperature = roomTemp != null ? new DoubleEx(roomTemp.doubleValue()) : DoubleEx.Undefined;
            daFineHeater = dataset.getRawFloat("daFineHeater");
            daPeltier = dataset.getRawFloat("daPeltier");
            daPeltierFan = dataset.getRawFloat("daPeltierFan");
            daAdditionalHeater = dataset.getRawFloat("daAdditionalHeater");
            pumpSpeedLow = dataset.getRawBoolean("pumpSpeedLow");
            // Read only when the dataset has this field; otherwise the value stays at the field's
            // default.
            if (dataset.exists("prethermostatTemperature"))
            {
                prethermostatTemperature = dataset.GetFloat("prethermostatTemperature");
            }
        }

		//-------------------------------------------------------------------------
		public double Temperature
		{
			// The properties only read back stored values; nothing in the class changes a point
			// after construction.
			get { return temperature; }
		}

		//-------------------------------------------------------------------------
		public double DTemperatureDTime
		{
			get { return dTemperatureDTime; }
		}

		//-------------------------------------------------------------------------
		public DoubleEx RoomTemperature
		{
			get { return roomTemperature; }
		}

		//-------------------------------------------------------------------------
		public double DAFineHeater
		{
			get { return daFineHeater; }
		}

		//-------------------------------------------------------------------------
		public double DAPeltier
		{
			get { return daPeltier; }
        }
        //-------------------------------------------------------------------------
        public double DAPeltierFan
        {
            get { return daPeltierFan; }
        }

		//-------------------------------------------------------------------------
		public double DAAdditionalHeater
		{
			get { return daAdditionalHeater; }
		}

		//-------------------------------------------------------------------------
		public bool PumpSpeedLow
		{
			get { return pumpSpeedLow; }
		}

		//-------------------------------------------------------------------------
		public DoubleEx PrethermostatTemperature
		{
			get { return prethermostatTemperature; }
		}

		//-------------------------------------------------------------------------
		public override bool Equals( Object obj )
		{
			// An object of any other runtime type, including a subclass, is never equal.
			if ( obj.GetType() != this.GetType() )
				return false;

			HeatflowCalibrationPoint other = (HeatflowCalibrationPoint)obj;

			if ( other.temperature != this.temperature )
				return false;

			if ( other.dTemperatureDTime != this.dTemperatureDTime )
				return false;

            // The two optional temperatures are compared with the DoubleEx != operator and the
            // rest as plain values. A NaN double therefore makes a point unequal even to an
            // identical copy.
            if ( other.roomTemperature != this.roomTemperature )
				return false;

			if ( other.daPeltier != this.daPeltier )
				return false;

            if ( other.daPeltierFan != this.daPeltierFan )
                return false;

            if ( other.daFineHeater != this.daFineHeater )
				return false;

			if ( other.daAdditionalHeater != this.daAdditionalHeater )
				return false;

			if ( other.pumpSpeedLow != this.pumpSpeedLow )
				return false;

			if ( other.prethermostatTemperature != this.prethermostatTemperature )
				return false;

			return true;
        }
        //-------------------------------------------------------------------------
        public override int GetHashCode()
        {
            // Only temperature feeds the hash, so points that differ only in other values collide,
            // but equal points always hash alike.
            return temperature.GetHashCode();
        }
    }
}
