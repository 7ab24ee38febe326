/*
 * Checks plot commands end to end: the state a command reports through updateCommand, the effect
 * of processCommand, and how the chosen mode changes what mouse input does. MakePlot gives a plot
 * whose only part spans x 0 to 10 and y 0 to 3, and draws it once so that axis-to-screen
 * conversions are valid. Drag then feeds a left-button press, move and release to the plot's
 * helper.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
	[TestFixture]
	public class PlotCommandTests
	{
		/// <summary>Points from (0, 0) to (10, 3), drawn as nothing: only their range matters.</summary>
		internal class RangePart : ScalarPlotPart
		{
			internal RangePart(ScalarAxis x, ScalarAxis y) : base(x, y) { }
			public override void draw(HybridGraphics g, Rectangle area) { }
			/// <summary>
			/// Axes are compared by reference: the x axis gets 0 to 10, the y axis 0 to 3, and any
			/// other axis an undefined range.
			/// </summary>
			public override Range getDataRange(Axis axis)
			{
				return axis == xAxis ? new Range(0, 10) : axis == yAxis ? new Range(0, 3) : Range.Undefined;
			}
		}

		internal static PlotControl MakePlot()
		{
			PlotControl plot = new PlotControl();
			plot.Size = new Size(400, 300);
			plot.addPlotPart(new RangePart(plot.getDefaultXAxis(), plot.getDefaultYAxis()));
			// The first draw fits the default axes to the part's range; the tests call
			// AxisToScreen only after this.
			Draw(plot);
			return plot;
		}

		internal static void Draw(PlotControl plot)
		{
			// The bitmap is only a surface to draw on and is discarded; what matters is how
			// drawing updates the axis ranges and screen mapping.
			using (Bitmap bmp = new Bitmap(plot.Width, plot.Height))
			using (Graphics g = Graphics.FromImage(bmp))
				plot.DrawTo(g, new Rectangle(0, 0, bmp.Width, bmp.Height));
		}

		private static void Drag(PlotControl plot, int x0, int y0, int x1, int y1)
		{
			PlotContainerHelper helper = plot.getHelper();
			// This is a full press, move and release sequence with a single move, all with the
			// left button.
			helper.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x0, y0, 0), Keys.None);
			helper.OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x1, y1, 0), Keys.None);
			helper.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0), Keys.None);
		}

		[Test]
		public void AutoscaleXFitsAZoomedAxisToTheDataAgainAndASecondTimeTurnsItOff()
		{
			using (PlotControl plot = MakePlot())
			{
				ScalarAxis x = plot.getDefaultXAxis();
				// In the default mode this drag zooms x to about 2 to 4.
				Drag(plot, x.AxisToScreen(2), 50, x.AxisToScreen(4), 200);
				Assert.AreEqual(4, x.AxisRange.To, 0.05);

				CommandUpdater cu = new CommandUpdater(PlotCommand.AUTOSCALE_X);
				// updateCommand returns true for a command it handles and fills the updater;
				// Checked shows whether x autoscales.
				Assert.IsTrue(plot.updateCommand(PlotCommand.AUTOSCALE_X, cu));
				Assert.IsFalse(cu.Checked, "a zoomed axis does not autoscale");

				// After the command, the next draw refits x to the data range 0 to 10.
				Assert.IsTrue(plot.processCommand(PlotCommand.AUTOSCALE_X, null));
				Draw(plot);
				Assert.AreEqual(new Range(0, 10), x.AxisRange);
				plot.updateCommand(PlotCommand.AUTOSCALE_X, cu);
				Assert.IsTrue(cu.Checked);

				// A second call toggles autoscale off instead of refitting.
				plot.processCommand(PlotCommand.AUTOSCALE_X, null);
				Assert.AreEqual(StandardAutoscale.NONE, x.getStandardAutoScale());
			}
		}

		[Test]
		public void ModeCommandsDecideWhetherADragZooms()
		{
			using (PlotControl plot = MakePlot())
			{
				ScalarAxis x = plot.getDefaultXAxis();
				Assert.IsTrue(plot.processCommand(PlotCommand.SELECTION_MODE, null));
				// In the selection mode, the same drag that zooms in the other test leaves x at 0
				// to 10.
				Drag(plot, x.AxisToScreen(2), 50, x.AxisToScreen(4), 200);
				Assert.AreEqual(new Range(0, 10), x.AxisRange, "no zoom in the selection mode");

				plot.processCommand(PlotCommand.ZOOM_MODE, null);
				CommandUpdater cu = new CommandUpdater(PlotCommand.ZOOM_MODE);
				plot.updateCommand(PlotCommand.ZOOM_MODE, cu);
				Assert.IsTrue(cu.Checked);
				Drag(plot, x.AxisToScreen(2), 50, x.AxisToScreen(4), 200);
				Assert.AreEqual(2, x.AxisRange.From, 0.05);
				Assert.AreEqual(4, x.AxisRange.To, 0.05);
			}
		}
		[Test]
		public void TheDataReaderCommandReadsTheCurveUnderTheMouse()
		{
			using (PlotControl plot = MakePlot())
			{
				ScalarAxis x = plot.getDefaultXAxis(), y = plot.getDefaultYAxis();
				LinePlotDataArray line = new LinePlotDataArray();
				line.SetLine(0, 0, 10, 3);
				XYCurve curve = new XYCurve(x, y, line);
				curve.setName("line");
				plot.addPlotPart(curve);
				Draw(plot);
				Assert.IsTrue(plot.processCommand(PlotCommand.DATA_READER, null));
				// The data reader mode is found by type among the helper's interactors; the test
				// fails if no DataReaderInteractor is present.
				DataReaderInteractor reader = Array.Find(plot.getHelper().getInteractors(),
					delegate(IPlotInteractor i) { return i is DataReaderInteractor; }) as DataReaderInteractor;
				Assert.IsNotNull(reader, "the data reader mode reads data");

				// The point (5, 1.5) lies on the line from (0, 0) to (10, 3). The expected reading
				// uses the axis values of the rounded pixel, not 5 and 1.5, and is formatted with
				// the curve's name and six significant digits.
				int px = x.AxisToScreen(5), py = y.AxisToScreen(1.5);
				plot.getHelper().OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, px, py, 0), Keys.None);
				Assert.AreEqual(string.Format("line: x = {0:G6}, y = {1:G6}", x.ScreenToAxis(px), y.ScreenToAxis(py)), reader.Reading);
				// At y 0.2 the mouse is well below the line at x 5, so no reading is given.
				plot.getHelper().OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, px, y.AxisToScreen(0.2), 0), Keys.None);
				Assert.IsNull(reader.Reading, "away from the curve");
			}
		}
	}
}
