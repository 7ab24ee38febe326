 namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
    /// Represents the method that will handle connection start events.
    /// </summary>
	public delegate void ServerConnectionStartEventHandler(object source, ServerConnectionStartEventArgs e);
}
