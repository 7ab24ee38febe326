namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// What one column of a PlotDataArray holds. A column left at the default is X.
	/// </summary>
	public enum PlotDataType
	{
		/// <summary>Abscissa value (PlotData entry val).</summary>
		X,
		/// <summary>Ordinate value (PlotData entry val).</summary>
		Y,
		/// <summary>Text for the point, such as an event's label (PlotData entry data).</summary>
		Label,
		/// <summary>Text plotted as an x label in place of a y value (PlotData entry data).</summary>
		Xlabel,
		/// <summary>Colour of the point (PlotData entry color).</summary>
		Color
	}
}
