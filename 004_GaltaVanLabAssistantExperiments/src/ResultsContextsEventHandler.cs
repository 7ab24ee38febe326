/*
 * Delegate for handlers of results context events.
 */
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments
{
    public delegate void ResultsContextsEventHandler( object source, ResultsContextsEventArgs e );
}
