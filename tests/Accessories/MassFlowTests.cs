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
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The mass flow controller on the emulated accessory box, as the server opens the box: its
	/// product makes the flow device when the controller's RPC client is announced; a client sets
	/// the humidity, which the controller moves to and the device reports; a humidity above 100 %
	/// is refused. It runs in an application domain of its own, as the box's devices run until the
	/// domain ends.
	/// </summary>
	public class MassFlowTests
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
		public void HumiditySetPointIsFollowedAndOneAbove100PercentIsRefused()
		{
			AppDomain domain = AppDomain.CreateDomain("MassFlow", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(SetPoint);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void SetPoint()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			RemoteDeviceManager.addSubscriber(new MassFlowServerProduct());
			EmulatedPort port = new EmulatedPort();
			MockMassFlow controller = MockMassFlow.Create(port.emulator, 206, 6);
			new AccBoxPortHandler().OpenPort(port, 57600).Open();

			FlowDevice flow;
			DateTime end = DateTime.Now.AddSeconds(30);
			while ((flow = DeviceManager.Local.GetDevices().OfType<FlowDevice>().FirstOrDefault()) == null)
			{
				Assert.Less(DateTime.Now, end, "the mass flow controller was not found on the accessory box");
				Thread.Sleep(100);
			}

			flow.SetRH(40);
			Assert.AreEqual(40, flow.TargetRH, 1e-9);
			FloatValue measured = (FloatValue)flow.GetValue("volatileData.publicData.measuredRH");
			end = DateTime.Now.AddSeconds(20);
			while (measured.GetRaw() < 5)
			{
				Assert.Less(DateTime.Now, end, "the measured humidity did not follow the set point");
				Thread.Sleep(200);
			}
			Assert.Less(controller.RH, 0.4);

			flow.SetRH(120);
			Assert.AreEqual(40, flow.TargetRH, 1e-9);
			Thread.Sleep(1500);
			Assert.Less(controller.RH, 0.4);
		}
	}
}
