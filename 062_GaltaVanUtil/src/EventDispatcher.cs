using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A <see cref="DelegateDispatcher"/> for plain EventHandler events: subscribers use Collection,
	/// the owner raises the event with Invoke.
	/// </summary>
	public class EventDispatcher : DelegateDispatcher
	{
		private EventHandlerCollection collection;

		/// <summary>Defaults to disallowing synchronous invocation.</summary>
		public EventDispatcher() : base(false)
		{
		}

		public EventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		public EventHandlerCollection Collection
		{
			get
			{
				lock (this)
				{
					if (collection == null)
						collection = new EventHandlerCollection(this);
					return collection;
				}
			}
		}

		/// <summary>Local handlers run first, on the caller's thread; then the remote ones are begun.</summary>
		public void Invoke(object sender, EventArgs e)
		{
			EventHandler local = (EventHandler) LocalHandlers;
			if (local != null)
				local(sender, e);
			if (HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] { sender, e });
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			return ((EventHandler) d).BeginInvoke(args[0], (EventArgs) args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((EventHandler) d).EndInvoke(ar);
		}
	}
}
