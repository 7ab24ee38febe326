namespace GaltaVan.UI.Plots
{
	/// <summary>A mode that can take over the curve that the previous mode's interactor left
	/// ("posterity"), and says whether it wants one.</summary>
	public interface IPosterityInputInteractorMode
	{
		bool RequiresPosterity { get; }
	}
}
