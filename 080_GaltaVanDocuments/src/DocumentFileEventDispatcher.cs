/*
 * Dispatches DocumentFileEventHandler calls: Invoke runs local handlers directly, then hands
 * sender and event to the base class for remote handlers, whose asynchronous calls go through the
 * two Do overrides. Handlers are registered through a collection created on first access.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.Documents
{
	/// <summary>
	/// Sends document file events to the handlers added through its <see cref="Collection"/>.
	/// </summary>
	public sealed class DocumentFileEventDispatcher : DelegateDispatcher
	{
		private DocumentFileEventHandlerCollection collection;

		public DocumentFileEventDispatcher() : base(false)
		{
		}

		public DocumentFileEventHandlerCollection Collection
		{
			get
			{
				// The lock makes concurrent first reads create only one collection.
				lock (this)
				{
					if (collection == null)
						collection = new DocumentFileEventHandlerCollection(this);
					return collection;
				}
			}
		}

		public void Invoke(object sender, DocumentFileEventArgs e)
		{
			// Local handlers run synchronously, on the caller's thread, before any remote ones.
			DocumentFileEventHandler local = (DocumentFileEventHandler) LocalHandlers;
			if (local != null)
				local(sender, e);
			if (HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] { sender, e });
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			// args holds the sender then the event, in the order Invoke packs them.
			return ((DocumentFileEventHandler) d).BeginInvoke(args[0], (DocumentFileEventArgs) args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((DocumentFileEventHandler) d).EndInvoke(ar);
		}
	}
}
