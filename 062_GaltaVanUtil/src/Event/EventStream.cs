using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.Util.Event
{
	/// <summary>
	/// A listener that queues the events it gets, for a thread of its own to take one by one with
	/// awaitEvent. terminateStream ends the stream: the reader then gets a termination marker (an
	/// object that is no event of the source) after the events queued before it.
	/// </summary>
	public class EventStream : ImmediateListener
	{
		private sealed class Termination
		{
		}

		private readonly Queue<object> events = new Queue<object>();
		private bool terminationTaken;

		public EventStream()
		{
		}

		object ImmediateListener.handleEvent(object _event)
		{
			lock (events)
			{
				events.Enqueue(_event);
				Monitor.PulseAll(events);
			}
			return null;
		}

		/// <summary>Blocks until an event is queued and returns it.</summary>
		/// <exception cref="ThreadInterruptedException">raised if the thread is interrupted</exception>
		public object awaitEvent()
		{
			lock (events)
			{
				while (events.Count == 0)
					Monitor.Wait(events);
				object _event = events.Dequeue();
				if (_event is Termination)
				{
					terminationTaken = true;
					Monitor.PulseAll(events);
				}
				return _event;
			}
		}

		/// <summary>Queues the termination marker; with wait, blocks until the reader has taken it.</summary>
		public void terminateStream(bool wait)
		{
			lock (events)
			{
				terminationTaken = false;
				events.Enqueue(new Termination());
				Monitor.PulseAll(events);
				while (wait && !terminationTaken)
					Monitor.Wait(events);
			}
		}
	}
}
