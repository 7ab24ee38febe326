namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The line fitted to a range of a curve: a constant (y = c) or a sloped line (y = k x + c).
	/// </summary>
	public enum LinearFitType
	{
		Constant,
		Slope
	}
}
