namespace GaltaVan.UI.Plots
{
	/// <summary>One boundary (upper or lower) of a filled area: a function, data or a line; the
	/// area filler reads the implementer's own members.</summary>
	public interface IAreaBoundary
	{
	}
}
