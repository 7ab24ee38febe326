using System.IO ;
using GaltaVan.Util ;

using GaltaVan.Com;
using GaltaVan.Com.Socket ;

namespace GaltaVan.LabAssistant.Server.Server
{
	/// <summary>
	/// ReceiverSocket over a serial port. ReceiverOpen(true) builds an RS232Implementation from the
	/// port number and settings, registers the nested Sender as its snooper and opens the port; the
	/// Sender relays incoming packets backward and turns a sender failure into receiverFailed.
	/// ReceiverOpen(false) unregisters the snooper, clears the field and then closes the port.
	/// Outgoing packets go to the current implementation, and with none open the socket reports
	/// receiverFailed.
	/// </summary>
	public class RS232Socket : ReceiverSocket
	{
		public RS232Socket( int comPort, RS232PortSettings settings )
		{
			this.comPort = comPort ;
			this.settings = settings ;
			
			sender = new Sender( this ) ;
		}
		
		public RS232Socket( int comPort, int baudrate ) : this( comPort, new RS232PortSettings( baudrate ) )
		{
		}
		
		private class Sender : SenderSocket
		{
			private RS232Socket owner ;

			internal Sender( RS232Socket owner )
			{
				this.owner = owner;
			}

			public override void receiveBackwardPacket( Packet packet, int hFrom )
			{
				owner.relayBackwardPacket( packet, hFrom ) ;
			}
			
			public override void senderFailed(  )
			{
				owner.receiverFailed( ) ;
			}
		}
		
		private Sender sender ;
		
		public override void ReceiverOpen(bool open)
		{
			base.ReceiverOpen (open);
			
			if ( open )
			{
				try
				{
					rs232Implementation = new RS232Implementation( comPort, settings.baudrate, settings.databits, settings.stopbits, settings.parity, settings.xOnxOff ) ;
					rs232Implementation.AddSnooper( sender ) ;
					rs232Implementation.Open( ) ;
					// Set only after Open returns, so a port that throws while opening is not
					// reported as connected.
					isConnected = true ;
				}
				catch ( IOException )
				{
					throw;
				}
			}
			else
			{
				RS232Implementation impl = rs232Implementation ;
				if ( impl != null )
				{
					impl.RemoveSnooper( sender ) ;
					// The field and flag are cleared before Close, so a send arriving during the
					// close finds no implementation and reports failure.
					rs232Implementation = null ;
					isConnected = false ;
					impl.Close( ) ;
				}
			}
		}
		
		public void open()
		{
			ReceiverOpen( true ) ;
		}
		
		public void close()
		{
			ReceiverOpen( false ) ;
		}
		
		private int comPort ;
		private RS232PortSettings settings ;
		
		private RS232Implementation rs232Implementation ;
		
		public override void receiveForwardPacket(Packet packet, int hTarget)
		{
			// The field is read once, so the null check and SendPacket use the same instance even
			// if a close clears the field in between.
			RS232Implementation impl = rs232Implementation ;
			if ( impl != null )
				impl.SendPacket( packet ) ;
			else
				receiverFailed() ;
		}
		
		private bool isConnected ;
		
		public override bool isSuccessfullyConnected()
		{
			return isConnected ;
		}
	}
}
