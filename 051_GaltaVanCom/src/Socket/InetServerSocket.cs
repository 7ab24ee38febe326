/*
 * Listens for TCP connections on a fixed port and wraps each accepted client as a receiver socket.
 * The listener starts in the constructor, so open has nothing to do.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.Com.Socket {



	public class InetServerSocket : ServerSocket {

		private TcpListener tcpListener;

		public InetServerSocket(int port) {
			tcpListener = new TcpListener(IPAddress.Any, port);
			// Listens on all local interfaces.
			tcpListener.Start();
		}

		/// <summary>
		/// This function blocks! Waits for a connection from a client.
		/// </summary>
		public ReceiverSocket accept() {
			// Waits for client to connect.
			try {
				TcpClient tcpClient = tcpListener.AcceptTcpClient();
				if (tcpClient == null) {
					// A null client, a listener that is not running and a socket error all surface
					// as ThreadInterruptedException, so a blocked accept ends this way after close
					// stops the listener.
					throw new ThreadInterruptedException();
				}
				InetClientSocket clientSocket = new InetClientSocket(tcpClient);
				return clientSocket;
			} catch (InvalidOperationException) {
				throw new ThreadInterruptedException();
			} catch (SocketException) {
				throw new ThreadInterruptedException();
			}
		}

		public void open() {
		}

		public void close() {
			try {
				tcpListener.Stop();
			} catch (SocketException ex) {
				// A stop failure is reported to Unexpected.exception rather than thrown.
				Unexpected.exception(ex);
			}
		}

	}

}
