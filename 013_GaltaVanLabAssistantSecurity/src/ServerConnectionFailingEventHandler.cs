namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
	/// Represents the method that will handle server connection failing events.
	/// </summary>
    public delegate void ServerConnectionFailingEventHandler(object source, ServerConnectionFailingEventArgs e);
}
