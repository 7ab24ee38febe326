/*
 * Holds pump volume handlers for one dispatcher, which alone creates it, and supplies the base
 * with a typed Wrapper. A wrapper's InternalEventInvoked either re-posts itself through SyncInvoke
 * when a thread switch is required, asynchronously or blocking, or calls the destination handler
 * directly.
 */
using System;
using System.Security.Permissions;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	[Serializable]
	public sealed class PumpVolumeEventHandlerCollection : DelegateCollection
	{
		internal PumpVolumeEventHandlerCollection(PumpVolumeEventDispatcher dispatcher) : base(dispatcher)
		{

		}
		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		public void Add(PumpVolumeEventHandler eventHandler)
		{
			base.Add(eventHandler,true);
		}

		public void AddMainThread(PumpVolumeEventHandler eventHandler)
		{
			base.AddMainThread(eventHandler,true);
		}

		public void Remove(PumpVolumeEventHandler eventHandler)
		{
			base.Remove(eventHandler);
		}


		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				InternalHandler = new PumpVolumeEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, PumpVolumeEventArgs e)
			{
				if (SyncInvoke != null && SyncInvoke.InvokeRequired) 
				{								
					if (Asynchronous) {
						// Re-posting InternalHandler brings the call back here on the right
						// thread, where InvokeRequired is false and the else branch runs.
						SyncInvoke.BeginInvoke(InternalHandler,new object[] { source, e });
					} else {
						SyncInvoke.Invoke(InternalHandler,new object[] { source, e });
					}

				} else {
					PumpVolumeEventHandler d = (PumpVolumeEventHandler)DestHandler;
					if (d != null) 
					{
						d(source, e);
					}
				}
			}
		}
	}
}
