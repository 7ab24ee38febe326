/*
 * Holds a server-side registry of values by integer id and serves them to connected clients. Three
 * tables work together: id to value, value to id, and id to a ChannelServer whose value is not yet
 * instantiated. Looking up a pending id instantiates it on demand. Each client, including a local
 * one created in the constructor over an in-process thread link, gets a multiplexer. Sub-socket 2
 * of that multiplexer goes to the write-token manager, and sub-socket 3 goes to a sideband sender
 * that answers id, channel and read-only queries. The clients list and all three tables are
 * guarded by lock(this).
 */
using System;
using GaltaVan.Util;
using System.IO;
using GaltaVan.Com.Socket;
using GaltaVan.Com;
using GaltaVan.DataSets.Lock;

namespace GaltaVan.DataSets
{
	/// <summary> Handles a set of datasets on a server and talks to a set of clients about it.
	/// </summary>
	public class ValueServer
	{
		
		// ***************************************************************************
		//  Class variables
		// ***************************************************************************
		
        public const bool useValueServer = true;


		// ***************************************************************************
		//  Instance variables
		// ***************************************************************************
		
        private System.Collections.Hashtable valueHashtable = new System.Collections.Hashtable();

        /// <summary>
        /// Maps an id to the ChannelServer that can instantiate its value. The entry is removed
        /// when registerValue(Value, int) registers that id.
        /// </summary>
        private System.Collections.Hashtable pendingValueHashtable = new System.Collections.Hashtable();

        /// <summary>
        /// Reverse lookup from a value to its ValueID, kept in step with valueHashtable by
        /// registerValue.
        /// </summary>
        private System.Collections.Hashtable reverseHashtable = new System.Collections.Hashtable();

        /// <summary>
        /// Next id to hand out; the first value gets 1. It is incremented under lock(this) both by
        /// registerValue and by the sideband id request, so ids from the two paths never repeat.
        /// </summary>
        private int idCounter = 1;

        private ServerWriteTokenManager serverTokenManager = new ServerWriteTokenManager();

        /// <summary>
        /// Holds one Client record per accepted connection. Records are added in acceptClient and
        /// removed in senderFailed or close.
        /// </summary>
        private System.Collections.ArrayList clients = new System.Collections.ArrayList();

        /// <summary>
        /// Sent to each client as a flag byte in the sideband reply to command 4.
        /// </summary>
        private bool areClientsReadonly = false;

        private ValueClient localValueClient;

        private static ExtractBufferPool extractBufferPool = new ExtractBufferPool();
        private static BuildBufferPool buildBufferPool = new BuildBufferPool();

        private ThreadLinkSocket localThreadLinkSocket;

        private bool isInUploadCriticalSection = false;

		// ***************************************************************************
		//  Constructors
		// ***************************************************************************

        public ValueServer(bool readonlyClients)
		{
			// Stored before attachLocalClient, because the local client's sideband replies read
			// it.
			areClientsReadonly = readonlyClients;
			attachLocalClient();
		}
		
		/// <summary>
		/// Creates both ends of a thread link. One end is accepted as a local client of this
		/// server; the other feeds a new ValueClient. The server then registers itself with
		/// ValueServerManager. An IOException is reported and the constructor still returns.
		/// </summary>
		private void  attachLocalClient()
		{
			try
			{
				// Create a local threadlink for local write requests.
				BottomFemaleSocket threadLink = new BottomFemaleSocket("Local Client");
				threadLink.UseDedicatedThreads = true;
				ReceiverSocket clientRequestReceiver = threadLink.getSocket(true);
				ReceiverSocket serverTokenReceiver = threadLink.getSocket(false);
				
				// The server end is accepted before the ValueClient starts listening on the other
				// end.
				acceptClient(serverTokenReceiver, true, "Local client");
				
				// New start new valueclient that listens to the above
				ValueClient valueClient = new ValueClient(clientRequestReceiver, this);
				valueClient.Name = "Local ValueClient";
				valueClient.start();
				localValueClient = valueClient;

                ValueServerManager.registerValueServer(this);
			}
			catch (System.IO.IOException e)
			{
				GaltaVan.Util.Unexpected.exception(e);
			}
		}
		
		/// <summary>
		/// Under the lock, unregisters the server and stops the local client. It then closes every
		/// client's sender and multiplexer, walking the list from last to first, and finally stops
		/// the token manager.
		/// </summary>
		public void  close()
		{
            lock (this)
            {
                ValueServerManager.unregisterValueServer(this);

                localValueClient.stop();

                int size = clients.Count;
                while (--size >= 0)
                {
                    ValueServer.Client client = (ValueServer.Client)clients[size];
                    client.sender.senderOpen(false);
                    client.multiplexer.open(false);

                    // The list may shrink during the two close calls above, so the entry is
                    // removed only if the index is still within range.
                    if (clients.Count > size)
                        clients.RemoveAt(size);
                }

                serverTokenManager.stop();
            }
        }


