using System.Text;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// Takes reports of threads that wait far longer than they should and writes them to the log,
	/// with the threads that the waiting one is held up by.
	/// </summary>
	public static class HangMonitor
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(HangMonitor));
		/// <summary>
		/// Logs that the current thread hangs in hangType, held up by blockingThreads; level 0 is a
		/// warning, higher levels are errors.
		/// </summary>
		public static void PostHangReport(string hangType, Thread[] blockingThreads, int level)
		{
			StringBuilder text = new StringBuilder();
			text.Append("Hang: ").Append(hangType).Append(" on thread ").Append(NameOf(Thread.CurrentThread))
				.Append(ThreadSupervisor.DescribeWait(Thread.CurrentThread));
			if (blockingThreads != null && blockingThreads.Length > 0)
			{
				text.Append(", held up by");
				foreach (Thread thread in blockingThreads)
					text.Append(' ').Append(NameOf(thread));
			}
			if (level > 0)
				dbgLogger.Error(text.ToString());
			else
				dbgLogger.Warn(text.ToString());
		}

		private static string NameOf(Thread thread)
		{
			return thread.Name ?? ("#" + thread.ManagedThreadId);
		}
	}
}
