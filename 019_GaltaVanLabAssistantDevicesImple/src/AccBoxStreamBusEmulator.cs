using GaltaVan.Com;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories {
	/// <summary>
	/// Relays packets snooped on the accessory box stream bus to emulated clients by address and
	/// port, and sends client packets back out over the same bus interface.
	/// </summary>
	public class AccBoxStreamBusEmulator : BusEmulatorBase {
		private readonly AccBoxStreamBusMonitor m_busInterface;

		/// <summary>
		/// Constructs an AccBoxBusEmulator instance to wrap the AccBoxBusInterface.
		/// </summary>
		/// <param name="busInterface">The busInterface instancel.</param>
		internal AccBoxStreamBusEmulator(AccBoxStreamBusMonitor busInterface) {
			m_busInterface = busInterface;
			// The snooper is attached at construction, so packets are forwarded even though Start
			// and Stop do nothing.
			busInterface.AddSnooper(new Snooper(this));
		}

		/// <summary>
		/// Starts the emulator.
		/// </summary>
		internal void Start() { }

		/// <summary>
		/// Stops the emulator.
		/// </summary>
		internal void Stop() { }

		/// <summary>
		/// Adds a new client with the specified address  to the emulator.
		/// <param name="address">The address of the client.</param>
		/// </summary>
		internal TokenBus AddClient(int address) {
			ClientImpl newClient = new ClientImpl(this, address);
			// The client is registered in the base emulator under its address so that distributed
			// packets reach it.
			AddClient(address, newClient);
			return newClient;
		}

		/// <summary>
		/// An implementation of PacketHandler that are used to forward packet to the appropriate
		/// client from the BusInterface.
		/// </summary>
		private class Snooper : IPacketSnooper {
			private readonly AccBoxStreamBusEmulator m_owner;

			internal Snooper(AccBoxStreamBusEmulator owner) {
				m_owner = owner;
			}

			public void SnoopedPacket(Packet packet, int address, int port) {
				m_owner.DistributePacketToClient(address, port, packet);
			}
		}

		/// <summary>
		/// An implementation of the BusInterface.BusClient that are used to communicate with the
		/// owning device.
		/// </summary>
		private class ClientImpl : Client, TokenBus, SimpleBusInterface {
			private readonly AccBoxStreamBusEmulator m_owner;
			/// <summary>
			/// Constructs a BusClientImpl instance.
			/// </summary>
			/// <param name="owner">The BusEmulatorImpl instance that is the owner of the client.</param>
			/// <param name="address">the address to be used for handling the client.</param>
			internal ClientImpl(AccBoxStreamBusEmulator owner, int address)
				: base(owner, address) {
				m_owner = owner;
			}

			/// <summary>
			/// Called to send an outgoing packet.
			/// </summary>
			/// <param name="packet">The packet.</param>
			/// <param name="address">The address of the destination.</param>
			protected override void doSendPacket(RS485Packet packet, int address) {
				// Sends the inner packet with its port straight to the bus interface, with no
				// queueing.
				m_owner.m_busInterface.sendPacket(packet.Packet, address, packet.Port);
			}

			/// <summary>
			/// Always reports that it can send at once, so callers never wait.
			/// </summary>
			public bool couldTransmitImmediately(Packet packet) {
				return true;
			}

			/// <summary>
			/// Token changes are ignored; this bus does not use a token.
			/// </summary>
			public void setToken(bool hasToken) {
			}
		}
	}
}
