using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// The format of a DataSet stream.
	/// </summary>
	public enum DataSetStreamType
	{
		Binary = 0,
		ASCII = 1,
		/// <summary>
		/// Detect asks the reader to determine the format from the stream itself.
		/// </summary>
		Detect = 2,
	}
}
