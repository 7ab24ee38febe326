/*
 * Drives plot interaction modes through simulated left-button mouse events on a drawn 400 by 300
 * plot whose default X axis spans 0 to 10. Each test installs one interactor or mode, then
 * presses, moves and releases at screen positions from AxisToScreen. It checks the events the
 * interactor raises, that the axis range was left alone or changed as expected, and what the
 * container holds afterwards. Assertions on axis values allow small tolerances because positions
 * round to whole pixels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
	[TestFixture]
	public class PlotModeTests
	{
		/// <summary>A plot control whose mouse handlers a test calls as the window would.</summary>
		private class MousePlot : PlotControl
		{
			/// <summary>
			/// Press and release report one click and a move reports none; all use the left button.
			/// </summary>
			internal void Press(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
			internal void Move(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0)); }
			internal void Release(int x, int y) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
		}

		/// <summary>
		/// The plot is drawn before use so that its axes have a screen mapping and AxisToScreen and
		/// the plot-part area give real positions.
		/// </summary>
		private static MousePlot MakePlot()
		{
			MousePlot plot = new MousePlot();
			plot.Size = new Size(400, 300);
			plot.addPlotPart(new PlotCommandTests.RangePart(plot.getDefaultXAxis(), plot.getDefaultYAxis()));
			PlotCommandTests.Draw(plot);
			return plot;
		}

		[Test]
		public void IntervalSelectModeReportsTheDraggedIntervalInsteadOfZooming()
		{
			using (MousePlot plot = MakePlot())
			{
				ScalarAxis x = plot.getDefaultXAxis();
				AxisIntervalChooser chooser = new AxisIntervalChooser(plot.getPlotContainer(), x);
				Range chosen = Range.Undefined;
				// chosen stays Range.Undefined unless IntervalChosen is raised.
				chooser.IntervalChosen += delegate(object s, AxisIntervalEventArgs e) { chosen = e.range; };
				IntervalSelectMode mode = new IntervalSelectMode(plot.getPlotContainer(), chooser);
				// Entering the mode sends the drag to the chooser, so the axis must not zoom.
				plot.getPlotContainer().enterMode(mode);

				// dragged from right to left: the interval still runs from low to high
				plot.Press(x.AxisToScreen(7), 100);
				plot.Move(x.AxisToScreen(5), 120);
				plot.Release(x.AxisToScreen(3), 120);
				// The tolerance of 0.05 covers rounding an axis value to a pixel and back.
				Assert.AreEqual(3, chosen.From, 0.05);
				Assert.AreEqual(7, chosen.To, 0.05);
				Assert.AreEqual(new Range(0, 10), x.AxisRange, "the drag did not zoom");

				plot.getPlotContainer().leaveMode();
				// Leaving the mode must take the chooser out of the helper's interactors.
				CollectionAssert.DoesNotContain(plot.getHelper().getInteractors(), chooser);
			}
		}

		[Test]
		public void DraggingAnEventLineReportsItsIndexAndNewPosition()
		{
			using (MousePlot plot = MakePlot())
			{
				ScalarAxis x = plot.getDefaultXAxis();
				LinePlotDataArray events = new LinePlotDataArray();
				// Two event lines at x = 3 and x = 7; the one at 7 is index 1.
				events.SetLine(3, 0, 7, 0);
				EventPlotPart part = new EventPlotPart(x, AxisType.X, events);
				plot.addPlotPart(part);
				EventMover mover = new EventMover(plot.getPlotContainer(), part);
				plot.AddInteractor(mover, true);
				int moving = 0;
				EventMoveEventArgs moved = null;
				mover.EventMoving += delegate(object s, EventMoveEventArgs e) { moving++; };
				mover.EventMove += delegate(object s, EventMoveEventArgs e) { moved = e; };

				// the hand cursor over a line comes from the mover's resources
				Assert.IsNotNull(mover.getCursor(x.AxisToScreen(7), 100));
				Assert.IsNull(mover.getCursor(x.AxisToScreen(5), 100));

				// The press lands one pixel right of the line at 7, close enough to grab it. The
				// single move raises EventMoving once, and the release raises EventMove with the
				// final position 9.
				plot.Press(x.AxisToScreen(7) + 1, 100);
				plot.Move(x.AxisToScreen(8), 100);
				plot.Release(x.AxisToScreen(9), 100);
				Assert.AreEqual(1, moving);
				Assert.IsNotNull(moved);
				Assert.AreEqual(1, moved.eventIndex);
				Assert.AreEqual(9, moved.pos, 0.05);
				Assert.AreEqual(new Range(0, 10), x.AxisRange, "the drag did not zoom");
			}
		}

		[Test]
		public void DraggingInTheXTickBandOfAScrolledPlotMovesTheNearerEndOnly()
		{
			using (MousePlot plot = MakePlot())
			{
				ScalarAxis x = plot.getDefaultXAxis();
				SingleEndScaleChangeEventArgs change = null;
				plot.SingleEndScaleChange += delegate(object s, SingleEndScaleChangeEventArgs e) { change = e; };
				// Five pixels below the plot-part area lies the X tick band.
				int band = plot.getPlot().PlotPartArea.Bottom + 5;
				// Without a horizontal scroller this drag must raise no single-end change.
				plot.Press(x.AxisToScreen(2), band);
				plot.Release(x.AxisToScreen(4), band);
				Assert.IsNull(change, "without a scroller the range stays");
				plot.HasHorizontalScroller = true;

				// the value 2 is dragged to where 4 was: the lower end moves, 10 stays
				plot.Press(x.AxisToScreen(2), band);
				plot.Release(x.AxisToScreen(4), band);
				Assert.IsNotNull(change);
				// With 10 fixed, the new lower end f must put 2 where 4 was, 40% along the axis:
				// (2 - f) / (10 - f) = 0.4, so f = -10/3 = -20/6, about -3.33.
				Assert.AreEqual(ScaleEnd.Lower, change.ScaleEnd);
				Assert.AreEqual(10, x.AxisRange.To, 1e-9);
				Assert.AreEqual(-20.0 / 6, x.AxisRange.From, 0.1);
				Assert.AreEqual(StandardAutoscale.NONE, x.getStandardAutoScale(), "no handler settled the autoscale");
			}
		}

		[Test]
		public void AKeptPosterityCurveOutlivesOneEradication()
		{
			// Only a container's interaction manager is needed; the control is neither shown nor
			// drawn.
			IPlotInteractionManager manager = new PlotControl().getPlotContainer().PlotInteractorManager;
			XYCurve curve = null;
			manager.SaveCurveForPosterity(delegate { return curve; });
			// Keeping the saved curve lets it survive the next eradication only. The second
			// eradication removes it, after which no curve can be created.
			manager.KeepPosterityCurve();
			manager.EradicatePosterityCurve();
			Assert.IsTrue(manager.HasPosteriorCurve);
			manager.EradicatePosterityCurve();
			Assert.IsFalse(manager.HasPosteriorCurve);
			Assert.IsNull(manager.CreatePosteriorCurve());
		}
		[Test]
		public void ASelectorClickSelectsThePartUnderTheMouseAndReportsIt()
		{
			using (MousePlot plot = MakePlot())
			{
				ScalarAxis x = plot.getDefaultXAxis();
				LinePlotDataArray events = new LinePlotDataArray();
				events.SetLine(3, 0, 7, 0);
				EventPlotPart part = new EventPlotPart(x, AxisType.X, events);
				plot.addPlotPart(part);
				PlotPartSelector selector = new PlotPartSelector(plot.getPlotContainer());
				PlotPart[] hovered = null, selected = null;
				selector.PlotPartsHovered += delegate(object s, PlotPartsEventArgs e) { hovered = e.PlotParts; };
				selector.PlotPartsSelected += delegate(object s, PlotPartsEventArgs e) { selected = e.PlotParts; };
				// SetInteractors makes the selector the plot's interactor.
				plot.SetInteractors(selector);

				// Two pixels right of the line at 3 is close enough for the hover to report the
				// part.
				plot.Move(x.AxisToScreen(3) + 2, 100);
				CollectionAssert.AreEqual(new PlotPart[] { part }, hovered);
				plot.Press(x.AxisToScreen(5), 100);
				// A press at 5 falls between both lines, so no selection is reported and selected
				// stays null.
				Assert.IsNull(selected, "nothing under the mouse");
				plot.Press(x.AxisToScreen(7) - 2, 100);
				CollectionAssert.AreEqual(new PlotPart[] { part }, selected);
				CollectionAssert.AreEqual(new PlotPart[] { part }, plot.getSelectedPlotParts());
			}
		}

		[Test]
		public void DrawnTickTextsNameTheirAxisAndLieAtTheirTick()
		{
			using (MousePlot plot = MakePlot())
			{
				ScalarAxis x = plot.getDefaultXAxis();
				int found = 0;
				// Only texts whose id is a tick text of the X axis count; other drawn texts are
				// skipped.
				foreach (DrawnPlotText text in plot.getPlot().getDrawnPlotTexts())
				{
					TickTextObjectId id = text.getPlotTextObjectId() as TickTextObjectId;
					if (id == null || id.getAxis() != x)
						continue;
					found++;
					float middle = text.Rectangle.Left + text.Rectangle.Width / 2;
					// A tick text is centred on its tick: the middle of its rectangle lies within
					// 1.5 pixels of the screen position of the value it shows. It also sits below
					// the plot-part area.
					Assert.AreEqual(x.AxisToScreen(double.Parse(text.Text)), middle, 1.5);
					Assert.That(text.Rectangle.Top, Is.GreaterThan(plot.getPlot().PlotPartArea.Bottom));
				}
				// Requiring more than two matches makes the loop check several ticks rather than
				// pass on none.
				Assert.That(found, Is.GreaterThan(2));
			}
		}
	}
}
