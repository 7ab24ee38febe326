namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The context an audit entry was made in: normal work, or inside a running experiment's
	/// session. The parts use several names for each of the two values.
	/// </summary>
	public enum AuditEntryContext
	{
		Normal = 0,
		Standard = Normal,
		Experiment = 1,
		ExperimentContext = Experiment,
		Experimental = Experiment
	}
}
