using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// The column type ids that <see cref="TableValue.getColumnTypeId"/> returns, under the names
	/// that the experiment table builders switch on.
	/// </summary>
	public static class DataTypeConstants
	{
		public const int ALG_DOUBLE = TableValue.TYPE_DOUBLE;
		public const int ALG_TIME = TableValue.TYPE_TIME;
		public const int ALG_STRING = TableValue.TYPE_STRING;
		public const int ALG_BOOL = TableValue.TYPE_BOOLEAN;
	}
}
