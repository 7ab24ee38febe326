/*
 * Extends the signal fit provider with timing and per-index current signal reads for a running
 * baseline.
 */
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public interface IBaselineDataProvider : ISignalFitDataProvider
    {
        DoubleEx GetTimeLeft();

        double GetElapsedTime();

        FloatValue GetCurrentSignal( int index );
    }
}
