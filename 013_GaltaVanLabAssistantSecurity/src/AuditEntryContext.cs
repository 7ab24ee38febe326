namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The context an audit entry was made in: normal work, or inside a running experiment's
	/// session. The parts use several names for the experiment context (the audit streams call it
	/// the standard context of the experiment category).
	/// </summary>
	public enum AuditEntryContext
	{
		Normal = 0,
		Experiment = 1,
		Standard = Experiment,
		ExperimentContext = Experiment,
		Experimental = Experiment
	}
}
