/*
 * Holds fixed AD and DA spans, a resistance and default heater A and B gains for the
 * multicalorimeter, with no state or behaviour.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
    class MulticalorimeterDefs {
        /* ADC Multi (with MultiStat 240) */
        public const double multiAd_adSpan              = 5.0;
        public const double multiAd_approxUtoP          = -1.7;

        /* DAC Multi (with MultiStat 240) */
        public const double multiDA_daSpan              = 2.77;

        public const double multiDA_resistance          = 200.0;

        /// <summary>
        /// A gain of 1.0 leaves heater output unscaled.
        /// </summary>
        public const double DefaultHeaterAGain          = 1.0;
        public const double DefaultHeaterBGain          = 1.0;
    }
}
