namespace GaltaVan.Util
{
	/// <summary>A handle on a <see cref="MonitorBase"/>, so the monitor behind it can be chosen at start.</summary>
	public struct MonitorStruct
	{
		private readonly MonitorBase monitor;

		public MonitorStruct(MonitorBase monitor)
		{
			this.monitor = monitor;
		}

		public MonitorBase Monitor
		{
			get { return monitor; }
		}

		public MonitorLock Lock()
		{
			return monitor.Lock();
		}

		public bool Wait(int millisecondsTimeout)
		{
			return monitor.Wait(millisecondsTimeout);
		}

		public void Pulse()
		{
			monitor.Pulse();
		}

		public void PulseAll()
		{
			monitor.PulseAll();
		}
	}
}
