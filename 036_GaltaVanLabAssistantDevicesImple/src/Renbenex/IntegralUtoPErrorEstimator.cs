/*
 * Estimates how far an integral over a signal may be off, and how much longer to wait before that
 * error falls to an acceptable level. Samples go into RCPolyFitter instances built with 1 and 2 as
 * their first argument; the second is built only when fitCurve is set. Every estimate solves the
 * fitters again. The error is the sum of a noise term, taken from the fits' standard deviations,
 * and a term comparing a trapezoid with the exact area under an exponential decay whose start
 * value comes from the first fit's coefficient 1. When the first fitter cannot solve, estimates
 * report infinity or an undefined time.
 */
using System;
using GaltaVan.LabAssistant.Util.Filter;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
    public class IntegralUtoPErrorEstimator
    {
        private class Fits
        {
            private RCPolyFitter.Fit lineFit;
            private RCPolyFitter.Fit curveFit;

            internal Fits(RCPolyFitter.Fit lineFit, RCPolyFitter.Fit curveFit)
            {
                this.lineFit = lineFit;
                this.curveFit = curveFit;
            }

            internal Fits(RCPolyFitter.Fit lineFit)
            {
                this.lineFit = lineFit;
            }

            internal RCPolyFitter.Fit LineFit
            {
                get { return lineFit; }
            }

            internal RCPolyFitter.Fit CurveFit
            {
                get { return curveFit; }
            }
        }

        private bool fitCurve;
        private RCPolyFitter lineFitter;
        private RCPolyFitter curveFitter;
        /// <summary>
        /// While this is undefined, the integral duration itself serves as the decay time constant.
        /// </summary>
        private DoubleEx calorimeterTimeConstant;

        public IntegralUtoPErrorEstimator(double fitTimeConstant, bool fitCurve)
        {
            this.fitCurve = fitCurve;
            this.lineFitter = new RCPolyFitter(1, fitTimeConstant);
            if (fitCurve) {
                this.curveFitter = new RCPolyFitter(2, fitTimeConstant);
            }
        }

        public double FitTimeConstant
        {
            get { return lineFitter.TimeConstant; }
            set { lineFitter.TimeConstant = value;
                if (fitCurve) {
                    this.curveFitter.TimeConstant = value;
                }
            }
        }

        public DoubleEx CalorimeterTimeConstant
        {
            get { return calorimeterTimeConstant; }
            set { calorimeterTimeConstant = value; }
        }

        public void InputAbsolute(double value, double absTime)
        {
            lineFitter.InputAbsolute(value, absTime);
            if (fitCurve) {
                curveFitter.InputAbsolute(value, absTime);
            }
        }

        public void Input(double value, AbsTime time)
        {
            this.InputAbsolute(value, time.ToDouble());
        }

        /// <summary>
        /// Returns null when the first fit fails. A missing second fit is allowed, and the noise
        /// term then falls back to the first fit alone.
        /// </summary>
        private Fits CalculateFits()
        {
            RCPolyFitter.Fit lineFit = lineFitter.Solve();
            if (lineFit == null) {
                return null;
            }
            RCPolyFitter.Fit curveFit = null;
            if (fitCurve) {
                curveFit = curveFitter.Solve();
            }
            return new Fits(lineFit, curveFit);
        }

        private double GetCalorimeterTimeConstant(double integralDuration)
        {
            if (!calorimeterTimeConstant.Valid) {
                return integralDuration;
            }
            return calorimeterTimeConstant.Value;
        }

        /// <summary>
        /// With both fits, sdP=0.3, sdQ=0.2, duration 10 and fit time constant 5 give 0.1*10/5*10 =
        /// 2.0 plus 0.2*sqrt(10) ≈ 0.63, about 2.63 in total; with one fit the result is its
        /// standard deviation times the duration.
        /// </summary>
        private double CalculateNoiseContribution(Fits fits, double integralDuration)
        {
            RCPolyFitter.Fit lineFit = fits.LineFit;
            RCPolyFitter.Fit curveFit = fits.CurveFit;

            double aNoiseTimesT;
            if (curveFit != null) {
                double stdDevQ = curveFit.StdDev;
                double stdDevP = lineFit.StdDev;

                double diff = Math.Abs(stdDevP - stdDevQ);
                double diffTerm = diff * integralDuration / this.FitTimeConstant;
                double noise1 = diffTerm * integralDuration;
                double noise2 = Math.Abs(stdDevQ * Math.Sqrt(integralDuration));
                aNoiseTimesT = noise1 + noise2;
            }
            else {
                double aNoise = lineFit.StdDev;
                aNoiseTimesT = aNoise * integralDuration;
            }
            return aNoiseTimesT;
        }

        /// <summary>
        /// Compares the trapezoid over [0, T] with the exact integral of aValue*exp(-t/tau). With
        /// tau = T = 10 and coefficient 0.5, aValue is 5, the exact area is 5*10*(1-e^-1) ≈ 31.61
        /// and the trapezoid is (5+1.84)/2*10 ≈ 34.20, giving about 2.59.
        /// </summary>
        private double CalculateLinearExpContribution(Fits fits, double integralDuration)
        {
            RCPolyFitter.Fit lineFit = fits.LineFit;
            double calTau = GetCalorimeterTimeConstant(integralDuration);
            double aValueTauCalTimesT = -Math.Abs(lineFit.GetCoeff(1));

            double aValue = -aValueTauCalTimesT * calTau;
            double exactarea = calTau * (1.0 - Math.Exp(-integralDuration / calTau));
            double exact = aValue * exactarea;

            double linval = aValue;
            double linval2 = aValue * Math.Exp(-integralDuration / calTau);
            double linarea = (linval + linval2) * 0.5 * integralDuration;
            double aLinearExpContribution = Math.Abs(linarea - exact);
            return aLinearExpContribution;
        }

        private double EstimateIntegralError(Fits fits, double integralDuration)
        {
            if (fits == null) {
                return Double.PositiveInfinity;
            }

            double noiseContribution = CalculateNoiseContribution(fits, integralDuration);
            double linearExpContribution = CalculateLinearExpContribution(fits, integralDuration);

            double error = linearExpContribution + noiseContribution;
            return error;
        }

        public double EstimateIntegralError(double integralDuration)
        {
            Fits fits = CalculateFits();
            if (fits == null)
                return Double.PositiveInfinity;

            return EstimateIntegralError(fits, integralDuration);
        }

        /// <summary>
        /// Returns 0 when the current error is already acceptable, and undefined when there is no
        /// fit or the error is not finite. Otherwise it solves acceptable = error*exp(-t/tau) for
        /// t. For a positive acceptableError the ratio lies in (0, 1), so t is positive. With error
        /// 5.22, acceptable 1 and tau 10, t = -10*ln(0.19) ≈ 16.5.
        /// </summary>
        public DoubleEx EstimateTimeTillAcceptableError(double integralDuration, double acceptableError)
        {
            Fits fits = CalculateFits();
            if (fits == null)
                return DoubleEx.Undefined;

            double error = EstimateIntegralError(fits, integralDuration);
            if (error <= acceptableError) {
                return 0.0;
            }
            if (Double.IsInfinity(error) || Double.IsNaN(error)) {
                return DoubleEx.Undefined;
            }

            // These recompute the same two terms, so the denominator equals the error that was
            // just checked.
            double noiseContribution = CalculateNoiseContribution(fits, integralDuration);
            double linearExpContribution = CalculateLinearExpContribution(fits, integralDuration);

            double denominator = (noiseContribution + linearExpContribution);
            double scaleError = acceptableError / denominator; // Should be compared to A*(1-exp(-t/tau))

            double calTau = GetCalorimeterTimeConstant(integralDuration);
            double estimatedTimeTillAcceptableError = -calTau * Math.Log(scaleError);
            return Math.Max(estimatedTimeTillAcceptableError, 0.0);
        }

    }
}
