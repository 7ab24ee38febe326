/*
 * Joins two ReceiverSockets back to back. Each one is wrapped in a TopSender linked to the other.
 * A backward packet arriving at one is relayed forward through the other, but only while that
 * other sender is open.
 */
namespace GaltaVan.Com.Socket
{
	public class TopMaleSocket
	{
		public TopMaleSocket( ReceiverSocket receiver1, ReceiverSocket receiver2 ) 
	    {
	        socket1 = new TopSender( receiver1 );
	        socket2 = new TopSender( receiver2 );
	        
	        socket1.otherSocket = socket2;
	        socket2.otherSocket = socket1;        
	    }

		public void open( bool open ) 
	    {
	        socket1.senderOpen( open );
	        socket2.senderOpen( open );
	    }
	    
	    private class TopSender : ChainedSenderSocket
	    {   
	        internal TopSender( ReceiverSocket receiver )
	            : base( receiver )
	        {	            
	        }

	        public override void receiveBackwardPacket( Packet packet, int hFrom ) 
	        {
			    if ( otherSocket.isSenderOpen )
			        otherSocket.relayForwardPacket( packet, hFrom );
			}
			
			/// <summary>
			/// Empty override, so a failure reported to either sender takes no action here.
			/// </summary>
			public override void senderFailed() 
	        {
			}

	        internal TopSender otherSocket;
	    }
	    
		private TopSender socket1;
		private TopSender socket2;

	}
}
