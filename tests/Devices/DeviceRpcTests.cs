using System;
using System.Runtime.Remoting;
using System.Threading;
using NUnit.Framework;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.Tests.Devices
{
	/// <summary>
	/// A device call from a client through the server to an instrument on the mock bus: the client
	/// (its own application domain, as a program) calls the server's RPC commander over .NET
	/// Remoting on 127.0.0.1; the commander calls the instrument through the RPC client that the
	/// server's RPC connector made when the instrument announced itself on the bus; the emulated
	/// Lund pump's RPC server answers through the function's invoker.
	/// </summary>
	public class DeviceRpcTests
	{
		private const int RemotingPort = 28086;
		private const int InstrumentAddress = 205;
		private const int PumpId = 5;
		private const int ServerAddress = 1;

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
		public void ACopiedServerHeaderStreamsItsFunctionIdTable()
		{
			ExtensiveRPCInfo info = new ExtensiveRPCInfo();
			FunctionIdDatabase database = new FunctionIdDatabase();
			database.addFunction("dispense", 7);
			info.setFunctionIdDatabase(database);
			BuildBuffer buffer = new BuildBuffer();
			new ExtensiveRPCInfo(info).streamTo(buffer);

			ExtensiveRPCInfo received = new ExtensiveRPCInfo(new ExtractBuffer(buffer.toPacketAndFlush()));

			Assert.IsNotNull(received.functionIdDatabase);
			Assert.AreEqual(7, received.functionIdDatabase.getIdFunction("dispense"));
		}

		[Test]
		public void NamedArgumentsAreParsed()
		{
			ParameterParser parser = ParserDatabase.getParser(new[] { "int32", "int32" }, new[] { "slot", "rate" });

			object[] values = (object[])parser.parse(new GaltaVan.Util.Parser.StringSourceInput("(rate=7,slot=2)"));

			CollectionAssert.AreEqual(new[] { new GaltaVan.Util.CInteger(2), new GaltaVan.Util.CInteger(7) }, values);
		}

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
			RPCDatabase.registerRPCClientClass(typeof(LundPumpRPC), RPCIds.PID_TAM2_LUNDPUMP);
			ClientCatcher catcher = new ClientCatcher();
			RemoteDeviceManager.addSubscriber(catcher);

			emulator = new BusEmulator();
			MockRemoteDevice instrument = new MockLundPump(emulator.createClient(InstrumentAddress), InstrumentAddress, PumpId, null);
			emulator.AddRemoteDevice(instrument);
			instrument.start();

			rs485Server = new RS485Server(emulator.createServer(ServerAddress), true);
			connector = RPCConnector.create(rs485Server);
			emulator.start();
			rs485Server.start();
			connector.senderOpen(true);

			Assert.IsTrue(catcher.connected.WaitOne(TimeSpan.FromSeconds(30)), "the instrument was not found on the bus");
			RemotingServices.Marshal(new RPCCommander(catcher.client), "Pump");
		}

		private static void StopServer()
		{
			connector.senderOpen(false);
			rs485Server.stop();
			emulator.stop();
		}

		private static void CallInstrument()
		{
			LabAssistantCore.InitRemotingClient();
			RPCCommander commander = (RPCCommander)Activator.GetObject(typeof(RPCCommander),
				"tcp://127.0.0.1:" + RemotingPort + "/Pump");
			Assert.IsTrue(RemotingServices.IsTransparentProxy(commander));

			Assert.AreEqual(new[] { "\"adr:205,devId:5,sn:5\"" }, commander.Execute("ReadInfo( 0 )"));
			Assert.AreEqual(new[] { "Unknown function" }, commander.Execute("ReadPressure( 0 )"));
		}
	}
}
