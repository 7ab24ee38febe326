using System;

using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// A class handling devices control synchronization. This class is not thread safe.
	/// </summary>
	public sealed class DeviceLock
	{
		/// <summary>
		/// Callback passed in at construction; raised outside the lock after the cached state
		/// changes or locks are released.
		/// </summary>
		private LockStateEventHandler lockStateChanged;
		/// <summary>
		/// Last state seen from the remote lock, kept so repeated notifications of the same state
		/// raise no event.
		/// </summary>
		private ReaderWriterLockState lockState;

		private RemoteReaderWriterLock readerWriterLock = new RemoteReaderWriterLock();

		public DeviceLock(LockStateEventHandler lockStateChanged)
		{
			this.lockStateChanged = lockStateChanged;
			readerWriterLock.LockStateChanged += new LockStateEventHandler( readerWriterLock_LockStateChanged );
			readerWriterLock.LocksReleased += new LocksReleasedEventHandler(readerWriterLock_LocksReleased);
		}

		/// <summary>
		/// Blocks until the lock is granted. Any lock type other than Read or ReadWrite acquires
		/// nothing and returns null.
		/// </summary>
		public AcquiredRemoteLock Lock( string description, DeviceInterfaceLockType lockType )
		{
			AcquiredRemoteLock readerWriterAcqLock = null;

			if( lockType == DeviceInterfaceLockType.ReadWrite)
			{
				readerWriterAcqLock = readerWriterLock.AcquireWriterLock( SessionTracker.CurrentSession); // delays until it can get the lock
			}
			else if( lockType == DeviceInterfaceLockType.Read)
			{
				readerWriterAcqLock = readerWriterLock.AcquireReaderLock( SessionTracker.CurrentSession);// delays until it can get the lock
			}
			return readerWriterAcqLock;
		}

		/// <summary>
		/// The current state of the lock (none, read, or write)
		/// </summary>
		public ReaderWriterLockState LockState
		{
			get{return readerWriterLock.LockState;}
		}

		/// <summary>
		/// Retrieve who holds the current write or read lock.
		/// </summary>
		/// <param name="lockOwner">The current lock owner, or empty if it cannot be determined.</param>
		public bool GetLockOwner(out SessionId lockOwner)
		{
			// Each entry is taken to be the SessionId of one current holder; a session may appear
			// more than once.
			object[] result = readerWriterLock.GetAllLocksData();
			lockOwner = SessionId.Empty;

			// One distinct session yields that session; two or more distinct sessions yield Empty,
			// though the method still returns true.
			for (int i = 0; i < result.Length; i++)
			{
				SessionId current = (SessionId) result[i];
				if (lockOwner == SessionId.Empty)
				{
					lockOwner = current;
				}
				else if (lockOwner != current)
				{
					lockOwner = SessionId.Empty;
					break; //Multiple lock states, cannot determine lock owner
				}
			}
			// True whenever any lock is held, even when the owner could not be settled.
			return  result.Length > 0;
		}

		public SessionId[] GetLockOwners()
		{
			object[] data = readerWriterLock.GetAllLocksData();
			SessionId[] sessionIds = new SessionId[data.Length];
			// Array.CopyTo throws InvalidCastException if any entry is not a SessionId.
			data.CopyTo(sessionIds,0);
			return sessionIds;
		}

		/// <summary>
		/// A release always raises the event, even when the cached state is unchanged, unlike a
		/// plain state change.
		/// </summary>
		private void readerWriterLock_LocksReleased(object source, LocksReleasedEventArgs e)
		{

			lock (this)
			{
				lockState = e.LockState;
			}

			// Shouldn't raise this event in locked section!
			if (lockStateChanged != null)
			{
				lockStateChanged( this, new LockStateEventArgs(e.LockState));
			}
		}

		/// <summary>
		/// Raises the event only when the state differs from the cached one, so duplicate
		/// notifications are dropped.
		/// </summary>
		private void readerWriterLock_LockStateChanged(object sender, LockStateEventArgs e)
		{
			bool raiseEvent = false;
			lock (this)
			{
				if (lockState != e.LockState)
				{
					lockState = e.LockState;
					raiseEvent = true;
				}
			}

			// Shouldn't raise this event in locked section!
			if (raiseEvent && lockStateChanged != null)
			{
				lockStateChanged( this, new LockStateEventArgs(e.LockState));
			}
		}
	}

	/// <summary>
	/// Class encapsulating any number of acquired remote locks.
	/// </summary>
	[Serializable]
	public class AcquiredDeviceLock : IDisposable
	{
		/// <summary>
		/// Copied at construction so later changes to the caller's array do not alter which locks
		/// are released.
		/// </summary>
		private AcquiredRemoteLock[] remoteLocks;

		public AcquiredDeviceLock( AcquiredRemoteLock[] remoteLocks )
		{
			if( remoteLocks == null)
			{
				throw new ArgumentNullException( "remoteLocks");
			}

			this.remoteLocks = new AcquiredRemoteLock[remoteLocks.Length];
			for( int i = 0; i < remoteLocks.Length; i++ )
			{
				if( remoteLocks[i] == null)
				{
					// Throws at the first null entry; no locks have been stored yet at that point.
					throw new ArgumentNullException( "remoteLocks[]");
				}
				this.remoteLocks[i] = remoteLocks[i];
			}
		}

		public AcquiredDeviceLock( AcquiredRemoteLock remoteLock )
		{
			if( remoteLock == null)
			{
				throw new ArgumentNullException( "remoteLock");
			}
			remoteLocks = new AcquiredRemoteLock[]{remoteLock};
		}

		/// <summary>
		/// Stops at the first lock that refuses ownership; locks earlier in the array stay taken
		/// and are not rolled back.
		/// </summary>
		public bool TakeOwnership()
		{
			for( int i = 0; i < remoteLocks.Length; i++ )
			{
				if(!remoteLocks[i].TakeOwnership() )
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Releases every lock in order; if one Release throws, the locks after it are not
		/// released.
		/// </summary>
		public void Release()
		{
			for( int i = 0; i < remoteLocks.Length; i++ )
			{
				remoteLocks[i].Release();
			}
		}

		void IDisposable.Dispose()
		{
			Release();
		}
	}
}
