/*
 * Applies boolean values to a BooleanValue through a SequentialWorker instead of on the caller's
 * thread, in one of three modes. In All mode, each Set queues its own pooled SetArgs. In Latest
 * mode, one reused SetArgs is overwritten, and at most one job is queued at a time. In Regularly
 * mode, a Set that comes within regularInterval of the previous one is held back, and the instance
 * is added to the static rejectees list. A low-priority static thread scans that list every
 * interval and queues the held value. Latest state is guarded by the instance lock; Regularly
 * state is guarded by the rejectees lock, because that thread also touches it.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Util;
using GaltaVan.DataSets;
using System.Threading;

namespace GaltaVan.LabAssistant.DataSets
{
    public class DelayedBoolSetter : Postponer
    {
        /// <summary>
        /// Pool of SetArgs used only in All mode: AllocateSetArgs takes an object from it, and
        /// WorkSetBool returns it once the value has been applied.
        /// </summary>
        static LossyPool setArgsPool = new LossyPool(CreateSetArgs, 50);
        /// <summary>
        /// Serves two purposes: it is the minimum spacing between applied sets in Regularly mode,
        /// and the sleep period of the background thread in Run.
        /// </summary>
        private static readonly TimeSpan regularInterval = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// An instance that has had no rejected set for longer than this is dropped from rejectees
        /// by FeelingRejected.
        /// </summary>
        private static readonly TimeSpan rejecteeRemovalTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Shared by every instance; locking it also guards every Regularly-mode field, so Set,
        /// WorkSetBool and the background thread see them consistently.
        /// </summary>
        static LinkedList rejectees = new LinkedList();

        private BooleanValue boolVal;
        private DelayedSetMethod setMethod;
        private EventHandler ehSetFloat;
        /// <summary>
        /// Single reused argument object for Latest and Regularly. Because Set overwrites it in
        /// place, a queued job applies whatever value is newest when the job runs, not the value
        /// from when it was queued.
        /// </summary>
        private SetArgs pendingSetArgs = null;
        /// <summary>
        /// True while pendingSetArgs is queued, so further Set calls only update the value instead
        /// of queuing more jobs.
        /// </summary>
        private bool hasPendingSet = false;

        private bool hasTimeLastSet = false;
        private TickCount timeLastSet;
        private bool hasRejectedSet = false;
        /// <summary>
        /// Node of this instance in rejectees, or null when not listed; it keeps the instance from
        /// being added twice.
        /// </summary>
        private LinkedListEntry rejecteeEntry = null;
        private TickCount timeLastRejectAdd;

        public DelayedBoolSetter(SequentialWorker worker, BooleanValue boolVal, DelayedSetMethod setMethod)
            : base(worker)
        {
            this.boolVal = boolVal;
            this.setMethod = setMethod;

            ehSetFloat = new EventHandler(WorkSetBool);
            // In All mode pendingSetArgs stays null, because every call allocates its own pooled
            // SetArgs.
            if (setMethod == DelayedSetMethod.Latest ||
                setMethod == DelayedSetMethod.Regularly) {
                pendingSetArgs = new SetArgs();
            }
        }

        /// <summary>
        /// Runs once, on first use of the class, and starts the one thread that serves every
        /// instance's rejected sets; being a background thread, it does not keep the process alive.
        /// </summary>
        static DelayedBoolSetter()
        {
            ThreadEx thread = new ThreadEx(Run);
            thread.Name = "Delayed Rejectee Setter";
            thread.Priority = ThreadPriority.Lowest; // It isn't a lot of work to do whenever this thread runs.
            thread.IsBackground = true;
            thread.Start();
        }

        public BooleanValue Value
        {
            get { return boolVal; }
        }


        /// <summary>
        /// Fills a pooled SetArgs with a value and timestamp for All mode.
        /// </summary>
        SetArgs AllocateSetArgs(bool val, AbsTime time)
        {
            SetArgs sa = (SetArgs)setArgsPool.getObjectSynchronized();
            sa.val = val;
            sa.time = time;
            sa.hasTime = true;
            return sa;
        }

        SetArgs AllocateSetArgs(bool val)
        {
            SetArgs sa = (SetArgs)setArgsPool.getObjectSynchronized();
            sa.val = val;
            sa.hasTime = false;
            return sa;
        }

        public void Set(bool val)
        {
            switch (setMethod)
            {
                case DelayedSetMethod.All:
                    PostJob(ehSetFloat, AllocateSetArgs(val));
                    break;
                case DelayedSetMethod.Latest:
                    // The instance lock pairs with the one in WorkSetBool, so value, time and
                    // hasPendingSet change together.
                    lock (this) {
                        pendingSetArgs.hasTime = false;
                        pendingSetArgs.val = val;
                        if (!hasPendingSet) {
                            hasPendingSet = true;
                            PostJob(ehSetFloat, pendingSetArgs);
                        }
                    }
                    break;
                case DelayedSetMethod.Regularly:
                    lock (rejectees) {
                        TickCount now = TickCount.Now;
                        pendingSetArgs.hasTime = false;
                        pendingSetArgs.val = val;
                        if (!hasPendingSet) {
                            // Example: a set at 0 s is queued; a set at 0.2 s is only stored and
                            // flagged as rejected, and the background thread queues it on its next
                            // pass.
                            if (hasTimeLastSet && now - timeLastSet < regularInterval) {
                                hasRejectedSet = true;
                                if (rejecteeEntry == null) {
                                    rejecteeEntry = rejectees.AddFirst(this);
                                }
                                timeLastRejectAdd = now;
                            }
                            else {
                                hasRejectedSet = false;
                                PostJob(ehSetFloat, pendingSetArgs);
                            }
                        }

                        // Updated on every call, rejected or not, so a caller setting more often
                        // than every 0.5 s keeps being deferred to the background thread.
                        timeLastSet = now;
                        hasTimeLastSet = true;
                    }
                    break;
            }
        }

        public void Set(bool val, AbsTime time)
        {
            switch (setMethod)
            {
                case DelayedSetMethod.All:
                    PostJob(ehSetFloat, AllocateSetArgs(val, time));
                    break;
                case DelayedSetMethod.Latest:
                    lock (this) {
                        pendingSetArgs.hasTime = true;
                        pendingSetArgs.val = val;
                        pendingSetArgs.time = time;
                        if (!hasPendingSet) {
                            hasPendingSet = true;
                            PostJob(ehSetFloat, pendingSetArgs);
                        }
                    }
                    break;
                case DelayedSetMethod.Regularly:
                    // Regularly mode reuses the untimed path, so the timestamp given here is not
                    // passed on in this mode.
                    Set(val);
                    break;
            }
        }

        void WorkSetBool(Object source, EventArgs e)
        {
            SetArgs args = (SetArgs)e;
            bool v;
            bool hasTime;
            AbsTime t;
            switch (setMethod)
            {
                case DelayedSetMethod.All:
                    if (args.hasTime) {
                        boolVal.Set(new CBoolean(args.val), args.time);
                    }
                    else {
                        boolVal.Set(args.val);
                    }
                    // Only in All mode does the job own its args, so only here is the object
                    // handed back to the pool.
                    setArgsPool.returnObjectSynchronized(args);
                    break;
                case DelayedSetMethod.Latest:
                    // Copies the fields and clears hasPendingSet under the lock Set uses;
                    // SetIfDiff then runs outside it, so a concurrent Set can queue a fresh job
                    // without waiting.
                    lock (this) {
                        v = args.val;
                        hasTime = args.hasTime;
                        t = args.time;
                        hasPendingSet = false;
                    }
                    if (hasTime) {
                        boolVal.SetIfDiff(v, t);
                    }
                    else {
                        boolVal.SetIfDiff(v);
                    }
                    break;
                case DelayedSetMethod.Regularly:
                    lock (rejectees) {
                        v = args.val;
                        hasTime = args.hasTime;
                        t = args.time;
                        hasPendingSet = false;
                    }
                    if (hasTime) {
                        boolVal.SetIfDiff(v, t);
                    }
                    else {
                        boolVal.SetIfDiff(v);
                    }
                    break;
            }
            // Called after the set in every mode, to tell the Postponer base that the job has
            // finished.
            JobExecuted();
        }

        /// <summary>
        /// Called only from the background thread: it queues a held value, or removes the instance
        /// from rejectees after rejecteeRemovalTimeout of quiet.
        /// </summary>
        void FeelingRejected()
        {
            TickCount now;
            lock (rejectees) {
                if (hasRejectedSet) {
                    hasRejectedSet = false;
                    if (!hasPendingSet) {
                        hasPendingSet = true;
                        PostJob(ehSetFloat, pendingSetArgs);
                    }
                }
                else {
                    now = TickCount.Now;
                    // Example: if the last rejected set was 6 s ago, 6 s > 5 s, so the entry is
                    // removed and the node deallocated.
                    if (now - timeLastRejectAdd > rejecteeRemovalTimeout) {
                        rejectees.Remove(rejecteeEntry);
                        rejectees.Deallocate(rejecteeEntry);
                        rejecteeEntry = null;
                    }
                }
            }
        }
        private static void Run()
        {
            // The array only grows and is reused across passes, so a pass with no new instances
            // allocates nothing.
            DelayedBoolSetter[] butlers = new DelayedBoolSetter[0];
            while (true) {
                Thread.Sleep(regularInterval);
                int count;
                lock (rejectees) {
                    count = rejectees.Count;
                    if (butlers.Length < count) {
                        butlers = new DelayedBoolSetter[count];
                    }
                    // Copies the list under its lock, so FeelingRejected can be called afterwards
                    // without holding the lock while iterating; each call takes the lock itself.
                    rejectees.CopyTo(butlers);
                }
                for (int i = 0; i < count; i++) {
                    butlers[i].FeelingRejected();
                }
                // Clears the copied references so instances are not held alive by the array
                // between passes.
                for (int i = 0; i < count; i++) {
                    butlers[i] = null;
                }
            }
        }


        /// <summary>
        /// Class that holds information about a pending set operation.
        /// </summary>
        private class SetArgs : EventArgs
        {
            internal bool val;
            internal bool hasTime;
            internal AbsTime time;
        }

        /// <summary>
        /// Factory handed to setArgsPool for creating new SetArgs objects.
        /// </summary>
        private static object CreateSetArgs()
        {
            return new SetArgs();
        }


    }
}
