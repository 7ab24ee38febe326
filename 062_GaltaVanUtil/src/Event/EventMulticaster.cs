using System.Collections.Generic;

namespace GaltaVan.Util.Event
{
	/// <summary>
	/// Holds a list of listeners and hands each event to all of them, in the order they were added.
	/// Subclasses turn an event into the listener's own call in callListener. An
	/// <see cref="ImmediateListener"/> gets the event through handleEvent, and a
	/// <see cref="MainThreadListener"/> gets the call on the main thread.
	/// </summary>
	public abstract class EventMulticaster
	{
		private readonly object syncObject;
		private IEventListener[] listeners = new IEventListener[0];

		protected EventMulticaster() : this((object) null)
		{
		}

		/// <summary>The list is changed under syncObject; with null, under the multicaster.</summary>
		protected EventMulticaster(object syncObject)
		{
			this.syncObject = syncObject ?? this;
		}

		/// <summary>Starts with the listeners of src, and locks on its own.</summary>
		protected EventMulticaster(EventMulticaster src) : this((object) null)
		{
			listeners = src.Listeners;
		}

		protected abstract object callListener(IEventListener eventListener, object _event);

		public IEventListener[] Listeners
		{
			get { return (IEventListener[]) listeners.Clone(); }
		}

		public int NumListeners
		{
			get { return listeners.Length; }
		}

		public virtual int numListeners()
		{
			return listeners.Length;
		}

		public void addListener(IEventListener listener)
		{
			lock (syncObject)
			{
				List<IEventListener> list = new List<IEventListener>(listeners);
				list.Add(listener);
				listeners = list.ToArray();
			}
			listenerAdded(listener);
		}

		/// <summary>
		/// Drops the listener, or the <see cref="MainThreadListener"/> that wraps it. A listener
		/// added twice is dropped once.
		/// </summary>
		public void removeListener(IEventListener listener)
		{
			IEventListener removed;
			lock (syncObject)
			{
				List<IEventListener> list = new List<IEventListener>(listeners);
				int i = list.FindIndex(delegate(IEventListener l) {
					MainThreadListener wrapper = l as MainThreadListener;
					return l == listener || (wrapper != null && wrapper.Listener == listener);
				});
				if (i < 0)
					return;
				removed = list[i];
				list.RemoveAt(i);
				listeners = list.ToArray();
			}
			listenerRemoved(removed);
		}

		public void removeAllListeners()
		{
			IEventListener[] removed;
			lock (syncObject)
			{
				removed = listeners;
				listeners = new IEventListener[0];
			}
			foreach (IEventListener listener in removed)
				listenerRemoved(listener);
		}

		/// <summary>Called after a listener has been added.</summary>
		protected virtual void listenerAdded(IEventListener listener)
		{
		}

		/// <summary>Called after a listener (or the wrapper holding it) has been removed.</summary>
		protected virtual void listenerRemoved(IEventListener listener)
		{
		}

		/// <summary>
		/// Calls every listener with the event. The list is read once, so listeners added or
		/// removed meanwhile take effect from the next event.
		/// </summary>
		public void callListeners(object _event)
		{
			IEventListener[] current = listeners;
			for (int i = 0; i < current.Length; i++)
				doCallListener(current[i], _event);
		}

		protected object doCallListener(IEventListener listener, object _event)
		{
			MainThreadListener mainThreadListener = listener as MainThreadListener;
			if (mainThreadListener != null)
			{
				mainThreadListener.Post(this, _event);
				return null;
			}
			ImmediateListener immediateListener = listener as ImmediateListener;
			if (immediateListener != null)
				return immediateListener.handleEvent(_event);
			return callListener(listener, _event);
		}

		internal object Deliver(IEventListener listener, object _event)
		{
			return doCallListener(listener, _event);
		}
	}
}
