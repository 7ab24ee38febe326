namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Standard entries are the audit trail proper; low level entries (program and communication
	/// details) are kept in a stream of their own.
	/// </summary>
	public enum AuditEntryType
	{
		NotSpecified = 0,
		Standard = 1,
		LowLevel = 2
	}
}
