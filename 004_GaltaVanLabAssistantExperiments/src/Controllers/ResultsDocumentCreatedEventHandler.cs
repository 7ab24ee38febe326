/*
 * Delegate for handlers notified when a results document is created.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public delegate void ResultsDocumentCreatedEventHandler( object source, ResultsDocumentCreatedEventArgs e );
}
