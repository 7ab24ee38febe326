/*
 * Delivers raw per-calorimeter samples, each a calorimeter index, an AbsTime and two double
 * readings, through a typed DelegateDispatcher and DelegateCollection pair. Invoke calls local
 * handlers directly, then packs sender and arguments into a two-element array for
 * InvokeRemoteHandlers when remote handlers exist. DoBeginInvoke and DoEndInvoke unpack that array
 * by position. Subscribers add and remove handlers through the lazily built Collection, whose
 * Wrapper may re-route each call through SyncInvoke before the destination handler sees it.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
    using System;

    using GaltaVan.Util;

    /// <summary>
    /// Holds one sample, with every field set in the constructor. No validation is done, so NaN or
    /// infinite readings pass through unchanged.
    /// </summary>
    [Serializable]
    public class RawDataEventArgs: EventArgs {
        private int indexCalorimeter;
        private AbsTime absTime;
        private double rawAD;
        private double rawHeatflow;

        public RawDataEventArgs(int indexCalorimeter,
                                AbsTime absTime,
                                double rawAD,
                                double rawHeatflow) {
            this.indexCalorimeter = indexCalorimeter;
            this.absTime = absTime;
            this.rawAD = rawAD;
            this.rawHeatflow = rawHeatflow;
        }

        public int IndexCalorimeter {
            get {
                return indexCalorimeter;
            }
        }

        public AbsTime AbsTime {
            get {
                return absTime;
            }
        }

        public double RawAD {
            get {
                return rawAD;
            }
        }

        public double RawHeatflow {
            get {
                return rawHeatflow;
            }
        }
    }

    public sealed class RawDataEventDispatcher : GaltaVan.Util.DelegateDispatcher {
        RawDataEventHandlerCollection collection;

        public RawDataEventDispatcher() : base(false) {}

        public RawDataEventDispatcher(bool allowSynchronous) : base(allowSynchronous) {}

        /// <summary>
        /// Creation happens inside lock(this), so concurrent first reads cannot produce two
        /// collections.
        /// </summary>
        public RawDataEventHandlerCollection Collection {
            get {
                lock (this) {
                    if (collection == null)
                        collection = new RawDataEventHandlerCollection(this);
                    return collection;
                }
            }
        }

        public void Invoke(object sender, RawDataEventArgs e) {
            // The cast throws InvalidCastException unless LocalHandlers is null or a
            // RawDataEventHandler. Local handlers finish on the calling thread before remote ones
            // are started.
            RawDataEventHandler localHandler = (RawDataEventHandler)LocalHandlers;
            if (localHandler != null)
                localHandler(sender, e);

            if (HasRemoteHandlers)
                InvokeRemoteHandlers(new object[] {
                    sender, e
                });
        }

        protected override System.IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state) {
            // This must stay in step with Invoke: args[0] is the sender and args[1] is cast to
            // RawDataEventArgs.
            return ((RawDataEventHandler)d).BeginInvoke(
                args[0], (RawDataEventArgs)(args[1]), ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
            ((RawDataEventHandler)d).EndInvoke(ar);
        }
    }


    [Serializable]
    public sealed class RawDataEventHandlerCollection : DelegateCollection {
        internal RawDataEventHandlerCollection(RawDataEventDispatcher dispatcher)
          : base(dispatcher) {}

        protected override GaltaVan.Util.DelegateCollection.Wrapper CreateWrapper() {
            return new Wrapper();
        }

        /// <summary>
        /// The true argument is forwarded unchanged to the base Add. AddMainThread below does the
        /// same through the base AddMainThread.
        /// </summary>
        public void Add(RawDataEventHandler eventHandler) {
            Add(eventHandler, true);
        }

        public void AddMainThread(RawDataEventHandler eventHandler) {
            AddMainThread(eventHandler, true);
        }

        public void Remove(RawDataEventHandler eventHandler) {
            base.Remove(eventHandler);
        }

        sealed class Wrapper : DelegateCollection.Wrapper {
            internal Wrapper() {
                InternalHandler =
                  new RawDataEventHandler(InternalEventInvoked);
            }

            /// <summary>
            /// A call that needs marshalling is re-sent through SyncInvoke as InternalHandler,
            /// which is this method, and then returns. Only the re-entered call, where
            /// InvokeRequired is false, reaches DestHandler.
            /// </summary>
            public void InternalEventInvoked(object source, RawDataEventArgs e) {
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

                RawDataEventHandler handler = (RawDataEventHandler)DestHandler;
                if (handler != null)
                    handler(source, e);
            }
        }
    }


}
