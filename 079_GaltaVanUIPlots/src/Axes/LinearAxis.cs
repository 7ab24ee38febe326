/*
 * Maps values to the scale unchanged in both directions, so positions along the axis are
 * proportional to the values themselves; everything else comes from ScalarAxis.
 */
using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>An axis whose values are spaced evenly.</summary>
	public class LinearAxis : ScalarAxis
	{
		public LinearAxis(AxisType axisType) : base(axisType)
		{
		}

		public LinearAxis(AxisType axisType, string typeStr, string unitStr, int flags)
			: base(axisType, typeStr, unitStr, flags)
		{
		}

		protected internal override double ToScale(double value) { return value; }
		protected internal override double FromScale(double scaled) { return scaled; }
	}
}
