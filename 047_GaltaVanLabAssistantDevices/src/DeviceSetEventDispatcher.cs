/*
 * Carries a device array in DeviceSetEventArgs and dispatches it to DeviceSetEventHandler
 * delegates through the DelegateDispatcher and DelegateCollection bases. Invoke calls local
 * handlers first and then remote handlers, and the overrides unpack the two-element argument array
 * for asynchronous calls. Each registered handler sits in a Wrapper that decides whether to call
 * it directly or to marshal the call through its SyncInvoke target, blocking or not.
 */
using System;

using GaltaVan;
using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices {
    /// <summary>
    /// Stores the array it is given; Devices returns that same reference.
    /// </summary>
    [Serializable]
    public class DeviceSetEventArgs : EventArgs {
        private Device[] devices;

        public DeviceSetEventArgs(Device[] devices) {
            this.devices = devices;
        }

        public Device[] Devices {
            get { return devices; }
        }
    }

    public sealed class DeviceSetEventDispatcher : DelegateDispatcher {
        /// <summary>
        /// Same as passing false for allowSynchronous.
        /// </summary>
        public DeviceSetEventDispatcher() 
            : base(false) {
        }

        public DeviceSetEventDispatcher(bool allowSynchronous) 
            : base(allowSynchronous) {
        }

        private DeviceSetEventHandlerCollection collection;
        /// <summary>
        /// Creates a single collection bound to this dispatcher on first access; the lock makes
        /// concurrent first readers get the same instance.
        /// </summary>
        public DeviceSetEventHandlerCollection Collection {
            get {
                lock(this) {
                    if(collection == null)
                        collection = new DeviceSetEventHandlerCollection(this);
                    return collection;
                }
            }
        }

        /// <summary>
        /// Local handlers run on the caller's thread before remote ones; if a local handler throws,
        /// the remote handlers are not reached. Remote arguments are packed as [sender, e].
        /// </summary>
        public void Invoke(object sender, DeviceSetEventArgs e) {
            DeviceSetEventHandler localHandlers = (DeviceSetEventHandler) LocalHandlers;

            if(localHandlers != null)
                localHandlers (sender, e);

            if(HasRemoteHandlers)
                InvokeRemoteHandlers (new object[] {sender, e});
        }

        /// <summary>
        /// Relies on the [sender, e] layout built by Invoke: args[0] is the sender and args[1] must
        /// be DeviceSetEventArgs, or the cast throws.
        /// </summary>
        protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state) {
            return ((DeviceSetEventHandler) d).BeginInvoke (args [0], (DeviceSetEventArgs) args [1], ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
            ((DeviceSetEventHandler) d).EndInvoke (ar);
        }
    }

    [Serializable]
    public sealed class DeviceSetEventHandlerCollection : DelegateCollection {
        internal DeviceSetEventHandlerCollection(DeviceSetEventDispatcher dispatcher) 
            : base(dispatcher) {
        }

        protected override DelegateCollection.Wrapper CreateWrapper() {
            return new DeviceSetEventHandlerCollection.Wrapper();
        }

        public void Add(DeviceSetEventHandler eventHandler) {
            Add(eventHandler, true);
        }

        public void AddMainThread(DeviceSetEventHandler eventHandler) {
            AddMainThread(eventHandler, true);
        }

        public void Remove(DeviceSetEventHandler eventHandler) {
            base.Remove(eventHandler);
        }


        /// <summary>
        /// Each registered handler gets one Wrapper; InternalHandler is what the collection calls,
        /// and DestHandler is the handler finally reached.
        /// </summary>
        private sealed class Wrapper : DelegateCollection.Wrapper {
            internal Wrapper() {
                InternalHandler = new DeviceSetEventHandler (InternalEventInvoked);
            }

            public void InternalEventInvoked(object source, DeviceSetEventArgs e) {
                if(SyncInvoke != null) {
                    // When marshalling is needed, InternalHandler is called again through
                    // SyncInvoke, so the second call re-enters this method on the target thread,
                    // where InvokeRequired is false and DestHandler runs. Asynchronous chooses
                    // BeginInvoke, which does not wait, over Invoke, which blocks until the
                    // handler finishes.
                    if(SyncInvoke.InvokeRequired) {
                        if(Asynchronous) {
                            SyncInvoke.BeginInvoke(InternalHandler, new object[] {source, e});
                        }
                        else {
                            SyncInvoke.Invoke(InternalHandler, new object[] {source, e});
                        }
                    }
                    else {
                        DeviceSetEventHandler d = (DeviceSetEventHandler) DestHandler;
                        // A null DestHandler is skipped without error.
                        if(d != null) {
                            d(source, e);
                        }
                    }
                }
                else {
                    // No sync invoke - we call directly (allow synchronous)
                    DeviceSetEventHandler d = (DeviceSetEventHandler) DestHandler;
                    if(d != null)
                        d(source, e);
                }
            }
        }
    }
}
