using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>Which axes a zoom rectangle drawn with the mouse changes.</summary>
	public enum ZoomDirection
	{
		Both = 0,
		Horizontal = 1,
		Vertical = 2,
		None = 3,

		BOTH = Both, XY = Both, YX = Both, HorizontalAndVertical = Both, Rectangle = Both,
		Diagonal = Both, BothWhenColours = Both,
		XOnly = Horizontal,
	}
}
