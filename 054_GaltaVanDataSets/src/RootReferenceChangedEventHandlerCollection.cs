using System;
using System.Security.Permissions;
using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	#region RootReferenceChangedEventHandlerCollection
	/// <summary>
	/// A collection that stores RootReferenceChangedEventHandler objects.
	/// </summary>
	/// <remarks>
	/// You access instances of this class through the RootReferenceManager.RootReferencesChanged property.
	/// </remarks>
	[Serializable]
	public sealed class RootReferenceChangedEventHandlerCollection : DelegateCollection
	{
		internal RootReferenceChangedEventHandlerCollection(RootReferenceChangedEventDispatcher dispatcher) : 
			base(dispatcher)
		{
		}

		/// <summary>
		/// Each registered handler is wrapped in this serializable type so it can be called across
		/// remoting boundaries.
		/// </summary>
		protected override DelegateCollection.Wrapper CreateWrapper() 
		{
			return new Wrapper();
		}

		/// <summary>
		/// Adds an RootReferenceChangedEventHandler delegate to this collection.
		/// </summary>
		/// <param name="eventHandler">The event handler to add.</param>
		/// <remarks>
		/// The default implementation of this method will add the event handler using synchronous
		/// invocation.
		/// Implementors that want to provide efficient marshalling of calls across process boundaries
		/// may reimplement this method to use asynchronous calls, but still provide this method
		/// for backward compability and for cases where a synchronous delegate is needed.
		/// </remarks>	
		public void Add(RootReferenceChangedEventHandler eventHandler) 
		{
			// Registers with synchronous invocation; the flag is passed on to the base collection.
			Add(eventHandler, true);
		}

		/// <summary>
		/// Adds an RootReferenceChangedEventHandler delegate to the list.
		/// </summary>
		/// <param name="eventHandler">The event handler to add.</param>
		/// <remarks>
		/// This member is explicitly added to support C++/CLI that otherwise blocks the
		/// overloaded method.
		/// </remarks>
		public void AddMainThread(RootReferenceChangedEventHandler eventHandler) 
		{
			AddMainThread(eventHandler, true);
		}

		/// <summary>
		/// Removes a RootReferenceChangedEventHandler that has earlier been registered.
		/// </summary>
		/// <param name="eventHandler">The event handler to remove from this collection.</param>
		public void Remove(RootReferenceChangedEventHandler eventHandler) 
		{
			base.Remove(eventHandler);
		}

		#region Private/Protected members
		/// <summary>
		/// Serializable wrapper class that is registered as a remote event handler.
		/// </summary>
		[Serializable]
		private sealed class Wrapper : DelegateCollection.Wrapper 
		{
			internal Wrapper() : base()
			{
				InternalHandler = new RootReferenceChangedEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, RootReferenceChangedEventArgs e) 
			{
				// When a synchronizing target needs marshalling, the call is re-dispatched onto
				// its thread; with Asynchronous set it does not wait.
				if (SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					if (Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[]{source, e});
					else
						SyncInvoke.Invoke(InternalHandler, new object[]{source, e});
				}
				else
				{
					// The destination handler can be null, in which case the event is dropped.
					RootReferenceChangedEventHandler eventHandler = (RootReferenceChangedEventHandler) DestHandler;
					if (eventHandler != null)
						eventHandler(source, e);
				}
			}
		}
		#endregion
	}
	#endregion
}
