using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// The interface for value providers, which provides values given a path.
	/// </summary>
	public interface IValueProvider
	{
		/// <summary>
		/// Returns a value given the path. 
		/// null is returned if the value does not exist.
		/// </summary>
		/// <param name="path">The path of the requested value.</param>
		/// <returns>Returns the value with the given path.</returns>
		Value GetValue(string path);

	}
	
	/// <summary>
	/// The interface for multi value providers, which provides multiple values given a path.
	/// </summary>
	public interface IMultiValueProvider
	{
		/// <summary>
		/// Returns the values given a path. 
		/// </summary>
		/// <param name="path">The path of the requested values.</param>
		/// <returns>Returns the values with the given path.</returns>
		Value[] GetValues(string path);		
	}

	/// <summary>
	/// The interface for data set providers, which directly provides DataSets.
	/// </summary>
	public interface IDataSetProvider
	{
		/// <summary>
		/// Returns the data set.
		/// </summary>
		/// <returns>The requested DataSet.</returns>
		DataSet getDataSet();

	}

	/// <summary>
	/// The interface for multiple data set providers, which provides several data sets.
	/// </summary>
	public interface IMultiDataSetProvider
	{
		/// <summary>
		/// Returns all the DataSets.
		/// </summary>
		/// <returns>An array of DataSets.</returns>
		DataSet[] GetDataSets();
	}
}
