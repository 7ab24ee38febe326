/*
 * Runs queued WaitCallbacks in FIFO order on one thread, which is created up front and started by
 * the first QueueWorkItem. All state is guarded by locking the instance, with Monitor pulses to
 * wake waiters. With allowQueue false, queuing while an item is still waiting throws. Dispose sets
 * shouldExit, wakes Run and blocks until Run sets hasExited; items still queued are dropped.
 */
using System;
using System.Collections;
using System.Threading;

namespace GaltaVan.LabAssistant.Experiments {
	/// <summary>
	/// Executes queued work items one at a time on a single dedicated thread.
	/// </summary>
	internal class SingleThreadPool : IDisposable {
		bool allowQueue;
		Thread thread;
		bool isStarted;
		bool shouldExit;
		bool hasExited;
		ArrayList queue = new ArrayList();

		public SingleThreadPool(bool allowQueue) {
			this.allowQueue = allowQueue;
			thread = new GaltaVan.Util.ThreadEx(new ThreadStart(Run)).Thread;
		}

		~SingleThreadPool() {
			shouldExit = true;
			lock (this) {
				Monitor.PulseAll(this);
			}
		}

		public string Name {
			get { return thread.Name; }
			set { thread.Name = value; }
		}

		public ThreadPriority Priority {
			get { return thread.Priority; }
			set { thread.Priority = value; }
		}

		public void QueueWorkItem(WaitCallback waitCallback) {
			lock (this) {
				// Count includes only items not yet taken, so a running callback does not block a
				// new one.
				if (!allowQueue && queue.Count > 0)
					throw new InvalidOperationException("Cannot queue more than one work-item");
				queue.Add(waitCallback);
				Monitor.PulseAll(this);
				if (!isStarted) {
					thread.Start();
					isStarted = true;
				}
			}
		}

		void Run() {
			while (!shouldExit) {
				WaitCallback callback;
				lock (this) {
					while (queue.Count == 0 && !shouldExit)
						Monitor.Wait(this, TimeSpan.FromSeconds(10d));
					if (shouldExit)
						break;
					callback = (WaitCallback) queue[0];
					queue.RemoveAt(0);
				}
				// With a debugger attached, exceptions propagate so it can break. Otherwise they
				// are reported and the loop continues.
				if (System.Diagnostics.Debugger.IsAttached) {
					callback(null);
				} else {
					try {
						callback(null);
					} catch (Exception e) {
						GaltaVan.Util.ExceptionManager.UnexpectedException(e);
					}
				}
			}
			lock (this) {
				hasExited = true;
				Monitor.PulseAll(this);
			}
		}

		public void Dispose() {
			lock (this) {
				shouldExit = true;
				Monitor.PulseAll(this);
				if (isStarted) {
					// Monitor.Wait releases the lock, letting Run set hasExited; the wait only
					// happens if the thread was started.
					while (!hasExited) {
						Console.WriteLine("Waiting for exit");
						Monitor.Wait(this, TimeSpan.FromSeconds(1d));
					}
				}
			}
			GC.SuppressFinalize(this);
		}
	}
}
