using System;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// A timer that raises Tick on a pool thread every Interval milliseconds while Enabled, for
	/// code without a message loop. Ticks never overlap: the next one is timed from the end of the
	/// last. With SnappyStart the first tick comes at once when enabled. A tick runs holding
	/// SyncRootMonitor, else SyncRootObject, when one is set; a tick that got the lock after the
	/// timer was stopped is skipped. An exception from a handler is logged.
	/// </summary>
	public class VanillaTimer : ITimer
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(VanillaTimer));

		private readonly object stateLock = new object();
		private readonly Timer timer;
		private int interval = 100;
		private bool enabled;
		private bool snappyStart;
		private int generation;
		private MonitorBase syncRootMonitor;
		private object syncRootObject;

		public event EventHandler Tick;

		public VanillaTimer()
		{
			timer = new Timer(new TimerCallback(OnTimer), null, Timeout.Infinite, Timeout.Infinite);
		}

		public VanillaTimer(EventHandler eventHandler, int msInterval) : this()
		{
			Tick += eventHandler;
			interval = msInterval;
		}

		public VanillaTimer(EventHandler eventHandler, TimeSpan interval)
			: this(eventHandler, (int)interval.TotalMilliseconds)
		{
		}

		public MonitorBase SyncRootMonitor
		{
			get { return syncRootMonitor; }
			set { syncRootMonitor = value; }
		}

		public object SyncRootObject
		{
			get { return syncRootObject; }
			set { syncRootObject = value; }
		}

		public bool SnappyStart
		{
			get { return snappyStart; }
			set { snappyStart = value; }
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				lock (stateLock)
				{
					if (value == enabled)
						return;
					enabled = value;
					generation++;
					timer.Change(enabled ? (snappyStart ? 0 : interval) : Timeout.Infinite, Timeout.Infinite);
				}
			}
		}

		/// <summary>Milliseconds between ticks; a change restarts the wait for the next tick.</summary>
		public int Interval
		{
			get { return interval; }
			set
			{
				if (value <= 0)
					throw new ArgumentOutOfRangeException("value", "The interval must be positive");
				lock (stateLock)
				{
					interval = value;
					if (enabled)
					{
						generation++;
						timer.Change(interval, Timeout.Infinite);
					}
				}
			}
		}

		public void Start()
		{
			Enabled = true;
		}

		public void Stop()
		{
			Enabled = false;
		}

		public void Dispose()
		{
			Enabled = false;
			timer.Dispose();
		}

		private void OnTimer(object state)
		{
			int myGeneration;
			lock (stateLock)
			{
				if (!enabled)
					return;
				myGeneration = generation;
			}
			MonitorBase monitor = syncRootMonitor;
			object syncObject = syncRootObject;
			if (monitor != null)
			{
				using (monitor.Lock())
					RaiseTick(myGeneration);
			}
			else if (syncObject != null)
			{
				lock (syncObject)
					RaiseTick(myGeneration);
			}
			else
			{
				RaiseTick(myGeneration);
			}
			lock (stateLock)
			{
				if (enabled && generation == myGeneration)
					timer.Change(interval, Timeout.Infinite);
			}
		}

		private void RaiseTick(int myGeneration)
		{
			lock (stateLock)
			{
				if (!enabled || generation != myGeneration)
					return;
			}
			EventHandler handler = Tick;
			if (handler == null)
				return;
			try
			{
				handler(this, EventArgs.Empty);
			}
			catch (Exception e)
			{
				dbgLogger.Error("Exception in timer tick handler", e);
			}
		}
	}
}
