/*
 * Typed event plumbing for device lock-state notifications. The dispatcher lazily builds one
 * handler collection. Invoke calls the local handlers directly, then passes the same sender and
 * arguments to any remote handlers. The collection gives each subscriber a Wrapper whose
 * InternalEventInvoked either calls the target handler or re-posts itself onto a sync-invoke
 * target that reports InvokeRequired.
 */
using System;
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices {
	[Serializable]
	public class DeviceLockStateEventArgs : EventArgs {
		public DeviceLockStateEventArgs() {
		}
	}

	public sealed class DeviceLockStateEventDispatcher : GaltaVan.Util.DelegateDispatcher {
		// Locking for lazy load of collection is done in the Collection property.
		private DeviceLockStateEventHandlerCollection collection;

		public DeviceLockStateEventDispatcher() : base( false ) {}
		public DeviceLockStateEventDispatcher( bool allowSynchronous ) : base( allowSynchronous ) {}

		public DeviceLockStateEventHandlerCollection Collection {
			get {
				// Locking on the dispatcher stops two first callers from each creating their own
				// collection.
				lock( this ) {
					if( collection == null ) {
						collection = new DeviceLockStateEventHandlerCollection( this );
					}
					return collection;
				}
			}
		}

		public void Invoke( Object sender, DeviceLockStateEventArgs e) {
			// Null when no local handler is registered, which skips the call.
			DeviceLockStateEventHandler wrapped = (DeviceLockStateEventHandler)this.LocalHandlers;
			if( wrapped != null ) {
				wrapped( sender, e );
			}

			if( HasRemoteHandlers ) {
				// Arguments are packed sender first, then e, and DoBeginInvoke reads args[0] and
				// args[1] in that order.
				this.InvokeRemoteHandlers( new object[] { sender, e } );
			}
		}

		protected override IAsyncResult DoBeginInvoke( Delegate d, object[] args, AsyncCallback ac, object state ) {
			// The cast of args[1] throws if the second slot of the array does not hold a
			// DeviceLockStateEventArgs.
			return ((DeviceLockStateEventHandler)d).BeginInvoke( args[0], (DeviceLockStateEventArgs)args[1], ac, state );
		}
		protected override void DoEndInvoke( Delegate d, IAsyncResult ar ) {
            ((DeviceLockStateEventHandler)d).EndInvoke( ar );
		}
	}

	[Serializable]
	public sealed class DeviceLockStateEventHandlerCollection : GaltaVan.Util.DelegateCollection {
		internal DeviceLockStateEventHandlerCollection( DeviceLockStateEventDispatcher dispatcher ) : base( dispatcher ) {}

		protected override GaltaVan.Util.DelegateCollection.Wrapper CreateWrapper() {
			return new Wrapper();
		}

		public void Add( DeviceLockStateEventHandler eventHandler ) {
			Add( eventHandler, true );
		}
		public void AddMainThread( DeviceLockStateEventHandler eventHandler ) {
			AddMainThread( eventHandler, true );
		}

		public void Remove( DeviceLockStateEventHandler eventHandler ) {
			base.Remove( eventHandler );
		}

		private sealed class Wrapper : GaltaVan.Util.DelegateCollection.Wrapper {
			internal Wrapper() {
				// Marshalled calls target InternalHandler, so they re-enter InternalEventInvoked
				// on the target thread. There InvokeRequired is false, and the else branch reaches
				// DestHandler.
				this.InternalHandler = new DeviceLockStateEventHandler( InternalEventInvoked );
			}

			public void InternalEventInvoked( Object source, DeviceLockStateEventArgs e ) {
				if( this.SyncInvoke != null && this.SyncInvoke.InvokeRequired ) {
					if( this.Asynchronous ) {
						this.SyncInvoke.BeginInvoke( InternalHandler, new object[] { source, e } );
					}
					else {
						this.SyncInvoke.Invoke( InternalHandler, new object[] { source, e } );
					}
				}
				else {
					DeviceLockStateEventHandler wrapped = (DeviceLockStateEventHandler)this.DestHandler;
					if( wrapped != null ) {
						wrapped( source, e );
					}
				}
			}
		}
	}
}
