namespace GaltaVan.UI
{
	/// <summary>Order in which a grid flow layout fills its cells (several names for each).</summary>
	public enum FlowDirection
	{
		Horizontal,
		HORIZONTAL = Horizontal,
		LeftToRight = Horizontal,
		LeftTopToRightBottom = Horizontal,
		HorizontalThenVertical = Horizontal,
		Vertical,
		TopToBottom = Vertical,
		VerticalWrap = Vertical
	}
}
