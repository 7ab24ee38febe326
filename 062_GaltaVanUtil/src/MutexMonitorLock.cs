using System;

namespace GaltaVan.Util
{
	/// <summary>A held <see cref="MutexMonitorStruct"/>; Dispose leaves it.</summary>
	public struct MutexMonitorLock : IDisposable
	{
		private readonly MutexMonitor monitor;

		internal MutexMonitorLock(MutexMonitor monitor)
		{
			this.monitor = monitor;
		}

		public void Dispose()
		{
			monitor.Exit();
		}
	}
}
