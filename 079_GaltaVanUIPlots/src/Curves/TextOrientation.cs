namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Directions of text, in tenths of a degree counter-clockwise from left-to-right
	/// ("appearance.orientation" in data sets).
	/// </summary>
	public enum TextOrientation
	{
		EAST = 0,
		NORTH = 900,
		WEST = 1800,
		SOUTH = 2700
	}
}
