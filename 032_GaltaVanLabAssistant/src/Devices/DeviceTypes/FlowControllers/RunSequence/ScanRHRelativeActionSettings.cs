/*
 * Holds the parameters of a relative RH scan as keyed entries in a data set: the change in RH, a
 * duration, a rate, and an integer flag saying which of duration or rate defines the scan. Each
 * property reads or writes one entry, with null meaning no value. Clone copies the settings
 * through the private copy constructor.
 */
using System;
using GaltaVan.Rpc;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
    [Serializable]
    public class ScanRHRelativeActionSettings : DataSetSequenceItemSettings
    {

        /// <summary>
        /// Declares the four entries with display labels and units, each starting without a value.
        /// The duration entry also gets a display format for hours, minutes and seconds.
        /// </summary>
        public ScanRHRelativeActionSettings()
        {
            DataSet sd = SettingsData;
            sd.setFloat("deltaRH", "Delta RH", null, "%");
            FloatValue v = sd.setFloat("duration", "Duration", null, "s");
            v.setInfoString("format", "##h ##m #s");
            sd.setFloat("rate", "Rate", null, "%/s");
            sd.setInteger("definingScanParameter", "Defining scan parameter", null);
        }


        /// <summary>
        /// Used by Clone; the copying itself is done by the base constructor.
        /// </summary>
        private ScanRHRelativeActionSettings(ScanRHRelativeActionSettings other) : base(other)
        {
        }

        public override SequenceItemSettings Clone()
        {
            return new ScanRHRelativeActionSettings(this);
        }

        public override bool Assign(SequenceItemSettings other)
        {
            return base.Assign(other);
        }

        public double? DeltaRH
        {
            get => GetFloat("deltaRH");
            set => SetFloat("deltaRH", value);
        }




        /// <summary>
        /// Returns null when no integer is stored under the key, otherwise its int value.
        /// </summary>
        protected int? GetInt(string key)
        {
            CInteger temp = SettingsData.getInteger(key);
            if (!(temp is null))
            {
                return temp.intValue();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A null value is passed on to setInteger as a null integer.
        /// </summary>
        protected void SetInt(string key, int? value)
        {
            SettingsData.setInteger(key, value.HasValue ? new CInteger(value.Value) : null);

        }
        /// <summary>
        /// Gets or sets the scan parameters (i.e. duration and scan rate) that defines the other parameter.
        /// </summary>
        /// <returns>The defining scan parameter.</returns>
        public ScanParameter? DefiningScanParameter
        {
            // The stored int is cast to ScanParameter without a range check, so any stored number
            // yields an enum value.
            get
            {
                var temp = GetInt("definingScanParameter");
                if (temp == null)
                {
                    return null;
                }
                else
                {
                    return (ScanParameter)temp.Value;
                }
            }
            set
            {
                int? valueInt = null;
                if (value != null)
                {
                    valueInt = (int)value.Value;
                }
                SetInt("definingScanParameter", valueInt);
            }

        }

        public double? Duration
        {
            get => GetFloat("duration");
            set => SetFloat("duration", value);
        }


        public double? Rate
        {
            get => GetFloat("rate");
            set => SetFloat("rate", value);
        }


        /// <summary>
        /// Marks duration as the defining parameter. Rate keeps its old value, but the executor
        /// does not read it in this mode.
        /// </summary>
        public void SetDuration(double duration)
        {
            Duration = duration;
            DefiningScanParameter = ScanParameter.Duration;
        }

        /// <summary>
        /// Mirror of SetDuration; the executor then derives the duration as |DeltaRH| / Rate.
        /// </summary>
        public void SetRate(double rate)
        {
            Rate = rate;
            DefiningScanParameter = ScanParameter.Rate;
        }





    }

}
