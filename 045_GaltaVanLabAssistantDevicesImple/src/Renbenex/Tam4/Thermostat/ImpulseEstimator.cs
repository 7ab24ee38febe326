using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
    using System.Diagnostics.Contracts;

    using GaltaVan.LabAssistant.Util;

    /// <summary>
    ///  Represents a estimator of SplitFlow detector thermal pertubations
    /// </summary>
    /// <remarks>
    ///     The class assumes a model, where the any noise on the individual A/D
    ///     converters is independent. This means that noise induced by undersampling
    ///     of a signal with an appreciably higher frequency than the sample rate of
    ///     the A/D converter will also be uncorrelated.
    ///
    ///     One important reason to use this class, besides the estimation of the
    ///     thermal pertubation itself is that the noise pattern in the A/D converter
    ///     signals would be incorrectly estimated without it, provided that the
    ///     model is correct.
    /// </remarks>
    internal class ImpulseEstimator
    {
        /// <summary>
        /// Raw 24-bit samples are shifted left by 6 so they fill the upper bits of a 32-bit int; 24
        /// + 6 leaves one bit of headroom below the sign after the 0x800000 offset is removed.
        /// </summary>
        const int ad32Shift = 6;

        // lengths
        private EstimatorData data;
        private int historyLength;
        private ReducedIntHistory preDetectorHistory, splitflowDetectorHistory, heaterHistory;
        private int reducedHistoryLength;

        // constants
        private double offset;

        // convolutions
        private float[] preDetectorConvolution, splitflowDetectorConvolution, heaterConvolution;

        // contributions from the different components
        double preContribution, splitflowContribution, heaterContribution;

        // A/D conversion constants (to compensate for different gain etc.)
        double ad24Offset = 0x800000;
        /// <summary>
        /// Volts per A/D count at the board's approximate low gain: 5 V spread over 2^24 counts,
        /// divided by the gain. setGain replaces it with a measured gain.
        /// </summary>
        double ad24ToU = 5 / (BoardRevUtil.GetNanoApproxLowGain(null) * (1 << 24));

        internal ImpulseEstimator(EstimatorData data)
        {
            this.data = data;
            this.historyLength = data.historyLength;
            preDetectorHistory = new ReducedIntHistory(historyLength, data.nonReducedHistory, data.reductionHalfCount);
            splitflowDetectorHistory = new ReducedIntHistory(historyLength, data.nonReducedHistory, data.reductionHalfCount);
            heaterHistory = new ReducedIntHistory(historyLength, data.nonReducedHistory, data.reductionHalfCount);
            // The reduced history length comes from the pre-detector kernel alone, so all three
            // kernels must be at least this long or convolute reads past their end.
            this.reducedHistoryLength = data.preDetectorConvolution.Length;
            this.offset = data.offset;

            preDetectorConvolution = toFloatArray(data.preDetectorConvolution);
            splitflowDetectorConvolution = toFloatArray(data.splitflowDetectorConvolution);
            heaterConvolution = toFloatArray(data.heaterConvolution);
        }


        internal void setEstimatorData(EstimatorData data)
        {
            // The histories are only rebuilt when their shape changes, because rebuilding them
            // drops all past samples and the estimate starts again from zero history.
            if (data.historyLength != this.data.historyLength
                    || data.nonReducedHistory != this.data.nonReducedHistory
                    || data.reductionHalfCount != this.data.reductionHalfCount)
            {
                // set data, and allocate with new sizes
                this.data = new EstimatorData(data);
                // The comparison above uses only the history parameters, so kernel lengths are
                // reallocated here and nowhere else; in the else branch new kernels must keep the
                // old lengths.
                this.historyLength = data.historyLength;
                preDetectorHistory = new ReducedIntHistory(historyLength, data.nonReducedHistory, data.reductionHalfCount);
                splitflowDetectorHistory = new ReducedIntHistory(historyLength, data.nonReducedHistory, data.reductionHalfCount);
                heaterHistory = new ReducedIntHistory(historyLength, data.nonReducedHistory, data.reductionHalfCount);
                this.reducedHistoryLength = data.preDetectorConvolution.Length;
                preDetectorConvolution = new float[data.preDetectorConvolution.Length];
                splitflowDetectorConvolution = new float[data.splitflowDetectorConvolution.Length];
                heaterConvolution = new float[data.heaterConvolution.Length];
            }
            else
            {
                // set the data, and keep the allocated arrays
                this.data.Set(data);
            }

            // The offset and kernel values are refreshed on both paths, so a tuning change that
            // keeps the same sizes takes effect without losing history.
            this.offset = data.offset;

            copyFloatArray(data.preDetectorConvolution, preDetectorConvolution);
            copyFloatArray(data.splitflowDetectorConvolution, splitflowDetectorConvolution);
            copyFloatArray(data.heaterConvolution, heaterConvolution);
        }


        /// <summary>
        /// Copies the trg.Length entries of src; src must be at least as long as trg. Unlike
        /// toFloatArray, a null src is not accepted.
        /// </summary>
        static private void copyFloatArray(double[] src, float[] trg)
        {
            for (int i = trg.Length; --i >= 0; )
            {
                trg[i] = (float)src[i];
            }
        }


        /// <summary>
        /// Kernels are stored as float to halve memory and speed up the per-sample convolution; a
        /// null kernel stays null, and convolute then treats that component as contributing zero.
        /// </summary>
        static private float[] toFloatArray(double[] array)
        {
            if (array == null)
            {
                return null;
            }

            float[] arrayF = new float[array.Length];
            for (int i = arrayF.Length; --i >= 0; )
            {
                arrayF[i] = (float)array[i];
            }
            return arrayF;
        }



        /// <summary>
        /// Fill estimator with 0 values.
        /// </summary>
        public void flush()
        {
            preDetectorHistory.flush();
            splitflowDetectorHistory.flush();
            heaterHistory.flush();
        }


        [Pure]
        private double convolute(int[] reducedHistory, float[] convolution)
        {
            // A missing kernel switches that signal off rather than failing.
            if (convolution == null)
            {
                return 0;
            }

            double result = 0;
            // Only the first reducedHistoryLength entries are used, whatever the actual lengths of
            // the history and kernel arrays.
            for (int i = reducedHistoryLength; --i >= 0; )
            {
                result += reducedHistory[i] * convolution[i];
            }

            return result;
        }



        private ADSpikeFilter preADSpikeFilter = new ADSpikeFilter();
        private ADSpikeFilter splitADSpikeFilter = new ADSpikeFilter();

        /// <summary>
        /// Estimates the time derivative of the heat production in the splitflow detector.
        /// </summary>
        /// <returns>Total estimated heat output from the heater to splitflow detector, in watt.</returns>
        public double estimate(int pre, int split, int heater)
        {
            // Spikes are filtered before the offset and shift so that an outlier is never scaled
            // into the history. The heater signal is not filtered and is not shifted.
            pre = preADSpikeFilter.filter(pre);
            split = splitADSpikeFilter.filter(split);

            // The 24-bit reading is centred at 0x800000, so it becomes signed: 0x800000 gives 0,
            // 0xFFFFFF gives 0x7FFFFF << 6 = 0x1FFFFFC0.
            int signalPre = (pre - 0x800000) << ad32Shift;
            int signalSplit = (split - 0x800000) << ad32Shift;

            // Each call adds one sample to every history, so estimate must be called exactly once
            // per sample period to keep the three histories aligned.
            preDetectorHistory.addToHistory(signalPre);
            splitflowDetectorHistory.addToHistory(signalSplit);
            heaterHistory.addToHistory(heater);

            double result = offset;

            int[] preReducedHistory = preDetectorHistory.getReducedIntHistory();
            // Each contribution is kept for the getters below, and they report only the most
            // recent estimate.
            preContribution = convolute(preReducedHistory, preDetectorConvolution);
            result += preContribution;

            int[] splitflowReducedHistory = splitflowDetectorHistory.getReducedIntHistory();
            splitflowContribution = convolute(splitflowReducedHistory, splitflowDetectorConvolution);
            result += splitflowContribution;

            int[] heaterReducedHistory = heaterHistory.getReducedIntHistory();
            heaterContribution = convolute(heaterReducedHistory, heaterConvolution);
            result += heaterContribution;

            return result;
        }

        public double getPreContribution()
        {
            return preContribution;
        }

        public double getSplitflowContribution()
        {
            return splitflowContribution;
        }

        public double getHeaterContribution()
        {
            return heaterContribution;
        }


        /// <summary>
        /// Set gain with which im A/D should be converted to voltages
        /// </summary>
        internal void setGain(double gain, double adOffset)
        {
            // Same scale as the field initialiser: with gain 1, one count is 5 / 2^24, about 0.3
            // microvolt.
            this.ad24ToU = 5 / (gain * (1 << 24));
            // adOffset is a fraction of full scale; for example, 0.5 gives 0x800000 counts, which
            // is the initial value.
            this.ad24Offset = adOffset * (1 << 24);
        }

        /// <summary>
        /// Convert a value in watt to units as measured from the estimator A/D.
        /// </summary>
        internal int toAdInt(double u)
        {
            // Inverse of the count-to-volt scaling. The cast truncates toward zero, and values
            // outside the int range are not clamped.
            double adF = u / ad24ToU + ad24Offset;
            return (int) adF;
        }


        /// <summary>
        /// Estimates the output of the estimator in 24 bit A/D units.
        /// </summary>
        internal int estimateAd(int pre, int split, int heater)
        {
            double u =   estimate(pre, split, heater);
            return toAdInt(u);
        }
    }
}
