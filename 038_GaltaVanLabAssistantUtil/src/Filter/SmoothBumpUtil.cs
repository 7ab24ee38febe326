/*
 * Provides the smooth bump exp(-1/(1-x^2)), which is zero outside (-1, 1), and a smooth step built
 * from its tabulated integral that rises from 0 at -1 to 1 at 1. PreCalculateIntegral tabulates
 * the left half once, and EvalIntegral reads that table for both halves using the bump's symmetry.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter
{
    /// <summary>
    /// Summary description for SmoothBumpUtil.
    /// </summary>
    public class SmoothBumpUtil
    {
        public static double Evaluate(double x)
        {
            if (x <= -1 || x >= 1)
            {
                return 0.0;
            }
            double value = Math.Exp(-1.0/(1.0 - x*x));
            if (Double.IsNaN(value))
            {
                return 0.0;
            }
            return value;
        }

        public static double[] PreCalculateIntegral(int numSamples, int numSubSamples)
        {
            double[] preCalculatedIntegral = new double[numSamples + 1];

            double sum = 0.0;
            // Riemann sum over [-1, 0] with numSamples table cells of numSubSamples steps each;
            // entry i holds the integral from -1 to i/numSamples - 1.
            double deltaVal = 1.0/(numSamples*numSubSamples);

            int i;
            for (i = 0; i < numSamples; i++)
            {
                preCalculatedIntegral[i] = sum;

                double valStart = (double) i/numSamples - 1.0;
                for (int j = 0; j < numSubSamples; j++)
                {
                    double x = valStart + j*deltaVal;
                    double value = Evaluate(x);
                    sum += value*deltaVal;
                }
            }
            preCalculatedIntegral[numSamples] = sum;
            // Scaling makes the last entry, the integral up to 0, exactly 0.5.
            double normalizationFactor = 0.5/sum;
            for (i = 0; i < preCalculatedIntegral.Length; i++)
            {
                preCalculatedIntegral[i] *= normalizationFactor;
            }
            return preCalculatedIntegral;
        }

        private static double EvalHalf(double x, double[] preCalculatedIntegral)
        {
            double[] integral = preCalculatedIntegral;
            double realPos = (x*(integral.Length - 1));
            int intPos = (int) realPos;
            double rem = realPos - intPos;
            double revRem = 1.0 - rem;
            // An exact grid hit returns directly, which also keeps x = 1 from reading past the
            // end; for example, 5 entries and x = 0.5 read entry 2.
            if (rem == 0.0)
            {
                    return integral[intPos];
            }
            return integral[intPos]*revRem + integral[intPos + 1]*rem;
        }

        public static double EvalIntegral(double x, double[] preCalculatedIntegral)
        {
            if (x < 0.0)
            {
                if (x <= -1.0)
                {
                    return 0.0;
                }
                else
                {
                    return EvalHalf(x + 1.0, preCalculatedIntegral);
                }
            }
            if (x >= 1.0)
            {
                return 1.0;
            }
            else
            {
                // By symmetry, the area up to x is 1 minus the area beyond x, and the area beyond
                // x equals the left-half area up to -x.
                return 1.0 - EvalHalf(1.0 - x, preCalculatedIntegral);
            }
        }
    }
}
