/*
 * Implements locks that exclude one another through blocks: a Block records that while its blocker
 * is held, its blockee cannot be acquired. Acquire waits until blockerCount is zero and any
 * deltaBoss grants permission. It then raises the blocker count of every blockee and notifies the
 * listeners, and Release undoes both and wakes all waiters. AddMutualExclusion installs a block in
 * each direction between two locks. All state of every GroupLock is guarded by the single static
 * StaticSyncRoot monitor, and long waits are reported to ThreadSupervisor, the console and
 * HangMonitor.
 */
using System;
using System.Threading;

using GaltaVan.Util;

namespace GaltaVan.DataSets.Lock
{
    /// <summary>
    /// GroupLock implements the compositional lock algorithm.
    /// </summary>
    /// <remarks>The fundamental concept is this: 
    /// blockees are added to the lock, indicating that
    /// their locks have to be acquired before this lock can be
    /// acquired.
    /// </remarks>
    public class GroupLock
    {
        /// <summary>
        /// The static sync root
        /// </summary>
        public static MonitorStruct StaticSyncRoot = new MonitorStruct(new NetRuntimeObjectMonitor());

        /// <summary>
        /// Interval between hang checks while Acquire waits.
        /// </summary>
        private static readonly TimeSpan TimeSpanAlmostOneSecond = TimeSpan.FromSeconds(0.95);

        /// <summary>
        /// Shared by the multisets of every GroupLock, all of whose changes happen under
        /// StaticSyncRoot.
        /// </summary>
        private static MultiSetContext multiSetContext = new MultiSetContext(false);

        /// <summary>
        /// Handles and blocks are taken from pools and returned to them, so adding and removing
        /// exclusions reuses objects.
        /// </summary>
        private static LossyPool exclusionAddPool
            = new LossyPool(new ExclusionAddCreator(), 200);

        private static LossyPool blockPool
            = new LossyPool(new CreateObjectHandler(CreateBlock), 200);

        private Thread thread;
        /// <summary>
        /// True from the end of Acquire's wait until Release; while it is true, this lock's blocks
        /// are applied to its blockees.
        /// </summary>
        private bool isLocked;
        /// <summary>
        /// Number of held locks currently blocking this one; Acquire waits until it is zero.
        /// </summary>
        private int blockerCount;
        /// <summary>
        /// Optional extra gate that must grant permission before acquisition; it is told of each
        /// acquire and release.
        /// </summary>
        private Boss deltaBoss;

        /// <summary>
        /// Placeholder start value for hangCheckTime, overwritten on the first pass of the wait
        /// loop.
        /// </summary>
        private static readonly TickCount dummyTickCount = TickCount.Now;

        /// <summary>
        /// Blocks in which this lock is the blocker; they are applied to their blockees while this
        /// lock is held.
        /// </summary>
        private MultiSet blockees = new MultiSet(multiSetContext);
        /// <summary>
        /// Listeners told of each acquire and release.
        /// </summary>
        private MultiSet listeners = new MultiSet(multiSetContext);
        /// <summary>
        /// Blocks currently applied to this lock by held blockers, kept so that ReportHang can name
        /// their threads.
        /// </summary>
        private MultiSet blockers = new MultiSet(multiSetContext);

        #region LowLevel
        public GroupLock()
        {
        }

        /// <summary>
        /// Enables contention evader.
        /// </summary>
        public static void EnableContentionEvader()
        {
            // Only the first call swaps the monitor; since every GroupLock shares StaticSyncRoot,
            // the switch affects all of them.
            if (StaticSyncRoot.Monitor is MutexMonitor)
                return;

            StaticSyncRoot = new MonitorStruct(new MutexMonitor());
        }

        /// <summary>
        /// Prepares the lock for a new owner thread by clearing the locked flag and deltaBoss; it
        /// throws InvalidOperationException if any blockee is still registered.
        /// </summary>
        internal void setThread(Thread thread)
        {
            this.thread = thread;
            isLocked = false;
            this.deltaBoss = null;
            if(blockees.getFirst() != null)
                throw new InvalidOperationException("listeners is not empty");
        }

        public void setDeltaBoss(Boss deltaBoss)
        {
            this.deltaBoss = deltaBoss;
        }

