/*
 * Covers the remote locking classes of GaltaVan.Util. RemoteResource hands out
 * AcquiredRemoteResource objects up to a holder limit and refuses more. An acquisition that nobody
 * takes ownership of is given back after the RemoteAcquisition grace period.
 * RemoteReaderWriterLock lets several readers in while a writer waits. Events report when the held
 * state changes or locks are released.
 */
using System;
using System.Reflection;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.DataSets
{
	public class RemoteResourceTests
	{
		[Test]
		public void ResourceOfOneHolderIsRefusedUntilReleasedAndTellsWhenHeldOrFree()
		{
			RemoteResource resource = new RemoteResource(1);
			int changes = 0;
			resource.AcquiredChanged += delegate { changes++; };

			AcquiredRemoteResource first = resource.Acquire();
			Assert.IsTrue(first.TakeOwnership());
			Assert.IsNull(resource.Acquire());
			Assert.IsTrue(resource.IsAcquired);
			first.Release();
			// A second Release of the same acquisition does nothing more and raises no further
			// change.
			first.Release();
			Assert.IsFalse(resource.IsAcquired);
			Assert.IsFalse(first.TakeOwnership());
			Assert.IsNotNull(resource.Acquire());
			// The three changes are: held on the first Acquire, free on Release, and held again on
			// the last Acquire. The refused Acquire and the second Release add none.
			Assert.AreEqual(3, changes);
		}

		[Test]
		public void AcquisitionThatNobodyTakesOverIsGivenBack()
		{
			// The private static GracePeriod is shortened to 100 ms through reflection and
			// restored in finally, so other tests see the usual value.
			FieldInfo grace = typeof(RemoteAcquisition).GetField("GracePeriod", BindingFlags.Static | BindingFlags.NonPublic);
			object saved = grace.GetValue(null);
			grace.SetValue(null, TimeSpan.FromMilliseconds(100));
			try
			{
				RemoteResource resource = new RemoteResource(1);
				AcquiredRemoteResource lost = resource.Acquire();
				// kept, on a separate resource, takes ownership at once, but lost never does.
				// After 600 ms only lost's resource has been given back.
				AcquiredRemoteResource kept = new RemoteResource(1).Acquire();
				Assert.IsTrue(kept.TakeOwnership());
				Thread.Sleep(600);
				Assert.IsFalse(resource.IsAcquired);
				Assert.IsFalse(lost.TakeOwnership());
				Assert.IsTrue(kept.TakeOwnership());
			}
			finally
			{
				grace.SetValue(null, saved);
			}
		}

		[Test]
		public void WriterWaitsForReadersAndReleaseTellsTheStateLeft()
		{
			RemoteReaderWriterLock rwLock = new RemoteReaderWriterLock();
			ReaderWriterLockState released = ReaderWriterLockState.WriteLocked;
			rwLock.LocksReleased += delegate(object source, LocksReleasedEventArgs e) { released = e.LockState; };
			AcquiredRemoteLock reader1 = rwLock.AcquireReaderLock("a");
			AcquiredRemoteLock reader2 = rwLock.AcquireReaderLock("b");
			Assert.AreEqual(ReaderWriterLockState.ReadLocked, rwLock.LockState);
			CollectionAssert.AreEquivalent(new object[] { "a", "b" }, rwLock.GetAllLocksData());

			ManualResetEvent written = new ManualResetEvent(false);
			Thread writer = new Thread(delegate() {
				rwLock.AcquireWriterLock("w");
				written.Set();
			});
			writer.Start();
			reader1.Release();
			// Releasing one of two readers leaves the lock read-locked, and LocksReleased reports
			// that state.
			Assert.AreEqual(ReaderWriterLockState.ReadLocked, released);
			Assert.IsFalse(written.WaitOne(300));
			reader2.Release();
			Assert.IsTrue(written.WaitOne(5000));
			Assert.AreEqual(ReaderWriterLockState.WriteLocked, rwLock.LockState);
		}
	}
}
