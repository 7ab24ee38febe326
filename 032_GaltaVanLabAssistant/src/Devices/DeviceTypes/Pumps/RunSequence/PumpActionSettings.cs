using System;
using SD = GaltaVan.DataSets;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps.RunSequence
{
    /// <summary>
    /// Configuration settings for a pump action in a run sequence.
    /// </summary>
    [Serializable]
    public class PumpActionSettings : GaltaVan.LabAssistant.Devices.RunSequences.DataSetSequenceItemSettings
    {
        #region Public constructors and factory methods

        /// <summary>
        /// Default constructor creates a default configuration.
        /// </summary>
        public PumpActionSettings()
        {
            SD.DataSet settingsData = this.SettingsData;
            // Volume is stored in litres with no default value; the micro prefix info sets the
            // default display unit.
            settingsData.setFloat("volume", "Volume", null, "l").setInfoInt("defaultPrefix", new CInteger( Prefix.MICRO.Exponent ));
            // Duration has no unit here; the format info sets how it is shown as minutes and
            // seconds.
            settingsData.setFloat("duration", "Duration", null ).setInfoString("format", "## m #s");            
        }

        #endregion

        #region Public overrides


        /// <summary>
        /// Makes a copy of the settings.
        /// </summary>
        /// <returns>A copy.</returns>
        public override GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemSettings Clone()
        {
            // The private copy constructor lets the base copy the settings data.
            return new PumpActionSettings(this);
        }

        /// <summary>
        /// Assign by copying the other settings.
        /// </summary>
        /// <param name="other">Settings to copy from.</param>
        public override bool Assign(GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemSettings other)
        {
            return base.Assign(other);
        }

        #endregion

        /// <summary>
        /// Null means not entered; ValidateSettings reports that as an error.
        /// </summary>
        public double? Volume
        {
            get { return GetFloat("volume"); }
            set { SetFloat("volume", value); }
        }

        public double? Duration
        {
            get { return GetFloat("duration"); }
            set { SetFloat("duration", value); }
        }


        #region Internal methods

        private PumpActionSettings( PumpActionSettings other )
            : base( other )
        {
        }

        #endregion

    }

}
