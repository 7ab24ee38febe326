using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl {
    /// <summary>
    /// Represents a function column whose values are computed lazily.
    /// </summary>
    internal abstract class LazyFunctionColumn : TableSourceFunctionalColumn {
        /// <summary>
        /// This field is declared here but never read or assigned in this class.
        /// </summary>
        private ArrayDoubleVector cachedVec;

        /// <summary>
        /// Initializes a new instance of the LazyFunctionColumn class with
        /// the specified source and parameter name.
        /// </summary>
        /// <param name="source">The source table or column</param>
        /// <param name="heatflowColumnName">The parameter name</param>
        public LazyFunctionColumn(TableValue source, string heatflowColumnName)
            : base(source, heatflowColumnName) {
        }

        /// <summary>
        /// Initializes a new instance of the LazyFunctionColumn class. Parameter arguments
        /// are set up by later deserialization.
        /// </summary>
        public LazyFunctionColumn(DataSet ds)
            : base(ds) {
        }

        /// <summary>
        /// Initializes a new instance of the LazyFunctionColumn class
        /// that is a clone of the specified source function column.
        /// </summary>
        /// <param name="src">The source function column</param>
        protected LazyFunctionColumn(LazyFunctionColumn src)
            : base(src) {
        }

        /// <summary>
        /// Returns the value at the specified index.
        /// </summary>
        protected override double this[int index] {
            // Every index yields NaN here, so subclasses that need real values must supply their
            // own data.
            get {
                return double.NaN;
            }
        }

        /// <summary>
        /// Override to clone.
        /// </summary>
        /// <returns>The clone.</returns>
        protected abstract override FunctionalColumn cloneMe();

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <param name="change"></param>
        protected override void sourceChangedWriteLocked(ValueChange change) {
        }
    }
}
