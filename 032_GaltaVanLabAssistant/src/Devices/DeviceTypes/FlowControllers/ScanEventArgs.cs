/*
 * Wraps a ScanData in event arguments and delivers scan events to subscribers through a dispatcher
 * and a handler collection built on GaltaVan.Util's delegate classes. Invoke calls the local
 * handlers directly, then hands sender and arguments to the remote handlers as a two-element
 * array, which DoBeginInvoke and DoEndInvoke unpack in the same order. Each dispatcher creates one
 * handler collection on first use and keeps it. Handlers added to the collection sit behind a
 * Wrapper that moves the call onto SyncInvoke's thread when that is required.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
	using System;
	using GaltaVan.Util;

	[Serializable]
    
	public class ScanEventArgs: System.EventArgs
	{
		private ScanData scanData;

		public ScanEventArgs(ScanData scanData)
		{
			this.scanData = scanData;
		}
		
		public ScanData ScanData
		{ get{return scanData;}}
  }

     public sealed class ScanEventDispatcher : GaltaVan.Util.DelegateDispatcher
    {
        private ScanEventHandlerCollection collection;
        public ScanEventDispatcher() : base(false) { }
        public ScanEventDispatcher(bool allowSynchronous) : base(allowSynchronous) { }
        public ScanEventHandlerCollection Collection
        {
            get
            {
                // The lock makes two threads that read Collection for the first time at once get
                // the same instance, not two separate collections.
                lock (this)
                {
                    if (this.collection == null) this.collection = new ScanEventHandlerCollection(this);
                    return collection;
                }
            }
        }
        public void Invoke(object sender, ScanEventArgs e)
        {
            // LocalHandlers is cast to ScanEventHandler and is null when no local handler is
            // registered, so the null check comes first.
            ScanEventHandler local = (ScanEventHandler)this.LocalHandlers;
            if (local != null) local(sender, e);
            // The array order, sender then arguments, must match the args[0] and args[1] that
            // DoBeginInvoke reads.
            if (this.HasRemoteHandlers) this.InvokeRemoteHandlers(new object[2] { sender, e });
        }

        protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
        {
            // args[1] is cast straight to ScanEventArgs, so the array must have been built by
            // Invoke with that layout.
            return ((ScanEventHandler)d).BeginInvoke(args[0], (ScanEventArgs)args[1], ac, state);
        }

        protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
        {
            ((ScanEventHandler)d).EndInvoke(ar);
        }
    }
     [Serializable]
     public sealed class ScanEventHandlerCollection : GaltaVan.Util.DelegateCollection
     {
        internal ScanEventHandlerCollection(ScanEventDispatcher dispatcher) : base(dispatcher) { }
        protected override DelegateCollection.Wrapper CreateWrapper()
        {
            return new Wrapper();
        }
        public void Add(ScanEventHandler eventHandler)
        {
            Add(eventHandler, true);
        }
        public void AddMainThread(ScanEventHandler eventHandler)
        {
            AddMainThread(eventHandler, true);
        }
        public void Remove(ScanEventHandler eventHandler)
        {
            Remove((Delegate)eventHandler);
        }
        private sealed class Wrapper : DelegateCollection.Wrapper
        {
            internal Wrapper()
            {
                this.InternalHandler = new ScanEventHandler(InternalEventInvoked);
            }

            public void InternalEventInvoked(object source, ScanEventArgs e)
            {
                // When the handler must run on SyncInvoke's thread, this method posts itself
                // there, either queued with BeginInvoke or blocking with Invoke. On that thread
                // InvokeRequired is false, so the repeated call takes the else branch.
                if (this.SyncInvoke != null && this.SyncInvoke.InvokeRequired)
                {
                    if (this.Asynchronous)
                        this.SyncInvoke.BeginInvoke(this.InternalHandler, new Object[] { source, e });
                    else
                        this.SyncInvoke.Invoke(this.InternalHandler, new Object[] { source, e });
                }
                else
                {
                    // DestHandler can be null, and in that case the event is dropped without
                    // error.
                    ScanEventHandler destHander = (ScanEventHandler)this.DestHandler;
                    if (destHander != null) destHander(source, e);
                }
            }
        }
    }
}
