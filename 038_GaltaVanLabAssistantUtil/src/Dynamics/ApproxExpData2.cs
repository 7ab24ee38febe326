/*
 * Holds the description of a set of time constants: the largest absolute constant, an interval
 * factor, and counts of positive and negative constants. FromRange derives these from a signed
 * range. It counts, for each sign present, ceil(log(|end| / effectiveMinTC) / log(interval)) + 1
 * constants, where the effective minimum is floored at minTimeScale. Equals and GetHashCode use
 * all four fields, so equal instances also hash alike.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
    /// <summary>
    /// Low-level data object
    /// </summary>
    public class ApproxExpData2
    {
        public readonly double AbsMaxTimeConstant;
        public readonly double Interval;
        public readonly int NumPositiveTimeConstants;
        public readonly int NumNegativeTimeConstants;
        

        public ApproxExpData2(double absMaxTimeConstant, double interval, int numPositiveTimeConstants, int numNegativeTimeConstants)
        {
            AbsMaxTimeConstant = absMaxTimeConstant;
            Interval = interval;
            
            NumPositiveTimeConstants = numPositiveTimeConstants;
            NumNegativeTimeConstants = numNegativeTimeConstants;
        }

        internal static ApproxExpData2 FromRange(double maxTimeConstant, double minTimeConstant, 
            double interval, double minTimeScale)
        {
            if(minTimeConstant > maxTimeConstant)
                throw new ArgumentException("Min time constant must be greater or equal to max time constant");

            // An interval of 1 or less would make log(interval) zero or negative in the counts
            // below.
            if (interval <= 1)
                throw new ArgumentException("Interval must be greater than 1", "interval");

            if (minTimeScale <= 0)
                throw new ArgumentException("Minimum time scale must be positive", "minTimeScale");

            double maxTC = Math.Max(Math.Abs(maxTimeConstant), Math.Abs(minTimeConstant));
            // A range that crosses zero has no smallest magnitude above zero, so the effective
            // minimum falls back to minTimeScale. Example: max 8, min -2, interval 2, minTimeScale
            // 1 give 4 positive and 2 negative constants with AbsMaxTimeConstant 8.
            double minTC = (maxTimeConstant > 0 && minTimeConstant < 0)
                ? 0
                : Math.Min(Math.Abs(maxTimeConstant), Math.Abs(minTimeConstant));

            // Only reached when both ends are zero; the result has no constants and an absolute
            // maximum of 1.
            if (maxTC == 0)
                return new ApproxExpData2(1, interval, 0, 0);

            double effectiveMinTC = Math.Max(minTC, minTimeScale);

            int numPositiveTimeConstants;
            if (maxTimeConstant > 0)
            {
                // Example: max 100, min 1, interval 10, minTimeScale 0.5 give effectiveMinTC 1 and
                // ceil(log(100) / log(10)) + 1 = 3 positive constants and none negative.
                if(Math.Abs(maxTimeConstant) > effectiveMinTC)
                    numPositiveTimeConstants = (int) Math.Ceiling(Math.Log(Math.Abs(maxTimeConstant) / effectiveMinTC)/Math.Log(interval)) + 1;
                else
                    numPositiveTimeConstants = 1;
            }
            else
            {
                numPositiveTimeConstants = 0;
            }
           
            int numNegativeTimeConstants;
            if (minTimeConstant < 0)
            {
                if (Math.Abs(minTimeConstant) > effectiveMinTC)
                    numNegativeTimeConstants = (int)Math.Ceiling(Math.Log(Math.Abs(minTimeConstant) / effectiveMinTC) / Math.Log(interval)) + 1;
                else
                    numNegativeTimeConstants = 1;
            }
            else
            {
                numNegativeTimeConstants = 0;
            }

            return new ApproxExpData2(maxTC, interval, numPositiveTimeConstants, numNegativeTimeConstants);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ApproxExpData2))
                return false;
            ApproxExpData2 adata2 = (ApproxExpData2) obj;
            return
                adata2.AbsMaxTimeConstant == AbsMaxTimeConstant
                && adata2.Interval == Interval
                && adata2.NumPositiveTimeConstants == NumPositiveTimeConstants
                && adata2.NumNegativeTimeConstants == NumNegativeTimeConstants;
        }

        public override int GetHashCode()
        {
            double t = this.AbsMaxTimeConstant;
            return t.GetHashCode() + Interval.GetHashCode() + NumPositiveTimeConstants + NumNegativeTimeConstants * 332;
        }

    }
}
