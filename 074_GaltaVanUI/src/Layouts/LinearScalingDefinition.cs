namespace GaltaVan.UI.Layouts
{
	/// <summary>Values shown as they are, on a linear axis: the table plotter's default scaling.</summary>
	public class LinearScalingDefinition : ScalingDefinition
	{
	}
}
