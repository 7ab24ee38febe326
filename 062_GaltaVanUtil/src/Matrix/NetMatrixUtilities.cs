using System;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// Linear algebra on rectangular double[,] matrices: solving a system, diagonalising a matrix,
	/// multiplying. An instance is not shared between threads; ThreadInstance gives each thread one.
	/// </summary>
	public class NetMatrixUtilities
	{
		[ThreadStatic]
		private static NetMatrixUtilities threadInstance;

		/// <summary>The instance of the calling thread.</summary>
		public static NetMatrixUtilities ThreadInstance {
			get {
				if (threadInstance == null)
					threadInstance = new NetMatrixUtilities();
				return threadInstance;
			}
		}

		/// <summary>
		/// Solves matrix * result = rgtVec by Gaussian elimination with partial pivoting; the inputs
		/// are left as they are. False when the matrix is singular.
		/// </summary>
		public bool Solve(double[,] matrix, double[] rgtVec, double[] result) {
			int n = rgtVec.Length;
			double[,] a = (double[,])matrix.Clone();
			double[] b = (double[])rgtVec.Clone();
			double scale = 0;
			foreach (double v in a)
				scale = Math.Max(scale, Math.Abs(v));
			for (int k = 0; k < n; k++) {
				int p = k;
				for (int i = k + 1; i < n; i++)
					if (Math.Abs(a[i, k]) > Math.Abs(a[p, k]))
						p = i;
				if (!(Math.Abs(a[p, k]) > scale * 1e-15))
					return false;
				if (p != k) {
					for (int j = 0; j < n; j++) {
						double t = a[k, j]; a[k, j] = a[p, j]; a[p, j] = t;
					}
					double tb = b[k]; b[k] = b[p]; b[p] = tb;
				}
				for (int i = k + 1; i < n; i++) {
					double f = a[i, k] / a[k, k];
					if (f == 0)
						continue;
					for (int j = k; j < n; j++)
						a[i, j] -= f * a[k, j];
					b[i] -= f * b[k];
				}
			}
			for (int i = n - 1; i >= 0; i--) {
				double s = b[i];
				for (int j = i + 1; j < n; j++)
					s -= a[i, j] * result[j];
				result[i] = s / a[i, i];
			}
			return true;
		}

		/// <summary>
		/// Writes P (eigenvectors as columns), its inverse pInv and the eigenvalues diag, in
		/// ascending order, with matrix = P * diag * pInv. Handles matrices that a positive
		/// diagonal scaling makes symmetric (symmetric ones, and C^-1 K with C diagonal positive and
		/// K symmetric, as linear heat-flow networks give) by Jacobi rotations, and any other matrix
		/// with real eigenvalues and independent eigenvectors (such as a chain of first-order lags)
		/// by QR iteration and inverse iteration; false for complex eigenvalues or a defective
		/// matrix.
		/// </summary>
		public bool Diagonalize(double[,] matrix, double[,] pInv, double[] diag, double[,] p) {
			int n = diag.Length;
			double[] s = symmetrizingScales(matrix, n);
			if (s == null)
				return diagonalizeGeneral(matrix, pInv, diag, p);
			double[,] b = new double[n, n];
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					b[i, j] = s[i] * matrix[i, j] / s[j];
			for (int i = 0; i < n; i++)
				for (int j = i + 1; j < n; j++) {
					double m = 0.5 * (b[i, j] + b[j, i]);
					b[i, j] = b[j, i] = m;
				}
			double[,] q;
			if (!jacobi(b, n, out q))
				return false;
			int[] order = new int[n];
			double[] values = new double[n];
			for (int i = 0; i < n; i++) {
				order[i] = i;
				values[i] = b[i, i];
			}
			Array.Sort((double[])values.Clone(), order);
			for (int k = 0; k < n; k++) {
				int c = order[k];
				diag[k] = values[c];
				for (int i = 0; i < n; i++) {
					p[i, k] = q[i, c] / s[i];       // B = S A S^-1 = Q L Q', so A = (S^-1 Q) L (Q' S)
					pInv[k, i] = q[i, c] * s[i];
				}
			}
			return true;
		}

		/// <summary>result = op1 * op2.</summary>
		public static void Multiply(double[,] op1, double[,] op2, double[,] result) {
			int h = op1.GetLength(0), w = op2.GetLength(1), m = op1.GetLength(1);
			for (int i = 0; i < h; i++)
				for (int j = 0; j < w; j++) {
					double sum = 0;
					for (int k = 0; k < m; k++)
						sum += op1[i, k] * op2[k, j];
					result[i, j] = sum;
				}
		}

		// Eigenvalues by realEigenvalues, each eigenvector by inverse iteration just beside its
		// eigenvalue, pInv by solving P x = e_j for every column.
		private bool diagonalizeGeneral(double[,] matrix, double[,] pInv, double[] diag, double[,] p) {
			int n = diag.Length;
			double[] values = realEigenvalues(matrix, n);
			if (values == null)
				return false;
			Array.Sort(values);
			double scale = 0;
			foreach (double v in matrix)
				scale = Math.Max(scale, Math.Abs(v));
			if (scale == 0)
				scale = 1;
			double[,] shifted = new double[n, n];
			double[] x = new double[n], y = new double[n];
			for (int k = 0; k < n; k++) {
				double shift = values[k] + 1e-9 * scale;
				for (int i = 0; i < n; i++) {
					for (int j = 0; j < n; j++)
						shifted[i, j] = matrix[i, j] - (i == j ? shift : 0);
					x[i] = 1 + 0.1 * i;
				}
				for (int iteration = 0; iteration < 3; iteration++) {
					if (!Solve(shifted, x, y))
						return false;
					double norm = 0;
					foreach (double v in y)
						norm += v * v;
					norm = Math.Sqrt(norm);
					if (!(norm > 0) || double.IsInfinity(norm))
						return false;
					for (int i = 0; i < n; i++)
						x[i] = y[i] / norm;
				}
				diag[k] = values[k];
				for (int i = 0; i < n; i++)
					p[i, k] = x[i];
			}
			double[] unit = new double[n], column = new double[n];
			for (int j = 0; j < n; j++) {
				for (int i = 0; i < n; i++)
					unit[i] = (i == j) ? 1 : 0;
				if (!Solve(p, unit, column))
					return false;
				for (int i = 0; i < n; i++)
					pInv[i, j] = column[i];
			}
			return true;
		}

		// Shifted QR iteration (Givens rotations, Wilkinson shifts) on the leading block that is
		// not yet split off: a last row that is zero left of the diagonal yields one eigenvalue.
		// Null when the values do not come out real.
		private static double[] realEigenvalues(double[,] matrix, int n) {
			double[,] a = (double[,])matrix.Clone();
			double[] values = new double[n];
			double norm = 0;
			foreach (double v in a)
				norm = Math.Max(norm, Math.Abs(v));
			double[] cs = new double[n * n], sn = new double[n * n];
			int[] rows = new int[n * n];
			for (int m = n; m > 0; m--) {
				for (int iteration = 0; ; iteration++) {
					double off = 0;
					for (int j = 0; j < m - 1; j++)
						off = Math.Max(off, Math.Abs(a[m - 1, j]));
					if (off <= 1e-14 * norm || m == 1)
						break;
					if (iteration >= 200 || double.IsNaN(off))
						return null;
					// The eigenvalue of the trailing 2x2 block nearer its last diagonal entry.
					double a11 = a[m - 2, m - 2], a12 = a[m - 2, m - 1], a21 = a[m - 1, m - 2], a22 = a[m - 1, m - 1];
					double half = 0.5 * (a11 - a22);
					double disc = half * half + a12 * a21;
					double mu = a22;
					if (disc >= 0) {
						double root = Math.Sqrt(disc);
						mu = a22 - a12 * a21 / (half + (half >= 0 ? root : -root));
						if (double.IsNaN(mu) || double.IsInfinity(mu))
							mu = a22;
					}
					for (int i = 0; i < m; i++)
						a[i, i] -= mu;
					int numRotations = 0;
					for (int j = 0; j < m - 1; j++)
						for (int i = m - 1; i > j; i--) {
							double f = a[i - 1, j], g = a[i, j];
							if (g == 0)
								continue;
							double r = Math.Sqrt(f * f + g * g), c = f / r, s = g / r;
							for (int k = 0; k < m; k++) {
								double u = a[i - 1, k], w = a[i, k];
								a[i - 1, k] = c * u + s * w;
								a[i, k] = -s * u + c * w;
							}
							cs[numRotations] = c;
							sn[numRotations] = s;
							rows[numRotations++] = i;
						}
					for (int q = 0; q < numRotations; q++) {
						int i = rows[q];
						double c = cs[q], s = sn[q];
						for (int k = 0; k < m; k++) {
							double u = a[k, i - 1], w = a[k, i];
							a[k, i - 1] = c * u + s * w;
							a[k, i] = -s * u + c * w;
						}
					}
					for (int i = 0; i < m; i++)
						a[i, i] += mu;
				}
				values[m - 1] = a[m - 1, m - 1];
			}
			return values;
		}

		// Positive s with s_i a_ij / s_j = s_j a_ji / s_i, or null when there is none.
		private static double[] symmetrizingScales(double[,] a, int n) {
			double[] s = new double[n];
			Queue<int> queue = new Queue<int>();
			for (int root = 0; root < n; root++) {
				if (s[root] != 0)
					continue;
				s[root] = 1;
				queue.Enqueue(root);
				while (queue.Count > 0) {
					int i = queue.Dequeue();
					for (int j = 0; j < n; j++) {
						if (j == i || (a[i, j] == 0 && a[j, i] == 0))
							continue;
						double ratio = a[i, j] / a[j, i];      // (s_j / s_i)^2
						if (!(ratio > 0) || double.IsInfinity(ratio))
							return null;
						double sj = s[i] * Math.Sqrt(ratio);
						if (s[j] == 0) {
							s[j] = sj;
							queue.Enqueue(j);
						} else if (Math.Abs(s[j] - sj) > 1e-9 * Math.Max(s[j], sj)) {
							return null;
						}
					}
				}
			}
			return s;
		}

		// Cyclic Jacobi rotations; on return b is diagonal and its columns' eigenvectors are in q.
		private static bool jacobi(double[,] b, int n, out double[,] q) {
			q = new double[n, n];
			for (int i = 0; i < n; i++)
				q[i, i] = 1;
			for (int sweep = 0; sweep < 100; sweep++) {
				double off = 0, total = 0;
				for (int i = 0; i < n; i++)
					for (int j = 0; j < n; j++) {
						total += b[i, j] * b[i, j];
						if (i != j)
							off += b[i, j] * b[i, j];
					}
				if (double.IsNaN(total))
					return false;
				if (off <= 1e-30 * total)
					return true;
				for (int k = 0; k < n; k++)
					for (int l = k + 1; l < n; l++) {
						if (b[k, l] == 0)
							continue;
						double theta = (b[l, l] - b[k, k]) / (2 * b[k, l]);
						double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
						if (theta == 0)
							t = 1;
						double c = 1 / Math.Sqrt(t * t + 1), sn = t * c;
						for (int i = 0; i < n; i++) {
							double bik = b[i, k], bil = b[i, l];
							b[i, k] = c * bik - sn * bil;
							b[i, l] = sn * bik + c * bil;
						}
						for (int j = 0; j < n; j++) {
							double bkj = b[k, j], blj = b[l, j];
							b[k, j] = c * bkj - sn * blj;
							b[l, j] = sn * bkj + c * blj;
						}
						for (int i = 0; i < n; i++) {
							double qik = q[i, k], qil = q[i, l];
							q[i, k] = c * qik - sn * qil;
							q[i, l] = sn * qik + c * qil;
						}
					}
			}
			return false;
		}
	}
}
