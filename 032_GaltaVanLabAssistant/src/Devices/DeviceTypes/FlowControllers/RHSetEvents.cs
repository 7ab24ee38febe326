using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
    /// <summary>
    /// Event argument class used to indicate that the reference humidity has been set.
    /// </summary>
    [System.Serializable]
    public class RHSetEventArgs : System.EventArgs {
        /// <summary>
        /// Both fields are set once in the constructor and only exposed read-only, so the arguments
        /// do not change after the event is raised.
        /// </summary>
        private double rh;
        private AbsTime time;
        /// <summary>
        /// Constructs a reference humidity set event marked at the specified time.
        /// </summary>
        /// <param name="rh">the reference humidity</param>
        /// <param name="time">the time the event occurred</param>
        public RHSetEventArgs(double rh, AbsTime time) {
            this.rh = rh;
            this.time = time;
        }

        /// <summary>
        /// Returns the reference humidity.
        /// </summary>
        public double RH {
            get { return rh; }
        }

        /// <summary>
        /// Returns the time at which the reference humidity was set.
        /// </summary>
        public AbsTime Time {
            get { return time; }
        }
    }

    /// <summary>
    /// Provides a <see cref="GaltaVan.Util.DelegateDispatcher"/> specific to the 
    /// <see cref="RHSetEventArgs"/> events and supports the
    /// <see cref="RHSetEventHandler"/> interface.
    /// </summary>
    public sealed class RHSetEventDispatcher : DelegateDispatcher {
        private RHSetEventHandlerCollection collection;

        /// <summary>
        /// Constructs a new instance of <see cref="RHSetEventDispatcher"/>
        /// </summary>
        public RHSetEventDispatcher() : base(false) { }

        /// <summary>
        /// Constructs a new instance of <see cref="RHSetEventDispatcher"/>
        /// </summary>
        /// <param name="allowSynchronous">true to enable <see cref="DelegateCollection.AddMainThread"/>; false otherwise</param>
        public RHSetEventDispatcher(bool allowSynchronous) : base(allowSynchronous) { }

        /// <summary>
        /// Gets the <see cref="RHSetEventHandlerCollection"/> allowing addition of (local) event handlers.
        /// </summary>
        public RHSetEventHandlerCollection Collection {
            get {
                // The lock makes the lazy creation happen once even when several threads ask for
                // the collection at the same time; every caller gets the same instance.
                lock (this) {
                    if (collection == null) {
                        collection = new RHSetEventHandlerCollection(this);
                    }
                    return collection;
                }
            }
        }

        /// <summary>
        /// Invokes all registered handlers.
        /// </summary>
        /// <param name="sender">source of the event</param>
        /// <param name="e">the arguments specifying the invoked event</param>
        public void Invoke(object sender, RHSetEventArgs e) {
            // Local handlers run first, synchronously on the calling thread; remote handlers are
            // only invoked after all local ones have returned.
            RHSetEventHandler localHandler = (RHSetEventHandler) LocalHandlers;
            if (localHandler != null) {
                localHandler(sender, e);
            }
            if (HasRemoteHandlers) {
                // The sender and the arguments are packed in this order, and DoBeginInvoke reads
                // them back as args[0] and args[1].
                InvokeRemoteHandlers(new object[] { sender, e });
            }
        }

        protected override System.IAsyncResult DoBeginInvoke(System.Delegate d, object[] args, System.AsyncCallback ac, object state) {
            // The cast fails unless every delegate held by the dispatcher is an RHSetEventHandler
            // taking (object, RHSetEventArgs).
            return ((RHSetEventHandler)d).BeginInvoke(args[0], (RHSetEventArgs)args[1], ac, state);
        }

        protected override void DoEndInvoke(System.Delegate d, System.IAsyncResult ar) {
            ((RHSetEventHandler)d).EndInvoke(ar);
        }
    }

    /// <summary>
    /// Stores a collection of handlers for the <see cref="RHSetEventArgs"/> events.
    /// Initialized and stored by a specific instance of <see cref="RHSetEventDispatcher"/>.
    /// </summary>
    [System.Serializable]
    public sealed class RHSetEventHandlerCollection : DelegateCollection {
        internal RHSetEventHandlerCollection(RHSetEventDispatcher dispatcher) : base(dispatcher) { }

        protected override DelegateCollection.Wrapper CreateWrapper() {
            return new Wrapper();
        }

        /// <summary>
        /// Adds a handler to the collection.
        /// </summary>
        /// <param name="eventHandler">the new handler</param>
        /// <remarks>
        /// The handler is added asynchronously. For control of the thread invoking, consult <see cref="DelegateCollection"/>,
        /// especially the various Add methods using the synchronous and asynchronous arguments.
        /// </remarks>
        public void Add(RHSetEventHandler eventHandler) {
            // The true flag requests asynchronous delivery; callers that need to wait for the
            // handler must use the DelegateCollection overloads.
            Add(eventHandler, true);
        }

        /// <summary>
        /// Adds a handler to be invoked on the main thread.
        /// </summary>
        /// <param name="eventHandler">the delegate to add</param>
        public void AddMainThread(RHSetEventHandler eventHandler) {
            AddMainThread(eventHandler, true);
        }

        /// <summary>
        /// Removes the specified handler delegate from the collection.
        /// </summary>
        /// <param name="eventHandler">the delegate to remove</param>
        public void Remove(RHSetEventHandler eventHandler) {
            base.Remove(eventHandler);
        }

        private sealed class Wrapper : DelegateCollection.Wrapper {
            internal Wrapper() : base() {
                // The wrapper registers its own method as the handler, so each call first goes
                // through the thread check below before the destination handler runs.
                base.InternalHandler = new RHSetEventHandler(InternalEventInvoked);
            }
			public void InternalEventInvoked(object source, RHSetEventArgs e) {
				// When the target thread differs from the caller, the event is re-posted to
				// InternalHandler, which re-enters this method on the target thread and then
				// reaches the else branch.
				if (base.SyncInvoke != null && base.SyncInvoke.InvokeRequired) {
					if (base.Asynchronous) {
						base.SyncInvoke.BeginInvoke(base.InternalHandler, new object[] { source, e });
					} else {
						base.SyncInvoke.Invoke(base.InternalHandler, new object[] { source, e });
					}
				} else {
					// The destination handler may already be gone, so a null here silently drops
					// the event.
					RHSetEventHandler handler = (RHSetEventHandler) base.DestHandler;
					if (handler != null) {
						handler(source, e);
					}
				}
			}
        }
    }
}
