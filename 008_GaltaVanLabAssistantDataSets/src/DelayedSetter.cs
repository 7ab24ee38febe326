/*
 * Hands float updates to a SequentialWorker through the Postponer base, which counts queued jobs
 * so WaitTillEmpty works. All mode queues a pooled SetArgs per call. Latest and Regularly
 * overwrite one shared SetArgs and keep at most one job queued through hasPendingSet. Regularly
 * also holds back a value that arrives within 0.5 s of the previous call and parks the setter on a
 * static rejectees list. A low-priority background thread scans that list every 0.5 s, queues the
 * held values, and drops setters that have had nothing held back for 5 s.
 */
namespace GaltaVan.LabAssistant.DataSets {
    /// <summary>
    /// Sets a float value from a sequential worker. Depending on the set method
    /// every value, only the latest value or the latest value at regular intervals is set.
    /// </summary>
    public class DelayedSetter : Postponer {
        /// <summary>
        /// Used only in All mode: each Set takes one SetArgs and WorkSetFloat returns it after use.
        /// </summary>
        static GaltaVan.Util.LossyPool setArgsPool;
        static readonly System.TimeSpan regularInterval;
        static readonly System.TimeSpan rejecteeRemovalTimeout;
        /// <summary>
        /// Static list of Regularly setters with held-back values. Locking it also guards the
        /// Regularly state of every setter, so they all share one lock.
        /// </summary>
        static GaltaVan.Util.LinkedList rejectees;

        GaltaVan.DataSets.FloatValue floatVal;
        DelayedSetMethod setMethod;
        System.EventHandler ehSetFloat;
        /// <summary>
        /// Shared by Latest and Regularly; each Set overwrites it, so an already queued job
        /// delivers the newest value, not the one that queued it.
        /// </summary>
        SetArgs pendingSetArgs;
        /// <summary>
        /// True while a job carrying pendingSetArgs is queued. The worker clears it before calling
        /// floatVal.Set, so a later Set queues a fresh job.
        /// </summary>
        bool hasPendingSet;
        bool hasTimeLastSet;
        GaltaVan.Util.TickCount timeLastSet;
        bool hasRejectedSet;
        /// <summary>
        /// Null while the setter is not in rejectees; this stops it being added twice.
        /// </summary>
        GaltaVan.Util.LinkedListEntry rejecteeEntry;
        GaltaVan.Util.TickCount timeLastRejectAdd;

        public DelayedSetter(GaltaVan.Util.SequentialWorker worker, GaltaVan.DataSets.FloatValue floatVal, DelayedSetMethod setMethod) : base(worker) {
            this.floatVal = floatVal;
            this.setMethod = setMethod;
            ehSetFloat = new System.EventHandler(WorkSetFloat);
            // All mode never touches pendingSetArgs, so it stays null there.
            if(setMethod == DelayedSetMethod.Latest || setMethod == DelayedSetMethod.Regularly)
                pendingSetArgs = new SetArgs();
        }

        /// <summary>
        /// Runs once per class, so a single background thread serves every Regularly setter.
        /// </summary>
        static DelayedSetter() {
            setArgsPool = new GaltaVan.Util.LossyPool(new GaltaVan.Util.CreateObjectHandler(CreateSetArgs), 200);
            regularInterval = System.TimeSpan.FromSeconds(0.5);
            rejecteeRemovalTimeout = System.TimeSpan.FromSeconds(5);
            rejectees = new GaltaVan.Util.LinkedList();

            GaltaVan.Util.ThreadEx thread = new GaltaVan.Util.ThreadEx(new System.Threading.ThreadStart(Run));
            thread.Name = "Delayed Rejectee Setter";
            thread.Priority = System.Threading.ThreadPriority.Lowest;
            thread.IsBackground = true;
            thread.Start();
        }

        public GaltaVan.DataSets.FloatValue Value {
            get {
                return floatVal;
            }
        }

        private SetArgs AllocateSetArgs(double val, GaltaVan.Util.AbsTime time) {
            // A pooled object can carry fields from its last use; every field the worker reads is
            // overwritten here.
            SetArgs args = (SetArgs)setArgsPool.getObjectSynchronized();
            args.val = val;
            args.time = time;
            args.hasTime = true;
            return args;
        }

        private SetArgs AllocateSetArgs(double val) {
            // time keeps whatever the pooled object held, which is harmless because hasTime false
            // makes the worker ignore it.
            SetArgs args = (SetArgs)setArgsPool.getObjectSynchronized();
            args.val = val;
            args.hasTime = false;
            return args;
        }

