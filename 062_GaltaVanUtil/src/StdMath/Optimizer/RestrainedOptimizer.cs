/*
 * Runs a Nelder-Mead search over the parameters that LinearOptimizer does not index, mapping each
 * non-zero one to the log of its magnitude. optimize fills the shared fields current, signs and
 * searched, which toSearch, fromSearch and evaluate read, so calls on one instance must not
 * overlap. Each evaluation builds a full parameter array and passes it to
 * linearOptimizer.evaluate; each new best goes to listeners.
 */
using System;
using System.Threading;
using GaltaVan.Util.Event;

namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// Minimises the squared error of a LinearOptimizer's equations over non-linear parameters
	/// (a downhill simplex search), solving for the linear ones at each point. The restraint: a
	/// parameter never changes sign (it is searched over the logarithm of its magnitude), so
	/// constants, counts and concentrations that start positive stay positive. Listeners get the
	/// values each time a better point is found; an interrupt of the running thread ends the search
	/// with a ThreadInterruptedException.
	/// </summary>
	public class RestrainedOptimizer
	{
		/// <summary>
		/// The evaluation cap is this times the number of searched parameters, at least one; three
		/// parameters allow 6000 evaluations.
		/// </summary>
		private const int maxEvaluationsPerParameter = 2000;
		/// <summary>
		/// Relative stop test: the search ends when the worst and best vertex errors differ by at
		/// most this fraction of their summed magnitudes.
		/// </summary>
		private const double tolerance = 1e-12;

		private readonly LinearOptimizer linearOptimizer;
		private readonly ParameterSetter[] parameters;
		private readonly Multicaster multicaster = new Multicaster();

		/// <summary>
		/// Indexes into values of the parameters the simplex searches, in the order of its
		/// coordinates.
		/// </summary>
		private int[] searched;
		/// <summary>
		/// Start sign of each parameter; 0 means the parameter is searched as a plain value rather
		/// than in log space.
		/// </summary>
		private double[] signs;
		/// <summary>
		/// The caller's values array, which evaluate clones so that unsearched entries keep their
		/// start values.
		/// </summary>
		private double[] current;

		public RestrainedOptimizer(LinearOptimizer linearOptimizer, ParameterSetter[] parameters)
		{
			this.linearOptimizer = linearOptimizer;
			this.parameters = parameters;
		}

		public void addListener(IEventListener listener)
		{
			multicaster.addListener(listener);
		}

		public void removeListener(IEventListener listener)
		{
			multicaster.removeListener(listener);
		}

		/// <summary>
		/// Refines values (parallel to the setters) in place to the least squared error; returns it.
		/// </summary>
		public double optimize(double[] values)
		{
			current = values;
			int n = 0;
			searched = new int[values.Length];
			signs = new double[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				// A parameter with a linear index of 0 or more is left out of the simplex.
				if (linearOptimizer.getLinearIndex(parameters[i]) >= 0)
					continue;
				// Zero has no logarithm, so a zero start gets sign 0 and is searched directly,
				// free to cross zero.
				signs[i] = values[i] == 0 ? 0 : Math.Sign(values[i]);
				searched[n++] = i;
			}
			Array.Resize(ref searched, n);

			double[][] simplex = new double[n + 1][];
			double[] f = new double[n + 1];
			simplex[0] = new double[n];
			for (int k = 0; k < n; k++)
				simplex[0][k] = toSearch(searched[k], values[searched[k]]);
			for (int v = 1; v <= n; v++)
			{
				simplex[v] = (double[])simplex[0].Clone();
				// Each further vertex moves one coordinate by 0.5 in log space, scaling the value
				// by e^0.5 (about 1.65), or by 0.1 for a directly searched parameter.
				simplex[v][v - 1] += signs[searched[v - 1]] == 0 ? 0.1 : 0.5;
			}
			// best starts at infinity, so the first evaluation always reaches the listeners.
			double best = double.PositiveInfinity;
			for (int v = 0; v <= n; v++)
				f[v] = evaluate(simplex[v], ref best);

			int maxEvaluations = maxEvaluationsPerParameter * Math.Max(n, 1);
			// With no searched parameters (n = 0) the loop never runs, and the start point is only
			// evaluated again at the end.
			for (int evaluations = n + 1; n > 0 && evaluations < maxEvaluations; )
			{
				// Sleep(0) yields the thread and is where a pending interrupt raises
				// ThreadInterruptedException.
				Thread.Sleep(0);
				int hi = 0, lo = 0;
				for (int v = 1; v <= n; v++)
				{
					if (f[v] > f[hi]) hi = v;
					if (f[v] < f[lo]) lo = v;
				}
				// nextHi becomes the worst vertex other than hi, starting its search from lo.
				int nextHi = lo;
				for (int v = 0; v <= n; v++)
					if (v != hi && f[v] > f[nextHi]) nextHi = v;
				// Errors of 1.0 and 1.0 + 1e-13 stop the search, since 1e-13 <= 1e-12 * (2 +
				// 1e-13).
				if (Math.Abs(f[hi] - f[lo]) <= tolerance * (Math.Abs(f[hi]) + Math.Abs(f[lo])) + 1e-300)
					break;

				// Centroid of every vertex except the worst, each vertex weighted 1/n.
				double[] centroid = new double[n];
				for (int v = 0; v <= n; v++)
					if (v != hi)
						for (int k = 0; k < n; k++)
							centroid[k] += simplex[v][k] / n;

				// A factor of -1 mirrors the worst vertex through the centroid; -2 in the
				// expansion goes twice as far.
				double[] reflected = along(centroid, simplex[hi], -1);
				double fr = evaluate(reflected, ref best); evaluations++;
				// A reflection better than the best vertex tries an expansion and keeps whichever
				// of the two is lower.
				if (fr < f[lo])
				{
					double[] expanded = along(centroid, simplex[hi], -2);
					double fe = evaluate(expanded, ref best); evaluations++;
					if (fe < fr) { simplex[hi] = expanded; f[hi] = fe; }
					else { simplex[hi] = reflected; f[hi] = fr; }
				}
				else if (fr < f[nextHi])
				{
					// Better than the second worst but not the best, the reflection simply
					// replaces the worst vertex.
					simplex[hi] = reflected; f[hi] = fr;
				}
				else
				{
					// Contracts halfway out on the reflected side (-0.5) when the reflection beat
					// the worst vertex, otherwise halfway back toward the worst vertex (0.5).
					double[] contracted = along(centroid, simplex[hi], fr < f[hi] ? -0.5 : 0.5);
					double fc = evaluate(contracted, ref best); evaluations++;
					if (fc < Math.Min(fr, f[hi]))
					{
						simplex[hi] = contracted; f[hi] = fc;
					}
					else
					{
						// If contraction fails too, every vertex but the best shrinks halfway
						// toward it and is evaluated again, costing n evaluations.
						for (int v = 0; v <= n; v++)
						{
							if (v == lo) continue;
							for (int k = 0; k < n; k++)
								simplex[v][k] = simplex[lo][k] + 0.5 * (simplex[v][k] - simplex[lo][k]);
							f[v] = evaluate(simplex[v], ref best); evaluations++;
						}
					}
				}
			}
			// The loop may end on the evaluation cap before converging, so the lowest vertex is
			// picked again here.
			int bestVertex = 0;
			for (int v = 1; v <= n; v++)
				if (f[v] < f[bestVertex]) bestVertex = v;
			double[] point = new double[values.Length];
			Array.Copy(values, point, values.Length);
			for (int k = 0; k < n; k++)
				point[searched[k]] = fromSearch(searched[k], simplex[bestVertex][k]);
			// Evaluating the chosen point once more makes the returned error belong to exactly the
			// values written back.
			double result = linearOptimizer.evaluate(parameters, point);
			// values is overwritten only now; during the search evaluate reads it through current.
			Array.Copy(point, values, values.Length);
			return result;
		}

		private static double[] along(double[] centroid, double[] vertex, double factor)
		{
			double[] point = new double[centroid.Length];
			for (int k = 0; k < point.Length; k++)
				point[k] = centroid[k] + factor * (vertex[k] - centroid[k]);
			return point;
		}

		private double toSearch(int i, double value)
		{
			// A start of -4 with sign -1 maps to ln 4, about 1.386, and fromSearch gives -1 *
			// e^1.386 = -4, so the sign is kept.
			return signs[i] == 0 ? value : Math.Log(Math.Abs(value));
		}

		private double fromSearch(int i, double u)
		{
			return signs[i] == 0 ? u : signs[i] * Math.Exp(u);
		}

		private double evaluate(double[] u, ref double best)
		{
			// The clone leaves unsearched parameters at their start values and keeps the caller's
			// array unchanged until the end.
			double[] point = (double[])current.Clone();
			for (int k = 0; k < u.Length; k++)
				point[searched[k]] = fromSearch(searched[k], u[k]);
			double value = linearOptimizer.evaluate(parameters, point);
			if (value < best)
			{
				best = value;
				// Listeners get this freshly built array of every parameter, not the caller's
				// array.
				multicaster.callListeners(point);
			}
			return value;
		}

		private class Multicaster : EventMulticaster
		{
			/// <summary>
			/// Each listener must be an OptimizerListener; it receives the parameter array of the
			/// new best point.
			/// </summary>
			protected override object callListener(IEventListener eventListener, object _event)
			{
				((OptimizerListener)eventListener).parameterState((double[])_event);
				return null;
			}
		}
	}
}
