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
	/// </summary>
	public abstract class DelegateDispatcher
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DelegateDispatcher));

		private static ISynchronizeInvoke mainThreadInvoker;
		private static IRecipientIdRetriever recipientIdRetriever;

		private readonly bool allowSynchronous;
		private readonly object handlersLock = new object();
		private Delegate localHandlers;
		private Delegate[] remoteHandlers = new Delegate[0];

		protected DelegateDispatcher(bool allowSynchronous)
		{
			this.allowSynchronous = allowSynchronous;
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

		internal void AddLocal(Delegate handler)
		{
			lock (handlersLock)
				localHandlers = Delegate.Combine(localHandlers, handler);
		}

		internal void RemoveLocal(Delegate handler)
		{
			lock (handlersLock)
				localHandlers = Delegate.Remove(localHandlers, handler);
		}

		internal void AddRemote(Delegate handler)
		{
			lock (handlersLock)
			{
				List<Delegate> list = new List<Delegate>(remoteHandlers);
				list.Add(handler);
				remoteHandlers = list.ToArray();
			}
		}

		internal bool RemoveRemote(Delegate handler)
		{
			lock (handlersLock)
			{
				List<Delegate> list = new List<Delegate>(remoteHandlers);
				int i = list.IndexOf(handler);
				if (i < 0)
					return false;
				list.RemoveAt(i);
				remoteHandlers = list.ToArray();
				return true;
			}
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
			lock (handlersLock)
			{
				List<Delegate> list = new List<Delegate>(remoteHandlers);
				list.RemoveAll(delegate(Delegate d) {
					return d == failed || (recipient != null && recipient.Equals(RecipientOf(d)));
				});
				remoteHandlers = list.ToArray();
			}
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