        /// <summary>
        /// Passes this server to the value under a read lock, with "&lt;Root&gt;" as the name
        /// argument.
        /// </summary>
        public void  infectTree(Value value)
		{
			using (value.Lock(LockType.READ))
			{
				value.setValueServer(this, false, "<Root>");
			}
		}

        /// <summary>
        /// Builds the per-client plumbing in a fixed order: multiplexer, opened sideband responder,
        /// sub-socket 2 for the token manager, sub-socket 3 for the sideband sender, a fresh client
        /// id, and the opened sender. The multiplexer is opened only after all of these are
        /// attached, and the Client record is then added under the lock.
        /// </summary>
        private void acceptClient(ReceiverSocket receiver, bool isLocal, string clientName)
        {
            MultiplexerSocket multiplexer = new MultiplexerSocket(receiver);

            ManagedMultiplexerSocket.SidebandResponder sidebandResponder = new ManagedMultiplexerSocket.SidebandResponder(multiplexer);
            sidebandResponder.senderOpen(true);
            ReceiverSocket serverTokenSocket = multiplexer.openSocket(2);

            serverTokenManager.acceptClient(serverTokenSocket, clientName);
            ReceiverSocket valueSocket = multiplexer.openSocket(3);

            // The id is passed to every channel child this client creates.
            int idClient = ChannelServer.allocateClientId();

            ClientSidebandSender clientSidebandSender = new ClientSidebandSender(this, multiplexer, isLocal, idClient, valueSocket);
            clientSidebandSender.Name = clientName;
            clientSidebandSender.senderOpen(true);

            multiplexer.open(true);

            Client client = new Client();
            client.multiplexer = multiplexer;
            client.sender = clientSidebandSender;

            lock (this) clients.Add(client);
        }
		
        /// <summary>
        /// Connections accepted from outside are always marked non-local.
        /// </summary>
        public void acceptClient(ReceiverSocket receiver, string clientName)
        {
            acceptClient(receiver, false, clientName);
        }

		
		internal void  enterUploadCriticalSection()
		{
			isInUploadCriticalSection = true;
		}
		
		internal void  leaveUploadCriticalSection()
		{
			isInUploadCriticalSection = false;
		}
		
		// ***************************************************************************
		//  Value registration methods
		// ***************************************************************************
		
		/// <summary>
		/// The id of the value is forced to match the specified id. This should not be used
		/// except when a client has been forced to assign id's or while resolving pending values.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="id"></param>
		internal void  registerValue(Value value, int id)
		{
            // Hashtable.Add throws ArgumentException if the id or the value is already registered,
            // so each id and each value may be registered only once.
            lock (this)
            {
                valueHashtable.Add(id, value);
                pendingValueHashtable.Remove(id);
                ValueID valueID = new ValueID(id);
                reverseHashtable.Add(value, valueID);
            }
		}
		/// <summary>
		/// The Value will automatically be assigned an id. Do not call both this method and
		/// registerValue(Value, int). If the client assigns value id's then all id assignments
		/// must take place through the client.
		/// </summary>
		/// <param name="value"></param>
		internal void  registerValue(Value value)
		{
			// Returns early for a value that already has an id. For example, with the counter at
			// 5, a new value gets id 5 and the counter becomes 6.
			if (getValueID(value, true) != null)
				return ;
			
            lock (this)
            {
                int idValue = idCounter++;
                registerValue(value, idValue);
            }
		}

        internal void registerPendingValue(ChannelServer channelServer, ValueID id)
        {
            lock (this)
            {
                // Hashtable.Add throws if the id is already pending.
                pendingValueHashtable.Add(id.Id, channelServer);
            }
        }
		
		/// <summary> Returns the value that is assigned the specified value id.
		/// Marked private since it is only used internally.
		/// </summary>
		private Value JustGetValue(int id)
		{
            // Checks the registered table first, then the pending table, both under the lock.
            // Pending instantiation runs outside the lock; the ChannelServer is expected to
            // register the value itself, and the two console lines report when it did not. Returns
            // null for an unknown id.
            ChannelServer channelServer;
            lock (this)
            {
                Value value = (Value)valueHashtable[id];
                if (value != null)
                {
                    return value;
                }

                channelServer = (ChannelServer)pendingValueHashtable[id];
            }

            if (channelServer != null)
            {
                Value pendingValue = channelServer.instanciateUploadedValue();
                // The channelServer has now added the value to the REverse and forward hashtables.
                lock (this)
                {
                    if (valueHashtable[id] == null)
                        Console.WriteLine("Still null?");
                    if (pendingValueHashtable[id] != null)
                        Console.WriteLine("Still pending?");
                }
                return pendingValue;
            }

            return null;
		}
		
		private Value GetValue(int id)
		{
			Value value = JustGetValue(id);
			return value;
		}
		
		internal Value getValue(ValueID valueID)
		{
			return GetValue(valueID.Id);
		}
		private ValueID getValueID(Value value, bool weak)
		{
            lock (this)
            {
                ValueID valueID = (ValueID)reverseHashtable[value];
                return valueID;
            }
		}
		
