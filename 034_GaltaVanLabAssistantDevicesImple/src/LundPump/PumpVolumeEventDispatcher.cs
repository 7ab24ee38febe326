/*
 * Dispatches pump volume events to local and remote handlers through the DelegateDispatcher base.
 * Invoke calls the combined local delegate first, then packs sender and event into a two-slot
 * array for remote handlers, the layout the async overrides unpack. The parameterless constructor
 * passes false for allowSynchronous.
 */
using System;
using System.Security.Permissions;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	public sealed class PumpVolumeEventDispatcher : DelegateDispatcher
	{
		private PumpVolumeEventHandlerCollection collection;

		public PumpVolumeEventDispatcher() : base(false)
		{
		}

		public PumpVolumeEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		public PumpVolumeEventHandlerCollection Collection 
		{
			get 
			{
				// The lock makes concurrent first reads share one collection instead of each
				// creating its own.
				lock(this) {
					if (collection == null) 
					{
						collection = new PumpVolumeEventHandlerCollection(this);
					}
					return collection;
				}
			}
		}

		public void Invoke(object sender, PumpVolumeEventArgs e)
		{
			PumpVolumeEventHandler d = (PumpVolumeEventHandler)LocalHandlers;
			if (d != null) 
			{
				d(sender, e);
			}
			if (HasRemoteHandlers) 
			{
				object[] args = new object[2];
				args[0] = sender;
				args[1] = e;
				InvokeRemoteHandlers(args);
			}
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			return ((PumpVolumeEventHandler)d).BeginInvoke(args[0], (PumpVolumeEventArgs)args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((PumpVolumeEventHandler)d).EndInvoke(ar);
		}
	}
}
