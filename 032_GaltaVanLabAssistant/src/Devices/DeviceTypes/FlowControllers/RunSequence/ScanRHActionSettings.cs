/*
 * Holds a Scan RH action's settings in a data set: end RH, duration, rate, and whether duration or
 * rate defines the scan. Typed properties read and write the named entries. SetDuration and
 * SetRate store a value and also mark it as the defining one, which the executor reads to choose
 * how to compute the scan time.
 */
using System;

using GaltaVan;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence {
    [Serializable]
    public class ScanRHActionSettings : DataSetSequenceItemSettings {
        /// <summary>
        /// Registers the four entries with no value and with units % for RH, s for duration and %/s
        /// for rate; duration also gets a display format.
        /// </summary>
        public ScanRHActionSettings() {
            DataSet settings = SettingsData;
            settings.setFloat("rh", "End RH", null, "%");
            FloatValue duration = settings.setFloat("duration", "Duration", null, "s");
            duration.setInfoString("format", "##h ##m #s");
			settings.setFloat("rate", "Rate", null, "%/s");
			settings.setInteger("definingScanParameter", "Defining scan parameter", null);
		}


		private ScanRHActionSettings(ScanRHActionSettings other)
			: base(other) {
		}

		#region SequenceItemSettings Members

		public override SequenceItemSettings Clone() {
			return new ScanRHActionSettings(this);
		}

		public override bool Assign(SequenceItemSettings other) {
			return base.Assign(other);
		}

		#endregion

		public double? RH {
            get {
                return GetFloat("rh");
            }
            set {
                SetFloat("rh", value);
            }
        }


		protected int? GetInt(string key) {
			CInteger num = this.SettingsData.getInteger(key);
			if (num != null)
				return num.intValue();
			else
				return null;
		}

		protected void SetInt(string key, int? value) {
			this.SettingsData.setInteger(key, 
				value == null ? null : new CInteger(value.Value));
		}


		/// <summary>
		/// Kept as an integer entry; the getter returns null when the entry is unset and otherwise
		/// casts the integer straight to ScanParameter.
		/// </summary>
		public ScanParameter? DefiningScanParameter {
			get {
				int? value = GetInt("definingScanParameter");
				if (value == null)
					return null;
				else
					return (ScanParameter)value.Value;
			}
			set {
				int? valueInt = null;
				if (value != null)
					valueInt = (int)value.Value;
				SetInt("definingScanParameter", valueInt);
			}
		}


		public double? Duration {
            get {
                return GetFloat("duration");
            }
            set {
                SetFloat("duration", value);
            }
        }

        public double? Rate {
            get {
                return GetFloat("rate");
            }
            set {
                SetFloat("rate", value);
            }
        }

		/// <summary>
		/// Setting Duration or Rate alone leaves DefiningScanParameter unchanged, so these two
		/// methods switch the mode together with its value.
		/// </summary>
		public void SetDuration(double duration) {
			Duration = duration;
			DefiningScanParameter = ScanParameter.Duration;
		}

		public void SetRate(double rate) {
			Rate = rate;
			DefiningScanParameter = ScanParameter.Rate;
		}
	}
}
