using System;

using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// Piecewise-linear interpolation of y over x. This assumes x is sorted ascending and that both
	/// vectors have the same length.
	/// </summary>
	public class DoubleVectorEvaluator : SingleParameterFunction {
		private IDoubleVector xVec;
		private IDoubleVector yVec;

		private IncrementalVectorScanner xScanner;
		private bool extrapolate;

		public DoubleVectorEvaluator(IDoubleVector xVec, IDoubleVector yVec, bool extrapolate) {
			this.xVec = xVec;
			this.yVec = yVec;
			this.xScanner = new IncrementalVectorScanner(xVec);
			this.extrapolate = extrapolate;
		}

		#region SingleParameterFunction Members

		public double evaluate(double x) {
			int iLower = xScanner.findLastLower(x);

			// When x lies below the first sample, the result is NaN, or y[0] if extrapolation is
			// on and data exists.
			if (iLower < 0) {
				if(extrapolate && yVec.Count > 0) 
					return yVec[0];
				else
					return double.NaN;
			}

			double x0 = xVec[iLower];
			double y0 = yVec[iLower];

			if (x0 == x)
				return y0;

			int iHigher = iLower + 1;

			// At or past the last sample without an exact hit, the result is the last y when
			// extrapolating, otherwise NaN.
			if (iHigher >= xVec.Count) {
				if(extrapolate)
					return y0;
				else
					return double.NaN;
			}

			double x1 = xVec[iHigher];
			double y1 = yVec[iHigher];

			// Example: with x0=1, y0=2, x1=3, y1=6 and x=2, the result is 2 + 4*1/2 = 4.
			double res = y0 + (y1 - y0) * (x - x0) / (x1 - x0);

			return res;
		}

		#endregion

	}
}
