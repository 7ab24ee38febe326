namespace GaltaVan.Com.Socket
{
	/// <summary>
	/// Interface for accepting client packet sockets.
	/// 
	/// When called from multiple threads, no ServerSocket instance should return 
	/// the same Socket.
	/// </summary>
	public interface ServerSocket
	{
		/// <summary>
		/// Starts listening for clients.
		/// </summary>
		void open();
		void close();
		/// <summary>
		/// Waits for the next client and returns its socket.
		/// </summary>
		ReceiverSocket accept();
	}
}
