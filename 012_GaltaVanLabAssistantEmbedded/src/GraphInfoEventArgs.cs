/*
 * Declares the handler signature for events that carry embedded graph info arguments.
 */
namespace GaltaVan.LabAssistant.Embedded
{
    public delegate void EmbeddedGraphInfoEventHandler(object source, EmbeddedGraphInfoEventArgs e);
}
