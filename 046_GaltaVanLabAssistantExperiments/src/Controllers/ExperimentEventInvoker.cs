/*
 * Wraps another ISynchronizeInvoke and can hold back asynchronous calls. Suspend and Resume nest
 * through a counter. While the counter is above zero, BeginInvoke queues the delegate and its
 * arguments. The Resume that brings the counter back to zero posts the queued calls to the wrapped
 * invoker in arrival order and empties the queue. Invoke is refused while suspended, and EndInvoke
 * is not supported. The counter and queue are changed only under m_syncRoot.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;



#endregion

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	internal class ExperimentEventInvoker : ISynchronizeInvoke
	{
		private class InvokeEntry
		{
			internal Delegate m_delegate;
			internal object[] m_args;
			internal InvokeEntry(Delegate d, object[] args)
			{
				m_delegate = d;
				m_args = args;
			}
		}
		#region Members
		private ISynchronizeInvoke m_mainThreadInvoker;
		private volatile int m_suspendCount = 0;
		// Guarded by SyncRoot
		private List<InvokeEntry> m_pendingEntries = new List<InvokeEntry>();
		private object m_syncRoot = new object();
		#endregion

		#region Constructors
		internal ExperimentEventInvoker(ISynchronizeInvoke mainThreadInvoker)
		{
			m_mainThreadInvoker = mainThreadInvoker;
		}
		#endregion

		#region Invoker operation
		internal void Suspend()
		{
			lock (m_syncRoot) {
				m_suspendCount++;
			}
		}

		internal void Resume()
		{
			lock (m_syncRoot) {
				// Each Resume pairs with an earlier Suspend; for example, Suspend, Suspend, Resume
				// leaves the count at 1, and calls stay queued until the second Resume.
				m_suspendCount--;
				if (m_suspendCount < 0) {
					throw new InvalidOperationException("Suspend/Resume mismatch.");
				}
				if (m_suspendCount == 0) {
					// Queued calls are posted while the lock is still held, so a concurrent
					// BeginInvoke waits and cannot be forwarded ahead of them.
					foreach (InvokeEntry e in m_pendingEntries) {
						m_mainThreadInvoker.BeginInvoke(e.m_delegate, e.m_args);
					}
					m_pendingEntries.Clear();
				}
			}
		}
		#endregion

		#region Public Properties

		internal bool IsSuspended
		{
			get { return m_suspendCount > 0; }
		}
		#endregion

		#region ISynchronizeInvoke implementation

		public IAsyncResult BeginInvoke(Delegate method, object[] args)
		{
			lock (m_syncRoot) {
				if (m_suspendCount > 0) {
					m_pendingEntries.Add(new InvokeEntry(method, args));
					// A queued call returns null, so its caller has no IAsyncResult to wait on.
					return null;
				}
			}
			return m_mainThreadInvoker.BeginInvoke(method, args);
		}

		public object EndInvoke(IAsyncResult result)
		{
			throw new NotSupportedException("EndInvoke is not supported.");
		}

		public object Invoke(Delegate method, object[] args)
		{
			lock (m_syncRoot) {
				if (m_suspendCount > 0) {
					throw new InvalidOperationException("Cannot call Invoke when the invoker is suspended.");
				}
			}
			return m_mainThreadInvoker.Invoke(method, args);
		}

		public bool InvokeRequired
		{
			get {
				lock (m_syncRoot) {
					// While suspended this is true even on the main thread, so callers that check
					// it go through BeginInvoke and are queued.
					if (m_suspendCount > 0) {
						return true;
					} else {
						return m_mainThreadInvoker.InvokeRequired;
					}
				}
			}
		}
		#endregion
	}
}
