namespace GaltaVan.UI.Plots
{
	/// <summary>The base of a logarithmic axis as a report stores it ("scaling.logBase").</summary>
	public enum LogBase
	{
		BASE_2 = 0,
		BASE_E = 1,
		BASE_10 = 2,

		E = BASE_E,
	}
}
