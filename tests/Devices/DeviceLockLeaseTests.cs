using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using NUnit.Framework;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.Tests.Devices
{
	public class DeviceLockLeaseTests
	{
		/// <summary>
		/// A client holds its device's lock (as its login session) for as long as its experiment runs,
		/// with no call on it for longer than a lease: the lock stays reachable until it is released.
		/// </summary>
		[Test]
		public void AHeldDeviceLockOutlivesItsLeaseUntilReleased()
		{
			AppDomain domain = AppDomain.CreateDomain("Lease", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(HeldLockOutlivesLease);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void HeldLockOutlivesLease()
		{
			LifetimeServices.LeaseTime = LifetimeServices.RenewOnCallTime = LifetimeServices.SponsorshipTimeout = TimeSpan.FromSeconds(1);
			LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(100);
			DeviceLock deviceLock = new DeviceLock(null);
			AcquiredRemoteLock held = deviceLock.Lock("experiment", DeviceInterfaceLockType.ReadWrite);
			RemotingServices.Marshal(held);
			ILease lease = (ILease)RemotingServices.GetLifetimeService(held);
			Assert.IsTrue(held.TakeOwnership());
			Thread.Sleep(3000);
			Assert.AreEqual(LeaseState.Active, lease.CurrentState);
			held.Release();
			Assert.AreEqual(ReaderWriterLockState.Unlocked, deviceLock.LockState);
			DateTime end = DateTime.Now.AddSeconds(10);
			while (lease.CurrentState != LeaseState.Expired)
			{
				Assert.Less(DateTime.Now, end, "the released lock's lease did not end");
				Thread.Sleep(100);
			}
		}
	}
}
