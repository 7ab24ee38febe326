namespace GaltaVan.LabAssistant.Report {
	using DS = GaltaVan.DataSets;

	/// <summary>
	/// Objects of this class represents parts of the report model that must be
	/// brought along with the primary object during a constraint driven flow operation.
	/// </summary>
	public class FlowDependency {
		/// <summary>
		/// A null name is kept as null and written back as a null string by toDataSet().
		/// </summary>
		public HandledName name;
		public int distance;
		public bool keepWithPrevious = false;

		public FlowDependency() {}

		public FlowDependency(DS.DataSet dataset) {
			string val = dataset.getString("name");
			if (val != null) {
				name = NamingThreadContext.getHandledName(val);
			}
			// "distance" is required; the constructor expects it present and non-null.
			distance = dataset.getInteger("distance").intValue();

			// A missing entry keeps the default false.
			if (dataset.exists("keepWithPrevious")) {
				keepWithPrevious = dataset.getRawBoolean("keepWithPrevious");
			}
		}

		public FlowDependency(HandledName name, int distance, bool keepWithPrevious) {
			this.name = name;
			this.distance = distance;
			this.keepWithPrevious = keepWithPrevious;
		}

		public DS.DataSet toDataSet() {
			DS.DataSet dataset = new DS.DataSet("FlowDependency");
			dataset.setString("name", name != null ? name.getName() : null);
			dataset.setInteger("distance", distance);
			// Only true is written, so reading back a set without the key gives false again.
			if (keepWithPrevious) {
				dataset.setBoolean("keepWithPrevious", keepWithPrevious);
			}
			return dataset;
		}
	}
}
