namespace GaltaVan.UI.Plots
{
	/// <summary>Which end of an axis range a drag moves.</summary>
	public enum ScaleEnd
	{
		Lower = 1,
		Upper = 2,
		Both = Lower | Upper,
	}
}
