using System.Net;
using System.Net.Sockets;
using System.Threading;
using NUnit.Framework;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.Tests.Server
{
	/// <summary>
	/// The server's sockets and buses: the binary sockets' gateway answers a client while another
	/// one stays silent; every snooper of a bus hears a packet when one removes itself on it; an
	/// emulated device that never started stops at once.
	/// </summary>
	public class ServerSocketTests
	{
		[Test]
		public void GatewayAnswersAClientWhileAnotherSendsNothing()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			InetServerGateway gateway = new InetServerGateway(port);
			gateway.addStreamServer("values");
			gateway.open(true);
			try
			{
				using (TcpClient silent = new TcpClient("127.0.0.1", port))
				using (TcpClient client = new TcpClient("127.0.0.1", port))
				{
					client.ReceiveTimeout = 5000;
					new DataWriter(client.GetStream()).writeString("values");
					Assert.AreEqual(1, new DataReader(client.GetStream()).readInt32());
				}
			}
			finally
			{
				gateway.open(false);
			}
		}

		[Test]
		public void EverySnooperHearsWhenOneRemovesItselfOnIt()
		{
			SimpleBusInterfaceHelper bus = new SimpleBusInterfaceHelper();
			Snooper second = new Snooper(bus);
			bus.addSnooper(new Snooper(bus));
			bus.addSnooper(second);
			bus.snoopedPacket(new UnmanagedPacket(), 0);
			Assert.AreEqual(1, second.Heard, "a packet");

			bus = new SimpleBusInterfaceHelper();
			second = new Snooper(bus);
			bus.addSnooper(new Snooper(bus));
			bus.addSnooper(second);
			bus.SenderFailed();
			Assert.AreEqual(1, second.Heard, "the sender's failure");
		}

		[Test]
		public void EmulatedDeviceThatNeverStartedStops()
		{
			MockThermostat bath = new MockThermostat(new BusEmulator().createClient(601), 601, 120);
			Thread stop = new Thread(bath.stop) { IsBackground = true };
			stop.Start();
			Assert.IsTrue(stop.Join(10000), "stop waits for a start that never came");
		}

		/// <summary>Counts what it hears and removes itself from the bus on it.</summary>
		private class Snooper : SenderSocket
		{
			private readonly SimpleBusInterfaceHelper bus;
			internal int Heard;

			internal Snooper(SimpleBusInterfaceHelper bus)
			{
				this.bus = bus;
			}

			public override void receiveBackwardPacket(Packet packet, int hFrom)
			{
				Heard++;
				bus.removeSnooper(this);
			}

			public override void senderFailed()
			{
				Heard++;
				bus.removeSnooper(this);
			}
		}
	}
}
