/*
 * Declares lock contracts: a boss granting permission and tracking group locks, listeners for
 * group and lockable lock events, and an object-returning handle.
 */
namespace GaltaVan.DataSets.Lock
{
	public interface Boss
	{
		bool requestPermission();

		void AddLock(GroupLock groupLock);

		void RemoveLock(GroupLock groupLock);
	}

	public interface GroupLockEventListener
	{
		void lockAcquired();

		void lockReleased();
	}

	public interface LockableListener
	{
		void lockAcquired(int lockType, bool deltaRead, bool deltaWrite, object context);

		void readLockReleased(bool deltaRead, object context);

		void writeLockReleased(bool deltaWrite, object context);
	}

	public interface ObjectHandle : Handle
	{
		object getObject();
	}
}
