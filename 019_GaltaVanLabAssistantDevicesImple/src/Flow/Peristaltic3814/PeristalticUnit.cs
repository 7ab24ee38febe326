/*
 * Turns flow and RH requests into single-character commands for the device, and turns incoming
 * integer replies into listener notifications. Outgoing RH values are scaled by 1000 to integers,
 * and incoming 'A' values are divided by 1000 and multicast as RH events. A zero 'D' reply is
 * multicast as the end of a ramp. Listeners are added and removed under the SyncRoot lock.
 * Communication failures from the base class are raised again through this class's own
 * CommunicationFailed event, with this unit as sender.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using GaltaVan;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Accessories;
using GaltaVan.LabAssistant.Devices.Accessories.Flow;

using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
	/// <summary>
	/// Summary description for PeristalticUnit.
	/// </summary>
	internal sealed class PeristalticUnit : AccBoxUnit, IPeristalticUnit, IFlowUnit
	{
        /// <summary>
        /// Base for the event payloads given to the multicaster; time is the first argument of
        /// every listener callback.
        /// </summary>
        private class TimedEvent
        {
            internal double time;

            protected TimedEvent(double time)
            {
                this.time = time;
            }
        }

        private class RHEvent : TimedEvent
        {
            internal double rh;

            
            internal RHEvent(double time, double rh) : base(time)
            {
                this.rh = rh;
            }
        }

        private class RampStateEvent : TimedEvent
        {
            internal double timeLeft;

            internal RampStateEvent(double time, double timeLeft)
                : base(time)
            {
                this.timeLeft = timeLeft;
            }
        }
        
        private class RampEndedEvent : TimedEvent
        {
            internal double finalRH;

            internal RampEndedEvent(double time, double finalRH)
                : base(time)
            {
                this.finalRH = finalRH;
            }
        }

        private class Multicaster : EventMulticaster
        {
		    /// <summary>
		    /// Chooses the listener method from the runtime type of e, one method for each event
		    /// class; any other object calls no method, and null is returned either way.
		    /// </summary>
		    override protected object callListener(IEventListener listener, object e)
		    {
			    IFlowUnitListener realListener = (IFlowUnitListener) listener;

			    if (e is RHEvent)
			    {
                    realListener.OnRH(((RHEvent)e).time, ((RHEvent)e).rh);
			    }
                
			    if (e is RampStateEvent)
			    {
                    realListener.OnRampState(((RampStateEvent)e).time, ((RampStateEvent)e).timeLeft);
			    }

			    if (e is RampEndedEvent)
			    {
                    realListener.OnRampEnded(((RampEndedEvent)e).time, ((RampEndedEvent)e).finalRH);
			    }

			    return null;
		    }

            /// <summary>
            /// Hides the base method with new so that the Report methods of the enclosing class can
            /// raise events through this internal entry point.
            /// </summary>
            internal new void callListeners(object e)
            {
                base.callListeners(e);
            }
	    }

        private Multicaster multicaster = new Multicaster();

        /// <summary>
        /// Backing delegate for the CommunicationFailed event; it is changed only through the
        /// lock-free add and remove accessors below.
        /// </summary>
        private EventHandler Eh_CommunicationFailed;


        #region --- IPeristalticUnit---

        public event EventHandler CommunicationFailed
        {
            add
            {
                // Lock-free add: the field is re-read and combined again until CompareExchange
                // confirms that no other thread replaced the delegate in between, so concurrent
                // subscriptions are not lost.
                EventHandler newValue, oldValue;
                do 
                {
                    oldValue = this.Eh_CommunicationFailed;
                    newValue = (EventHandler) Delegate.Combine(oldValue, value);
                } while (Interlocked.CompareExchange(ref this.Eh_CommunicationFailed ,newValue,oldValue) != oldValue);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove; a handler that is not subscribed
                // leaves the delegate unchanged.
                EventHandler newValue, oldValue;
                do 
                {
                    oldValue = this.Eh_CommunicationFailed;
                    newValue = (EventHandler) Delegate.Remove(oldValue, value);
                } while (Interlocked.CompareExchange(ref this.Eh_CommunicationFailed,newValue,oldValue) != oldValue);
            }
        }

        #endregion --- IPeristalticUnit---

        
        #region --- Construction and destruction ---

        internal PeristalticUnit(
            ReceiverSocket receiver, 
            int identifier, 
            int version) 
            : base(
            receiver, 
            identifier, 
            version)
        {            
            // Subscribes to the base class event so its failures are forwarded by
            // base_CommunicationFailed.
            base.CommunicationFailed += new EventHandler(base_CommunicationFailed);
        }

        #endregion Construction and destruction


        #region --- IThermoHygrometerController Implementation ---

        public void Open()
        {
            open();
            // initialize runs only after open, so its commands go out on an opened unit.
            initialize();
        }

        public override void initialize()
        {
            base.initialize();
            // Runs after base initialization: '&', then 'C' with 1, then 'A' with no value.
            sendPrimitiveCommand('&');
            sendPrimitiveCommand('C', 1);
            sendPrimitiveCommand('A');
        }

        #endregion


        #region --- Info ---

        public int ModuleNumber => Identifier;

        #endregion

        
        #region --- Commands ---

        public void SetReferencedAliteaConfig(
            int indexAliteaDry, 
            int indexAliteaSaturated, 
            int indexAliteaReference)
        {
        }

        public void SetAliteaConfig(
            int indexAliteaDry, 
            int indexAliteaSaturated)
        {
        }

        public void SetReferenceAliteaRatio(double ratio)
        {
        }

        public void SetExplicitAliteaFlow(int index, double voltageOutput)
        {
        }

        public void SetRH(double rh)
        {
            // Plain 'A' is sent first, then 'A' with RH in thousandths: 0.4567 becomes 457.
            // processIntegerCommand applies the reverse scaling to incoming 'A' values.
            sendPrimitiveCommand('A');
            sendPrimitiveCommand('A', (int) Math.Round(rh * 1000));
        }

        public void StartRHRamp(
            double start, 
            double end, 
            double duration)
        {
            // Duration is in seconds, rounded to whole minutes with a minimum of 2. For example,
            // 30 s gives 0.5, which Math.Round rounds to 0 (half to even), so 2 is used; 600 s
            // gives 10.
            int durationInMinutes = Math.Max((int) Math.Round(duration/60), 2);

            // For Version 513 to 516 only, a falling ramp is sent with start and end swapped and a
            // negative duration: 0.8 to 0.2 over 10 minutes becomes S=200, E=800, D=-10.
            if (Version >= 513 && Version <= 516 && end < start)
            {
                double a = end;
                end = start;
                start = a;
                durationInMinutes = -durationInMinutes;
            }
            
            int iStart = (int) Math.Round(start * 1000);
            int iEnd = (int) Math.Round(end * 1000);

            // Compared after scaling, so values that round to the same thousandth are rejected:
            // 0.5001 and 0.5004 both give 500.
            if (iStart == iEnd)
            {
                throw new ArgumentException("Start must differ by at least 0.1% from end");
            }

            // S, E and D are issued inside one BeginBatch scope, which is disposed after 'D'.
            using (BeginBatch())
            {
                sendPrimitiveCommand('S', iStart);
                sendPrimitiveCommand('E', iEnd);
                sendPrimitiveCommand('D', durationInMinutes);
            }
        }

        public void StopRHRamp()
        {
            sendPrimitiveCommand('I', 0);
        }

        public void SetTotalMassflow(double totalMassflow)
        {
            sendPrimitiveCommand('f', totalMassflow);
        }

        public void SetMassflowOutput(int ch, double daOutput)
        {
        }

        private void ReportRH(double time, double RH)
        {
		    multicaster.callListeners(new RHEvent(time, RH));
        }

        private void ReportRampState(double time, double timeLeft)
        {
		    multicaster.callListeners(new RampStateEvent(time, timeLeft));
        }

        private void ReportRampEnded(double time, double finalRH)
        {
		    multicaster.callListeners(new RampEndedEvent(time, finalRH));
        }



        #endregion

        
        #region --- Incoming commands ---

        protected override void processIntegerCommand(char ch, int value)
        {
            // Every event raised from this method carries time 0.0.
            double timePacket = 0.0;
            switch (ch)
            {
                case 'A':
                    // Thousandths back to RH: 457 becomes 0.457.
                    ReportRH(timePacket, value/1000.0);
                    break;

                case 'D':
                    // Only a zero 'D' raises ramp-ended, with NaN as final RH. Other 'D' values
                    // are consumed here and never reach base.
                    if (value == 0)
                    {
                        ReportRampEnded(timePacket, Double.NaN);
                    }
                    break;

                default:
                    // Codes not handled above get the base class handling.
                    base.processIntegerCommand(ch, value);
                    break;
            }
        }

        protected override void processFloatCommand(char ch, float value)
        {
            base.processFloatCommand(ch, value);
        }

        protected override void processCommand(char ch, GaltaVan.Com.Packet packet)
        {
            base.processCommand(ch, packet);
        }

        #endregion

        #region IFlowUnit implementation

        /// <summary>
        /// Registration happens under SyncRoot.Lock, the same lock used by every add and remove
        /// overload here.
        /// </summary>
        public void AddListener(IFlowUnitListener listener)
        {
            using (SyncRoot.Lock())
            {
                this.multicaster.addListener(listener);
            }
        }

        public void RemoveListener(IFlowUnitListener listener)
        {
            using (SyncRoot.Lock())
            {
                this.multicaster.removeListener(listener);
            }
        }
        
        public void AddListener(ImmediateListener listener)
        {
            using (SyncRoot.Lock())
            {
                this.multicaster.addListener(listener);
            }
        }

        public void RemoveListener(ImmediateListener listener)
        {
            using (SyncRoot.Lock())
            {
                this.multicaster.removeListener(listener);
            }
        }

        #endregion
        
        #region Eventhandlers

        private void base_CommunicationFailed(object sender, EventArgs e)
        {
            // The delegate is copied to a local, so a concurrent removal between the null check
            // and the call cannot leave it null.
            EventHandler handler = this.Eh_CommunicationFailed;
            if (handler != null)
                handler(this, e);
        }

        #endregion

    }
}
