namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
	/// Represents the method that will handle server connection info events.
	/// </summary>
    public delegate void ServerConnectionInfoEventHandler(object source, ServerConnectionInfoEventArgs e);
}
