/*
 * Publishes per-calorimeter enable flags as one bool array, using the same
 * dispatcher-and-collection pattern as the other MultiCal events. Invoke runs the local handler
 * chain on the caller's thread. If remote handlers exist, it then passes sender and arguments as a
 * two-element array that DoBeginInvoke unpacks by position. Handlers are added and removed through
 * the lazily built Collection, and each one is wrapped so it can be re-dispatched through
 * SyncInvoke before it runs.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
    using System;

    using GaltaVan.Util;

    /// <summary>
    /// The array is stored and returned as the same reference with no copy made, so the sender and
    /// every receiver share one array and see each other's changes. A null array is accepted as
    /// well.
    /// </summary>
    [Serializable]
    public class CalorimeterEnablesEventArgs: EventArgs {
        private bool[] calorimeterEnables;

        public CalorimeterEnablesEventArgs(bool[] calorimeterEnables) {
            this.calorimeterEnables = calorimeterEnables;
        }

        public bool[] CalorimeterEnables {
            get {
                return calorimeterEnables;
            }
        }
    }

    public sealed class CalorimeterEnablesEventDispatcher : GaltaVan.Util.DelegateDispatcher {
        CalorimeterEnablesEventHandlerCollection collection;

        public CalorimeterEnablesEventDispatcher() : base(false) {}

        public CalorimeterEnablesEventDispatcher(bool allowSynchronous) : base(allowSynchronous) {}

        /// <summary>
        /// The collection is built on first access inside lock(this), so racing callers cannot
        /// create two collections.
        /// </summary>
        public CalorimeterEnablesEventHandlerCollection Collection {
            get {
                lock (this) {
                    if (collection == null)
                        collection = new CalorimeterEnablesEventHandlerCollection(this);
                    return collection;
                }
            }
        }

        public void Invoke(object sender, CalorimeterEnablesEventArgs e) {
            // The cast requires LocalHandlers to be null or a CalorimeterEnablesEventHandler;
            // anything else throws InvalidCastException.
            CalorimeterEnablesEventHandler localHandler = (CalorimeterEnablesEventHandler)LocalHandlers;
            if (localHandler != null)
                localHandler(sender, e);

            if (HasRemoteHandlers)
                InvokeRemoteHandlers(new object[] {
                    sender, e
                });
        }

        protected override System.IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state) {
            // args[0] and args[1] must match the order Invoke packs them in: sender first, then
            // the event arguments.
            return ((CalorimeterEnablesEventHandler)d).BeginInvoke(
                args[0], (CalorimeterEnablesEventArgs)(args[1]), ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
            ((CalorimeterEnablesEventHandler)d).EndInvoke(ar);
        }
    }


    [Serializable]
    public sealed class CalorimeterEnablesEventHandlerCollection : DelegateCollection {
        internal CalorimeterEnablesEventHandlerCollection(CalorimeterEnablesEventDispatcher dispatcher)
          : base(dispatcher) {}

        protected override GaltaVan.Util.DelegateCollection.Wrapper CreateWrapper() {
            return new Wrapper();
        }

        public void Add(CalorimeterEnablesEventHandler eventHandler) {
            Add(eventHandler, true);
        }

        public void AddMainThread(CalorimeterEnablesEventHandler eventHandler) {
            AddMainThread(eventHandler, true);
        }

        public void Remove(CalorimeterEnablesEventHandler eventHandler) {
            base.Remove(eventHandler);
        }

        sealed class Wrapper : DelegateCollection.Wrapper {
            internal Wrapper() {
                InternalHandler =
                  new CalorimeterEnablesEventHandler(InternalEventInvoked);
            }

            public void InternalEventInvoked(object source, CalorimeterEnablesEventArgs e) {
                // When SyncInvoke reports InvokeRequired, InternalHandler, which is this same
                // method, is sent through it and this call returns. The re-entered call then finds
                // InvokeRequired false and reaches DestHandler.
                if (SyncInvoke != null && SyncInvoke.InvokeRequired) {
                    if (Asynchronous)
                        SyncInvoke.BeginInvoke(InternalHandler, new object[] {
                            source, e
                        });
                    else
                        SyncInvoke.Invoke(InternalHandler, new object[] {
                            source, e
                        });

                    return;
                }

                CalorimeterEnablesEventHandler handler = (CalorimeterEnablesEventHandler)DestHandler;
                if (handler != null)
                    handler(source, e);
            }
        }
    }


}
