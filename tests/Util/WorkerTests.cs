/*
 * Checks three pieces. SequentialWorker queues jobs posted before or after Start, runs them one at
 * a time in order on one named thread, and goes on past a job that throws. SimpleThreadPool runs
 * queued items on no more threads at once than its count. MutexMonitor, used through
 * MonitorStruct, gives up the lock in Wait until it is pulsed or times out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	/// <summary>The rules of the worker threads, thread pool and monitors.</summary>
	public class WorkerTests
	{
		[Test]
		public void SequentialWorkerRunsJobsInOrderOnItsThread()
		{
			SequentialWorker worker = new SequentialWorker();
			List<int> done = new List<int>();
			List<string> threads = new List<string>();
			for (int i = 0; i < 5; i++)
			{
				worker.PostJob(delegate(object s, EventArgs e) {
					Thread.Sleep(5);
					done.Add(((ElementEventArgs) e).Index);
					threads.Add(Thread.CurrentThread.Name);
				}, new ElementEventArgs(i, null));
			}
			// Jobs posted before Start stay queued until the worker runs.
			Assert.IsFalse(worker.IsQueueEmpty);
			worker.Start(ThreadPriority.Normal, true, "test worker");
			worker.WaitTillQueueEmpty();
			Assert.IsTrue(worker.IsQueueEmpty);
			CollectionAssert.AreEqual(new[] { 0, 1, 2, 3, 4 }, done);
			// The set of thread names has one member, so every job ran on the worker's named
			// thread.
			CollectionAssert.AreEqual(new[] { "test worker" }, new HashSet<string>(threads));
			worker.Stop();
		}

		[Test]
		public void SequentialWorkerGoesOnAfterAJobThrows()
		{
			SequentialWorker worker = new SequentialWorker();
			bool secondRan = false;
			worker.PostJob(delegate { throw new InvalidOperationException("job fails"); }, EventArgs.Empty);
			worker.PostJob(delegate { secondRan = true; }, EventArgs.Empty);
			worker.Start(ThreadPriority.Normal, true, "test worker");
			// The assertion right after Stop relies on Stop returning only once both queued jobs
			// have run.
			worker.Stop();
			Assert.IsTrue(secondRan);
		}

		[Test]
		public void SimpleThreadPoolRunsAllItemsOnAtMostItsThreads()
		{
			SimpleThreadPool pool = new SimpleThreadPool(2, true);
			int running = 0, maxRunning = 0, finished = 0;
			ManualResetEvent allDone = new ManualResetEvent(false);
			for (int i = 0; i < 6; i++)
			{
				pool.QueueUserWorkItem(delegate {
					int now = Interlocked.Increment(ref running);
					// Several pool threads may raise maxRunning at once, so the update is made
					// under a lock.
					lock (pool)
						maxRunning = Math.Max(maxRunning, now);
					Thread.Sleep(20);
					Interlocked.Decrement(ref running);
					if (Interlocked.Increment(ref finished) == 6)
						allDone.Set();
				});
			}
			Assert.IsTrue(allDone.WaitOne(5000));
			// Six 20 ms items on two threads must overlap two deep at some point, and never more
			// than two.
			Assert.AreEqual(2, maxRunning);
		}

		[Test]
		public void MutexMonitorWaitLeavesTheLockUntilPulsed()
		{
			MonitorStruct monitor = new MonitorStruct(new MutexMonitor());
			bool pulsed = false;
			using (monitor.Lock())
			{
				Thread pulser = new Thread(delegate() {
					using (monitor.Lock())
						monitor.PulseAll();
				});
				pulser.Start();
				// Wait must release the lock; otherwise the pulser would block in Lock and the
				// wait would time out.
				pulsed = monitor.Wait(5000);
				pulser.Join();
			}
			Assert.IsTrue(pulsed);
			using (monitor.Lock())
				Assert.IsFalse(monitor.Wait(20));
		}
	}
}
