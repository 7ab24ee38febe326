using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Direction of an axis: X runs along the bottom/top of the plot part area, Y along its
	/// left/right side. The parts name the two directions in several ways; each name below is
	/// one of the two.
	/// </summary>
	public enum AxisType
	{
		X = 0,
		Y = 1,

		Horizontal = X, HORIZONTAL = X, X_AXIS = X, XAxis = X, XBottom = X, HorizontalBottom = X,
		TopAxis = X, Primary = X, Time = X, ELAPSED = X, Base = X,

		Vertical = Y, VERTICAL = Y, Y_AXIS = Y, YLeft = Y, VerticalLeft = Y, LeftAxis = Y,
		Secondary = Y, HEATFLOW = Y,
	}
}
