namespace GaltaVan.DataSets
{
	/// <summary>
	/// The blocks of a table's stream: the column header, the rows and a string cell.
	/// </summary>
	public static class DatasetLex
	{
		public const int HEADER_BEG = DatasetStream.INDEX;
		public const int COLUMN_BEG = DatasetStream.DATA;
		public const int BRACE_BEG = DatasetStream.QUOTE;
	}
}
