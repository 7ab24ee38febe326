using GaltaVan;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// An evaluator that evaluates datapoints from a table.
	/// </summary>
	public class TableEvaluator : DoubleVectorEvaluator {

		/// <summary>
		/// Creates a new instance of TableEvaluator.
		/// </summary>
		/// <param name="table">Table containing datapoints</param>
		/// <param name="xColumnName">Name of the column which is
		/// the x-column</param>
		/// <param name="yColumnName">Name of the column which is the
		/// y-column</param>
		public TableEvaluator(TableValue table, string xColumnName, string yColumnName, bool extrapolate)
			:base(table.getDoubleColumn(xColumnName),
			table.getDoubleColumn(yColumnName),extrapolate)
		{
		}
	}
}
