/*
 * Spaces values by their logarithm in LogBase. ToScale and FromScale convert between values and
 * exponents, and setRange refuses ranges with an end at or below zero. NiceRange, the tick methods
 * and FormatTick all work in whole exponents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// An axis whose values are spaced by their logarithm: ticks at the powers of the base,
	/// minor ticks at 2..9 times them (base 10). Values at or below zero have no place on it.
	/// </summary>
	public class LogAxis : ScalarAxis
	{
		/// <summary>Whether the programs offer logarithmic axes.</summary>
		public static bool Enabled = true;

		private double logBase = 10;
		public BaseExponentFormUse BaseExponentFormUse = BaseExponentFormUse.Auto;

		public LogAxis(AxisType axisType) : base(axisType)
		{
			// A new log axis starts at one decade, 1..10.
			setRange(new Range(1, 10));
		}

		public LogAxis(AxisType axisType, string typeStr, string unitStr, int flags)
			: base(axisType, typeStr, unitStr, flags)
		{
			setRange(new Range(1, 10));
		}

		public double LogBase
		{
			get { return logBase; }
			// A base at or below 1 is ignored, since its logarithm would be zero or negative.
			set { if (value > 1) logBase = value; }
		}

		protected internal override double ToScale(double value)
		{
			return value > 0 ? Math.Log(value) / Math.Log(logBase) : double.NaN;
		}

		protected internal override double FromScale(double scaled)
		{
			return Math.Pow(logBase, scaled);
		}

		public override void setRange(Range newRange)
		{
			// A valid range with an end at or below zero is dropped, and the old range is kept.
			if (newRange.IsValid && (newRange.From <= 0 || newRange.To <= 0))
				return;
			base.setRange(newRange);
		}

		/// <summary>Positive data widened to whole powers of the base.</summary>
		protected override Range NiceRange(double min, double max)
		{
			// With no positive max the range stays as it is; a min that is not positive becomes
			// two decades below max. For example, min 3 and max 450 give 1..1000. The 1e-9 stops
			// exact powers whose logarithm comes out slightly off from moving a whole decade
			// outward.
			if (!(max > 0))
				return AxisRange;
			if (!(min > 0))
				min = max / (logBase * logBase);
			double from = Math.Pow(logBase, Math.Floor(ToScale(min) + 1e-9));
			double to = Math.Pow(logBase, Math.Ceiling(ToScale(max) - 1e-9));
			if (from == to)
				to = from * logBase;
			return new Range(from, to);
		}

		public override double[] getMajorTickValues()
		{
			List<double> ticks = new List<double>();
			Range r = AxisRange;
			// A range of 1..1000 gives the major ticks 1, 10, 100 and 1000; the count is capped at
			// 1000.
			double lo = Math.Ceiling(ToScale(r.Min) - 1e-9), hi = Math.Floor(ToScale(r.Max) + 1e-9);
			for (double e = lo; e <= hi && ticks.Count < 1000; e++)
				ticks.Add(Math.Pow(logBase, e));
			return ticks.ToArray();
		}

		public override double[] getMinorTickValues()
		{
			List<double> ticks = new List<double>();
			Range r = AxisRange;
			int steps = (int)Math.Round(logBase);
			double lo = Math.Floor(ToScale(r.Min)), hi = Math.Ceiling(ToScale(r.Max));
			for (double e = lo; e < hi && ticks.Count < 10000; e++)
			{
				double decade = Math.Pow(logBase, e);
				// For base 10 these are 2 to 9 times each power, so a range of 1..1000 yields 24
				// minor ticks.
				for (int k = 2; k < steps; k++)
				{
					double v = k * decade;
					if (v >= r.Min && v <= r.Max)
						ticks.Add(v);
				}
			}
			return ticks.ToArray();
		}

		public override string FormatTick(double value)
		{
			// True gives "10^2" for 100; otherwise at most four significant digits are shown, so
			// 12345 becomes 1.235E+04.
			if (BaseExponentFormUse == BaseExponentFormUse.True)
				return logBase.ToString(CultureInfo.InvariantCulture) + "^" + Math.Round(ToScale(value)).ToString(CultureInfo.InvariantCulture);
			return value.ToString("G4", CultureInfo.InvariantCulture);
		}
	}
}
