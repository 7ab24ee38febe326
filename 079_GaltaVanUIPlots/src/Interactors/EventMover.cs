using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Drags the event lines of event plot parts along their axis with the left mouse button:
	/// EventMoving reports each new position while dragging, EventMove the position where the line
	/// is dropped. The mover leaves the data as it is: its listeners store the new position. It
	/// takes the events of one part (SingleEventPlotPart) or, without one, of every event part of
	/// the plot. With autoscroll, dragging beyond the plot part area scrolls the axis.
	/// </summary>
	public class EventMover : PlotInteractorAdapter
	{
		private static Cursor handCursor;
		private static Cursor closedHandCursor;

		private readonly IPlotContainer container;
		private EventPlotPart singleEventPlotPart;
		private bool autoscroll = true;
		private EventPlotPart draggedPart;
		private int draggedIndex = -1;
		private double draggedPos;

		public event EventMoveEventHandler EventMove;
		public event EventMoveEventHandler EventMoving;

		public EventMover(IPlotContainer container) : this(container, null)
		{
		}

		public EventMover(IPlotContainer container, EventPlotPart eventPlotPart)
		{
			this.container = container;
			singleEventPlotPart = eventPlotPart;
		}

		/// <summary>The only part whose events are moved; null: every event part of the plot.</summary>
		public EventPlotPart SingleEventPlotPart
		{
			get { return singleEventPlotPart; }
			set { singleEventPlotPart = value; }
		}

		public void setAutoscroll(bool autoscroll) { this.autoscroll = autoscroll; }

		/// <summary>The event part and index whose line lies within the hit distance of (x, y).</summary>
		private EventPlotPart hit(int x, int y, out int index)
		{
			index = -1;
			Plot plot = container.getPlot();
			if (!plot.PlotPartArea.Contains(x, y))
				return null;
			EventPlotPart best = null;
			float bestDistance = plot.MaxHitDistance;
			PlotPart[] parts = singleEventPlotPart != null ? new PlotPart[] { singleEventPlotPart } : plot.getPlotParts();
			foreach (PlotPart part in parts)
			{
				EventPlotPart eventPart = part as EventPlotPart;
				if (eventPart == null || !eventPart.Visible)
					continue;
				float distance;
				int i = eventPart.nearestEvent(new PointF(x, y), out distance);
				if (i >= 0 && distance <= bestDistance)
				{
					best = eventPart;
					bestDistance = distance;
					index = i;
				}
			}
			return best;
		}

		private bool vertical { get { return draggedPart.getAxisType() == AxisType.X; } }

		public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (handled || e.Button != MouseButtons.Left)
				return handled;
			int index;
			EventPlotPart part = hit(e.X, e.Y, out index);
			if (part == null)
				return handled;
			draggedPart = part;
			draggedIndex = index;
			draggedPos = part.getAxis().ScreenToAxis(vertical ? e.X : e.Y);
			container.setCapture(true);
			return true;
		}

		public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (draggedPart == null)
				return handled;
			if (autoscroll)
			{
				Rectangle area = container.getPlot().PlotPartArea;
				if (vertical && (e.X < area.Left || e.X > area.Right))
					container.ContinuousScroll(e.X < area.Left ? e.X - area.Left : e.X - area.Right, 0);
				else if (!vertical && (e.Y < area.Top || e.Y > area.Bottom))
					container.ContinuousScroll(0, e.Y < area.Top ? e.Y - area.Top : e.Y - area.Bottom);
			}
			draggedPos = draggedPart.getAxis().ScreenToAxis(vertical ? e.X : e.Y);
			if (EventMoving != null)
			{
				EventMoveEventArgs args = new EventMoveEventArgs(draggedPart, draggedIndex, draggedPos);
				EventMoving(this, args);
				draggedPos = args.pos;
			}
			container.Redraw();
			return true;
		}

		public override bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (draggedPart == null)
				return handled;
			EventPlotPart part = draggedPart;
			draggedPos = part.getAxis().ScreenToAxis(part.getAxisType() == AxisType.X ? e.X : e.Y);
			draggedPart = null;
			container.setCapture(false);
			if (EventMove != null)
				EventMove(this, new EventMoveEventArgs(part, draggedIndex, draggedPos));
			container.Redraw();
			return true;
		}

		public override Cursor getCursor(int x, int y)
		{
			int index;
			if (draggedPart != null)
				return closedHandCursor ?? (closedHandCursor = new Cursor(typeof(EventMover), "closedhand_horiz.cur"));
			if (hit(x, y, out index) != null)
				return handCursor ?? (handCursor = new Cursor(typeof(EventMover), "hand_horiz.cur"));
			return null;
		}

		/// <summary>While dragging, a dashed line where the event would be dropped.</summary>
		public override void Paint(HybridGraphics g, RectangleF paintRect)
		{
			if (draggedPart == null)
				return;
			Rectangle area = container.getPlot().PlotPartArea;
			float p = (float) draggedPart.getAxis().AxisToScreenDouble(draggedPos);
			using (Pen pen = new Pen(Color.Gray))
			{
				pen.DashStyle = DashStyle.Dash;
				if (vertical)
					g.Graphics.DrawLine(pen, p, area.Top, p, area.Bottom);
				else
					g.Graphics.DrawLine(pen, area.Left, p, area.Right, p);
			}
		}
	}
}
