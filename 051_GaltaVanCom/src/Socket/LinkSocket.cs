/*
 * Sits in the middle of a socket chain: it receives forward packets from the socket before it and,
 * through a nested Sender linked to the given receiver, passes them on, while backward packets
 * from that receiver come back through Sender and are relayed to the previous sender. Subclasses
 * override processForwardPacket and processBackwardPacket to act on packets in transit; by default
 * both pass them straight through. A failure reported by the next receiver marks this socket
 * failed, which travels further back.
 */
namespace GaltaVan.Com.Socket
{
    public class LinkSocket : ReceiverSocket {
        private Sender sender;
        
        public LinkSocket(ReceiverSocket receiver) {
            this.sender = new Sender(this, receiver);
        }
        
        protected ChainedSenderSocket getSender() {
            return this.sender;
        }
        
        public void relayForwardPacket(Packet packet, int hTarget) {
            this.sender.relayForwardPacket(packet, hTarget);
        }
        
        protected virtual void processForwardPacket(Packet packet, int hTarget) {
            this.relayForwardPacket(packet, hTarget);
        }
        
        protected virtual void processBackwardPacket(Packet packet, int hFrom) {
            this.relayBackwardPacket(packet, hFrom);
        }
        
        public override void receiveForwardPacket(Packet packet, int hTarget) {
            this.processForwardPacket(packet, hTarget);
        }
        
        internal void doReceiveBackwardPacket(Packet packet, int hFrom) {
            this.processBackwardPacket(packet, hFrom);
        }
        
        /// <summary>
        /// Closing shuts the next receiver before this socket is marked closed, and opening marks
        /// this socket open before opening the next, so the next receiver is only open while this
        /// one is.
        /// </summary>
        public override void ReceiverOpen(bool open) {
            if (!open) {
                this.sender.senderOpen(false);
            }
            base.ReceiverOpen(open);
            if (open) {
                this.sender.senderOpen(true);
            }
        }
        
        /// <summary>
        /// Counts as connected whenever the next receiver reports being connected.
        /// </summary>
        public override bool isSuccessfullyConnected() {
            return this.sender.isReceiverConnected();
        }
        
        private class Sender : ChainedSenderSocket {
            private LinkSocket parent;
            
            internal Sender(LinkSocket parent, ReceiverSocket receiver) : 
                    base(receiver) {
                this.parent = parent;
            }
            
            public override void receiveBackwardPacket(Packet packet, int hFrom) {
                this.parent.doReceiveBackwardPacket(packet, hFrom);
            }
            
            public override void senderFailed() {
                this.parent.receiverFailed();
            }
        }
    }
}
