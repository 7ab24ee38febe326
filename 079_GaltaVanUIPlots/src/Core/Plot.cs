using System;
using System.Collections.Generic;
using System.Drawing;

using GaltaVan.Drawing;
using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A plot: its axes and plot parts, how it lays them out in a rectangle and draws them, and
	/// how its axes follow the data. A paint runs: autoscale (where data or modes changed),
	/// layout (the plot part area is what the axes leave free), background, grid and axes,
	/// then the parts clipped to the plot part area. PlotControl shows a plot on screen; a
	/// report draws one on paper.
	/// </summary>
	public class Plot
	{
		private readonly IPlotListener listener;
		private readonly List<Axis> axes = new List<Axis>();
		private readonly List<PlotPart> parts = new List<PlotPart>();
		private readonly List<DrawnPlotText> drawnTexts = new List<DrawnPlotText>();
		private readonly PlotDrawStyle style = new PlotDrawStyle();
		private Rectangle bounds;
		private Rectangle plotPartArea;
		private bool autoscaleValid;
		private bool optimizeDrawing = true;
		private int updateDepth;
		private bool settingRange;
		private GraphicsScale graphicsScale;
		private double deviceUnitSize = 1;
		private bool active = true;

		/// <summary>Raised when the plot's parts, axes or ranges change; the container redraws.</summary>
		public event EventHandler Changed;

		public Plot() : this(null)
		{
		}

		public Plot(IPlotListener listener)
		{
			this.listener = listener;
		}

		public PlotDrawStyle Style { get { return style; } }

		/// <summary>Pixels within which a mouse position hits a plot part.</summary>
		public float MaxHitDistance = 4;

		public bool Active
		{
			get { return active; }
			set { active = value; }
		}

		public GraphicsScale GraphicsScale
		{
			get { return graphicsScale; }
			set { graphicsScale = value; fireChanged(); }
		}

		/// <summary>Size of one device unit in the drawing's units (1 on screen).</summary>
		public double DeviceUnitSize
		{
			get { return deviceUnitSize; }
			set { deviceUnitSize = value; }
		}

		public void setOptimizeDrawing(bool optimize) { optimizeDrawing = optimize; }
		public bool getOptimizeDrawing() { return optimizeDrawing; }

		public void setBkColor(Color color) { style.BackColor = color; fireChanged(); }
		public Color getBkColor() { return style.BackColor; }
		public void setPlotPartBkColor(Color color) { style.PlotPartBackColor = color; fireChanged(); }
		public Color getPlotPartBkColor() { return style.PlotPartBackColor; }

		/// <summary>The rectangle the plot was last laid out in.</summary>
		public Rectangle Bounds { get { return bounds; } }

		/// <summary>The area inside the axes where the plot parts are drawn.</summary>
		public Rectangle PlotPartArea { get { return plotPartArea; } }

		// ---- parts

		public PlotPart[] getPlotParts() { return parts.ToArray(); }

		public void addPlotPart(PlotPart part)
		{
			if (part == null || parts.Contains(part))
				return;
			if (part.plot != null && part.plot != this)
				part.plot.removePlotPart(part);
			part.plot = this;
			parts.Add(part);
			plotPartChanged(part);
		}

		public void removePlotPart(PlotPart part)
		{
			if (part == null || !parts.Remove(part))
				return;
			part.plot = null;
			plotPartChanged(part);
		}

		public void removeAllPlotParts()
		{
			foreach (PlotPart part in parts)
				part.plot = null;
			parts.Clear();
			invalidateAutoscale();
			fireChanged();
		}

		// ---- axes

		public Axis[] getAxes() { return axes.ToArray(); }

		public void addAxis(Axis axis)
		{
			if (axis == null || axes.Contains(axis))
				return;
			axis.plot = this;
			axes.Add(axis);
			invalidateAutoscale();
			fireChanged();
		}

		public void removeAxis(Axis axis)
		{
			if (axis != null && axes.Remove(axis))
			{
				axis.plot = null;
				fireChanged();
			}
		}

		public void removeAllAxes(AxisType axisType)
		{
			foreach (Axis axis in axes.ToArray())
				if (axis.AxisType == axisType)
					removeAxis(axis);
		}

		/// <summary>The first scalar axis of a direction, or null.</summary>
		public ScalarAxis getDefaultAxis(AxisType axisType)
		{
			foreach (Axis axis in axes)
				if (axis.AxisType == axisType && axis is ScalarAxis)
					return (ScalarAxis)axis;
			return null;
		}

		public ScalarAxis getDefaultXAxis() { return getDefaultAxis(AxisType.X); }
		public ScalarAxis getDefaultYAxis() { return getDefaultAxis(AxisType.Y); }

		// ---- changes and autoscaling

		/// <summary>Holds back Changed until the matching endUpdate.</summary>
		public void beginUpdate() { updateDepth++; }

		public void endUpdate()
		{
			if (updateDepth > 0 && --updateDepth == 0)
				fireChanged();
		}

		internal void plotPartChanged(PlotPart part)
		{
			invalidateAutoscale();
			fireChanged();
		}

		/// <summary>A scalar axis's range or texts changed.</summary>
		internal void axisChanged(ScalarAxis axis)
		{
			if (listener != null)
			{
				if (settingRange)
					listener.axisRangeChanged(axis, axis.AxisRange);
				else
					listener.axisRangeSet(axis, axis.AxisRange);
			}
			fireChanged();
		}

		public void invalidateAutoscale() { autoscaleValid = false; }

		public void invalidateAutoscale(AxisType axisType)
		{
			autoscaleValid = false;
			fireChanged();
		}

		/// <summary>
		/// Fits every axis whose mode is not NONE to the data of the visible plot parts: the
		/// union of their getDataRange along the axis. Returns whether a range changed.
		/// </summary>
		public bool updateAutoscale()
		{
			autoscaleValid = true;
			bool changed = false;
			foreach (Axis axis in axes.ToArray())
			{
				ScalarAxis scalar = axis as ScalarAxis;
				if (scalar == null || scalar.getStandardAutoScale() == StandardAutoscale.NONE)
					continue;
				Range data = getDataRange(scalar);
				if (!data.IsValid)
					continue;
				changed |= setAxisRange(scalar, scalar.AutoscaledRange(scalar.getStandardAutoScale(), data));
			}
			return changed;
		}

		/// <summary>Min to max of what the visible parts hold along an axis; Undefined when none.</summary>
		public Range getDataRange(Axis axis)
		{
			double min = double.PositiveInfinity, max = double.NegativeInfinity;
			foreach (PlotPart part in parts)
			{
				if (!part.Visible)
					continue;
				Range r = part.getDataRange(axis);
				if (!r.IsValid)
					continue;
				min = Math.Min(min, r.Min);
				max = Math.Max(max, r.Max);
			}
			return min <= max ? new Range(min, max) : Range.Undefined;
		}

		/// <summary>Sets an axis range as the plot's own change (zoom, scroll, autoscale).</summary>
		public bool setAxisRange(ScalarAxis axis, Range range)
		{
			Range old = axis.AxisRange;
			settingRange = true;
			try
			{
				axis.setRange(range);
			}
			finally
			{
				settingRange = false;
			}
			return axis.AxisRange != old;
		}

		private void fireChanged()
		{
			if (updateDepth > 0)
				return;
			EventHandler handler = Changed;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		// ---- zoom and scroll (pixels of the last layout)

		/// <summary>Zooms the axes of the given directions to a pixel rectangle of the plot part area.</summary>
		public void zoom(Rectangle pixels, ZoomDirection direction)
		{
			if (pixels.Width < 2 && pixels.Height < 2)
				return;
			beginUpdate();
			try
			{
				foreach (Axis axis in axes)
				{
					ScalarAxis a = axis as ScalarAxis;
					if (a == null)
						continue;
					if (a.AxisType == AxisType.X && (direction == ZoomDirection.Both || direction == ZoomDirection.Horizontal) && pixels.Width >= 2)
						zoomAxis(a, pixels.Left, pixels.Right);
					if (a.AxisType == AxisType.Y && (direction == ZoomDirection.Both || direction == ZoomDirection.Vertical) && pixels.Height >= 2)
						zoomAxis(a, pixels.Bottom, pixels.Top);
				}
			}
			finally
			{
				endUpdate();
			}
		}

		private void zoomAxis(ScalarAxis axis, double fromPixel, double toPixel)
		{
			double from = axis.ScreenToAxis(fromPixel), to = axis.ScreenToAxis(toPixel);
			if (axis.AxisRange.To < axis.AxisRange.From)
			{
				double t = from; from = to; to = t;
			}
			axis.setStandardAutoscale(StandardAutoscale.NONE);
			setAxisRange(axis, new Range(from, to));
		}

		/// <summary>Moves the axes of a direction by a number of pixels.</summary>
		public void scroll(AxisType axisType, double pixels)
		{
			if (pixels == 0)
				return;
			beginUpdate();
			try
			{
				foreach (Axis axis in axes)
				{
					ScalarAxis a = axis as ScalarAxis;
					if (a == null || a.AxisType != axisType)
						continue;
					Range r = a.AxisRange;
					double p0 = a.AxisToScreenDouble(r.From), p1 = a.AxisToScreenDouble(r.To);
					setAxisRange(a, new Range(a.ScreenToAxis(p0 - pixels), a.ScreenToAxis(p1 - pixels)));
				}
			}
			finally
			{
				endUpdate();
			}
		}

		// ---- layout and drawing

		/// <summary>Lays the axes out in bounds; the plot part area is what they leave free.</summary>
		public void layout(Graphics g, Rectangle bounds)
		{
			this.bounds = bounds;
			int left = 0, bottom = 0, right = 16, top = 10;
			foreach (Axis axis in axes)
			{
				int depth = axis.measureDepth(g, style);
				ScalarAxis s = axis as ScalarAxis;
				if (axis.AxisType == AxisType.X)
				{
					if (s != null) s.offset = bottom;
					bottom += depth;
				}
				else
				{
					if (s != null) s.offset = left;
					left += depth;
				}
			}
			left = Math.Max(left, 10);
			bottom = Math.Max(bottom, 10);
			plotPartArea = new Rectangle(bounds.Left + left, bounds.Top + top,
				Math.Max(1, bounds.Width - left - right), Math.Max(1, bounds.Height - top - bottom));
			foreach (Axis axis in axes)
				axis.layout(plotPartArea);
		}

		/// <summary>Draws the whole plot into bounds.</summary>
		public void draw(HybridGraphics g, Rectangle bounds)
		{
			Graphics gr = g.Graphics;
			if (!autoscaleValid)
			{
				layout(gr, bounds);
				updateAutoscale();
			}
			layout(gr, bounds);
			drawnTexts.Clear();
			using (Brush back = new SolidBrush(style.BackColor))
				gr.FillRectangle(back, bounds);
			using (Brush partBack = new SolidBrush(style.PlotPartBackColor))
				gr.FillRectangle(partBack, plotPartArea);
			foreach (Axis axis in axes)
				axis.draw(gr, plotPartArea, style);
			var state = gr.Save();
			gr.SetClip(plotPartArea);
			foreach (PlotPart part in parts)
				if (part.Visible)
					part.draw(g, plotPartArea);
			gr.Restore(state);
			if (style.DrawBoundingRect)
				using (Pen pen = new Pen(style.BoundingRectColor))
					gr.DrawRectangle(pen, plotPartArea);
		}

		/// <summary>An axis notes a text that it drew.</summary>
		internal void addDrawnText(DrawnPlotText text) { drawnTexts.Add(text); }

		/// <summary>The texts drawn at the last paint, for hit tests.</summary>
		public DrawnPlotText[] getDrawnPlotTexts() { return drawnTexts.ToArray(); }
	}
}
