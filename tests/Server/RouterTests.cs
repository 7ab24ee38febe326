using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using NUnit.Framework;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server;

namespace GaltaVan.Tests.Server
{
	/// <summary>
	/// The server as RouterMain runs it: started with the TAM3 server add-on named under the
	/// AddOns registry key and the emulated RS485 bus with a lone thermostat, serving clients on
	/// its remoting port at 127.0.0.1, then stopped, its devices' files saved.
	/// </summary>
	public class RouterTests
	{
		private const string AddOnKey = @"Software\GaltaVan\LabAssistant\AddOns\CoreTestTam3";
		/// <summary>The lone thermostat set's thermostat (temperature source 118 + 3).</summary>
		private const string ThermostatId = "121";
		/// <summary>The port that the server's start opens when the settings name none.</summary>
		private const int RemotingPort = 8085;

		[Test]
		public void ServerLoadsItsRegisteredAddOnServesTheEmulatedThermostatAndStops()
		{
			// A server started on this machine meanwhile holds the fixed port.
			if (!PortIsFree(RemotingPort) || !PortIsFree(27200))
				Assert.Ignore("a server runs on this machine (ports 8085, 27200)");
			string folder = Path.Combine(Path.GetTempPath(), "router-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			AppDomain server = PrivateRegistry.CreateDomain("Server", folder);
			AppDomain client = PrivateRegistry.CreateDomain("Client", folder);
			try
			{
				server.SetData("folder", folder);
				server.DoCallBack(StartServer);
				try
				{
					client.DoCallBack(AskServer);
				}
				finally
				{
					server.DoCallBack(StopServer);
				}
			}
			finally
			{
				AppDomain.Unload(client);
				AppDomain.Unload(server);
				Directory.Delete(folder, true);
			}
		}

		private static bool PortIsFree(int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Any, port);
			try { listener.Start(); }
			catch (SocketException) { return false; }
			listener.Stop();
			return true;
		}

		/// <summary>
		/// As RouterMain does, on the emulated bus with the lone thermostat; the server's data folder
		/// (its device files) is the test's own.
		/// </summary>
		private static void StartServer()
		{
			string folder = (string)AppDomain.CurrentDomain.GetData("folder");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AddOnKey))
				key.SetValue("Server", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tam3ServerAddOn.dll"));
			// The host's name, where Windows keeps it (setup.sh writes it there).
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\TcpIp\Parameters"))
				key.SetValue("Hostname", Dns.GetHostName());
			foreach (string field in new[] { "commonApplicationDataFolder", "internalApplicationDataFolder" })
				typeof(RouterSettings).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, folder);

			string[] args = { "/pE", "/c3" };
			ServerBase.getArguments(args);
			ServerBase.getRegistrySettings();
			ServerBase.startRouter(args);

			Assert.IsTrue(WaitForThermostat(), "the emulated thermostat did not come up as a device");
		}

		private static void StopServer()
		{
			ServerBase.stopRouter();
			// The saver writes the devices' files as the server stops.
			Assert.IsTrue(File.Exists(Path.Combine((string)AppDomain.CurrentDomain.GetData("folder"), "Router", "Devices", "Thermostat " + ThermostatId + ".dat")),
				"the thermostat's device file was not saved");
		}

		/// <summary>Waits (30 s at most) until the thermostat is among the server's devices.</summary>
		private static bool WaitForThermostat()
		{
			for (int i = 0; i < 300 && DeviceManager.Local.GetDeviceWithId(ThermostatId) == null; i++)
				Thread.Sleep(100);
			return DeviceManager.Local.GetDeviceWithId(ThermostatId) != null;
		}

		/// <summary>A client finds the server's services on its port at 127.0.0.1.</summary>
		private static void AskServer()
		{
			LabAssistantCore.InitRemotingClient();
			ServiceProvider provider = ServiceProvider.GetServiceProvider(
				new TcpServerConnectionInfo("Server", ServerId.NewId(), "127.0.0.1", RemotingPort));
			Assert.IsTrue(provider.HasService("DeviceManager"));
			Assert.IsFalse(provider.HasService("UserManager"));
		}
	}
}
