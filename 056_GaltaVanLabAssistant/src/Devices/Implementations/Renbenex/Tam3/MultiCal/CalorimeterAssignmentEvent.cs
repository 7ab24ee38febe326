/*
 * Carries a calorimeter assignment, made of three integer indexes, from a sender to subscribers
 * through a typed dispatcher and handler collection built on GaltaVan.Util.DelegateDispatcher and
 * DelegateCollection. The dispatcher's Invoke calls the local handler chain directly on the
 * calling thread. When HasRemoteHandlers is true, it then hands sender and arguments as a
 * two-element array to InvokeRemoteHandlers, and the DoBeginInvoke and DoEndInvoke overrides
 * unpack that array. Subscribers register through the lazily created Collection, whose Wrapper can
 * re-route each call through SyncInvoke before it reaches the destination handler.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
    using System;

    using GaltaVan.Util;

    /// <summary>
    /// The three indexes are set only in the constructor and exposed only through getters. No range
    /// check is made, so any int, including a negative one, passes through unchanged.
    /// </summary>
    [Serializable]
    public class CalorimeterAssignmentEventArgs: EventArgs {
        private int indexCalorimeter;
        private int indexRPC;
        private int indexAD;

        public CalorimeterAssignmentEventArgs(int indexCalorimeter,
                                              int indexRPC,
                                              int indexAD) {
            this.indexCalorimeter = indexCalorimeter;
            this.indexRPC = indexRPC;
            this.indexAD = indexAD;
        }

        public int IndexCalorimeter {
            get {
                return indexCalorimeter;
            }
        }

        public int IndexRPC {
            get {
                return indexRPC;
            }
        }

        public int IndexAD {
            get {
                return indexAD;
            }
        }
    }

    public sealed class CalorimeterAssignmentEventDispatcher : GaltaVan.Util.DelegateDispatcher {
        CalorimeterAssignmentEventHandlerCollection collection;

        public CalorimeterAssignmentEventDispatcher() : base(false) {}

        public CalorimeterAssignmentEventDispatcher(bool allowSynchronous) : base(allowSynchronous) {}

        /// <summary>
        /// The collection is created on first read inside lock(this), so concurrent first readers
        /// all receive one shared collection bound to this dispatcher.
        /// </summary>
        public CalorimeterAssignmentEventHandlerCollection Collection {
            get {
                lock (this) {
                    if (collection == null)
                        collection = new CalorimeterAssignmentEventHandlerCollection(this);
                    return collection;
                }
            }
        }

        public void Invoke(object sender, CalorimeterAssignmentEventArgs e) {
            // The cast throws InvalidCastException unless LocalHandlers is null or a
            // CalorimeterAssignmentEventHandler. Local handlers are called before
            // InvokeRemoteHandlers is reached.
            CalorimeterAssignmentEventHandler localHandler = (CalorimeterAssignmentEventHandler)LocalHandlers;
            if (localHandler != null)
                localHandler(sender, e);

            if (HasRemoteHandlers)
                InvokeRemoteHandlers(new object[] {
                    sender, e
                });
        }

        protected override System.IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state) {
            // This relies on the order Invoke packs, with args[0] as the sender and args[1] as the
            // event arguments; changing one side without the other breaks the cast.
            return ((CalorimeterAssignmentEventHandler)d).BeginInvoke(
                args[0], (CalorimeterAssignmentEventArgs)(args[1]), ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
            ((CalorimeterAssignmentEventHandler)d).EndInvoke(ar);
        }
    }


    [Serializable]
    public sealed class CalorimeterAssignmentEventHandlerCollection : DelegateCollection {
        internal CalorimeterAssignmentEventHandlerCollection(CalorimeterAssignmentEventDispatcher dispatcher)
          : base(dispatcher) {}

        protected override GaltaVan.Util.DelegateCollection.Wrapper CreateWrapper() {
            return new Wrapper();
        }

        public void Add(CalorimeterAssignmentEventHandler eventHandler) {
            Add(eventHandler, true);
        }

        public void AddMainThread(CalorimeterAssignmentEventHandler eventHandler) {
            AddMainThread(eventHandler, true);
        }

        public void Remove(CalorimeterAssignmentEventHandler eventHandler) {
            base.Remove(eventHandler);
        }

        sealed class Wrapper : DelegateCollection.Wrapper {
            internal Wrapper() {
                InternalHandler =
                  new CalorimeterAssignmentEventHandler(InternalEventInvoked);
            }

            /// <summary>
            /// InternalHandler points back to this method, so a call sent through SyncInvoke
            /// re-enters here and reaches DestHandler once InvokeRequired reports false.
            /// Asynchronous chooses BeginInvoke, whose result is not awaited here, over Invoke.
            /// </summary>
            public void InternalEventInvoked(object source, CalorimeterAssignmentEventArgs e) {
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

                CalorimeterAssignmentEventHandler handler = (CalorimeterAssignmentEventHandler)DestHandler;
                if (handler != null)
                    handler(source, e);
            }
        }
    }


}
