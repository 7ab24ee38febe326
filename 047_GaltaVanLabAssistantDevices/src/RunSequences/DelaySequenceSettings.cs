/*
 * Stores a delay as a float number of seconds in the settings data set and exposes it as a
 * nullable TimeSpan.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	[Serializable]
	public class DelaySequenceSettings : DataSetSequenceItemSettings
	{
		public DelaySequenceSettings()
		{
			DataSet dataSet = this.SettingsData;

			// Delay to wait
			FloatValue duration = dataSet.setFloat("duration", "Duration", 300.0);
			duration.setInfoString("format", "## m ## s");
		}

		public DelaySequenceSettings(DelaySequenceSettings other)
			:base(other)
		{
		}

		public override SequenceItemSettings Clone()
		{
			return new DelaySequenceSettings(this);
		}

		public TimeSpan? Duration
		{
			get
			{
				double? seconds = GetFloat("duration");

				// A null stored value maps to a null TimeSpan; a stored value of 300.0 becomes
				// 00:05:00.
				return seconds != null ? (TimeSpan?)TimeSpan.FromSeconds(seconds.Value) : null;
			}
			set
			{
				if (value != null)
				{
					// Stored as total seconds, so 1 min 30 s is saved as 90.0; assigning null
					// clears the stored value.
					SetFloat("duration", value.Value.TotalSeconds);
				}
				else
				{
					SetFloat("duration", null);
				}
			}
		}
	}
}
