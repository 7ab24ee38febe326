using System;
using System.Threading;

namespace GaltaVan.Util
{
	/// <summary>
	/// An event that threads wait on with await. Set wakes one waiter and is then used up when the
	/// semaphore resets automatically (the default), or stays set otherwise; SetLasting stays set
	/// for good, so every later await returns at once (used to tell that a thread has exited).
	/// </summary>
	public class EventSemaphore
	{
		private readonly bool autoReset;
		private bool signaled;
		private bool lasting;

		public EventSemaphore() : this(true)
		{
		}

		public EventSemaphore(bool autoReset)
		{
			this.autoReset = autoReset;
		}

		public bool IsSet
		{
			get { lock (this) return signaled || lasting; }
		}

		public void Set()
		{
			lock (this)
			{
				signaled = true;
				if (autoReset)
					Monitor.Pulse(this);
				else
					Monitor.PulseAll(this);
			}
		}

		public void SetLasting()
		{
			lock (this)
			{
				lasting = true;
				Monitor.PulseAll(this);
			}
		}

		public void clear()
		{
			lock (this)
			{
				signaled = false;
				lasting = false;
			}
		}

		/// <summary>
		/// Waits until the semaphore is set.
		/// </summary>
		public void await()
		{
			await(Timeout.Infinite);
		}

		/// <summary>
		/// Waits at most the given number of milliseconds (Timeout.Infinite: no limit); false when
		/// the time ran out before the semaphore was set.
		/// </summary>
		public bool await(long milliseconds)
		{
			DateTime end = milliseconds < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(milliseconds);
			lock (this)
			{
				while (!signaled && !lasting)
				{
					if (milliseconds < 0)
						Monitor.Wait(this);
					else
					{
						TimeSpan left = end - DateTime.UtcNow;
						if (left <= TimeSpan.Zero || !Monitor.Wait(this, left))
							if (!signaled && !lasting)
								return false;
					}
				}
				if (autoReset && !lasting)
					signaled = false;
				return true;
			}
		}

		public bool await(TimeSpan timeout)
		{
			return await((long)timeout.TotalMilliseconds);
		}
	}
}
