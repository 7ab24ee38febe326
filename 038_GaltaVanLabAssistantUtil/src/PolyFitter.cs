using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Weighted least-squares polynomial through points added one by one: Solve gives the
	/// coefficients c[0] + c[1] x + ... + c[degree] x^degree. The fitter keeps only the weighted
	/// power sums (sum w x^k and sum w y x^k), so the points added so far can be faded (Scale) and
	/// moved along x (ShiftX) without being kept.
	/// </summary>
	public class PolyFitter
	{
		private readonly int degree;
		private double[] xPowerSums;   // sum w x^k, k = 0 .. 2 degree
		private double[] yPowerSums;   // sum w y x^k, k = 0 .. degree
		private double yySum;
		private int count;

		public PolyFitter(int degree) {
			this.degree = degree;
			BeginFit();
		}

		/// <summary>Forgets the points added so far.</summary>
		public void BeginFit() {
			xPowerSums = new double[2 * degree + 1];
			yPowerSums = new double[degree + 1];
			yySum = 0;
			count = 0;
		}

		/// <summary>Adds the point (x, y).</summary>
		public void Add(double x, double y) {
			Add(x, y, 1.0, false);
		}

		/// <summary>Adds the point (x, y) with a weight; with skipNaN set, a NaN point is left out.</summary>
		public void Add(double x, double y, double weight, bool skipNaN) {
			if (skipNaN && (double.IsNaN(x) || double.IsNaN(y)))
				return;
			double power = weight;
			for (int k = 0; k < xPowerSums.Length; k++) {
				xPowerSums[k] += power;
				if (k <= degree)
					yPowerSums[k] += power * y;
				power *= x;
			}
			yySum += weight * y * y;
			count++;
		}

		/// <summary>Multiplies the weight of every point added so far by factor.</summary>
		public void Scale(double factor) {
			for (int k = 0; k < xPowerSums.Length; k++)
				xPowerSums[k] *= factor;
			for (int k = 0; k <= degree; k++)
				yPowerSums[k] *= factor;
			yySum *= factor;
		}

		/// <summary>Moves every point added so far by dx along x.</summary>
		public void ShiftX(double dx) {
			xPowerSums = shift(xPowerSums, dx);
			yPowerSums = shift(yPowerSums, dx);
		}

		/// <summary>The sum of the weights of the points added so far.</summary>
		public double SumWeight { get { return xPowerSums[0]; } }

		/// <summary>The coefficients, lowest power first; null when the points don't fix them.</summary>
		public double[] Solve() {
			double[] c = new double[degree + 1];
			return NetMatrixUtilities.ThreadInstance.Solve(matrix(), yPowerSums, c) ? c : null;
		}

		/// <summary>
		/// The coefficients with the weighted squared error, the degrees of freedom (points less
		/// coefficients) and each coefficient's estimated variance; null when the points don't fix
		/// the coefficients.
		/// </summary>
		public LeastSquareFitter.RatedFit SolveAndRate() {
			double[] c = Solve();
			if (c == null)
				return null;
			double[,] m = matrix();
			int n = degree + 1;
			double err = yySum;
			for (int i = 0; i < n; i++) {
				err -= 2 * c[i] * yPowerSums[i];
				for (int j = 0; j < n; j++)
					err += c[i] * m[i, j] * c[j];
			}
			LeastSquareFitter.RatedFit fit = new LeastSquareFitter.RatedFit(c, Math.Max(err, 0), count - n);
			double[][] inverse = CovarianceCalculator.invert(m);
			fit.estimatedSquareErrors = new double[n];
			for (int i = 0; i < n; i++)
				fit.estimatedSquareErrors[i] = inverse[i][i] * fit.squareError / fit.ndf;
			fit.squareEquationMatrix = m;
			return fit;
		}

		/// <summary>The normal matrix, sum w x^(i+j).</summary>
		private double[,] matrix() {
			int n = degree + 1;
			double[,] m = new double[n, n];
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					m[i, j] = xPowerSums[i + j];
			return m;
		}

		/// <summary>Power sums of x + dx from those of x: sum (x+dx)^k = sum_j C(k,j) dx^(k-j) x^j.</summary>
		private static double[] shift(double[] sums, double dx) {
			double[] shifted = new double[sums.Length];
			for (int k = 0; k < sums.Length; k++) {
				double binomial = 1;   // C(k, j), from j = k down
				double power = 1;      // dx^(k-j)
				for (int j = k; j >= 0; j--) {
					shifted[k] += binomial * power * sums[j];
					binomial = binomial * j / (k - j + 1);
					power *= dx;
				}
			}
			return shifted;
		}
	}
}
