/*
 * Holds the temperature setpoint for SetTemperatureAction. The constructor declares a float entry
 * keyed "temperature" with unit "°C" in SettingsData. The nullable Temperature property reads and
 * writes that key, and validation files its errors under the same name. Clone copies through the
 * private constructor.
 */
using System;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence
{
	[Serializable]
	public class SetTemperatureActionSettings: DataSetSequenceItemSettings
	{
		public SetTemperatureActionSettings()
		{
            SettingsData.setFloat("temperature", "Temperature", null, "°C");
		}

        private SetTemperatureActionSettings(SetTemperatureActionSettings other)
            : base(other)
        {
        }

        public override SequenceItemSettings Clone()
        {
            return new SetTemperatureActionSettings(this);
        }

		public override bool Assign(SequenceItemSettings other)
		{
			return base.Assign(other);
		}

        public double? Temperature
        {
            get 
            {
                return GetFloat("temperature");
            }
            set
            {
                SetFloat("temperature", value);
            }
        }
	}
}
