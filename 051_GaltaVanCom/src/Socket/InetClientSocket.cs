/*
 * Carries packets over TCP, framing each with a four-byte little-endian length. Forward packets
 * are appended to the Writer's buffer under its lock, and a writer thread sends them in chunks of
 * up to 8192 bytes. A reader thread fills a fixed 8192-byte buffer, cuts out complete frames and
 * relays each one backward with handle 0. ReceiverOpen(true) starts both threads, and
 * ReceiverOpen(false) sets terminating and closes the TcpClient. A read, write or overflow failure
 * marks the receiver failed once and closes it.
 */
namespace GaltaVan.Com.Socket
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Net;
	using System.Net.Sockets;
	using GaltaVan.Util;
	
	public class InetClientSocket : ReceiverSocket
	{		
		internal InetClientSocket( TcpClient tcpClient ) 
		{
		    this.tcpClient = tcpClient;
		    reader = new Reader( this );
		    writer = new Writer( this );
		    tcpClient.NoDelay = true;
		    stream = tcpClient.GetStream();
		}
		
		public InetClientSocket( IPEndPoint ipEndPoint )
		    : this( ConnectTo( ipEndPoint ) )
		{
		}
		
		private static TcpClient ConnectTo( IPEndPoint ipEndPoint )
		{
		    TcpClient client = new TcpClient( ipEndPoint.AddressFamily );
		    client.Connect( ipEndPoint );
		    return client;
		}
		
		public InetClientSocket( string host, int port )
		    : this( new TcpClient( host, port ) )
		{
		}
		
		public override void ReceiverOpen( bool open )
        {
            lock( this )
            {
                // Threads start only on the first open; later opens just reach the base class.
                if ( open && readerThread == null )
                {
                    readerThread = new ThreadEx( new ThreadStart( reader.run ) ).Thread;
                    writerThread = new ThreadEx( new ThreadStart( writer.run ) ).Thread;
                    readerThread.Start();
                    writerThread.Start();
                }   
                
                base.ReceiverOpen( open );
                
                // Terminating makes this close run once. Closing the TcpClient makes a blocked
                // stream Read fail, and both loops then see terminating and stop.
                if ( !open && readerThread != null && !terminating )
                {
                    terminating = true ;
                    try
                    {
                        tcpClient.Close();
                    }
                    catch(SocketException)
                    {
                        // Ignore exception, we are closing down anyway.
                    }
                    
                    readerThread = null;
                    writerThread = null;
                }
            }
		}
		
		public override void receiveForwardPacket( Packet packet, int hSocket ) 
		{
		    // Locking writer keeps the header and body of concurrent callers' frames from
		    // interleaving, and PulseAll wakes a waiting writer thread. Example: length 300 is
		    // sent as bytes 44, 1, 0, 0.
		    lock( writer )
		    {
			    int length = packet.end - packet.start;
			    tmpBytes4[0] = (byte)length;
			    tmpBytes4[1] = (byte)( length >> 8 );
			    tmpBytes4[2] = (byte)( length >> 16 );
			    tmpBytes4[3] = (byte)( length >> 24 );
			    writer.WriteBuffer( tmpBytes4, 0, 4 );
			    writer.WriteBuffer( packet.Data, packet.start, length );
			    Monitor.PulseAll( writer );
			}
		}
		
		public override bool isSuccessfullyConnected() 
		{
		    return tcpClient != null && !hasReceiverFailed();
		}

        private bool shouldTerminate() 
        {
            return terminating;
        }
        
		private bool tryToReceivePacket() 
		{
		    try
		    {
		        // When nothing is reported available, asking for one byte makes Read block until
		        // data arrives rather than spin.
		        int available = tcpClient.Available;
		    
		        if ( available <= 0 )
		            available = 1;
		    
		        int roomInBuffer = bufferSize - bufferPosition;
    		    int remaining = roomInBuffer < available ? roomInBuffer : available;
    		    int actualRead = stream.Read( buffer, bufferPosition, remaining );
    		    if ( actualRead <= 0 )
    		        throw new IOException( "Connection closed by remote host." );
    		    bufferPosition += actualRead;    		    
    		    
    		    if ( shouldTerminate() )
    		        return false;
    		    
			    while( bufferPosition >= 4 )
			    {
    			    int b1 = buffer[0];
					int b2 = buffer[1];
					int b3 = buffer[2];
					int b4 = buffer[3];
					
					int length = (b4 << 24 | b3 << 16 | b2 << 8 | b1 );
					
					// A frame and its header must fit the 8192-byte buffer, so lengths above 8188,
					// or negative ones, fail the connection. Hence a full buffer always holds a
					// complete frame, and the shift below frees room.
					if ( length < 0 || length > bufferSize - 4 )
					    throw new IOException( "Received packet length out of range." );
					
			        if ( bufferPosition < 4 + length )
			            break;
    
    				// backwardPacket points straight into the receive buffer, so its data is valid
    				// only until relayBackwardPacket returns and the buffer is shifted.
    				backwardPacket.Data = buffer;
					backwardPacket.start = 4;
					backwardPacket.end = backwardPacket.start + length;
					
					try 
				    {
						relayBackwardPacket( backwardPacket, 0 );
					}
					catch( IOException e ) 
					{
						throw new Exception( 
							"IOException occurred while relaying backward packet.", e );
					}
					 
					 // Slides the bytes after the consumed frame to the front. Example: 30
					 // buffered bytes holding a 16-byte frame leave 10 bytes at index 0.
					 int length2 = 4 + length;
					 System.Array.Copy( buffer, length2, buffer, 0, bufferPosition - length2 );
					 bufferPosition -= length2;
			    }
    		             	    
		        return true;
		    }
		    catch( IOException )
		    {
            }
            catch( ObjectDisposedException )
            {
            }
            catch(Exception e)
            {
                GaltaVan.Util.Unexpected.exception( e );
            }
                        
            // IO and disposal errors arrive here silently and others are reported first. Either
            // way, the failure is signalled and the socket is closed only once.
            if ( !hasReceiverFailed() )
            {
                receiverFailed();
                ReceiverOpen( false );
            }
            
            return false;		    
		}
		        
		private class Reader
		{
		    
		    private InetClientSocket parent;		    
		    
		    public Reader( InetClientSocket parent )
		    {
		        this.parent = parent;
		    }

		    public void run() 
		    {
			    while( !parent.shouldTerminate() )
			        parent.tryToReceivePacket();
			}			    
		    
		}
		
	
		private class Writer 
		{
		    private InetClientSocket parent;
		    
		    private const int DEFAULT_WRITE_BUFFER_SIZE = 8192;
		    private const int MAX_WRITE_BUFFER_SIZE = 10000000;
		    
			private byte[] writeBuffer = new byte[DEFAULT_WRITE_BUFFER_SIZE];
			private int head;		    
		    private byte[] tmpBuffer = new byte[DEFAULT_WRITE_BUFFER_SIZE];
		    private bool overflown;
			
			public Writer( InetClientSocket parent )
			{
			    this.parent = parent;
			}
			
			public void WriteBuffer( byte[] data, int start, int length ) 
		    {
		        if (overflown)
		            return;
			    int requestedSize = head + length;
			    // Pending output above 10,000,000 bytes fails the socket rather than growing the
			    // buffer.
			    if ( requestedSize > MAX_WRITE_BUFFER_SIZE ) 
			    {
			        overflown = true;
			        if ( !parent.hasReceiverFailed() )
			        {
                        parent.receiverFailed();
                        parent.ReceiverOpen( false );
                    }
			        return;
				}
				
			    // Example: head 8000 plus 500 bytes needs 8500, so the buffer grows to 17000
			    // bytes.
			    if ( requestedSize > this.writeBuffer.Length ) 
			    {
					writeBuffer = MemUtilities.realloc( writeBuffer, requestedSize * 2 );
				}
				
				Array.Copy( data, start, writeBuffer, head, length );
				head += length;				
			}
			
			public void run() 
		    {
		        bool failed = false ;
			    try 
			    {
    				while( !parent.shouldTerminate() && !overflown ) 
    				{
    				    int send = 0;
    					lock( this )
    					{
    						// Waits at most one second for a pulse from receiveForwardPacket, so
    						// terminating is rechecked even when nothing is queued.
    						if ( head == 0 )
    							Monitor.Wait( this, 1000 );

    						send = Math.Min( head, tmpBuffer.Length );
    						
    						Array.Copy( writeBuffer, 0, tmpBuffer, 0, send );
    						if ( head > send )
    							Array.Copy( writeBuffer, send, writeBuffer, 0, head - send );
						
    						head -= send;
					    }						
						// The write runs outside the lock, so producers can keep appending while
						// the network blocks.
						if ( send > 0 )
						    parent.stream.Write( tmpBuffer, 0, send );
					}
					
					// This is reached only when the loop ends without an exception, so the finally
					// block skips signalling failure. An IO or disposal exception leaves failed
					// false.
					failed = true;
				}
				catch( IOException )
				{
				}
				catch( ObjectDisposedException )
				{
				}
				finally 
				{
				    if ( !failed && !parent.hasReceiverFailed() )
				    {
				        parent.receiverFailed();
				        parent.ReceiverOpen( false );
				    }
				}
			}			
		}
		
		private const int bufferSize = 8192 ;
		private byte[] buffer = new byte[bufferSize];
        private byte[] tmpBytes4 = new byte[4];
        private UnmanagedPacket backwardPacket = new UnmanagedPacket();

		private Reader reader;
		private Writer writer;
		private Thread readerThread;
		private Thread writerThread;
		private TcpClient tcpClient;
		private Stream stream;
		private int bufferPosition;
		private bool terminating;
	}
}
