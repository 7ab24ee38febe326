/*
 * Wraps a System.Threading.Timer so that the caller's callback always runs through Run, which
 * catches and logs any exception the callback throws. Change and Dispose pass straight to the
 * inner timer, with Timer's own meaning of due time and period.
 */
using System;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// A System.Threading.Timer whose callback is guarded: an exception that escapes it is logged
	/// instead of ending the process.
	/// </summary>
	public sealed class TimerEx : IDisposable
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(TimerEx));

		private readonly TimerCallback callback;
		private readonly Timer timer;

		public TimerEx(TimerCallback callback, object state, int dueTime, int period)
		{
			this.callback = callback;
			// The timer is given Run, not the caller's callback, so the guard applies to every
			// tick; the state object is passed through unchanged.
			timer = new Timer(new TimerCallback(Run), state, dueTime, period);
		}

		public TimerEx(TimerCallback callback, object state, long dueTime, long period)
		{
			this.callback = callback;
			timer = new Timer(new TimerCallback(Run), state, dueTime, period);
		}

		public TimerEx(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
		{
			this.callback = callback;
			timer = new Timer(new TimerCallback(Run), state, dueTime, period);
		}

		public bool Change(int dueTime, int period)
		{
			return timer.Change(dueTime, period);
		}

		public bool Change(long dueTime, long period)
		{
			return timer.Change(dueTime, period);
		}

		public bool Change(TimeSpan dueTime, TimeSpan period)
		{
			return timer.Change(dueTime, period);
		}

		public void Dispose()
		{
			timer.Dispose();
		}

		private void Run(object state)
		{
			try
			{
				callback(state);
			}
			catch (Exception e)
			{
				// Only this tick ends here; later ticks still run.
				dbgLogger.Error("Exception in timer callback", e);
			}
		}
	}
}
