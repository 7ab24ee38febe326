namespace GaltaVan.LabAssistant.Experiments {
	using GaltaVan.DataSets;
	using GaltaVan.Util;
	

	/// <summary>
	/// Pairs a history table with the name of the column that holds its keys.
	/// </summary>
	public class SourceHistory {
		public readonly TableValue Table;
		public readonly string KeyColumn;

		public SourceHistory(TableValue table, string keyColumn) {
			this.Table = table;
			this.KeyColumn = keyColumn;
		}

		/// <summary>
		/// The column type ids of a history table, as the extractors store them per column.
		/// </summary>
		public enum STOREDTYPE {
			DOUBLE = DataTypeConstants.ALG_DOUBLE,
			DATETIME = DataTypeConstants.ALG_TIME,
			STRING = DataTypeConstants.ALG_STRING,
			BOOL = DataTypeConstants.ALG_BOOL
		}
	}
}
