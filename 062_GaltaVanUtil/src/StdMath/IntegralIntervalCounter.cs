using System;
using System.Collections.Generic;

using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Finds the sub-intervals of a range over which every added curve is defined, so that an
	/// integral skips the gaps of any curve. beginCount sets the range; each addCurve or
	/// addInterval keeps only the parts that the curve or interval covers; endCount drops the
	/// empty pieces, and getNumIntervals, getIntervalStart and getIntervalEnd give the result,
	/// in increasing order.
	/// </summary>
	public class IntegralIntervalCounter
	{
		private readonly bool mergeTouching;
		private List<double[]> intervals = new List<double[]>();

		/// <param name="mergeTouching">Whether intervals that meet at one point are joined into
		/// one.</param>
		public IntegralIntervalCounter(bool mergeTouching)
		{
			this.mergeTouching = mergeTouching;
		}

		public void beginCount(double from, double to)
		{
			intervals = new List<double[]>();
			intervals.Add(new double[] { Math.Min(from, to), Math.Max(from, to) });
		}

		/// <summary>
		/// Keeps the parts of the range over which the curve has joined points: x holds the
		/// abscissas, connectNext[i] whether point i is joined to point i + 1 (null: all joined).
		/// A point whose y (when given) or x is NaN joins nothing.
		/// </summary>
		/// <param name="secondary">Whether the curve is one that the first curve is measured
		/// against; either way it bounds the intervals alike.</param>
		/// <param name="isIncremental">Whether x never decreases; else each segment is ordered
		/// by itself.</param>
		public void addCurve(IDoubleVector x, bool secondary, IDoubleVector y, IBoolVector connectNext, bool isIncremental)
		{
			List<double[]> covered = new List<double[]>();
			int n = x.Count;
			for (int i = 0; i + 1 < n; ++i)
			{
				if (connectNext != null && !connectNext[i])
					continue;
				double x0 = x[i], x1 = x[i + 1];
				if (double.IsNaN(x0) || double.IsNaN(x1))
					continue;
				if (y != null && (double.IsNaN(y[i]) || double.IsNaN(y[i + 1])))
					continue;
				covered.Add(new double[] { Math.Min(x0, x1), Math.Max(x0, x1) });
			}
			if (!isIncremental)
				covered.Sort(delegate(double[] a, double[] b) { return a[0].CompareTo(b[0]); });
			intersect(union(covered));
		}

		/// <summary>Keeps the parts of the range over which the function has intervals.</summary>
		public void addCurve(SimpleFunction function, bool secondary)
		{
			List<double[]> covered = new List<double[]>();
			foreach (SimpleFunction.Interval interval in function.getIntervalsOverSpan(double.NegativeInfinity, double.PositiveInfinity))
				covered.Add(new double[] { interval.MinX, interval.MaxX });
			intersect(union(covered));
		}

		/// <summary>Keeps the parts of the range that lie in [from, to].</summary>
		public void addInterval(double from, double to, bool secondary)
		{
			List<double[]> covered = new List<double[]>();
			covered.Add(new double[] { Math.Min(from, to), Math.Max(from, to) });
			intersect(covered);
		}

		public void endCount()
		{
			intervals.RemoveAll(delegate(double[] iv) { return !(iv[1] > iv[0]); });
		}

		public int getNumIntervals()
		{
			return intervals.Count;
		}

		public double getIntervalStart(int index)
		{
			return intervals[index][0];
		}

		public double getIntervalEnd(int index)
		{
			return intervals[index][1];
		}

		/// <summary>Sorted pieces joined where they overlap (or touch, if so set).</summary>
		private List<double[]> union(List<double[]> sorted)
		{
			List<double[]> result = new List<double[]>();
			foreach (double[] piece in sorted)
			{
				double[] last = result.Count > 0 ? result[result.Count - 1] : null;
				if (last != null && (piece[0] < last[1] || (mergeTouching && piece[0] == last[1])))
					last[1] = Math.Max(last[1], piece[1]);
				else
					result.Add(new double[] { piece[0], piece[1] });
			}
			return result;
		}

		private void intersect(List<double[]> covered)
		{
			List<double[]> result = new List<double[]>();
			foreach (double[] iv in intervals)
			{
				foreach (double[] c in covered)
				{
					double from = Math.Max(iv[0], c[0]);
					double to = Math.Min(iv[1], c[1]);
					if (from <= to)
						result.Add(new double[] { from, to });
				}
			}
			intervals = result;
		}
	}
}
