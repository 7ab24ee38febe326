namespace GaltaVan.UI
{
	/// <summary>Kind of number that an edit holds.</summary>
	public enum NumberType
	{
		Double,
		Real = Double,
		FloatingPoint = Double,
		Duration,
		Period = Duration
	}
}
