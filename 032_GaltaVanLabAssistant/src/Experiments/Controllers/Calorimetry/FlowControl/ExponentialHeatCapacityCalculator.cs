using System;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
    /// <summary>
    /// Heat capacity calculator based on an exponential heat loss model.
    /// </summary>
    public class ExponentialHeatCapacityCalculator: IHeatCapacityCalculator
    {
        #region private data 

        private double flowExpConstant;

        // Units Joules/sec
        private double P_off;
        
        /// <summary>
        /// Calorimeter constant.
        /// </summary>
        private double kTris;


        #endregion

        /// <summary>
        /// Initializes the calculator with its model constants.
        /// </summary>
        /// <param name="flowExpConstant">The exponential flow constant</param>
        /// <param name="P_off">The power offset</param>
        /// <param name="kTris">The calorimeter constant</param>
        internal ExponentialHeatCapacityCalculator( double flowExpConstant, 
            double P_off, double kTris)
        {
       
            this.flowExpConstant = flowExpConstant;
            this.P_off = P_off; 
            this.kTris = kTris;
        }

        /// <summary>
        /// The friction power for the given flows; currently always 0.
        /// </summary>
        /// <param name="flows">The flow rates</param>
        /// <returns>The friction power</returns>
        private double CalculatePFriction( double[] flows )
        {
            return 0.0;
        }

        /// <summary>
        /// Evaluates the model power for a candidate heat capacity C.
        /// </summary>
        /// <param name="C">The candidate heat capacity</param>
        /// <param name="pt">The measured point</param>
        /// <param name="P_0">The power offset</param>
        /// <param name="sumFlows">The summed flow rates</param>
        /// <returns>The model power</returns>
        private double EvalGuess( double C, HeatCapacityPoint pt, double P_0, double sumFlows )
        {
            // At C = flowExpConstant / sumFlows the exponent is -1. C or sumFlows of zero gives a
            // division by zero, so the result is NaN or an infinity, not an exception.
            double expStuff = Math.Exp( -flowExpConstant / ( C * sumFlows ) );
            // Model is P_0 + P_Heater * (1 - kTris*C*F*(1 - e^(-k/(C*F)))), the same expression g
            // uses inside the Newton loop in Evaluate.
            double ret = P_0 + pt.P_Heater * ( 1.0 - kTris * C * sumFlows * ( 1.0 - expStuff ) );

            return ret;
        }

        /// <summary>
        /// Computes the heat capacity for the given point.
        /// </summary>
        /// <param name="point">The measured point</param>
        /// <returns>The heat capacity</returns>
        public double Evaluate( HeatCapacityPoint point )
        {
            // sum the flow rates to get sensible units
            double sumFlows = 0.0;
            for (int i=0; i < point.flowRates.Length; i++)
            {
                double flowRate = point.flowRates[i];

                sumFlows += flowRate;
            }

            double P_friction = CalculatePFriction( point.flowRates );
            double P_offset = P_friction + P_off;

            // more notation
            double P_0 = point.P_Heater;
            double P_measured = point.P_measured;

            // Without heater power the guess C2 would divide by zero, so zero is returned as the
            // heat capacity.
            if( P_0 == 0.0 ) return 0.0;

            // Two guesses at the solution.
            double C1 = flowExpConstant / sumFlows;
            // This guess treats the exponential term as if it were zero, which turns the model
            // into a linear equation in C.
            double C2 = ( 1.0 - ( P_measured - P_offset ) / P_0 ) / ( kTris * sumFlows );
            double q1 = EvalGuess( C1, point, P_offset, sumFlows );
            double q2 = EvalGuess( C2, point, P_offset, sumFlows );

            // best guess so far
            double candidateC = ( Math.Abs(P_measured - q1) < Math.Abs( P_measured - q2)) ? C1 : C2;

            // iterate Newtons method with analytic derivatives
            int NEWTON_ITERATIONS = 10;
            
            // The loop runs a fixed ten steps with no convergence test. If dg is zero or the
            // iterate jumps, NaN or infinity is returned.
            for( int i=0; i < NEWTON_ITERATIONS; i++ )
            {
                double expTerms = Math.Exp(-flowExpConstant / ( candidateC * sumFlows ) );
                double g = P_offset + P_0 * ( 1.0 - kTris * candidateC * sumFlows * ( 1.0 - expTerms ) );
                // This is d/dC of g. It expands to -P_0*kTris*F*(1 - e - e*k/(C*F)), where e is
                // expTerms and F is sumFlows.
                double dg = - P_0 * kTris * sumFlows * ( 1.0 - expTerms - 
                    expTerms * ( -flowExpConstant / sumFlows ) / -candidateC );
                double Cval = ( g - P_measured ) / dg;
                candidateC -= Cval;
            }

            // A flow array that is empty or sums to zero makes the guesses infinite and the result
            // NaN.
            return candidateC;
        }

        // Convenience check that input and output are working.
        public static void Test()
        {
            double testPoffValue = 0.0011;

            ExponentialHeatCapacityCalculator testC = new ExponentialHeatCapacityCalculator(
                0.23, testPoffValue, 4.0);

            // just provide some dummy vals
            double[] testArray = new double[1] { 0.000001 };
            double testPoffPlusEpissilon = testPoffValue + 0.0005;

            HeatCapacityPoint testPoint = new HeatCapacityPoint( 0.001, testPoffPlusEpissilon,  testArray);
            // The result is thrown away, so this only shows that Evaluate runs without throwing.
            testC.Evaluate(testPoint);

            Console.Write("sdkljfsldjf");
        }
    }
}
