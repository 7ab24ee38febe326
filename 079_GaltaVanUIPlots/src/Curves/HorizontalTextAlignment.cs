namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Where an event's text sits beside its line ("appearance.horizontalAlignment"; the values of
	/// StringAlignment that EventPlotPart.HorizontalAlignment takes).
	/// </summary>
	public enum HorizontalTextAlignment
	{
		LEFT = 0,
		CENTER = 1,
		RIGHT = 2
	}
}
