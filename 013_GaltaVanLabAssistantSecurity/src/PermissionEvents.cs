/*
 * Defines the event that reports registered or renamed permissions, with a dispatcher that raises
 * it and a typed collection of its handlers. Invoke runs the local handlers on the calling thread,
 * then forwards the sender and arguments to remote handlers when there are any. A handler added to
 * the collection is reached through a Wrapper. The Wrapper either calls the handler directly or
 * marshals the call to its SyncInvoke thread.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The permissions that were registered or renamed.
	/// </summary>
	[Serializable]
	public class PermissionEventArgs : EventArgs
	{
		private PermissionInfo[] permissions;

		public PermissionEventArgs(PermissionInfo[] permissions)
		{
			// Keeps the caller's array itself, so all handlers get the same instance.
			this.permissions = permissions;
		}

		public PermissionInfo[] Permissions
		{
			get { return permissions; }
		}
	}

	public sealed class PermissionEventDispatcher : DelegateDispatcher
	{
		private PermissionEventHandlerCollection collection;

		public PermissionEventDispatcher() : base(false)
		{
		}

		public PermissionEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		public PermissionEventHandlerCollection Collection
		{
			get
			{
				// The collection is created lazily under lock so that concurrent first access
				// yields one instance.
				lock(this)
				{
					if(collection == null)
						collection = new PermissionEventHandlerCollection(this);

					return collection;
				}
			}
		}

		public void Invoke(object sender, PermissionEventArgs e)
		{
			PermissionEventHandler localHandlers = (PermissionEventHandler)LocalHandlers;
			if(localHandlers != null)
				localHandlers(sender, e);
			// Remote handlers get the sender and arguments packed as a two-item array, which
			// DoBeginInvoke unpacks.
			if(HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] {sender, e});
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args,
			AsyncCallback ac, object state)
		{
			return ((PermissionEventHandler)d).BeginInvoke(
				args[0], (PermissionEventArgs)args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((PermissionEventHandler)d).EndInvoke(ar);
		}
	}

	[Serializable()]
	public sealed class PermissionEventHandlerCollection : DelegateCollection 
	{ 
		internal PermissionEventHandlerCollection(PermissionEventDispatcher dispatcher)
			: base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new PermissionEventHandlerCollection.Wrapper();
		}

		public void Add (PermissionEventHandler eventHandler)  
		{ 
			Add (eventHandler, true);
		}
		
		public void AddMainThread (PermissionEventHandler eventHandler)  
		{ 
			AddMainThread (eventHandler, true);
		}

		public void Remove (PermissionEventHandler eventHandler)  
		{ 
			base.Remove (eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				// InternalHandler points back at this wrapper, so a marshalled call comes back
				// here on the target thread.
				this.InternalHandler = new PermissionEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, PermissionEventArgs e)
			{
				if(SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					if(Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] {source, e});
					else
						SyncInvoke.Invoke(InternalHandler, new object[] {source, e});
				}
				else
				{
					// Reads DestHandler once, so the null check and the call use the same
					// delegate.
					PermissionEventHandler dest = (PermissionEventHandler)DestHandler;
					if(dest != null)
						dest(source, e);
				}
			}
		}
	}
}
