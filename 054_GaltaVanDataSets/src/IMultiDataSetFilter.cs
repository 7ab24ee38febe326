namespace GaltaVan.DataSets
{
	/// <summary>
	/// Specifies an interface for filtering or making a selection from Values
	/// found at the same path in several DataSets.
	/// </summary>
	public interface IMultiDataSetFilter
	{
		/// <summary>
		/// Performs the filtering or selection logic.
		/// </summary>
		/// <param name="values">Values to make the selection from.</param>
		/// <param name="path">The path (from the roots) to the values</param>
		/// <param name="dataSetBases">The roots of the DataSets containing the values</param>
		/// <returns>True if the values are selected or do pass the filter</returns>
		bool Filter(Value[] values, string path, DataSet[] dataSetBases);
	}
}
