/*
 * Keeps a static registry that maps each ValueServer to a ValueServerId and each integer id back
 * to its server. startAccepterThread runs a ClientAccepter on its own thread, looping on an
 * ITaggedServerSocket's accept. BinaryServerSocket's handshake reads which local server id the
 * client targets, and acceptClient routes the socket to that registered server. The tables and the
 * accepter list share one lock on typeof(ValueClientManager). KillProcess stops the accepters one
 * by one, and each Stop waits until that accepter's run loop has removed itself from the list.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using GaltaVan.Com.Socket;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// Responsible for managing client/server communication.
	/// </summary>
	public class ValueServerManager
	{
		private static object idHost;
		/// <summary>
		/// Must be set before registerValueServer, because each new ValueServerId is built from
		/// this value.
		/// </summary>
		public static object IdHost { set { idHost = value; } }

		/// <summary>
		/// register and unregister keep these two tables in step: ValueServer to ValueServerId
		/// here, and integer id to ValueServer below.
		/// </summary>
		static Hashtable valueServerIdHashtable = new Hashtable();
		static Hashtable valueServerHashtable = new Hashtable();

		/// <summary>
		/// Each accepter adds itself in its constructor and removes itself when its run method
		/// exits.
		/// </summary>
		static ArrayList clientAccepters = new ArrayList();

		public static void KillProcess()
		{
			// Stop is called outside the lock because run's finally block takes the same lock
			// before signalling; holding it here would deadlock. The loop returns once the list is
			// empty.
			while (true)
			{
				ClientAccepter stopMe = null;

				lock (typeof(ValueClientManager))
				{
					if (clientAccepters.Count > 0)
						stopMe = (ClientAccepter) clientAccepters[0];
				}

				if (stopMe == null)
					return;

				stopMe.Stop();
			}
		}

		public interface ITaggedServerSocket
		{
			GaltaVan.DataSets.ValueServerManager.TaggedSocket accept();
			void open();
			void close();
		}

		public class TaggedSocket
		{
			int id;
			ReceiverSocket socket;
			string strSessionId;

			internal TaggedSocket(int id, ReceiverSocket socket, string strSessionId)
			{
				this.id = id;
				this.socket = socket;
				this.strSessionId = strSessionId;
			}

			public int Id { get { return id; } }
			public ReceiverSocket Socket { get { return socket; } }
			public string StrSessionId { get { return strSessionId; } }
		}

		public class BinaryServerSocket : ITaggedServerSocket
		{
			StreamServer streamServer;
			/// <summary>
			/// Copied onto every DuplexStreamSocket that Handshake creates.
			/// </summary>
			bool shouldFlush = false;
			bool requireSessionId = false;

			public BinaryServerSocket(StreamServer streamServer)
			{
				this.streamServer = streamServer;
			}

			public void open()
			{
				streamServer.open();
			}

			public void close()
			{
				streamServer.close();
			}

			public bool ShouldFlush { set { shouldFlush = value; } }

			/// <summary>
			/// Returns null when the underlying accept yields no stream. A client that fails its
			/// handshake with an IOException is skipped, so only the server's own accept failing
			/// ends the caller's loop.
			/// </summary>
			public GaltaVan.DataSets.ValueServerManager.TaggedSocket accept()
			{
				// An IOException thrown during one client's handshake discards that stream, and
				// the loop waits for the next client.
				while (true)
				{
					DuplexStream ds = streamServer.accept();
					if (ds == null)
						return null;
					try
					{
						return Handshake(ds);
					}
					catch (IOException)
					{
					}
				}
			}

			/// <summary>
			/// Handshake: reads the target server id, a nonzero flag if a session id follows, then
			/// the string. Replies 1 to accept or 0 to reject, and returns null on rejection.
			/// </summary>
			private GaltaVan.DataSets.ValueServerManager.TaggedSocket Handshake(DuplexStream ds)
			{
				Console.WriteLine("ValueServerManager.BinaryServerSocket: Accepted new client stream");

				Stream stream = ds.getStream();
				DataReader reader = new DataReader(stream);

				// Wire order: an int32 server id, then an int32 flag, then a string only if the
				// flag is nonzero.
				int idLocalServer = reader.readInt32();
				bool hasSessionId = reader.readInt32() != 0;
				string strSessionId = null;
				if (hasSessionId)
					strSessionId = reader.readString();

				DataWriter writer = new DataWriter(stream);

				TaggedSocket ts = null;
				// The client is rejected only when a session id is required but none was sent. The
				// reply is an int32, 1 or 0, and the flush below pushes it to the client.
				if (requireSessionId && !hasSessionId)
					writer.writeInt32(0);
				else
				{
					Console.WriteLine("ValueServerManager.BinaryServerSocket: idLocalServer: " + idLocalServer);
					writer.writeInt32(1);

					DuplexStreamSocket dss = new DuplexStreamSocket(ds);
					dss.ShouldFlush = shouldFlush;
					ts = new TaggedSocket(idLocalServer, dss, strSessionId);
				}
				stream.Flush();

				return ts;
			}
		}

		class ClientAccepter
		{
			ITaggedServerSocket taggedServerSocket;
			string clientName;
			EventSemaphore eventStopped = new EventSemaphore(false);

			internal ClientAccepter(ITaggedServerSocket taggedServerSocket, string clientName)
			{
				this.taggedServerSocket = taggedServerSocket;
				this.clientName = clientName;

				lock(typeof(ValueClientManager))
				{
					clientAccepters.Add(this);
				}
			}

			internal void Stop()
			{
				taggedServerSocket.close(); // kills the accept call below
				// Returns once run's finally block has called SetLasting on this event.
				eventStopped.await();
			}

			internal void run()
			{
				try
				{
					try
					{
						while (true)
						{
							GaltaVan.DataSets.ValueServerManager.TaggedSocket ts = taggedServerSocket.accept();
							// A null result ends the loop. An IOException from accept, such as
							// after Stop closes the socket, also ends it. In both cases the
							// finally block unregisters the accepter and signals Stop.
							if (ts == null)
								break;

							ValueServerManager.acceptClient(ts.Socket, ts.Id, clientName);
							ts = null;
						}
					}
					catch (IOException)
					{
					}
				}
				finally
				{
					lock(typeof(ValueClientManager))
					{
						clientAccepters.Remove(this);
					}

					eventStopped.SetLasting();
				}
			}
		}

		public static void acceptClient(ReceiverSocket receiver, int idLocalServer, string clientName)
		{
			ValueServer localServer;
			// Only the lookup is locked; the call into the server runs outside the lock. For an
			// unknown id, the method logs and returns without touching the receiver.
			lock (typeof(ValueClientManager))
				localServer = (ValueServer) valueServerHashtable[idLocalServer];

			if (localServer == null)
			{
				Console.WriteLine("ValueServerManager: No local server registered for idLocalServer: " + idLocalServer);
				return;
			}

			localServer.acceptClient(receiver, clientName);
		}

		public static void startAccepterThread(ITaggedServerSocket taggedServerSocket)
		{
			// Passes a null client name through to each accepted client.
			startAccepterThread(taggedServerSocket, null);
		}

		public static void startAccepterThread(ITaggedServerSocket taggedServerSocket, string clientName)
		{
			ClientAccepter clientAccepter = new ClientAccepter(taggedServerSocket, clientName);

			// The constructor has already added the accepter to clientAccepters, so KillProcess
			// can find it even before this thread starts.
			ThreadEx t = new ThreadEx(new ThreadStart(clientAccepter.run));
			t.Name = "ValueServerManager ClientAccepter";
			t.Start();
		}

		internal static void registerValueServer(ValueServer valueServer)
		{
			ValueServerId valueServerId;
			lock (typeof(ValueClientManager))
			{
				// Hashtable.Add throws ArgumentException if this server, or the generated id, is
				// already present.
				valueServerId = new ValueServerId(idHost);
				valueServerIdHashtable.Add(valueServer, valueServerId);
				valueServerHashtable.Add(valueServerId.Id, valueServer);
			}
		}

		internal static void unregisterValueServer(ValueServer valueServer)
		{
			ValueServerId valueServerId;
			lock (typeof(ValueClientManager))
			{
				// The server must be registered: otherwise getId returns null and reading .Id
				// throws.
				valueServerId = getId(valueServer);
				valueServerHashtable.Remove(valueServerId.Id);
				valueServerIdHashtable.Remove(valueServer);
			}
		}

		internal static ValueServerId getId(ValueServer valueServer)
		{
			ValueServerId valueServerId;
			// Monitor locks are reentrant, so unregisterValueServer can call this method while it
			// already holds the lock.
			lock (typeof(ValueClientManager))
			{
				valueServerId = (ValueServerId) valueServerIdHashtable[valueServer];
			}
			return valueServerId;
		}

		public static FullValueID GetFullValueID(Value value)
		{
			// Combines the owning server's registry id with that server's id for the value. The
			// server part is null if the server was never registered.
			ValueServer valueServer = value.ValueServer;

			ValueServerId valueServerId = getId(valueServer);
			ValueID valueId = valueServer.getValueID(value);

			return new FullValueID(valueServerId, valueId);
		}
	}
}
