using System;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Solves a MultiParameterFunction's residuals for zero (or, with more residuals than
	/// parameters, for their least sum of squares) by Gauss-Newton steps: the Jacobian comes from
	/// forward differences over the given per-parameter steps, and each iteration moves the
	/// parameters by StepScaler times the solution of (J'J) d = -J'r. It stops once every
	/// parameter moves less than its step, or after NumIterations.
	/// </summary>
	public class MultiNewtonRaphsonSolver
	{
		/// <summary>What Solve returns: the parameters and how the solve ended.</summary>
		public class SolveResult
		{
			private readonly double[] resultVec;
			private readonly bool converged;
			private readonly double sumSqError;

			internal SolveResult(double[] resultVec, bool converged, double sumSqError) {
				this.resultVec = resultVec;
				this.converged = converged;
				this.sumSqError = sumSqError;
			}

			/// <summary>The parameters found; null when the solve failed.</summary>
			public double[] ResultVec { get { return resultVec; } }
			/// <summary>True when the last step was within the steps given.</summary>
			public bool Converged { get { return converged; } }
			/// <summary>The sum of the squared residuals at ResultVec.</summary>
			public double SumSqError { get { return sumSqError; } }
		}

		/// <summary>Halvings tried on a step that lands where the function is not defined.</summary>
		private const int MaxHalvings = 20;

		private int numIterations;
		private double stepScaler = 1.0;

		public MultiNewtonRaphsonSolver(int numIterations) {
			this.numIterations = numIterations;
		}

		/// <summary>The most steps a solve takes.</summary>
		public int NumIterations {
			get { return numIterations; }
			set { numIterations = value; }
		}

		/// <summary>The share of each Newton step that is taken (1 takes full steps).</summary>
		public double StepScaler {
			get { return stepScaler; }
			set { stepScaler = value; }
		}

		/// <summary>
		/// The parameters that zero fn's residuals, from guess; steps are the difference steps and
		/// the convergence limits. Null when fn is not defined at guess or the Jacobian is singular.
		/// </summary>
		public double[] solve(MultiParameterFunction fn, double[] guess, double[] steps) {
			return Solve(fn, guess, steps).ResultVec;
		}

		/// <summary>As solve, with how the solve ended.</summary>
		public SolveResult Solve(MultiParameterFunction fn, double[] guess, double[] steps) {
			int n = guess.Length;
			double[] p = (double[])guess.Clone();
			ErrorVector ev = fn.evaluate(p);
			if (!ev.IsLegal)
				return new SolveResult(null, false, double.PositiveInfinity);
			double[] r = copy(ev);
			bool converged = false;
			for (int it = 0; it < numIterations && !converged; it++) {
				int m = r.Length;
				double[,] jac = new double[m, n];
				for (int j = 0; j < n; j++) {
					double[] q = (double[])p.Clone();
					q[j] += steps[j];
					ErrorVector evj = fn.evaluate(q);
					if (!evj.IsLegal || evj.Count != m)
						return new SolveResult(null, false, double.PositiveInfinity);
					double[] rj = evj.Array;
					for (int i = 0; i < m; i++)
						jac[i, j] = (rj[i] - r[i]) / steps[j];
				}
				double[,] normal = new double[n, n];
				double[] right = new double[n];
				for (int a = 0; a < n; a++) {
					for (int i = 0; i < m; i++)
						right[a] -= jac[i, a] * r[i];
					for (int b = 0; b < n; b++) {
						double s = 0;
						for (int i = 0; i < m; i++)
							s += jac[i, a] * jac[i, b];
						normal[a, b] = s;
					}
				}
				double[] d = new double[n];
				if (!NetMatrixUtilities.ThreadInstance.Solve(normal, right, d))
					return new SolveResult(null, false, double.PositiveInfinity);
				double scale = stepScaler;
				double[] next = new double[n];
				ErrorVector evNext = null;
				for (int h = 0; h <= MaxHalvings; h++, scale *= 0.5) {
					for (int j = 0; j < n; j++)
						next[j] = p[j] + scale * d[j];
					evNext = fn.evaluate(next);
					if (evNext.IsLegal)
						break;
				}
				if (!evNext.IsLegal)
					return new SolveResult(null, false, double.PositiveInfinity);
				converged = true;
				for (int j = 0; j < n; j++)
					converged &= Math.Abs(next[j] - p[j]) <= Math.Abs(steps[j]);
				p = (double[])next.Clone();
				r = copy(evNext);
			}
			for (int j = 0; j < n; j++) {
				if (double.IsNaN(p[j]) || double.IsInfinity(p[j]))
					return new SolveResult(null, false, double.PositiveInfinity);
			}
			return new SolveResult(p, converged, new ErrorVector(r).SumSqError());
		}

		private static double[] copy(ErrorVector ev) {
			double[] r = new double[ev.Count];
			Array.Copy(ev.Array, r, ev.Count);
			return r;
		}
	}
}
