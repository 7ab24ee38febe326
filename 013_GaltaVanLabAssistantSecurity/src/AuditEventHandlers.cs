namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Handles an audit entry added to a trail.
	/// </summary>
	public delegate void AuditEntryEventHandler(object source, AuditEntryEventArgs e);

	/// <summary>
	/// Handles an audit category registered with an audit manager.
	/// </summary>
	public delegate void AuditCategoryEventHandler(object source, AuditCategoryEventArgs e);

	/// <summary>
	/// Handles a server found by a ping worker.
	/// </summary>
	internal delegate void ExtendedTcpServerConnectionInfoEventHandler(object source, ExtendedTcpServerConnectionInfoEventArgs e);
}