        /// <summary>
        /// Collects each distinct thread that owns a lock currently blocking this one and posts
        /// them to HangMonitor. When there are no blockers and deltaBoss refuses, the hang is
        /// classed as a wait for the write lock token.
        /// </summary>
        private void  ReportHang()
        {
            System.Collections.Generic.Dictionary<Thread, bool> threads 
                = new System.Collections.Generic.Dictionary<Thread, bool>();

            ObjectHandle current = blockers.getFirst(); 
            while(current != null)
            {
                Block tBlock = (Block) current.getObject();
                Thread thread = tBlock.blocker.thread;
                if(thread != null && !threads.ContainsKey(thread))
                {
                    threads.Add(thread, true);
                }

                current = blockers.getNext(current);
            }

            bool shouldWriteTokenIsHang = false;
            if(blockerCount == 0 && deltaBoss != null && !deltaBoss.requestPermission())
                shouldWriteTokenIsHang = true;

            string hangType;
            if(shouldWriteTokenIsHang)
                hangType = "Waiting for value write lock token";
            else hangType = "Waiting for value lock acquisition";

            Thread[] all = new Thread[threads.Count];
            threads.Keys.CopyTo(all, 0);
            HangMonitor.PostHangReport(hangType , all, 1);
        }

        public void Acquire()
        {
            try
            {
                int iters = 0;
                TickCount hangCheckTime = dummyTickCount;

                bool supervisionVotedHang = false;

                using (MonitorLock _lock = StaticSyncRoot.Lock())
                {
                    // The condition is rechecked after each wake-up, since PulseAll wakes every
                    // waiter and each wait also times out after 1000 ms.
                    while (blockerCount > 0 || (deltaBoss != null && !deltaBoss.requestPermission()))
                    {
                        TickCount now = TickCount.Now;
                        // The first pass only schedules the first hang check, just under a second
                        // ahead.
                        if (iters == 0)
                        {
                            hangCheckTime = now + TimeSpanAlmostOneSecond;
                            iters++;
                        }

                        // Each expired check adds one to iters. The first expired check registers
                        // the wait with ThreadSupervisor once, console messages follow at iters
                        // 10, 15, 20 and so on, and ReportHang runs once when iters reaches 30,
                        // about 29 expired checks in.
                        if (now > hangCheckTime)
                        {
                            if (!supervisionVotedHang)
                            {
                                ThreadSupervisor.BeginWait();
                                supervisionVotedHang = true;
                                hangCheckTime = TickCount.Now + TimeSpanAlmostOneSecond;
                            }

                            ThreadSupervisor.Poll();
                            iters++;
                            if (iters >= 10 && iters % 5 == 0)
                            {
                                Console.WriteLine("Lock acquisition is taking a lot of time. <GaltaVan.DataSets.Lock.GroupLock>");
                            }

                            if (iters == 30)
                                ReportHang();

                            hangCheckTime = now + TimeSpanAlmostOneSecond;
                        }
                        StaticSyncRoot.Wait(1000);
                    }

                    // BeginWait is balanced by EndWait only after the wait has ended.
                    if (supervisionVotedHang)
                        ThreadSupervisor.EndWait();

                    ObjectHandle current;

                    // Still under the monitor, this lock's blocks are applied to every blockee
                    // before isLocked is set, so from this point an Acquire on any blockee waits.
                    current = blockees.getFirst();
                    while (current != null)
                    {
                        Block block = (Block)current.getObject();
                        block.blockee.BeBlocked(block);

                        current = blockees.getNext(current);
                    }

                    current = listeners.getFirst();
                    while (current != null)
                    {
                        ((GroupLockEventListener)current.getObject()).lockAcquired();

                        current = listeners.getNext(current);
                    }

                    isLocked = true;
                } // _lock finished

                // deltaBoss is told outside the monitor, after the lock is fully held.
                if (deltaBoss != null)
                    deltaBoss.AddLock(this);
            } // try
            catch (System.Threading.ThreadInterruptedException)
            {
                throw;
            } // catch
        }

        /// <summary>
        /// Reverses Acquire: it removes the lock from deltaBoss, notifies the listeners and lifts
        /// the blocks from every blockee, then wakes all waiters so they recheck their conditions.
        /// </summary>
        public void Release()
        {
            using(MonitorLock _lock = StaticSyncRoot.Lock())
            {
                if(this.deltaBoss != null)
                    deltaBoss.RemoveLock(this);

                ObjectHandle current;
                isLocked = false;

                current = listeners.getFirst();
                while(current != null)
                {
                    ((GroupLockEventListener) current.getObject()).lockReleased();
                    current = listeners.getNext(current);
                }

                current = blockees.getFirst();
                while(current != null)
                {
                    Block block = (Block) current.getObject();
                    block.blockee.BeUnblocked(block);
                    current = blockees.getNext(current);
                }

                StaticSyncRoot.PulseAll();
            } // _lock finished
        }

        public Thread getThread()
        {
            return thread;
        }

        public bool IsLocked
        {
            get
            {
                return isLocked;
            }
        }
        #endregion

        #region BlockManagement

        /// <summary>
        /// Runs on the blockee and stores, inside the block, the handle of its entry in the
        /// blockers set, so that BeUnblocked removes exactly that entry.
        /// </summary>
        private void  BeBlocked(Block block)
        {
            using (MonitorLock _lock = StaticSyncRoot.Lock())
            {
                block.hBlockAdd = blockers.addObject(block);
                blockerCount++;
            }
        }

