/*
 * Tabulates the normalized running integral of a smooth bump over [-1, 1], and the integral of
 * that running integral. Queries on [0, 1] are answered by linear interpolation between table
 * entries. ActualIntegral builds the tables, which are shared through a static weak reference.
 * Each instance holds a strong reference, so a new instance recomputes the tables only after all
 * earlier ones have been collected.
 */
using System;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor {
    /// <summary>
    /// Class representing the integral of a smooth bump. Thus, it performs numerical
    /// evaluation of the integral and uses it to evalutate the integral.
    /// </summary>
    class IntegratedSmoothBump
    {
        private class ActualIntegral
        {
            internal ActualIntegral()
            {
                IntegralEvals = CalculateIntegralEvals();
                // Must follow IntegralEvals, because CalculateTwinIntegralEvals reads that array.
                TwinIntegralEvals = CalculateTwinIntegralEvals();
            }

            /// <summary>
            /// Simpson's rule over 512 samples of 8 substeps each, giving 4096 subintervals across
            /// [-1, 1]. Entry k holds the sum over the first k samples, and entry 0 stays 0.
            /// </summary>
            private static double[] CalculateIntegralEvals()
            {
                double[] integralEvals = new double[NumIntegralSamples + 1];

                int SubSteps = 8;
                double powerOf2 = NumIntegralSamples * SubSteps;
                double ooWeight = 1.0 / (2/*range length*/ * powerOf2);
                double sum = 0.0;
                for (int k = 1; k <= NumIntegralSamples; ++k)
                {
                    for (int m = 0; m < SubSteps; ++m)
                    {
                        // seqPos runs from 0 to 4095. For k = 1, m = 0 it is 0, so x1 = -1; for k
                        // = 512, m = 7 it is 4095, so x2 = 1.
                        int seqPos = k * SubSteps + m - SubSteps;
                        double x1 = 2*seqPos/powerOf2 - 1;
                        double x2 = 2*(seqPos+1)/powerOf2 - 1;
                        double x12 = (x1 + x2)*0.5;
                        double f1 = smoothBump.Evaluate(x1);
                        double f2 = smoothBump.Evaluate(x2);
                        double f12 = smoothBump.Evaluate(x12);
                        // Simpson weights of 1, 4, 1. Any constant factor in the weight cancels in
                        // the normalization below.
                        double integrand = (4 * f12 + f2 + f1) * ooWeight * ((double)1.0/3.0);
                        sum += integrand;
                    }
                    integralEvals[k] = sum;
                }
                // Scales so the last entry is exactly 1, making each entry the cumulative fraction
                // of the bump's total area.
                double normalizeFactor = 1.0/integralEvals[NumIntegralSamples];
                for (int i = 0; i <= NumIntegralSamples; i++)
                    integralEvals[i] *= normalizeFactor;
                return integralEvals;
            }

            /// <summary>
            /// Produce integral of actual integral by using trapezoid method.
            /// </summary>
            private double[] CalculateTwinIntegralEvals()
            {
                double[] vals = new double[NumIntegralSamples + 1];
                // Entry k sits at x = k/512 on the query scale, so the trapezoid step is 1/512.
                double stepSize = 1.0 / NumIntegralSamples;

                double sum = 0;
                for (int k = 1; k <= NumIntegralSamples; ++k) {
                    double val1 = IntegralEvals[k - 1];
                    double val2 = IntegralEvals[k];
                    sum += (val1 + val2) * stepSize * 0.5;
                    vals[k] = sum;
                }
                return vals;
            }

            const int SubSteps = 8;
            internal readonly double[] IntegralEvals;
            internal readonly double[] TwinIntegralEvals;
        }

        internal IntegratedSmoothBump()
        {
            // The actualIntegral field initializer runs before this body, so these fields refer to
            // the shared arrays.
            IntegralEvals = actualIntegral.IntegralEvals;
            TwinIntegralEvals = actualIntegral.TwinIntegralEvals;
        }

        internal double EvaluateIntegral(double x)
        {
            if (x <= 0)
                return 0;
            
            if(x >= 1)
                return 1;

            // Example: x = 0.3 gives 153.6, so index is 153 and interp is 0.6, blending entries
            // 153 and 154. Since x < 1, index+1 never exceeds 512.
            double linearInterpRealIndex = NumIntegralSamples * x;
            double dIndex = Math.Floor(linearInterpRealIndex);
            int index = (int)dIndex;
            double interp = linearInterpRealIndex - dIndex;
            double retVal = IntegralEvals[index] * (1-interp) + IntegralEvals[index+1] * interp;
            return retVal;
        }
        internal double EvaluateTwinIntegral(double x)
        {
            if (x <= 0)
                return 0;
            
            if(x >= 1)
                return TwinIntegralEvals[NumIntegralSamples] + x - 1;

            double linearInterpRealIndex = NumIntegralSamples * x;
            double dIndex = Math.Floor(linearInterpRealIndex);
            int index = (int)dIndex;
            double interp = linearInterpRealIndex - dIndex;
            double retVal = TwinIntegralEvals[index] * (1 - interp) + TwinIntegralEvals[index + 1] * interp;
            return retVal;
        }

        static SmoothBumpFunction smoothBump = new SmoothBumpFunction();
        readonly ActualIntegral actualIntegral = GetActualIntegral();
        /// <summary>
        /// Refers to the tables without keeping them alive. Only instances' actualIntegral fields
        /// keep them reachable.
        /// </summary>
        static WeakReference wpActualIntegral = new WeakReference(null);
        readonly double[] IntegralEvals;

        static ActualIntegral GetActualIntegral()
        {
            // The lock serializes check-and-create, so concurrent constructions share one set of
            // tables.
            lock (smoothBump)
            {
                ActualIntegral actualIntegral = (ActualIntegral)wpActualIntegral.Target;
                if (actualIntegral == null)
                {
                    actualIntegral = new ActualIntegral();
                    wpActualIntegral = new WeakReference(actualIntegral);
                }
                return actualIntegral;
            }
        }

        readonly double[] TwinIntegralEvals;

        /// <summary>
        /// The tables have 513 entries, which keeps index+1 in range during interpolation.
        /// </summary>
        const int NumIntegralSamples = 1 << 9;
    }
}
