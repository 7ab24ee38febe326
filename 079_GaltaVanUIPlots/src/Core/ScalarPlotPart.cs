using System;

using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>A plot part drawn against an x and a y scalar axis.</summary>
	public abstract class ScalarPlotPart : PlotPart
	{
		protected ScalarAxis xAxis;
		protected ScalarAxis yAxis;

		protected ScalarPlotPart(ScalarAxis xAxis, ScalarAxis yAxis)
		{
			this.xAxis = xAxis;
			this.yAxis = yAxis;
		}

		public ScalarAxis getXAxis() { return xAxis; }
		public ScalarAxis getYAxis() { return yAxis; }

		/// <summary>The time that relative times along the axis count from; Undefined when none.</summary>
		public virtual AbsTime GetTimeOrigin(AxisType axisType)
		{
			return AbsTime.Undefined;
		}
	}
}
