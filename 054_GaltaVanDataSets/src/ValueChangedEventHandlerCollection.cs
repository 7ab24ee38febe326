/*
 * A typed handler list over DelegateCollection, tied to one dispatcher. Each added handler gets a
 * Wrapper whose InternalHandler is what gets registered. When it fires, it either marshals through
 * SyncInvoke, with BeginInvoke when Asynchronous and Invoke otherwise, or calls the stored handler
 * directly. The + and - operators let callers use event-style syntax.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.DataSets {
    [Serializable] public sealed class ValueChangedEventHandlerCollection : DelegateCollection {

        private sealed class Wrapper : DelegateCollection.Wrapper {

            internal Wrapper() {
                // The registered delegate always points at InternalEventInvoked, never at the
                // caller's handler itself.
                InternalHandler = new ValueChangedEventHandler(InternalEventInvoked);
            }

			public void InternalEventInvoked(object source, ValueChangedEventArgs e) {
				// Marshalling calls InternalHandler, which is this method, again on the target
				// thread; there InvokeRequired is false, so the else branch runs the stored
				// handler.
				if (SyncInvoke != null && SyncInvoke.InvokeRequired) {
                    if (Asynchronous)
                        SyncInvoke.BeginInvoke(InternalHandler, new object[]{ source, e });
                    else
                        SyncInvoke.Invoke(InternalHandler, new object[]{ source, e });
				} else {
					// A null DestHandler means nothing is called.
					ValueChangedEventHandler handler = (ValueChangedEventHandler)DestHandler;
					if (handler != null)
                        handler(source, e);
				}
			}
		}

        /// <summary>
        /// Built only inside this assembly, by ValueChangedEventDispatcher's Collection property.
        /// </summary>
        internal ValueChangedEventHandlerCollection(ValueChangedEventDispatcher dispatcher)
            : base(dispatcher) { }

        protected override DelegateCollection.Wrapper CreateWrapper() {
            return new Wrapper();
        }

        /// <summary>
        /// Passes true to the base Add; AddMainThread passes true in the same way.
        /// </summary>
        public void Add(ValueChangedEventHandler eventHandler) {
            Add(eventHandler, true);
        }

	    public void AddMainThread(ValueChangedEventHandler eventHandler) {
            AddMainThread(eventHandler, true);
	    }

	    public void Remove(ValueChangedEventHandler eventHandler) {
            base.Remove(eventHandler);
	    }

        /// <summary>
        /// Lets callers write value.ValueChanged += handler (and -=): the handler is added to
        /// (removed from) this collection, which is returned as it is.
        /// </summary>
        public static ValueChangedEventHandlerCollection operator +(ValueChangedEventHandlerCollection collection, ValueChangedEventHandler eventHandler) {
            collection.Add(eventHandler);
            return collection;
        }

        /// <summary>
        /// Returns the same collection, so value.ValueChanged -= handler leaves the property's
        /// collection in place.
        /// </summary>
        public static ValueChangedEventHandlerCollection operator -(ValueChangedEventHandlerCollection collection, ValueChangedEventHandler eventHandler) {
            collection.Remove(eventHandler);
            return collection;
        }
    }
}
