namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Where an event's text sits along its line ("appearance.verticalAlignment"; the values of
	/// StringAlignment that EventPlotPart.VerticalAlignment takes).
	/// </summary>
	public enum VerticalTextAlignment
	{
		TOP = 0,
		CENTER = 1,
		BOTTOM = 2
	}
}
