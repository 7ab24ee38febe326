using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;
using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Lets the user drag out an interval along an axis with the left mouse button over the plot
	/// part area; on release IntervalChosen reports it (From below To). The interval stays
	/// marked on the plot until a handler sets remove or a new drag starts; Escape drops a drag.
	/// </summary>
	public class AxisIntervalChooser : PlotInteractorAdapter
	{
		private readonly IPlotContainer container;
		private readonly ScalarAxis axis;
		private bool dragging;
		private bool marked;
		private double from;
		private double to;

		public event AxisIntervalEventHandler IntervalChosen;

		public AxisIntervalChooser(IPlotContainer container, ScalarAxis axis)
		{
			this.container = container;
			this.axis = axis;
		}

		private bool vertical { get { return axis.AxisType == AxisType.X; } }

		private double valueAt(MouseEventArgs e)
		{
			return axis.ScreenToAxis(vertical ? e.X : e.Y);
		}

		public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (handled || e.Button != MouseButtons.Left || !container.getPlot().PlotPartArea.Contains(e.X, e.Y))
				return handled;
			from = to = valueAt(e);
			dragging = true;
			marked = true;
			container.setCapture(true);
			container.Redraw();
			return true;
		}

		public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (!dragging)
				return handled;
			to = valueAt(e);
			container.Redraw();
			return true;
		}

		public override bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (!dragging)
				return handled;
			dragging = false;
			container.setCapture(false);
			to = valueAt(e);
			if (from != to)
			{
				AxisIntervalEventArgs args = new AxisIntervalEventArgs(axis, new Range(Math.Min(from, to), Math.Max(from, to)));
				if (IntervalChosen != null)
					IntervalChosen(this, args);
				marked = !args.remove;
			}
			else
				marked = false;
			container.Redraw();
			return true;
		}

		public override bool keyDown(KeyEventArgs ke)
		{
			if (!dragging || ke.KeyCode != Keys.Escape)
				return false;
			dragging = marked = false;
			container.setCapture(false);
			container.Redraw();
			return true;
		}

		public override Cursor getCursor(int x, int y)
		{
			return container.getPlot().PlotPartArea.Contains(x, y) ? (vertical ? Cursors.VSplit : Cursors.HSplit) : null;
		}

		public override void Stop()
		{
			dragging = marked = false;
		}

		/// <summary>The interval as a band across the plot part area.</summary>
		public override void Paint(HybridGraphics g, RectangleF paintRect)
		{
			if (!marked)
				return;
			Rectangle area = container.getPlot().PlotPartArea;
			float p0 = (float) axis.AxisToScreenDouble(from), p1 = (float) axis.AxisToScreenDouble(to);
			RectangleF band = vertical
				? RectangleF.FromLTRB(Math.Min(p0, p1), area.Top, Math.Max(p0, p1), area.Bottom)
				: RectangleF.FromLTRB(area.Left, Math.Min(p0, p1), area.Right, Math.Max(p0, p1));
			using (Brush brush = new SolidBrush(Color.FromArgb(64, Color.SteelBlue)))
				g.Graphics.FillRectangle(brush, band);
		}
	}
}
