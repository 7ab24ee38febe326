/*
 * Is the generic counterpart for EventHandler<T> and EventDispatcher<T>. Each added handler gets a
 * Wrapper whose typed InternalHandler forwards to the registered delegate, moving the call onto an
 * ISynchronizeInvoke target's thread when required.
 */
using System;

namespace GaltaVan.Util
{
	/// <summary>The handler collection of an <see cref="EventDispatcher{T}"/>.</summary>
	[Serializable]
	public class EventHandlerCollection<T> : DelegateCollection
	{
		protected internal EventHandlerCollection(EventDispatcher<T> dispatcher) : base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		public void Add(EventHandler<T> eventHandler)
		{
			base.Add(eventHandler, true);
		}

		/// <summary>Adds a handler that is called on the thread of <paramref name="syncInvoke"/>.</summary>
		public void Add(EventHandler<T> eventHandler, System.ComponentModel.ISynchronizeInvoke syncInvoke)
		{
			base.Add(eventHandler, syncInvoke, true);
		}

		public void AddMainThread(EventHandler<T> eventHandler)
		{
			base.AddMainThread(eventHandler, true);
		}

		public void Remove(EventHandler<T> eventHandler)
		{
			base.Remove(eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				InternalHandler = new EventHandler<T>(InternalEventInvoked);
			}

			private void InternalEventInvoked(object source, T e)
			{
				// The argument of type T is boxed into the object array for marshalling.
				// Re-entering on the target thread skips this branch and calls DestHandler, which
				// is skipped when null.
				if (SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					if (Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] { source, e });
					else
						SyncInvoke.Invoke(InternalHandler, new object[] { source, e });
				}
				else
				{
					EventHandler<T> handler = (EventHandler<T>) DestHandler;
					if (handler != null)
						handler(source, e);
				}
			}
		}
	}
}
