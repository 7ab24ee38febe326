using System;
using GaltaVan.Util;

namespace GaltaVan.DataSets {
	public class AcquiredLockPool {
		private class AcquiredLockCreator : IObjectCreator {
			public Object newInstance() {
				return new AcquiredLock();
			}
		}

		/// <summary>
		/// At most 30 idle locks are kept; the pool is lossy, so returned instances beyond that may
		/// be dropped.
		/// </summary>
		private static LossyPool pool = new LossyPool(new AcquiredLockCreator(), 30);

		internal static AcquiredLock getAcquiredLock(ILockRoot root, int lockType, LockContext lockContext) {
			AcquiredLock ret = (AcquiredLock)pool.getObjectSynchronized();
			ret.init(root, lockType, lockContext);
			return ret;
		}

		public static void returnAcquiredLock(AcquiredLock acquiredLock) {
			acquiredLock.flush();
			pool.returnObjectSynchronized(acquiredLock);
		}
	}

	/// <summary>
	/// Class representing an acquired lock
	/// </summary>
	public class AcquiredLock : IDisposable {
		ILockRoot root;
		int lockType;
		LockContext lockContext;
		internal string writeReleasePhase;

		public AcquiredLock() {
		}

		private AcquiredLock(ILockRoot root, int lockType, LockContext lockContext) {
			init(root, lockType, lockContext);
		}

		internal void init(ILockRoot root, int lockType, LockContext lockContext) {
			this.root = root;
			this.lockType = lockType;
			this.lockContext = lockContext;
			// A lock reused from the pool must not keep the release phase of its previous use.
			writeReleasePhase = null;
		}

		internal void flush() {
			root = null;
			lockContext = null;
		}

		public void Unlock() {
			Unlock(AbsTime.Undefined);
		}

		public void Unlock(AbsTime time) {
			// Clearing root makes a second Unlock or Dispose do nothing.
			if(this.root != null) {
				Value.Unlock(root, lockType, lockContext);
				root = null;
				lockContext = null;
			}

		}

		/// <summary>
		/// Only Dispose, at the end of the holder's using block, returns the instance to the pool, and
		/// only if it still held its lock; an instance unlocked earlier is not handed out again while
		/// the block still refers to it.
		/// </summary>
		public void Dispose() {
			if(this.root != null) {
				Unlock();
				AcquiredLockPool.returnAcquiredLock(this);
			}
		}

		protected void finalize() {
			if(root != null) {
				Console.WriteLine("AcquiredLock was never unlocked");
				// This is the fallback for a lock that was never released: it unlocks here and
				// writes a warning.
				Value.Unlock(root, lockType, lockContext);
			}
		}
	}
}
