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
	}
}
