/*
 * Test gateway that hands incoming TCP connections to stream servers registered by id. open(true)
 * starts the listener and an accept thread on all interfaces. For each client, the thread reads an
 * id string and replies 1 if a server with that id is registered, queueing the connection there,
 * or replies 0 and closes it. Each GatewayStreamServer is a blocking queue, and accept waits on it
 * under a Monitor. When the accept loop ends, for instance because open(false) stopped the
 * listener, every registered server is closed so its waiters wake up.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Collections;
using System.IO;
using GaltaVan.Com;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan;


namespace GaltaVan.DataSets {
	class TestServerGateway : ServerGateway {
		private int port;
		private TcpListener tcpListener;

		private Accepter accepter;
		
		private ArrayList streamServers = new ArrayList();
		
		public TestServerGateway(int port) {
			this.port = port;
			this.tcpListener = new TcpListener(IPAddress.Any, port);
			this.accepter = new Accepter(this);
		}
		
		public /* @Override */ void open (bool openState) {
			if (openState) {
				tcpListener.Start();
				ThreadEx acceptThread = new ThreadEx(new System.Threading.ThreadStart(accepter.run));
				acceptThread.Name = "TestServerGateway Accepter";
				acceptThread.Start();
			} else{
				try {
					// Stopping the listener makes the blocked AcceptTcpClient throw, which ends
					// the accept loop.
					tcpListener.Stop();
				} catch (SocketException) {
					// Accepter thread probably has bad socket
				}
			}
		}
		
		public /* @Override */ StreamServer addStreamServer(string id) {
			GatewayStreamServer streamServer = new GatewayStreamServer(id);
			lock(streamServers) {
				streamServers.Add(streamServer);
			}
			return streamServer;
		}
		
		public class GatewayStreamServer : StreamServer {
			private string id;
			private bool terminating = false;
			private ArrayList pendingStreams = new ArrayList();

			internal GatewayStreamServer(string id) {
				this.id = id;
			}

			internal string Id {
				get {
					return id;
				}
			}
			
			internal void addPendingStream(DuplexStream stream) {
				lock(pendingStreams) {
					pendingStreams.Add(stream);
					// Wakes one thread waiting in accept.
					System.Threading.Monitor.Pulse(pendingStreams);
				}
			}
			
			public /* @Override */ void open() {
				// Nothing needed here
			}
			
			public /* @Override */ void close() {
				terminating = true;
				lock(pendingStreams) {
					System.Threading.Monitor.Pulse(pendingStreams);
				}
			}
			
			public /* @Override */ DuplexStream accept() {
				lock(pendingStreams) {
					// Waits until a stream arrives or close is called; streams already queued are
					// still handed out after close.
					while (pendingStreams.Count == 0 && !terminating) {
						System.Threading.Monitor.Wait(pendingStreams);
					}
					if(pendingStreams.Count == 0)
						throw new System.Threading.ThreadInterruptedException();
					DuplexStream stream = (DuplexStream)pendingStreams[0];
					pendingStreams.RemoveAt(0);
					return stream;
				}				
			}
		}
		
		class Accepter {
			TestServerGateway owner;

			internal Accepter(TestServerGateway owner) {
				this.owner = owner;
			}
			
			public /* @Override */ void run() {
				try {
					while(true) {
						TcpClient tcpClient = owner.tcpListener.AcceptTcpClient();
						DuplexStream duplexStream = new TcpClientDuplexStream(tcpClient);
						Stream inputStream;
						string idStream;
						try {
							inputStream = duplexStream.getStream();
							DataReader reader = new DataReader(inputStream);
							idStream = reader.readString();
						} catch (Exception) {
							// A bad client is dropped; the gateway keeps accepting others.
							try {
								duplexStream.close();
							} catch (Exception) {
							}
							// A failure while reading the id drops only that client. Any other
							// exception, including one from the reply write, leaves the loop.
							continue;
						}
						
						GatewayStreamServer foundStreamServer = null;
						lock(owner.streamServers) {
							for(int i = 0; i < owner.streamServers.Count; i++) {
								GatewayStreamServer serviceStreamServer = (GatewayStreamServer)owner.streamServers[i];
								// The scan does not stop at the first hit, so if several servers
								// share an id the last one registered wins.
								if(serviceStreamServer.Id.Equals(idStream)) {
									foundStreamServer = serviceStreamServer;
								}
							}
						}
						DataWriter writer = new DataWriter(inputStream);
						if(foundStreamServer != null) {
							writer.writeInt32(1);
							Console.WriteLine("Stream connected: " + idStream);
							foundStreamServer.addPendingStream(duplexStream);
						} else {
							writer.writeInt32(0);
							Console.WriteLine("Unknown stream id: " + idStream);
							duplexStream.close();
						}
					}
				} catch (Exception) {
					// Exit loop
				}
				lock(owner.streamServers) {
					for(int i = 0; i < owner.streamServers.Count; i++) {
						GatewayStreamServer streamServer = (GatewayStreamServer)owner.streamServers[i];
						// Closing every server after the loop wakes any thread still blocked in
						// accept.
						streamServer.close();
					}					
				}
			}
		}
	}
}
