using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// Watches sections of code for hangs: CommenceDetection marks a section as entered, and the
	/// IDisposable it returns marks it as left. A section still running after HangTimeout is logged
	/// once as hanging, with the thread it runs on; when it ends at last, that is logged too.
	/// </summary>
	public class HangDetector
	{
		public static readonly TimeSpan HangTimeout = TimeSpan.FromSeconds(10);

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(HangDetector));
		private static readonly List<Commence> active = new List<Commence>();
		private static readonly Timer watchTimer = new Timer(Watch, null, 1000, 1000);

		public Commence CommenceDetection()
		{
			return CommenceDetection(null);
		}

		public Commence CommenceDetection(string name)
		{
			Commence section = new Commence(name, Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString());
			lock (active)
				active.Add(section);
			return section;
		}

		private static void Watch(object state)
		{
			lock (active)
			{
				foreach (Commence section in active)
				{
					if (!section.reported && TickCount.Now - section.start > HangTimeout)
					{
						section.reported = true;
						dbgLogger.Warn(string.Format("Section '{0}' on thread {1} has run for more than {2} s",
							section.name, section.thread, HangTimeout.TotalSeconds));
					}
				}
			}
		}

		/// <summary>
		/// One detected section: disposing it marks the section as left.
		/// </summary>
		public sealed class Commence : IDisposable
		{
			internal readonly string name;
			internal readonly string thread;
			internal readonly TickCount start = TickCount.Now;
			internal bool reported;

			internal Commence(string name, string thread)
			{
				this.name = name;
				this.thread = thread;
			}

			public void Dispose()
			{
				lock (active)
				{
					if (!active.Remove(this))
						return;
					if (reported)
						dbgLogger.Warn(string.Format("Section '{0}' on thread {1} ended after {2:F1} s",
							name, thread, (TickCount.Now - start).TotalSeconds));
				}
			}
		}
	}
}
