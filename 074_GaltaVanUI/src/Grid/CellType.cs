namespace GaltaVan.UI
{
	/// <summary>Kind of a grid cell's value. The callers name several kinds in more than one spelling; the aliases share the value.</summary>
	public enum CellType
	{
		EMPTY,
		Blank = EMPTY,
		DOUBLE,
		Number = DOUBLE,
		Numeric = DOUBLE,
		BOOLEAN,
		Boolean = BOOLEAN,
		STRING,
		String = STRING,
		Text = STRING,
		TIME,
		/// <summary>A value that the user may not edit.</summary>
		Locked,
		/// <summary>A value that the user may edit.</summary>
		Unlocked,
		Formula,
		/// <summary>A cell edited by the matrix's own custom editor.</summary>
		Custom,
		UserDefined = Custom
	}
}
