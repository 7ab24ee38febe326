/*
 * Tests the rules that server devices rely on: saving and reloading the device file, partial and
 * full locks on a device and its channels, the public value cache, the warning list, and the
 * delivery of new devices to subscribers. Small device subclasses set themselves up through the
 * same init calls that device parts use. Fresh GUID ids give each run its own file and its own
 * entry in the manager's list.
 */
using System;
using System.IO;
using System.Threading;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;

namespace GaltaVan.Tests.Devices
{
	/// <summary>
	/// The rules every server device rests on: its device file, and the locks that clients take
	/// on it and on its parts.
	/// </summary>
	public class ServerDeviceTests
	{
		/// <summary>A device with two channels, made as the device parts make theirs.</summary>
		private class ChannelDevice : ServerDevice
		{
			/// <summary>
			/// Sets up the data set and the loggers, then names two internal ids, "0" and "1";
			/// these are the part names that the lock test passes to Lock and GetLockState.
			/// </summary>
			internal ChannelDevice(string idDevice, bool keepNewData) : base("TestChannels", idDevice, "")
			{
				InitDataSet(keepNewData);
				InitLoggers();
				InitInternalIds(new[] { "0", "1" }, false);
			}

			internal string File
			{
				// The path may use backslashes, which the test turns into the platform's separator
				// before it checks the file.
				get { return GetFilename(DeviceFileDataType.Data, DeviceFileType.PrivateDevice); }
			}
		}

		[Test]
		public void NewDataIsSavedOnlyOnceTheFileIsPermittedAndIsReadBackByTheNextDevice()
		{
			PrimitiveTypes.registerTypes();
			string id = Guid.NewGuid().ToString("N");
			ChannelDevice device = new ChannelDevice(id, false);
			string file = device.File.Replace('\\', Path.DirectorySeparatorChar);
			try
			{
				Assert.AreEqual(DeviceFileReadError.FileDidNotExist, device.DeviceFileReadError);
				device.Name = "Bath A";
				device.SaveDeviceData();
				// The device started with no file, so saving is expected to write nothing until
				// file creation is permitted.
				Assert.IsFalse(File.Exists(file));

				// Permitting creation is expected to write the file at once, with the name set
				// earlier.
				device.PermitFileCreation();
				Assert.IsTrue(File.Exists(file));

				// A second device with the same id reads that file. Its equal GetDeviceAcoId for
				// channel "1" shows that the per-channel ids were stored along with the name.
				ChannelDevice again = new ChannelDevice(id, false);
				Assert.AreEqual(DeviceFileReadError.None, again.DeviceFileReadError);
				Assert.AreEqual("Bath A", again.Name);
				Assert.AreEqual(device.GetDeviceAcoId("1"), again.GetDeviceAcoId("1"));
			}
			finally
			{
				// Deletes the file even when an assert fails, so the random id leaves no stray
				// file behind.
				File.Delete(file);
			}
		}

		[Test]
		public void LockOnAPartIsPartialAndOnTheDeviceFullUntilReleased()
		{
			ChannelDevice device = new ChannelDevice(Guid.NewGuid().ToString("N"), false);

			// A lock on part "1" counts as a partial write lock on the device while part "0" stays
			// free; a null part locks the whole device.
			AcquiredRemoteLock channel = device.Lock("1", "experiment", DeviceInterfaceLockType.ReadWrite);
			Assert.AreEqual(DeviceLockState.PartialWriteLock, device.LockState);
			Assert.AreEqual(ReaderWriterLockState.Unlocked, device.GetLockState("0"));
			channel.Release();
			Assert.AreEqual(DeviceLockState.NoLock, device.LockState);

			AcquiredRemoteLock whole = device.Lock(null, "experiment", DeviceInterfaceLockType.Read);
			Assert.AreEqual(DeviceLockState.FullReadLock, device.LockState);
			whole.Release();

			// "7" is not one of the internal ids, so locking it is expected to throw.
			Assert.Throws<ArgumentException>(() => device.Lock("7", "experiment", DeviceInterfaceLockType.Read));
		}

		/// <summary>A client's device that answers no public value, seen by a user who may view it.</summary>
		private class ViewedDevice : PendingDevice
		{
			internal ViewedDevice() : base("pending", "1") { }
			public override bool CanViewDevice() { return true; }
		}

