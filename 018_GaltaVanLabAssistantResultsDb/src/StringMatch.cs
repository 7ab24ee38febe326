namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// The numeric values may be persisted in search definitions, so keep them stable.
	/// </summary>
	public	enum StringMatch : int
	{
		Equals=0,

		PartialMatch=1,

		EqualsAnyWord=2,

		PartialMatchAnyWord=3,

		// The names that the database server uses for the same values.
		Begins=Equals,
		Contains=PartialMatch,
		Words=EqualsAnyWord,
		ContainsWords=PartialMatchAnyWord
	}
}
