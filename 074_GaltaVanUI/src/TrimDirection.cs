namespace GaltaVan.UI
{
	/// <summary>Directions in which a control is trimmed to its contents.</summary>
	[System.Flags]
	public enum TrimDirection
	{
		None = 0,
		Horizontal = 1,
		Right = Horizontal,
		NegX = Horizontal,
		Vertical = 2,
		Height = Vertical,
		Both = 3
	}
}
