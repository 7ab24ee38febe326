using System.Collections.Generic;
using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Runs the jobs it is given one at a time, in the order given, on a pool thread, so that
	/// callers on data set change events do not wait for the RPCs a job makes. A job that is
	/// triggered again while it still waits in the queue runs once.
	/// </summary>
	internal class JobSerializer
	{
		private readonly Queue<ThreadStart> jobs = new Queue<ThreadStart>();
		private bool isRunning;

		internal void Trig(ThreadStart job)
		{
			lock (jobs)
			{
				if (jobs.Contains(job))
					return;
				jobs.Enqueue(job);
				if (isRunning)
					return;
				isRunning = true;
			}
			System.Threading.ThreadPool.QueueUserWorkItem(RunJobs);
		}

		private void RunJobs(object state)
		{
			while (true)
			{
				ThreadStart job;
				lock (jobs)
				{
					if (jobs.Count == 0)
					{
						isRunning = false;
						return;
					}
					job = jobs.Dequeue();
				}
				try
				{
					job();
				}
				catch (System.Exception e)
				{
					ExceptionManager.UnexpectedException(e);
				}
			}
		}
	}
}
