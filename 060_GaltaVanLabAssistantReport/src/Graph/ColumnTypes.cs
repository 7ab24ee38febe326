using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// The kinds of table columns that can be plotted, by their type ids
	/// (TableValue.getColumnTypeId): numbers, and absolute times (the graph's time axes).
	/// </summary>
	public static class ColumnTypes
	{
		public const int NUMERIC = TableValue.TYPE_DOUBLE;
		public const int NUMERIC_VECTOR = TableValue.TYPE_TIME;
	}
}
