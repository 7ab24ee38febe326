/*
 * Tests the rules ServerDevice keeps for its device file and its locks, using ChannelDevice, which
 * has channels "0" and "1". The file test shows that data reaches disk only after
 * PermitFileCreation, and that a new device with the same id reads it back. The lock test shows
 * how a lock on one part, or on the whole device, shows in LockState. DeviceCache is checked over
 * a PendingDevice subclass.
 */
using System;
using System.IO;
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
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
			internal ChannelDevice(string idDevice, bool keepNewData) : base("TestChannels", idDevice, "")
			{
				// The calls follow the order the device parts use: first the data set, then the
				// loggers, then the internal ids of the two channels.
				InitDataSet(keepNewData);
				InitLoggers();
				InitInternalIds(new[] { "0", "1" }, false);
			}

			internal string File
			{
				get { return GetFilename(DeviceFileDataType.Data, DeviceFileType.PrivateDevice); }
			}
		}

		[Test]
		public void NewDataIsSavedOnlyOnceTheFileIsPermittedAndIsReadBackByTheNextDevice()
		{
			PrimitiveTypes.registerTypes();
			string id = Guid.NewGuid().ToString("N");
			ChannelDevice device = new ChannelDevice(id, false);
			// The path may contain backslashes, so they are turned into this platform's separator
			// before File is asked about it.
			string file = device.File.Replace('\\', Path.DirectorySeparatorChar);
			try
			{
				Assert.AreEqual(DeviceFileReadError.FileDidNotExist, device.DeviceFileReadError);
				device.Name = "Bath A";
				// Saving before PermitFileCreation writes nothing to disk.
				device.SaveDeviceData();
				Assert.IsFalse(File.Exists(file));

				device.PermitFileCreation();
				Assert.IsTrue(File.Exists(file));

				ChannelDevice again = new ChannelDevice(id, false);
				Assert.AreEqual(DeviceFileReadError.None, again.DeviceFileReadError);
				Assert.AreEqual("Bath A", again.Name);
				// The ACO id of channel 1 is read back unchanged by the new device.
				Assert.AreEqual(device.GetDeviceAcoId("1"), again.GetDeviceAcoId("1"));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Test]
		public void LockOnAPartIsPartialAndOnTheDeviceFullUntilReleased()
		{
			ChannelDevice device = new ChannelDevice(Guid.NewGuid().ToString("N"), false);

			// Locking channel "1" makes the device partially write-locked while channel "0" stays
			// unlocked. A null part locks the whole device.
			AcquiredRemoteLock channel = device.Lock("1", "experiment", DeviceInterfaceLockType.ReadWrite);
			Assert.AreEqual(DeviceLockState.PartialWriteLock, device.LockState);
			Assert.AreEqual(ReaderWriterLockState.Unlocked, device.GetLockState("0"));
			channel.Release();
			Assert.AreEqual(DeviceLockState.NoLock, device.LockState);

			AcquiredRemoteLock whole = device.Lock(null, "experiment", DeviceInterfaceLockType.Read);
			Assert.AreEqual(DeviceLockState.FullReadLock, device.LockState);
			whole.Release();

			// "7" is not one of the internal ids, so locking it throws.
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
			// Asking twice shows that a missing public value gives null each time, with no error
			// kept from the first ask.
			Assert.IsNull(cache.GetPublicValue("publicData.name"));
			Assert.IsNull(cache.GetPublicValue("publicData.name"));
		}
	}
}
