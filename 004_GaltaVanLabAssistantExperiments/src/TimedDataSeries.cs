/*
 * Names one data series: either a TableValue, optionally with a column name (null otherwise), or a
 * VectorValue.
 */
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments {
	public sealed class TimedDataSeries {
		internal string name;
		internal Value value;
		internal string columnName;

		public TimedDataSeries(string name, TableValue table) {
			this.name = name;
			value = table;
		}

		public TimedDataSeries(string name, TableValue table, string columnName) {
			this.name = name;
			value = table;
			this.columnName = columnName;
		}

		public TimedDataSeries(string name, VectorValue vector) {
			this.name = name;
			value = vector;
		}
	}
}
