using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Remoting;

namespace GaltaVan.Util
{
	/// <summary>
	/// The handler list of a <see cref="DelegateDispatcher"/>, handed out to those who subscribe.
	/// It travels by value and refers to its dispatcher, so a remote client that subscribes adds
	/// its handler through its own copy: there each handler is wrapped by the subclass's
	/// <see cref="Wrapper"/>, an object of the client's that the server calls back. A handler whose
	/// target is a remote object is called asynchronously by the dispatcher; one whose target is a
	/// control (ISynchronizeInvoke), or that is added with AddMainThread, is wrapped so that it runs
	/// on that control's (or the main) thread; any other handler is called directly.
	/// </summary>
	[Serializable]
	public abstract class DelegateCollection
	{
		/// <summary>
		/// Stands between the dispatcher and one handler: the dispatcher calls InternalHandler,
		/// which the subclass points at a method that calls DestHandler on SyncInvoke's thread
		/// (BeginInvoke when Asynchronous, else Invoke).
		/// </summary>
		protected abstract class Wrapper : MarshalByRefObject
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

			internal DelegateDispatcher Dispatcher
			{
				get { return dispatcher; }
			}

			private DelegateDispatcher dispatcher;

			/// <summary>A wrapper lives as long as its handler is added.</summary>
			public override object InitializeLifetimeService()
			{
				return null;
			}

			internal void Init(Delegate destHandler, ISynchronizeInvoke syncInvoke, bool asynchronous, DelegateDispatcher dispatcher)
			{
				this.dispatcher = dispatcher;
				this.destHandler = destHandler;
				this.syncInvoke = syncInvoke;
				this.asynchronous = asynchronous;
			}
		}

		private readonly DelegateDispatcher dispatcher;
		[NonSerialized]
		private readonly List<Wrapper> wrappers = new List<Wrapper>();
		/// <summary>
		/// The wrappers added through copies of remote collections: each read of a remote
		/// collection is a new copy, so they are kept here, for this application domain.
		/// </summary>
		private static readonly List<Wrapper> remoteWrappers = new List<Wrapper>();

		protected DelegateCollection(DelegateDispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
		}

		private bool IsRemoteDispatcher
		{
			get { return RemotingServices.IsTransparentProxy(dispatcher); }
		}

		private List<Wrapper> Wrappers
		{
			get { return IsRemoteDispatcher ? remoteWrappers : wrappers; }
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
			if (syncInvoke == null && !IsRemoteDispatcher)
			{
				dispatcher.AddLocal(eventHandler);
				return;
			}
			Wrapper wrapper = CreateWrapper();
			wrapper.Init(eventHandler, syncInvoke, asynchronous || !dispatcher.AllowSynchronous, dispatcher);
			lock (Wrappers)
				Wrappers.Add(wrapper);
			if (IsRemoteDispatcher)
				dispatcher.AddRemote(wrapper.Internal);
			else
				dispatcher.AddLocal(wrapper.Internal);
		}

		/// <summary>Removes a handler added before, whichever way it was added.</summary>
		protected void Remove(Delegate eventHandler)
		{
			if (eventHandler == null || (DelegateDispatcher.IsRemote(eventHandler) && dispatcher.RemoveRemote(eventHandler)))
				return;
			Wrapper wrapper;
			List<Wrapper> list = Wrappers;
			lock (list)
			{
				int i = list.FindIndex(delegate(Wrapper w) { return w.Dest.Equals(eventHandler) && w.Dispatcher == dispatcher; });
				if (i < 0)
				{
					if (!IsRemoteDispatcher)
						dispatcher.RemoveLocal(eventHandler);
					return;
				}
				wrapper = list[i];
				list.RemoveAt(i);
			}
			if (IsRemoteDispatcher)
				dispatcher.RemoveRemote(wrapper.Internal);
			else
				dispatcher.RemoveLocal(wrapper.Internal);
		}
	}
}
