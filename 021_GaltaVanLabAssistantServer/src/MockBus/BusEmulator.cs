/*
 * Builds an in-process bus that stands in for RS485 hardware, with one server and many clients
 * keyed by address. The server sends packets to one client, or to all clients when the address is
 * 0. A client sends only to the server, either by its address or by broadcast. The base class
 * supplies queuing, client bookkeeping and the shared lock that these paths use.
 */
using System.Collections.Generic;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Server.MockBus
{
	public class BusEmulator : BusEmulatorBase
	{
		ServerImpl _serverBusInterface = null;
		List<MockRemoteDevice> _remoteDevices = new List<MockRemoteDevice>();

		public BusEmulator() : base()
		{
		}

		public void start()
		{
			lock (_SyncRoot)
			{
				if (_serverBusInterface != null)
					_serverBusInterface.Start();

				base.start();
			}
		}

		/// <summary>
		/// Shutdown order: flag termination, terminate the server under the lock, stop and wait for
		/// the clients, wait for the server outside the lock, then stop the added remote devices.
		/// </summary>
		public void stop()
		{
			_shouldTerminate = true;
			ServerImpl serverBusInterface = null;
			lock (_SyncRoot)
			{
				serverBusInterface = _serverBusInterface;
				if (serverBusInterface != null)
					serverBusInterface.Terminate();
			}

			base.stop();

			if (serverBusInterface != null)
				serverBusInterface.WaitForExit();

			foreach (MockRemoteDevice remote in _remoteDevices)
				remote.stop();
		}

		/// <summary>
		/// The list is read only by stop(), which calls stop on each added device.
		/// </summary>
		public void AddRemoteDevice(MockRemoteDevice device)
		{
			_remoteDevices.Add(device);
		}


		public TokenBus createClient(int address)
		{
			ClientImpl res = new ClientImpl(this, address);
			AddClient(address, res);
			return res;
		}

		/// <summary>
		/// Each call puts a new server in place of the previous one. If the bus is already started,
		/// the new server starts at once; otherwise start() will start it.
		/// </summary>
		public SimpleBusInterface createServer(int address)
		{
			SimpleBusInterface res;
			lock (_SyncRoot)
			{
				this._serverBusInterface = new ServerImpl(this, address);

				if (IsStarted)
					_serverBusInterface.Start();

				res = _serverBusInterface;
			}

			return res;
		}

		private class ServerImpl : InterfaceImpl
		{
			BusEmulator _owner;
			
			internal ServerImpl(BusEmulator owner, int address) : base(owner, address)
			{
				_owner = owner;
			}

			/// <summary>
			/// The server path goes through base routing, so address 0 reaches every client.
			/// </summary>
			protected override void doSendPacket(RS485Packet packet, int address)
			{
				_owner.DistributePacketToClient(address, packet);
			}
		}

		private class ClientImpl : Client, TokenBus
		{
			BusEmulator _owner;

			internal ClientImpl(BusEmulator owner, int address) : base(owner, address)
			{
				_owner = owner;
			}

		    protected override void doSendPacket(RS485Packet packet, int address)
			{
				// Holds the emulator lock, so the server reference read here is the one
				// createServer last installed.
				lock (_owner._SyncRoot)
				{
					// The server is not accessible
					if (_owner._serverBusInterface == null)
						return;

					// The packet is destined for the server, or is broadcaster, so send it to the server
					if (address == 0 || address == _owner._serverBusInterface.Address)
						_owner._serverBusInterface.receivePacket(packet);
				}
			}

			// TokenBus methods
			public bool couldTransmitImmediately(Packet packet)
			{
				// The emulated bus never blocks a sender, so transmission is always reported as
				// possible.
				return true;
			}

			public void setToken(bool hasToken)
			{
				// Ignore setToken method - handle all token polling in RS485Client.
			}
		}
	}
}
