/*
 * Sends value-change events to the handlers held by the DelegateDispatcher base. Invoke calls the
 * local handlers directly on the calling thread, then passes sender and arguments as an object
 * array to InvokeRemoteHandlers. DoBeginInvoke and DoEndInvoke unpack that array for the typed
 * delegate's asynchronous calls.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.DataSets {
	public sealed class ValueChangedEventDispatcher : DelegateDispatcher {
        private ValueChangedEventHandlerCollection collection;

		/// <summary>
		/// Passes false for allowSynchronous.
		/// </summary>
		public ValueChangedEventDispatcher() : base(false) {
        }

	    public ValueChangedEventDispatcher(bool allowSynchronous) : base(allowSynchronous) {
        }

		/// <summary>
		/// The lock that a value's subscriber state is kept under; HandlersChangedSynchronized
		/// handlers take it too.
		/// </summary>
		public object SyncRoot {
			get { return this; }
		}

	    /// <summary>
	    /// Created on first access under lock(this), the same object SyncRoot returns, so threads
	    /// that arrive at once all get the same collection.
	    /// </summary>
	    public ValueChangedEventHandlerCollection Collection {
            get {
                lock(this) {
                    if (collection == null) collection = new ValueChangedEventHandlerCollection(this);
                    return collection;
                }
            }
	    }

		public void Invoke(object sender, ValueChangedEventArgs e) {
		    // Local handlers run before remote ones, so an exception from a local handler stops
		    // remote delivery for this event.
		    ValueChangedEventHandler localHandlers = (ValueChangedEventHandler)LocalHandlers;
            if (localHandlers != null)
                localHandlers(sender, e);

            if (HasRemoteHandlers)
            {
                object[] args = new object[]{sender, e};
                InvokeRemoteHandlers(args);
            }            
		}

        protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
        {
            // args must hold the sender at index 0 and the ValueChangedEventArgs at index 1, the
            // layout Invoke builds.
            return ((ValueChangedEventHandler) d).BeginInvoke(args[0], (ValueChangedEventArgs) args[1], ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
        {
            ((ValueChangedEventHandler) d).EndInvoke(ar);
        }
	}
}
