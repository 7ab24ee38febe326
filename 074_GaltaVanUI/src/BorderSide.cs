namespace GaltaVan.UI
{
	/// <summary>A side of a grid cell, in the order the cell's borders are drawn.</summary>
	public enum BorderSide
	{
		UP,
		RIGHT,
		DOWN,
		LEFT
	}
}
