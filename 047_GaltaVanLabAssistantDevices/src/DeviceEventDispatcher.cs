/*
 * Dispatches device events to handlers registered through a collection that is created on first
 * access under a lock. Invoke calls the local handlers first, on the caller's thread, and then
 * passes the sender and arguments to the base class's remote handlers.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	public sealed class DeviceEventDispatcher : DelegateDispatcher
	{
		public DeviceEventDispatcher() : base (false)
		{
		}

		public DeviceEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		private DeviceEventHandlerCollection collection;
		public DeviceEventHandlerCollection Collection
		{
			get 
			{
				lock(this)
				{
					if (collection == null)
						collection = new DeviceEventHandlerCollection(this);
					return collection; 
				}
			}
		}

		public void Invoke(object sender, DeviceEventArgs e)
		{
			DeviceEventHandler localHandler = 
				(DeviceEventHandler)LocalHandlers;
			if (localHandler != null)
				localHandler(sender, e);
			if (HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] { sender, e });
		}


		/// <summary>
		/// Unpacks the array built in Invoke: index 0 is the sender and index 1 the
		/// DeviceEventArgs, so both must keep that order or the cast fails.
		/// </summary>
		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			return ((DeviceEventHandler)d).BeginInvoke(args[0], 
				(DeviceEventArgs) args[1], ac, state);
		}
    
		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((DeviceEventHandler)d).EndInvoke(ar);
		}
	}
}
