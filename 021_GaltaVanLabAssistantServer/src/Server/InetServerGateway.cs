/*
 * Accepts TCP connections on one port and hands each one to a named stream server. Every
 * connection first sends an id string. A handshake thread looks up the server with that id,
 * replies 1 and queues the stream there, or replies 0 and closes the connection. Consumers block
 * in accept() until a stream is queued or the server is closed. When listening ends, the accepter
 * thread closes every registered server, so blocked consumers are woken.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

using GaltaVan.Com;
using System.IO;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Server.Server
{
	public class InetServerGateway : ServerGateway
	{
		private int port;
		private TcpListener tcpListener;
		private Accepter accepter;
		private ArrayList streamServers = new ArrayList();

		public InetServerGateway(int port)
		{
			this.port = port;
			// Listens on all local interfaces.
			this.tcpListener = new TcpListener(IPAddress.Any, port);
			this.accepter = new Accepter(this);
		}

		/// <summary>
		/// open(true) starts the listener and one accepter thread. open(false) stops the listener;
		/// the accepter's blocking accept then throws, and its loop ends.
		/// </summary>
		public void open(bool openState)
		{
			if (openState)
			{
                tcpListener.Start();

				ThreadEx accepterThread = new ThreadEx(new System.Threading.ThreadStart(accepter.run));
				accepterThread.Name = "InetServerGateway Accepter";
				accepterThread.Start();
			}
			else
			{
				try
				{
					tcpListener.Stop();
				}
				catch (SocketException)
				{
				}
			}
		}

		public int Port { get { return this.port; } }

		/// <summary>
		/// A server should be added before clients that use its id connect, or their handshake is
		/// answered with 0.
		/// </summary>
		public StreamServer addStreamServer(string id)
		{
			GatewayStreamServer res = new GatewayStreamServer(id);
			lock (streamServers)
			{
				this.streamServers.Add(res);
			}
			return res;
		}

		public class GatewayStreamServer : StreamServer
		{
			private string id;
			private bool terminating = false;
			private ArrayList pendingStreams = new ArrayList();

			internal GatewayStreamServer(string id)
			{
				this.id = id;
			}

			internal string Id { get { return id; } }

			/// <summary>
			/// The pulse wakes a thread blocked in accept().
			/// </summary>
			internal void addPendingStream(DuplexStream stream)
			{
				lock (pendingStreams)
				{
					this.pendingStreams.Add(stream);
					System.Threading.Monitor.Pulse(pendingStreams);
				}
			}

            public void open()
            {}

			/// <summary>
			/// If no stream is pending, a waiting accept() returns by throwing.
			/// </summary>
			public void close()
			{
				terminating = true;

				lock (pendingStreams)
				{
					System.Threading.Monitor.Pulse(pendingStreams);
				}
			}

			public DuplexStream accept()
			{
				lock (pendingStreams)
				{
					while ((pendingStreams.Count == 0) && (!terminating))
					{
						System.Threading.Monitor.Wait(pendingStreams);
					}

					// A stream can still be returned after close() while any remain queued. Only
					// an empty queue throws.
					if (pendingStreams.Count == 0)
					{
						throw new System.Threading.ThreadInterruptedException();
					}

					// Streams are handed out first in, first out.
					DuplexStream res = (DuplexStream) pendingStreams[0];
					pendingStreams.RemoveAt(0);
					return res;
				}
			}
		}

		private class Accepter
		{
			InetServerGateway owner;

			internal Accepter(InetServerGateway owner)
			{
				this.owner = owner;
			}

			public void run()
			{
				try
				{
					// The loop only ends through an exception, for example after open(false) stops
					// the listener.
					for (;;)
					{
						TcpClient tcpClient = owner.tcpListener.AcceptTcpClient();
						// Each connection's handshake runs on its own background thread, so a slow
						// client does not hold up accepting others.
						ThreadEx handshakeThread = new ThreadEx(new System.Threading.ThreadStart(new Handshake(owner, tcpClient).run));
						handshakeThread.IsBackground = true;
						handshakeThread.Name = "InetServerGateway Handshake";
						handshakeThread.Start();
					}
				}
				catch (Exception)
				{
				}

				// Closing every server ends accept() calls that would otherwise wait forever.
				lock (owner.streamServers)
				{
					for (int i = 0; i < owner.streamServers.Count; i++)
					{
						GatewayStreamServer s = (GatewayStreamServer)owner.streamServers[i];
						s.close();
					}
				}
			}
		}

		private class Handshake
		{
			InetServerGateway owner;
			TcpClient tcpClient;

			internal Handshake(InetServerGateway owner, TcpClient tcpClient)
			{
				this.owner = owner;
				this.tcpClient = tcpClient;
			}

			public void run()
			{
				DuplexStream clientStream = null;
				try
				{
					clientStream = new TcpClientDuplexStream(tcpClient);

					Stream clientRawStream = clientStream.getStream();
					DataReader reader = new DataReader(clientRawStream);
					// First get the id of the client
					string idString = reader.readString();

					// Check to see if there's a GatewayStreamServer with that id
					GatewayStreamServer gatewayStreamServer = null;
					// If several servers share an id, the last one in the list is used.
					lock (owner.streamServers)
					{
						for (int i = 0; i < owner.streamServers.Count; i++)
						{
							GatewayStreamServer s = (GatewayStreamServer)owner.streamServers[i];
							if (s.Id.Equals(idString))
							{
								gatewayStreamServer = s;
							}
						}
					}

					DataWriter writer = new DataWriter(clientRawStream);
					if (gatewayStreamServer != null)
					{
						// Replies 1 to accept, 0 to reject, as an Int32 written before the stream
						// is queued or closed.
						writer.writeInt32(1);
						Console.WriteLine("Stream connected: " + idString);
						gatewayStreamServer.addPendingStream(clientStream);
					}
					else
					{
						writer.writeInt32(0);
						Console.WriteLine("Unknown stream id: " + idString);
						clientStream.close();
					}
				}
				catch (Exception)
				{
					// On any failure, the stream is closed if it was built, otherwise the raw
					// TcpClient. Errors from closing are ignored.
					try
					{
						if (clientStream != null)
						{
							clientStream.close();
						}
						else
						{
							tcpClient.Close();
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}
    }
}
