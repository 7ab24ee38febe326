namespace GaltaVan.Com.Socket
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Threading;

	public class StreamSocketServer : ServerSocket
	{
		/// <summary>
		/// Adapts a StreamServer so that each accepted stream becomes a packet socket.
		/// </summary>
		public StreamSocketServer( StreamServer streamServer ) 
	    {
	        this.streamServer = streamServer;
	    }
		
		/// <summary>
		/// Opens the underlying stream.
		/// </summary>
		public void open() 
	    {
	        streamServer.open();
	    }

		/// <summary>
		/// Closes underlying stream. 
		/// </summary>
		/// <remarks>
		/// If accept() is currently executing, this method should cause it to
		/// return null or to throw an Exception.
		/// </remarks>
		public void close() 
	    {
	        streamServer.close();        
	    }

		/// <summary>
		/// Accept the next client.
		/// </summary>
		///  <exception cref="System.Exception">
		/// Exception occured while waiting for client to connect.
		/// </exception>
		public ReceiverSocket accept() 
		{
		    try
		    {
    		    // close() is expected to make this call throw when the server shuts down.
    		    DuplexStream stream = streamServer.accept();
    		    return new DuplexStreamSocket( stream );
    		}
    		catch(IOException)
    		{
    		    // An IOException, which includes one raised by close(), is reported as a thread
    		    // interruption so that callers waiting on accept can end their loop.
    		    throw new System.Threading.ThreadInterruptedException();
    		}
		}
		
		private StreamServer streamServer;
	}
}
