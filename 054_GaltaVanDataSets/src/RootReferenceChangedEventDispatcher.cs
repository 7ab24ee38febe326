using System;
using System.ComponentModel;
using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	#region RootReferenceChangedEventDispatcher
	/// <summary>
	/// Provides support for invoking RootReferenceChanged events on multiple event handlers.
	/// </summary>
	/// <remarks>
	/// This class should normally only be used internally by RootReferenceManager.
	/// You should probably not use this class unless you really know what
	/// you're doing.
	/// </remarks>
	public sealed class RootReferenceChangedEventDispatcher : DelegateDispatcher
	{
		#region Constructors
		/// <summary>
		/// Defaults to disallowing synchronous remote invocation.
		/// </summary>
		public RootReferenceChangedEventDispatcher() : base(false)
		{
		}

		public RootReferenceChangedEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}
		#endregion
		#region Collection property
		/// <summary>
		/// Returns the collection of ISynchronizeInvoke objects handled
		/// by this list invoker component and the RootReferenceChangedEventHandler delegates 
		/// that's been registered in these.
		/// </summary>
		/// <remarks>
		/// Do not invoke the returned collection directly unless you really
		/// know what you're doing. Use the Invoke method of this dispatcher instead.
		/// </remarks>
		public RootReferenceChangedEventHandlerCollection Collection 
		{
			get 
			{
				// Lazily created under the instance lock so concurrent callers share one
				// collection.
				lock (this)
				{
					if(collection == null)
						collection = new RootReferenceChangedEventHandlerCollection(this);
					return collection;
				}
			}
		}
		#endregion
		#region Invoke
		/// <summary>
		/// Invokes registered RootReferenceChangedEventHandler delegates.
		/// </summary>
		/// <param name="sender">The object that raised the event</param>
		/// <param name="e">Event arguments describing the changed root reference.</param>
		/// <remarks>
		/// Local handlers are invoked directly; remote handlers are invoked through the dispatcher.
		/// </remarks>
		public void Invoke(object sender, RootReferenceChangedEventArgs e) 
		{
			// Local handlers run first and synchronously on the caller's thread, before any remote
			// handler is invoked.
			RootReferenceChangedEventHandler h = (RootReferenceChangedEventHandler) LocalHandlers;
			if (h != null)
				h(sender, e);

			if (HasRemoteHandlers)
				InvokeRemoteHandlers(new Object[] {sender, e});
		}
		#endregion

		#region Variables
		private RootReferenceChangedEventHandlerCollection collection; // The collection instance
		#endregion

		#region Privat methods
		protected override IAsyncResult DoBeginInvoke(System.Delegate d, object[] args, AsyncCallback ac, object state)
		{
			// Argument order must match Invoke: sender first, then the event args.
			return ((RootReferenceChangedEventHandler) d).BeginInvoke(args[0], (RootReferenceChangedEventArgs) args[1],	ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar) 
		{
			((RootReferenceChangedEventHandler) d).EndInvoke(ar);
		}
		#endregion
	}
	#endregion
}
