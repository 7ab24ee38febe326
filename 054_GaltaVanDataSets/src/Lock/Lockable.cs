/*
 * Tracks the read and write locks held on one object, using pooled LockInit, PendingLock and
 * GroupLockSet instances. initiateLock puts a blocker for every lock, and a blockee for write
 * locks, into a lazily pooled write lock set, then attaches a PendingLock listener to the group
 * lock. When the group lock reports acquisition or release, that PendingLock updates the shared
 * counters and reports first-start and last-end transitions to the LockableListener. releaseWrite
 * drops only the write part early. release undoes the registration and returns each pooled object.
 */
namespace GaltaVan.DataSets.Lock {
  using System.Threading;
  using GaltaVan.Com;
  using GaltaVan.Util;

  public class Lockable {

    /// <summary>
    /// A lock counts as a write lock when its lockType has this bit set.
    /// </summary>
    private const int WRITE_BIT = 2;

    /// <summary>
    /// Only lockInitPool is used through its synchronized methods; the other two pools are used
    /// through plain getObject and returnObject.
    /// </summary>
    static LossyPool lockInitPool = new LossyPool(new LockInitCreator(), 200);
    static LossyPool pendingLockPool = new LossyPool(new PendingLockCreator(), 200);
    static LossyPool groupLockSetPool = new LossyPool(new GroupLockSet.Creator(), 200);
    GroupLockSet writeLockSet;
    LockableListener listener;

    public Lockable(LockableListener listener) {
      this.listener = listener;
    }

    public LockableListener setListener(LockableListener listener) {
      LockableListener oldListener = this.listener;
      this.listener = listener;
      return oldListener;
    }

    LockInit newLockInit() {
      return (LockInit) lockInitPool.getObjectSynchronized();
    }

    /// <summary>
    /// nReadLocks counts every acquired lock, write locks included; nReadWriteLocks counts only
    /// acquired write locks.
    /// </summary>
    int nReadLocks;
    int nReadWriteLocks;

    GroupLockSet getWriteLockSet() {
      if (writeLockSet == null)
        writeLockSet = (GroupLockSet) groupLockSetPool.getObject();
      return writeLockSet;
    }

    /// <summary>
    /// The set goes back to the pool only once it is empty, so it lives only while some blocker or
    /// blockee is registered.
    /// </summary>
    void tryToReturnWriteLockSet() {
      if (writeLockSet == null)
        return;
      if (writeLockSet.isEmpty()) {
        groupLockSetPool.returnObject(writeLockSet);
        writeLockSet = null;
      }
    }

    public LockInit initiateLock(int lockType, GroupLock groupLock,
                                 Thread thread, bool recursive,
                                        object context) {
      LockInit lockInit = newLockInit();
      lockInit.lockable = this;
      lockInit.lockType = lockType;
      lockInit.groupLock = groupLock;
      lockInit.thread = thread;
      lockInit.recursive = recursive;

      getWriteLockSet();
      // Every lock registers as a blocker, which is why HasReadLock also reports threads that hold
      // write locks.
      lockInit.blockerAdd = writeLockSet.addBlocker(groupLock, thread);
      if ((lockType & WRITE_BIT) != 0)
	lockInit.blockeeAdd = writeLockSet.addBlockee(groupLock, thread);

      PendingLock pending = (PendingLock) pendingLockPool.getObject();
      pending.parent = this;
      pending.lockType = lockType;
      pending.isWriteReleased = false;
      pending.context = context;
      lockInit.hPendingLock = groupLock.AddLockEventListener(pending);
      return lockInit;
    }

    /// <summary>
    /// Downgrades a write lock to a read lock by removing only the blockee; the blocker stays until
    /// release.
    /// </summary>
    public void removeWriteLock(LockInit lockInit) {
      if (lockInit.blockeeAdd != null) {
        writeLockSet.removeBlockee(lockInit.blockeeAdd);
        lockInit.blockeeAdd = null;
        tryToReturnWriteLockSet();
       
        // Notify parent that write lock was released.
        PendingLock parent = (PendingLock) lockInit.hPendingLock.getObject();
        parent.writeLockReleased();
      }
    }

