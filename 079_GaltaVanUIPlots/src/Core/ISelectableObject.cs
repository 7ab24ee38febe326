namespace GaltaVan.UI.Plots
{
	/// <summary>Something a plot entry stands for that can be selected (a legend checkbox, a
	/// calorimeter of a device): whether it is selected now.</summary>
	public interface ISelectableObject
	{
		bool Selected { get; }
	}
}
