/*
 * Holds the single RH setpoint for SetRHAction. The constructor declares a float entry keyed "rh"
 * with unit "%" in SettingsData. The nullable RH property reads and writes that same key, so both
 * strings must stay equal. Clone copies through the private constructor.
 */
using System;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	[Serializable]
	public class SetRHActionSettings: DataSetSequenceItemSettings
	{
		public SetRHActionSettings()
		{
            SettingsData.setFloat("rh", "RH", null, "%");
		}

        private SetRHActionSettings(SetRHActionSettings other)
            : base(other)
        {
        }

        public override SequenceItemSettings Clone()
        {
            return new SetRHActionSettings(this);
        }

		public override bool Assign(SequenceItemSettings other)
		{
			return base.Assign(other);
		}

        public double? RH
        {
            get 
            {
                return GetFloat("rh");
            }
            set
            {
                SetFloat("rh", value);
            }
        }
	}
}
