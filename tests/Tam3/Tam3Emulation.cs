extern alias tam3server;

using System;
using System.Threading;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.Tests.Tam3
{
	/// <summary>
	/// The TAM3 instruments as the server's emulation runs them: the TAM3 server add-on registers
	/// its products, the emulated thermostat sits at bus address 601 (with its temperature source
	/// 119), the tests add their instruments to the bus, and the server's RS485 side at address 1
	/// joins them to the server devices that the products make.
	/// </summary>
	internal sealed class Tam3Emulation : IDisposable
	{
		internal const int ThermostatAddress = 601;
		internal const int TemperatureSourceId = 119;
		private const int ServerAddress = 1;

		internal readonly BusEmulator Emulator = new BusEmulator();
		internal readonly MockThermostat Thermostat;
		private RS485Server rs485Server;
		private RPCConnector connector;

		internal Tam3Emulation()
		{
			PrimitiveTypes.registerTypes();
			UserManagerProxy.InitCurrent(null);
			tam3server::LabAssistantServerAddOn.Initialize();
			Thermostat = new MockThermostat(Emulator.createClient(ThermostatAddress), ThermostatAddress, TemperatureSourceId);
			Emulator.AddRemoteDevice(Thermostat);
			Thermostat.start();
		}

		/// <summary>Starts the bus and the server's side of it, once the instruments are on it.</summary>
		internal void Start()
		{
			rs485Server = new RS485Server(Emulator.createServer(ServerAddress), true);
			connector = RPCConnector.create(rs485Server);
			Emulator.start();
			rs485Server.start();
			connector.senderOpen(true);
		}

		/// <summary>The server device of type T that the products made, waited for up to 30 s.</summary>
		internal static T WaitForDevice<T>(Predicate<T> wanted) where T : class, IServerDevice
		{
			for (int i = 0; i < 60; i++)
			{
				foreach (IServerDevice device in ServerDeviceManager.getDevices())
					if (device is T && wanted((T)device))
						return (T)device;
				Thread.Sleep(500);
			}
			return null;
		}

		/// <summary>Polls a reading until it meets the condition or the time is up; the last reading.</summary>
		internal static double WaitFor(Func<double> read, Predicate<double> reached, int seconds)
		{
			double value = double.NaN;
			for (int i = 0; i < seconds * 2; i++)
			{
				value = read();
				if (reached(value))
					break;
				Thread.Sleep(500);
			}
			return value;
		}

		/// <summary>Ends the devices that the products made, then the bus and the server's side of it.</summary>
		public void Dispose()
		{
			ServerDeviceManager.ShutDownDevices();
			if (connector != null)
			{
				connector.senderOpen(false);
				rs485Server.stop();
			}
			Emulator.stop();
		}
	}
}
