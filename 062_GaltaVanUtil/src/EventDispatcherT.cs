using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A <see cref="DelegateDispatcher"/> for EventHandler&lt;T&gt; events. A subclass may hand
	/// out a collection type of its own by overriding CreateCollection.
	/// </summary>
	public class EventDispatcher<T> : DelegateDispatcher
	{
		private EventHandlerCollection<T> collection;

		/// <summary>Defaults to disallowing synchronous invocation.</summary>
		public EventDispatcher() : base(false)
		{
		}

		public EventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		public EventHandlerCollection<T> Collection
		{
			get
			{
				lock (this)
				{
					if (collection == null)
						collection = CreateCollection();
					return collection;
				}
			}
		}

		protected virtual EventHandlerCollection<T> CreateCollection()
		{
			return new EventHandlerCollection<T>(this);
		}

		/// <summary>Local handlers run first, on the caller's thread; then the remote ones are begun.</summary>
		public void Invoke(object sender, T e)
		{
			EventHandler<T> local = (EventHandler<T>) LocalHandlers;
			if (local != null)
				local(sender, e);
			if (HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] { sender, e });
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			return ((EventHandler<T>) d).BeginInvoke(args[0], (T) args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((EventHandler<T>) d).EndInvoke(ar);
		}
	}
}
