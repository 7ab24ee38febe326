namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Represents the state of the security server connection.
	/// </summary>
	public enum ServerConnectionState
	{
		/// <summary>
		/// No server connection has been made.
		/// </summary>
		None = 0,

		/// <summary>
		/// A server connection is being made.
		/// </summary>
		Connecting,

		/// <summary>
		/// The state of the connection is being reestablished.
		/// </summary>
		Reconnecting,

		/// <summary>
		/// A server connection has been established.
		/// </summary>
		Connected,

		/// <summary>
		/// An attempt to establish a server connection failed.
		/// </summary>
		ConnectionFailed,

		/// <summary>
		/// A connection was lost.
		/// </summary>
		ConnectionLost,

		// The other names that the client's connection tracker and server set form give the states.
		Unknown = None,
		NotConnected = ConnectionFailed,
		Failed = ConnectionFailed,
		Lost = ConnectionLost
	}
}
