/*
 * Raises PropertyValueChangedEventHandler events. Invoke calls the local handlers directly on the
 * caller's thread, then passes the sender and args to the base for the remote handlers.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	public sealed class PropertyValueChangedEventDispatcher : DelegateDispatcher
	{
		private PropertyValueChangedEventHandlerCollection collection;

		public PropertyValueChangedEventDispatcher() : base(false)
		{
		}

		public PropertyValueChangedEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		public PropertyValueChangedEventHandlerCollection Collection
		{
			get
			{
				// The collection is created lazily, once, under the lock, so concurrent first
				// reads share one collection.
				lock(this)
				{
					if(collection == null)
						collection = new PropertyValueChangedEventHandlerCollection(this);

					return collection;
				}
			}
		}

		public void Invoke(object sender, PropertyValueChangedEventArgs e)
		{
			PropertyValueChangedEventHandler localHandlers = (PropertyValueChangedEventHandler)LocalHandlers;
			if(localHandlers != null)
				localHandlers(sender, e);
			if(HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] {sender, e});
		}

		/// <summary>
		/// A typed bridge for the base's asynchronous calls. The args must be the sender followed
		/// by the event args, the order that Invoke builds.
		/// </summary>
		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args,
			AsyncCallback ac, object state)
		{
			return ((PropertyValueChangedEventHandler)d).BeginInvoke(
				args[0], (PropertyValueChangedEventArgs)args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((PropertyValueChangedEventHandler)d).EndInvoke(ar);
		}
	}
}
