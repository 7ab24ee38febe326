/*
 * Gives each thread its own value of a variable, keyed by thread and by ThreadInstanceVariable
 * instance. A static map from Thread to ThreadContext is filled lazily. Each context maps
 * variables to Storage cells, and each variable records which threads hold a cell so Dispose can
 * remove them. All of these maps are guarded by one static lock per closed type T. A periodic
 * callback disposes contexts whose thread-static probe object has been collected, which drops
 * every cell belonging to that thread.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
    public class ThreadInstanceVariable<T>: IDisposable
    {
        /// <summary>
        /// The object used for synchronizing access to the 
        /// static members in the class.
        /// </summary>
        private static readonly object s_syncRoot = new object();

        /// <summary>
        /// Static fields exist once per closed generic type, so ThreadInstanceVariable&lt;int&gt;
        /// and ThreadInstanceVariable&lt;string&gt; keep separate maps and locks.
        /// </summary>
        static readonly Dictionary<Thread, ThreadContext> s_contexts = new Dictionary<Thread, ThreadContext>();

        static ThreadInstanceVariable()
        {
            // The static constructor runs once per closed type and hands
            // timer_PollTerminatedThreads to TimerEx with a zero span and a span of 60 * 1000
            // seconds.
            new TimerEx(timer_PollTerminatedThreads, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(60 * 1000));
        }

        private ThreadContext CurrentThreadContext
        {
            get
            {
                Thread currentThread;
                ThreadContext ret;
                lock (s_syncRoot)
                {
                    currentThread = Thread.CurrentThread;

                    // A thread's first access creates its context here, on that thread.
                    // ThreadContext's constructor relies on this to capture Thread.CurrentThread
                    // and set its thread-static probe.
                    if (!s_contexts.ContainsKey(currentThread))
                    {
                        s_contexts.Add(currentThread, new ThreadContext());
                    }
                    ret = s_contexts[currentThread];
                }
                return ret;
            }
        }

        private ThreadContext GetThreadContext(Thread thread)
        {
            ThreadContext ret;
            lock (s_syncRoot)
            {
                // The indexer throws KeyNotFoundException when the thread has no context.
                ret = s_contexts[thread];
            }
            return ret;
        }

        private Storage LocalStorage
        {
            get
            {
                ThreadContext currentThreadContext;
                Storage ret;
                lock (s_syncRoot)
                {
                    // Locking s_syncRoot is re-entrant for the same thread, so
                    // CurrentThreadContext and GetStorage can lock it again inside this block.
                    currentThreadContext = CurrentThreadContext;
                    ret = currentThreadContext.GetStorage(this);
                }
                return ret;
            }
        }

        public T Value
        {
            get
            {
                // The Storage cell is looked up under the lock, but its value is read and written
                // outside it. Value only reaches the calling thread's own cell.
                Storage localStorage = LocalStorage;
                return localStorage.Value;
            }
            set
            {
                Storage localStorage = LocalStorage;
                localStorage.Value = value;
            }
        }

        /// <summary>
        /// Threads that hold a Storage cell for this variable; only the keys are used.
        /// </summary>
        readonly Dictionary<Thread, bool> m_threads = new Dictionary<Thread, bool>();

        public void Dispose()
        {           
            lock (s_syncRoot)
            {
                // The keys are copied first because RemoveStorage deletes from m_threads inside
                // the loop, and a Dictionary cannot change while it is being enumerated.
                Thread[] threads = new Thread[m_threads.Count];
                m_threads.Keys.CopyTo(threads, 0);

                for (int i = 0; i < threads.Length; i++)
                {
                    Thread thread = threads[i];
                    ThreadContext context = GetThreadContext(thread);
                    context.RemoveStorage(this);
                }               
            }
        }

        ~ThreadInstanceVariable()
        {
            Dispose();
            GC.SuppressFinalize(this);
        }

        static void timer_PollTerminatedThreads(object state)
        {
            lock (s_syncRoot)
            {
                // The keys are copied because ThreadContext.Dispose removes entries from
                // s_contexts during the loop.
                Thread[] threads = new Thread[s_contexts.Count];
                s_contexts.Keys.CopyTo(threads, 0);

                for (int i = 0; i < threads.Length; i++)
                {
                    ThreadContext context = s_contexts[threads[i]];
                    context.PollDispose();
                }
            }
        }

        class ThreadContext
        {
            readonly Thread m_thread;
            /// <summary>
            /// [ThreadStatic] gives each thread its own s_ejectProbe. The field keeps the object
            /// reachable from that thread, so a null weak-reference Target is taken as the thread
            /// having ended.
            /// </summary>
            [ThreadStatic]
            static object s_ejectProbe;
            WeakReference m_ejectProbe;

            Dictionary<ThreadInstanceVariable<T>, Storage> m_storageHash = new Dictionary<ThreadInstanceVariable<T>, Storage>();

            internal ThreadContext()
            {
                m_thread = Thread.CurrentThread;

                s_ejectProbe = new object();
                m_ejectProbe = new WeakReference(s_ejectProbe);
            }

            internal Storage GetStorage(ThreadInstanceVariable<T> variable)
            {
                Storage ret;
                lock (s_syncRoot)
                {
                    if (!m_storageHash.ContainsKey(variable))
                    {
                        m_storageHash.Add(variable, new Storage());
                        // Registers the thread on the variable so the variable's Dispose can find
                        // this context.
                        variable.m_threads[m_thread] = true;
                    }
                    ret = m_storageHash[variable];
                }
                return ret;
            }

            internal void RemoveStorage(ThreadInstanceVariable<T> variable)
            {
                lock (s_syncRoot)
                {
                   m_storageHash.Remove(variable);
                   variable.m_threads.Remove(m_thread);
                }
            }

            /// <summary>
            /// Removes this thread's cell from every variable, then removes the context itself from
            /// s_contexts.
            /// </summary>
            private void Dispose()
            {
                lock (s_syncRoot)
                {
                    ThreadInstanceVariable<T>[] variables = new ThreadInstanceVariable<T>[m_storageHash.Count];
                    m_storageHash.Keys.CopyTo(variables, 0);

                    for (int i = 0; i < variables.Length; i++)
                    {
                        ThreadInstanceVariable<T> variable = variables[i];
                        RemoveStorage(variable);
                    }
                    s_contexts.Remove(m_thread);
                }
            }

            /// <summary>
            /// Returns true after disposing a context whose probe has been collected; the timer
            /// callback ignores the result.
            /// </summary>
            internal bool PollDispose()
            {
                bool needDispose = false;
                lock (s_syncRoot)
                {
                    object target = m_ejectProbe.Target;
                    if (target == null)
                    {
                        Dispose();
                        needDispose = true;
                    }
                }
                return needDispose;
            }
        }

        class Storage
        {
            T m_value;
            internal T Value
            {
                get
                {
                    return m_value;
                }
                set
                {
                    m_value = value;
                }
            }
        }
    }
}