    /// <summary>
    /// The PendingLock is detached from the group lock before it is cleared and pooled, so a reused
    /// instance never receives events for this lock.
    /// </summary>
    public void removeLockInit(LockInit lockInit) {
      if (lockInit.blockeeAdd != null) {
	writeLockSet.removeBlockee(lockInit.blockeeAdd);
        lockInit.blockeeAdd = null;
      }
      if (lockInit.blockerAdd != null) {
	writeLockSet.removeBlocker(lockInit.blockerAdd);
        lockInit.blockerAdd = null;
      }
      tryToReturnWriteLockSet();

      PendingLock pending = (PendingLock) lockInit.hPendingLock.getObject();
      lockInit.groupLock.RemoveLockEventListener(lockInit.hPendingLock);
      pending.parent = null;
      pendingLockPool.returnObject(pending);

      lockInit.hPendingLock = null;
      lockInit.lockable = null;
      lockInit.groupLock = null;
      lockInit.thread = null;
      lockInitPool.returnObjectSynchronized(lockInit);
    }

    class PendingLock : GroupLockEventListener {
      internal Lockable parent;
      internal int lockType;
      internal bool isWriteReleased;
      internal object context;

      public void lockAcquired() {
	// For example, a read followed by a write: the read sets nReadLocks from 0 to 1 with start
	// true; the write sets it from 1 to 2 with start false and nReadWriteLocks from 0 to 1 with
	// writeStart true.
	bool start = (parent.nReadLocks == 0);
	parent.nReadLocks++;
	bool writeStart = false;
	if ((lockType & WRITE_BIT) != 0) {
	  writeStart = (parent.nReadWriteLocks == 0);
	  parent.nReadWriteLocks++;
	}

	if (parent.listener != null)
	  parent.listener.lockAcquired(lockType, start, writeStart, context);
      }

      public void lockReleased() {
	bool writeEnd = false;
	// isWriteReleased stops the write count from being decremented a second time after an earlier
	// releaseWrite.
	if ((lockType & WRITE_BIT) != 0 && !isWriteReleased) {
	  parent.nReadWriteLocks--;
	  writeEnd = (parent.nReadWriteLocks == 0);
          isWriteReleased = true;
	  if (parent.listener != null)
	    parent.listener.writeLockReleased(writeEnd, context);
	}
	parent.nReadLocks--;
	bool end = (parent.nReadLocks == 0);
	if (parent.listener != null)
	  parent.listener.readLockReleased(end, context);
      }

      internal void writeLockReleased() {
        if ((lockType & WRITE_BIT) == 0) {
          System.Console.WriteLine("writeLockReleased when lockType == READ");
          return;
        }
        // Sets the flag so that a later lockReleased only drops the read part.
        if (isWriteReleased)
          return;
        isWriteReleased = true;
        parent.nReadWriteLocks--;
        bool writeEnd = parent.nReadWriteLocks == 0;
        if (parent.listener != null)
          parent.listener.writeLockReleased(writeEnd, context);
      }
    }

    public class LockInit {
      internal Lockable lockable;
      internal int lockType;
      internal GroupLock groupLock;
      internal Thread thread;
      internal bool recursive;
      internal ObjectHandle hPendingLock;
      internal GroupLockSet.BlockerAdd blockerAdd;
      internal GroupLockSet.BlockeeAdd blockeeAdd;

      public void releaseWrite() {
	lockable.removeWriteLock(this);
      }

      public void release() {
	lockable.removeLockInit(this);
      }

      public bool IsRecursive {get {return recursive;}}
    }

    public bool IsWriteLocked {
      get {
	if (writeLockSet == null)
	  return false;
	// A null thread asks whether any owner holds a write lock.
	return writeLockSet.HasBlockee(null, GroupLockSet.LockOwnership.Owns);
      }
    }

    public bool HasWriteLock(System.Threading.Thread thread) {
      if (writeLockSet == null)
	return false;
      GroupLockSet.LockOwnership ownership =
	thread != null ? GroupLockSet.LockOwnership.Owns :
			 GroupLockSet.LockOwnership.Owns;
      return writeLockSet.HasBlockee(thread, ownership);
    }

    public bool HasReadLock(System.Threading.Thread thread) {
      if (writeLockSet == null)
	return false;
      GroupLockSet.LockOwnership ownership =
	thread != null ? GroupLockSet.LockOwnership.Owns :
			 GroupLockSet.LockOwnership.Owns;
      return writeLockSet.HasBlocker(thread, ownership);
    }

    class LockInitCreator : IObjectCreator {
      public object newInstance() {
        return new LockInit();
      }
    }

    class PendingLockCreator : IObjectCreator {
      public object newInstance() {
        return new PendingLock();
      }
    }
  }

}
