namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
	/// Represents the method that will handle start server connection events.
	/// </summary>
    public delegate void ServerConnectionEventHandler(object source, ServerConnectionEventArgs e);
}
