namespace GaltaVan.UI.Layouts
{
	/// <summary>How the values of a plotted axis are scaled; the table plotter's entries hold one for each axis.</summary>
	public abstract class ScalingDefinition
	{
	}
}
