using System;

using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// An interval chosen along an axis. A handler sets remove when it has dealt with the
	/// interval, so that the chooser drops the interval's mark from the plot.
	/// </summary>
	public class AxisIntervalEventArgs : EventArgs
	{
		public readonly ScalarAxis axis;
		/// <summary>The interval, From below To, in the axis's values.</summary>
		public readonly Range range;
		public bool remove;

		public AxisIntervalEventArgs(ScalarAxis axis, Range range)
		{
			this.axis = axis;
			this.range = range;
		}
	}

	public delegate void AxisIntervalEventHandler(object source, AxisIntervalEventArgs e);
}
