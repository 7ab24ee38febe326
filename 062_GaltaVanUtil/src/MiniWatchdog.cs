using System;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// A watchdog on something that should happen regularly: each <see cref="Reset"/> restarts the
	/// timeout, and when the timeout passes without one the watchdog warns in the logger, once until
	/// the next Reset (which then logs that it came back). Dispose stops it.
	/// </summary>
	public class MiniWatchdog : IDisposable
	{
		private readonly TimeSpan timeout;
		private readonly string name;
		private readonly ILogger logger;
		private readonly object syncRoot = new object();
		private Timer timer;
		private bool expired;

		public MiniWatchdog(TimeSpan timeout, string name, ILogger logger)
		{
			this.timeout = timeout;
			this.name = name;
			this.logger = logger;
			timer = new Timer(Expire, null, timeout, Timeout.InfiniteTimeSpan);
		}

		/// <summary>Restarts the timeout: what the watchdog waits for has happened.</summary>
		public void Reset()
		{
			bool cameBack;
			lock (syncRoot)
			{
				if (timer == null)
					return;
				timer.Change(timeout, Timeout.InfiniteTimeSpan);
				cameBack = expired;
				expired = false;
			}
			if (cameBack && logger != null)
				logger.Info(string.Format("Watchdog '{0}' reset again after it expired", name));
		}

		private void Expire(object state)
		{
			lock (syncRoot)
			{
				if (timer == null || expired)
					return;
				expired = true;
			}
			if (logger != null)
				logger.Warn(string.Format("Watchdog '{0}' expired: no reset for {1} s", name, timeout.TotalSeconds));
		}

		public void Dispose()
		{
			lock (syncRoot)
			{
				if (timer == null)
					return;
				timer.Dispose();
				timer = null;
			}
		}
	}
}
