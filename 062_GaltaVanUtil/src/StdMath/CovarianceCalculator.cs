using System;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// The covariance matrix of a least-squares fit, up to the residual variance: for a function
	/// that gives the sum of squared residuals S(p), it is the inverse of half the Hessian of S at
	/// the solution (J'J for a model with Jacobian J). The Hessian comes from central differences
	/// over the given per-parameter steps. Times S/NDF it gives the parameters' variances.
	/// </summary>
	public class CovarianceCalculator
	{
		private readonly MinimizedFunction function;
		private readonly double[] steps;

		public CovarianceCalculator(MinimizedFunction function, double[] steps) {
			this.function = function;
			this.steps = steps;
		}

		/// <summary>
		/// The inverse of half the Hessian of the function at solution; entries are NaN where the
		/// Hessian is singular.
		/// </summary>
		public double[][] calculateCovarianceMatrix(double[] solution) {
			int n = solution.Length;
			double[,] half = new double[n, n];
			double s0 = function.evaluate(solution);
			for (int i = 0; i < n; i++) {
				double hi = steps[i];
				half[i, i] = (at(solution, i, hi, -1, 0) - 2 * s0 + at(solution, i, -hi, -1, 0)) / (2 * hi * hi);
				for (int j = 0; j < i; j++) {
					double hj = steps[j];
					double d = at(solution, i, hi, j, hj) - at(solution, i, hi, j, -hj)
						- at(solution, i, -hi, j, hj) + at(solution, i, -hi, j, -hj);
					half[i, j] = half[j, i] = d / (8 * hi * hj);
				}
			}
			return invert(half);
		}

		/// <summary>The function at p moved by di along i and dj along j (j &lt; 0: not moved).</summary>
		private double at(double[] p, int i, double di, int j, double dj) {
			double[] q = (double[])p.Clone();
			q[i] += di;
			if (j >= 0)
				q[j] += dj;
			return function.evaluate(q);
		}

		/// <summary>The inverse of a square matrix, column by column; NaN entries when singular.</summary>
		internal static double[][] invert(double[,] matrix) {
			int n = matrix.GetLength(0);
			double[][] inverse = new double[n][];
			for (int i = 0; i < n; i++)
				inverse[i] = new double[n];
			double[] unit = new double[n];
			double[] column = new double[n];
			for (int j = 0; j < n; j++) {
				Array.Clear(unit, 0, n);
				unit[j] = 1;
				bool solved = NetMatrixUtilities.ThreadInstance.Solve(matrix, unit, column);
				for (int i = 0; i < n; i++)
					inverse[i][j] = solved ? column[i] : double.NaN;
			}
			return inverse;
		}
	}
}
