using GaltaVan.Util;

namespace GaltaVan.DataSets {
	/// <summary>
	/// A UnknownFunctionColumn is a placeholder for a FunctionalColumn wich
	/// as type unknown.
	/// It is used to hold FunctionalColumn values not available at the moment
	/// (client does not link FunctionColumnImpls) and to ease the cloning
	/// process for datasets which contains this value.
	/// </summary>
	/// <seealso cref="FunctionalColumn"/>
	public class UnknownFunctionColumn : FunctionalColumn {
		/// <summary>
		/// Holds the dataset passed in, and it reports no rows.
		/// </summary>
		public UnknownFunctionColumn(DataSet data) : base(data) {
		}

		protected override int Count {
			get {
				return 0;
			}
		}

		/// <summary>
		/// Parent tracking is left empty for this column, so adding or removing parents has no
		/// effect.
		/// </summary>
		protected internal override void addValueParent(ValueParent parent) {
		}

		protected internal override void removeValueParent(ValueParent parent) {
		}

		/// <summary>
		/// The held dataset is cloned before construction, so a copy does not share it with the
		/// original. A DataSetException from the constructor gives null.
		/// </summary>
		protected override FunctionalColumn cloneMe() {
			DataSet data = (DataSet)this.getDataSet().Clone();
			try {
				return new UnknownFunctionColumn(data);
			} catch (DataSetException) {
				return null;
			}
		}
	}
}
