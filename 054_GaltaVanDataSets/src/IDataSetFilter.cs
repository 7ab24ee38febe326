namespace GaltaVan.DataSets
{
	/// <summary>
	/// Specifies an interface for filtering or making a selection from a Value in
	/// a DataSet.
	/// </summary>
	public interface IDataSetFilter
	{
		/// <summary>
		/// Performs the filtering or selection logic.
		/// </summary>
		/// <param name="value">Value to make the selection from.</param>
		/// <param name="path">The path (from the root) to the value</param>
		/// <param name="root">The root of the DataSet containing the value</param>
		/// <returns>True of the value is selected or does pass the filter</returns>
		bool Filter(Value value, string path, DataSet root);
	}
}
