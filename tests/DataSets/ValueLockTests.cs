/*
 * Tests the read and write locks on data set values across threads. A helper thread tries to take
 * a lock and signals once it holds it, and each test waits a bounded time for that signal: a 300
 * ms wait expects it to be blocked, a 5000 ms wait expects it to get in.
 */
using System.Threading;
using GaltaVan.DataSets;
using NUnit.Framework;

namespace GaltaVan.Tests.DataSets
{
	public class ValueLockTests
	{
		/// <summary>
		/// Returns true only if another thread got a lock of the given type within the time. On a
		/// timeout that thread is left waiting, and it releases the lock as soon as it gets it.
		/// </summary>
		private static bool LockedWithin(Value value, int lockType, int milliseconds)
		{
			ManualResetEvent locked = new ManualResetEvent(false);
			Thread other = new Thread(delegate() {
				using (value.Lock(lockType))
					locked.Set();
			});
			other.Start();
			bool result = locked.WaitOne(milliseconds);
			return result;
		}

		[Test]
		public void WriteLockKeepsOtherThreadsOutUntilReleased()
		{
			DataSet value = new DataSet();
			AcquiredLock held = value.Lock(LockType.WRITE);
			ManualResetEvent locked = new ManualResetEvent(false);
			Thread reader = new Thread(delegate() {
				using (value.Lock(LockType.READ))
					locked.Set();
			});
			reader.Start();
			Assert.IsFalse(locked.WaitOne(300), "a reader got in while the value was write-locked");
			held.Unlock();
			Assert.IsTrue(locked.WaitOne(5000), "the reader did not get in after the write lock was released");
			reader.Join();
		}

		[Test]
		public void ReadLocksAreSharedAndNestOnOneThread()
		{
			DataSet value = new DataSet();
			using (value.Lock(LockType.READ))
			{
				Assert.IsTrue(LockedWithin(value, LockType.READ, 5000), "a second reader was kept out");
				// The thread that already holds a read lock takes a write lock here, and the test
				// expects this to go through.
				using (value.Lock(LockType.WRITE))
					value.setInteger("n", 1);
			}
			Assert.AreEqual(1, value.getRawInteger("n"));
		}

		[Test]
		public void RemovingPastTheEndOfAVectorLeavesItUnlocked()
		{
			VectorValue vector = new VectorValue();
			vector.Add(new BooleanValue(true));
			// Index 1 is one past the only element.
			Assert.Throws<System.ArgumentOutOfRangeException>(delegate() { vector.RemoveAt(1); });
			Assert.IsTrue(LockedWithin(vector, LockType.WRITE, 5000), "the vector stayed write-locked");
		}

		[Test]
		public void UnlockInsideUsingLeavesALaterLockHeld()
		{
			DataSet first = new DataSet();
			DataSet second = new DataSet();
			AcquiredLock held;
			using (AcquiredLock l = first.Lock(LockType.WRITE))
			{
				first.setInteger("n", 1);
				// The lock is released before the using block ends, and the block's dispose then
				// runs after the lock on second is taken; that dispose must not release the later
				// lock.
				l.Unlock();
				held = second.Lock(LockType.WRITE);
			}
			Assert.IsFalse(LockedWithin(second, LockType.READ, 300), "a reader got in while the value was write-locked");
			held.Unlock();
			Assert.IsTrue(LockedWithin(second, LockType.READ, 5000), "the reader did not get in after the write lock was released");
		}
	}
}
