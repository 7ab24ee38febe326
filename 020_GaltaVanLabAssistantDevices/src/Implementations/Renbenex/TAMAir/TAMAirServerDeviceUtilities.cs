/*
 * Adapts a client-supplied heater pulse listener to the pulse handler's completion interface and
 * delivers the result at most once.
 */
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Protocols.HRDL;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    public partial class TAMAirServerDevice
    {
        private class HeaterPulseCompleteReporter : HeaterPulseHandler.IHeaterPulseCompletedListener
        {
            TAMAirServerDevice owner;
            HeaterPulseCompletedListener completionListener;
            /// <summary>
            /// Renews the remote listener's remoting lease until the pulse completes; it is created
            /// only when a listener is given.
            /// </summary>
            System.Runtime.Remoting.Lifetime.ClientSponsor clientSponsor;

            internal HeaterPulseCompleteReporter(TAMAirServerDevice owner,
                HeaterPulseCompletedListener completionListener)
            {
                this.owner = owner;
                this.completionListener = completionListener;

                if (completionListener != null)
                {
                    clientSponsor = new System.Runtime.Remoting.Lifetime.ClientSponsor();
                    clientSponsor.Register(completionListener);
                }
            }

            /// <summary>
            /// The listener field is cleared before the call, so a repeated completion finds null
            /// and reports nothing. The sponsor is unregistered first, and the heater is always
            /// reported as the ampoule heater.
            /// </summary>
            public void HeaterPulseComplete(double truePower, double trueDuration)
            {
                CalibrationHeater heater = CalibrationHeater.Ampoule;
                HeaterPulseCompletedEventArgs args = new HeaterPulseCompletedEventArgs(truePower, trueDuration, heater);

                HeaterPulseCompletedListener listener = completionListener;
                completionListener = null;
                if (listener != null)
                {
                    clientSponsor.Unregister(listener);
                    listener.HeaterPulseCompleted(owner.DeviceImpl, args);
                }
            }
        }
    }
}
