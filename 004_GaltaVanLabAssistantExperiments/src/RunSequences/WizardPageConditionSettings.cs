/*
 * Holds a nullable hit count and a nullable page selection in the settings DataSet under the keys
 * hitCount and pageSelection. The page selection is stored as its integer enum value. Because both
 * start out null, new settings fail ValidateSettings until PageSelection is set, and HitCount too
 * for the HitCount selection.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.Util;
namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
	[Serializable]
	public class WizardPageConditionSettings : DataSetSequenceItemSettings
	{
		public WizardPageConditionSettings()
		{
			DataSet data = SettingsData;
			data.setInteger("hitCount", null);
			data.setInteger("pageSelection", null);
		}

		/// <summary>
		/// Copying is done entirely by the base DataSet settings class.
		/// </summary>
		public WizardPageConditionSettings(WizardPageConditionSettings other)
			: base(other)
		{
		}

		#region Overrides
		public override SequenceItemSettings Clone()
		{
			return new WizardPageConditionSettings(this);
		}

		public override bool Assign(SequenceItemSettings other)
		{
			return base.Assign(other);
		}
		#endregion


		#region Properties
		public int? HitCount
		{
			get
			{
				return GetInt("hitCount");
			}
			set
			{
				if (value == null)
				{
					SetInt("hitCount", null);
				}
				else
				{
					SetInt("hitCount", value.Value);
				}
			}
		}

		public WizardPageSelection? PageSelection
		{
			get
			{
				int? index = GetInt("pageSelection");

				if (index == null)
					return null;

				// Cast without a range check. An unknown stored integer becomes an undefined enum
				// value, which makes RtfDescription throw.
				return (WizardPageSelection)index.Value;
			}
			set
			{
				if (value == null)
				{
					SetInt("pageSelection", null);
				}
				else
				{
					SetInt("pageSelection", (int)value.Value);
				}
			}
		}
		#endregion
	}
}
