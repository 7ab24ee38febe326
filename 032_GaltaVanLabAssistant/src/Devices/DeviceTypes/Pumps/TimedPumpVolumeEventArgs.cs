/*
 * Defines the data for a timed pump volume event (timestamp, volume and duration), plus the typed
 * dispatcher and handler collection that deliver it. Handlers are added through the dispatcher's
 * Collection. Invoke calls the combined local delegate directly and passes remote handlers to the
 * base class with sender and args packed as a two-element array, which DoBeginInvoke unpacks in
 * the same order. Each added handler is wrapped, so that when its synchronizing object reports a
 * marshalled call is needed, the event is reposted onto that object's thread, blocking or not
 * depending on Asynchronous.
 */
using System;

using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps {
    [Serializable]
    public class TimedPumpVolumeEventArgs: EventArgs {
        readonly AbsTime time;
        readonly double volume;
        readonly double duration;
        
        public TimedPumpVolumeEventArgs(AbsTime time, double volume, double duration) {
            this.time = time;
            this.volume = volume;
            this.duration = duration;
        }

        public AbsTime Time {
            get { return time; }
        }

        public double Volume {
            get { return volume; }
        }

        public double Duration {
            get { return duration; }
        }
    }

    public sealed class TimedPumpVolumeEventDispatcher : DelegateDispatcher {
        TimedPumpVolumeEventHandlerCollection collection;

        public TimedPumpVolumeEventDispatcher()
            : this(false) { }

        public TimedPumpVolumeEventDispatcher(bool allowSynchronous)
          : base(allowSynchronous) { }

        public TimedPumpVolumeEventHandlerCollection Collection {
            get {
                // The lock makes creation lazy and single, so concurrent first readers all receive
                // the same collection instance bound to this dispatcher.
                lock(this) {
                    if(collection == null)
                        collection = new TimedPumpVolumeEventHandlerCollection(this);
                    
                    return collection;
                }
            }
        }

        public void Invoke(object sender, TimedPumpVolumeEventArgs e) {
            // LocalHandlers is cast with "as", so if it is null or of another delegate type, local
            // delivery is skipped and only remote handlers can run.
            TimedPumpVolumeEventHandler localHandler  = LocalHandlers as TimedPumpVolumeEventHandler;
            
            if (localHandler != null)
                localHandler(sender, e);
            
            if (HasRemoteHandlers)
                InvokeRemoteHandlers(new object[]{ sender, e });
        }

        protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args,
            AsyncCallback ac, object state)
        {
            // args[0] is the sender and args[1] the event args, matching the order of the array
            // built in Invoke.
            return ((TimedPumpVolumeEventHandler)d).BeginInvoke(args[0], (TimedPumpVolumeEventArgs)args[1], ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
            ((TimedPumpVolumeEventHandler)d).EndInvoke(ar);
        }
    }

    [Serializable]
    public sealed class TimedPumpVolumeEventHandlerCollection : DelegateCollection {
        internal TimedPumpVolumeEventHandlerCollection(TimedPumpVolumeEventDispatcher dispatcher)
            : base(dispatcher) { }

        protected override DelegateCollection.Wrapper CreateWrapper() {
          return new Wrapper();
        }

        public void Add(TimedPumpVolumeEventHandler eventHandler) {
            base.Add(eventHandler, true);
        }

        public void AddMainThread(TimedPumpVolumeEventHandler eventHandler) {
            base.AddMainThread(eventHandler, true);
        }

        public void Remove(TimedPumpVolumeEventHandler eventHandler) {
            base.Remove(eventHandler);
        }

        private sealed class Wrapper : DelegateCollection.Wrapper {
            public Wrapper() {
                InternalHandler = new TimedPumpVolumeEventHandler(InternalEventInvoked);
            }

            public void InternalEventInvoked(object source, TimedPumpVolumeEventArgs e) {
                // When marshalling is needed, InternalHandler itself is reposted. On the target
                // thread this method runs again, InvokeRequired is false there, and execution
                // reaches the else branch that calls the destination handler.
                if (SyncInvoke != null && SyncInvoke.InvokeRequired) {
                    if (Asynchronous)
                        SyncInvoke.BeginInvoke(InternalHandler, new object[] { source, e });
                    else
                        SyncInvoke.Invoke(InternalHandler, new object[] { source, e });
                } else {
                    TimedPumpVolumeEventHandler destHandler  = DestHandler as TimedPumpVolumeEventHandler;
                    
                    if (destHandler != null)
                        destHandler(source, e);
                }
            }
        }
    }
}
