using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace GaltaVan.Util
{
	/// <summary>
	/// The handler list of a <see cref="DelegateDispatcher"/>, handed out to those who subscribe.
	/// It is a MarshalByRefObject, so a remote client that subscribes adds its handler here on the
	/// server. A handler whose target is a remote object is called asynchronously by the
	/// dispatcher; one whose target is a control (ISynchronizeInvoke), or that is added with
	/// AddMainThread, is wrapped by the subclass's <see cref="Wrapper"/> so that it runs on that
	/// control's (or the main) thread; any other handler is called directly.
	/// </summary>
	[Serializable]
	public abstract class DelegateCollection : MarshalByRefObject
	{
		/// <summary>
		/// Stands between the dispatcher and one handler: the dispatcher calls InternalHandler,
		/// which the subclass points at a method that calls DestHandler on SyncInvoke's thread
		/// (BeginInvoke when Asynchronous, else Invoke).
		/// </summary>
		protected abstract class Wrapper
		{
			private Delegate internalHandler;
			private Delegate destHandler;
			private ISynchronizeInvoke syncInvoke;
			private bool asynchronous;

			protected Delegate InternalHandler
			{
				get { return internalHandler; }
				set { internalHandler = value; }
			}

			protected Delegate DestHandler
			{
				get { return destHandler; }
			}

			protected ISynchronizeInvoke SyncInvoke
			{
				get { return syncInvoke; }
			}

			protected bool Asynchronous
			{
				get { return asynchronous; }
			}

			internal Delegate Internal
			{
				get { return internalHandler; }
			}

			internal Delegate Dest
			{
				get { return destHandler; }
			}

			internal void Init(Delegate destHandler, ISynchronizeInvoke syncInvoke, bool asynchronous)
			{
				this.destHandler = destHandler;
				this.syncInvoke = syncInvoke;
				this.asynchronous = asynchronous;
			}
		}

		private readonly DelegateDispatcher dispatcher;
		private readonly List<Wrapper> wrappers = new List<Wrapper>();

		protected DelegateCollection(DelegateDispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
		}

		/// <summary>The collection lives as long as its dispatcher, also for remote subscribers.</summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		protected abstract Wrapper CreateWrapper();

		/// <summary>Adds a handler; asynchronous: a handler marshalled to a control's thread is not waited for.</summary>
		protected void Add(Delegate eventHandler, bool asynchronous)
		{
			if (eventHandler == null)
				return;
			if (DelegateDispatcher.IsRemote(eventHandler))
				dispatcher.AddRemote(eventHandler);
			else
				AddLocal(eventHandler, eventHandler.Target as ISynchronizeInvoke, asynchronous);
		}

		/// <summary>Adds a handler that is called on the thread of <paramref name="syncInvoke"/> (directly when it is null).</summary>
		protected void Add(Delegate eventHandler, ISynchronizeInvoke syncInvoke, bool asynchronous)
		{
			if (eventHandler == null)
				return;
			if (DelegateDispatcher.IsRemote(eventHandler))
				dispatcher.AddRemote(eventHandler);
			else
				AddLocal(eventHandler, syncInvoke, asynchronous);
		}

		/// <summary>Adds a handler that is always called on the main thread.</summary>
		protected void AddMainThread(Delegate eventHandler, bool asynchronous)
		{
			if (eventHandler == null)
				return;
			if (DelegateDispatcher.IsRemote(eventHandler))
				dispatcher.AddRemote(eventHandler);
			else
				AddLocal(eventHandler, DelegateDispatcher.MainThreadInvoker, asynchronous);
		}

		private void AddLocal(Delegate eventHandler, ISynchronizeInvoke syncInvoke, bool asynchronous)
		{
			if (syncInvoke == null)
			{
				dispatcher.AddLocal(eventHandler);
				return;
			}
			Wrapper wrapper = CreateWrapper();
			wrapper.Init(eventHandler, syncInvoke, asynchronous || !dispatcher.AllowSynchronous);
			lock (wrappers)
				wrappers.Add(wrapper);
			dispatcher.AddLocal(wrapper.Internal);
		}

		/// <summary>Removes a handler added before, whichever way it was added.</summary>
		protected void Remove(Delegate eventHandler)
		{
			if (eventHandler == null || dispatcher.RemoveRemote(eventHandler))
				return;
			Wrapper wrapper;
			lock (wrappers)
			{
				int i = wrappers.FindIndex(delegate(Wrapper w) { return w.Dest.Equals(eventHandler); });
				if (i < 0)
				{
					dispatcher.RemoveLocal(eventHandler);
					return;
				}
				wrapper = wrappers[i];
				wrappers.RemoveAt(i);
			}
			dispatcher.RemoveLocal(wrapper.Internal);
		}
	}
}
