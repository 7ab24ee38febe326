/*
 * Runs device-data saves on a dedicated lowest-priority thread, either when triggered or after a
 * timeout, and runs one final save when stopped. start and stop move a plain int state between not
 * running, running and terminating. The inner Runner reads that state and the two EventSemaphores
 * to decide when to save or exit. PerformSave brackets each save with a flag and a counter guarded
 * by m_syncRoot, which SaveSynced watches to learn when a save begun after its call has completed.
 */
using System;
using System.Threading;

using GaltaVan.Util;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Server
{
	using GaltaVan.LabAssistant.Server.Device;
	using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;

	public class Saver
	{
		Router router;
		const int NOT_RUNNING = 0;
		const int RUNNING = 1;
		const int TERMINATING = 2;

        /// <summary>
        /// In seconds: the worker waits 600 * 1000 = 600000 ms, ten minutes, for a trigger before
        /// saving anyway.
        /// </summary>
        private const int DefaultSaveInterval = 600;
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(Saver));

        [NotNull] private readonly object m_syncRoot = new object();

		int saveInterval = DefaultSaveInterval;
		int state;
		/// <summary>
		/// trig wakes the worker early; eventStopped is set once the worker's run method ends.
		/// </summary>
		private EventSemaphore trig = new EventSemaphore();
		private EventSemaphore eventStopped = new EventSemaphore();
		Runner runner;
		Thread thread;
        /// <summary>
        /// Guarded by m_syncRoot and true for the whole of PerformSave, so SaveSynced can tell
        /// whether a save is in progress.
        /// </summary>
        private bool m_isPerformingSave;

        /// <summary>
        /// The number of saves performed.
        /// </summary>
        private int m_numPerformedSaves;

        public Saver(Router router)
		{
			this.router = router;
			this.runner = new Runner(this);
		}

		public void start()
		{
			// start is rejected while stop is still waiting for the worker to finish.
			if (state == TERMINATING) {
				throw new InvalidOperationException();
			}
			if (state != RUNNING){
   				eventStopped.clear();
				trig.clear();
				state = RUNNING;
				thread = new ThreadEx(new ThreadStart(runner.run)).Thread;
				thread.Name="Saver";
				thread.Start();
			}
		}

		public void stop()
		{
			if (state == RUNNING){
				state = TERMINATING;
				eventStopped.clear();
                // Setting trig wakes the worker, which sees TERMINATING, leaves its loop and runs
                // one final save.
                trig.Set();
                thread = null;
				dbgLogger.Info("Saver told to stop and save");
                // Waits at most 30 seconds. The state goes back to NOT_RUNNING whether or not the
                // worker has signalled by then.
                eventStopped.@await(30000);
				state = NOT_RUNNING;
			}
		}

		public void trigSave()
		{
		    trig.Set();
		}

        /// <summary>
        /// Waits until a new save has started AND finished.
        /// 
        /// Call this on a background thread.
        /// </summary>
        public void SaveSynced()
        {
            lock (m_syncRoot)
            {
                // Waiting out a save already in progress means the counted save starts after this
                // call, rather than being one whose data predates it.
                while (m_isPerformingSave)
                {
                    Monitor.Wait(m_syncRoot, TimeSpan.FromSeconds(1));
                }

                int numSavesBeforeTrig = m_numPerformedSaves;
                trigSave();

                // Exits only when the counter has moved on and the Saver is running. For example,
                // if the count is 4 before the trigger, the loop returns once it reads 5. The
                // one-second wait re-checks even when no pulse arrives.
                while (m_numPerformedSaves == numSavesBeforeTrig || state != RUNNING)
                {
                    Monitor.Wait(m_syncRoot, TimeSpan.FromSeconds(1));
                }
            }
        }

        private void PerformSave()
        {
            lock (m_syncRoot)
            {
                m_isPerformingSave = true;
            }

            try
            {
                dbgLogger.Info("PerformSave started - saving device data");
                ServerDeviceManager.saveDeviceDatas();

                dbgLogger.Info("Storing speed up origin");
                ServerBase.StoreSpedUpOrigin();

                dbgLogger.Info("PerformSave complete");
            }
            finally
            {
                lock (m_syncRoot)
                {
                    m_isPerformingSave = false;
                    // Counted in the finally block, so a save that throws still moves the counter
                    // and releases SaveSynced waiters.
                    ++m_numPerformedSaves;

                    Monitor.PulseAll(m_syncRoot);
                }
            }
        }

		private class Runner 
		{
			Saver owner;
			internal Runner(Saver owner)
			{
				this.owner = owner;
			}
			
			public void run()
			{
			    try
			    {
			        Thread.CurrentThread.Priority = ThreadPriority.Lowest;

			        do
			        {
			            // Returns on a trigger or after the interval; either way a save follows
			            // unless the state is TERMINATING.
			            owner.trig.@await(owner.saveInterval*1000);

			            if (owner.state == Saver.TERMINATING)
			                break;

	                    owner.PerformSave();
	                }
			        while (owner.state != Saver.TERMINATING);

			        dbgLogger.Info("Saver starting final save");
			        owner.PerformSave();
	                dbgLogger.Info("Saver finished final save");
			    }
			    catch (ThreadInterruptedException)
			    {
			    }

			    // Reached after the final save or after an interrupt, so stop's wait on
			    // eventStopped can end.
			    owner.eventStopped.SetLasting();
			}
		}
    }
}
