/*
 * Fits an Arrhenius temperature dependence to measured pairs and uses the fit to predict values at
 * other temperatures. Calculate converts Celsius to Kelvin, regresses ln|P0| against a centred
 * inverse-temperature term and packs the slope, the amplitude and their errors into a
 * RegressionResult. The other methods take that result as input, so Calculate must run first.
 * Every temperature argument is in Celsius; ErrAt is the only stored temperature in Kelvin.
 */
using System;
namespace GaltaVan.LabAssistant.Analysis.Arrhenius
{
    public class ArrheniusCalculator
    {
        const double CelciusOffset = 273.15;
        //Universal Gas Constant in SI-units 
        const double R = 8.3145;

        public ArrheniusCalculator()
        {
        }
        /// <summary>
        /// Turns NaN or either infinity into DoubleEx.Undefined, so readers such as
        /// CalculateEnthalpy can test Valid instead of checking the raw number.
        /// </summary>
        private GaltaVan.Util.DoubleEx ToDoubleEx(double val)
        {
            if (double.IsNaN(val) || double.IsInfinity(val))
            {
                return GaltaVan.Util.DoubleEx.Undefined;
            }
            else
            {
                return new GaltaVan.Util.DoubleEx(val);
            }
        }
        /// <summary>
        /// Despite the name, returns the root of the sum of squares, which combines two independent
        /// errors in quadrature; for 3 and 4 it returns 5.
        /// </summary>
        private double SqNorm(double val1, double val2)
        {
            return Math.Sqrt(val1 * val1 + val2 * val2);
        }
        internal RegressionResult Calculate(ArrheniusDataPair[] dataPairs)
        {
            // Mean Kelvin temperature, used to centre the regressor so the intercept belongs to
            // TAvg; an empty array makes it NaN.
            double TAvg = 0;
            for (int i = 0; i < dataPairs.Length; i++)
            {
                ArrheniusDataPair dataPair = dataPairs[i];
                double tKelvin = dataPair.Temp + CelciusOffset;
                TAvg += tKelvin;
            }
            TAvg = TAvg / dataPairs.Length;
            GaltaVan.Util.StdMath.LeastSquareFitter fitter = new GaltaVan.Util.StdMath.LeastSquareFitter(2);
            double[] values = new double[2];
            for (int i = 0; i < dataPairs.Length; i++)
            {
                ArrheniusDataPair dataPair = dataPairs[i];
                double tKelvin = dataPair.Temp + CelciusOffset;
                values[0] = 1;
                // Model: ln|P0| = c0 + c1*(1/(R*TAvg) - 1/(R*T)), so c1 is the activation energy
                // in J/mol and c0 is ln P at TAvg, where this column is zero.
                values[1] = -1.0 / (R * tKelvin) + 1.0 / (R * TAvg);
                // The absolute value keeps Math.Log defined for negative P0; a zero P0 gives
                // negative infinity.
                double logP = Math.Log(Math.Abs(dataPair.P0));

                fitter.addLine(values, logP);
            }
            GaltaVan.Util.StdMath.LeastSquareFitter.RatedFit fit = fitter.solveAndRate();
            if (fit == null)
            {
                throw new GaltaVan.Util.StdMath.CalculationFailedException("Regression failed");

            }
            double[] unc = fit.vector;
            double EH = unc[1];
            // Moves the intercept from TAvg to infinite temperature, giving P(T) =
            // DHAvg*exp(-EH/(R*T)); DHAvg is thus the pre-exponential factor.
            double DHAvg = Math.Exp(unc[0] + EH / (R * TAvg));
            double CovEHDH = Math.Sqrt(fit.estimatedSquareErrors[1]);
            double DHErr = Math.Sqrt(fit.estimatedSquareErrors[0]);
            // Dividing the slope error by R*TAvg gives its share of the exponent at TAvg; combined
            // with DHErr and scaled by |DHAvg|, it yields a first-order absolute error.
            double EHErr = CovEHDH / (R * TAvg);
            double DHErrAtTAvg = Math.Abs(DHAvg) * SqNorm(DHErr, EHErr); // err of DHAvg at TAvg

            // Calculate standard deviation from fit
            double sum = 0;
            // Residuals are measured in linear units against the signed P0, so stdDev has the
            // units of P0; an nDF of zero makes it infinite or NaN.
            for (int i = 0; i < dataPairs.Length; i++)
            {
                ArrheniusDataPair dataPair = dataPairs[i];
                double tKelvin = dataPair.Temp + CelciusOffset;
                double p = DHAvg * Math.Exp(-EH / (R * tKelvin));
                double df = p - dataPair.P0;
                sum += df * df;
            }
            int nDF = fit.ndf;
            double stdDev = Math.Sqrt(sum / nDF);
            return new RegressionResult(EH, ToDoubleEx(CovEHDH), DHAvg, ToDoubleEx(DHErrAtTAvg), ToDoubleEx(DHErr), TAvg, nDF, stdDev, dataPairs);
        }

