using System;
using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.Util
{
	/// <summary>
	/// A reader/writer lock whose holdings are <see cref="AcquiredRemoteLock"/>s that clients in
	/// other processes may hold: any number of readers or one writer. Each holding carries the data
	/// that the acquirer gave (for example who holds it).
	/// </summary>
	public class RemoteReaderWriterLock
	{
		private readonly List<AcquiredRemoteLock> holders = new List<AcquiredRemoteLock>();

		public event LockStateEventHandler LockStateChanged;
		public event LocksReleasedEventHandler LocksReleased;

		public ReaderWriterLockState LockState
		{
			get { lock (holders) return StateOf(); }
		}

		public AcquiredRemoteLock AcquireReaderLock()
		{
			return AcquireReaderLock(null);
		}

		/// <summary>Waits until no writer holds the lock.</summary>
		public AcquiredRemoteLock AcquireReaderLock(object data)
		{
			return Acquire(false, data);
		}

		/// <summary>Waits until nobody holds the lock.</summary>
		public AcquiredRemoteLock AcquireWriterLock(object data)
		{
			return Acquire(true, data);
		}

		/// <summary>The data of every holding.</summary>
		public object[] GetAllLocksData()
		{
			lock (holders)
			{
				object[] data = new object[holders.Count];
				for (int i = 0; i < data.Length; i++)
					data[i] = holders[i].Data;
				return data;
			}
		}

		private AcquiredRemoteLock Acquire(bool writer, object data)
		{
			AcquiredRemoteLock acquired;
			ReaderWriterLockState before, after;
			lock (holders)
			{
				while (holders.Count > 0 && (writer || holders[0].IsWriter))
					Monitor.Wait(holders);
				before = StateOf();
				acquired = new AcquiredRemoteLock(this, writer, data);
				holders.Add(acquired);
				after = StateOf();
			}
			LockStateEventHandler handler = LockStateChanged;
			if (before != after && handler != null)
				handler(this, new LockStateEventArgs(after));
			return acquired;
		}

		internal void Remove(AcquiredRemoteLock acquired)
		{
			ReaderWriterLockState after;
			lock (holders)
			{
				if (!holders.Remove(acquired))
					return;
				after = StateOf();
				Monitor.PulseAll(holders);
			}
			LocksReleasedEventHandler handler = LocksReleased;
			if (handler != null)
				handler(this, new LocksReleasedEventArgs(after));
		}

		private ReaderWriterLockState StateOf()
		{
			if (holders.Count == 0)
				return ReaderWriterLockState.Unlocked;
			return holders[0].IsWriter ? ReaderWriterLockState.WriteLocked : ReaderWriterLockState.ReadLocked;
		}
	}
}
