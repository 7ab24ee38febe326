using System;
using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.Util
{
	/// <summary>
	/// One thread, of a given priority, that runs the handlers of its ScheduledTimers when they
	/// fall due. The thread starts with the first timer enabled and is a background thread.
	/// </summary>
	public class TimerScheduler
	{
		private static TimerScheduler lowPriority;

		private readonly ThreadPriority priority;
		private readonly List<ScheduledTimer> timers = new List<ScheduledTimer>();
		private Thread thread;

		public TimerScheduler() : this(ThreadPriority.Normal)
		{
		}

		public TimerScheduler(ThreadPriority priority)
		{
			this.priority = priority;
		}

		/// <summary>
		/// The scheduler shared by timers whose work may wait behind everything else.
		/// </summary>
		public static TimerScheduler LowPriority
		{
			get
			{
				lock (typeof(TimerScheduler))
				{
					if (lowPriority == null)
						lowPriority = new TimerScheduler(ThreadPriority.BelowNormal);
					return lowPriority;
				}
			}
		}

		internal void Add(ScheduledTimer timer)
		{
			lock (timers)
			{
				if (!timers.Contains(timer))
					timers.Add(timer);
				if (thread == null)
				{
					thread = new Thread(Run);
					thread.Name = "TimerScheduler";
					thread.Priority = priority;
					thread.IsBackground = true;
					thread.Start();
				}
				Monitor.Pulse(timers);
			}
		}

		internal void Remove(ScheduledTimer timer)
		{
			lock (timers)
				timers.Remove(timer);
		}

		private void Run()
		{
			while (true)
			{
				ScheduledTimer due = null;
				lock (timers)
				{
					TickCount now = TickCount.Now;
					TimeSpan wait = TimeSpan.FromMilliseconds(Timeout.Infinite);
					foreach (ScheduledTimer timer in timers)
					{
						if (timer.dueTime <= now)
						{
							due = timer;
							break;
						}
						TimeSpan left = timer.dueTime - now;
						if (wait < TimeSpan.Zero || left < wait)
							wait = left;
					}
					if (due == null)
					{
						Monitor.Wait(timers, wait);
						continue;
					}
					due.dueTime = now + TimeSpan.FromMilliseconds(due.Interval);
				}
				due.Fire();
			}
		}
	}
}
