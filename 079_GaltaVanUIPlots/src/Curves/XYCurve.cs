using System;
using System.Collections.Generic;
using System.Drawing;

using GaltaVan.Drawing;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A curve drawn against an x and a y axis, from the x and y columns of a PlotDataArray or
	/// from a function sampled across the x axis. The points are mapped to pixels through the
	/// axes; lines join the points that the data array joins (curveAppearance.dataConnect), with
	/// the curve pen, and the symbol marks each point. A change of the data redraws the plot.
	/// </summary>
	public class XYCurve : ScalarPlotPart
	{
		/// <summary>Pixel coordinates beyond this are clamped, out of GDI+'s reach.</summary>
		private const float MaxPixel = 1e6f;

		public CurveAppearance curveAppearance = new CurveAppearance();

		/// <summary>The time (seconds) that relative times of the x data count from; 0 when none.</summary>
		public double timeOrigin;

		private PlotDataArray plotDataArray;
		private SimpleFunction plotFunction;
		private ScalarAxisScaler xAxisScaler;
		private ScalarAxisScaler yAxisScaler;
		private bool enabledAutoBounds = true;
		private double maxRangeLengthX = double.NaN;
		private double minRangeLengthY = double.NaN;
		private AutoScaleAlignment autoscaleAlignmentX = AutoScaleAlignment.Left;

		public XYCurve(ScalarAxis xAxis, ScalarAxis yAxis, PlotDataArray plotDataArray) : base(xAxis, yAxis)
		{
			this.plotDataArray = plotDataArray;
			plotDataArray.AddReference();
			plotDataArray.Changed += new EventHandler(dataChanged);
			plotDataArray.Appended += new EventHandler(dataChanged);
		}

		public XYCurve(ScalarAxis xAxis, ScalarAxis yAxis, SimpleFunction plotFunction) : base(xAxis, yAxis)
		{
			this.plotFunction = plotFunction;
		}

		public XYCurve(ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, PlotDataArray plotDataArray)
			: this(xAxisScaler.Axis, yAxisScaler.Axis, plotDataArray)
		{
			this.xAxisScaler = xAxisScaler;
			this.yAxisScaler = yAxisScaler;
		}

		public XYCurve(ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, SimpleFunction plotFunction)
			: this(xAxisScaler.Axis, yAxisScaler.Axis, plotFunction)
		{
			this.xAxisScaler = xAxisScaler;
			this.yAxisScaler = yAxisScaler;
		}

		public ScalarAxisScaler XAxisScaler
		{
			get
			{
				if (xAxisScaler == null)
					xAxisScaler = new ScalarAxisScaler(xAxis);
				return xAxisScaler;
			}
		}

		public ScalarAxisScaler YAxisScaler
		{
			get
			{
				if (yAxisScaler == null)
					yAxisScaler = new ScalarAxisScaler(yAxis);
				return yAxisScaler;
			}
		}

		/// <summary>The data drawn; null for a function curve.</summary>
		public PlotDataArray getPlotDataArray()
		{
			return plotDataArray;
		}

		/// <summary>The function drawn; null for a data curve.</summary>
		public SimpleFunction GetPlotFunction()
		{
			return plotFunction;
		}

		public void setPlotFunction(SimpleFunction function)
		{
			plotFunction = function;
			changed();
		}

		/// <summary>The data column of x: the first of type X (the first column if none is).</summary>
		public int IndexXColumn
		{
			get { return indexOf(PlotDataType.X, 0); }
		}

		/// <summary>The data column of y: the first of type Y (the second column if none is).</summary>
		public int IndexYColumn
		{
			get { return indexOf(PlotDataType.Y, 1); }
		}

		private int indexOf(PlotDataType type, int fallback)
		{
			if (plotDataArray == null)
				return fallback;
			int index = plotDataArray.IndexOf(type);
			return index >= 0 ? index : fallback;
		}

		/// <summary>The physical quantity and unit of x and y, as the curve's data has them.</summary>
		public string QuantityX, QuantityY, UnitX, UnitY;

		public Color getCurveLinePenColor()
		{
			return curveAppearance.curvePen.Color;
		}

		public void setCurveLinePenColor(Color color)
		{
			curveAppearance.curvePen.Color = color;
			changed();
		}

		public void setCurveLinePenWidth(float width, GraphicsUnit unit)
		{
			curveAppearance.curvePen.Width = width;
			curveAppearance.curvePen.Unit = unit;
			changed();
		}

		/// <summary>Whether autoscaling takes the curve's data into account.</summary>
		public bool EnabledAutoBounds
		{
			get { return enabledAutoBounds; }
			set { enabledAutoBounds = value; changed(); }
		}

		/// <summary>
		/// The longest x range that autoscaling gives the curve (NaN: no limit); AutoscaleAlignmentX
		/// says which end of the data it keeps.
		/// </summary>
		public double MaxRangeLengthX
		{
			get { return maxRangeLengthX; }
			set { maxRangeLengthX = value; changed(); }
		}

		public AutoScaleAlignment AutoscaleAlignmentX
		{
			get { return autoscaleAlignmentX; }
			set { autoscaleAlignmentX = value; changed(); }
		}

		/// <summary>
		/// The shortest y range that autoscaling gives the curve (NaN: none), so that noise on a
		/// flat signal is not blown up; the range grows about its middle.
		/// </summary>
		public double MinRangeLengthY
		{
			get { return minRangeLengthY; }
			set { minRangeLengthY = value; changed(); }
		}

		/// <summary>The data's time origin along the axis, else timeOrigin along x.</summary>
		public override AbsTime GetTimeOrigin(AxisType axisType)
		{
			RelativeCoordPlotDataArray relative = plotDataArray as RelativeCoordPlotDataArray;
			AbsTime origin = relative == null ? AbsTime.Undefined : relative.GetTimeOrigin(axisType);
			if (origin.Valid)
				return origin;
			if (timeOrigin != 0 && xAxis != null && axisType == xAxis.AxisType)
				return new AbsTime(timeOrigin);
			return AbsTime.Undefined;
		}

		public override PlotPartInfo getPlotPartInfo()
		{
			return new XYCurveInfo(this);
		}

		private void dataChanged(object sender, EventArgs e)
		{
			changed();
		}

		public override void Dispose()
		{
			if (plotDataArray != null)
			{
				plotDataArray.Changed -= new EventHandler(dataChanged);
				plotDataArray.Appended -= new EventHandler(dataChanged);
				plotDataArray.RemoveReference();
				plotDataArray = null;
			}
			base.Dispose();
		}

		// ---- autoscale

		public override Range getDataRange(Axis axis)
		{
			if (!enabledAutoBounds || (axis != xAxis && axis != yAxis))
				return Range.Undefined;
			Range x = limitX(dataXRange());
			if (axis == xAxis)
				return x;
			if (!x.IsValid)
				return Range.Undefined;
			return widenY(dataYRange(x));
		}

		private Range dataXRange()
		{
			if (plotDataArray != null)
				return plotDataArray.getRange(IndexXColumn);
			if (plotFunction == null)
				return Range.Undefined;
			double min = double.PositiveInfinity, max = double.NegativeInfinity;
			foreach (SimpleFunction.Interval interval in plotFunction.getIntervalsOverSpan(double.NegativeInfinity, double.PositiveInfinity))
			{
				if (!double.IsInfinity(interval.MinX))
					min = Math.Min(min, interval.MinX);
				if (!double.IsInfinity(interval.MaxX))
					max = Math.Max(max, interval.MaxX);
			}
			if (min > max && xAxis != null)
				return xAxis.AxisRange;
			return min <= max ? new Range(min, max) : Range.Undefined;
		}

		private Range limitX(Range x)
		{
			if (!x.IsValid || double.IsNaN(maxRangeLengthX) || x.Max - x.Min <= maxRangeLengthX)
				return x;
			if (autoscaleAlignmentX == AutoScaleAlignment.Right)
				return new Range(x.Max - maxRangeLengthX, x.Max);
			return new Range(x.Min, x.Min + maxRangeLengthX);
		}

		/// <summary>Min to max of y over the points whose x lies in xRange.</summary>
		private Range dataYRange(Range xRange)
		{
			if (plotDataArray == null)
			{
				if (plotFunction == null)
					return Range.Undefined;
				Bounds bounds = new Bounds();
				plotFunction.getMinMaxOver(xRange.Min, xRange.Max, bounds);
				return bounds.isValid ? new Range(bounds.min, bounds.max) : Range.Undefined;
			}
			double min = double.PositiveInfinity, max = double.NegativeInfinity;
			int ix = IndexXColumn, iy = IndexYColumn;
			plotDataArray.Lock();
			try
			{
				PlotData data = new PlotData(plotDataArray.getDataTypes().Length);
				int n = plotDataArray.getNumData();
				for (int i = 0; i < n; ++i)
				{
					plotDataArray.getDataAt(i, data);
					double x = data.entries[ix].val, y = data.entries[iy].val;
					if (!(x >= xRange.Min && x <= xRange.Max) || double.IsNaN(y) || double.IsInfinity(y))
						continue;
					min = Math.Min(min, y);
					max = Math.Max(max, y);
				}
			}
			finally
			{
				plotDataArray.Unlock();
			}
			return min <= max ? new Range(min, max) : Range.Undefined;
		}

		private Range widenY(Range y)
		{
			if (!y.IsValid || double.IsNaN(minRangeLengthY) || y.Max - y.Min >= minRangeLengthY)
				return y;
			double middle = (y.Min + y.Max) / 2;
			return new Range(middle - minRangeLengthY / 2, middle + minRangeLengthY / 2);
		}

		// ---- drawing

		/// <summary>A curve point in pixels, with whether a line joins it to the point before.</summary>
		private struct PixelPoint
		{
			public PointF Point;
			public bool Joined;
			public Color Color;
			public bool HasColor;
		}

		/// <summary>
		/// The curve's points in pixels, in order. A point whose coordinates are not finite is left
		/// out and the point after it is not joined.
		/// </summary>
		private List<PixelPoint> getPixelPoints(Rectangle plotPartArea)
		{
			List<PixelPoint> points = new List<PixelPoint>();
			if (plotDataArray != null)
			{
				int ix = IndexXColumn, iy = IndexYColumn;
				int icolor = plotDataArray.IndexOf(PlotDataType.Color);
				plotDataArray.Lock();
				try
				{
					PlotData data = new PlotData(plotDataArray.getDataTypes().Length);
					int n = plotDataArray.getNumData();
					bool previousValid = false;
					for (int i = 0; i < n; ++i)
					{
						bool joined = plotDataArray.getDataAt(i, data);
						PixelPoint p;
						if (!toPixel(data.entries[ix].val, data.entries[iy].val, out p.Point))
						{
							previousValid = false;
							continue;
						}
						p.Joined = joined && previousValid;
						p.HasColor = icolor >= 0;
						p.Color = p.HasColor ? data.entries[icolor].color : Color.Empty;
						points.Add(p);
						previousValid = true;
					}
				}
				finally
				{
					plotDataArray.Unlock();
				}
			}
			else if (plotFunction != null)
			{
				plotFunction.Lock();
				try
				{
					bool previousValid = false;
					for (int px = plotPartArea.Left; px <= plotPartArea.Right; ++px)
					{
						double x = xAxis.ScreenToAxis(px);
						PixelPoint p;
						if (!toPixel(x, plotFunction.evaluate(x), out p.Point))
						{
							previousValid = false;
							continue;
						}
						p.Joined = previousValid;
						p.HasColor = false;
						p.Color = Color.Empty;
						points.Add(p);
						previousValid = true;
					}
				}
				finally
				{
					plotFunction.Unlock();
				}
			}
			return points;
		}

		private bool toPixel(double x, double y, out PointF pixel)
		{
			pixel = PointF.Empty;
			if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
				return false;
			double px = xAxis.AxisToScreenDouble(x), py = yAxis.AxisToScreenDouble(y);
			if (double.IsNaN(px) || double.IsNaN(py))
				return false;
			pixel = new PointF(clamp(px), clamp(py));
			return true;
		}

		private static float clamp(double pixel)
		{
			return (float) Math.Max(-MaxPixel, Math.Min(MaxPixel, pixel));
		}

		private GraphicsScale graphicsScale(HybridGraphics g)
		{
			Plot plot = getPlot();
			if (plot != null && plot.GraphicsScale != null)
				return plot.GraphicsScale;
			return GraphicsScale.FromPixel(96.0f);
		}

		public override void draw(HybridGraphics g, Rectangle plotPartArea)
		{
			List<PixelPoint> points = getPixelPoints(plotPartArea);
			if (points.Count == 0)
				return;
			GraphicsScale scale = graphicsScale(g);
			Graphics graphics = g.Graphics;
			int connect = plotDataArray == null ? DataConnect.Lines : curveAppearance.dataConnect;
			using (HybridPen hybridPen = curveAppearance.curvePen.CreatePen(scale))
			{
				Pen pen = hybridPen.ToPen();
				if (connect == DataConnect.Lines)
					drawLines(graphics, pen, points);
				else if (connect == DataConnect.NoneHorDrop)
					foreach (PixelPoint p in points)
						graphics.DrawLine(pen, plotPartArea.Left, p.Point.Y, p.Point.X, p.Point.Y);
			}
			DataSymbol symbol = curveAppearance.symbol;
			if (symbol != null && symbol.Type != SymbolType.None)
			{
				symbol.initGraphics(g, scale);
				foreach (PixelPoint p in points)
					symbol.draw(g, p.Point.X, p.Point.Y);
			}
		}

		/// <summary>
		/// Joined runs as polylines; with point colours (a Color column) each segment is drawn in
		/// the colour of its end.
		/// </summary>
		private static void drawLines(Graphics graphics, Pen pen, List<PixelPoint> points)
		{
			if (points.Exists(delegate(PixelPoint p) { return p.HasColor; }))
			{
				using (Pen segmentPen = (Pen) pen.Clone())
					for (int i = 1; i < points.Count; ++i)
						if (points[i].Joined)
						{
							segmentPen.Color = points[i].Color;
							graphics.DrawLine(segmentPen, points[i - 1].Point, points[i].Point);
						}
				return;
			}
			List<PointF> run = new List<PointF>();
			for (int i = 0; i <= points.Count; ++i)
			{
				if (i == points.Count || !points[i].Joined)
				{
					if (run.Count > 1)
						graphics.DrawLines(pen, run.ToArray());
					run.Clear();
				}
				if (i < points.Count)
					run.Add(points[i].Point);
			}
		}

		/// <summary>Pixel distance from pt to the curve's lines, or to its points when they are not joined.</summary>
		public override float distanceFromPoint(PointF pt)
		{
			Plot plot = getPlot();
			List<PixelPoint> points = getPixelPoints(plot != null ? plot.PlotPartArea : Rectangle.Empty);
			bool lines = plotDataArray == null || curveAppearance.dataConnect == DataConnect.Lines;
			double best = float.MaxValue;
			for (int i = 0; i < points.Count; ++i)
			{
				PointF b = points[i].Point;
				if (lines && points[i].Joined)
					best = Math.Min(best, segmentDistance(pt, points[i - 1].Point, b));
				else
					best = Math.Min(best, Math.Sqrt((pt.X - b.X) * (pt.X - b.X) + (pt.Y - b.Y) * (pt.Y - b.Y)));
			}
			return (float) best;
		}

		private static double segmentDistance(PointF p, PointF a, PointF b)
		{
			double dx = b.X - a.X, dy = b.Y - a.Y;
			double lengthSquared = dx * dx + dy * dy;
			double t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared));
			double cx = a.X + t * dx - p.X, cy = a.Y + t * dy - p.Y;
			return Math.Sqrt(cx * cx + cy * cy);
		}
	}
}
