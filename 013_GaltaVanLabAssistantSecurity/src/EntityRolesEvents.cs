/*
 * Defines the event that reports registered or changed entity roles. It consists of serializable
 * arguments carrying the role array, the handler delegate, a dispatcher and a typed handler
 * collection. A sender raises the event through Invoke, which calls local handlers directly. Then,
 * if there are remote handlers, Invoke hands them the sender and arguments as a two-item array.
 * Each Wrapper in the collection delivers to its destination handler, first moving to its
 * SyncInvoke thread when needed.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The roles that were registered or changed.
	/// </summary>
	[Serializable]
	public class EntityRolesEventArgs : EventArgs
	{
		private EntityRole[] roles;

		public EntityRolesEventArgs(EntityRole[] roles)
		{
			// The array is stored as passed, not copied, so every handler sees the same array
			// instance.
			this.roles = roles;
		}

		public EntityRole[] Roles
		{
			get { return roles; }
		}
	}

	public delegate void EntityRolesEventHandler(object source, EntityRolesEventArgs e);

	public sealed class EntityRolesEventDispatcher : DelegateDispatcher
	{
		private EntityRolesEventHandlerCollection collection;

		public EntityRolesEventDispatcher() : base(false)
		{
		}

		public EntityRolesEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		public EntityRolesEventHandlerCollection Collection
		{
			get
			{
				// The collection is created lazily under lock so that concurrent first access
				// yields one instance.
				lock(this)
				{
					if(collection == null)
						collection = new EntityRolesEventHandlerCollection(this);

					return collection;
				}
			}
		}

		public void Invoke(object sender, EntityRolesEventArgs e)
		{
			EntityRolesEventHandler localHandlers = (EntityRolesEventHandler)LocalHandlers;
			// Handlers registered locally are called on the raising thread before any remote
			// handler.
			if(localHandlers != null)
				localHandlers(sender, e);
			if(HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] {sender, e});
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args,
			AsyncCallback ac, object state)
		{
			// Starts the handler asynchronously; DoEndInvoke completes that call and rethrows any
			// exception the handler threw.
			return ((EntityRolesEventHandler)d).BeginInvoke(
				args[0], (EntityRolesEventArgs)args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((EntityRolesEventHandler)d).EndInvoke(ar);
		}
	}

	[Serializable()]
	public sealed class EntityRolesEventHandlerCollection : DelegateCollection 
	{ 
		internal EntityRolesEventHandlerCollection(EntityRolesEventDispatcher dispatcher)
			: base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new EntityRolesEventHandlerCollection.Wrapper();
		}

		public void Add (EntityRolesEventHandler eventHandler)  
		{ 
			Add (eventHandler, true);
		}
		
		public void AddMainThread (EntityRolesEventHandler eventHandler)  
		{ 
			AddMainThread (eventHandler, true);
		}

		public void Remove (EntityRolesEventHandler eventHandler)  
		{ 
			base.Remove (eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				this.InternalHandler = new EntityRolesEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, EntityRolesEventArgs e)
			{
				// With no SyncInvoke, or when already on its thread, the call goes straight to
				// DestHandler. Otherwise Asynchronous chooses between BeginInvoke, which does not
				// wait, and Invoke, which does.
				if(SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					if(Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] {source, e});
					else
						SyncInvoke.Invoke(InternalHandler, new object[] {source, e});
				}
				else
				{
					EntityRolesEventHandler dest = (EntityRolesEventHandler)DestHandler;
					if(dest != null)
						dest(source, e);
				}
			}
		}
	}
}
