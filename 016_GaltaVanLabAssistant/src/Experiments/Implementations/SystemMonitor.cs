using System;
using System.Diagnostics;

using GaltaVan.Diagnostics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Implementations
{
	/// <summary>
	/// Watches the server's process while the router runs: every ten minutes it logs the memory
	/// and the threads that the process uses, so that a server that grows or stalls shows in its
	/// log.
	/// </summary>
	public class SystemMonitor
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(SystemMonitor));

		private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

		private readonly VanillaTimer timer;

		public SystemMonitor()
		{
			timer = new VanillaTimer(new EventHandler(timer_Tick), (int)Interval.TotalMilliseconds);
		}

		public void Start()
		{
			LogState();
			timer.Enabled = true;
		}

		public void Stop()
		{
			timer.Enabled = false;
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			LogState();
		}

		private static void LogState()
		{
			using (Process process = Process.GetCurrentProcess())
			{
				dbgLogger.Info(string.Format("Server process: {0} MB working set, {1} MB private, {2} threads",
					process.WorkingSet64 >> 20, process.PrivateMemorySize64 >> 20, process.Threads.Count));
			}
		}
	}
}
