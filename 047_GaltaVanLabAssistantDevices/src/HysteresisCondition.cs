/*
 * Holds the thresholds for one hysteresis signal condition: a window width plus one FlipCondition
 * for accepting and one for rejecting, each a squared standard deviation limit and a slope limit.
 * HysteresisSignalConditionsChecker reads them through the internal properties.
 */
using System.Xml.Serialization;

namespace GaltaVan.LabAssistant.Devices
{
    internal struct FlipCondition
    {
        /// <summary>
        /// Compared against the sum of squared residuals divided by the degrees of freedom, so it
        /// is in squared units.
        /// </summary>
        internal double maxSqStdDev;
        
        internal double maxSlope;

        /// <param name="maxSqStdDev"> The max square st. dev. </param>
        /// <param name="maxSlope"> The max slope. </param>
        internal FlipCondition(double maxSqStdDev, double maxSlope)
        {
            this.maxSqStdDev = maxSqStdDev;
            this.maxSlope = maxSlope;
        }
    }

    public class HysteresisCondition
    {
        private double windowWidth;
        private FlipCondition condAccept;
        private FlipCondition condReject;

        internal HysteresisCondition(double windowWidth, FlipCondition condAccept,
          FlipCondition condReject)
        {
            this.windowWidth = windowWidth;
            this.condAccept = condAccept;
            this.condReject = condReject;
        }

        public HysteresisCondition(double windowWidth,
          double maxSlopeAccept, double maxStdDevAccept,
          double maxSlopeReject, double maxStdDevReject)
        {
            this.windowWidth = windowWidth;
            // Standard deviations are squared once here so the checker can compare them directly
            // with the residual variance; a limit of 0.2 is stored as 0.04.
            condAccept = new FlipCondition(maxStdDevAccept * maxStdDevAccept,
              maxSlopeAccept);
            condReject = new FlipCondition(maxStdDevReject * maxStdDevReject,
              maxSlopeReject);
        }

        internal double WindowWidth
        {
            get
            {
                return windowWidth;
            }
        }

        internal FlipCondition CondAccept
        {
            get
            {
                return condAccept;
            }
        }

        internal FlipCondition CondReject
        {
            get
            {
                return condReject;
            }
        }
    }
}