        private void  BeUnblocked(Block block)
        {
            using (MonitorLock _lock = StaticSyncRoot.Lock())
            {
                // PulseAll lets a waiting Acquire on this lock see the lower count.
                blockerCount--;
                blockers.removeObject(block.hBlockAdd);
                block.hBlockAdd = null;
                StaticSyncRoot.PulseAll();
            }
        }

        /// <summary>
        /// Makes this lock block blockee. If this lock is already held, the block takes effect at
        /// once, which keeps the blockee's count consistent with isLocked.
        /// </summary>
        private ObjectHandle AddBlockee(GroupLock blockee)
        {
            using (MonitorLock _lock = StaticSyncRoot.Lock())
            {
                Block block = (Block) blockPool.getObject();
                block.blocker = this;
                block.blockee = blockee;

                // By being the blockee, this block must be applied in the
                // blocker, whenever the blocker locks.
                ObjectHandle hAddedBlockee = blockees.addObject(block);

                if (isLocked)
                    blockee.BeBlocked(block);

                return hAddedBlockee;
            }
        }

        /// <summary>
        /// Lifts the block first if this lock is held, then unlinks and clears the block before
        /// returning it to the pool.
        /// </summary>
        private void  RemoveBlockee(ObjectHandle hAddedBlockee)
        {
            Block block = (Block) hAddedBlockee.getObject();
            using (MonitorLock _lock = StaticSyncRoot.Lock())
            {
                if (isLocked)
                    block.blockee.BeUnblocked(block);
                blockees.removeObject(hAddedBlockee);
                block.blockee = null;
                block.blocker = null;
                blockPool.returnObject(block);
            }
        }

        /// <summary>
        /// One directed blocking relation; hBlockAdd is non-null only while the block is applied to
        /// the blockee.
        /// </summary>
        private class Block
        {
            internal GroupLock blocker;
            internal GroupLock blockee;
            internal ObjectHandle hBlockAdd;
        }
        #endregion

        #region ExposedBlockManagement

        /// <summary>
        /// Each lock becomes a blocker of the other, so whichever one is held keeps the other from
        /// being acquired; the returned handle is what RemoveMutualExclusion needs.
        /// </summary>
        public static Handle AddMutualExclusion(GroupLock groupLock1, GroupLock groupLock2)
        {
            ExclusionAdd exclusionAdd = (ExclusionAdd) exclusionAddPool.getObject();
            exclusionAdd.block1 = groupLock1.AddBlockee(groupLock2);
            exclusionAdd.block2 = groupLock2.AddBlockee(groupLock1);

            return exclusionAdd;
        }

        public static void  RemoveMutualExclusion(Handle handle)
        {
            ExclusionAdd exclusionAdd = (ExclusionAdd) handle;
            // block2 was created by groupLock2 with groupLock1 as its blockee, so lock1 is
            // groupLock1 and lock2 is groupLock2; each block is then removed by the lock that owns
            // it.
            GroupLock lock1 = ((Block) exclusionAdd.block2.getObject()).blockee;
            GroupLock lock2 = ((Block) exclusionAdd.block1.getObject()).blockee;

            lock1.RemoveBlockee(exclusionAdd.block1);
            lock2.RemoveBlockee(exclusionAdd.block2);
            exclusionAddPool.returnObject(exclusionAdd);
        }

        private class ExclusionAdd : Handle
        {
            internal ObjectHandle block1;
            internal ObjectHandle block2;
        }
        #endregion

        #region ExposedListenerManagement

        public ObjectHandle AddLockEventListener(GroupLockEventListener lockEventListener)
        {
            using (MonitorLock _lock = StaticSyncRoot.Lock())
            {
                ObjectHandle hListener = listeners.addObject(lockEventListener);
                // A listener added while the lock is held gets lockAcquired at once, so its
                // acquired and released calls stay paired.
                if(isLocked) lockEventListener.lockAcquired();
                return hListener;
            }
        }

        public void  RemoveLockEventListener(ObjectHandle hLockEventListener)
        {
            using (MonitorLock _lock = StaticSyncRoot.Lock())
            {
                // Likewise, a listener removed while the lock is held gets lockReleased first.
                if(isLocked) ((GroupLockEventListener) hLockEventListener.getObject()).lockReleased();
                listeners.removeObject(hLockEventListener);
            }
        }
        #endregion

        private class ExclusionAddCreator : IObjectCreator
        {
            #region IObjectCreator Members

            public object newInstance()
            {
                return new ExclusionAdd();
            }

            #endregion

        }

        private static Block CreateBlock()
        {
            return new Block();
        }

    }
}
