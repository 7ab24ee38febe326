/*
 * Bridges a receiver socket onto the simple bus. Forward packets go to a fixed target address and
 * socket id, while an inner snooper, registered only while the receiver is open, relays bus
 * packets arriving on this socket's own id back to the receiver.
 */
namespace GaltaVan.LabAssistant.Server.MockBus {
    using GaltaVan.Com;
    using GaltaVan.Com.Socket;
    using GaltaVan.LabAssistant.Server.Server;

   /// <summary>
    /// Represents a device interface as a receiver socket on a simple bus.
    /// </summary>
	public class SimpleBusSocket : ReceiverSocket {
		SimpleBusInterface _busInterface;
		int _socketId;
		int _trgAddress;
		int _trgSocketId;

		public SimpleBusSocket(SimpleBusInterface busInterface, int socketId, int trgAddress, int trgSocketId) {
            _busInterface = busInterface;
            _socketId = socketId;
            _trgAddress = trgAddress;
            _trgSocketId = trgSocketId;

            _snooper = new Snooper(this);
		}

		public override void ReceiverOpen(bool open) {
			// The snooper is removed before the base close and added only after the base open, so
			// bus packets are relayed only while the receiver is open.
			if (!open) {
				_busInterface.removeSnooper(_snooper);
			}
			base.ReceiverOpen(open);
			if (open) {
				_busInterface.addSnooper(_snooper);
			}
		}

        Snooper _snooper;

		class Snooper : SenderSocket {
			SimpleBusSocket _owner;

			internal Snooper(SimpleBusSocket owner) {
				_owner = owner;
			}

			public override void receiveBackwardPacket(Packet packet, int port) {
				// The bus delivers every snooped packet, so only those addressed to this socket's
				// id are passed on.
				if (port != _owner._socketId) {
					return;
				}
				_owner.relayBackwardPacket(packet, port);
			}

			public override void senderFailed() {
			}
		}

		public override void receiveForwardPacket(Packet packet, int hSocket) {
            // The hSocket argument is not used; every packet goes to the target fixed in the
            // constructor.
            _busInterface.sendPacket(packet, _trgAddress, _trgSocketId);
		}

        public override bool isSuccessfullyConnected() {
			return true;
		}

    }
}
