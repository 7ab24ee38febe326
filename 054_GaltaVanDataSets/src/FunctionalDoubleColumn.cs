using GaltaVan.Util;

namespace GaltaVan.DataSets {
	/**
	 * Table column whose values are derived as a function of some other values.
	 */
	public abstract class FunctionalDoubleColumn : FunctionalColumn {
		
		/** Computes the value at the given index. */
		protected abstract double this[int index] { get; }

		#region Methods
		protected FunctionalDoubleColumn() {
		}
		
		protected FunctionalDoubleColumn(DataSet dataset) : base(dataset) {}

		/** Compute the i'th element of this column. */
		internal double ElementAt(int index) {
			// Gives the protected indexer to code in the same assembly.
			return this[index];
		}
		#endregion
	}
}
