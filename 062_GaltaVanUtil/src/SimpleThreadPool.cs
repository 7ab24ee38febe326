using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// A pool of threads of its own, named and prioritised apart from the runtime's pool. Queued
	/// work items run in the order queued on up to maxThreads threads at once (0: no limit); a
	/// thread ends when it finds no more work. An exception from a work item is logged.
	/// </summary>
	public class SimpleThreadPool
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(SimpleThreadPool));

		private sealed class WorkItem
		{
			internal WaitCallback callback;
			internal object state;
		}

		private readonly int maxThreads;
		private readonly bool isBackground;
		private readonly Queue<WorkItem> items = new Queue<WorkItem>();
		private int nThreads;
		private string name = "SimpleThreadPool";
		private ThreadPriority priority = ThreadPriority.Normal;

		public SimpleThreadPool() : this(0, true)
		{
		}

		public SimpleThreadPool(int maxThreads, bool isBackground)
		{
			this.maxThreads = maxThreads;
			this.isBackground = isBackground;
		}

		/// <summary>The name of the pool's threads.</summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public ThreadPriority Priority
		{
			get { return priority; }
			set { priority = value; }
		}

		public void QueueUserWorkItem(WaitCallback callback)
		{
			QueueUserWorkItem(callback, null);
		}

		public void QueueUserWorkItem(WaitCallback callback, object state)
		{
			WorkItem item = new WorkItem();
			item.callback = callback;
			item.state = state;
			lock (items)
			{
				items.Enqueue(item);
				if (maxThreads > 0 && nThreads >= maxThreads)
					return;
				nThreads++;
			}
			Thread thread = new Thread(new ThreadStart(Run));
			thread.Name = name;
			thread.Priority = priority;
			thread.IsBackground = isBackground;
			thread.Start();
		}

		private void Run()
		{
			while (true)
			{
				WorkItem item;
				lock (items)
				{
					if (items.Count == 0)
					{
						nThreads--;
						return;
					}
					item = items.Dequeue();
				}
				try
				{
					item.callback(item.state);
				}
				catch (Exception e)
				{
					dbgLogger.Error("Exception in work item of " + name, e);
				}
			}
		}
	}
}
