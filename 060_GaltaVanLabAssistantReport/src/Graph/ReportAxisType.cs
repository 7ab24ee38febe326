namespace GaltaVan.LabAssistant.Report.Graph {

	using System;
	using GaltaVan.UI.Plots;
	using DS = GaltaVan.DataSets;


	/// <summary> The <code>ReportAxisType</code> class is a base class
	/// for all axis types that may be used in a report.
    /// An ReportAxisType object is immutable.
	/// </summary>

	public abstract class ReportAxisType {

		public abstract void initializeDataSet(DS.DataSet dataSet);
		public abstract GaltaVan.UI.Plots.Axis createAxis(ReportAxisData reportAxisData);
		public abstract string getName();
		public abstract Type[] getPropertyPages();

		public abstract int getId();


		/// <summary>
		/// The table is built once and shared, so every caller sees the same instances; ids must
		/// stay unique because lookup returns the first match.
		/// </summary>
		private static ReportAxisType[] axisTypes = new ReportAxisType[] {
			new ScalarAxisType(0),
			new ScalarAxisType(1)
		};

		/// <summary>
		/// Return all defined axis types</summary>
		public static ReportAxisType[] getAxisTypes() {
			return axisTypes;
		}

		public static ReportAxisType getAxisTypeWithId(int id) {
			for (int i = 0; i < axisTypes.Length; i++) {
				if (axisTypes[i].getId() == id) {
					return axisTypes[i];
				}
			}
			// An unknown id yields null rather than an exception, so callers must check the
			// result.
			return null;
		}
    }
}
