/*
 * Turns change events of one TableValue into calls to virtual hooks run on a pool thread, using
 * the given SimpleThreadPool or else ThreadPoolEx. Requests are coalesced: at most one run is
 * queued or active at a time, and requests that arrive meanwhile are handled by that run looping
 * again. Append changes lead to EntriesAppended for the rows added since the last run, other
 * changes lead to TableChanged, and function changes are ignored.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;
using System.Threading;

namespace GaltaVan.LabAssistant.Util {

    public class ThreadPooledTableSubscriber {
        public readonly TableValue Table;
        object SyncRoot => m_syncRoot;
        object m_syncRoot = new object();
        readonly SimpleThreadPool m_threadPool;
        WaitCallback m_wc_threadPool_Run;

        public bool Enabled {
            get {
                bool ret;
                lock (SyncRoot) ret = m_enabled;
                return ret;
            }
            set {
                lock (SyncRoot) {
                    if (m_enabled == value) return;
                    if (!value)
                        Table.ValueChanged.Remove(table_ValueChanged);
                    m_enabled = value;
                    if (value)
                        Table.ValueChanged.Add(table_ValueChanged);
                    // Disabling waits, releasing the lock between 0.1 s waits, until any queued or
                    // running pass ends; if called from inside Process it would wait forever,
                    // since m_isUpdating stays true until Process returns.
                    if (!value) {
                        while (m_isUpdatePending || m_isUpdating) // Wait for ongoing
                            Monitor.Wait(SyncRoot, TimeSpan.FromSeconds(0.1)); // processing to finish                                                
                    }
                }
            }
        }


        public ThreadPooledTableSubscriber(TableValue table, SimpleThreadPool threadPool) {
            Table = table;
            m_threadPool = threadPool;
            // The delegate is created once and reused for every queued run.
            m_wc_threadPool_Run = threadPool_Run;
        }


        public ThreadPooledTableSubscriber(TableValue table)
            : this(table, null) {
        }


        bool m_enabled;

        bool m_isUpdatePending;
        bool m_isFullUpdatePending;
        bool m_isUpdating;

        int m_appendedEntries;


        protected virtual void EntriesAppended(int indexStart, int count) { }


        protected virtual void TableChanged(int entryCount) { }


        protected void DoProcess(bool full) {
            using (AcquiredLock l = Table.lockNonRecursive(1)) {
                int h = Table.getHeight();
                if (full)
                    TableChanged(h);
                else {
                    // Counts the rows added since the previous pass, e.g. 10 seen before and 13
                    // now gives EntriesAppended(10, 3); if the table shrank, nothing is reported.
                    int count = h - m_appendedEntries;
                    if (count > 0)
                        EntriesAppended(m_appendedEntries, count);
                }
                // Updated after a full pass too, so the next append pass counts from here.
                m_appendedEntries = h;
            }
        }


        protected virtual void Process(bool full) {
            DoProcess(full);
        }


        void threadPool_Run(object state) {
            while (true) {
                bool doFull;
                lock (SyncRoot) {
                    m_isUpdating = true;
                    doFull = m_isFullUpdatePending;
                    m_isUpdatePending = false;
                    m_isFullUpdatePending = false;
                }
                // Runs outside SyncRoot, so new requests can be recorded while processing.
                Process(doFull);
                lock (SyncRoot) {
                    // A request that came in during Process is served by looping instead of
                    // queuing another run.
                    if (m_isUpdatePending) continue;
                    m_isUpdating = false;
                    Monitor.PulseAll(SyncRoot);
                    break;
                }
            }
        }


        void TrigUpdate(bool full) {
            lock (SyncRoot) {
                if (!m_enabled) return;
                // A full flag is ORed into a pending request, which then covers this one.
                m_isFullUpdatePending |= full;
                // A pending run will still pick up the full flag set above.
                if (m_isUpdatePending) return;
                m_isUpdatePending = true;
                // An active run sees m_isUpdatePending when it finishes and loops again.
                if (m_isUpdating) return;
                if (m_threadPool != null)
                    m_threadPool.QueueUserWorkItem(m_wc_threadPool_Run);
                else
                    ThreadPoolEx.QueueUserWorkItem(m_wc_threadPool_Run);
            }
        }


        public void TrigAppendUpdate() {
            TrigUpdate(false);
        }

        public void TrigFullUpdate() {
            TrigUpdate(true);
        }

        void table_ValueChanged(object sender, ValueChangedEventArgs e) {
            if (e.Value != Table) return;
            ValueChange c = e.ValueChange;
            if (c is TableValue.TableAppendChange)
                TrigAppendUpdate();
            else if (c is TableValue.TableFunctionChange) {
                // No change to do at all!
            } else
                TrigFullUpdate();
        }
    }
}
