/*
 * Carries the outcome of a calorimeter's flash calibration load (a success flag and a message) to
 * its listeners. FlashLoadEventDispatcher calls the handlers registered in this process straight
 * away, then passes the same sender and arguments to the remote handlers through its base class.
 * FlashLoadEventHandlerCollection is the dispatcher's list of handlers, and each handler it holds
 * is wrapped. When a handler was added to run on another thread, its wrapper moves the call to
 * that thread before running it.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
    using System;

    using GaltaVan.Util;

    /// <summary>
    /// The outcome of a calorimeter's calibration data load to or from its flash memory, as the
    /// multi-calorimeter's per-channel one (MultiCal.FlashLoadEventArgs) without the channel.
    /// </summary>
    [Serializable]
    public class FlashLoadEventArgs: EventArgs {
        private bool succeeded;
        private string message;

        public FlashLoadEventArgs(bool succeeded, string message) {
            this.succeeded = succeeded;
            this.message = message;
        }

        public bool Succeeded {
            get {
                return succeeded;
            }
        }

        public string Message {
            get {
                return message;
            }
        }
    }

    public sealed class FlashLoadEventDispatcher : GaltaVan.Util.DelegateDispatcher {
        FlashLoadEventHandlerCollection collection;

        public FlashLoadEventDispatcher() : base(false) {}

        public FlashLoadEventDispatcher(bool allowSynchronous) : base(allowSynchronous) {}

        /// <summary>
        /// Built on first read under the dispatcher's lock, so threads reading it together all get
        /// one collection bound to this dispatcher.
        /// </summary>
        public FlashLoadEventHandlerCollection Collection {
            get {
                lock (this) {
                    if (collection == null)
                        collection = new FlashLoadEventHandlerCollection(this);
                    return collection;
                }
            }
        }

        /// <summary>
        /// Handlers in this process run first, on the caller's thread. Remote handlers get sender
        /// and arguments packed as an object array in the order that DoBeginInvoke unpacks.
        /// </summary>
        public void Invoke(object sender, FlashLoadEventArgs e) {
            FlashLoadEventHandler localHandler = (FlashLoadEventHandler)LocalHandlers;
            if (localHandler != null)
                localHandler(sender, e);

            if (HasRemoteHandlers)
                InvokeRemoteHandlers(new object[] {
                    sender, e
                });
        }

        /// <summary>
        /// Unpacks the array in the order Invoke builds it: the sender at index 0, the event
        /// arguments at index 1.
        /// </summary>
        protected override System.IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state) {
            return ((FlashLoadEventHandler)d).BeginInvoke(
                args[0], (FlashLoadEventArgs)(args[1]), ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
            ((FlashLoadEventHandler)d).EndInvoke(ar);
        }
    }


    [Serializable]
    public sealed class FlashLoadEventHandlerCollection : DelegateCollection {
        internal FlashLoadEventHandlerCollection(FlashLoadEventDispatcher dispatcher)
          : base(dispatcher) {}

        protected override GaltaVan.Util.DelegateCollection.Wrapper CreateWrapper() {
            return new Wrapper();
        }

        public void Add(FlashLoadEventHandler eventHandler) {
            Add(eventHandler, true);
        }

        public void AddMainThread(FlashLoadEventHandler eventHandler) {
            AddMainThread(eventHandler, true);
        }

        public void Remove(FlashLoadEventHandler eventHandler) {
            base.Remove(eventHandler);
        }

        sealed class Wrapper : DelegateCollection.Wrapper {
            internal Wrapper() {
                InternalHandler =
                  new FlashLoadEventHandler(InternalEventInvoked);
            }

            /// <summary>
            /// When SyncInvoke needs the call on its own thread, InternalHandler is posted there.
            /// It points back to this method, which then runs again on that thread, needs no
            /// further invoke, and calls DestHandler. The return stops the handler from also
            /// running here. Asynchronous chooses BeginInvoke, where the caller does not wait, over
            /// Invoke, where it blocks until the handler ends.
            /// </summary>
            public void InternalEventInvoked(object source, FlashLoadEventArgs e) {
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

                FlashLoadEventHandler handler = (FlashLoadEventHandler)DestHandler;
                if (handler != null)
                    handler(source, e);
            }
        }
    }


}