        /// <summary>
        /// Evaluates A*exp(-EA/(R*T)) at each temperature, keeping input order.
        /// </summary>
        internal double[] CalculateP0s(RegressionResult result, double[] desiredTemperatures)
        {
            double[] p0s = new double[desiredTemperatures.Length];
            double EA = result.EA;
            double DHA = result.DHA;


            for (int i = 0; i < p0s.Length; i++)
            {
                double t = desiredTemperatures[i] + CelciusOffset;
                double p0 = DHA * Math.Exp(-EA / (R * t));
                p0s[i] = p0;
            }
            return p0s;

        }
        /// <summary>
        /// Divides the fitted value at the reference temperature by the known rate constant there;
        /// the error remains Undefined unless both fit errors are Valid.
        /// </summary>
        internal EnthalpyFromRefRate CalculateEnthalpy(RegressionResult result, double rateConstantAtRef, double refTemperature)
        {
            double EA = result.EA;
            double refTemp = refTemperature + CelciusOffset;

            double dHAvg = result.DHA * Math.Exp(-(EA / R) / refTemp);
            double dH = dHAvg / rateConstantAtRef;
            GaltaVan.Util.DoubleEx dHErr = GaltaVan.Util.DoubleEx.Undefined;
            if (result.LnDHAErr.Valid)
            {
                if (result.EAErr.Valid)
                {
                    double err1 = result.LnDHAErr.Value * dHAvg;
                    // The slope's share grows with the distance between the reference temperature
                    // and the fit centre ErrAt, and vanishes when the two are equal.
                    double err2 = result.EAErr.Value * dHAvg * (1.0 / (R * refTemp) - 1.0 / (R * result.ErrAt));
                    double relErr1 = SqNorm(err1, err2) / rateConstantAtRef;
                    dHErr = new GaltaVan.Util.DoubleEx(relErr1);
                }
            }
            return new EnthalpyFromRefRate() { rateConstantAtRef = rateConstantAtRef, refTemperature = refTemperature, dH = new UncertainValue(dH, dHErr) };
        }
        /// <summary>
        /// The pre-exponential factor cancels. For example, with EA = 100000 J/mol, a reference of
        /// 25 °C and a target of 35 °C: EA/R = 12027 and 1/T - 1/Tref = -0.00010885, so the
        /// constant is multiplied by exp(1.309), about 3.70.
        /// </summary>
        internal RateConstantsFromRefRate CalculateRateConstants(RegressionResult result, double rateConstantAtRef, double refTemperature, double[] desiredTemperatures)
        {
            double EA = result.EA;
            double refTemp = refTemperature + CelciusOffset;

            UncertainValue[] rateConstants = new UncertainValue[desiredTemperatures.Length];

            for (int i = 0; i < rateConstants.Length; i++)
            {
                double T = desiredTemperatures[i] + CelciusOffset;
                double rm = rateConstantAtRef * Math.Exp(-(EA / R) * (1.0 / T - 1.0 / refTemp));
                rateConstants[i] = new UncertainValue(rm);
            }

            // Cloning keeps later edits to the caller's array out of the result.
            return new RateConstantsFromRefRate() { rateConstantAtRef = rateConstantAtRef, refTemperature = refTemperature, temperatures = (double[])desiredTemperatures.Clone(), rateConstants = rateConstants };
        }

        /// <summary>
        /// Undoes CalculateEnthalpy: with its dH, this returns that method's input rate constant at
        /// its reference temperature.
        /// </summary>
        internal RateConstantsFromDH CalculateRateConstants(RegressionResult result, double dH, double[] desiredTemperatures)
        {
            double EA = result.EA;

            UncertainValue[] rateConstants = new UncertainValue[desiredTemperatures.Length];
            for (int i = 0; i < desiredTemperatures.Length; i++)
            {
                double t = desiredTemperatures[i] + CelciusOffset;

                double rm = result.DHA * Math.Exp(-(EA / R) / t);
                double rateConstant = rm / dH;

                rateConstants[i] = new UncertainValue(rateConstant);

            }

            return new RateConstantsFromDH() { dH = dH, temperatures = (double[])desiredTemperatures.Clone(), rateConstants = rateConstants };
        }


        /// <summary>
        /// Read-only holder for Calculate's output; the data pair array is kept as passed, not
        /// copied.
        /// </summary>
        internal class RegressionResult
        {
            private ArrheniusDataPair[] dataPairs;

            private double Ea;
            private GaltaVan.Util.DoubleEx EaErr;
            private double dHA;
            private GaltaVan.Util.DoubleEx dHAErr;
            private GaltaVan.Util.DoubleEx lnDHAErr;
            private double errAt;
            private int nDF;
            private double stdDev;

            internal RegressionResult(double EA, GaltaVan.Util.DoubleEx EAErr, double dHA, GaltaVan.Util.DoubleEx dHAErr, GaltaVan.Util.DoubleEx lnDHAErr, double errAt, int nDF, double stdDev, ArrheniusDataPair[] dataPairs)
            {
                Ea = EA;
                EaErr = EAErr;
                this.dHA = dHA;
                this.dHAErr = dHAErr;
                this.lnDHAErr = lnDHAErr;
                this.errAt = errAt;
                this.nDF = nDF;
                this.stdDev = stdDev;
                this.dataPairs = dataPairs;
            }
            public double EA { get { return Ea; } }
            public GaltaVan.Util.DoubleEx EAErr { get { return EaErr; } }
            public double DHA { get { return dHA; } }
            public GaltaVan.Util.DoubleEx DHAErr { get { return dHAErr; } }
            public GaltaVan.Util.DoubleEx LnDHAErr { get { return lnDHAErr; } }
            public double ErrAt { get { return errAt; } }
            public int NDF { get { return nDF; } }
            public double StdDev { get { return stdDev; } }
            public ArrheniusDataPair[] DataPairs { get { return dataPairs; } }

        }

        internal class EnthalpyFromRefRate
        {
            internal double rateConstantAtRef;
            internal double refTemperature;

            internal UncertainValue dH;
        }

        /// <summary>
        /// temperatures[i] holds the Celsius temperature that belongs to rateConstants[i].
        /// </summary>
        internal class RateConstants
        {
            internal double[] temperatures;
            internal UncertainValue[] rateConstants;
        }

        internal class RateConstantsFromRefRate : RateConstants
        {
            internal double rateConstantAtRef;
            internal double refTemperature;

        }

        internal class RateConstantsFromDH : RateConstants
        {
            internal double dH;
        }
        

    }

}
