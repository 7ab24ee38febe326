/*
 * Holds a pair of calibration results, UToP and UOffset, set once by the constructor and exposed
 * only through read-only properties.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
    public class UtoPTrainerBase
    {
        public class CalibrationResults
        {
            private double uToP;

            private double uOffset;

            public CalibrationResults(double uToP, double uOffset)
            {
                this.uToP = uToP;
                this.uOffset = uOffset;
            }

            public double UToP
            {
                get { return uToP; }
            }

            public double UOffset
            {
                get { return uOffset; }
            }
        }
    }
}
