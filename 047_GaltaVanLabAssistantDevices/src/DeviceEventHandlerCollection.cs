/*
 * Holds DeviceEventHandler delegates for a DeviceEventDispatcher and wraps each one in a Wrapper
 * that can move the call onto another thread.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	[Serializable]
	public sealed class DeviceEventHandlerCollection : DelegateCollection
	{
		internal DeviceEventHandlerCollection(DeviceEventDispatcher dispatcher) : base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		public void Add(DeviceEventHandler eventHandler)
		{
			Add(eventHandler, true);
		}

		public void AddMainThread(DeviceEventHandler eventHandler)
		{
			AddMainThread(eventHandler, true);
		}

		public void Remove(DeviceEventHandler eventHandler)
		{
			this.Remove((Delegate) eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				InternalHandler = new DeviceEventHandler(InternalEventInvoked);
			}

			/// <summary>
			/// When a SyncInvoke target exists and needs a thread switch, this posts
			/// InternalHandler to it, with BeginInvoke when Asynchronous and a blocking Invoke
			/// otherwise. The re-entered call then finds InvokeRequired false and calls
			/// DestHandler, if one is set.
			/// </summary>
			public void InternalEventInvoked(object source, DeviceEventArgs e)
			{
				if (SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					if (Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] { source, e });
					else
						SyncInvoke.Invoke(InternalHandler, new object[] { source, e });
				}
				else
				{
					DeviceEventHandler handler = (DeviceEventHandler)DestHandler;
					if (handler != null)
						handler(source, e);
				}
			}
		}
	}
}
