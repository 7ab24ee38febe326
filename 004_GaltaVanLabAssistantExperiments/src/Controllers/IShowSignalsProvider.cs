/*
 * Exposes signal tables and names, lets callers get or set which signal indices are shown, and
 * raises events when the signal set or the shown selection changes.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public interface IShowSignalsProvider
    {
        TableValue[] GetSignalTables();
        string[] GetSignalNames();

        int[] GetShowSignals();
        void SetShowSignals( int[] signalTables );

        event System.EventHandler SignalSetChanged;
        event System.EventHandler ShowSignalsChanged;
    }
}
