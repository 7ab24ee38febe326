using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.LabAssistant.Experiments.Implementations
{
	/// <summary>
	/// The server's session on an emulated RS485 bus: the bus emulator with its mock instruments
	/// in place of the com port, otherwise as on a real bus (RS485PortSession).
	/// </summary>
	public class RS485EmulatorSession : IHandledRS232PortSession
	{
		private readonly BusEmulator emulator;
		private readonly RS485Server rs485Server;
		private readonly RPCConnector rpcConnector;

		public RS485EmulatorSession(BusEmulator emulator)
		{
			this.emulator = emulator;
			rs485Server = new RS485Server(emulator.createServer(RS485PortSession.ServerAddress), true);
			rpcConnector = RPCConnector.create(rs485Server);
		}

		public void Open()
		{
			emulator.start();
			rs485Server.start();
			rpcConnector.senderOpen(true);
		}

		public void Close()
		{
			rpcConnector.senderOpen(false);
			rs485Server.stop();
			emulator.stop();
		}

		public bool Failed
		{
			get { return false; }
		}
	}
}
