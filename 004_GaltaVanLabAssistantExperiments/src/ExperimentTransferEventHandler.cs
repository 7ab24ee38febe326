/*
 * Delegates for experiment transfer events and transfer destination events.
 */
namespace GaltaVan.LabAssistant.Experiments
{
    public delegate void ExperimentTransferDestinationEventHandler( object source, ExperimentTransferDestinationEventArgs e );

    public delegate void ExperimentTransferEventHandler( object source, ExperimentTransferEventArgs e );
}
