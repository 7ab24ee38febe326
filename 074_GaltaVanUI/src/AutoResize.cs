namespace GaltaVan.UI
{
	/// <summary>How a layout resizes its target to its contents.</summary>
	[System.Flags]
	public enum AutoResize
	{
		None = 0,
		Width = 1,
		Height = 2,
		Both = 3,
		Auto = Both,
		Grow = Both,
		FitToFill = Both,
		TRIM_AND_GROW = Both,
		VerticalOrHorizontal = Both
	}
}
