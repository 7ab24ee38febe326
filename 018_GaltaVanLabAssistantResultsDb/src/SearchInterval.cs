namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// The numeric values may be persisted in search definitions, so keep them stable.
	/// </summary>
	public	enum SearchInterval : int
	{
		Between=0,

		Above=1,

		Below=2,

		// The names that the database server and the search UI use for the same values.
		Both=Between,
		Min=Above,
		GreaterThanOrEqual=Above,
		Max=Below,
		LessThanOrEqual=Below
	}
}
