using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Zooms with the left mouse button: the rectangle dragged over the plot part area becomes
	/// the axes' ranges (only x or only y by ZoomDirection); the ranges before are saved, so a
	/// right click goes back one zoom.
	/// </summary>
	public class ZoomInteractor : PlotInteractorAdapter
	{
		private readonly IPlotContainer container;
		private ZoomDirection zoomDirection = ZoomDirection.Both;
		private Point start;
		private Point current;
		private bool dragging;

		public ZoomInteractor(IPlotContainer container)
		{
			this.container = container;
		}

		public ZoomDirection ZoomDirection
		{
			get { return zoomDirection; }
			set { zoomDirection = value; }
		}

		public Color ZoomRectColor = Color.Gray;

		/// <summary>Raised after a zoom or an undo of one.</summary>
		public event EventHandler Zoomed;

		public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (handled || zoomDirection == ZoomDirection.None)
				return handled;
			Rectangle area = container.getPlot().PlotPartArea;
			if (e.Button == MouseButtons.Left && area.Contains(e.X, e.Y))
			{
				start = current = new Point(e.X, e.Y);
				dragging = true;
				container.setCapture(true);
				return true;
			}
			if (e.Button == MouseButtons.Right && area.Contains(e.X, e.Y) && container is PlotControl)
			{
				if (((PlotControl)container).UndoZoom() && Zoomed != null)
					Zoomed(this, EventArgs.Empty);
				return true;
			}
			return handled;
		}

		public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (!dragging)
				return handled;
			current = new Point(e.X, e.Y);
			container.Redraw();
			return true;
		}

		public override bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (!dragging)
				return handled;
			dragging = false;
			container.setCapture(false);
			current = new Point(e.X, e.Y);
			Rectangle rect = ZoomRectangle;
			if (rect.Width >= 3 || rect.Height >= 3)
			{
				container.saveZoomState(0, false);
				container.getPlot().zoom(rect, zoomDirection);
				if (Zoomed != null)
					Zoomed(this, EventArgs.Empty);
			}
			container.Redraw();
			return true;
		}

		/// <summary>The dragged rectangle, spread over the whole area in a direction not zoomed.</summary>
		public Rectangle ZoomRectangle
		{
			get
			{
				Rectangle area = container.getPlot().PlotPartArea;
				int left = Math.Min(start.X, current.X), right = Math.Max(start.X, current.X);
				int top = Math.Min(start.Y, current.Y), bottom = Math.Max(start.Y, current.Y);
				if (zoomDirection == ZoomDirection.Vertical)
				{
					left = area.Left; right = area.Right;
				}
				if (zoomDirection == ZoomDirection.Horizontal)
				{
					top = area.Top; bottom = area.Bottom;
				}
				return Rectangle.FromLTRB(left, top, right, bottom);
			}
		}

		public override Cursor getCursor(int x, int y)
		{
			return container.getPlot().PlotPartArea.Contains(x, y) ? Cursors.Cross : null;
		}

		public override void Paint(HybridGraphics g, RectangleF paintRect)
		{
			if (!dragging)
				return;
			using (Pen pen = new Pen(ZoomRectColor))
			{
				pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
				g.Graphics.DrawRectangle(pen, ZoomRectangle);
			}
		}
	}
}
