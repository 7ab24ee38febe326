/*
 * Holds the stirring-rate setpoint for SetStirrerRateAction. The constructor declares a float
 * entry keyed "rate" with unit "1/min" in SettingsData. The nullable Rate property reads and
 * writes that key, so both strings must stay equal. Clone copies through the private constructor.
 */
using System;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps.RunSequence
{
	[Serializable]
	public class SetStirrerRateActionSettings: DataSetSequenceItemSettings
	{
		public SetStirrerRateActionSettings()
		{
            SettingsData.setFloat("rate", "Rate", null, "1/min");
		}

        private SetStirrerRateActionSettings(SetStirrerRateActionSettings other)
            : base(other)
        {
        }

        public override SequenceItemSettings Clone()
        {
            return new SetStirrerRateActionSettings(this);
        }

		public override bool Assign(SequenceItemSettings other)
		{
			return base.Assign(other);
		}

        public double? Rate
        {
            get 
            {
                return GetFloat("rate");
            }
            set
            {
                SetFloat("rate", value);
            }
        }
	}
}
