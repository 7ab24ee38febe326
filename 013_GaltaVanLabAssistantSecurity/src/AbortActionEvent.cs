using System;
using System.Collections;
using System.Threading;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// How a wait on a monitor ended.
	/// </summary>
	public enum MonitorWaitResult
	{
		Pulsed,
		TimedOut,
		Abort
	}

	/// <summary>
	/// An event that aborts a lengthy action (finding or connecting to servers): Abort sets it
	/// once and for all, wakes every wait made through WaitForMonitor, and signals WaitHandle.
	/// </summary>
	public class AbortActionEvent : IDisposable
	{
		private ManualResetEvent waitHandle = new ManualResetEvent(false);
		private ArrayList waitingMonitors = new ArrayList();
		private volatile bool aborted;

		public bool IsAborted
		{
			get { return aborted; }
		}

		public WaitHandle WaitHandle
		{
			get { return waitHandle; }
		}

		public void Abort()
		{
			object[] monitors;
			lock(waitingMonitors)
			{
				aborted = true;
				waitHandle.Set();
				monitors = waitingMonitors.ToArray();
			}
			foreach(object monitor in monitors)
			{
				lock(monitor)
				{
					Monitor.PulseAll(monitor);
				}
			}
		}

		/// <summary>
		/// Waits on a monitor that the caller holds, as Monitor.Wait does, until it is pulsed or
		/// the abort event (which may be null) is set.
		/// </summary>
		public static MonitorWaitResult WaitForMonitor(AbortActionEvent abortEvent, object monitor)
		{
			return WaitForMonitor(abortEvent, monitor, Timeout.Infinite);
		}

		public static MonitorWaitResult WaitForMonitor(AbortActionEvent abortEvent, object monitor,
			int millisecondsTimeout)
		{
			if(abortEvent == null)
				return Monitor.Wait(monitor, millisecondsTimeout) ? MonitorWaitResult.Pulsed : MonitorWaitResult.TimedOut;

			lock(abortEvent.waitingMonitors)
			{
				if(abortEvent.aborted)
					return MonitorWaitResult.Abort;
				abortEvent.waitingMonitors.Add(monitor);
			}
			try
			{
				bool pulsed = Monitor.Wait(monitor, millisecondsTimeout);
				if(abortEvent.aborted)
					return MonitorWaitResult.Abort;
				return pulsed ? MonitorWaitResult.Pulsed : MonitorWaitResult.TimedOut;
			}
			finally
			{
				lock(abortEvent.waitingMonitors)
				{
					abortEvent.waitingMonitors.Remove(monitor);
				}
			}
		}

		public void Dispose()
		{
			waitHandle.Close();
		}
	}
}
