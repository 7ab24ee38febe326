namespace GaltaVan.UI.Plots
{
	/// <summary>How a plot part looks in a legend (pen, symbol, brushes): the implementer's.</summary>
	public interface IPlotAppearance
	{
	}
}
