namespace GaltaVan.UI.Plots
{
	/// <summary>How the tick texts of an axis write their values, as a report stores it ("majorTickLabels.format").</summary>
	public enum TickLabelFormat
	{
		NORMAL = 0,
		SCIENTIFIC_WHEN_NEEDED = 1,
		SCIENTIFIC_ALWAYS = 2,
		FACTOR_BASE_EXPONENT = 3,
		BASE_EXPONENT = 4,
		EXPONENT = 5,
	}
}
