using System;
using System.Threading;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace GaltaVan.Util
{
	/// <summary>
	/// Calls a method on a pool thread a fixed delay after <see cref="Trig"/>. Triggers that come
	/// while a call is pending join it, so a burst of triggers gives one call; a trigger during
	/// the call gives one more. Dispose drops a pending call.
	/// </summary>
	public class DelayCaller : IDisposable
	{
		private readonly object m_sync = new object();
		private readonly TimeSpan m_delay;
		private readonly MethodInvoker m_method;
		private readonly Timer m_timer;
		private bool m_pending;
		private bool m_disposed;

		public DelayCaller(TimeSpan delay, MethodInvoker method)
		{
			m_delay = delay;
			m_method = method;
			m_timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Takes any parameterless void delegate: the parts each declare a MethodInvoker of their own.
		/// </summary>
		public DelayCaller(TimeSpan delay, Delegate method)
			: this(delay, (MethodInvoker)Delegate.CreateDelegate(typeof(MethodInvoker), method.Target, method.Method))
		{
		}

		/// <summary>Asks for a call after the delay, unless one is pending already.</summary>
		public void Trig()
		{
			lock (m_sync)
			{
				if (m_disposed || m_pending)
					return;
				m_pending = true;
				m_timer.Change(m_delay, TimeSpan.FromMilliseconds(Timeout.Infinite));
			}
		}

		private void OnTimer(object state)
		{
			lock (m_sync)
			{
				if (m_disposed || !m_pending)
					return;
				m_pending = false;
			}
			m_method();
		}

		public void Dispose()
		{
			lock (m_sync)
			{
				if (m_disposed)
					return;
				m_disposed = true;
				m_pending = false;
				m_timer.Dispose();
			}
		}
	}
}
