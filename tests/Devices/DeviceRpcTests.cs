using System;
using System.Runtime.Remoting;
using System.Threading;
using NUnit.Framework;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.Tests.Devices
{
	/// <summary>
	/// A device call from a client through the server to an instrument on the mock bus: the client
	/// (its own application domain, as a program) calls the server's RPC commander over .NET
	/// Remoting on 127.0.0.1; the commander calls the instrument through the RPC client that the
	/// server's RPC connector made when the instrument announced itself on the bus; the mock
	/// instrument's RPC server answers through the function's invoker.
	/// </summary>
	public class DeviceRpcTests
	{
		private const int RemotingPort = 28086;
		private const int ProductId = 7001;
		private const int InstrumentAddress = 601;
		private const int ServerAddress = 1;

		/// <summary>The RPC server of a mock thermometer on the bus: channel n reads 20 + n °C.</summary>
		public class ThermometerServer : RPCServer
		{
			public ThermometerServer(MockRemoteDevice device, ReceiverSocket receiver) : base(receiver)
			{
				addFunction(new SynchronLocalFunction("readTemperature", "double", new[] { "int16", "channel" }, new ReadTemperature(), false));
			}

			private class ReadTemperature : SynchronCallInvoker, Invoker
			{
				public void invoke(ExtractBuffer input, BuildBuffer output)
				{
					output.appendDouble(20.0 + input.readInt16());
				}
			}
		}

		/// <summary>The server's RPC client of such a thermometer, made by the RPC factory.</summary>
		public class ThermometerRPC : RPCClient
		{
			public ThermometerRPC(ReceiverSocket receiver, ExtensiveRPCInfo info) : base(receiver, info)
			{
				addFunction(new SynchronRemoteFunction("readTemperature", "double", new[] { "int16", "channel" }));
			}
		}

		/// <summary>Catches the RPC client that the server announces when the instrument has connected.</summary>
		private class ClientCatcher : RPCSubscriberAdapter
		{
			internal RPCClient client;
			internal readonly ManualResetEvent connected = new ManualResetEvent(false);

			public override void clientConnected(RemoteDeviceComponent component)
			{
				client = (RPCClient)component;
				connected.Set();
			}
		}

		private static BusEmulator emulator;
		private static RS485Server rs485Server;
		private static RPCConnector connector;

		[Test]
		public void CallFromTheClientReachesTheInstrumentOnTheMockBusAndItsAnswerComesBack()
		{
			AppDomain server = CreateDomain("Server");
			AppDomain client = CreateDomain("Client");
			try
			{
				server.DoCallBack(StartServer);
				try
				{
					client.DoCallBack(CallInstrument);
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
			}
		}

		private static AppDomain CreateDomain(string name)
		{
			return AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
		}

		/// <summary>
		/// As the server does on an emulated bus: the mock instrument on the bus, the RS485 server
		/// and the RPC connector on the server's end; the client made for the instrument is offered
		/// to the clients through an RPC commander.
		/// </summary>
		private static void StartServer()
		{
			LabAssistantCore.InitRemotingServer(RemotingPort);
			RPCDatabase.registerRPCClientClass(typeof(ThermometerRPC), ProductId);
			ClientCatcher catcher = new ClientCatcher();
			RemoteDeviceManager.addSubscriber(catcher);

			ExtensiveRPCInfo info = new ExtensiveRPCInfo();
			info.idProduct = ProductId;
			info.version = 1;
			info.location = ExtensiveRPCInfo.LOCATION_485SLOT;
			emulator = new BusEmulator();
			MockRemoteDevice instrument = new MockRemoteDevice(emulator.createClient(InstrumentAddress), InstrumentAddress, typeof(ThermometerServer), info);
			emulator.AddRemoteDevice(instrument);
			instrument.start();

			rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			((SenderSocket)connector).senderOpen(true);

			Assert.IsTrue(catcher.connected.WaitOne(TimeSpan.FromSeconds(30)), "the instrument was not found on the bus");
			RemotingServices.Marshal(new RPCCommander(catcher.client), "Thermometer");
		}

		private static void StopServer()
		{
			((SenderSocket)connector).senderOpen(false);
			rs485Server.stop();
			emulator.stop();
		}

		private static void CallInstrument()
		{
			LabAssistantCore.InitRemotingClient();
			RPCCommander commander = (RPCCommander)Activator.GetObject(typeof(RPCCommander),
				"tcp://127.0.0.1:" + RemotingPort + "/Thermometer");
			Assert.IsTrue(RemotingServices.IsTransparentProxy(commander));

			Assert.AreEqual(23.0, double.Parse(commander.Execute("readTemperature( 3 )")[0], System.Globalization.CultureInfo.InvariantCulture));
			Assert.AreEqual(new[] { "Unknown function" }, commander.Execute("readPressure( 3 )"));
		}
	}
}
