/*
 * Serializable snapshot of an XYCurve, filled in the constructor from the curve's data array,
 * function, appearance and both axes.
 */
using System;

using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.UI.Plots
{
	/// <summary>What an XYCurve is: its data or function, its look and its axes.</summary>
	[Serializable]
	public class XYCurveInfo : PlotPartInfo
	{
		public PlotDataArray plotDataArray;
		public SimpleFunction plotFunction;
		public CurveAppearance curveAppearance;
		public ScalarAxisInfo xAxisInfo;
		public ScalarAxisInfo yAxisInfo;

		public XYCurveInfo(XYCurve curve) : base(curve)
		{
			plotDataArray = curve.getPlotDataArray();
			plotFunction = curve.GetPlotFunction();
			// The appearance is held in a new CurveAppearance built from the curve's, not in the
			// curve's own object.
			curveAppearance = new CurveAppearance(curve.curveAppearance);
			xAxisInfo = new ScalarAxisInfo(curve.getXAxis());
			yAxisInfo = new ScalarAxisInfo(curve.getYAxis());
		}
	}
}
