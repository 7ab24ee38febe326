/*
 * Extends the signal fit provider with the data a stability wait exposes. This covers condition
 * settings and initial slope results for chosen signal indices, elapsed time and maximum wait
 * duration, raw conditions data, current signal values, and a collection of change handlers.
 */
using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public interface ISignalConditionsDataProvider: ISignalFitDataProvider
    {
        SignalConditionsSettings GetSignalConditions( int[] indices );
        bool[] GetInitialSlopeConditionMet( int[] indices );

        double GetElapsedTime();
        DoubleEx GetMaxWaitDuration();

        Value GetSignalConditionsData();
        FloatValue GetCurrentSignal( int index );

        EventHandlerCollection SignalConditionsChanged { get; }
    }
}
