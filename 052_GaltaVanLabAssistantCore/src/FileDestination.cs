namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// Where an experiment's results go: to a file, or to the results database. Stored as its
	/// number (LabAssistantSettings.LastExperimentDestination), 0 by default.
	/// </summary>
	public enum FileDestination
	{
		Local = 0,
		LabAssistantFile = Local,
		ResultsDb = 1,
		ResultsDatabase = ResultsDb,
		db = ResultsDb,
	}
}
