using System;
using System.Drawing;

using GaltaVan.Drawing;
using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The base of what a plot draws (curves, areas, events ...). The plot calls, in this
	/// order on each paint: getDataRange for every autoscaling axis, then draw with the plot
	/// part area clipped. A part calls changed() when its data or look changes, so the plot
	/// autoscales and redraws.
	/// </summary>
	public abstract class PlotPart : IDisposable
	{
		internal Plot plot;
		private object customData;
		private string name = "";
		private bool visible = true;

		/// <summary>Raised once when the part is disposed (removed for good).</summary>
		public event EventHandler Disposed;

		/// <summary>Draws the part into the plot part area (pixels of the plot's graphics).</summary>
		public abstract void draw(HybridGraphics g, Rectangle plotPartArea);

		/// <summary>
		/// The range of the part's values along an axis (min to max), or Range.Undefined when
		/// the part is not on that axis or has no data. Autoscaling fits the axis to it.
		/// </summary>
		public virtual Range getDataRange(Axis axis)
		{
			return Range.Undefined;
		}

		/// <summary>Pixel distance from pt to what the part draws; float.MaxValue when far or not hit-testable.</summary>
		public virtual float distanceFromPoint(PointF pt)
		{
			return float.MaxValue;
		}

		/// <summary>What the part is, for copying plot parts between plots.</summary>
		public virtual PlotPartInfo getPlotPartInfo()
		{
			return new PlotPartInfo(this);
		}

		public Plot getPlot() { return plot; }

		public object getCustomData() { return customData; }
		public void setCustomData(object data) { customData = data; }

		public string getName() { return name; }
		public void setName(string name) { this.name = name ?? ""; }

		public bool Visible
		{
			get { return visible; }
			set
			{
				if (visible == value)
					return;
				visible = value;
				changed();
			}
		}

		/// <summary>Tells the plot that the part's data or look changed.</summary>
		protected void changed()
		{
			if (plot != null)
				plot.plotPartChanged(this);
		}

		public virtual void Dispose()
		{
			if (plot != null)
				plot.removePlotPart(this);
			EventHandler handler = Disposed;
			Disposed = null;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
