/*
 * Typed handler collection for device-name events, paired with DeviceNameEventDispatcher. Each
 * subscriber gets a Wrapper whose InternalEventInvoked either calls the target handler directly or
 * hands the call to a sync-invoke target that reports InvokeRequired.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices {	
	[Serializable]
	public sealed class DeviceNameEventHandlerCollection : GaltaVan.Util.DelegateCollection {
		/// <summary>
		/// Internal, so only code in this assembly, such as the dispatcher, can build one.
		/// </summary>
		internal DeviceNameEventHandlerCollection( DeviceNameEventDispatcher dispatcher ) : base( dispatcher ) {}

		protected override GaltaVan.Util.DelegateCollection.Wrapper CreateWrapper() {
			return new Wrapper();
		}

		public void Add( DeviceNameEventHandler eventHandler ) {
			Add( eventHandler, true );
		}
		public void AddMainThread( DeviceNameEventHandler eventHandler ) {
			AddMainThread( eventHandler, true );
		}

		public void Remove( DeviceNameEventHandler eventHandler ) {
			base.Remove( eventHandler );
		}

		private sealed class Wrapper : GaltaVan.Util.DelegateCollection.Wrapper {
			internal Wrapper() {
				this.InternalHandler = new DeviceNameEventHandler( InternalEventInvoked );
			}

			public void InternalEventInvoked( Object source, DeviceNameEventArgs e ) {
				if( this.SyncInvoke != null && this.SyncInvoke.InvokeRequired ) {
					// BeginInvoke returns without waiting for the handler, while Invoke blocks the
					// raising thread until the handler has run.
					if( this.Asynchronous ) {
						this.SyncInvoke.BeginInvoke( InternalHandler, new object[] { source, e } );
					}
					else {
						this.SyncInvoke.Invoke( InternalHandler, new object[] { source, e } );
					}
				}
				else {
					DeviceNameEventHandler wrapped = (DeviceNameEventHandler)this.DestHandler;
					if( wrapped != null ) {
						wrapped( source, e );
					}
				}
			}
		}
	}
}
