namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// The numeric values may be stored or sent over the wire, so do not renumber them.
	/// </summary>
	public	enum DbValueType : int
	{
		Unknown			= 0,

		CollectionValue	= 1,

		ContainerValue	= 2,

		StringValue		= 3,

		FloatValue		= 4,

		TimeValue		= 5,

		BoolValue		= 6,

		// The names that the database server and the search UI use for the same values.
		Empty			= Unknown,
		Collection		= CollectionValue,
		Group			= ContainerValue,
		Dataset			= ContainerValue,
		String			= StringValue,
		Text			= StringValue,
		Float			= FloatValue,
		Time			= TimeValue,
		Bool			= BoolValue
	}
}
