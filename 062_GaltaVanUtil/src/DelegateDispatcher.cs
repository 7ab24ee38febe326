using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Remoting;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// Raises one kind of event to the handlers that its <see cref="DelegateCollection"/> holds.
	/// Local handlers form one delegate (LocalHandlers) that a subclass calls on the raiser's
	/// thread; handlers whose target is a remote object are called asynchronously, one by one,
	/// through DoBeginInvoke, so a slow or lost client cannot block the raiser. A remote handler
	/// whose call fails is dropped, together with the other handlers of the same recipient.
	/// When the dispatcher gains its first handler or loses its last, HandlersChangedSynchronized
	/// is raised under a lock that orders these notifications with the changes, then HandlersChanged.
	/// </summary>
	public abstract class DelegateDispatcher : MarshalByRefObject
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DelegateDispatcher));

		private static ISynchronizeInvoke mainThreadInvoker;
		private static IRecipientIdRetriever recipientIdRetriever;

		private readonly bool allowSynchronous;
		private readonly object handlersLock = new object();
		private readonly object changeLock = new object();
		private Delegate localHandlers;
		private Delegate[] remoteHandlers = new Delegate[0];

		/// <summary>Raised after the dispatcher became empty or stopped being empty.</summary>
		public event EventHandler HandlersChanged;

		/// <summary>As <see cref="HandlersChanged"/>, raised before it, one at a time and before any later change.</summary>
		public event EventHandler HandlersChangedSynchronized;

		protected DelegateDispatcher(bool allowSynchronous)
		{
			this.allowSynchronous = allowSynchronous;
		}

		/// <summary>The dispatcher lives as long as its raiser, also for remote subscribers.</summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>The main (GUI) thread's invoker, that AddMainThread handlers are called through.</summary>
		public static ISynchronizeInvoke MainThreadInvoker
		{
			get { return mainThreadInvoker; }
			set { mainThreadInvoker = value; }
		}

		public static IRecipientIdRetriever RecipientIdRetriever
		{
			get { return recipientIdRetriever; }
			set { recipientIdRetriever = value; }
		}

		/// <summary>False: handlers marshalled to another thread are always called without waiting.</summary>
		public bool AllowSynchronous
		{
			get { return allowSynchronous; }
		}

		protected Delegate LocalHandlers
		{
			get { return localHandlers; }
		}

		protected bool HasRemoteHandlers
		{
			get { return remoteHandlers.Length > 0; }
		}

		public bool IsEmpty
		{
			get { return localHandlers == null && remoteHandlers.Length == 0; }
		}

		internal static bool IsRemote(Delegate handler)
		{
			return handler.Target != null && RemotingServices.IsTransparentProxy(handler.Target);
		}

		/// <summary>Runs a change of the handlers and raises the change events if it flipped IsEmpty.</summary>
		private bool Change(Func<bool> change)
		{
			bool changed, flipped;
			lock (changeLock)
			{
				bool wasEmpty = IsEmpty;
				lock (handlersLock)
					changed = change();
				flipped = wasEmpty != IsEmpty;
				EventHandler synchronizedHandlers = HandlersChangedSynchronized;
				if (flipped && synchronizedHandlers != null)
					synchronizedHandlers(this, EventArgs.Empty);
			}
			EventHandler handlers = HandlersChanged;
			if (flipped && handlers != null)
				handlers(this, EventArgs.Empty);
			return changed;
		}

		internal void AddLocal(Delegate handler)
		{
			Change(delegate {
				localHandlers = Delegate.Combine(localHandlers, handler);
				return true;
			});
		}

		internal void RemoveLocal(Delegate handler)
		{
			Change(delegate {
				localHandlers = Delegate.Remove(localHandlers, handler);
				return true;
			});
		}

		internal void AddRemote(Delegate handler)
		{
			Change(delegate {
				List<Delegate> list = new List<Delegate>(remoteHandlers);
				list.Add(handler);
				remoteHandlers = list.ToArray();
				return true;
			});
		}

		internal bool RemoveRemote(Delegate handler)
		{
			return Change(delegate {
				List<Delegate> list = new List<Delegate>(remoteHandlers);
				int i = list.IndexOf(handler);
				if (i < 0)
					return false;
				list.RemoveAt(i);
				remoteHandlers = list.ToArray();
				return true;
			});
		}

		/// <summary>Begins a call of every remote handler with args and returns without waiting.</summary>
		protected void InvokeRemoteHandlers(object[] args)
		{
			Delegate[] handlers = remoteHandlers;
			foreach (Delegate handler in handlers)
			{
				try
				{
					DoBeginInvoke(handler, args, new AsyncCallback(RemoteCallEnded), handler);
				}
				catch (Exception e)
				{
					DropRecipient(handler, e);
				}
			}
		}

		private void RemoteCallEnded(IAsyncResult ar)
		{
			Delegate handler = (Delegate) ar.AsyncState;
			try
			{
				DoEndInvoke(handler, ar);
			}
			catch (Exception e)
			{
				DropRecipient(handler, e);
			}
		}

		private void DropRecipient(Delegate failed, Exception e)
		{
			dbgLogger.Warn("Remote event handler failed and is removed", e);
			object recipient = RecipientOf(failed);
			Change(delegate {
				List<Delegate> list = new List<Delegate>(remoteHandlers);
				list.RemoveAll(delegate(Delegate d) {
					return d == failed || (recipient != null && recipient.Equals(RecipientOf(d)));
				});
				remoteHandlers = list.ToArray();
				return true;
			});
		}

		private static object RecipientOf(Delegate handler)
		{
			IRecipientIdRetriever retriever = recipientIdRetriever;
			MarshalByRefObject mbr = handler.Target as MarshalByRefObject;
			if (retriever == null || mbr == null)
				return null;
			try
			{
				return retriever.GetRecipientId(mbr);
			}
			catch (Exception)
			{
				return null;
			}
		}

		protected abstract IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state);

		protected abstract void DoEndInvoke(Delegate d, IAsyncResult ar);
	}
}
