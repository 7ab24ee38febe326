/*
 * Interactor that keeps a choosing flag and the last coordinate: a press starts choosing and
 * captures the mouse, each move converts the pointer to axis units, and the release frees capture
 * and reports the final value. Every update asks the container to redraw, and Paint draws a grey
 * line across the plot part area while choosing is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Lets the user pick a coordinate along an axis: while the left button is held over the
	/// plot part area ChoosingCoordinate follows the mouse; on release CoordinateChosen reports
	/// the coordinate. Escape (or the right button) raises Cancelled.
	/// </summary>
	public class AxisCoordinateChooser : PlotInteractorAdapter
	{
		private readonly IPlotContainer container;
		private readonly ScalarAxis axis;
		private bool choosing;
		private double coordinate;

		public event AxisCoordinateEventHandler ChoosingCoordinate;
		public event AxisCoordinateEventHandler CoordinateChosen;
		public event EventHandler Cancelled;

		public AxisCoordinateChooser(IPlotContainer container, ScalarAxis axis)
		{
			this.container = container;
			this.axis = axis;
		}

		/// <summary>
		/// An X axis is read from horizontal screen position, so its line is vertical; every other
		/// axis type is treated like a Y axis.
		/// </summary>
		private bool vertical { get { return axis.AxisType == AxisType.X; } }

		private void follow(MouseEventArgs e, AxisCoordinateEventHandler handler)
		{
			// The coordinate is stored and a redraw requested before the handler is raised.
			coordinate = axis.ScreenToAxis(vertical ? e.X : e.Y);
			container.Redraw();
			if (handler != null)
				handler(this, new AxisCoordinateEventArgs(axis, coordinate));
		}

		public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			// An earlier interactor already took the event, so this one stays out.
			if (handled)
				return handled;
			if (e.Button == MouseButtons.Right)
			{
				cancel();
				return true;
			}
			// Only a left press inside the plot part area starts choosing; anything else is passed
			// on unchanged.
			if (e.Button != MouseButtons.Left || !container.getPlot().PlotPartArea.Contains(e.X, e.Y))
				return handled;
			choosing = true;
			// Capture keeps moves and the release coming here even if the pointer leaves the area.
			container.setCapture(true);
			follow(e, ChoosingCoordinate);
			return true;
		}

		public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (!choosing)
				return handled;
			follow(e, ChoosingCoordinate);
			return true;
		}

		public override bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (!choosing)
				return handled;
			// Clearing choosing first stops Paint drawing the line; the final value goes to
			// CoordinateChosen, not ChoosingCoordinate.
			choosing = false;
			container.setCapture(false);
			follow(e, CoordinateChosen);
			return true;
		}

		public override bool keyDown(KeyEventArgs ke)
		{
			if (ke.KeyCode != Keys.Escape)
				return false;
			cancel();
			return true;
		}

		private void cancel()
		{
			// Capture is released only if it was taken, but Cancelled is raised even when idle,
			// for example Escape pressed before any press.
			if (choosing)
				container.setCapture(false);
			choosing = false;
			container.Redraw();
			if (Cancelled != null)
				Cancelled(this, EventArgs.Empty);
		}

		public override Cursor getCursor(int x, int y)
		{
			return container.getPlot().PlotPartArea.Contains(x, y) ? Cursors.Cross : null;
		}

		/// <summary>While choosing, a line at the coordinate.</summary>
		public override void Paint(HybridGraphics g, RectangleF paintRect)
		{
			if (!choosing)
				return;
			Rectangle area = container.getPlot().PlotPartArea;
			float p = (float) axis.AxisToScreenDouble(coordinate);
			using (Pen pen = new Pen(Color.Gray))
			{
				if (vertical)
					g.Graphics.DrawLine(pen, p, area.Top, p, area.Bottom);
				else
					g.Graphics.DrawLine(pen, area.Left, p, area.Right, p);
			}
		}
	}
}
