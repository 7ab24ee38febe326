/*
 * Checks how curves and other plot parts draw and report data ranges, by rendering a 400 by 300
 * plot into a bitmap and looking for coloured pixels near data points. PointsArray feeds x, y and
 * a joined flag per point, and Identity gives y = x on an interval. AddCurve attaches a curve with
 * a red 2-pixel pen to the default axes. ColorNear maps a data point to the screen and searches a
 * 5 by 5 pixel square around it. The tests cover breaks in a curve, symbols without lines,
 * following data changes, autoscale limits, sampled functions, distance to a curve, filled areas,
 * event lines and time origins.
 */
using System;
using System.Drawing;

using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
	[TestFixture]
	public class PlotCurveTests
	{
		/// <summary>Points with their join flags (joined to the point before).</summary>
		private class PointsArray : PlotDataArray
		{
			/// <summary>
			/// These are parallel arrays: X, Y and Joined must have the same length, and getNumData
			/// uses the length of X.
			/// </summary>
			internal double[] X, Y;
			internal bool[] Joined;

			public override int getNumData() { return X.Length; }

			/// <summary>
			/// Writes x into entry 0 and y into entry 1, matching the order returned by
			/// getDataTypes. It returns whether the point is joined to the one before it.
			/// </summary>
			public override bool getDataAt(int pos, PlotData plotData)
			{
				plotData.entries[0].val = X[pos];
				plotData.entries[1].val = Y[pos];
				return Joined[pos];
			}

			public override PlotDataType[] getDataTypes() { return new[] { PlotDataType.X, PlotDataType.Y }; }
		}

		private class Identity : SimpleFunction.Interval
		{
			public Identity(double min, double max) : base(min, true, max, true) { }
			public override double evaluate(double x) { return x; }
		}

		private static PlotControl MakePlot()
		{
			PlotControl plot = new PlotControl();
			plot.Size = new Size(400, 300);
			return plot;
		}

		private static XYCurve AddCurve(PlotControl plot, PlotDataArray data)
		{
			XYCurve curve = new XYCurve(plot.getDefaultXAxis(), plot.getDefaultYAxis(), data);
			curve.curveAppearance.curvePen = new PenDescr(Color.Red, 2, GraphicsUnit.Pixel);
			plot.addPlotPart(curve);
			return curve;
		}

		private static Bitmap Draw(PlotControl plot)
		{
			Bitmap bmp = new Bitmap(plot.Width, plot.Height);
			using (Graphics g = Graphics.FromImage(bmp))
				plot.DrawTo(g, new Rectangle(0, 0, bmp.Width, bmp.Height));
			return bmp;
		}

		/// <summary>Whether a pixel near the data point (x, y) has the colour.</summary>
		private static bool ColorNear(Bitmap bmp, PlotControl plot, double x, double y, Color color)
		{
			// The data point is mapped with the default axes as they stand now. This matches the
			// bitmap as long as nothing has changed since it was drawn.
			int px = plot.getDefaultXAxis().AxisToScreen(x), py = plot.getDefaultYAxis().AxisToScreen(y);
			for (int dy = -2; dy <= 2; dy++)
				for (int dx = -2; dx <= 2; dx++)
					if (bmp.GetPixel(px + dx, py + dy).ToArgb() == color.ToArgb())
						return true;
			return false;
		}

		[Test]
		public void CurveDrawsItsJoinedPointsThroughTheAxesAndBreaksAtGaps()
		{
			// Points 2 and 4 are not joined to the point before them, so the curve is drawn as two
			// segments: (0,0) to (4,8) and (6,0) to (10,8).
			PointsArray data = new PointsArray
			{
				X = new double[] { 0, 4, 6, 10 },
				Y = new double[] { 0, 8, 0, 8 },
				Joined = new[] { false, true, false, true },
			};
			using (PlotControl plot = MakePlot())
			{
				AddCurve(plot, data);
				using (Bitmap bmp = Draw(plot))
				{
					Assert.AreEqual(new Range(0, 10), plot.getDefaultXAxis().AxisRange);
					Assert.IsTrue(ColorNear(bmp, plot, 2, 4, Color.Red), "segment (0,0)-(4,8)");
					Assert.IsTrue(ColorNear(bmp, plot, 8, 4, Color.Red), "segment (6,0)-(10,8)");
					// (5, 4) is the middle of the unjoined step from (4, 8) to (6, 0), so no red
					// may appear there.
					Assert.IsFalse(ColorNear(bmp, plot, 5, 4, Color.Red), "no line across the gap from (4,8) to (6,0)");
				}
			}
		}

		[Test]
		public void UnjoinedCurveDrawsOnlyItsSymbols()
		{
			LinePlotDataArray line = new LinePlotDataArray();
			line.SetLine(0, 0, 10, 10);
			using (PlotControl plot = MakePlot())
			{
				XYCurve curve = AddCurve(plot, line);
				// No connecting lines are drawn, only blue square symbols at the data points. So
				// the end point (10, 10) shows blue, and the middle of the line shows neither
				// colour.
				curve.curveAppearance.dataConnect = DataConnect.None;
				curve.curveAppearance.symbol = new DataSymbol(SymbolType.Square, new Size(6, 6),
					new PenDescr(Color.Blue, 1, GraphicsUnit.Pixel), Color.Blue);
				using (Bitmap bmp = Draw(plot))
				{
					Assert.IsTrue(ColorNear(bmp, plot, 10, 10, Color.Blue));
					Assert.IsFalse(ColorNear(bmp, plot, 5, 5, Color.Red));
					Assert.IsFalse(ColorNear(bmp, plot, 5, 5, Color.Blue));
				}
			}
		}

		[Test]
		public void DataChangesRescaleAndRedrawTheCurveUntilItIsDisposed()
		{
			LinePlotDataArray line = new LinePlotDataArray();
			line.SetLine(0, 0, 10, 10);
			using (PlotControl plot = MakePlot())
			{
				XYCurve curve = AddCurve(plot, line);
				Draw(plot).Dispose();
				// After drawing, the curve has activated its data source.
				Assert.IsTrue(line.Active, "a curve keeps its data active");
				int changes = 0;
				plot.getPlot().Changed += delegate { changes++; };

				// Changing the line raises the plot's Changed event. The next draw refits x to 0
				// to 40 and puts the curve through its midpoint (20, -10).
				line.SetLine(0, 0, 40, -20);
				Assert.That(changes, Is.GreaterThan(0));
				using (Bitmap bmp = Draw(plot))
				{
					Assert.AreEqual(new Range(0, 40), plot.getDefaultXAxis().AxisRange);
					Assert.IsTrue(ColorNear(bmp, plot, 20, -10, Color.Red));
				}

				// Disposing the curve deactivates the data, and later changes no longer reach the
				// plot.
				curve.Dispose();
				Assert.IsFalse(line.Active);
				changes = 0;
				line.SetLine(0, 0, 1, 1);
				Assert.AreEqual(0, changes, "a disposed curve no longer follows its data");
			}
		}

		[Test]
		public void AutoscaleKeepsTheLastXLengthAndAMinimalYLength()
		{
			PointsArray data = new PointsArray
			{
				X = new double[] { 0, 50, 100 },
				Y = new double[] { 9, 5, 5.1 },
				Joined = new[] { false, true, true },
			};
			using (PlotControl plot = MakePlot())
			{
				XYCurve curve = AddCurve(plot, data);
				// At most 60 units of x are kept, aligned to the right end of the data: 100 - 60 =
				// 40 gives the range 40 to 100.
				curve.MaxRangeLengthX = 60;
				curve.AutoscaleAlignmentX = AutoScaleAlignment.Right;
				curve.MinRangeLengthY = 2;

				Assert.AreEqual(new Range(40, 100), curve.getDataRange(plot.getDefaultXAxis()));
				// Only the points at x 50 and 100 fall in that range, with y 5 and 5.1; the point
				// at x 0 with y 9 is left out. Their span of 0.1 is widened to the minimal length
				// of 2 about the middle 5.05, giving 4.05 to 6.05.
				Range y = curve.getDataRange(plot.getDefaultYAxis());
				Assert.AreEqual(4.05, y.Min, 1e-9, "only the points in the kept x range, widened about their middle");
				Assert.AreEqual(6.05, y.Max, 1e-9);

				// With automatic bounds off, the curve reports no valid range.
				curve.EnabledAutoBounds = false;
				Assert.IsFalse(curve.getDataRange(plot.getDefaultXAxis()).IsValid);
			}
		}

		[Test]
		public void FunctionCurveIsSampledAcrossTheXAxis()
		{
			SimpleFunction function = new SimpleFunction(new SimpleFunction.Interval[] { new Identity(2, 8) });
			using (PlotControl plot = MakePlot())
			{
				// Both axes are fixed at 0 to 10, so the function is drawn against that whole x
				// axis rather than only its own interval.
				plot.setStandardAutoscaleX(StandardAutoscale.NONE);
				plot.setStandardAutoscaleY(StandardAutoscale.NONE);
				plot.getDefaultXAxis().setRange(new Range(0, 10));
				plot.getDefaultYAxis().setRange(new Range(0, 10));
				XYCurve curve = new XYCurve(plot.getDefaultXAxis(), plot.getDefaultYAxis(), function);
				curve.curveAppearance.curvePen = new PenDescr(Color.Red, 2, GraphicsUnit.Pixel);
				plot.addPlotPart(curve);
				using (Bitmap bmp = Draw(plot))
				{
					// Inside its interval the curve follows y = x through (5, 5). At (1, 1),
					// outside the interval from 2 to 8, nothing is drawn.
					Assert.IsTrue(ColorNear(bmp, plot, 5, 5, Color.Red));
					Assert.IsFalse(ColorNear(bmp, plot, 1, 1, Color.Red), "undefined outside its interval");
				}
				// The x data range is the function's interval, not the axis range.
				Assert.AreEqual(new Range(2, 8), curve.getDataRange(plot.getDefaultXAxis()));
			}
		}

		[Test]
		public void DistanceFromPointIsMeasuredToTheLines()
		{
			LinePlotDataArray line = new LinePlotDataArray();
			line.SetLine(0, 0, 10, 0);
			using (PlotControl plot = MakePlot())
			{
				XYCurve curve = AddCurve(plot, line);
				plot.setStandardAutoscaleY(StandardAutoscale.NONE);
				plot.getDefaultYAxis().setRange(new Range(-1, 1));
				Draw(plot).Dispose();
				ScalarAxis x = plot.getDefaultXAxis(), y = plot.getDefaultYAxis();
				// The point is 7 pixels above the horizontal line at x 5. The distance is measured
				// in screen pixels, so about 7 comes back.
				PointF above = new PointF(x.AxisToScreen(5), y.AxisToScreen(0) - 7);
				Assert.AreEqual(7, curve.distanceFromPoint(above), 0.5);
			}
		}

		[Test]
		public void AreaIsFilledBetweenItsCurveAndTheBaseInTheColourOfItsSide()
		{
			using (PlotControl plot = MakePlot())
			{
				plot.setStandardAutoscaleY(StandardAutoscale.NONE);
				plot.getDefaultYAxis().setRange(new Range(-10, 10));
				AreaPlotPart area = new AreaPlotPart(plot.getDefaultXAxis(), plot.getDefaultYAxis());
				area.setAreaRange(0, 10);
				// The line rises from -5 to 5 and crosses zero at x 5. With TwoComponentPositive,
				// the fill above the base is green and the fill below is blue.
				area.SetLine(0, -5, 10, 5, CurveType.TwoComponentPositive);
				area.PositiveColor = Color.Green;
				area.NegativeColor = Color.Blue;
				plot.addPlotPart(area);
				using (Bitmap bmp = Draw(plot))
				{
					Assert.AreEqual(new Range(0, 10), plot.getDefaultXAxis().AxisRange);
					// At x 8 the curve is at 3, so y 1.5 lies between base and curve and is green.
					// At x 2 the curve is at -3, so y -1.5 is blue. At x 8, y -1.5 is on the empty
					// side.
					Assert.IsTrue(ColorNear(bmp, plot, 8, 1.5, Color.Green), "above the base");
					Assert.IsTrue(ColorNear(bmp, plot, 2, -1.5, Color.Blue), "below the base");
					Assert.IsFalse(ColorNear(bmp, plot, 8, -1.5, Color.Green) || ColorNear(bmp, plot, 8, -1.5, Color.Blue),
						"nothing between the curve and the base on the other side");
				}
				// The y data range is the line's own span of -5 to 5, within the fixed axis range
				// of -10 to 10.
				Assert.AreEqual(new Range(-5, 5), area.getDataRange(plot.getDefaultYAxis()));
			}
		}

		[Test]
		public void EventsAreLinesAcrossThePlotAtTheirCoordinate()
		{
			PointsArray events = new PointsArray
			{
				X = new double[] { 3, 7 }, Y = new double[] { 0, 0 }, Joined = new[] { false, false },
			};
			using (PlotControl plot = MakePlot())
			{
				plot.setStandardAutoscaleX(StandardAutoscale.NONE);
				plot.getDefaultXAxis().setRange(new Range(0, 10));
				AddCurve(plot, new LinePlotDataArray());
				EventPlotPart part = new EventPlotPart(plot.getDefaultXAxis(), AxisType.X, events);
				part.setEventLinePenColor(Color.Magenta);
				plot.addPlotPart(part);
				using (Bitmap bmp = Draw(plot))
				{
					Rectangle area = plot.getPlot().PlotPartArea;
					int x = plot.getDefaultXAxis().AxisToScreen(7);
					// A third of the way down the plot area, the pixel at x 7 lies on an event
					// line, and the pixel at x 5, between the events, does not.
					Assert.AreEqual(Color.Magenta.ToArgb(), bmp.GetPixel(x, area.Top + area.Height / 3).ToArgb());
					Assert.AreNotEqual(Color.Magenta.ToArgb(), bmp.GetPixel(plot.getDefaultXAxis().AxisToScreen(5), area.Top + area.Height / 3).ToArgb());
				}
				// The event part's x range spans its events, 3 to 7.
				Assert.AreEqual(new Range(3, 7), part.getDataRange(plot.getDefaultXAxis()));
			}
		}

		/// <summary>Times on x, shown relative to the origin when it is subtracted.</summary>
		private class TimesArray : RelativeCoordPlotDataArray
		{
			internal TimesArray() : base(null) { }
			public override int getNumData() { return 0; }
			public override bool getDataAt(int pos, PlotData plotData) { return false; }
			public override PlotDataType[] getDataTypes() { return new[] { PlotDataType.X, PlotDataType.Y }; }
			/// <summary>
			/// Only x is treated as a time axis by this data.
			/// </summary>
			protected override bool IsAxisTimeAxis(AxisType axisType) { return axisType == AxisType.X; }
		}

		[Test]
		public void CurveCountsTimesFromItsDataOriginOnlyWhereTheDataSubtractsIt()
		{
			TimesArray data = new TimesArray();
			using (PlotControl plot = MakePlot())
			{
				XYCurve curve = AddCurve(plot, data);
				// Setting the origin alone is not enough: GetTimeOrigin stays invalid until the
				// data subtracts it.
				data.TimeOriginX = 1000;
				Assert.IsFalse(curve.GetTimeOrigin(AxisType.X).Valid, "absolute times while the origin is not subtracted");

				data.setSubtractTimeOriginX(true);
				Assert.AreEqual(new AbsTime(1000), curve.GetTimeOrigin(AxisType.X));
				// Y is not a time axis for this data, so it has no origin even while x has one.
				Assert.IsFalse(curve.GetTimeOrigin(AxisType.Y).Valid, "y is not this data's time axis");
			}
		}
	}
}
