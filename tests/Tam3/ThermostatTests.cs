extern alias tam3server;

using System;
using System.Threading;
using NUnit.Framework;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.Util;

namespace GaltaVan.Tests.Tam3
{
	/// <summary>
	/// The TAM3 thermostat as the server runs it on the emulated bus: the TAM3 server add-on
	/// registers its products, the emulated thermostat (MockThermostat, at the address the
	/// server's emulation gives it) announces itself, the thermostat product makes its server
	/// device, and the device's bath supervisor regulates the emulated bath to the target
	/// temperature it is given.
	/// </summary>
	public class ThermostatTests
	{
		private const int ThermostatAddress = 601;
		private const int TemperatureSourceId = 119;
		private const int ServerAddress = 1;

		[Test]
		public void TheEmulatedThermostatIsServedAndReachesANewTargetTemperature()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			tam3server::LabAssistantServerAddOn.Initialize();

			BusEmulator emulator = new BusEmulator();
			MockThermostat bath = new MockThermostat(emulator.createClient(ThermostatAddress), ThermostatAddress, TemperatureSourceId);
			emulator.AddRemoteDevice(bath);
			bath.start();
			RS485Server rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			RPCConnector connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			((SenderSocket)connector).senderOpen(true);
			try
			{
				ThermostatServerDevice thermostat = null;
				for (int i = 0; i < 60 && thermostat == null; i++)
				{
					Thread.Sleep(500);
					foreach (IServerDevice device in ServerDeviceManager.getDevices())
						if (device is ThermostatServerDevice)
							thermostat = (ThermostatServerDevice)device;
				}
				Assert.IsNotNull(thermostat, "the thermostat product made no device for the emulated thermostat");
				Assert.AreEqual(TemperatureSourceId.ToString(), thermostat.IdDevice);

				BathMeasurer measurer = thermostat.SupervisorServer.BathMeasurer;
				double temperature = WaitForTemperature(measurer, t => !double.IsNaN(t), 30);
				double target = Math.Round(temperature, 2) + 0.03;
				thermostat.SupervisorServer.SetTargetTemperature(target, false, null);

				temperature = WaitForTemperature(measurer, t => Math.Abs(t - target) < 0.005, 180);
				Assert.AreEqual(target, temperature, 0.005, "the bath did not reach its new target");
			}
			finally
			{
				((SenderSocket)connector).senderOpen(false);
				rs485Server.stop();
				emulator.stop();
			}
		}

		private static double WaitForTemperature(BathMeasurer measurer, Predicate<double> reached, int seconds)
		{
			double temperature = double.NaN;
			for (int i = 0; i < seconds * 2; i++)
			{
				temperature = measurer.getBathTemperature(AbsTime.Undefined);
				if (reached(temperature))
					break;
				Thread.Sleep(500);
			}
			return temperature;
		}
	}
}
