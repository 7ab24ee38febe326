namespace GaltaVan.UI
{
	/// <summary>Vertical placement of a child in its cell (several names for each).</summary>
	public enum VerticalAlignment
	{
		Top,
		TOP = Top,
		TopToBottom = Top,
		Center,
		CENTER = Center,
		Middle = Center,
		Bottom,
		Baseline = Bottom
	}
}
