/*
 * Runs every lock and unlock on one worker thread, so the locks are owned by that thread rather
 * than by the caller. DoLock queues a PendingLock under m_syncRoot and numbers it from
 * m_jobIdAddCounter. It then blocks until the worker, which runs queued jobs one at a time in FIFO
 * order, has raised m_jobIdDoneCounter to that number. Release queues a PendingUnlock the same way
 * but returns without waiting. The worker starts on demand and exits after a five-second wait with
 * an empty queue and no locks held.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
    /// <summary>
    /// Marshals lock and unlock requests to a specified (background) thread.
    /// </summary>
    public
    partial class LockMarshaller
    {
        private readonly ThreadStart m_threadStart;
        private readonly object m_syncRoot = new object();

        /// <summary>
        /// FIFO shared by callers and the worker; it is only touched while m_syncRoot is held.
        /// </summary>
        private readonly Queue<IPendingJob> m_pendingJobs = new Queue<IPendingJob>();

        private string m_nameThread;

        /// <summary>
        /// Every queued job, lock or unlock, takes the next number here, and the worker counts each
        /// finished job in m_jobIdDoneCounter. Jobs run in queue order, so a done counter at or
        /// above n means job n has finished.
        /// </summary>
        private int m_jobIdAddCounter;
        private int m_jobIdDoneCounter;
        private bool m_isWorkerThreadRunning;
        /// <summary>
        /// Read and changed only on the worker thread; it keeps that thread alive while any lock it
        /// took is still held.
        /// </summary>
        private int m_numAcquiredLocks;


        private class PendingLock : IPendingJob
        {
            internal readonly Value Value;
            internal readonly int LockType;
            internal readonly bool Recursive;
            /// <summary>
            /// When a job runs, Placeholder takes precedence over Recursive.
            /// </summary>
            internal readonly bool Placeholder;
            internal readonly NoArgsHandler PlaceHeldCallback;
            internal readonly MarshalledAcquiredLock MarshalledAcquiredLock;

            internal
            PendingLock(
                Value value,
                int lockType,
                bool recursive,
                bool placeholder,
                NoArgsHandler placeHeldCallback,
                MarshalledAcquiredLock marshalledAcquiredLock)
            {
                Value = value;
                LockType = lockType;
                Recursive = recursive;
                Placeholder = placeholder;
                PlaceHeldCallback = placeHeldCallback;
                MarshalledAcquiredLock = marshalledAcquiredLock;
            }
        }

        private class PendingUnlock : IPendingJob
        {
            internal AcquiredLock AcquiredLock;

            internal
                PendingUnlock(AcquiredLock acquiredLock)
            {
                AcquiredLock = acquiredLock;
            }
        }

        public LockMarshaller()
        {
            m_threadStart = WorkerRun;
        }

        /// <summary>
        /// Gets or sets the name of the worker thread.
        /// </summary>
        public string NameThread
        {
            get { return m_nameThread; }
            // Takes effect only for the next worker thread that EnsureWorkerThreadRunning starts.
            set
            {
                lock (m_syncRoot)
                {
                    m_nameThread = value;
                }
            }
        }

        MarshalledAcquiredLock AllocateMarshalledLock()
        {
            MarshalledAcquiredLock marshalledLock = new MarshalledAcquiredLock();
            marshalledLock.m_marshaller = this;
            return marshalledLock;
        }

        void EnsureWorkerThreadRunning()
        {
            lock (m_syncRoot)
            {
                if (m_isWorkerThreadRunning)
                    return;

                var thread = new ThreadEx(m_threadStart);
                if (m_nameThread != null)
                    thread.Name = m_nameThread;

                // The flag is set under the lock before Start, so two callers cannot both start a
                // worker.
                m_isWorkerThreadRunning = true;
                thread.Start();
            }
        }

        int AllocateJobId()
        {
            lock (m_syncRoot)
            {
                int idJob = ++m_jobIdAddCounter;
                return idJob;
            }
        }

        void AwaitJobDone(int idJob)
        {
            lock (m_syncRoot)
            {
                int diff;
                // Comparing the difference rather than the raw counters still works after
                // wraparound: with idJob wrapped to int.MinValue and the done counter at
                // int.MaxValue, the difference is -1 and the caller keeps waiting. Monitor.Wait
                // fully releases m_syncRoot, even though DoLock holds it recursively, so the
                // worker can run.
                while ((diff = m_jobIdDoneCounter - idJob) < 0)
                    Monitor.Wait(m_syncRoot);
            }
        }

        MarshalledAcquiredLock
            DoLock(Value value, int lockType, bool recursive, bool placeholder, NoArgsHandler placeHeldCallback)
        {
            lock (m_syncRoot)
            {
                var idJob = AllocateJobId();
                var marshalledLock = AllocateMarshalledLock();

                m_pendingJobs.Enqueue(
                    new PendingLock(value, lockType, recursive, placeholder, placeHeldCallback, marshalledLock));


                // The worker is started only after the job is queued, so a new thread finds the
                // job on its first pass.
                EnsureWorkerThreadRunning();
                Monitor.PulseAll(m_syncRoot);

                AwaitJobDone(idJob);

                return marshalledLock;
            }
        }

        internal MarshalledAcquiredLock PlaceHolderLockNonRecursive(
            Value value, int lockType, NoArgsHandler placeheldCallback)
        {
            return DoLock(value, lockType, false, true, placeheldCallback);
        }

        internal void Release(AcquiredLock acquiredLock)
        {
            lock (m_syncRoot)
            {
                // An id is used up even though nobody waits on it, which keeps m_jobIdAddCounter
                // in step with the jobs the worker counts as done.
                AllocateJobId();

                m_pendingJobs.Enqueue(new PendingUnlock(acquiredLock));
                Monitor.PulseAll(m_syncRoot);
            }
        }

        void ExecutePendingLock(PendingLock pendingLock)
        {
            var marshalledAcquiredLock = pendingLock.MarshalledAcquiredLock;
            Value value = pendingLock.Value;

            AcquiredLock acquiredLock;
            if (pendingLock.Placeholder)
                acquiredLock = value.placeholderLockNonRecursive(pendingLock.LockType, pendingLock.PlaceHeldCallback);
            else if (pendingLock.Recursive)
                acquiredLock = value.Lock(pendingLock.LockType);
            else
                acquiredLock = value.lockNonRecursive(pendingLock.LockType);

            m_numAcquiredLocks++;

            marshalledAcquiredLock.m_acquiredLock = acquiredLock;
        }

        void ExecutePendingUnlock(PendingUnlock pendingUnlock)
        {
            AcquiredLock acquiredLock = pendingUnlock.AcquiredLock;
            acquiredLock.Unlock();
            m_numAcquiredLocks--;
        }

        void ExecutePendingJob(IPendingJob pendingJob)
        {
            if (pendingJob is PendingLock)
                ExecutePendingLock((PendingLock)pendingJob);
            else if (pendingJob is PendingUnlock)
                ExecutePendingUnlock((PendingUnlock)pendingJob);
        }

        void WorkerRun()
        {
            while (true)
            {
                IPendingJob pendingJob = null;

                lock (m_syncRoot)
                {
                    // Wait releases m_syncRoot for up to five seconds, or until a caller pulses
                    // after queueing a job.
                    if (m_pendingJobs.Count == 0)
                        Monitor.Wait(m_syncRoot, 5000);

                    if (m_pendingJobs.Count == 0)
                    {
                        if (m_numAcquiredLocks == 0)
                        {
                            // Nothing is pending and we don't have any locks:
                            // Shut down the thread.
                            m_isWorkerThreadRunning = false;
                            break;
                        }
                        // Locks are still held, so the thread stays alive to process their
                        // unlocks.
                        continue;
                    }

                    pendingJob = m_pendingJobs.Dequeue();
                }

                try
                {
                    // Runs outside m_syncRoot, so callers can keep queueing jobs while a lock call
                    // blocks.
                    ExecutePendingJob(pendingJob);
                }
                catch (Exception)
                {
                    // The job failed; mark it done and keep serving the remaining jobs.
                }

                lock (m_syncRoot)
                {
                    // A job that threw is still counted as done, so its DoLock caller returns a
                    // MarshalledAcquiredLock whose m_acquiredLock is null.
                    ++m_jobIdDoneCounter;
                    Monitor.PulseAll(m_syncRoot);
                }
            }
        }
    }

    /// <summary>
    /// Represents a lock to another thread using a disposable value.
    /// </summary>
    public
    class MarshalledAcquiredLock : IDisposable
    {
        internal LockMarshaller m_marshaller;
        internal AcquiredLock m_acquiredLock;

        /// <summary>
        /// Queues the release on the marshaller's worker thread and returns without waiting for it.
        /// </summary>
        public void Unlock()
        {
            m_marshaller.Release(m_acquiredLock);
            m_acquiredLock = null;
        }

        void IDisposable.Dispose()
        {
            Unlock();
        }
    }
}