		[Test]
		public void APublicValueThatTheDeviceLacksIsAskedForAgainWithoutAnError()
		{
			DeviceCache cache = new DeviceCache(new ViewedDevice());
			// The second call checks that a value missing on the first call is asked for again and
			// still gives null without throwing.
			Assert.IsNull(cache.GetPublicValue("publicData.name"));
			Assert.IsNull(cache.GetPublicValue("publicData.name"));
		}

		/// <summary>A multi-calorimeter's device as its user sees it: viewable or not.</summary>
		private class WarnedDevice : PendingDevice
		{
			internal bool Viewable;
			internal WarnedDevice() : base("pending", "1") { }
			public override bool CanViewDevice() { return Viewable; }
		}

		[Test]
		public void WarningsAreListedToAViewerAloneAndAWarningComesAgainAfterAllWereRemoved()
		{
			PrimitiveTypes.registerTypes();
			VectorValue list = new VectorValue();
			WarnedDevice device = new WarnedDevice();
			WarningServerImpl warnings = new WarningServerImpl(list, new ChannelDevice(Guid.NewGuid().ToString("N"), false), device);
			WarningServerCalibrationLog log = new WarningServerCalibrationLog(warnings, null);

			// Reading the list throws until the device is viewable; after that the empty list can
			// be read.
			Assert.Throws<UnauthorizedAccessException>(delegate { warnings.List.Clone(); });
			device.Viewable = true;
			Assert.AreEqual(0, warnings.List.Length);

			log.AddWarningReport("Bad fit ch#1");
			// RemoveAll runs inside an internal session. The same report that follows is then
			// added again as one entry, not ignored.
			using (SessionTracker.BeginInternalSession())
				warnings.RemoveAll();
			log.AddWarningReport("Bad fit ch#1");
			Assert.AreEqual(1, list.Count);
		}

		[Test]
		public void AWarningThatComesAgainTakesTheTimeItCameAt()
		{
			PrimitiveTypes.registerTypes();
			VectorValue list = new VectorValue();
			WarningServerImpl warnings = new WarningServerImpl(list, new ChannelDevice(Guid.NewGuid().ToString("N"), false), new WarnedDevice());
			WarningServerCalibrationLog log = new WarningServerCalibrationLog(warnings, null);

			log.AddWarningReport("Bad fit ch#1");
			AbsTime before = AbsTime.Now;
			// Two equal reports leave one entry. Its time is no earlier than a moment taken
			// between them, so the second report replaced the first time.
			log.AddWarningReport("Bad fit ch#1");
			Assert.AreEqual(1, list.Count);
			AbsTime time = ((DataSet)list[0]).GetTime("time");
			Assert.IsTrue(time.Valid, "the warning lost its time");
			Assert.IsTrue(time >= before, "the warning kept its first time");
		}

		/// <summary>Counts the times one device is delivered to it.</summary>
		private class CountingSubscriber : ServerDeviceManager.DeviceSubscriber
		{
			private readonly IServerDevice device;
			internal int Count;
			internal CountingSubscriber(IServerDevice device) { this.device = device; }
			public void newDevice(IServerDevice d) { if (d == device) Count++; }
			public void lostDevice(IServerDevice d) { }
		}

		[Test]
		public void ADeviceThatArrivesWhileASubscriberRegistersReachesItOnce()
		{
			PrimitiveTypes.registerTypes();
			ChannelDevice device = new ChannelDevice(Guid.NewGuid().ToString("N"), false);
			CountingSubscriber subscriber = new CountingSubscriber(device);
			// newDevice runs on its own thread, so the subscriber can register while that call is
			// still in progress.
			Thread arriving = new Thread(delegate() { ServerDeviceManager.newDevice(device); });
			try
			{
				// Its public data held, the device waits between joining the list and its event.
				using (device.getPublicDataSet().Lock(LockType.WRITE))
				{
					arriving.Start();
					// Polls until the device is listed. Its new-device event is still held back by
					// the write lock on its public data set.
					while (ServerDeviceManager.getDevice(device.IdDevice) == null)
						Thread.Sleep(10);
					// Registers, with true as the second argument, while the device is listed but
					// its event is still pending. A count of 1 shows that the device arrives once,
					// not both through registration and through the event.
					ServerDeviceManager.addDeviceSubscriber(subscriber, true);
				}
				arriving.Join();
				Assert.AreEqual(1, subscriber.Count);
			}
			finally
			{
				// Clears the subscriber and the device from the static manager so that later tests
				// do not see them.
				ServerDeviceManager.removeDeviceSubscriber(subscriber);
				ServerDeviceManager.lostDevice(device);
			}
		}
	}
}
