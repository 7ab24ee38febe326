using System;

using GaltaVan.Computational;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor {
    /// <summary>
    /// Class representing smooth bumps for each injection. Distribution of reaction heat is 
    /// via the smooth bump for the injection as a function of time since the injection started. 
    /// </summary>
    public class TitrationSignalSmoothBumpFabricator : TitrationSignalProducerBase
    {
        private const double DefaultBumpWidth = 10.0;
        private double bumpWidth;
        private double ooBumpWidth;
        private InjectionInterval[] injectionIntervals;
        private IntegratedSmoothBump integratedBump = new IntegratedSmoothBump();

        /// <summary>
        /// Initializes a new instance <see cref="TitrationSignalSmoothBumpFabricator"/>.
        /// </summary>
        public TitrationSignalSmoothBumpFabricator()
        {
            BumpWidth = DefaultBumpWidth;
        }

        /// <summary>
        /// Gets or sets the width of the smooth bump associated with each injection.
        /// </summary>
        /// <remarks>
        /// The width of the bump extends in one direction from the start of the injection, 
        /// and in the other direction from the end of the injection.
        /// </remarks>
        public double BumpWidth
        {
            get { return bumpWidth; }
            set {
                bumpWidth = value;
                ooBumpWidth = 1.0/bumpWidth;
            }
        }

        /// <summary>
        /// TitrationSignalProducerBase override.
        /// </summary>
        /// <param name="injectionIntervals"></param>
        protected override void InjectionSetModified(InjectionInterval[] injectionIntervals)
        {
            this.injectionIntervals = injectionIntervals;
        }

        /// <summary>
        /// Gets P for the specified sample.
        /// </summary>
        /// <param name="sampleTime">Time of the sample, relative to the start of measurement.</param>
        /// <returns>Heat flow rate.</returns>
        public double EvaluateP(double sampleTime)
        {
            // An injection that ended before this point no longer adds anything, because its bump
            // has fully decayed.
            double fromFar = sampleTime - bumpWidth;
            double p = 0.0;
            for( int k = 0; k < injectionIntervals.Length; ++k )
            {
                double tInjectionStart = injectionIntervals[k].TimeStart;
                // An injection that has not started by the sample time contributes nothing.
                if( sampleTime <= tInjectionStart )
                    continue;
                double? tInjectionLength = injectionIntervals[k].Duration;
                // An injection with no known duration is treated as still running, so it is never
                // skipped for being too old.
                if( tInjectionLength != null && tInjectionStart + tInjectionLength.Value < fromFar )
                    continue;
                double xFrom = sampleTime - tInjectionStart;

                // The end of the injection is clipped to the sample time, so a running injection
                // counts only its elapsed part.
                double tInjectionEnd = sampleTime;
                if( tInjectionLength != null && tInjectionStart + tInjectionLength.Value < tInjectionEnd )
                    tInjectionEnd = tInjectionStart + tInjectionLength.Value;
                double xTill = sampleTime - tInjectionEnd;
                
                // The difference of the normalised cumulative bump spreads each injection's heat
                // over its duration plus one bump width. Example: with width 10, an injection from
                // 0 to 5, sampled at 20, takes I(2) - I(1.5) = 1 - 1 = 0.
                double xDiff = integratedBump.EvaluateIntegral(xFrom * ooBumpWidth) -
                    integratedBump.EvaluateIntegral(xTill * ooBumpWidth);
                p += xDiff * reactionPs[k];
            }
            
            return p;
        }

        /// <summary>
        /// Gets the average P over a time interval.
        /// </summary>
        /// <param name="fromTime">Start of time interval.</param>
        /// <param name="tillTime">End of time interval.</param>
        public override double EvaluateP(double fromTime, double tillTime)
        {
            // An empty or reversed interval falls back to the point value at its midpoint, which
            // also avoids dividing by zero below.
            if (fromTime >= tillTime) {
                double t = (fromTime + tillTime) * 0.5;
                return EvaluateP(t);
            }

            double fromFar = fromTime - bumpWidth;
            double p = 0.0;
            for( int k = 0; k < injectionIntervals.Length; ++k )
            {
                double timeInjectionStart = injectionIntervals[k].TimeStart;
                if( tillTime <= timeInjectionStart )
                    continue;
                double? timeInjectionLength = injectionIntervals[k].Duration;
                if( timeInjectionLength != null && timeInjectionStart + timeInjectionLength.Value < fromFar )
                    continue;

                double to = tillTime;
                if( timeInjectionLength != null && timeInjectionStart + timeInjectionLength.Value < to )
                    to = timeInjectionStart + timeInjectionLength.Value;
                
                // The twin integral is the integral of the cumulative bump, so the difference
                // term1 - term2 gives the area of the point signal over [fromTime, tillTime] in
                // bump-width units.
                double term1 = integratedBump.EvaluateTwinIntegral((tillTime - timeInjectionStart) * ooBumpWidth) -
                    integratedBump.EvaluateTwinIntegral((tillTime - to) * ooBumpWidth);
                double term2 = integratedBump.EvaluateTwinIntegral((fromTime - timeInjectionStart) * ooBumpWidth) -
                    integratedBump.EvaluateTwinIntegral((fromTime - to) * ooBumpWidth);
                double xDiff = term1 - term2;
                p += xDiff * reactionPs[k];
            }
            // Multiplying by bumpWidth turns the scaled time back into seconds; dividing by the
            // interval length then gives the average.
            double pNormalized = p * bumpWidth;
            double at = (tillTime - fromTime);
            double retVal = pNormalized / at;

            return retVal;
        }

        /// <summary>
        /// Gets the mean of P at both ends of the specified time interval, plus the minimum
        /// and maximum of those two values.
        /// </summary>
        /// <param name="fromTime">Start of time interval.</param>
        /// <param name="tillTime">End of time interval.</param>
        public override RangedFunctionEvaluation EvaluateRange(double fromTime, double tillTime)
        {
            // Only the two endpoints are sampled, so a peak inside the interval is not captured by
            // lower and upper.
            double a = EvaluateP(fromTime);
            double b = EvaluateP(tillTime);

            double lower = Math.Min(a, b);
            double upper = Math.Max(a, b);
            double middle = (a + b) * 0.5;

            return new RangedFunctionEvaluation(middle, lower, upper);
        }
    }
}
