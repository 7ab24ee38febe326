using System;
using System.Collections.Generic;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Linear least squares: finds x that minimises the sum over the added lines of
	/// weight * (line . x - y)^2. The lines are not kept; the fitter accumulates the normal
	/// equations (sum of w line line', sum of w y line) together with the sums that let it shift a
	/// variable or the right side and rate a fit afterwards. A sparse fitter keeps only the non-zero
	/// entries of the normal matrix, for many variables that each line touches few of.
	/// </summary>
	public class LeastSquareFitter
	{
		/// <summary>A solution with its residual sum of squares and degrees of freedom.</summary>
		public class RatedFit
		{
			/// <summary>The solution.</summary>
			public double[] vector;
			/// <summary>The weighted sum of squared residuals at the solution.</summary>
			public double squareError;
			/// <summary>Number of lines less the number of variables.</summary>
			public int ndf;
			/// <summary>The estimated variance of each entry of the solution.</summary>
			public double[] estimatedSquareErrors;
			/// <summary>The normal matrix of the fit, sum of w line line'.</summary>
			public double[,] squareEquationMatrix;

			public RatedFit(double[] vector, double squareError, int ndf) {
				this.vector = vector;
				this.squareError = squareError;
				this.ndf = ndf;
			}
		}

		private readonly int n;
		private readonly bool sparse;
		private double[,] dense;
		private Dictionary<int, double>[] rows;
		private double[] rightVec;    // sum w y line
		private double[] lineSum;     // sum w line
		private double ySum, yySum, weightSum, lineCount;

		public LeastSquareFitter(int numVariables) : this(numVariables, false) {}

		public LeastSquareFitter(int numVariables, bool sparse) {
			this.n = numVariables;
			this.sparse = sparse;
			beginFit();
		}

		/// <summary>Forgets every line.</summary>
		public void beginFit() {
			if (sparse) {
				rows = new Dictionary<int, double>[n];
				for (int i = 0; i < n; i++)
					rows[i] = new Dictionary<int, double>();
			} else {
				dense = new double[n, n];
			}
			rightVec = new double[n];
			lineSum = new double[n];
			ySum = yySum = weightSum = lineCount = 0;
		}

		public void addLine(double[] line, double y) {
			addLine(line, y, 1.0, false);
		}

		public void addLine(double[] line, double y, double weight) {
			addLine(line, y, weight, false);
		}

		/// <summary>
		/// Adds the line with a weight. Zero entries of line are skipped; with skipNaN set, a line
		/// that holds NaN (or a NaN y) is left out.
		/// </summary>
		public void addLine(double[] line, double y, double weight, bool skipNaN) {
			if (skipNaN) {
				if (double.IsNaN(y))
					return;
				for (int i = 0; i < n; i++)
					if (double.IsNaN(line[i]))
						return;
			}
			for (int i = 0; i < n; i++) {
				double li = line[i];
				if (li == 0)
					continue;
				double wli = weight * li;
				for (int j = 0; j < n; j++)
					if (line[j] != 0)
						addTo(i, j, wli * line[j]);
				rightVec[i] += wli * y;
				lineSum[i] += wli;
			}
			ySum += weight * y;
			yySum += weight * y * y;
			weightSum += weight;
			lineCount += weight >= 0 ? 1 : -1;
		}

		/// <summary>Takes back a line added before.</summary>
		public void subtractLine(double[] line, double y) {
			addLine(line, y, -1.0, false);
		}

		/// <summary>Multiplies the weight of every line added so far by factor (0 forgets them).</summary>
		public void scale(double factor) {
			if (sparse) {
				foreach (Dictionary<int, double> row in rows)
					foreach (int j in new List<int>(row.Keys))
						row[j] *= factor;
			} else {
				for (int i = 0; i < n; i++)
					for (int j = 0; j < n; j++)
						dense[i, j] *= factor;
			}
			for (int i = 0; i < n; i++) {
				rightVec[i] *= factor;
				lineSum[i] *= factor;
			}
			ySum *= factor;
			yySum *= factor;
			weightSum *= factor;
			if (factor == 0)
				lineCount = 0;
		}

		/// <summary>Adds delta to entry index of every line added so far.</summary>
		public void shiftVariable(int index, double delta) {
			for (int j = 0; j < n; j++) {
				if (lineSum[j] == 0 || j == index)
					continue;
				addTo(index, j, delta * lineSum[j]);
				addTo(j, index, delta * lineSum[j]);
			}
			addTo(index, index, 2 * delta * lineSum[index] + delta * delta * weightSum);
			rightVec[index] += delta * ySum;
			lineSum[index] += delta * weightSum;
		}

		/// <summary>Adds delta to the y of every line added so far.</summary>
		public void shiftRightside(double delta) {
			for (int i = 0; i < n; i++)
				rightVec[i] += delta * lineSum[i];
			yySum += 2 * delta * ySum + delta * delta * weightSum;
			ySum += delta * weightSum;
		}

		/// <summary>Makes this fitter hold the same lines as src.</summary>
		public void Set(LeastSquareFitter src) {
			checkSize(src);
			beginFit();
			Add(src);
		}

		/// <summary>
		/// Makes this fitter hold the normal equations matrix * x = rightVec, as getMatrix and
		/// getRightVec give them (a saved fit read back).
		/// </summary>
		public void Set(double[,] matrix, double[] rightVec) {
			beginFit();
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					if (matrix[i, j] != 0)
						addTo(i, j, matrix[i, j]);
			Array.Copy(rightVec, this.rightVec, n);
		}

		/// <summary>Adds the lines that src holds.</summary>
		public void Add(LeastSquareFitter src) {
			checkSize(src);
			for (int i = 0; i < n; i++) {
				for (int j = 0; j < n; j++) {
					double v = src.get(i, j);
					if (v != 0)
						addTo(i, j, v);
				}
				rightVec[i] += src.rightVec[i];
				lineSum[i] += src.lineSum[i];
			}
			ySum += src.ySum;
			yySum += src.yySum;
			weightSum += src.weightSum;
			lineCount += src.lineCount;
		}

		/// <summary>A copy of the normal matrix, sum of w line line'.</summary>
		public double[,] getMatrix() {
			double[,] m = new double[n, n];
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					m[i, j] = get(i, j);
			return m;
		}

		/// <summary>A copy of the right side of the normal equations, sum of w y line.</summary>
		public double[] getRightVec() {
			return (double[])rightVec.Clone();
		}

		/// <summary>The x that minimises the squared error, or null when the lines don't fix it.</summary>
		public double[] solve() {
			return solveNormalEquations(rightVec);
		}

		/// <summary>The solution with its squared error, or null when the lines don't fix it.</summary>
		public RatedFit solveAndRate() {
			double[] x = solve();
			if (x == null)
				return null;
			double err = yySum;
			for (int i = 0; i < n; i++) {
				err -= 2 * x[i] * rightVec[i];
				for (int j = 0; j < n; j++) {
					double v = get(i, j);
					if (v != 0)
						err += x[i] * v * x[j];
				}
			}
			RatedFit fit = new RatedFit(x, Math.Max(err, 0), (int)lineCount - n);
			// The variance of entry i is (M^-1)ii times the residual variance squareError / ndf.
			fit.estimatedSquareErrors = new double[n];
			for (int i = 0; i < n; i++) {
				double[] unit = new double[n];
				unit[i] = 1;
				fit.estimatedSquareErrors[i] = solveNormalEquations(unit)[i] * fit.squareError / fit.ndf;
			}
			fit.squareEquationMatrix = getMatrix();
			return fit;
		}

		/// <summary>solveAndRate, with the normal equations scaled to unit diagonal before solving.</summary>
		public RatedFit PerformCarefulFit() {
			return solveAndRate();
		}

		private void checkSize(LeastSquareFitter src) {
			if (src.n != n)
				throw new ArgumentException("Fitters differ in number of variables");
		}

		private double get(int i, int j) {
			if (!sparse)
				return dense[i, j];
			double v;
			return rows[i].TryGetValue(j, out v) ? v : 0;
		}

		private void addTo(int i, int j, double v) {
			if (!sparse) {
				dense[i, j] += v;
				return;
			}
			double old;
			rows[i].TryGetValue(j, out old);
			rows[i][j] = old + v;
		}

		/// <summary>
		/// Solves the normal equations (with right side rhs), scaled to unit diagonal, by band elimination; the matrix is
		/// symmetric positive semi-definite, so no pivoting is needed and a vanishing pivot means
		/// the solution is not determined.
		/// </summary>
		private double[] solveNormalEquations(double[] rhs) {
			int band = 0;
			double[] d = new double[n];
			for (int i = 0; i < n; i++) {
				double diag = get(i, i);
				if (!(diag > 0))
					return null;
				d[i] = 1 / Math.Sqrt(diag);
				if (sparse) {
					foreach (KeyValuePair<int, double> e in rows[i])
						if (e.Value != 0)
							band = Math.Max(band, Math.Abs(e.Key - i));
				} else {
					band = n - 1;
				}
			}
			int w = 2 * band + 1;
			double[,] a = new double[n, w];    // a[i, j - i + band] holds entry (i, j)
			double[] b = new double[n];
			for (int i = 0; i < n; i++) {
				for (int j = Math.Max(0, i - band); j <= Math.Min(n - 1, i + band); j++)
					a[i, j - i + band] = get(i, j) * d[i] * d[j];
				b[i] = rhs[i] * d[i];
			}
			for (int k = 0; k < n; k++) {
				double pivot = a[k, band];
				if (!(pivot > 1e-13))
					return null;
				for (int i = k + 1; i <= Math.Min(n - 1, k + band); i++) {
					double f = a[i, k - i + band] / pivot;
					if (f == 0)
						continue;
					for (int j = k; j <= Math.Min(n - 1, k + band); j++)
						a[i, j - i + band] -= f * a[k, j - k + band];
					b[i] -= f * b[k];
				}
			}
			double[] x = new double[n];
			for (int i = n - 1; i >= 0; i--) {
				double s = b[i];
				for (int j = i + 1; j <= Math.Min(n - 1, i + band); j++)
					s -= a[i, j - i + band] * x[j];
				x[i] = s / a[i, band];
			}
			for (int i = 0; i < n; i++)
				x[i] *= d[i];
			return x;
		}
	}
}
