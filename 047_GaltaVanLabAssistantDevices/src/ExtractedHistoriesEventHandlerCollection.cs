/*
 * Typed handler list for ExtractedHistoriesEventDispatcher. Each handler is wrapped so that its
 * call can be moved onto the thread of a SyncInvoke target.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	[Serializable]
	public sealed class ExtractedHistoriesEventHandlerCollection : DelegateCollection
	{
		internal ExtractedHistoriesEventHandlerCollection(ExtractedHistoriesEventDispatcher dispatcher) : base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		public void Add(ExtractedHistoriesEventHandler eventHandler)
		{
			Add(eventHandler, true);
		}

		public void AddMainThread(ExtractedHistoriesEventHandler eventHandler)
		{
			AddMainThread(eventHandler, true);
		}

		public void Remove(ExtractedHistoriesEventHandler eventHandler)
		{
			this.Remove((Delegate) eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				InternalHandler = new ExtractedHistoriesEventHandler(InternalEventInvoked);
			}

			/// <summary>
			/// If the target needs a thread switch, InternalHandler is posted to it, with
			/// BeginInvoke when Asynchronous and a blocking Invoke otherwise. That second call
			/// arrives on the right thread, skips this branch and runs DestHandler if one is set.
			/// </summary>
			public void InternalEventInvoked(object source, ExtractedHistoriesEventArgs e)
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
					ExtractedHistoriesEventHandler handler = (ExtractedHistoriesEventHandler)DestHandler;
					if (handler != null)
						handler(source, e);
				}
			}
		}
	}
}
