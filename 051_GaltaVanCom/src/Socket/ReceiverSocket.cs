/*
 * Base class for the receiving end of a socket link: it takes forward packets, passes backward
 * packets and failures to the sender linked before it, and keeps open and failed flags.
 */
namespace GaltaVan.Com.Socket
{
    public abstract class ReceiverSocket {
        private SenderSocket previousSenderSocket;
        private bool receiverOpen;
        private bool receiverHasFailed;
        
        public ReceiverSocket() {
            this.receiverOpen = false;
            this.receiverHasFailed = false;
        }
        
        public abstract void receiveForwardPacket(Packet packet, int hTarget);
        
        /// <summary>
        /// setPreviousSender must have been called first; ChainedSenderSocket's constructor does
        /// this.
        /// </summary>
        public void relayBackwardPacket(Packet packet, int hFrom) {
            this.previousSenderSocket.receiveBackwardPacket(packet, hFrom);
        }
        
        public virtual void ReceiverOpen(bool open) {
            this.receiverOpen = open;
        }
        
        /// <summary>
        /// Only the first call propagates to the previous sender, so a failure travels back along
        /// the chain once.
        /// </summary>
        public virtual void receiverFailed() {
            if (this.receiverHasFailed) {
                return;
            }
            this.receiverHasFailed = true;
            this.previousSenderSocket.senderFailed();
        }
        
        public void setPreviousSender(SenderSocket senderSocket) {
            this.previousSenderSocket = senderSocket;
        }
        
        public bool isReceiverOpen() {
            return this.receiverOpen;
        }
        
        public bool hasReceiverFailed() {
            return this.receiverHasFailed;
        }
        
        public abstract bool isSuccessfullyConnected();
    }
}
