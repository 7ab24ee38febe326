/*
 * Typed front for DelegateCollection that only lets DocumentFileEventHandler delegates be added or
 * removed, and supplies a wrapper per handler. Each wrapper's internal handler forwards an event
 * to its destination handler, first moving to SyncInvoke's thread when the current thread is a
 * different one.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.Documents
{
	/// <summary>
	/// The handlers of a document file event.
	/// </summary>
	[Serializable]
	public sealed class DocumentFileEventHandlerCollection : DelegateCollection
	{
		/// <summary>
		/// Internal, so outside this assembly a collection is reached only through the dispatcher's
		/// Collection property.
		/// </summary>
		internal DocumentFileEventHandlerCollection(DocumentFileEventDispatcher dispatcher) : base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		public void Add(DocumentFileEventHandler eventHandler)
		{
			base.Add(eventHandler, true);
		}

		public void AddMainThread(DocumentFileEventHandler eventHandler)
		{
			base.AddMainThread(eventHandler, true);
		}

		public void Remove(DocumentFileEventHandler eventHandler)
		{
			base.Remove(eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				InternalHandler = new DocumentFileEventHandler(InternalEventInvoked);
			}

			private void InternalEventInvoked(object source, DocumentFileEventArgs e)
			{
				// When a thread switch is needed it re-invokes InternalHandler itself on
				// SyncInvoke's thread, where InvokeRequired is false and the else branch calls
				// DestHandler.
				if (SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					// BeginInvoke posts the call and returns at once; Invoke blocks until the
					// target thread has run it.
					if (Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] { source, e });
					else
						SyncInvoke.Invoke(InternalHandler, new object[] { source, e });
				}
				else
				{
					DocumentFileEventHandler handler = (DocumentFileEventHandler) DestHandler;
					if (handler != null)
						handler(source, e);
				}
			}
		}
	}
}
