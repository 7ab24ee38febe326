using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace GaltaVan.Util.Event
{
	/// <summary>
	/// Wraps a listener so that its events reach it on the main (GUI) thread, the one behind
	/// <see cref="DelegateDispatcher.MainThreadInvoker"/>. Calls are queued in the order they come
	/// and run there one by one; an event that is ICloneable is cloned first, since its sender may
	/// reuse it. When the queue has been emptied, QueueEmpty is raised on the main thread. Without
	/// a main thread invoker, or on the main thread itself, the call is made at once.
	/// </summary>
	public class MainThreadListener : ImmediateListener
	{
		private sealed class Call
		{
			internal EventMulticaster multicaster;
			internal MainThreadListener target;
			internal object _event;
		}

		private static readonly Queue<Call> queue = new Queue<Call>();
		private static bool drainPosted;

		public static event EventHandler QueueEmpty;

		private readonly IEventListener listener;

		public MainThreadListener(IEventListener listener)
		{
			this.listener = listener;
		}

		public IEventListener Listener
		{
			get { return listener; }
		}

		object ImmediateListener.handleEvent(object _event)
		{
			Post(null, _event);
			return null;
		}

		internal void Post(EventMulticaster multicaster, object _event)
		{
			ICloneable cloneable = _event as ICloneable;
			Call call = new Call();
			call.multicaster = multicaster;
			call.target = this;
			call._event = cloneable != null ? cloneable.Clone() : _event;

			ISynchronizeInvoke invoker = DelegateDispatcher.MainThreadInvoker;
			if (invoker == null || !invoker.InvokeRequired)
			{
				lock (queue)
					queue.Enqueue(call);
				Drain();
				return;
			}
			lock (queue)
			{
				queue.Enqueue(call);
				if (drainPosted)
					return;
				drainPosted = true;
			}
			invoker.BeginInvoke(new EventHandler(DrainPosted), new object[] { null, EventArgs.Empty });
		}

		private static void DrainPosted(object sender, EventArgs e)
		{
			lock (queue)
				drainPosted = false;
			Drain();
		}

		private static void Drain()
		{
			while (true)
			{
				Call call;
				lock (queue)
				{
					if (queue.Count == 0)
						break;
					call = queue.Dequeue();
				}
				call.target.Run(call);
			}
			EventHandler handler = QueueEmpty;
			if (handler != null)
				handler(null, EventArgs.Empty);
		}

		private void Run(Call call)
		{
			if (call.multicaster != null)
			{
				call.multicaster.Deliver(listener, call._event);
				return;
			}
			ImmediateListener immediate = listener as ImmediateListener;
			if (immediate != null)
				immediate.handleEvent(call._event);
		}
	}
}
