using System;

using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// What a scalar axis shows (quantity, unit, unit type) and how it is scaled (autoscale mode,
	/// range), as handed with a plot part's info to another plot.
	/// </summary>
	[Serializable]
	public class ScalarAxisInfo
	{
		public string typeStr;
		public string unitStr;
		public AxisUnitType unitType;
		public StandardAutoscale standardAutoScale;
		public Range range;

		public ScalarAxisInfo(ScalarAxis axis)
		{
			typeStr = axis.getTypeStr();
			unitStr = axis.getUnitStr();
			unitType = axis.UnitType;
			standardAutoScale = axis.getStandardAutoScale();
			range = axis.AxisRange;
		}
	}
}
