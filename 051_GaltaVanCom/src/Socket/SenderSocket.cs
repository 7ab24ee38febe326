/*
 * SenderSocket is the sending end of a link, and ChainedSenderSocket ties it to one ReceiverSocket
 * so forward packets and open state flow to that receiver while its backward packets and failures
 * flow back through the sender.
 */
namespace GaltaVan.Com.Socket
{
    public abstract class SenderSocket {
        protected bool isSenderOpen;
        
        public SenderSocket() {
        }
        
        public bool IsSenderOpen {
            get {
                return this.isSenderOpen;
            }
        }
        
        protected virtual void senderOpenForward(bool open) {
            this.isSenderOpen = open;
        }
        
        protected virtual void senderOpenBackward(bool open) {
        }
        
        protected virtual void senderOpenReceiver(bool open) {
        }
        
        /// <summary>
        /// Opening runs the backward, receiver and forward steps in that order and closing runs
        /// them in reverse, so the forward open flag is set last on open and cleared first on
        /// close.
        /// </summary>
        public virtual void senderOpen(bool open) {
            if (open) {
                this.senderOpenBackward(true);
                this.senderOpenReceiver(true);
                this.senderOpenForward(true);
            }
            else {
                this.senderOpenForward(false);
                this.senderOpenReceiver(false);
                this.senderOpenBackward(false);
            }
        }
        
        public abstract void receiveBackwardPacket(Packet packet, int hFrom);
        
        public abstract void senderFailed();
    }
    
    public abstract class ChainedSenderSocket : SenderSocket {
        private ReceiverSocket receiverSocket;
        
        protected ChainedSenderSocket(ReceiverSocket receiverSocket) {
            this.receiverSocket = receiverSocket;
            // Registers itself as the receiver's previous sender, which relayBackwardPacket and
            // receiverFailed on that receiver depend on.
            receiverSocket.setPreviousSender(this);
        }
        
        public void relayForwardPacket(Packet packet, int hTarget) {
            this.receiverSocket.receiveForwardPacket(packet, hTarget);
        }
        
        /// <summary>
        /// Opening or closing this sender opens or closes the linked receiver.
        /// </summary>
        protected override void senderOpenReceiver(bool open) {
            this.receiverSocket.ReceiverOpen(open);
        }
        
        public bool isReceiverConnected() {
            return this.receiverSocket.isSuccessfullyConnected();
        }
        
        public ReceiverSocket getReceiverSocket() {
            return this.receiverSocket;
        }
    }
}
