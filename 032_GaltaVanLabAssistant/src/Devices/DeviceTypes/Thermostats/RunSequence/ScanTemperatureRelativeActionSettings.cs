using System;

using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.DataSets;

using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence
{
    /// <summary>
    /// This data structure stores the settings for the ScanTemperatureRelative run-sequence command.
    /// </summary>
    [Serializable]
    public class ScanTemperatureRelativeActionSettings : DataSetSequenceItemSettings
	{
		/// <summary>
		/// Each setting is registered with a null value, so every getter returns null until a value
		/// is stored, and none of them throws on a fresh instance.
		/// </summary>
		public ScanTemperatureRelativeActionSettings() {
           	
            // define various aspects of the thermostat action settings

            DataSet dataSet = SettingsData;

			dataSet.setFloat("deltaTemperature", "Delta temperature", null, "°C");
												
			// The duration is stored in seconds; the "##h ##m #s" info string only shapes how it
			// is shown, so 3725 s displays as 1h 2m 5s.
			FloatValue spin = dataSet.setFloat("duration", "Duration", null, "s");
            spin.setInfoString("format", "##h ##m #s");

			// Rate and duration are both kept; DefiningScanParameter tells which one the user
			// chose, and the other may be stale or null.
			dataSet.setFloat("rate", "Rate", null, "°C/s");

            // We store a flag indicating which scan parameter ("Duration" or "Rate") was defined by the user.
			dataSet.setInteger("definingScanParameter", "Defining scan parameter", null);
            }


		/// <summary>
		/// Used only by Clone, so the copy comes from the base-class copy constructor and this
		/// class adds no state of its own.
		/// </summary>
		private ScanTemperatureRelativeActionSettings(ScanTemperatureRelativeActionSettings other) : base(other) {
		}

		public override SequenceItemSettings Clone() {
			return new ScanTemperatureRelativeActionSettings(this);
		}

		public override bool Assign(SequenceItemSettings other) {

			return base.Assign(other);	// reassign
		}


        /// <summary>
        /// Returns or sets the temperature change of the thermostat scan
        /// </summary>
		public System.Nullable<double> DeltaTemperature {
			get {
                return GetFloat("deltaTemperature");
			}
			set {
				SetFloat("deltaTemperature", value);
			}
		}

        //
        // KeyString read access and write access functions
        //
        protected System.Nullable<int> GetInt(string key) {
						
			CInteger ival = SettingsData.getInteger(key);
						
			if (ival != null) {
				return ival.intValue();
			}
			else {
				return null;
			}
		}

        protected void SetInt(string key, System.Nullable<int> value) {

			// A null value is passed through as a null CInteger instead of 0, so "never set" stays
			// distinct from a stored zero.
			SettingsData.setInteger(key, (value == null) ? null : new CInteger(value.Value));
		}

        /// <summary>
        /// Returns or sets either sets Duration or Rate (all other scan attributes depend on these)
        /// </summary>
        public System.Nullable<ScanParameter> DefiningScanParameter {
			get {
                System.Nullable<int> ii = GetInt("definingScanParameter");

                if (ii == null) {
                    return null;
                } else {
                    // The stored integer is cast straight to the enum with no range check, so an
                    // out-of-range number comes back as an undefined ScanParameter value.
                    return (ScanParameter)ii;
                }
			}
			set {
				SetInt("definingScanParameter", (value == null) ? null : (System.Nullable<int>)value);
			}
		}

        /// <summary>
        /// Returns or sets the "duration" - the time to reach a target temperature in a temperature scan.
        /// </summary>
		public System.Nullable<double> Duration {
			get {
                return GetFloat("duration");
			}
			set {
				SetFloat("duration", value);
			}
		}

        /// <summary>
        /// Returns or sets the "rate" - the speed of temperature change in a temperature scan
        /// </summary>
		public System.Nullable<double> Rate {
			get {
                return GetFloat("rate");
			}
			set {
				SetFloat("rate", value);
			}
		}


        /// <summary>
        /// Stores a duration (time to reach target temperature) and a flag indicating this is 
        /// the scan parameter that defines the scan.
        /// </summary>
        /// <param name="duration">temperature scan duration</param>
        ///
        public void SetDuration(double duration) {
            // The value is written before the flag, and both go through the settings data set, so
            // a clone or serialized copy keeps the pair together.
            this.Duration = duration;
            this.DefiningScanParameter = ScanParameter.Duration;
        }

        /// <summary>
        /// Stores a rate (speed of temperature change) and a flag indicating this is 
        /// the scan parameter that defines the scan.
        /// </summary>
        /// <param name="rate">speed of temperature change in temperature scan</param>
        ///
        public void SetRate(double rate) {
            // Calling SetRate after SetDuration (or the other way round) leaves the older value in
            // place and only moves the defining flag.
            this.Rate = rate;
            this.DefiningScanParameter = ScanParameter.Rate;
        }


	}
}
