namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The scaling of an axis, as stored in report data sets ("scaling.scalingType"). Codes 1 and 2
	/// were the old time scalings.
	/// </summary>
	public enum ScalingType
	{
		LINEAR = 0,
		LOGARITHMIC = 3
	}
}
