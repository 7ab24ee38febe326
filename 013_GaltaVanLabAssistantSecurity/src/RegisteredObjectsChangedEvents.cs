/*
 * Defines the event that reports access controlled objects that were added or changed, together
 * with their access control lists. The arguments carry FullAcoInfo entries, and a dispatcher and a
 * typed handler collection deliver them. Invoke calls local handlers synchronously, then calls
 * remote handlers through InvokeRemoteHandlers. A Wrapper for each registration forwards each call
 * to its destination handler. It marshals the call to its SyncInvoke thread with Invoke, or with
 * BeginInvoke when Asynchronous is set.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The access controlled objects that were added or changed, with their access control lists.
	/// </summary>
	[Serializable]
	public class RegisteredObjectsChangedEventArgs : EventArgs
	{
		private FullAcoInfo[] changedObjects;

		public RegisteredObjectsChangedEventArgs(FullAcoInfo[] changedObjects)
		{
			// Holds the caller's array without copying or checking it.
			this.changedObjects = changedObjects;
		}

		public FullAcoInfo[] ChangedObjects
		{
			get { return changedObjects; }
		}
	}

	public sealed class RegisteredObjectsChangedEventDispatcher : DelegateDispatcher
	{
		private RegisteredObjectsChangedEventHandlerCollection collection;

		public RegisteredObjectsChangedEventDispatcher() : base(false)
		{
		}

		/// <summary>
		/// Lets the caller choose allowSynchronous; the other constructor always uses false.
		/// </summary>
		public RegisteredObjectsChangedEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		public RegisteredObjectsChangedEventHandlerCollection Collection
		{
			get
			{
				// The collection is created lazily under lock so that concurrent first access
				// yields one instance.
				lock(this)
				{
					if(collection == null)
						collection = new RegisteredObjectsChangedEventHandlerCollection(this);

					return collection;
				}
			}
		}

		public void Invoke(object sender, RegisteredObjectsChangedEventArgs e)
		{
			RegisteredObjectsChangedEventHandler localHandlers = (RegisteredObjectsChangedEventHandler)LocalHandlers;
			// The local delegate is read into a variable once, so the null check and the call use
			// the same delegate.
			if(localHandlers != null)
				localHandlers(sender, e);
			if(HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] {sender, e});
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args,
			AsyncCallback ac, object state)
		{
			// Unpacks the two-item array built by Invoke, with the sender first and the event
			// arguments second.
			return ((RegisteredObjectsChangedEventHandler)d).BeginInvoke(
				args[0], (RegisteredObjectsChangedEventArgs)args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((RegisteredObjectsChangedEventHandler)d).EndInvoke(ar);
		}
	}

	[Serializable()]
	public sealed class RegisteredObjectsChangedEventHandlerCollection : DelegateCollection 
	{ 
		internal RegisteredObjectsChangedEventHandlerCollection(RegisteredObjectsChangedEventDispatcher dispatcher)
			: base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new RegisteredObjectsChangedEventHandlerCollection.Wrapper();
		}

		public void Add (RegisteredObjectsChangedEventHandler eventHandler)  
		{ 
			// Forwards to the base Add with true, just as AddMainThread does for its own overload.
			Add (eventHandler, true);
		}
		
		public void AddMainThread (RegisteredObjectsChangedEventHandler eventHandler)  
		{ 
			AddMainThread (eventHandler, true);
		}

		public void Remove (RegisteredObjectsChangedEventHandler eventHandler)  
		{ 
			base.Remove (eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				this.InternalHandler = new RegisteredObjectsChangedEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, RegisteredObjectsChangedEventArgs e)
			{
				if(SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					// Asynchronous decides whether the raising thread waits. BeginInvoke returns
					// at once, while Invoke blocks until the handler finishes on the SyncInvoke
					// thread.
					if(Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] {source, e});
					else
						SyncInvoke.Invoke(InternalHandler, new object[] {source, e});
				}
				else
				{
					RegisteredObjectsChangedEventHandler dest = (RegisteredObjectsChangedEventHandler)DestHandler;
					if(dest != null)
						dest(source, e);
				}
			}
		}
	}
}
