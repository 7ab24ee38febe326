 /*
  * Type-specific dispatcher for TemperatureSetEventHandler delegates, built on the general
  * DelegateDispatcher and DelegateCollection. Clients subscribe through the lazily created
  * Collection. Its Wrapper objects sit between the dispatcher and each client handler, and can
  * marshal the call onto the thread of a synchronizing object. Invoke runs local handlers
  * directly, then passes remote ones to the base class. The base class calls back into
  * DoBeginInvoke and DoEndInvoke with the argument array that Invoke built.
  */
 using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats {

public sealed class TemperatureSetEventDispatcher: DelegateDispatcher {
    private TemperatureSetEventHandlerCollection collection;
    
    public TemperatureSetEventDispatcher()
            : base(false) {
    }

    public TemperatureSetEventDispatcher(bool allowSynchronous)
            : base(allowSynchronous) {
    }

    public TemperatureSetEventHandlerCollection Collection {
        get {
            // The lock ensures that concurrent first reads create a single collection bound to
            // this dispatcher.
            lock (this) {
                if (this.collection == null) {
                    this.collection = new TemperatureSetEventHandlerCollection(this);
                }
                return this.collection;
            }
        }
    }

    public void Invoke(object sender, TemperatureSetEventArgs e) {
        // Local handlers run synchronously on the caller's thread before any remote handler
        // starts.
        TemperatureSetEventHandler localHandler = (TemperatureSetEventHandler)this.LocalHandlers;
        if (localHandler != null)
            localHandler(sender, e);

        if (!this.HasRemoteHandlers)
            return;

        // The order sender, e must match how DoBeginInvoke unpacks the array as args[0] and
        // args[1].
        this.InvokeRemoteHandlers(new object[]{sender, e});
    }

    protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state) {
        return ((TemperatureSetEventHandler)d).BeginInvoke(args[0],(TemperatureSetEventArgs)args[1],ac,state);
    }

    protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
        ((TemperatureSetEventHandler)d).EndInvoke(ar);
    }
}

[Serializable]
public sealed class TemperatureSetEventHandlerCollection : DelegateCollection {
    internal TemperatureSetEventHandlerCollection(TemperatureSetEventDispatcher dispatcher) : base(dispatcher) {
    }
    
    /// <summary>
    /// Creates a wrapper used internally in the collection to store the clients event handlers.
    /// </summary>
    protected override DelegateCollection.Wrapper CreateWrapper() {
        return new TemperatureSetEventHandlerCollection.Wrapper();
    }
    
    public void Add(TemperatureSetEventHandler eventHandler) {
        this.Add(eventHandler, true);
    }
    
    public void AddMainThread(TemperatureSetEventHandler eventHandler) {
        this.AddMainThread(eventHandler, true);
    }
    
    public void Remove(TemperatureSetEventHandler eventHandler) {
        base.Remove(eventHandler);
    }

    private sealed class Wrapper : DelegateCollection.Wrapper {
        internal Wrapper()
        {
            this.InternalHandler = new TemperatureSetEventHandler(this.InternalEventInvoked);
        }
        
        public void InternalEventInvoked(object source, TemperatureSetEventArgs e) {
            // When the target needs marshalling, InternalHandler (which points back to this
            // method) is sent to its thread, either without waiting or blocking until it returns.
            // On that thread InvokeRequired is false, so the else branch calls the client handler.
            if(this.SyncInvoke!=null && this.SyncInvoke.InvokeRequired) {
                if(this.Asynchronous) {
                    this.SyncInvoke.BeginInvoke(this.InternalHandler, new Object[]{source,e});
                }
                else {
                    this.SyncInvoke.Invoke(this.InternalHandler,new object[] {source,e});
                }
            }
            else {
                // Copying to a local keeps the null check and the call on the same delegate
                // instance.
                TemperatureSetEventHandler tmp= (TemperatureSetEventHandler)DestHandler;
                if(tmp != null){
                    tmp(source,e);
                }
            }
        }
    }
}
}
