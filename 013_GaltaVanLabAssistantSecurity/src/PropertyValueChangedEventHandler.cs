namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
    /// Represents the method that will handle property value changed events.
    /// </summary>
    public delegate void PropertyValueChangedEventHandler(object source, PropertyValueChangedEventArgs e);
}
