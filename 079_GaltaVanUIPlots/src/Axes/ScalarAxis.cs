using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// An axis of numbers: its range, its mapping of values to pixels along the plot part area,
	/// its ticks, tick texts and axis text, and how it autoscales to the data of its plot parts.
	/// The value scale (linear, logarithmic, reciprocal) is the subclass's (ToScale/FromScale).
	/// </summary>
	public abstract class ScalarAxis : Axis
	{
		/// <summary>Ids of the two axis directions as the report stores them.</summary>
		public const int XAXIS = (int)AxisType.X;
		public const int YAXIS = (int)AxisType.Y;

		private Range range = new Range(0.0, 1.0);
		private AxisUnitType unitType = AxisUnitType.PREFIXED_UNIT;
		private string typeStr = "";
		private string unitStr = "";
		private int typeNUnitFlags;
		private string axisText;
		private int flags;

		// pixel positions of range.From and range.To (x: left to right, y: bottom to top)
		private double screenFrom;
		private double screenTo = 100;
		internal int offset;
		internal int depth = 40;

		public AxisLine[] axisLines = new AxisLine[] { new AxisLine(), new AxisLine(), new AxisLine() };
		public Ticks majorTicks = new Ticks(6, 5);
		public Ticks minorTicks = new Ticks(0, 3);
		public int middleAxisLineLocation;
		public double middleAxisLinePosition;
		public FontDescr axisTextFont;
		public FontDescr tickFont;
		public FontDescr typeNUnitFont;
		public bool MultiScale;
		public bool MultiOffset;
		public Color AxisTextColor = Color.Black;
		public Color TickTextColor = Color.Black;
		public Color AxisLineColor = Color.Black;
		private PenDescr axisLinePenDescr;

		/// <summary>The pen of the axis line (its colour is AxisLineColor); a set width replaces the style's.</summary>
		public PenDescr axisLinePen
		{
			get
			{
				PenDescr pen = axisLinePenDescr == null ? new PenDescr(AxisLineColor, 0, GraphicsUnit.Pixel) : new PenDescr(axisLinePenDescr);
				pen.Color = AxisLineColor;
				return pen;
			}
			set
			{
				axisLinePenDescr = value == null ? null : new PenDescr(value);
				if (value != null)
					AxisLineColor = value.Color;
			}
		}

		/// <summary>Raised when the range changes (set by a caller, a zoom or autoscaling).</summary>
		public event EventHandler AxisRangeChanged;

		protected ScalarAxis(AxisType axisType) : this(axisType, "", "", 0)
		{
		}

		protected ScalarAxis(AxisType axisType, string typeStr, string unitStr, int flags) : base(axisType)
		{
			this.typeStr = typeStr ?? "";
			this.unitStr = unitStr ?? "";
			this.flags = flags;
			AxisLine line = DrawnLine;
			line.wantAxisLine = line.wantTicksOut = line.wantTickTexts = line.wantTypeNUnitText = true;
		}

		/// <summary>
		/// The line drawn at the bottom (x) or left (y) of the plot part area. Its slot is the one
		/// on the side of the lower screen coordinate for a y axis and of the higher for an x axis,
		/// where the reports' axes (060's ScalarAxisType) keep an x axis' bottom line.
		/// </summary>
		internal AxisLine DrawnLine
		{
			get { return axisLines[AxisType == AxisType.X ? AxisLine.TOP_RIGHT_INDEX : AxisLine.BOTTOM_LEFT_INDEX]; }
		}

		/// <summary>The value on the linear drawing scale (identity, log, reciprocal).</summary>
		protected internal abstract double ToScale(double value);
		protected internal abstract double FromScale(double scaled);

		public AxisUnitType UnitType
		{
			get { return unitType; }
			set { unitType = value; }
		}

		public bool IncludePrefixes
		{
			get { return (flags & (int)AxisFlags.IncludePrefixes) != 0; }
		}

		public Range AxisRange
		{
			get { return range; }
			set { setRange(value); }
		}

		/// <summary>Sets the range; an invalid or empty range is ignored.</summary>
		public virtual void setRange(Range newRange)
		{
			if (!newRange.IsValid || newRange.From == newRange.To)
				return;
			if (newRange == range)
				return;
			range = newRange;
			if (AxisRangeChanged != null)
				AxisRangeChanged(this, EventArgs.Empty);
			if (plot != null)
				plot.axisChanged(this);
		}

		public void setTypeNUnit(string type, string unit)
		{
			setTypeNUnit(type, unit, typeNUnitFlags);
		}

		/// <summary>Quantity and unit of the axis; flag 8 uses them as the axis text.</summary>
		public void setTypeNUnit(string type, string unit, int typeNUnit)
		{
			typeStr = type ?? "";
			unitStr = unit ?? "";
			typeNUnitFlags = typeNUnit;
			if (plot != null)
				plot.axisChanged(this);
		}

		public string getTypeStr() { return typeStr; }
		public string getUnitStr() { return unitStr; }

		public void setAxisText(string text) { axisText = text; }

		/// <summary>The text along the axis: the set text, else "quantity [unit]".</summary>
		public string getAxisText()
		{
			if (!string.IsNullOrEmpty(axisText) && (typeNUnitFlags & 8) == 0)
				return axisText;
			if (unitStr.Length == 0)
				return typeStr;
			return typeStr + " [" + unitStr + "]";
		}

		public FontDescr getAxisTextFont() { return axisTextFont; }
		public void setAxisTextFont(FontDescr font) { axisTextFont = font; }
		public FontDescr getTickFont() { return tickFont; }
		public void setTickFont(FontDescr font) { tickFont = font; }
		public FontDescr getTypeNUnitFont() { return typeNUnitFont; }
		public void setTypeNUnitFont(FontDescr font) { typeNUnitFont = font; }

		/// <summary>A mapper between this axis's values and pixels that follows the axis.</summary>
		public ScalarAxisScaler CreateScaler()
		{
			return new ScalarAxisScaler(this);
		}

		/// <summary>Sets the pixels at which the range's ends are drawn.</summary>
		public void setScreenExtent(double screenFrom, double screenTo)
		{
			this.screenFrom = screenFrom;
			this.screenTo = screenTo;
		}

		public double AxisToScreenDouble(double value)
		{
			double f = ToScale(range.From);
			double t = ToScale(range.To);
			if (t == f)
				return screenFrom;
			return screenFrom + (ToScale(value) - f) / (t - f) * (screenTo - screenFrom);
		}

		public int AxisToScreen(double value)
		{
			double d = AxisToScreenDouble(value);
			if (double.IsNaN(d))
				return int.MinValue;
			return (int)Math.Round(Math.Max(-1e8, Math.Min(1e8, d)));
		}

		public double ScreenToAxis(double pixel)
		{
			if (screenTo == screenFrom)
				return range.From;
			double f = ToScale(range.From);
			double t = ToScale(range.To);
			return FromScale(f + (pixel - screenFrom) / (screenTo - screenFrom) * (t - f));
		}

		/// <summary>
		/// Applies the autoscale mode to the data range of the axis's plot parts (min..max of
		/// their values). Returns whether the range changed.
		/// </summary>
		public bool Autoscale(Range dataRange)
		{
			if (!dataRange.IsValid)
				return false;
			Range old = range;
			Range next = AutoscaledRange(getStandardAutoScale(), dataRange);
			if (next.IsValid && next.From != next.To)
				setRange(next);
			return range != old;
		}

		/// <summary>The range that a mode gives for data from dataRange.Min to dataRange.Max.</summary>
		public Range AutoscaledRange(StandardAutoscale mode, Range dataRange)
		{
			double min = dataRange.Min, max = dataRange.Max;
			switch (mode)
			{
				case StandardAutoscale.MIN_MAX_ALL:
				case StandardAutoscale.MIN_MAX_SCREEN:
					return NiceRange(min, max);
				case StandardAutoscale.LOCKED_X:
					if (range.To > range.From)
						return new Range(max - (range.To - range.From), max);
					return new Range(max, max - (range.To - range.From));
				case StandardAutoscale.MAX_X:
					return max > range.From ? new Range(range.From, max) : range;
				default:
					return range;
			}
		}

		/// <summary>Data range widened to whole tick steps on the axis's scale.</summary>
		protected virtual Range NiceRange(double min, double max)
		{
			double from, to, unit = TickUnit(max - min);
			TickSteps.NiceRange(min / unit, max / unit, WantedTicks, out from, out to);
			return new Range(from * unit, to * unit);
		}

		protected int WantedTicks
		{
			get { return majorTicks.NumWanted > 0 ? majorTicks.NumWanted : 6; }
		}

		/// <summary>Seconds of the unit that a time axis' tick texts show (FormatTick): its steps are
		/// nice steps of that unit. 1 on other axes.</summary>
		private double TickUnit(double length)
		{
			length = Math.Abs(length);
			if (unitType == AxisUnitType.RELATIVE_TIMEPOINT)
				return length >= 3 * 3600 ? 3600 : length >= 3 * 60 ? 60 : 1;
			if (unitType == AxisUnitType.ACTUAL_TIMEPOINT)
				return length >= 86400 * 2 ? 86400 : TickSteps.NiceStep(length, WantedTicks) >= 60 ? 60 : 1;
			return 1;
		}

		private double MajorStep
		{
			get { double unit = TickUnit(range.Length); return TickSteps.NiceStep(range.Length / unit, WantedTicks) * unit; }
		}

		/// <summary>The values of the major ticks within the range.</summary>
		public virtual double[] getMajorTickValues()
		{
			return TickSteps.Multiples(range.Min, range.Max, MajorStep);
		}

		/// <summary>The values of the minor ticks within the range (major ticks excluded).</summary>
		public virtual double[] getMinorTickValues()
		{
			double step = MajorStep;
			double minor = step / TickSteps.MinorDivisions(step / TickUnit(range.Length));
			double[] all = TickSteps.Multiples(range.Min, range.Max, minor);
			System.Collections.Generic.List<double> result = new System.Collections.Generic.List<double>();
			foreach (double v in all)
			{
				double r = v / step;
				if (Math.Abs(r - Math.Round(r)) > 1e-6)
					result.Add(v);
			}
			return result.ToArray();
		}

		/// <summary>The text of a tick at value, as the unit type reads.</summary>
		public virtual string FormatTick(double value)
		{
			double step = MajorStep;
			switch (unitType)
			{
				case AxisUnitType.ACTUAL_TIMEPOINT:
					DateTime t = AbsTime.FromDouble(value).ToDateTime();
					if (Math.Abs(range.Length) < 86400 * 2)
						return t.ToString(step < 1 ? "HH:mm:ss.f" : step < 60 ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture);
					return t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				case AxisUnitType.RELATIVE_TIMEPOINT:
					if (Math.Abs(range.Length) >= 3 * 3600)
						return (value / 3600).ToString("0.##", CultureInfo.InvariantCulture) + "h";
					if (Math.Abs(range.Length) >= 3 * 60)
						return (value / 60).ToString("0.##", CultureInfo.InvariantCulture) + "m";
					break;
			}
			double magnitude = Math.Max(Math.Abs(range.From), Math.Abs(range.To));
			if (magnitude >= 1e6 || (magnitude < 1e-3 && magnitude > 0))
				return value.ToString("0.###E+0", CultureInfo.InvariantCulture);
			int decimals = Math.Max(0, (int)-Math.Floor(Math.Log10(step) + 1e-9));
			return value.ToString("F" + decimals, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The area beside the plot part area, on the given side (Axis.Left: left or bottom,
		/// Axis.Right: right or top), where the axis draws its ticks and texts.
		/// </summary>
		public Rectangle GetAxisArea(int side, bool includeTicks, bool includeTexts)
		{
			if (plot == null)
				return Rectangle.Empty;
			Rectangle area = plot.PlotPartArea;
			if (AxisType == AxisType.X)
			{
				if (side == Left)
					return new Rectangle(area.Left, area.Bottom + offset, area.Width, depth);
				return new Rectangle(area.Left, area.Top - offset - depth, area.Width, depth);
			}
			if (side == Left)
				return new Rectangle(area.Left - offset - depth, area.Top, depth, area.Height);
			return new Rectangle(area.Right + offset, area.Top, depth, area.Height);
		}

		/// <summary>Pixels the axis needs beside the plot part area: ticks, tick texts, axis text.</summary>
		internal override int measureDepth(Graphics g, PlotDrawStyle style)
		{
			int d = (int)Math.Max(1, majorTicks.SizeOut) + 2;
			using (Font tickFont = MakeFont(g, this.tickFont, style.TickFont))
			using (Font textFont = MakeFont(g, this.axisTextFont, style.AxisTextFont))
			{
				if (style.DrawTickTexts && DrawnLine.wantTickTexts)
				{
					float extent = 0;
					foreach (double v in getMajorTickValues())
					{
						SizeF size = MeasureText(g, FormatTick(v), tickFont);
						extent = Math.Max(extent, AxisType == AxisType.X ? size.Height : size.Width);
					}
					d += (int)Math.Ceiling(extent);
				}
				if (style.DrawAxisTexts && getAxisText().Length > 0)
					d += (int)Math.Ceiling(MeasureText(g, "Ag", textFont).Height) + 2;
			}
			depth = d;
			return d;
		}

		internal override void layout(Rectangle area)
		{
			if (AxisType == AxisType.X)
				setScreenExtent(area.Left, area.Right);
			else
				setScreenExtent(area.Bottom, area.Top);
		}

		internal override void draw(Graphics g, Rectangle area, PlotDrawStyle style)
		{
			bool x = AxisType == AxisType.X;
			double[] major = getMajorTickValues();
			double[] minor = getMinorTickValues();
			using (Pen gridPen = new Pen(majorTicks.PlotPartAreaPen != null ? majorTicks.PlotPartAreaPen.Color : style.MajorGridLineColor))
			using (Pen minorGridPen = new Pen(minorTicks.PlotPartAreaPen != null ? minorTicks.PlotPartAreaPen.Color : style.MinorGridLineColor))
			{
				if (style.DrawMinorGridLines || minorTicks.LinesInPlotPartArea)
					foreach (double v in minor)
						DrawAcross(g, minorGridPen, area, AxisToScreen(v));
				if (style.DrawMajorGridLines || majorTicks.LinesInPlotPartArea)
					foreach (double v in major)
						DrawAcross(g, gridPen, area, AxisToScreen(v));
			}
			// the axis line and its ticks at the bottom (x) or left (y) side, moved out by offset
			int basePos = x ? area.Bottom + offset : area.Left - offset;
			int sign = x ? 1 : -1;
			using (Pen axisPen = new Pen(AxisLineColor, axisLinePenDescr != null && axisLinePenDescr.Width > 0 ? (float)axisLinePenDescr.GetWidth(plot == null ? null : plot.GraphicsScale) : style.AxisLineWidth))
			using (Pen majorPen = new Pen(majorTicks.TickOutPen != null ? majorTicks.TickOutPen.Color : style.MajorTickColor))
			using (Pen minorPen = new Pen(minorTicks.TickOutPen != null ? minorTicks.TickOutPen.Color : style.MinorTickColor))
			using (Font tickFont = MakeFont(g, this.tickFont, style.TickFont))
			using (Font textFont = MakeFont(g, this.axisTextFont, style.AxisTextFont))
			using (Brush tickBrush = new SolidBrush(style.TickTextColor))
			using (Brush textBrush = new SolidBrush(AxisTextColor))
			{
				if (DrawnLine.wantAxisLine)
				{
					if (x) g.DrawLine(axisPen, area.Left, basePos, area.Right, basePos);
					else g.DrawLine(axisPen, basePos, area.Top, basePos, area.Bottom);
				}
				int majorLen = (int)Math.Max(1, majorTicks.SizeOut);
				int minorLen = (int)Math.Max(1, minorTicks.SizeOut);
				if (style.DrawTicks)
				{
					foreach (double v in minor)
						DrawTick(g, minorPen, x, basePos, sign, AxisToScreen(v), minorLen);
					foreach (double v in major)
						DrawTick(g, majorPen, x, basePos, sign, AxisToScreen(v), majorLen);
				}
				float textExtent = 0;
				if (style.DrawTickTexts && DrawnLine.wantTickTexts)
				{
					foreach (double v in major)
					{
						string text = FormatTick(v);
						SizeF size = MeasureText(g, text, tickFont);
						int p = AxisToScreen(v);
						PointF at = x ? new PointF(p - size.Width / 2, basePos + majorLen + 1)
							: new PointF(basePos - majorLen - 1 - size.Width, p - size.Height / 2);
						DrawText(g, text, tickFont, tickBrush, at, 0);
						textExtent = Math.Max(textExtent, x ? size.Height : size.Width);
						if (plot != null)
							plot.addDrawnText(new DrawnPlotText(new TickTextObjectId(this), text, new RectangleF(at, size)));
					}
				}
				string axisText = getAxisText();
				if (style.DrawAxisTexts && axisText.Length > 0)
				{
					SizeF size = MeasureText(g, axisText, textFont);
					RectangleF drawn;
					if (x)
					{
						drawn = new RectangleF((area.Left + area.Right - size.Width) / 2, basePos + majorLen + 2 + textExtent, size.Width, size.Height);
						DrawText(g, axisText, textFont, textBrush, drawn.Location, 0);
					}
					else
					{
						float left = basePos - majorLen - 3 - textExtent - size.Height, bottom = (area.Top + area.Bottom + size.Width) / 2;
						drawn = new RectangleF(left, bottom - size.Width, size.Height, size.Width);
						DrawText(g, axisText, textFont, textBrush, new PointF(left, bottom), -90);
					}
					if (plot != null)
						plot.addDrawnText(new DrawnPlotText(new AxisTextObjectId(this), axisText, drawn));
				}
			}
		}

		private void DrawAcross(Graphics g, Pen pen, Rectangle area, int p)
		{
			if (AxisType == AxisType.X)
			{
				if (p >= area.Left && p <= area.Right)
					g.DrawLine(pen, p, area.Top, p, area.Bottom);
			}
			else if (p >= area.Top && p <= area.Bottom)
				g.DrawLine(pen, area.Left, p, area.Right, p);
		}

		private static void DrawTick(Graphics g, Pen pen, bool x, int basePos, int sign, int p, int length)
		{
			if (x) g.DrawLine(pen, p, basePos, p, basePos + sign * length);
			else g.DrawLine(pen, basePos, p, basePos + sign * length, p);
		}

		/// <summary>Draws the text from a point of the graphics' own coordinates, turned by the angle.
		/// Mono places a string without the page unit (a report's graph is drawn in millimetres when
		/// printed): the point is taken to device pixels, and the text drawn there.</summary>
		private static void DrawText(Graphics g, string text, Font font, Brush brush, PointF at, float angle)
		{
			PointF[] device = new GaltaVan.Drawing.GdiGraphics(g).ToDevice(at);
			GraphicsState state = InDevicePixels(g);
			g.TranslateTransform(device[0].X, device[0].Y);
			g.RotateTransform(angle);
			g.DrawString(text, font, brush, 0, 0);
			g.Restore(state);
		}

		/// <summary>The size of a text in the graphics' own units, measured in device pixels as
		/// DrawText draws it (Mono measures a string in pixels whatever the page unit).</summary>
		private static SizeF MeasureText(Graphics g, string text, Font font)
		{
			float unit = DevicePerUnit(g);
			GraphicsState state = InDevicePixels(g);
			SizeF size = g.MeasureString(text, font);
			g.Restore(state);
			return new SizeF(size.Width / unit, size.Height / unit);
		}

		/// <summary>Sets the graphics to draw in device pixels; the state to restore it with.</summary>
		private static GraphicsState InDevicePixels(Graphics g)
		{
			GraphicsState state = g.Save();
			g.ResetTransform();
			g.PageUnit = GraphicsUnit.Pixel;
			g.PageScale = 1;
			return state;
		}

		/// <summary>Device pixels of one unit of the graphics' own coordinates.</summary>
		private static float DevicePerUnit(Graphics g)
		{
			PointF[] p = new GaltaVan.Drawing.GdiGraphics(g).ToDevice(new PointF(0, 0), new PointF(1, 0));
			return (float)Math.Sqrt((p[1].X - p[0].X) * (p[1].X - p[0].X) + (p[1].Y - p[0].Y) * (p[1].Y - p[0].Y));
		}

		/// <summary>The font of a text in device pixels, as DrawText draws it: where the plot has a
		/// graphics scale (a report's graph at its zoom, or printed) its size follows that scale.</summary>
		private Font MakeFont(Graphics g, FontDescr descr, Font fallback)
		{
			if (descr == null)
				return (Font)fallback.Clone();
			if (plot == null || plot.GraphicsScale == null)
				return new Font(descr.Name, descr.Size, descr.Style, descr.Unit);
			return new Font(descr.Name, descr.GetSize(plot.GraphicsScale) * DevicePerUnit(g), descr.Style, GraphicsUnit.Pixel);
		}
	}
}
