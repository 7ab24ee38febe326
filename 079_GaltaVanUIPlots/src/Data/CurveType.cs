namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Which boundary of a two-curve area a curve is: the positive one (area counted up) or the
	/// negative one (area counted down).
	/// </summary>
	public enum CurveType
	{
		TwoComponentPositive,
		TwoComponentNegative
	}
}
