/*
 * Registers plain EventHandler delegates through DelegateCollection. Each handler is wrapped in a
 * Wrapper whose InternalHandler forwards the call, first moving it onto the thread of an
 * ISynchronizeInvoke target when one is set and the caller is on another thread.
 */
using System;

namespace GaltaVan.Util
{
	/// <summary>The handler collection of an <see cref="EventDispatcher"/>.</summary>
	[Serializable]
	public class EventHandlerCollection : DelegateCollection
	{
		protected internal EventHandlerCollection(EventDispatcher dispatcher) : base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		public void Add(EventHandler eventHandler)
		{
			base.Add(eventHandler, true);
		}

		/// <summary>Adds a handler that is called on the thread of <paramref name="syncInvoke"/>.</summary>
		public void Add(EventHandler eventHandler, System.ComponentModel.ISynchronizeInvoke syncInvoke)
		{
			base.Add(eventHandler, syncInvoke, true);
		}

		public void AddMainThread(EventHandler eventHandler)
		{
			base.AddMainThread(eventHandler, true);
		}

		public void Remove(EventHandler eventHandler)
		{
			base.Remove(eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				InternalHandler = new EventHandler(InternalEventInvoked);
			}

			private void InternalEventInvoked(object source, EventArgs e)
			{
				// InternalHandler itself is marshalled, so on the target thread InvokeRequired is
				// false and the else branch calls DestHandler. BeginInvoke returns at once when
				// Asynchronous; Invoke waits until the handler has run.
				if (SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					if (Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] { source, e });
					else
						SyncInvoke.Invoke(InternalHandler, new object[] { source, e });
				}
				else
				{
					EventHandler handler = (EventHandler) DestHandler;
					if (handler != null)
						handler(source, e);
				}
			}
		}
	}
}
