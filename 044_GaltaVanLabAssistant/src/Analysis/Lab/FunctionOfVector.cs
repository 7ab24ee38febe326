using GaltaVan.Util.StdMath;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.Lab {
	/// <summary>
	/// Function whose x values are stored in an IDoubleVector and whose y
	/// values are stored in an IDoubleVector.
	/// </summary>
	public class FunctionOfVector: SingleParameterFunction {

        /// <summary>
        /// Construct function by specifying the vectors with the x and y values.
        /// </summary>
        /// <param name="xVec"> Vector holding x values.
        /// <param name="yVec"> Vector holding y values.
        public FunctionOfVector(IDoubleVector xVec, IDoubleVector yVec) {
            // The scanner holds only xVec, and yVec is passed in on each call, so both vectors
            // must be index-aligned.
            this.xVec = xVec;
            this.yVec = yVec;
            scanner = new IncrementalVectorScanner(xVec);
        }
        /// <summary>
        /// Calculate a value of the function corresponding to the function parameter x
        /// by using linear interpolation between adjacent points. If x lies outside the
        /// range given by the x vecor the nearest y value is used.
        /// </summary>
        /// <param name="x">Function parameter value.
        /// <returns>Corresponding y value
        public double evaluate(double x) {
            // Uses linear interpolation between neighbouring points and clamps to the nearest end
            // value outside the x range. For example, with x of {0, 10} and y of {0, 100}, x = 5
            // gives 50 and x = 20 gives 100.
            double y = scanner.interpolate(yVec, x);
            return y;
        }
        private IDoubleVector xVec;
        private IDoubleVector yVec;
        private IncrementalVectorScanner scanner;
    }
}
