using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

using GaltaVan.Drawing;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Fills the area between two boundaries over an x range: a positive curve and a negative
	/// curve (CurveType), each a function, a data array or a straight line; a boundary that is
	/// not given is y = 0. Where the positive curve lies above the negative one the area takes
	/// the positive brush, where below the negative brush; where either boundary is undefined
	/// (a gap in the data, outside a function's intervals) nothing is filled.
	/// GDI+ has no XOR fill: with xor set the area is drawn like any other, so an area drawn
	/// twice stays until the plot is repainted.
	/// </summary>
	public class AreaFiller
	{
		/// <summary>One boundary of the area as y of x.</summary>
		private abstract class Boundary
		{
			internal abstract double At(double x);

			/// <summary>The x values where the boundary bends.</summary>
			internal virtual void AddBreaks(double from, double to, List<double> breaks)
			{
			}
		}

		private class LineBoundary : Boundary
		{
			private readonly double x1, y1, x2, y2;

			internal LineBoundary(double x1, double y1, double x2, double y2)
			{
				this.x1 = x1;
				this.y1 = y1;
				this.x2 = x2;
				this.y2 = y2;
			}

			internal override double At(double x)
			{
				return x2 == x1 ? y1 : y1 + (y2 - y1) * (x - x1) / (x2 - x1);
			}
		}

		private class FunctionBoundary : Boundary
		{
			private readonly SimpleFunction function;

			internal FunctionBoundary(SimpleFunction function)
			{
				this.function = function;
			}

			internal override double At(double x)
			{
				return function == null ? double.NaN : function.evaluate(x);
			}

			internal override void AddBreaks(double from, double to, List<double> breaks)
			{
				if (function == null)
					return;
				foreach (SimpleFunction.Interval interval in function.getIntervalsOverSpan(from, to))
				{
					breaks.Add(interval.MinX);
					breaks.Add(interval.MaxX);
				}
			}
		}

		/// <summary>A data array's points (in x order), joined as the array joins them.</summary>
		private class DataBoundary : Boundary
		{
			private readonly double[] xs, ys;
			private readonly bool[] joined;

			internal DataBoundary(PlotDataArray array)
			{
				int ix = Math.Max(0, array.IndexOf(PlotDataType.X));
				int iy = array.IndexOf(PlotDataType.Y);
				if (iy < 0)
					iy = 1;
				array.Lock();
				try
				{
					PlotData data = new PlotData(array.getDataTypes().Length);
					int n = array.getNumData();
					xs = new double[n];
					ys = new double[n];
					joined = new bool[n];
					for (int i = 0; i < n; ++i)
					{
						joined[i] = array.getDataAt(i, data);
						xs[i] = data.entries[ix].val;
						ys[i] = data.entries[iy].val;
					}
				}
				finally
				{
					array.Unlock();
				}
			}

			internal override double At(double x)
			{
				int i = Array.BinarySearch(xs, x);
				if (i >= 0)
					return ys[i];
				i = ~i;
				if (i == 0 || i == xs.Length || !joined[i])
					return double.NaN;
				return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
			}

			internal override void AddBreaks(double from, double to, List<double> breaks)
			{
				foreach (double x in xs)
					if (x > from && x < to)
						breaks.Add(x);
			}
		}

		private ScalarAxisScaler xScaler, yScaler;
		private double from, to;
		private Boundary positive, negative;

		/// <summary>Starts a new area from x = from to x = to, drawn through the scalers.</summary>
		public void init(ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, double from, double to)
		{
			xScaler = xAxisScaler;
			yScaler = yAxisScaler;
			this.from = Math.Min(from, to);
			this.to = Math.Max(from, to);
			positive = negative = null;
		}

		public void addCurve(SimpleFunction function, CurveType curveType)
		{
			set(new FunctionBoundary(function), curveType);
		}

		public void addCurve(PlotDataArray plotDataArray, CurveType curveType)
		{
			set(plotDataArray == null ? null : new DataBoundary(plotDataArray), curveType);
		}

		public void addLine(double x1, double y1, double x2, double y2, CurveType curveType)
		{
			set(new LineBoundary(x1, y1, x2, y2), curveType);
		}

		private void set(Boundary boundary, CurveType curveType)
		{
			if (curveType == CurveType.TwoComponentPositive)
				positive = boundary;
			else
				negative = boundary;
		}

		/// <summary>
		/// The boundaries at the x values where either bends and at every pixel column, in data
		/// coordinates: x, positive y, negative y.
		/// </summary>
		internal List<double[]> Sample()
		{
			List<double[]> samples = new List<double[]>();
			if (xScaler == null || !(to >= from))
				return samples;
			Boundary p = positive ?? new LineBoundary(0, 0, 1, 0);
			Boundary n = negative ?? new LineBoundary(0, 0, 1, 0);
			List<double> xs = new List<double>();
			xs.Add(from);
			xs.Add(to);
			p.AddBreaks(from, to, xs);
			n.AddBreaks(from, to, xs);
			double left = xScaler.PlotToScreenDouble(from), right = xScaler.PlotToScreenDouble(to);
			int pixels = (int) Math.Min(10000, Math.Abs(right - left));
			for (int i = 1; i < pixels; ++i)
				xs.Add(xScaler.ScreenToPlot(left + (right - left) * i / pixels));
			xs.Sort();
			double last = double.NaN;
			foreach (double x in xs)
			{
				if (x < from || x > to || x == last)
					continue;
				last = x;
				samples.Add(new double[] { x, p.At(x), n.At(x) });
			}
			return samples;
		}

		/// <summary>The area in pixels: index 0 where positive lies above negative, 1 below.</summary>
		private GraphicsPath[] Paths()
		{
			GraphicsPath[] paths = { new GraphicsPath(FillMode.Winding), new GraphicsPath(FillMode.Winding) };
			List<double[]> samples = Sample();
			for (int i = 1; i < samples.Count; ++i)
			{
				double[] a = samples[i - 1], b = samples[i];
				double da = a[1] - a[2], db = b[1] - b[2];
				if (double.IsNaN(da) || double.IsNaN(db))
					continue;
				if (da * db < 0)
				{
					// the boundaries cross between a and b: split there
					double t = da / (da - db);
					double x = a[0] + (b[0] - a[0]) * t;
					double y = a[1] + (b[1] - a[1]) * t;
					double[] c = { x, y, y };
					AddQuad(paths[da > 0 ? 0 : 1], a, c);
					AddQuad(paths[db > 0 ? 0 : 1], c, b);
				}
				else
					AddQuad(paths[da > 0 || db > 0 ? 0 : 1], a, b);
			}
			return paths;
		}

		private void AddQuad(GraphicsPath path, double[] a, double[] b)
		{
			path.AddPolygon(new PointF[] {
				Pixel(a[0], a[1]), Pixel(b[0], b[1]), Pixel(b[0], b[2]), Pixel(a[0], a[2]) });
		}

		private PointF Pixel(double x, double y)
		{
			return new PointF(Clamp(xScaler.PlotToScreenDouble(x)), Clamp(yScaler.PlotToScreenDouble(y)));
		}

		private static float Clamp(double pixel)
		{
			return (float) Math.Max(-1e6, Math.Min(1e6, pixel));
		}

		/// <summary>Fills the area: above with the positive brush, below with the negative one.</summary>
		public void Draw(HybridGraphics g, HybridBrush positiveBrush, HybridBrush negativeBrush, Color backColor, bool xor)
		{
			GraphicsPath[] paths = Paths();
			try
			{
				if (positiveBrush != null)
					g.Graphics.FillPath(positiveBrush.ToBrush(), paths[0]);
				if (negativeBrush != null)
					g.Graphics.FillPath(negativeBrush.ToBrush(), paths[1]);
			}
			finally
			{
				paths[0].Dispose();
				paths[1].Dispose();
			}
		}

		/// <summary>
		/// Draws this area where another one (drawn) was shown before. Without XOR the old area
		/// cannot be taken away by drawing it again, so this area is filled over it.
		/// </summary>
		public void DrawDiff(HybridGraphics g, AreaFiller drawn, HybridBrush positiveBrush, HybridBrush negativeBrush, Color backColor, bool xor)
		{
			Draw(g, positiveBrush, negativeBrush, backColor, xor);
		}
	}
}
