/*
 * Answers discovery pings over two routes: UDP datagrams on a given port, and connections to a
 * "pingpong" stream server registered on the InetServerGateway. One reply is built in the
 * constructor from the signature, host name, configured system name, system GUID, gateway port and
 * net port. It is sent back for every request that has the right signature and command 1. start
 * runs each route on its own thread. stop sets the flag, closes the socket and stream server to
 * unblock both threads, and waits for each to signal that it has exited.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	using GaltaVan.Com;
	using GaltaVan.Com.Socket;
	using GaltaVan.Util;
	using GaltaVan.LabAssistant.Core;

	public class ClientPonger 
	{
		int port;
		Socket s;
		bool shouldTerminate = false;

		int portBinary;
		int portNet;
		byte[] pongResponse;

		StreamServer streamServer;

		EventSemaphore eventExited = new EventSemaphore();
		EventSemaphore eventStreamServerExited = new EventSemaphore();

		public ClientPonger( int port, InetServerGateway serverGateway, int portNet )
		{
			this.port = port;
			this.portBinary = serverGateway.Port;
			this.portNet = portNet;

			s = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
			// ReuseAddress is set before Bind so that other sockets may bind the same port.
			s.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1 );
			s.Bind( new IPEndPoint( IPAddress.Any, port ) );

			streamServer = serverGateway.addStreamServer( "pingpong" );

			buildResponsePacket();
		}

		/// <summary>
		/// The reply is built once, so a later change to the host name or settings only shows up in
		/// a new ClientPonger. The reply is marked with command byte 2, the value the request
		/// parsers treat as a ping response.
		/// </summary>
		private void buildResponsePacket()
		{
			BuildBuffer responseBuffer = new BuildBuffer();

			responseBuffer.appendString( "LabAssistant UDP" );
			responseBuffer.appendInt32( 0x00010001 );
			responseBuffer.appendByte( 2 );
			String hostName = Dns.GetHostName();
			responseBuffer.appendString( hostName );
			NetworkSettings networkSettings = LabAssistantSettings.getNetworkSettings();
			String ourSystemName = networkSettings.systemName;
			responseBuffer.appendString( ourSystemName );
			Guid ourSystemId = RouterSettings.getSystemGuid();
			responseBuffer.appendString( ourSystemId.ToString() );
			responseBuffer.appendInt32( this.portBinary );
			responseBuffer.appendInt32( this.portNet );
			pongResponse = responseBuffer.copyByteArrayAndFlush();
		}

		public void start()
		{
			ThreadEx myThread = new ThreadEx( new ThreadStart( run ) );
			myThread.Name = "ClientPonger";

			myThread.Start();

			ThreadEx threadStreamServer = new ThreadEx( new ThreadStart( runStreamServer ) );
			threadStreamServer.Name = "StreamServerClientPonger";

			threadStreamServer.Start();
		}

		public void stop()
		{
			shouldTerminate = true;
			s.Close();
			streamServer.close();

			// Both events are set only as the threads exit, so stop blocks unless start ran first.
			eventExited.await();
			eventStreamServerExited.await();
		}

		private void run()
		{
			byte[] buffer = new byte[1024];

			ExtractBuffer eb = new ExtractBuffer();

			try 
			{
				while (!shouldTerminate) 
				{
					// ReceiveFrom replaces ep2 with the sender's endpoint, which becomes the reply
					// destination.
					IPEndPoint ep = new IPEndPoint( IPAddress.Any, port );
					EndPoint ep2 = ep;
					int received;
					try
					{
						received = s.ReceiveFrom( buffer, ref ep2 );
					}
					catch (SocketException)
					{
						// Once stop has run, a receive error ends the loop; otherwise the failed
						// receive is skipped.
						if (shouldTerminate)
							break;
						continue;  // Ignore transmission errors and keep answering
					}

					// A datagram shorter than the signature's character count is dropped without
					// being read.
					if (received >= "LabAssistant UDP".Length  &&  ep2 is IPEndPoint) 
					{
						IPEndPoint destination = (IPEndPoint) ep2;

						eb.setInput( buffer, received );

						try 
						{
							// A datagram too short or malformed to read makes a read throw, and
							// the catch below ignores it.
							String LAsig = eb.readString();
							int version = eb.readInt32();

							if (!LAsig.Equals( "LabAssistant UDP" ))
								continue;  // The unpacked data was not valid

							int packetCommand = eb.readByte();

							switch (packetCommand)
							{
								case 1:
									int requestedByte = eb.readInt32();

									s.SendTo( pongResponse, destination );
									
									break;
								case 2:   // Response from a ping
									break;
								case 3:   // We have chosen this address
									break;
							}
						}
						catch (Exception)
						{
							// Ignore transmission errors etc.
						}
					}
				}
			}
			catch (Exception) 
			{
			}
			finally
			{
				eventExited.SetLasting();
			}
		}

		private void runStreamServer()
		{
			try
			{

				while (!shouldTerminate)
				{
					// accept blocks until a client connects. Each connection gets its own
					// SocketServer, which stop does not track or close.
					DuplexStream duplexStream = streamServer.accept();

					DuplexStreamSocket socket = new DuplexStreamSocket( duplexStream );
					socket.Name = "pingpong";

					SocketServer server = new SocketServer( this, socket );
					server.start();
				}
			}
			catch (ThreadInterruptedException)
			{
			}
			finally
			{
				eventStreamServerExited.SetLasting();
			}

		}

		class SocketServer : ChainedSenderSocket
		{
			ClientPonger owner;

			internal SocketServer( ClientPonger owner, ReceiverSocket receiver ) : base (receiver)
			{
				this.owner = owner;
			}

			internal void start()
			{
				senderOpen( true );
			}

			/// <summary>
			/// Applies the UDP protocol to each packet from the stream. A command 1 request is
			/// answered with the prebuilt reply, relayed back toward hFrom. A wrong signature or a
			/// read failure closes the sender with senderOpen(false).
			/// </summary>
			public override void receiveBackwardPacket( Packet packet, int hFrom )
			{
				ExtractBuffer eb = new ExtractBuffer( packet );

				try
				{
					String LAsig = eb.readString();
					int version = eb.readInt32();

					if (!LAsig.Equals( "LabAssistant UDP" ))
					{
						senderOpen( false );
						return;
					}

					int packetCommand = eb.readByte();
					switch (packetCommand)
					{
						case 1:
							int requestedByte = eb.readInt32();

							Packet newPacket = new UnmanagedPacket(owner.pongResponse);
							relayForwardPacket( newPacket, hFrom );
							break;
						case 2:   // Response from a ping
							break;
						case 3:   // We have chosen this address
							break;
					}
				}
				catch (Exception)
				{
					senderOpen( false );
					return;
				}
			}


			public override void senderFailed()
			{
			}
		}
	}

}
