/*
 * Converts raw 32-bit A/D readings from one calorimeter into heat-flow values and reports them to
 * the supervisor server. In differential mode, each reading from InputDifferential is scaled,
 * passed through the fast filter and reported at once. In non-differential mode, the scaled
 * difference and the separate A and B channel powers all go into a MultiSampler. Its
 * SampleAssembled handler combines them into one filtered value before reporting. Calibration
 * constants are fetched in the constructor and evaluated at each sample's own time; the input
 * methods and the mode setter run under the server's SyncRoot lock.
 */
using System;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    class HeatflowCalculator
    {
        const double DefaultFastFilterTimeConstant = 30.0;
        const double DefaultSlowFilterTimeConstant = 100.0;

        /// <summary>
        /// Checked at the start of both input methods and of the sample handler; while it is false,
        /// they return without reporting anything.
        /// </summary>
        internal static readonly bool Enabled;

        MultiCalorimeterSupervisorServer server;
        int indexCalorimeter;

        /// <summary>
        /// Time-dependent constants from the server, each evaluated with getCorrectedConstant at
        /// the sample's absolute time; a NaN result means that value is not available.
        /// </summary>
        TemperatureCorrectedConstant uToPConstant;
        TemperatureCorrectedConstant uToPAOverABConstant;
        TemperatureCorrectedConstant offsetConstant;
        TemperatureCorrectedConstant offsetAConstant;
        TemperatureCorrectedConstant offsetBConstant;
        TemperatureCorrectedConstant uAToDTConstant;
        TemperatureCorrectedConstant uBToDTConstant;

        /// <summary>
        /// Gathers pDiff, pA and pB so the sample handler sees all three together; it is fed only
        /// in non-differential mode.
        /// </summary>
        MultiSampler multiSampler;

        /// <summary>Fast filter time constant used in all modes</summary>
        TwinRCFilter pDiffFastFilter;  
        /// <summary>Slow filter time constant used if the non-difference (separate A and B channels) measurement is selected</summary>
        TwinRCFilter pDiffFilter;
        /// <summary>Slow filter time constant used if the non-difference (separate A and B channels) measurement is selected</summary>
        TwinRCFilter pAFilter;
        /// <summary>Slow filter time constant used if the non-difference (separate A and B channels) measurement is selected</summary>
        TwinRCFilter pBFilter;

        /// <summary>
        /// Starts true, so a new calculator reports through the fast-filter path until the property
        /// is set to false.
        /// </summary>
        bool isUsingDifferentialMeasurement = true;

        internal HeatflowCalculator(MultiCalorimeterSupervisorServer server, int indexCalorimeter)
        {
            this.server = server;
            this.indexCalorimeter = indexCalorimeter;
            
            // The fast filter starts at 30 and the three slow filters at 100; the two
            // time-constant properties below change them later.
            this.pDiffFastFilter = new TwinRCFilter(DefaultFastFilterTimeConstant);
            this.pDiffFilter = new TwinRCFilter(DefaultSlowFilterTimeConstant);
            this.pAFilter = new TwinRCFilter(DefaultSlowFilterTimeConstant);
            this.pBFilter = new TwinRCFilter(DefaultSlowFilterTimeConstant);

            // The column names here must match the strings passed to Input and GetValueOf
            // elsewhere in this class.
            this.multiSampler = new MultiSampler(0.0);
            this.multiSampler.AddColumn("pDiff", true);
            this.multiSampler.AddColumn("pA", true);
            this.multiSampler.AddColumn("pB", true);
            this.multiSampler.SampleOnInput = true;
            this.multiSampler.SampleAssembled += this.MultiSampler_SampleAssembled;

            // A/D scaling and offsets come first, then the thermal constants that
            // InputNonDifferential uses as a fallback for the A/B coupling factor.
            MultiCalorimeterSupervisorServer.AdParameters adParams = server.GetADParameters(indexCalorimeter);
            this.uToPConstant = adParams.uToPConstant;
            this.uToPAOverABConstant = adParams.uToPAOverABConstant;
            this.offsetConstant = adParams.offsetConstant;
            this.offsetAConstant = adParams.offsetAConstant;
            this.offsetBConstant = adParams.offsetBConstant;

            TemperatureDynamicsParameters thermalParams = server.GetTemperatureDynamicsParameters(indexCalorimeter);
            this.uAToDTConstant = thermalParams.uAToDT;
            this.uBToDTConstant = thermalParams.uBToDT;
        }

        internal bool UsingDifferentialMeasurement
        {
            get
            {
                return this.isUsingDifferentialMeasurement;
            }
            set
            {
                using (GaltaVan.LabAssistant.Util.TrackedMonitorLock lo = server.SyncRoot.Lock())
                {
                    // Setting the same value again does nothing, so the filters are reset only on
                    // a real mode change.
                    if (value == this.isUsingDifferentialMeasurement)
                    {
                        return;
                    }
                    this.isUsingDifferentialMeasurement = value;
                    // All four filters are cleared so that history built up in one mode is not
                    // mixed into the output of the other.
                    this.pDiffFastFilter.resetFilter();
                    this.pDiffFilter.resetFilter();
                    this.pAFilter.resetFilter();
                    this.pBFilter.resetFilter();
                }
            }
        }

        private int IndexCalorimeter
        {
            get
            {
                return this.indexCalorimeter;
            }
        }

        /// <summary>
        /// The fast filter smooths pDiff in differential mode and supplies the fast part of the
        /// combined value in non-differential mode.
        /// </summary>
        internal double HeatflowFilterTimeConstant
        {
            get
            {
                return this.pDiffFastFilter.TimeConstant;
            }
            set
            {
                this.pDiffFastFilter.TimeConstant = value;
            }
        }

        /// <summary>
        /// One value drives all three slow filters so pDiff, pA and pB are smoothed alike; the
        /// getter reads it back from pDiffFilter only.
        /// </summary>
        internal double GainCorrectionFilterTimeConstant
        {
            get
            {
                return this.pDiffFilter.TimeConstant;
            }
            set
            {
                this.pDiffFilter.TimeConstant = value;
                this.pAFilter.TimeConstant = value;
                this.pBFilter.TimeConstant = value;
            }
        }

        private GaltaVan.Util.AbsTime ToAbsTime(double time)
        {
            return this.server.device.SupervisorRPC.toAbsTime(time);
        }

        /// <summary>
        /// Maps the signed 32-bit word to a fraction in [0, 1) as if it were unsigned: 0 gives 0,
        /// int.MaxValue just under 0.5, int.MinValue gives -0.5 + 1 = 0.5, and -1 just under 1.0.
        /// </summary>
        private static double IntADToDouble(int intAD)
        {
            double dblAD =  intAD * (1.0 / 4294967296.0);
            if (intAD < 0)
            {
                dblAD += 1.0;
            }
            return dblAD;
        }

        internal void InputDifferential(double time, int intADDiff)
        {
            if (!Enabled)
            {
                return;
            }

            // ASSUMPTION: time vector is synchronized with OnRaw() being called
            using (GaltaVan.LabAssistant.Util.TrackedMonitorLock lo = server.SyncRoot.Lock())
            {
                // absTime is used to look up constants and to report; the filters get the raw
                // double time instead.
                GaltaVan.Util.AbsTime absTime = ToAbsTime(time);

                double ad = IntADToDouble(intADDiff);

                double uToP = this.uToPConstant.getCorrectedConstant(absTime);
                double offset = this.offsetConstant.getCorrectedConstant(absTime);

                double hardwareGain = this.server.GetADHardwareGain(indexCalorimeter);
                // The offset is on the same 0–1 scale as ad. For example, ad 0.6, offset 0.5 and
                // gain 10 give 5 × 0.1 / 10 = 0.05, which uToP then turns into power.
                double halfScale = 5 * (ad - offset) / hardwareGain;
                double pDiff_nonfiltered = halfScale * uToP;

                // Differential mode reports one filtered value per reading, directly and inside
                // the lock.
                if (this.isUsingDifferentialMeasurement)
                {
                    double pDiff_filtered = this.pDiffFastFilter.filterAbsolute(pDiff_nonfiltered, time);
                    this.server.ReportHeatflow(absTime, IndexCalorimeter, pDiff_filtered);
                }
                else
                {
                    // Here pDiff goes to the sampler unfiltered; it is filtered and combined with
                    // pA and pB in MultiSampler_SampleAssembled.
                    this.multiSampler.Input("pDiff", absTime, pDiff_nonfiltered);
                }
            }
        }

        internal void InputNonDifferential(double time, int intAD_A, int intAD_B)
        {
            if (!Enabled)
            {
                return;
            }

            // ASSUMPTION: time vector is synchronized with OnSeparateRaw() being called
            using (GaltaVan.LabAssistant.Util.TrackedMonitorLock lo = server.SyncRoot.Lock())
            {
                GaltaVan.Util.AbsTime absTime = ToAbsTime(time);

                //
                //  Get raw A/D values in range 0-1.0.
                //
                double a = IntADToDouble(intAD_A);
                double b = IntADToDouble(intAD_B);

                //
                //  Set the correction for non-ideal thermal coupling.
                //
                double uToP_ab_k = this.uToPAOverABConstant.getCorrectedConstant(absTime);
                // NaN means no direct coupling factor. The fallback below derives it from the two
                // thermal constants; if either of those is also NaN, the factor stays NaN and so
                // do both channel powers.
                if (Double.IsNaN(uToP_ab_k))
                {
                    //  If not directly available, use the thermal resistances (possibly temperature-corrected) to calculate it.
                    double uAToDT_k = this.uAToDTConstant.getCorrectedConstant(absTime);
                    double uBToDT_k = this.uBToDTConstant.getCorrectedConstant(absTime);
                    if (!Double.IsNaN(uAToDT_k) && !Double.IsNaN(uBToDT_k))
                    {
                        //  If not directly available, use the thermal resistances (possibly temperature-corrected) to calculate it.
                        uToP_ab_k = 2.0 * uAToDT_k / (uAToDT_k + uBToDT_k);
                    }
                }

                double uToP_meas = this.uToPConstant.getCorrectedConstant(absTime);
                // The two channel factors always sum to 2 × uToP_meas. For example, uAToDT 1.1 and
                // uBToDT 0.9 give k = 2.2 / 2.0 = 1.1, so A uses 1.1 × uToP and B uses 0.9 × uToP;
                // equal constants give k = 1.
                double uToP_a = uToP_meas * uToP_ab_k;
                double uToP_b = uToP_meas * (2.0 - uToP_ab_k);
                System.Diagnostics.Debug.WriteLine("u2t, u2t correction: " + uToP_meas + ", " + uToP_ab_k);
                System.Diagnostics.Debug.WriteLine("u2t: " + uToP_a + ", " + uToP_b);

                //
                //  Filter heat flow.
                //
                double offset_a = this.offsetAConstant.getCorrectedConstant(absTime);
                double offset_b = this.offsetBConstant.getCorrectedConstant(absTime);
                // If either per-channel offset is missing, both channels fall back to the shared
                // offset, so A and B never mix per-channel and shared offsets.
                if (Double.IsNaN(offset_a) || Double.IsNaN(offset_b))
                {
                    System.Diagnostics.Debug.WriteLine("No offset per channel");
                    offset_a = offset_b = this.offsetConstant.getCorrectedConstant(absTime);
                }

                double hardwareGain = this.server.GetADHardwareGain(indexCalorimeter);
                double halfScale_a = 5 * (a - offset_a) / hardwareGain;
                double halfScale_b = 5 * (b - offset_b) / hardwareGain;
                
                double pA_nonFiltered = halfScale_a * uToP_a;
                // B is negated here, so pA − pB in the handler equals halfScale_a·uToP_a +
                // halfScale_b·uToP_b.
                double pB_nonFiltered = -halfScale_b * uToP_b;

                // Only pA and pB are sent from here; pDiff comes from InputDifferential, so both
                // input methods must be fed in non-differential mode.
                this.multiSampler.Input("pA", absTime, pA_nonFiltered);
                this.multiSampler.Input("pB", absTime, pB_nonFiltered);
            }
        }
        private void MultiSampler_SampleAssembled(object source, LabAssistant.Util.MultiSampleEventArgs e)
        {
            // Samples assembled in differential mode are dropped, because InputDifferential
            // already reported those readings.
            if (this.isUsingDifferentialMeasurement)
            {
                return;
            }

            if (!Enabled)
            {
                return;
            }

            double time = e.Time.ToDouble();
            double pDiff = e.GetValueOf("pDiff");
            double pA = e.GetValueOf("pA");
            double pB = e.GetValueOf("pB");
            double pFiltered;
            // A NaN in either channel falls back to the unfiltered pDiff and leaves all four
            // filters untouched for this sample.
            if (Double.IsNaN(pA) || Double.IsNaN(pB))
            {
                // Just use the differential measurement if no separate A and B channels are available.
                pFiltered = pDiff;
            }
            else
            {
                double pDiff_filteredPerA = this.pDiffFilter.filterAbsolute(pDiff, time);
                double pDiff_filteredFastPerB = this.pDiffFastFilter.filterAbsolute(pDiff, time);
                double pA_filtered = this.pAFilter.filterAbsolute(pA, time);
                double pB_filtered = this.pBFilter.filterAbsolute(pB, time);
                // Slow-filtered pDiff is swapped for slow-filtered A − B, while the fast filter
                // keeps the quick response. For example, pDiff settled at 1.0 in both filters, pA
                // 0.6 and pB −0.45 give 1.0 − 1.0 + 0.6 + 0.45 = 1.05.
                pFiltered = pDiff_filteredFastPerB - pDiff_filteredPerA + pA_filtered - pB_filtered;
            }

            this.server.ReportHeatflow(e.Time, IndexCalorimeter, pFiltered);
        }
    }
}
