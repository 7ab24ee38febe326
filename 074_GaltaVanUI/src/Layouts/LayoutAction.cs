namespace GaltaVan.UI.Layouts
{
	/// <summary>What a layout does to the control that it fills.</summary>
	public enum LayoutAction
	{
		None,
		Trim,
		MakeScrollable,
		OverwritePosition,
		LayoutFull
	}
}
