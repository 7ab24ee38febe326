/*
 * Presents a timer whose Interval is given in logical milliseconds while the wrapped VanillaTimer
 * runs at that interval divided by SmoothedTime.SpeedUpFactor. The logical value is stored
 * separately and returned as given; every other property, the Tick event, Start and Stop pass
 * straight through to the wrapped timer.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util
{
	public class SpedUpTimer
	{
		private VanillaTimer m_actualTimer;
		private int m_msInterval;

		/// <summary>
		/// Rounds and clamps to at least 1 ms: if SpeedUpFactor were 4, 1000 ms would become 250 ms
		/// and 2 ms would become 1 ms.
		/// </summary>
		private static int SpeedUp(int msInterval)
		{
			int s = (int)Math.Round(
				msInterval / SmoothedTime.SpeedUpFactor);
			if (s < 1)
				s = 1;
			return s;
		}

		private static int SpeedDown(int msInterval)
		{
			int s = (int)Math.Round(
				msInterval * SmoothedTime.SpeedUpFactor);
			if (s < 1)
				s = 1;
			return s;
		}

		public SpedUpTimer()
		{
			m_actualTimer = new VanillaTimer();
			// The logical interval is derived back from the wrapped timer's default interval by
			// multiplying with the factor.
			m_msInterval = SpeedDown(m_actualTimer.Interval);
		}

		public SpedUpTimer(EventHandler eventHandler, int msInterval)
		{
			m_msInterval = msInterval;
			m_actualTimer = new VanillaTimer(eventHandler, SpeedUp(msInterval));
		}

		/// <summary>
		/// The cast truncates fractional milliseconds.
		/// </summary>
		public SpedUpTimer(EventHandler eventHandler, TimeSpan interval)
			: this(eventHandler, (int)interval.TotalMilliseconds)
		{
		}

		public MonitorBase SyncRootMonitor
		{
			set
			{
				m_actualTimer.SyncRootMonitor = value;
			}
			get
			{
				return m_actualTimer.SyncRootMonitor;
			}
		}

		public object SyncRootObject
		{
			set
			{
				m_actualTimer.SyncRootObject = value;
			}
			get
			{
				return m_actualTimer.SyncRootObject;
			}
		}

		public bool Enabled
		{
			set
			{
				m_actualTimer.Enabled = value;
			}
			get
			{
				return m_actualTimer.Enabled;
			}
		}

		public int Interval
		{
			set
			{
				// The lock keeps the pair of intervals consistent, so the getter never reads the
				// logical value while a set is halfway done.
				using (MonitorLock l = SyncRootMonitor.Lock())
				{
					m_actualTimer.Interval = SpeedUp(value);
					m_msInterval = value;
				}
			}
			get
			{
				int interval;
				using (MonitorLock l = SyncRootMonitor.Lock())
				{
					interval = m_msInterval;
				}
				return interval;
			}
		}

		public bool SnappyStart
		{
			set
			{
				m_actualTimer.SnappyStart = value;
			}
			get
			{
				return m_actualTimer.SnappyStart;
			}
		}

		public event EventHandler Tick
		{
			add
			{
				m_actualTimer.Tick += value;
			}
			remove
			{
				m_actualTimer.Tick -= value;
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
	}
}
