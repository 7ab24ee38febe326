/*
 * Interpolates between valPre and valPost with four cubic Catmull-Rom weights, with coord running
 * from 0 at valPre to 1 at valPost.
 */
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	internal class SplineUtil {
		private static ThirdOrderPolySplineWeight splineWeight = new ThirdOrderPolySplineWeight();

		internal static double Spline(double coord, double valPrePre, double valPre, double valPost, double valPostPost) {
			double x = coord;
			double x2 = x * x;
			double x3 = x2 * x;
			// The weights always sum to 1; at x = 0 only valPre's weight is 1, and at x = 1 only
			// valPost's.
			double splinePrePrevWeight = -0.5 * x + 1.0 * x2 - 0.5 * x3;
			double splinePrevWeight = 1 - 2.5 * x2 + 1.5 * x3;
			double splineNextWeight = 0.5 * x + 2 * x2 - 1.5 * x3;
			double splineNextNextWeight = -0.5 * x2 + 0.5 * x3;
			return splinePrePrevWeight * valPrePre + splinePrevWeight * valPre + splineNextWeight * valPost + splineNextNextWeight * valPostPost;
		}

	}
}
