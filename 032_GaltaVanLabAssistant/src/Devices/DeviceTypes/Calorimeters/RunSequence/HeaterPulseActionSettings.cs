/*
 * Holds a heater pulse's power, duration and heater choice in the base class's data set, and
 * exposes each as a nullable typed property. The constructor declares the fields: power carries a
 * W unit, duration a display format, and heaterId is an integer defaulting to 0 with enum labels
 * A, B and External. Clone goes through the copy constructor.
 */
using System;

using GaltaVan.Archival;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence
{
	[Serializable]
	public class HeaterPulseActionSettings : DataSetSequenceItemSettings
	{
		public HeaterPulseActionSettings()
		{
			var d = SettingsData;

			d.setFloat("power", "Power", null, "W")
				.setInfoInt("defaultPrefix", Prefix.MICRO.Exponent);
			d.setFloat("duration", "Duration", null, null)
				.setInfoString("format", "##h ##m #s");

			var enumHeater = d.setInteger("heaterId", "Heater", 0);
			enumHeater.addEnum(new EnumConstant(0, "A"));
			enumHeater.addEnum(new EnumConstant(1, "B"));
			enumHeater.addEnum(new EnumConstant(2, "External"));
		}

		HeaterPulseActionSettings(HeaterPulseActionSettings other)
			: base(other)
		{
		}

		public override SequenceItemSettings Clone()
		{
			return new HeaterPulseActionSettings(this);
		}

		public override bool Assign(SequenceItemSettings other)
		{
			return base.Assign(other);
		}

		public double? Power
		{
			get { return GetFloat("power"); }
			set { SetFloat("power", value); }
		}

		public double? Duration
		{
			get { return GetFloat("duration"); }
			set { SetFloat("duration", value); }
		}

		public CalibrationHeater? HeaterId
		{
			get 
			{ 
				var v = GetInt("heaterId"); 
				if(v == null)
					return null;
				// The stored integer is cast straight to CalibrationHeater; 0, 1 and 2 are the
				// enum codes declared in the constructor.
				return (CalibrationHeater)v.Value;
			}
			set 
			{
				// Null clears the stored value rather than writing a default heater.
				if(value == null)
					SetInt("heaterId", null);
				else
					SetInt("heaterId", (int)value.Value);
			}
		}
	}
}
