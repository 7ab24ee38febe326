namespace GaltaVan.LabAssistant.Report
{
	using GaltaVan.DataSets;

	/// <summary>
	/// How a generated box is placed when the report is generated: the objects it flows below. A
	/// dependency without a name flows the box below whatever comes before it. A box kept with
	/// the next one is laid out together with the box that flows below it.
	/// </summary>
	public class InitialBoxGenerationData
	{
		public FlowDependency[] flowDependencies;
		public bool keepWithNext;

		public InitialBoxGenerationData(DataSet data)
		{
			if (data.exists("flowDependencies"))
			{
				VectorValue dependencies = data.getVector("flowDependencies");
				flowDependencies = new FlowDependency[dependencies.Count];
				for (int i = 0; i < flowDependencies.Length; i++)
					flowDependencies[i] = new FlowDependency((DataSet) dependencies[i]);
			}
			if (data.exists("keepWithNext"))
				keepWithNext = data.getRawBoolean("keepWithNext");
		}

		public DataSet toDataSet()
		{
			DataSet data = new DataSet("InitialBoxGenerationData");
			if (flowDependencies != null)
			{
				VectorValue dependencies = data.newVector("flowDependencies");
				foreach (FlowDependency dependency in flowDependencies)
					dependencies.Add(dependency.toDataSet());
			}
			if (keepWithNext)
				data.setBoolean("keepWithNext", true);
			return data;
		}
	}
}
