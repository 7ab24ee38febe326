/*
 * Declares a listener for experiments being added to or removed from the experiment manager. Also
 * declares delegates for experiment, experiment move, device interface and pending resume events.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments
{
    public interface IExperimentManagerListener : IEventListener
    {
        void ExperimentAdded( Experiment experiment );
        void ExperimentRemoved( Experiment experiment );
    }

    public delegate void ExperimentEventHandler( object source, ExperimentEventArgs e );
    public delegate void ExperimentMovedEventHandler( object sender, ExperimentMovedEventArgs e );
    public delegate void ExpDeviceInterfacesEventHandler( object source, ExpDeviceInterfacesEventArgs e );
    public delegate void PendingResumeExperimentsEventHandler( object source, PendingResumeExperimentsEventArgs e );
}
