using System;

namespace GaltaVan.Util
{
	/// <summary>A held <see cref="MonitorBase"/>; Dispose leaves it. Dispose once for each Lock().</summary>
	public struct MonitorLock : IDisposable
	{
		private readonly MonitorBase monitor;

		internal MonitorLock(MonitorBase monitor)
		{
			this.monitor = monitor;
		}

		public void Dispose()
		{
			monitor.Exit();
		}
	}
}
