using System;
using System.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// An axis of a plot: its direction, how it follows the data, and the caller's own data.
	/// ScalarAxis is the axis that maps values to pixels.
	/// </summary>
	public abstract class Axis
	{
		/// <summary>Sides of the plot part area for GetAxisArea: left (or bottom) and right (or top).</summary>
		public const int Left = 0;
		public const int Right = 1;

		private AxisType axisType;
		private object customData;
		private StandardAutoscale standardAutoscale = StandardAutoscale.MIN_MAX_ALL;
		internal Plot plot;

		protected Axis(AxisType axisType)
		{
			this.axisType = axisType;
		}

		public AxisType AxisType
		{
			get { return axisType; }
			set { axisType = value; }
		}

		public object getCustomData() { return customData; }
		public void setCustomData(object data) { customData = data; }

		public virtual StandardAutoscale getStandardAutoScale() { return standardAutoscale; }

		public virtual void setStandardAutoscale(StandardAutoscale autoscale)
		{
			if (standardAutoscale == autoscale)
				return;
			standardAutoscale = autoscale;
			if (plot != null)
				plot.invalidateAutoscale(axisType);
		}

		/// <summary>The plot this axis is on, or null.</summary>
		public Plot getPlot() { return plot; }

		/// <summary>Pixels the axis needs beside the plot part area.</summary>
		internal abstract int measureDepth(Graphics g, PlotDrawStyle style);

		/// <summary>Lays the axis out along the given pixel extent of the plot part area.</summary>
		internal abstract void layout(Rectangle plotPartArea);

		/// <summary>Draws the axis lines, ticks, grid lines and texts around the plot part area.</summary>
		internal abstract void draw(Graphics g, Rectangle plotPartArea, PlotDrawStyle style);
	}
}
