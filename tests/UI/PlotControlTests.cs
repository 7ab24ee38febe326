/*
 * Checks the plot control with a simple polyline part. Drawing fits autoscaling axes to the data
 * and draws inside the area left by the axes, and new data rescales only the axes still
 * autoscaling. A left-button drag zooms, a right click goes back, and the zoom direction restricts
 * the zoom to one axis. MakePlot builds 50 points of 3 sin x for x from 0 to 9.8, and Draw renders
 * the whole control into a new bitmap that the caller disposes. Tests draw before they read axis
 * ranges or convert coordinates, since the ranges are fitted when the plot is drawn.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
	[TestFixture]
	public class PlotControlTests
	{
		/// <summary>A polyline through points, drawn against the default axes.</summary>
		private class PointsPart : ScalarPlotPart
		{
			private readonly double[] xs, ys;
			/// <summary>
			/// This is the pen colour; the pixel checks look for this exact colour.
			/// </summary>
			internal Color Color = Color.Red;

			internal PointsPart(ScalarAxis x, ScalarAxis y, double[] xs, double[] ys) : base(x, y)
			{
				this.xs = xs;
				this.ys = ys;
			}

			public override void draw(HybridGraphics g, Rectangle area)
			{
				PointF[] pts = new PointF[xs.Length];
				for (int i = 0; i < xs.Length; i++)
					pts[i] = new PointF((float)xAxis.AxisToScreenDouble(xs[i]), (float)yAxis.AxisToScreenDouble(ys[i]));
				using (Pen pen = new Pen(Color, 2))
					g.Graphics.DrawLines(pen, pts);
			}

			public override Range getDataRange(Axis axis)
			{
				// Returns the min and max of the values for the part's own x or y axis, compared
				// by reference; any other axis gets an undefined range.
				double[] v = axis == xAxis ? xs : axis == yAxis ? ys : null;
				if (v == null)
					return Range.Undefined;
				double min = double.MaxValue, max = double.MinValue;
				foreach (double d in v) { min = Math.Min(min, d); max = Math.Max(max, d); }
				return new Range(min, max);
			}
		}

		private static PlotControl MakePlot(out PointsPart part)
		{
			PlotControl plot = new PlotControl();
			plot.Size = new Size(400, 300);
			double[] xs = new double[50], ys = new double[50];
			for (int i = 0; i < xs.Length; i++)
			{
				// x runs from 0 to 9.8 in steps of 0.2, and y = 3 sin x stays just within -3 to 3.
				xs[i] = i * 0.2;
				ys[i] = Math.Sin(xs[i]) * 3;
			}
			part = new PointsPart(plot.getDefaultXAxis(), plot.getDefaultYAxis(), xs, ys);
			plot.addPlotPart(part);
			return plot;
		}

		private static Bitmap Draw(PlotControl plot)
		{
			Bitmap bmp = new Bitmap(plot.Width, plot.Height);
			using (Graphics g = Graphics.FromImage(bmp))
				plot.DrawTo(g, new Rectangle(0, 0, bmp.Width, bmp.Height));
			return bmp;
		}

		[Test]
		public void DrawingFitsTheAxesToTheDataAndDrawsTheCurveInside()
		{
			PointsPart part;
			using (PlotControl plot = MakePlot(out part))
			using (Bitmap bmp = Draw(plot))
			{
				// The data span 0 to 9.8 and about -3 to 3; the fitted ranges are the rounder 0 to
				// 10 and -3 to 3.
				Assert.AreEqual(new Range(0, 10), plot.getDefaultXAxis().AxisRange);
				Assert.AreEqual(new Range(-3, 3), plot.getDefaultYAxis().AxisRange);

				// the plot part area leaves room for the axes, and the curve is drawn in it
				Rectangle area = plot.getPlot().PlotPartArea;
				Assert.That(area.Left, Is.GreaterThan(10));
				Assert.That(area.Bottom, Is.LessThan(plot.Height - 10));
				int y = plot.getDefaultYAxis().AxisToScreen(0);
				int x = plot.getDefaultXAxis().AxisToScreen(0);
				bool red = false;
				// The curve starts at the data point (0, 0) and heads right. A window from 3
				// pixels above to 3 below, and up to 3 pixels right of that point, is searched for
				// the red line.
				for (int dy = -3; dy <= 3; dy++)
					for (int dx = 0; dx <= 3; dx++)
						red |= bmp.GetPixel(x + dx, y + dy).ToArgb() == Color.Red.ToArgb();
				Assert.IsTrue(red, "curve drawn at its data point (0, 0)");
			}
		}

		[Test]
		public void NewDataRescalesOnlyAutoscalingAxes()
		{
			PointsPart part;
			using (PlotControl plot = MakePlot(out part))
			{
				// Y stops autoscaling and is fixed at -1 to 1; x keeps autoscaling.
				plot.setStandardAutoscaleY(StandardAutoscale.NONE);
				plot.getDefaultYAxis().setRange(new Range(-1, 1));
				plot.addPlotPart(new PointsPart(plot.getDefaultXAxis(), plot.getDefaultYAxis(),
					new double[] { 0, 37 }, new double[] { -50, 50 }));
				Draw(plot).Dispose();
				// The added points reach x 37 and y ±50. x grows to the rounder 0 to 40, while y
				// keeps -1 to 1.
				Assert.AreEqual(new Range(0, 40), plot.getDefaultXAxis().AxisRange);
				Assert.AreEqual(new Range(-1, 1), plot.getDefaultYAxis().AxisRange);
			}
		}

		[Test]
		public void DraggingARectangleZoomsAndARightClickGoesBack()
		{
			PointsPart part;
			using (PlotControl plot = MakePlot(out part))
			{
				Draw(plot).Dispose();
				ScalarAxis x = plot.getDefaultXAxis(), y = plot.getDefaultYAxis();
				int left = x.AxisToScreen(2), right = x.AxisToScreen(4);
				// Screen y grows downwards, so the top of the drag comes from the larger value 2.
				int top = y.AxisToScreen(2), bottom = y.AxisToScreen(-1);
				PlotContainerHelper helper = plot.getHelper();
				helper.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, left, top, 0), Keys.None);
				helper.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, right, bottom, 0), Keys.None);
				helper.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, right, bottom, 0), Keys.None);

				// The tolerance of 0.05 allows for the pixel rounding of AxisToScreen.
				Assert.AreEqual(2, x.AxisRange.From, 0.05);
				Assert.AreEqual(4, x.AxisRange.To, 0.05);
				Assert.AreEqual(-1, y.AxisRange.From, 0.05);
				Assert.AreEqual(2, y.AxisRange.To, 0.05);
				// a zoomed axis no longer follows the data
				Draw(plot).Dispose();
				Assert.AreEqual(4, x.AxisRange.To, 0.05);

				// A right-button press inside the plot restores the fitted ranges from before the
				// zoom.
				helper.OnMouseDown(new MouseEventArgs(MouseButtons.Right, 1, left + 5, top + 5, 0), Keys.None);
				Assert.AreEqual(new Range(0, 10), x.AxisRange);
				Assert.AreEqual(new Range(-3, 3), y.AxisRange);
			}
		}

		[Test]
		public void ZoomDirectionLimitsTheZoomToOneAxis()
		{
			PointsPart part;
			using (PlotControl plot = MakePlot(out part))
			{
				Draw(plot).Dispose();
				plot.ZoomDirection = ZoomDirection.Horizontal;
				ScalarAxis x = plot.getDefaultXAxis(), y = plot.getDefaultYAxis();
				PlotContainerHelper helper = plot.getHelper();
				// Press and release come with no move between them. The horizontal direction takes
				// x from 5 to 8 and leaves y at -3 to 3.
				helper.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x.AxisToScreen(5), y.AxisToScreen(1), 0), Keys.None);
				helper.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x.AxisToScreen(8), y.AxisToScreen(0), 0), Keys.None);
				Assert.AreEqual(5, x.AxisRange.From, 0.05);
				Assert.AreEqual(new Range(-3, 3), y.AxisRange);
			}
		}
	}
}
