/*
 * Passes thermostat ScanData to subscribers as serializable event arguments. ScanEventDispatcher
 * calls the local handlers, then the remote ones with a sender-and-arguments array. The async
 * begin and end overrides read that array by position. ScanEventHandlerCollection is created on
 * first access to the dispatcher and kept. Its Wrapper routes each event to the destination
 * handler, moving the call onto SyncInvoke's thread when needed.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats {
  [Serializable]
  public class ScanEventArgs : EventArgs {
    private ScanData scanData;

    public ScanEventArgs(ScanData scanData) {
      this.scanData = scanData;
    }

    public ScanData ScanData { get { return scanData; } }
  }

  public sealed class ScanEventDispatcher : GaltaVan.Util.DelegateDispatcher {
    private ScanEventHandlerCollection collection;

    public ScanEventDispatcher()
      : base(false) { }

    public ScanEventDispatcher(bool allowSynchronous)
      : base(allowSynchronous) { }

    public ScanEventHandlerCollection Collection {
      get {
        // Locking on the dispatcher keeps lazy creation to a single collection even when threads
        // race on first access.
        lock (this) {
          if (collection == null) {
            collection = new ScanEventHandlerCollection(this);
          }
          return collection;
        }
      }
    }

    public void Invoke(object sender, ScanEventArgs e) {
      ScanEventHandler handler = (ScanEventHandler)LocalHandlers;
      if (handler != null) handler(sender, e);
      // Remote handlers get sender at index 0 and the event arguments at index 1. DoBeginInvoke
      // relies on this order when it casts args[1].
      if (HasRemoteHandlers) InvokeRemoteHandlers(new object[] { sender, e });
    }

    protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args,
        AsyncCallback ac, object state) {
      return ((ScanEventHandler)d).BeginInvoke(args[0], (ScanEventArgs)args[1], ac, state);
    }

    protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
      ((ScanEventHandler)d).EndInvoke(ar);
    }
  }

  [Serializable]
  public sealed class ScanEventHandlerCollection : GaltaVan.Util.DelegateCollection {
    internal ScanEventHandlerCollection(ScanEventDispatcher dispatcher) : base(dispatcher) {
    }

    protected override DelegateCollection.Wrapper CreateWrapper() {
      return new Wrapper();
    }

    public void Add(ScanEventHandler eventHandler) {
      Add(eventHandler, true);
    }

    public void AddMainThread(ScanEventHandler eventHandler) {
      AddMainThread(eventHandler, true);
    }

    public void Remove(ScanEventHandler eventHandler) {
      Remove((Delegate)eventHandler);
    }

    private sealed class Wrapper : DelegateCollection.Wrapper {
      internal Wrapper() {
        InternalHandler = new ScanEventHandler(InternalEventInvoked);
      }

      public void InternalEventInvoked(object source, ScanEventArgs e) {
        // If the caller is on the wrong thread, InternalHandler is re-posted through SyncInvoke,
        // queued or blocking depending on Asynchronous. It then runs again on the right thread and
        // reaches the else branch.
        if (SyncInvoke != null && SyncInvoke.InvokeRequired) {
          if (Asynchronous)
            SyncInvoke.BeginInvoke(InternalHandler, new Object[] { source, e });
          else
            SyncInvoke.Invoke(InternalHandler, new Object[] { source, e });
        } else {
          ScanEventHandler destHander = (ScanEventHandler)DestHandler;
          // A null destination handler means nobody receives the event, and no exception is
          // raised.
          if (destHander != null) destHander(source, e);
        }
      }
    }
  }
}
