using System;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using AccessoryBox;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The 3814's peristaltic pump on the emulated accessory box, as the server opens the box: its
	/// product makes the device; under manual control a client's speeds reach the pumps, which
	/// pump, and a speed above 100 % is refused. It runs in an application domain of its own, as
	/// the box's devices run until the domain ends.
	/// </summary>
	public class PeristalticTests
	{
		private class EmulatedPort : IEmulatedBinaryPortHandle
		{
			internal AccBoxEmulator emulator = new AccBoxEmulator();

			public ReceiverSocket CreateSocket()
			{
				emulator.Open();
				return emulator.EmulatedSerialPortSocket;
			}
		}

		[Test]
		public void ManualSpeedsPumpAndOneAbove100PercentIsRefused()
		{
			AppDomain domain = AppDomain.CreateDomain("Peristaltic", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(ManualSpeeds);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void WaitFor(Func<bool> condition, string message)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while (!condition())
			{
				Assert.Less(DateTime.Now, end, message);
				Thread.Sleep(100);
			}
		}

		private static void ManualSpeeds()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			RemoteDeviceManager.addSubscriber(new PeristalticServerProduct());
			EmulatedPort port = new EmulatedPort();
			MockPeristaltic pump = MockPeristaltic.Create(port.emulator, 207, 7, 2);
			new AccBoxPortHandler().OpenPort(port, 57600).Open();

			IPeristalticDevice device = null;
			WaitFor(() => (device = DeviceManager.Local.GetDevices().OfType<IPeristalticDevice>().FirstOrDefault()) != null,
				"the peristaltic pump was not found on the accessory box");
			device.SetManualOverrideOutputs(50, 25, 0);
			device.EnableManualOverride = true;
			WaitFor(() => pump.Flow(0) == 100 && pump.Flow(1) == 50 && pump.Flow(2) == 0, "the pumps did not take the speeds");
			double volume = pump.Volume(0);
			WaitFor(() => pump.Volume(0) > volume, "the first pump pumped nothing");

			device.SetManualOverrideOutputs(150, 25, 0);
			Assert.AreEqual(50, ((FloatValue)((FlowDevice)device).GetValue("volatileData.publicData.manualOverride.output1")).GetRaw());
			Thread.Sleep(1000);
			Assert.AreEqual(100, pump.Flow(0));
		}
	}
}
