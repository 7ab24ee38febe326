namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
	/// Represents the method that will handle permission events.
	/// </summary>
    public delegate void PermissionEventHandler(object source, PermissionEventArgs e);
}
