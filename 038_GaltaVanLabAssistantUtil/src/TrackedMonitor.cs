/*
 * Wraps System.Threading.Monitor on the TrackedMonitor instance itself. Lock enters the monitor
 * and returns a TrackedMonitorLock whose Dispose exits it, so the usual pattern is a using block
 * around Lock(). Wait, Pulse and PulseAll must be called while that lock is held, as Monitor
 * requires.
 */
using System;
using System.Threading;

namespace GaltaVan.LabAssistant.Util {
	public class TrackedMonitor {
#pragma warning disable 169, 414
		private static readonly TimeSpan acquisitionTimeout = TimeSpan.FromSeconds(5);
		private Thread monitorOwner;
		private int monitorOwnerID;
		private string monitorOwnerJob;
		private int ownershipCount;
#pragma warning restore 169, 414

		public TrackedMonitor() {
		}

		public void AssertOwnership() {
		}

		public int OwnershipCount {
			get {
				if(monitorOwner != Thread.CurrentThread) {
					return 0;
				} else {
					return ownershipCount;
				}
			}
		}

		public TrackedMonitorLock Lock() {
			Monitor.Enter(this);
			return new TrackedMonitorLock(this);
		}

		internal void ReleaseLock() {
			Monitor.Exit(this);
		}

		public void Pulse() {
			Monitor.Pulse(this);
		}

		public void PulseAll() {
			Monitor.PulseAll(this);
		}

		public bool Wait() {
			return Monitor.Wait(this);
		}

		public bool Wait(TimeSpan timeout) {
			return Monitor.Wait(this, timeout);
		}
	}
	/// <summary>
	/// Each Dispose call exits the monitor once, so each Lock result should be disposed exactly
	/// once.
	/// </summary>
	public struct TrackedMonitorLock : IDisposable {
		private TrackedMonitor monitor;

		internal TrackedMonitorLock(TrackedMonitor monitor) {
			this.monitor = monitor;
		}

		public void Dispose() {
			Monitor.Exit(monitor);
		}
	}
}
