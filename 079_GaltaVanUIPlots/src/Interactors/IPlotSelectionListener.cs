namespace GaltaVan.UI.Plots
{
	/// <summary>Told which plot parts the user selected.</summary>
	public interface IPlotSelectionListener
	{
		void plotPartsSelected(PlotPart[] plotParts);
	}
}
