namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// None is zero and marks an id with no kind set.
	/// </summary>
	public enum ObjectIdType
	{
		None = 0,
		ResultsFile,
		DbProject,
		Experiment,
		Device,
		Server,
        Aco
	}
}
