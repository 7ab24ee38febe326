using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Reads data under the mouse: over a curve (a plot part within the plot's hit distance) it
	/// marks the point in the highlight colour and gives the curve's name with the x and y values
	/// there, read on the curve's axes (Reading); with showToolTip the control's tool tip shows them.
	/// </summary>
	public class DataReaderInteractor : PlotInteractorAdapter
	{
		private readonly IPlotContainer container;
		private readonly Control control;
		private readonly bool showToolTip;
		private ToolTip toolTip;
		private Color highLightColor = Color.Red;
		private ScalarPlotPart curve;
		private Point mouse;
		private string reading;

		public DataReaderInteractor(IPlotContainer container, Control control, bool showToolTip)
		{
			this.container = container;
			this.control = control;
			this.showToolTip = showToolTip;
		}

		public void setCurveHightLightColor(Color color) { highLightColor = color; }

		/// <summary>"name: x = .., y = .." of the curve under the mouse; null when none.</summary>
		public string Reading { get { return reading; } }

		public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			Plot plot = container.getPlot();
			mouse = new Point(e.X, e.Y);
			ScalarPlotPart nearest = null;
			float best = plot.MaxHitDistance;
			if (!handled && plot.PlotPartArea.Contains(mouse))
				foreach (PlotPart part in plot.getPlotParts())
				{
					ScalarPlotPart scalar = part as ScalarPlotPart;
					if (scalar == null || !scalar.Visible || scalar.getXAxis() == null || scalar.getYAxis() == null)
						continue;
					float d = scalar.distanceFromPoint(new PointF(e.X, e.Y));
					if (d <= best)
					{
						best = d;
						nearest = scalar;
					}
				}
			string text = nearest == null ? null : string.Format(CultureInfo.CurrentCulture, "{0}: x = {1:G6}, y = {2:G6}", nearest.getName(),
				nearest.getXAxis().ScreenToAxis(e.X), nearest.getYAxis().ScreenToAxis(e.Y));
			if (nearest != curve || text != reading)
			{
				curve = nearest;
				reading = text;
				showReading();
				container.Redraw();
			}
			return handled;
		}

		public override bool mouseLeave(bool handled)
		{
			curve = null;
			reading = null;
			showReading();
			return base.mouseLeave(handled);
		}

		private void showReading()
		{
			if (!showToolTip || control == null)
				return;
			if (toolTip == null)
				toolTip = new ToolTip();
			toolTip.SetToolTip(control, reading);
		}

		public override void Stop()
		{
			curve = null;
			reading = null;
			if (toolTip != null)
			{
				toolTip.Dispose();
				toolTip = null;
			}
		}

		public override Cursor getCursor(int x, int y)
		{
			return container.getPlot().PlotPartArea.Contains(x, y) ? Cursors.Cross : null;
		}

		/// <summary>A small circle at the mouse on the curve read.</summary>
		public override void Paint(HybridGraphics g, RectangleF paintRect)
		{
			if (curve == null)
				return;
			using (Pen pen = new Pen(highLightColor, 2))
				g.Graphics.DrawEllipse(pen, mouse.X - 4, mouse.Y - 4, 8, 8);
		}
	}
}
