using System;

using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>Hears a plot's axes change range: by a zoom, scroll or autoscale
	/// (axisRangeChanged), or by a caller's setRange (axisRangeSet).</summary>
	public interface IPlotListener
	{
		void axisRangeChanged(Axis axis, Range range);
		void axisRangeSet(Axis axis, Range range);
	}
}
