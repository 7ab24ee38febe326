using System;
using System.Collections.Generic;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Finds the pieces of an integration range over which every added curve is defined: between
	/// beginCount and endCount each added curve, function or interval narrows the pieces to where
	/// it has data, so that an integral taken piece by piece skips the gaps. A curve added with
	/// ignoreGaps counts as defined from its first to its last point.
	/// </summary>
	public class IntegralIntervalCounter
	{
		private readonly bool eitherOrder;
		private List<double[]> pieces = new List<double[]>();

		/// <param name="eitherOrder">beginCount takes its limits in either order.</param>
		public IntegralIntervalCounter(bool eitherOrder)
		{
			this.eitherOrder = eitherOrder;
		}

		public void beginCount(double start, double end)
		{
			if (eitherOrder && start > end)
			{
				double t = start; start = end; end = t;
			}
			pieces = new List<double[]>();
			if (start < end)
				pieces.Add(new double[] { start, end });
		}

		/// <summary>
		/// A sampled curve: the segment from point i to point i+1 is defined where both points are
		/// valid (validity null: all are) and connections[i] is set (null: all connected).
		/// ascending tells that x rises, else each segment is taken between its smaller and larger x.
		/// </summary>
		public void addCurve(IDoubleArray x, bool ignoreGaps, IBoolVector validity, IBoolVector connections, bool ascending)
		{
			List<double[]> covered = new List<double[]>();
			int n = x.Count;
			if (ignoreGaps)
			{
				double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
				for (int i = 0; i < n; i++)
				{
					if (validity != null && !validity[i]) continue;
					lo = Math.Min(lo, x[i]);
					hi = Math.Max(hi, x[i]);
				}
				if (lo < hi)
					covered.Add(new double[] { lo, hi });
			}
			else
			{
				for (int i = 0; i + 1 < n; i++)
				{
					if (validity != null && (!validity[i] || !validity[i + 1])) continue;
					if (connections != null && i < connections.Count && !connections[i]) continue;
					double a = x[i], b = x[i + 1];
					if (!ascending && a > b)
					{
						double t = a; a = b; b = t;
					}
					if (a < b)
						covered.Add(new double[] { a, b });
				}
			}
			narrow(covered);
		}

		/// <summary>A function: defined over its intervals, or from the first to the last with ignoreGaps.</summary>
		public void addCurve(SimpleFunction function, bool ignoreGaps)
		{
			List<double[]> covered = new List<double[]>();
			double from = double.NegativeInfinity, to = double.PositiveInfinity;
			if (pieces.Count > 0)
			{
				from = pieces[0][0];
				to = pieces[pieces.Count - 1][1];
			}
			SimpleFunction.Interval[] intervals = function.getIntervalsOverSpan(from, to);
			if (intervals.Length > 0 && ignoreGaps)
			{
				double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
				foreach (SimpleFunction.Interval interval in intervals)
				{
					lo = Math.Min(lo, interval.MinX);
					hi = Math.Max(hi, interval.MaxX);
				}
				covered.Add(new double[] { lo, hi });
			}
			else
			{
				foreach (SimpleFunction.Interval interval in intervals)
					covered.Add(new double[] { interval.MinX, interval.MaxX });
			}
			narrow(covered);
		}

		/// <summary>A plain interval (which has no gaps, whatever ignoreGaps says).</summary>
		public void addInterval(double min, double max, bool ignoreGaps)
		{
			List<double[]> covered = new List<double[]>();
			covered.Add(new double[] { Math.Min(min, max), Math.Max(min, max) });
			narrow(covered);
		}

		/// <summary>Ends the count: touching pieces join, empty ones go.</summary>
		public void endCount()
		{
			List<double[]> joined = new List<double[]>();
			foreach (double[] piece in pieces)
			{
				if (piece[1] <= piece[0])
					continue;
				if (joined.Count > 0 && joined[joined.Count - 1][1] >= piece[0])
					joined[joined.Count - 1][1] = Math.Max(joined[joined.Count - 1][1], piece[1]);
				else
					joined.Add(new double[] { piece[0], piece[1] });
			}
			pieces = joined;
		}

		public int getNumIntervals()
		{
			return pieces.Count;
		}

		public double getIntervalStart(int index)
		{
			return pieces[index][0];
		}

		public double getIntervalEnd(int index)
		{
			return pieces[index][1];
		}

		/// <summary>Keeps of the pieces only what the covered segments (in any order, overlapping) cover.</summary>
		private void narrow(List<double[]> covered)
		{
			covered.Sort(delegate(double[] a, double[] b) { return a[0].CompareTo(b[0]); });
			List<double[]> union = new List<double[]>();
			foreach (double[] c in covered)
			{
				if (union.Count > 0 && union[union.Count - 1][1] >= c[0])
					union[union.Count - 1][1] = Math.Max(union[union.Count - 1][1], c[1]);
				else
					union.Add(new double[] { c[0], c[1] });
			}
			List<double[]> result = new List<double[]>();
			foreach (double[] piece in pieces)
				foreach (double[] u in union)
				{
					double lo = Math.Max(piece[0], u[0]);
					double hi = Math.Min(piece[1], u[1]);
					if (lo < hi)
						result.Add(new double[] { lo, hi });
				}
			pieces = result;
		}
	}
}
