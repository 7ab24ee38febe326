using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.LabAssistant.Experiments.Implementations
{
	/// <summary>
	/// The server's session on an RS485 bus: the bus opened on a com port, with the server at
	/// address 1 passing the transmit token round the instruments, and the RPC connector that
	/// connects the instruments that answer to the server's devices.
	/// </summary>
	public class RS485PortSession : IHandledRS232PortSession
	{
		/// <summary>The server's address on the bus, where the instruments send to.</summary>
		internal const int ServerAddress = 1;

		private readonly RS485Implementation bus;
		private readonly RS485Server rs485Server;
		private readonly RPCConnector rpcConnector;

		public RS485PortSession(int comPort)
		{
			bus = new RS485Implementation(comPort, ServerAddress, true);
			rs485Server = new RS485Server(bus, true);
			rpcConnector = RPCConnector.create(rs485Server);
		}

		public void Open()
		{
			bus.Open();
			rs485Server.start();
			rpcConnector.senderOpen(true);
		}

		public void Close()
		{
			rpcConnector.senderOpen(false);
			rs485Server.stop();
			bus.Close();
		}

		public bool Failed
		{
			get { return false; }
		}
	}
}
