using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Maps values of one scalar axis to pixels and back, following the axis as it is zoomed,
	/// scrolled and laid out (ScalarAxis.CreateScaler).
	/// </summary>
	public class ScalarAxisScaler
	{
		private readonly ScalarAxis axis;

		public ScalarAxisScaler(ScalarAxis axis)
		{
			this.axis = axis;
		}

		public ScalarAxis Axis
		{
			get { return axis; }
		}

		public int PlotToScreen(double value) { return axis.AxisToScreen(value); }
		public double PlotToScreenDouble(double value) { return axis.AxisToScreenDouble(value); }
		public double ScreenToPlot(double pixel) { return axis.ScreenToAxis(pixel); }
	}
}
