namespace GaltaVan.Util
{
	/// <summary>A handle on a fair <see cref="MutexMonitor"/>; Create makes one.</summary>
	public struct MutexMonitorStruct
	{
		private readonly MutexMonitor monitor;

		private MutexMonitorStruct(MutexMonitor monitor)
		{
			this.monitor = monitor;
		}

		public static MutexMonitorStruct Create()
		{
			return new MutexMonitorStruct(new MutexMonitor());
		}

		public MutexMonitorLock Lock()
		{
			monitor.Enter();
			return new MutexMonitorLock(monitor);
		}
	}
}
