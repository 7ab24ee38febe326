/*
 * Wraps a TcpClient as a duplex stream whose connection is made while it is constructed, with
 * Nagle's delay turned off. close shuts the socket down in both directions first, when it is
 * known, then closes the client and its network stream.
 */
namespace GaltaVan.Com {
	using System;
	using System.IO;
	using System.Net.Sockets;

	public class TcpClientDuplexStream : DuplexStream {

		private class MyTcpClient : System.Net.Sockets.TcpClient {
			internal System.Net.Sockets.Socket socket;

			internal MyTcpClient(String hostName, int hostPort)
				: base(hostName, hostPort) {
				// Keeps the client's Socket so close can shut it down.
				socket = this.Client;
			}
		}

		private TcpClient tcpClient;
		private Stream stream;

		/**
		 * Needed for a call to socket.shutdown().
		 */
		private System.Net.Sockets.Socket socket;

		/// <summary> constructor </summary>
		public TcpClientDuplexStream(String hostName, int hostPort) {
			MyTcpClient theTcpClient = new MyTcpClient(hostName, hostPort);
			// Disables Nagle batching so small packets go out at once.
			theTcpClient.NoDelay = true;
			socket = theTcpClient.socket;
			tcpClient = theTcpClient;
			stream = tcpClient.GetStream();
		}

		public TcpClientDuplexStream(TcpClient tcpClient) {
			this.tcpClient = tcpClient;
			tcpClient.NoDelay = true;
			// This constructor never sets socket, so close skips the shutdown step for streams
			// built from an existing client.
			stream = tcpClient.GetStream();
		}

		public TcpClient getTcpClient() {
			return tcpClient;
		}

		public Stream getStream() {
			return stream;
		}

		public void open() {
			// connection already done in TcpClient constructor
		}

		public void close() {
			if (socket != null) {
				socket.Shutdown(SocketShutdown.Both); // otherwise reader thread block.
			}
			tcpClient.Close();
			stream.Close();
		}

	}

}
