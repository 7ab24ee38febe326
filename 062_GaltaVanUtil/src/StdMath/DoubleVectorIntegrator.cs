using System;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Integrates sampled curves (x ascending) by the trapezoid rule between two x values. A
	/// segment between samples i and i+1 counts only where both are valid and defined (not NaN)
	/// and the curve connects them (connections[i] true, as a table's connection column holds).
	/// The segments cut by the limits are counted in part, by linear interpolation, where
	/// interpolateStart / interpolateEnd are set; else only whole segments inside the limits count.
	/// from greater than to gives the negative integral.
	/// </summary>
	public class DoubleVectorIntegrator
	{
		public static double integrate(double from, double to, IDoubleArray x, IDoubleArray y)
		{
			return integrate(from, to, x, y, null, null, true, true);
		}

		public static double integrate(double from, double to, IDoubleArray x, IDoubleArray y,
			bool interpolateStart, bool interpolateEnd)
		{
			return integrate(from, to, x, y, null, null, interpolateStart, interpolateEnd);
		}

		public static double integrate(double from, double to, IDoubleArray x, IDoubleArray y,
			IBoolVector validity, IBoolVector connections, bool interpolateStart, bool interpolateEnd)
		{
			if (from > to)
				return -integrate(to, from, x, y, validity, connections, interpolateStart, interpolateEnd);
			double sum = 0;
			int n = Math.Min(x.Count, y.Count);
			for (int i = 0; i + 1 < n; i++)
			{
				double x0 = x[i], x1 = x[i + 1];
				if (x1 <= from || x0 >= to || x1 <= x0)
					continue;
				if (validity != null && (!validity[i] || !validity[i + 1]))
					continue;
				if (connections != null && i < connections.Count && !connections[i])
					continue;
				double y0 = y[i], y1 = y[i + 1];
				if (double.IsNaN(y0) || double.IsNaN(y1))
					continue;
				double a = x0, b = x1;
				if (x0 < from)
				{
					if (!interpolateStart)
						continue;
					a = from;
				}
				if (x1 > to)
				{
					if (!interpolateEnd)
						continue;
					b = to;
				}
				double slope = (y1 - y0) / (x1 - x0);
				double ya = y0 + slope * (a - x0);
				double yb = y0 + slope * (b - x0);
				sum += (ya + yb) * (b - a) / 2;
			}
			return sum;
		}
	}
}
