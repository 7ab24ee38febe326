using System;
using System.Threading;
using GaltaVan.LabAssistant.Analysis.TableOutput;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
	/// <summary>
	/// Class which schedules the execution of a procedure to be performed during idle time.
	/// If execution is triggered multiple times before the actual execution, the procedure will
	/// still only execute once.
	/// </summary>
	public class IdleExecutor {
		private readonly ThreadStart m_destination;
		private readonly IdleContext m_idleContext;
		private readonly EventHandler m_refDoExecute;

		/// <summary>
		/// Flag determining wether execution is currently enabled.
		/// </summary>
		private bool m_isEnabled;

		/// <summary>
		/// Flag determining wether new execution has recently triggered.
		/// May not be set for execution to begin, but should always be set for any execution that's cued.
		/// </summary>
		private bool m_pendingExecution;

		/// <summary>
		/// Flag which is set when a job has been submitted to the idle context, but not yet
		/// begun execution.
		/// </summary>
		private bool m_jobQueued;

		/// <summary>
		/// This flag is set while the destination procedure is actually being executed.
		/// </summary>
		private bool m_isExecutingDestination;

		/// <summary>
		/// This flag is set if an exception was thrown in execution.
		/// </summary>
		private bool m_hasFailed;

		private readonly object m_syncRoot = new object();

		public IdleExecutor(ThreadStart destination, IdleContext idleContext) {
			m_destination = destination;
			m_idleContext = idleContext;
			m_refDoExecute = DoExecute;
		}

		public IdleExecutor(ThreadStart destination)
			: this(destination, new IdleContext()) {
		}

		public bool HasFailed {
			get { return m_hasFailed; }
		}

		/// <summary>
		/// Gets or sets a value wether idle execution should take place.
		/// </summary>
		/// <remarks>
		/// If this value is set to false while an procedure is 
		/// executing, it will return immediately after it next tests the status of this flag.
		/// </remarks>
		public bool Enabled {
			get {
				lock (m_syncRoot) {
					return m_isEnabled;
				}
			}
			set {
				// This code may run in multiple (application) threads 

				lock (m_syncRoot) {
					if (m_isEnabled != value) {
						m_isEnabled = value;
						if (m_isEnabled) {
							if (m_pendingExecution)
								QueueWork();
						} else {
							// Disabling blocks until any running destination call ends; queued
							// work alone does not block, because the flag is already false.
							Wait(false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Method called when idle context is executed. Will be active only once at a time.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DoExecute(object sender, EventArgs e) {
			// This code will probably run in the same thread as the call to QueueWork(),
			// but if not, it should handle the special case of this idle job was last
			// in the queue, but another job has just revived it.

			while (true) {
				lock (m_syncRoot) {
					// A disabled executor leaves the queue and pulses, so a waiter in Wait can see
					// that nothing is queued.
					if (!m_isEnabled) {
						// Don't continue execution
						m_jobQueued = false;
						Monitor.PulseAll(m_syncRoot);
						break;
					}

					// Cleared before the call, so a trigger arriving while the destination runs
					// sets it again and causes one more loop pass.
					m_pendingExecution = false;
					m_isExecutingDestination = true;
				}

				try {
					m_destination();
				} catch (Exception) {
					// On failure all flags are cleared and waiters woken before the exception goes
					// on, so Wait does not block forever.
					lock (m_syncRoot) {
						m_jobQueued = false;
						m_isExecutingDestination = false;
						m_pendingExecution = false;
						m_hasFailed = true;
						Monitor.PulseAll(m_syncRoot);
					}
					throw;
				}
				lock (m_syncRoot) {
					m_isExecutingDestination = false;

					// Test wether another execution will be needed
					if (!m_pendingExecution) {
						m_jobQueued = false;
						Monitor.PulseAll(m_syncRoot);
						break;
					}
				}
			}
		}

		private void QueueWork() {
			lock (m_syncRoot) {
				// Only one job is in the idle context at a time; further triggers are merged into
				// the running loop.
				if (!m_jobQueued) {
					m_jobQueued = true;
					m_idleContext.QueueJob(m_refDoExecute);
				}
			}
		}

		public void TrigExecution() {
			// Ok to call from other threads

			lock (m_syncRoot) {
				// A pending trigger is already covered, so repeated calls before execution cost
				// nothing.
				if (m_pendingExecution)
					return;
				m_pendingExecution = true;
				QueueWork();
			}
		}

		private void Wait(bool assertEnabled) {
			bool requiredWait;
			lock (m_syncRoot) {
				while (true) {
					// Checked on every wakeup, so disabling during Wait() throws instead of
					// returning as if the work were done.
					if (assertEnabled && !m_isEnabled)
						throw new Exception("Executor was disabled while waiting for results");

					requiredWait = false;
					if (m_isEnabled) {
						if (m_jobQueued)
							requiredWait = true;
						if (m_pendingExecution)
							requiredWait = true;
					}
					// A running destination is waited for even when disabled, since disabling does
					// not interrupt it.
					if (m_isExecutingDestination)
						requiredWait = true;

					if (!requiredWait)
						break;

					Monitor.Wait(m_syncRoot);
				}
			}
		}

		/// <summary>
		/// Blocks until all pending work has been completed.
		/// Throws an exception if execution is cancelled.
		/// </summary>
		public void Wait() {
			Wait(true);
		}
	}
}
