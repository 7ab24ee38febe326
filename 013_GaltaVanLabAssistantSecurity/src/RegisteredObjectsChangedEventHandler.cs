namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
	/// Represents the method that will handle registered objects changed events.
	/// </summary>
    public delegate void RegisteredObjectsChangedEventHandler(object source, RegisteredObjectsChangedEventArgs e);
}
