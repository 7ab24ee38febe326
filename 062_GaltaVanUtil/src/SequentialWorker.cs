using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// Runs posted jobs one after the other, in the order posted, on a thread of its own. Jobs may
	/// be posted before Start; they run once the thread is started. Stop lets the thread run the
	/// jobs already posted and then end it, waiting for that unless called from a job. An
	/// exception from a job is logged and the next job runs.
	/// </summary>
	public class SequentialWorker
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(SequentialWorker));

		private sealed class Job
		{
			internal EventHandler handler;
			internal EventArgs args;
		}

		private readonly object syncRoot = new object();
		private readonly Queue<Job> jobs = new Queue<Job>();
		private Thread thread;
		private bool stopping;
		private bool busy;

		/// <summary>The lock of the job queue: jobs posted while holding it stay together.</summary>
		public object SyncRoot
		{
			get { return syncRoot; }
		}

		/// <summary>True when no job is waiting or running.</summary>
		public bool IsQueueEmpty
		{
			get
			{
				lock (syncRoot)
					return jobs.Count == 0 && !busy;
			}
		}

		public void Start(ThreadPriority priority, bool isBackground, string name)
		{
			lock (syncRoot)
			{
				if (thread != null)
					return;
				stopping = false;
				thread = new Thread(new ThreadStart(Run));
				thread.Priority = priority;
				thread.IsBackground = isBackground;
				thread.Name = name;
				thread.Start();
			}
		}

		public void Stop()
		{
			Thread stopped;
			lock (syncRoot)
			{
				stopped = thread;
				if (stopped == null)
					return;
				stopping = true;
				Monitor.PulseAll(syncRoot);
			}
			if (stopped != Thread.CurrentThread)
				stopped.Join();
		}

		public void PostJob(EventHandler eventHandler, EventArgs e)
		{
			Job job = new Job();
			job.handler = eventHandler;
			job.args = e;
			lock (syncRoot)
			{
				jobs.Enqueue(job);
				Monitor.PulseAll(syncRoot);
			}
		}

		/// <summary>Blocks until every job posted has run.</summary>
		public void WaitTillQueueEmpty()
		{
			lock (syncRoot)
			{
				while (jobs.Count > 0 || busy)
					Monitor.Wait(syncRoot);
			}
		}

		private void Run()
		{
			while (true)
			{
				Job job;
				lock (syncRoot)
				{
					busy = false;
					Monitor.PulseAll(syncRoot);
					while (jobs.Count == 0 && !stopping)
						Monitor.Wait(syncRoot);
					if (jobs.Count == 0)
					{
						thread = null;
						return;
					}
					job = jobs.Dequeue();
					busy = true;
				}
				try
				{
					job.handler(this, job.args);
				}
				catch (Exception e)
				{
					dbgLogger.Error("Exception in sequential worker job", e);
				}
			}
		}
	}
}
