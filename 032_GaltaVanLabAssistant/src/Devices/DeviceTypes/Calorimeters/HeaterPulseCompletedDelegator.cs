/*
 * Adapts one HeaterPulseCompletedEventHandler to the HeaterPulseCompletedListener base class. The
 * constructor registers the handler on a private dispatcher, and each HeaterPulseCompleted call is
 * forwarded through that dispatcher's Invoke.
 */
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters {
    /// <summary>
    /// A HeaterPulseCompletedListener that delegates the call to a
    /// HeaterPulseCompletedEventHandler.
    /// </summary>
    public class HeaterPulseCompletedDelegator : HeaterPulseCompletedListener {
        HeaterPulseCompletedEventDispatcher dispatcher = new HeaterPulseCompletedEventDispatcher();

        public HeaterPulseCompletedDelegator(HeaterPulseCompletedEventHandler handler) {
            dispatcher.Collection.Add(handler);
        }

        public override void HeaterPulseCompleted(object source, HeaterPulseCompletedEventArgs e) {
            dispatcher.Invoke(source, e);
        }
    }
}
