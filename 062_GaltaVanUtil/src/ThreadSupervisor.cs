using System;
using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.Util
{
	/// <summary>
	/// Keeps track of the threads that are in a long wait: a thread calls BeginWait when its wait
	/// turns long, Poll each time it wakes to check again, and EndWait when the wait is over.
	/// </summary>
	public static class ThreadSupervisor
	{
		private static readonly Dictionary<Thread, DateTime> waitStarts = new Dictionary<Thread, DateTime>();
		private static readonly Dictionary<Thread, int> polls = new Dictionary<Thread, int>();

		public static void BeginWait()
		{
			lock (waitStarts)
			{
				waitStarts[Thread.CurrentThread] = DateTime.UtcNow;
				polls[Thread.CurrentThread] = 0;
			}
		}

		public static void Poll()
		{
			lock (waitStarts)
				if (polls.ContainsKey(Thread.CurrentThread))
					polls[Thread.CurrentThread]++;
		}

		public static void EndWait()
		{
			lock (waitStarts)
			{
				waitStarts.Remove(Thread.CurrentThread);
				polls.Remove(Thread.CurrentThread);
			}
		}

		/// <summary>How the long wait of thread stands ("" when it is in none), for a hang report.</summary>
		internal static string DescribeWait(Thread thread)
		{
			lock (waitStarts)
			{
				DateTime start;
				if (!waitStarts.TryGetValue(thread, out start))
					return "";
				return string.Format(" (waiting {0:0} s, {1} checks)", (DateTime.UtcNow - start).TotalSeconds, polls[thread]);
			}
		}
	}
}
