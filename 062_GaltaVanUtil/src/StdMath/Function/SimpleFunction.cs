using System;
using System.Collections.Generic;

namespace GaltaVan.Util.StdMath.Function
{
	/// <summary>
	/// A real function of one variable made of intervals, each with its own formula; between and
	/// outside the intervals the function is undefined (NaN). The intervals are kept sorted and
	/// do not overlap.
	/// </summary>
	public class SimpleFunction : SingleParameterFunction
	{
		/// <summary>
		/// A piece of the function: a formula over [min, max], each bound included or not. With
		/// areBoundsLenient set, a point just outside a bound (within a millionth of the width)
		/// still counts as inside.
		/// </summary>
		public abstract class Interval : SingleParameterFunction
		{
			/// <summary>Number of points that getMinMaxOver samples.</summary>
			private const int MinMaxSamples = 100;

			protected double min;
			protected double max;
			protected bool minIncluded;
			protected bool maxIncluded;
			protected bool areBoundsLenient;

			/// <summary>The whole real line.</summary>
			protected Interval() : this(double.NegativeInfinity, false, double.PositiveInfinity, false) {}

			protected Interval(double min, bool minIncluded, double max, bool maxIncluded) {
				this.min = min;
				this.minIncluded = minIncluded;
				this.max = max;
				this.maxIncluded = maxIncluded;
			}

			public double MinX { get { return min; } }
			public double MaxX { get { return max; } }

			/// <summary>The value at x, which lies in the interval.</summary>
			public abstract double evaluate(double x);

			/// <summary>True when x lies in the interval.</summary>
			public bool contains(double x) {
				double slack = areBoundsLenient ? 1e-6 * (max - min) : 0;
				if (x < min - slack || x > max + slack)
					return false;
				if (!areBoundsLenient && ((x == min && !minIncluded) || (x == max && !maxIncluded)))
					return false;
				return true;
			}

			/// <summary>
			/// Widens minMax to take in the values of the interval between x1 and x2 (clipped to the
			/// interval), sampled at both ends and at evenly spaced points between.
			/// </summary>
			public virtual void getMinMaxOver(double x1, double x2, Bounds minMax) {
				if (x1 > x2) {
					double t = x1; x1 = x2; x2 = t;
				}
				x1 = Math.Max(x1, min);
				x2 = Math.Min(x2, max);
				if (x1 > x2 || double.IsInfinity(x1) || double.IsInfinity(x2))
					return;
				for (int i = 0; i <= MinMaxSamples; i++)
					minMax.include(evaluate(x1 + (x2 - x1) * i / MinMaxSamples));
			}
		}

		private readonly object syncRoot = new object();

		/// <summary>The intervals, sorted by their lower bound.</summary>
		protected Interval[] intervals;

		protected SimpleFunction() {
			intervals = new Interval[0];
		}

		public SimpleFunction(Interval[] intervals) {
			this.intervals = intervals;
		}

		/// <summary>Makes interval the function's only interval.</summary>
		protected void SetSingleInterval(Interval interval) {
			intervals = new Interval[] { interval };
		}

		/// <summary>The value at x, or NaN where no interval holds x.</summary>
		public virtual double evaluate(double x) {
			Interval interval = getIntervalAt(x);
			return interval == null ? double.NaN : interval.evaluate(x);
		}

		/// <summary>The interval that holds x, or null.</summary>
		public Interval getIntervalAt(double x) {
			foreach (Interval interval in intervals) {
				if (interval.contains(x))
					return interval;
			}
			return null;
		}

		/// <summary>The intervals that reach into [from, to], in order.</summary>
		public Interval[] getIntervalsOverSpan(double from, double to) {
			List<Interval> list = new List<Interval>();
			foreach (Interval interval in intervals) {
				if (interval.MaxX >= from && interval.MinX <= to)
					list.Add(interval);
			}
			return list.ToArray();
		}

		/// <summary>Widens minMax to take in the function's values between x1 and x2.</summary>
		public void getMinMaxOver(double x1, double x2, Bounds minMax) {
			foreach (Interval interval in getIntervalsOverSpan(Math.Min(x1, x2), Math.Max(x1, x2)))
				interval.getMinMaxOver(x1, x2, minMax);
		}

		/// <summary>Holds the function still while a reader goes through its intervals.</summary>
		public virtual void Lock() {
			System.Threading.Monitor.Enter(syncRoot);
		}

		public virtual void Unlock() {
			System.Threading.Monitor.Exit(syncRoot);
		}
	}
}
