namespace GaltaVan.LabAssistant.DataSets {
    /// <summary>
    /// Posts jobs to a sequential worker and keeps count of them,
    /// so that callers can wait until all posted jobs have been executed.
    /// </summary>
    public class Postponer {
        GaltaVan.Util.SequentialWorker worker;
        int nPostedJobs;

        protected Postponer(GaltaVan.Util.SequentialWorker worker) {
            this.worker = worker;
        }

        /// <summary>
        /// The counter is raised inside the same lock as the post, so WaitTillEmpty cannot miss a
        /// job that was posted but not yet counted.
        /// </summary>
        protected void PostJob(System.EventHandler eventHandler, System.EventArgs e) {
            lock(this) {
                worker.PostJob(eventHandler, e);
                nPostedJobs++;
            }
        }

        protected void JobExecuted() {
            lock(this) {
                nPostedJobs--;
                // Wakes every waiter so each one checks the count again.
                System.Threading.Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// Blocks until every posted job has called JobExecuted. A job that never calls it makes
        /// this wait forever.
        /// </summary>
        public void WaitTillEmpty() {
            lock(this) {
                while(nPostedJobs > 0)
                    System.Threading.Monitor.Wait(this);
            }
        }
    }
}