		/// <summary> Returns the value id of the specified dataset.
		/// </summary>
		public ValueID getValueID(Value value)
		{
			return getValueID(value, false);
		}

		// ***************************************************************************
		//  Misc methods
		// ***************************************************************************

        internal ServerWriteTokenManager getServerWriteTokenManager()
        {
            return serverTokenManager;
        }
		
		// ***************************************************************************
		//  Private classes
		// ***************************************************************************
		internal ValueClient LocalValueClient
		{
			get
			{
				return localValueClient;
			}
		}
		
		/// <summary> Handles a single client on the server side.
		/// Used to keep track of when the client exits.
		/// </summary>
		private class ClientSidebandSender:ChainedSenderSocket
		{
			internal string Name
			{
				get
				{
					return clientName;
				}
				
				set
				{
					clientName = value;
				}
				
			}
			private ValueServer owner;
			private MultiplexerSocket multiplexer;
			private bool isLocal;
			private int idClient;
			private string clientName;
			
			internal ClientSidebandSender(ValueServer owner, MultiplexerSocket multiplexer, bool isLocal, int idClient, ReceiverSocket receiver):base(receiver)
			{
				this.owner = owner;
				this.multiplexer = multiplexer;
				this.isLocal = isLocal;
				this.idClient = idClient;
			}
			
			
			/// <summary>
			/// Dispatches on the packet's first byte. The pooled extract buffer is always disposed
			/// in finally. Unknown commands are ignored, and a packet too short for its fields is
			/// reported as an EndOfStreamException.
			/// </summary>
			public override void  receiveBackwardPacket(Packet packet, int hFrom)
			{
				ExtractBuffer ex = ExtractBufferPool.StaticGetExtractBuffer();
				ex.setInput(packet);
				try
				{
					int cmd = ex.readByte();
					
					switch (cmd)
					{
						
						// Replies with byte 5 followed by a 1 or 0 byte taken from
						// areClientsReadonly.
						case 4:
							using (BuildBuffer buf = ValueServer.buildBufferPool.getBuildBufferSynchronized())
							{
								buf.appendByte(5);
								buf.appendByte(owner.areClientsReadonly ? 0x0001 : 0x0000);
								relayForwardPacket(buf.toPacket(), 0);
							}
							break;
						
						case 1:
							// Reads a value id, a channel id and a first-time flag. On the first
							// time, a new ChannelServer is built for the id; otherwise the value
							// is looked up (instantiating it if pending) and its existing
							// ChannelServer gets the child.
							int idValue = ex.readInt32();
							int idChannel = ex.readInt32();
							bool firstTime = ex.readBoolean();
							if (firstTime)
							{
								ChannelServer ch1 = new ChannelServer(new ValueID(idValue), owner);
								ch1.createChild(idChannel, this.multiplexer, isLocal, idClient, clientName);
							}
							else
							{
								Value value;
								value = owner.GetValue(idValue);
								if (value == null)
								{
									System.Console.WriteLine("Unknown value");
									break;
								}
								
								ChannelServer ch = value.getChannelServer(owner);
								ch.createChild(idChannel, this.multiplexer, isLocal, idClient, clientName);
							}
							break;
						
						case 2:
							// Allocates a fresh id from the shared counter. It replies with byte
							// 3, the request int echoed back, and the new id.
							int reqcmd = ex.readInt32();
							
							int idValue2;
							lock (owner)
							{
								idValue2 = owner.idCounter++;
							}
							using (BuildBuffer buf = ValueServer.buildBufferPool.getBuildBufferSynchronized())
							{
								buf.appendByte(3);
								buf.appendInt32(reqcmd);
								buf.appendInt32(idValue2); // id
								
								relayForwardPacket(buf.toPacket(), 0);
							}
							break;
						}
				}
				catch (System.IO.EndOfStreamException e)
				{
					GaltaVan.Util.Unexpected.exception(e);
				}
				finally
				{
					ex.Dispose();
				}
			}
			
			/// <summary>
			/// Removes, under the owner lock, every Client whose sender is this instance. It walks
			/// backward so RemoveAt does not skip entries. The multiplexer of the removed record is
			/// closed after the lock is released.
			/// </summary>
			public override void  senderFailed()
			{
				Client failedClient = null;
				lock (owner)
				{
					int size = owner.clients.Count;
					while (--size >= 0)
					{
						Client client = (Client)owner.clients[size];
						if (client.sender == this)
						{
							failedClient = client;
							owner.clients.RemoveAt(size);
						}
					}
				}
				if (failedClient != null)
					failedClient.multiplexer.open(false);
			}
		}
		
		/// <summary>
		/// Pairs a client's multiplexer with its sideband sender, so close and senderFailed can
		/// shut down both.
		/// </summary>
		private class Client
		{
            internal MultiplexerSocket multiplexer;
            internal ClientSidebandSender sender;
		} // Client
	}
}
