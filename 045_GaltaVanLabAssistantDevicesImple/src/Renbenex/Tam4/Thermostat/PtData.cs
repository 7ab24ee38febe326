/*
 * Models a platinum resistance sensor read through an A/D channel, converting between temperature,
 * resistance and normalized A/D value in both directions. The forward path, temperature to
 * resistance to A/D, is evaluated directly. The reverse path, A/D to resistance to temperature,
 * seeds a Newton-Raphson solve with a quadratic estimate, and the nested Evaluator reads the
 * owner's coefficient arrays. Both reverse methods lock the instance because the solver, the
 * evaluator's target and its result object are shared per instance.
 */
using System;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
    public class PtData : AdData
    {
        public bool bipolar = true;
        /// <summary>
        /// Extra terms added to t before the main polynomial is applied; empty by default, so tSum
        /// equals t.
        /// </summary>
        double[] higherOrderCorrection = new double[0];
        public double rRef;
        public double rFullRef;
        public double r0;

        /// <summary>
        /// Main polynomial coefficients; only indices 0 to 2 are used for t &gt;= 0, and all five
        /// for t &lt; 0.
        /// </summary>
        double[] polynom = new double[5];
        NewtonRaphsonSolver solver = new NewtonRaphsonSolver(5);
        Evaluator evaluator;

        public PtData()
        {
            polynom[0] = 1;
            polynom[1] = 3.9083e-3;
            polynom[2] = -5.775e-7;
            polynom[3] = 4.1830100000000005e-10;
            polynom[4] = -4.18301e-12;

            r0 = 100;
            rRef = 180;
            rFullRef = 182.2;

            bipolar = true;

            evaluator = new Evaluator(this);
        }


        /// <summary>
        /// Copies coeffs[start .. start+nCoeffs) and reallocates only when the length changes;
        /// nCoeffs 0 removes the correction.
        /// </summary>
        public void setHigherOrderCorrection(double[] coeffs, int start, int nCoeffs)
        {
            if (higherOrderCorrection.Length != nCoeffs)
                higherOrderCorrection = new double[nCoeffs];
            for (int i = 0; i < nCoeffs; ++i)
                higherOrderCorrection[i] = coeffs[start + i];
        }

        /// <summary>
        /// Returns r0 * sum(polynom[i] * tSum^i), where tSum = t + sum(higherOrderCorrection[i] *
        /// t^(i+2)); with no correction, t = 0 gives exactly r0 = 100.
        /// </summary>
        public double CalculatePtR(double t)
        {
            int degree = (t < 0) ? 4 : 2;

            double tSum = t;
            double tPower = t * t;
            int i;
            for (i = 0; i < higherOrderCorrection.Length; ++i)
            {
                tSum += higherOrderCorrection[i] * tPower;
                tPower *= t;
            }

            tPower = 1;
            double res = 0;
            for (i = 0; i <= degree; ++i)
            {
                res += polynom[i] * tPower;
                tPower *= tSum;
            }

            double r = res * r0;
            return r;
        }

        /// <summary>
        /// Normalizes resistance by rFullRef and adds offset; the bipolar form maps onto 0.5 +
        /// value/2. For example, 100 ohms gives 100/182.2 ≈ 0.549, so Ad ≈ 0.774 with zero offset.
        /// </summary>
        public double calculatePtAd(double t)
        {
            double r = CalculatePtR(t);
            double scaledR = r / rFullRef;
            double Ad;

            if (bipolar)
                Ad = (scaledR + offset) / 2.0 + 0.5;
            else
                Ad = scaledR + offset;
            return Ad;
        }

        /// <summary>
        /// Finds the root of the full polynomial with Newton-Raphson, starting from the root of the
        /// quadratic made of the first three coefficients.
        /// </summary>
        public double CalculatePtTFromRPT(double ptR)
        {
            lock (this)
            {
                double target = ptR / r0;
                // A and B come from the quadratic formula for polynom[2]*x^2 + polynom[1]*x +
                // polynom[0] - target = 0; with the constructor's negative polynom[2], A is
                // positive and A - root is the smaller root.
                double A = -polynom[1] / (2.0 * polynom[2]);
                double B = A * A - (polynom[0] - target) / polynom[2];

                // If B is negative, then there is no temperature that corresponds to the given r value.
                if (B < 0)
                    return double.NaN;
                double root = System.Math.Sqrt(B);
                double guess = A - root;


                // The target lives on the shared evaluator, so it must be set inside the lock
                // before solving.
                evaluator.newtonTarget = target;

                double res = solver.solve(evaluator, guess);
                return res;
            }
        }

        public double calculatePtT(double ad)
        {
            lock (this)
            {
                // Inverts calculatePtAd exactly: the bipolar scaling is undone first, then the
                // offset is removed.
                double scaledR = ((bipolar) ? (ad - 0.5) * 2 : ad) - offset;
                double r = scaledR * rFullRef;

                // Re-entering the lock inside CalculatePtTFromRPT is allowed because C# monitors
                // are reentrant.
                return CalculatePtTFromRPT(r);
            }
        }

        class Evaluator : NewtonEvaluator
        {
            PtData owner;
            internal double newtonTarget;
            NewtonEvaluation eval = new NewtonEvaluation();
            internal Evaluator(PtData owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Returns f(t) = P(tSum) - target together with df/dt = P'(tSum) * dtSum/dt by the
            /// chain rule, choosing the degree by the sign of t just as CalculatePtR does.
            /// </summary>
            public NewtonEvaluation evaluate(double t)
            {
                int degree = (t < 0) ? 4 : 2;

                double poly = t;
                double de_poly = 1;
                double dt_poly = t;
                int i = 0;
                double[] higherOrderCorrection = owner.higherOrderCorrection;
                for (i = 0; i < higherOrderCorrection.Length; ++i)
                {
                    // At step i, dt_poly is t^(i+1), so this adds the derivative (i+2)*c*t^(i+1)
                    // of the term c*t^(i+2) before poly gains that term.
                    de_poly += higherOrderCorrection[i] * dt_poly * (i + 2);
                    dt_poly *= t;
                    poly += higherOrderCorrection[i] * dt_poly;
                }

                double fn = -newtonTarget;
                double pow_poly = 0;
                double pow_poly_minus_one = 0;
                double pow_poly_i = 1;
                double[] polynom = owner.polynom;
                for (i = 0; i <= degree; ++i)
                {
                    fn += polynom[i] * pow_poly_i;
                    // Accumulates i * polynom[i] * poly^(i-1), the derivative of the main
                    // polynomial with respect to tSum.
                    pow_poly += polynom[i] * pow_poly_minus_one * i;
                    pow_poly_minus_one = pow_poly_i;
                    pow_poly_i *= poly;
                }

                // The same result object is returned on every call, so each value must be read
                // before the next evaluation.
                eval.fn = fn;
                eval.dFndX = pow_poly * de_poly;
                return eval;
            }
        }


    }
}
