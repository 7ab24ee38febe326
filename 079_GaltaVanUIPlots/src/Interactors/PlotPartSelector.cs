using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Picks plot parts with the mouse: moving over the plot part area reports the parts within
	/// the plot's hit distance (PlotPartsHovered, when they change), a left click selects them in
	/// the container and reports them (PlotPartsSelected). The nearest part comes first.
	/// </summary>
	public class PlotPartSelector : PlotInteractorAdapter
	{
		private readonly IPlotContainer container;
		private PlotPart[] hovered = new PlotPart[0];

		public event PlotPartsEventHandler PlotPartsSelected;
		public event PlotPartsEventHandler PlotPartsHovered;

		public PlotPartSelector(IPlotContainer container)
		{
			this.container = container;
		}

		/// <summary>The visible parts within the hit distance of (x, y), nearest first.</summary>
		private PlotPart[] hit(int x, int y)
		{
			Plot plot = container.getPlot();
			List<KeyValuePair<float, PlotPart>> hits = new List<KeyValuePair<float, PlotPart>>();
			if (plot.PlotPartArea.Contains(x, y))
				foreach (PlotPart part in plot.getPlotParts())
				{
					float distance = part.Visible ? part.distanceFromPoint(new PointF(x, y)) : float.MaxValue;
					if (distance <= plot.MaxHitDistance)
						hits.Add(new KeyValuePair<float, PlotPart>(distance, part));
				}
			hits.Sort(delegate(KeyValuePair<float, PlotPart> a, KeyValuePair<float, PlotPart> b) { return a.Key.CompareTo(b.Key); });
			return hits.ConvertAll(delegate(KeyValuePair<float, PlotPart> h) { return h.Value; }).ToArray();
		}

		public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			PlotPart[] parts = hit(e.X, e.Y);
			if (Array.TrueForAll(parts, delegate(PlotPart p) { return Array.IndexOf(hovered, p) >= 0; }) && parts.Length == hovered.Length)
				return handled;
			hovered = parts;
			if (PlotPartsHovered != null)
				PlotPartsHovered(this, new PlotPartsEventArgs(parts));
			return handled;
		}

		public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled)
		{
			if (handled || e.Button != MouseButtons.Left)
				return handled;
			PlotPart[] parts = hit(e.X, e.Y);
			if (parts.Length == 0)
				return handled;
			container.setSelectedPlotParts(parts);
			if (PlotPartsSelected != null)
				PlotPartsSelected(this, new PlotPartsEventArgs(parts));
			return true;
		}

		public override Cursor getCursor(int x, int y)
		{
			return hit(x, y).Length > 0 ? Cursors.Hand : null;
		}
	}
}
