namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// The kind of curve that bounds an area.
	/// </summary>
	public enum AreaCurveType
	{
		Line,
		Table,
		Baseline,
		Function
	}

	/// <summary>
	/// Useful for defining instructions on how to use an axis in
	/// certain calculations. This is used in the graph plot calcluator framework
	/// to tell what sort of axes should be matching.
	/// </summary>
	public enum AxisUse
	{
		/// <summary>
		/// Defines an axis where the quantity and unit are the same.
		/// </summary>
		SAME_QUANTITY_AND_UNIT,
		/// <summary>
		/// Defines an axis where the units are the same.
		/// </summary>
		SAME_UNIT,
		/// <summary>
		/// Defines an axis where the units are compatible.
		/// </summary>
		COMPATIBLE_UNIT,
		/// <summary>
		/// Defines an axis that is OK to use under any circumstances.
		/// </summary>
		ALWAYS
	}
}
