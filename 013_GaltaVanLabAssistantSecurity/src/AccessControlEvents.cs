/*
 * Defines the event raised when an access controlled object's access control list changes. It
 * consists of serializable arguments, a handler delegate, a dispatcher that raises the event and a
 * typed handler collection. Invoke calls the handlers registered locally on the calling thread,
 * then passes the same sender and arguments to any remote handlers. The collection's Wrapper moves
 * a call onto the thread of its SyncInvoke target when the caller is on another thread. It uses
 * Invoke for this, or BeginInvoke when Asynchronous is set.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Tells which object's access control list changed, and the list it has now.
	/// </summary>
	[Serializable]
	public class AccessControlEventArgs : EventArgs
	{
		private AcoId acoId;
		private AccessControlList accessControlList;

		public AccessControlEventArgs(AcoId acoId, AccessControlList accessControlList)
		{
			this.acoId = acoId;
			this.accessControlList = accessControlList;
		}

		public AcoId AcoId
		{
			get { return acoId; }
		}

		public AccessControlList AccessControlList
		{
			get { return accessControlList; }
		}
	}

	public delegate void AccessControlEventHandler(object source, AccessControlEventArgs e);

	public sealed class AccessControlEventDispatcher : DelegateDispatcher
	{
		private AccessControlEventHandlerCollection collection;

		/// <summary>
		/// The parameterless constructor passes false for allowSynchronous.
		/// </summary>
		public AccessControlEventDispatcher() : base(false)
		{
		}

		public AccessControlEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		public AccessControlEventHandlerCollection Collection
		{
			get
			{
				// The collection is created lazily under lock so that concurrent first access
				// yields one instance.
				lock(this)
				{
					if(collection == null)
						collection = new AccessControlEventHandlerCollection(this);

					return collection;
				}
			}
		}

		public void Invoke(object sender, AccessControlEventArgs e)
		{
			AccessControlEventHandler localHandlers = (AccessControlEventHandler)LocalHandlers;
			if(localHandlers != null)
				localHandlers(sender, e);
			if(HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] {sender, e});
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args,
			AsyncCallback ac, object state)
		{
			// args holds the sender and the event arguments in the order in which Invoke builds
			// the array.
			return ((AccessControlEventHandler)d).BeginInvoke(
				args[0], (AccessControlEventArgs)args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((AccessControlEventHandler)d).EndInvoke(ar);
		}
	}

	[Serializable()]
	public sealed class AccessControlEventHandlerCollection : DelegateCollection 
	{ 
		internal AccessControlEventHandlerCollection(AccessControlEventDispatcher dispatcher)
			: base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new AccessControlEventHandlerCollection.Wrapper();
		}

		public void Add (AccessControlEventHandler eventHandler)  
		{ 
			// The typed overloads accept only this handler type and forward it to the base with
			// true.
			Add (eventHandler, true);
		}
		
		public void AddMainThread (AccessControlEventHandler eventHandler)  
		{ 
			AddMainThread (eventHandler, true);
		}

		public void Remove (AccessControlEventHandler eventHandler)  
		{ 
			base.Remove (eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				this.InternalHandler = new AccessControlEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, AccessControlEventArgs e)
			{
				if(SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					// Marshals the wrapper's own handler with the same arguments. On the target
					// thread InvokeRequired is false, so that second call reaches DestHandler.
					if(Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] {source, e});
					else
						SyncInvoke.Invoke(InternalHandler, new object[] {source, e});
				}
				else
				{
					AccessControlEventHandler dest = (AccessControlEventHandler)DestHandler;
					if(dest != null)
						dest(source, e);
				}
			}
		}
	}
}
