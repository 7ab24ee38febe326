/*
 * Declares the handler signature for events that carry plot entry arguments.
 */
namespace GaltaVan.LabAssistant.Embedded {
    public delegate void PlotEntryEventHandler ( object source, PlotEntryEventArgs e );
}
