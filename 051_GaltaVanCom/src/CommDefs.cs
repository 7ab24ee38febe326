namespace GaltaVan.Com
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using GaltaVan.Util;
	using GaltaVan.Com.Socket;

	/// <summary>
	/// A bidirectional stream that can be opened and closed.
	/// </summary>
	public interface DuplexStream
	{
		/// <summary>
		/// Returns the stream used for both reading and writing.
		/// </summary>
		Stream getStream();

		void open();

		void close();
	}

	/// <summary>
	/// The returned bool reports the handler's decision about the out-of-buffer condition; its
	/// meaning is set by whoever raises the event.
	/// </summary>
	public delegate bool OutOfBufferHandler( Object source, OutOfBufferEventArgs e );

	/// <summary>
	/// Provides access to a ServerGateway that can be used to interact with other processes.
	/// </summary>
	public interface ServerGateway
	{
		/// <summary>
		/// Registers a stream server under the given id and returns it.
		/// </summary>
		StreamServer addStreamServer( string id );
	}

	/// <summary>
	/// Provides methods for opening client connections with a server.
	/// </summary>
	public interface StreamClient
	{
		/// <summary>
		/// Connects to the server.
		/// </summary>
		/// <returns>
		///  The stream to the server.
		/// </returns>
		DuplexStream connect();

		/// <summary>
		/// Opens client connection.
		/// </summary>
		void open();
		
		/// <summary>
		/// Closes client connection.
		/// </summary>
		void close();
	}
	
	/// <summary>
	/// Provides methods used to accept connections from clients. 
	/// The normal usage of this interface is to create a SocketServer, passing 
	/// an implementation of <code>StreamServer</code> to the constructor. This 
	/// implementation is used by all the clients to actually establish server 
	/// connections with clients.
	/// </summary>
	/// <seealso cref="StreamClient"/>
	public interface StreamServer
	{
		/// <summary>
	    /// Opens the connection.
		/// </summary>
		void open();
		
		/// <summary>
		/// Close this connection.
		/// If accept() is currently executing, it should interrupt and cause
		/// an exception to be thrown.
		/// </summary>
		void close();
		
		/// <summary>
		/// Returns the stream after accepting a client.
		/// </summary>
		/// <returns> 
		/// Returns the stream to the new client.	    
		/// </returns>	    
		DuplexStream accept();
	}
}
