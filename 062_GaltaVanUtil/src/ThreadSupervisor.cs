using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// Keeps track of threads that are stuck waiting (a lock that does not come, for example): a
	/// thread calls BeginWait when its wait has become long, Poll while it goes on waiting, and
	/// EndWait when it is through. A wait that passes <see cref="LongWait"/> is logged once, with
	/// the other threads waiting at that moment, since threads waiting on each other is how a
	/// deadlock looks. Waits nest per thread.
	/// </summary>
	public static class ThreadSupervisor
	{
		/// <summary>How long a supervised wait may last before it is logged.</summary>
		public static readonly TimeSpan LongWait = TimeSpan.FromSeconds(30);

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ThreadSupervisor));
		private static readonly Dictionary<Thread, Wait> waits = new Dictionary<Thread, Wait>();

		private sealed class Wait
		{
			internal int Depth;
			internal TickCount Since;
			internal bool Reported;
		}

		/// <summary>The current thread starts (or nests) a supervised wait.</summary>
		public static void BeginWait()
		{
			lock (waits)
			{
				Wait wait;
				if (!waits.TryGetValue(Thread.CurrentThread, out wait))
				{
					wait = new Wait { Since = TickCount.Now };
					waits.Add(Thread.CurrentThread, wait);
				}
				wait.Depth++;
			}
		}

		/// <summary>
		/// The current thread is still waiting: logs the wait once it has lasted
		/// <see cref="LongWait"/>. Does nothing outside a supervised wait.
		/// </summary>
		public static void Poll()
		{
			string report = null;
			lock (waits)
			{
				Wait wait;
				if (!waits.TryGetValue(Thread.CurrentThread, out wait) || wait.Reported
					|| TickCount.Now - wait.Since < LongWait)
					return;
				wait.Reported = true;
				List<string> names = new List<string>();
				foreach (Thread thread in waits.Keys)
					names.Add(Describe(thread));
				report = string.Format("Thread {0} has waited for {1:F0} s; threads waiting now: {2}",
					Describe(Thread.CurrentThread), (TickCount.Now - wait.Since).TotalSeconds, string.Join(", ", names));
			}
			dbgLogger.Warn(report);
		}

		/// <summary>The current thread ends its innermost supervised wait.</summary>
		public static void EndWait()
		{
			lock (waits)
			{
				Wait wait;
				if (!waits.TryGetValue(Thread.CurrentThread, out wait))
					return;
				if (--wait.Depth == 0)
					waits.Remove(Thread.CurrentThread);
			}
		}

		internal static string Describe(Thread thread)
		{
			return thread.Name != null
				? string.Format("'{0}' ({1})", thread.Name, thread.ManagedThreadId)
				: thread.ManagedThreadId.ToString();
		}
	}
}
