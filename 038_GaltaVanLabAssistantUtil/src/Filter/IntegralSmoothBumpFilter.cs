/*
 * Convolution filter whose kernel is a smooth bump. Integrate maps an interval onto the unit bump
 * on [-1, 1] using the half-width and shift, then subtracts two cumulative bump integrals read
 * from a precomputed table.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter {
	/// <summary>
	/// A Convolution filter whose convolution function is a smooth bump.
	/// </summary>
	public class IntegralSmoothBumpFilter : IntegralConvolutionFilter {
        const int DefaultNumSamples = 1024;
        const int DefaultNumSubSamples = 10;

        private readonly double m_ooHalfWidth;
        private readonly double[] m_integralArray;
        private readonly SmoothBumpShift m_shift;
        private readonly double m_xShift;

        public IntegralSmoothBumpFilter(double bumpWidth, int numSamples, SmoothBumpShift shift) {
            // Maps kernel time to bump coordinates; a bump width of 4 gives 0.5, so a time of 2
            // lands at bump coordinate 1 before shifting.
            m_ooHalfWidth = 2/bumpWidth;
            m_integralArray = SmoothBumpUtil.PreCalculateIntegral(numSamples, DefaultNumSubSamples);
            m_shift = shift;
            // Positive shifts the bump so it starts at 0. With width 4 the range becomes (0, 4),
            // and Integrate(0, 4) evaluates the cumulative integral at -1 and 1, giving 1 - 0 = 1.
            switch (shift) {
                case SmoothBumpShift.Positive:
                    m_xShift = -1;
                    break;
                case SmoothBumpShift.Negative:
                    m_xShift = 1;
                    break;
                default:
                    m_xShift = 0;
                    break;
            }

            double halfWidth = bumpWidth/2;
            DoubleRange bumpRange = new DoubleRange((-1-m_xShift) * halfWidth, (1-m_xShift) * halfWidth);

			SetFunction(
                new IntegralConvolutionFunction(Integrate),
                bumpRange);
        }
        public IntegralSmoothBumpFilter(double bumpWidth, int numSamples) : this(bumpWidth, numSamples, SmoothBumpShift.Symmetric) {
        }

        public IntegralSmoothBumpFilter(double bumpWidth, SmoothBumpShift shift) : this(bumpWidth, DefaultNumSamples, shift) {
        }

        public IntegralSmoothBumpFilter(double bumpWidth) :  this(bumpWidth, DefaultNumSamples, SmoothBumpShift.Symmetric) {
        }

		private double EvalHalf(double x) {
            // Linear interpolation in the table for x in [0, 1]. With 1024 entries, x = 0.5 gives
            // index 511.5, an even blend of entries 511 and 512. A zero fraction reads only one
            // entry, so x = 1 does not read past the end.
            double fIndex = (m_integralArray.Length-1) * x;
            int    index = (int)fIndex;
            double fracLeft = fIndex - index;
            double fracRight = 1-fracLeft;
            return (fracLeft != 0)
                ? m_integralArray[index] * fracRight
                  + m_integralArray[index+1] * fracLeft
                : m_integralArray[index];         // Degenerate case.
        }

		// Integral of bump from -1 to x.
        private double EvalIntegral(double x) {
			// The table holds the cumulative area of the left half, indexed by x+1. The right half
			// uses symmetry, as 1 minus the area beyond x. Outside [-1, 1] the result is 0 or 1.
			if (x < 0) {
				return (x > -1)
					? EvalHalf(x+1)
					: 0;
			} else {
				return (x < 1)
					? 1 - EvalHalf(1-x)
					: 1;
			}
        }

		private double Integrate(double from, double to) {
            double arg0 = from*m_ooHalfWidth + m_xShift;
			double arg1 = to*m_ooHalfWidth   + m_xShift;
			double int1 = EvalIntegral(arg1);
            double int0 = EvalIntegral(arg0);
            return int1 - int0;
        }
	}
}
