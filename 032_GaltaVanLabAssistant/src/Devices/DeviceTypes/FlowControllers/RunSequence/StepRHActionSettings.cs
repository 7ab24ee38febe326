/*
 * Holds the signed RH step for StepRHAction. The constructor declares a float entry keyed
 * "deltaRH" with unit "%" in SettingsData. DeltaRH reads and writes that key, and ValidateSettings
 * files its errors under the same name. Clone copies through the private constructor.
 */
using System;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	[Serializable]
	public class StepRHActionSettings: DataSetSequenceItemSettings
	{
		public StepRHActionSettings()
		{
            SettingsData.setFloat("deltaRH", "Delta RH", null, "%");
		}

        private StepRHActionSettings(StepRHActionSettings other)
            : base(other)
        {
        }

        public override SequenceItemSettings Clone()
        {
            return new StepRHActionSettings(this);
        }

		public override bool Assign(SequenceItemSettings other)
		{
			return base.Assign(other);
		}

        public double? DeltaRH
        {
            get 
            {
                return GetFloat("deltaRH");
            }
            set
            {
                SetFloat("deltaRH", value);
            }
        }
	}
}
