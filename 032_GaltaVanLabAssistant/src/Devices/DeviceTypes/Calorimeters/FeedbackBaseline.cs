using System;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters {
    /// <summary>
    /// Helper class that is used to specify a calorimeter baseline.
    /// </summary>
    [Serializable]
    public class FeedbackBaseline {
        /// <summary>
        /// Baseline origin.
        /// </summary>
        public readonly double TimeOrigin;

        /// <summary>
        /// Baseline origin power.
        /// </summary>
        public readonly double P0;

        /// <summary>
        /// Initial baseline power time derivative.
        /// </summary>
        public readonly double dPdt;

        /// <summary>
        /// Heat sink relaxation time constant.
        /// </summary>
        public readonly double? TauHeatsink;

        /// <summary>
        /// Creates a new FeedbackBaseline object.
        /// </summary>
        /// <param name="timeOrigin">Baseline origin time.</param>
        /// <param name="p0">Baseline origin power.</param>
        /// <param name="dPdt">Initial baseline power time derivative.</param>
        /// <param name="tauHeatsink">Heat sink relaxation time constant.</param>
        public FeedbackBaseline(double timeOrigin, double p0, double dPdt, double? tauHeatsink) {
            TimeOrigin = timeOrigin;
            P0 = p0;
            this.dPdt = dPdt;
            TauHeatsink = tauHeatsink;
        }

        /// <summary>
        /// Evaluates the baseline power at the specified time.
        /// </summary>
        /// <param name="time">Time instant at which the baseline
        /// power is to be evaluated.</param>
        /// <returns>The baseline calorimeter power.</returns>
        public double Evaluate(double time) {
            if (TauHeatsink.HasValue) {
                double deltaP = -dPdt * TauHeatsink.Value;
                double P_inf = P0 - deltaP;
                return P_inf + deltaP * Math.Exp(-(time - TimeOrigin) / TauHeatsink.Value);
            } else
                return P0 + dPdt * (time - TimeOrigin);
        }

        /// <summary>
        /// Evaluates the slope of the baseline power signal at the specified time.
        /// </summary>
        /// <param name="time">Time instant at which the baseline
        /// power signal's slope is to be calculated.</param>
        /// <returns>The slope of the baseline power signal at the specified time.</returns>
        public double EvaluateSlope(double time) {
            if (TauHeatsink.HasValue) {
                double deltaP = -dPdt * TauHeatsink.Value;
                double expPre = -1 / TauHeatsink.Value;
                return expPre*deltaP*Math.Exp((time-TimeOrigin)*expPre);
            } else
                return dPdt;
        }

        /// <summary>
        /// Slope as a function of the current power rather than time: it falls linearly to zero as
        /// P approaches P_inf. If dPdt is zero then P0 equals P_inf and the division is 0/0.
        /// </summary>
        public double EvaluateSlopeAtP(double P) {
            if (TauHeatsink.HasValue) {
                double deltaP = -dPdt * TauHeatsink.Value;
                double P_inf = P0 - deltaP;
                return dPdt * (P - P_inf) / (P0 - P_inf);
            } else
                return dPdt;
        }

        /// <summary>
        /// Null when there is no time constant, because a linear baseline has no asymptote.
        /// </summary>
        public double? CalculateP_inf() {
            if (!TauHeatsink.HasValue)
                return null;

            double deltaP = -dPdt * TauHeatsink.Value;
            double P_inf = P0 - deltaP;
            return P_inf;
        }
    }
}
