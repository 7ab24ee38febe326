namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Where an audit trail search starts: at the oldest entry going forward, or at the latest
	/// entry going backward.
	/// </summary>
	public enum AuditSearchOrigin
	{
		StartToEnd = 0,
		Oldest = StartToEnd,
		EndToStart = 1,
		Latest = EndToStart,
		End = EndToStart
	}
}
