/*
 * Computes a corrected state increment over a step dt. CalculateImprovedDState adds a linear term,
 * approxDState + dt * stateMinusInput * ooTimeConstant, to a correction from
 * CalculateTermContribution, which rebuilds ramp rates by dividing by dt and decays a term by
 * exp(-dt * ooTimeConstant).
 */
using System;

namespace GaltaVan.LabAssistant.Util
{
    public class DiffIteratorUtil
    {
        public static double CalculateTermContribution(double dt, double approxDState, double stateMinusInput, double inputStep, double ooTimeConstant)
        {
            // A zero step adds nothing, and returning here keeps the divisions by dt below from
            // running.
            if (dt == 0)
                return 0;

            double rampState = (approxDState + dt * stateMinusInput * ooTimeConstant) / dt;
            double rampInput = inputStep / dt;
            double oldRampState=(rampState - rampInput)/ooTimeConstant;
            double oldExpTerm=stateMinusInput-oldRampState;
            double oldState = oldExpTerm*Math.Exp(-dt*ooTimeConstant);
            double oldExpContribution=oldState-oldExpTerm;
            double totContribution=oldExpContribution+inputStep;
            return totContribution;
        }


        public static double CalculateImprovedDState(double dt, double approxDState, double stateMinusInput, double inputStep, double ooTimeConstant)
        {
            // With no step the approximation is returned unchanged, matching the zero contribution
            // above.
            if (dt == 0)
                return approxDState;

            double approxRampContribution = approxDState + dt * stateMinusInput * ooTimeConstant;

            double contribution = CalculateTermContribution(dt, approxDState, stateMinusInput, inputStep, ooTimeConstant);

            double improvedDState = approxRampContribution + contribution;
            return improvedDState;
        }
    }
}
