/*
 * Pairs a handler with an interval and registers itself with a TimerScheduler while enabled,
 * recording in dueTime when it is next due. Fire runs the handler and logs any exception instead
 * of letting it escape.
 */
using System;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// A timer whose handler runs on the thread of its TimerScheduler every Interval milliseconds
	/// while it is enabled.
	/// </summary>
	public class ScheduledTimer : IDisposable
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ScheduledTimer));

		private readonly TimerScheduler scheduler;
		private readonly EventHandler handler;
		private int interval;
		private bool enabled;
		internal TickCount dueTime;

		public ScheduledTimer(TimerScheduler scheduler, EventHandler handler, int interval)
		{
			this.scheduler = scheduler;
			this.handler = handler;
			this.interval = interval;
		}

		public int Interval
		{
			get { return interval; }
			set { interval = value; }
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				// Setting the current value again returns early, so enabling twice never adds the
				// timer to the scheduler twice.
				if (value == enabled)
					return;
				enabled = value;
				if (enabled)
				{
					// dueTime is one interval from the moment of enabling; changing Interval
					// afterwards does not move a dueTime already set.
					dueTime = TickCount.Now + TimeSpan.FromMilliseconds(interval);
					scheduler.Add(this);
				}
				else
					scheduler.Remove(this);
			}
		}

		internal void Fire()
		{
			try
			{
				handler(this, EventArgs.Empty);
			}
			catch (Exception e)
			{
				dbgLogger.Error("Unhandled exception in scheduled timer handler", e);
			}
		}

		public void Dispose()
		{
			// Dispose only disables the timer, which takes it off the scheduler.
			Enabled = false;
		}
	}
}