        public void Set(double val) {
            switch(setMethod) {
                case DelayedSetMethod.All:
                    PostJob(ehSetFloat, AllocateSetArgs(val));
                    break;
                case DelayedSetMethod.Latest:
                    // Overwrite first, then queue only if nothing is pending. Ten quick calls give
                    // one job, or more if the worker clears the flag in between.
                    lock(this) {
                        pendingSetArgs.hasTime = false;
                        pendingSetArgs.val = val;
                        if(!hasPendingSet) {
                            hasPendingSet = true;
                            PostJob(ehSetFloat, pendingSetArgs);
                        }
                    }
                    break;
                case DelayedSetMethod.Regularly:
                    // Takes the rejectees lock, not this, because FeelingRejected and the
                    // background thread change the same fields under that lock.
                    lock(rejectees) {
                        GaltaVan.Util.TickCount now = GaltaVan.Util.TickCount.Now;
                        pendingSetArgs.hasTime = false;
                        pendingSetArgs.val = val;
                        if(!hasPendingSet) {
                            // With calls at 0.0 s and 0.3 s, the second comes 0.3 s after the
                            // first, under 0.5 s, so it is held and the setter is listed.
                            if(hasTimeLastSet && now - timeLastSet < regularInterval) {
                                hasRejectedSet = true;
                                if(rejecteeEntry == null)
                                    rejecteeEntry = rejectees.AddFirst(this);
                                timeLastRejectAdd = now;
                            } else {
                                hasRejectedSet = false;
                                PostJob(ehSetFloat, pendingSetArgs);
                            }
                        }
                        // Updated on held calls too, so calls spaced under 0.5 s apart are all
                        // held and reach floatVal only through the background thread's ticks.
                        timeLastSet = now;
                        hasTimeLastSet = true;
                    }
                    break;
            }
        }

        public void Set(double val, GaltaVan.Util.AbsTime time) {
            switch(setMethod) {
                case DelayedSetMethod.All:
                    PostJob(ehSetFloat, AllocateSetArgs(val, time));
                    break;
                case DelayedSetMethod.Latest:
                    lock(this) {
                        pendingSetArgs.hasTime = true;
                        pendingSetArgs.val = val;
                        pendingSetArgs.time = time;
                        if(!hasPendingSet) {
                            hasPendingSet = true;
                            PostJob(ehSetFloat, pendingSetArgs);
                        }
                    }
                    break;
                case DelayedSetMethod.Regularly:
                    // Regularly ignores the supplied time and goes through the timeless path.
                    Set(val);
                    break;
            }
        }

        private void WorkSetFloat(object source, System.EventArgs e) {
            SetArgs args = (SetArgs)e;
            double val;
            bool hasTime;
            GaltaVan.Util.AbsTime time;

            switch(setMethod) {
                case DelayedSetMethod.All:
                    if(args.hasTime)
                        floatVal.Set((GaltaVan.Util.DoubleEx)args.val, args.time);
                    else
                        floatVal.Set((GaltaVan.Util.DoubleEx)args.val);
                    setArgsPool.returnObjectSynchronized(args);
                    break;
                case DelayedSetMethod.Latest:
                    // Values are copied and the flag cleared under the lock, and floatVal.Set runs
                    // outside it, so Set callers never wait on the data set.
                    lock(this) {
                        val = args.val;
                        hasTime = args.hasTime;
                        time = args.time;
                        hasPendingSet = false;
                    }
                    if(hasTime)
                        floatVal.Set((GaltaVan.Util.DoubleEx)val, time);
                    else
                        floatVal.Set((GaltaVan.Util.DoubleEx)val);
                    break;
                case DelayedSetMethod.Regularly:
                    lock(rejectees) {
                        val = args.val;
                        hasTime = args.hasTime;
                        time = args.time;
                        hasPendingSet = false;
                    }
                    if(hasTime)
                        floatVal.Set((GaltaVan.Util.DoubleEx)val, time);
                    else
                        floatVal.Set((GaltaVan.Util.DoubleEx)val);
                    break;
            }
            // Balances the count incremented by PostJob; WaitTillEmpty wakes when it reaches zero.
            JobExecuted();
        }

        /// <summary>
        /// Called by the background thread about every 0.5 s. A held value is queued unless a job
        /// is already pending, and that job will carry it through the shared args.
        /// </summary>
        private void FeelingRejected() {
            lock(rejectees) {
                if(hasRejectedSet) {
                    hasRejectedSet = false;
                    if(!hasPendingSet) {
                        hasPendingSet = true;
                        PostJob(ehSetFloat, pendingSetArgs);
                    }
                } else {
                    GaltaVan.Util.TickCount now = GaltaVan.Util.TickCount.Now;
                    // Stays listed for 5 s after the last held value, so a setter held again soon
                    // is not removed and re-added.
                    if(now - timeLastRejectAdd > rejecteeRemovalTimeout) {
                        rejectees.Remove(rejecteeEntry);
                        rejectees.Deallocate(rejecteeEntry);
                        rejecteeEntry = null;
                    }
                }
            }
        }

        private static void Run() {
            // The array is reused between ticks and only grows, to the largest list size seen.
            DelayedSetter[] setters = new DelayedSetter[0];
            while(true) {
                System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(0.5));
                int count;
                lock(rejectees) {
                    count = rejectees.Count;
                    if(setters.Length < count)
                        setters = new DelayedSetter[count];
                    // The list is copied under the lock and FeelingRejected is called after it is
                    // released, since FeelingRejected may remove entries.
                    rejectees.CopyTo(setters);
                }
                for(int i = 0; i < count; ++i)
                    setters[i].FeelingRejected();
                // Clears the references so the reused array does not keep setters alive between
                // ticks.
                for(int i = 0; i < count; ++i)
                    setters[i] = null;
            }
        }

        private static object CreateSetArgs() {
            return new SetArgs();
        }

        private class SetArgs : System.EventArgs {
            internal double val;
            internal bool hasTime;
            internal GaltaVan.Util.AbsTime time;

            public SetArgs() {
            }
        }
    }
}
