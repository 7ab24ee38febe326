using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// Reports a hang: the thread that cannot go on, where it stands (its stack) and the threads
	/// it waits for, written to the log as one warning.
	/// </summary>
	public static class HangMonitor
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(HangMonitor));

		/// <summary>
		/// Logs a hang of the current thread. <paramref name="blockingThreads"/> are the threads it
		/// waits for; <paramref name="skipFrames"/> frames of the caller's stack are left out, so the
		/// stack starts where the hang is.
		/// </summary>
		public static void PostHangReport(string hangType, Thread[] blockingThreads, int skipFrames)
		{
			dbgLogger.Warn(FormatHangReport(hangType, blockingThreads, new StackTrace(skipFrames + 1, true)));
		}

		internal static string FormatHangReport(string hangType, Thread[] blockingThreads, StackTrace stack)
		{
			StringBuilder report = new StringBuilder();
			report.AppendFormat("Hang: {0} on thread {1}", hangType, ThreadSupervisor.Describe(Thread.CurrentThread));
			if (blockingThreads != null && blockingThreads.Length > 0)
			{
				report.Append("; blocked by thread");
				if (blockingThreads.Length > 1)
					report.Append('s');
				for (int i = 0; i < blockingThreads.Length; i++)
					report.Append(i == 0 ? " " : ", ").Append(ThreadSupervisor.Describe(blockingThreads[i]));
			}
			report.AppendLine().Append(stack.ToString());
			return report.ToString();
		}
	}
}
