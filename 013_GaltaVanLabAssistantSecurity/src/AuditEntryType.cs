namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Standard entries are the audit trail proper; low level entries (program and communication
	/// details) are kept in a stream of their own. An entry whose type is not specified is a
	/// standard entry.
	/// </summary>
	public enum AuditEntryType
	{
		Standard = 0,
		NotSpecified = Standard,
		LowLevel = 1
	}
}
