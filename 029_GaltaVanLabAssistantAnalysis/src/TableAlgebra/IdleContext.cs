using System;
using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra {
    /// <summary>
    /// Handles calls that should be done "during idle". This is implemented using a SequentialWorker and
    /// not Application.OnIdle since calls to Application.OnIdle generally results in unwanted recursion.
    /// </summary>
    public class IdleContext : IDisposable {
        SequentialWorker m_sequentialWorker = new SequentialWorker();

        /// <summary>
        /// Jobs run one at a time on a lowest-priority worker, so queued work yields to the rest of
        /// the application.
        /// </summary>
        public IdleContext() {
            m_sequentialWorker.Start(ThreadPriority.Lowest, true, "Idle Context");
        }
        public void Dispose() {
            m_sequentialWorker.Stop();
        }

        /// <summary>
        /// Jobs run in posting order on the worker thread, not on the caller's thread.
        /// </summary>
        internal void QueueJob(EventHandler eventHandler) {
            m_sequentialWorker.PostJob(eventHandler, EventArgs.Empty);
        }
    }
}
