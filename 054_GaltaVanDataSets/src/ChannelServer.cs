/*
 * Keeps, for one value held by a ValueServer, the connections to every client of that value and
 * relays commands between them. There is at most one local connection and any number of remote
 * ones. Each ServerChannel opens a socket on a multiplexer and wraps it in a Sender, whose
 * receiveBackwardPacket reads one command byte per packet. Block, upload and unblock commands from
 * one client are forwarded to every other channel inside the value server's upload critical
 * section. Each upload gets a per-channel transaction handle, and confirmations raise a receive
 * counter that waiters and outstanding-confirm records are checked against. The client list and
 * its snapshot array are guarded by the lock on the clients list.
 */
using System;
using System.IO;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets.Lock;
using GaltaVan.Util;
namespace GaltaVan.DataSets
{	
	public class ChannelServer:ChannelCommon
	{
		// type used in monitoredOutstandingConfirms array
		class OutstandingConfirms
		{
			/// <summary>
			/// One entry per remote target channel, each holding the handle that target allocated
			/// for this upload.
			/// </summary>
			internal OutstandingConfirmation[] outstandingConfirmArray;
			/// <summary>
			/// Uploader's own handle, echoed back with byte 33 once every entry is confirmed.
			/// </summary>
			internal int handleEntireTransaction;
			/// <summary>
			/// Set under a lock on this record, so byte 33 is sent at most once even if two threads
			/// poll the record at the same time.
			/// </summary>
			internal bool hasReponded = false;
		}

		// struct-type used in OutstandingConfirms[]
		struct OutstandingConfirmation
		{
			internal ServerChannel serverChannel;
			internal int handle;
		}

		/// <summary>
		/// One client connection of the owning ChannelServer: allocates transaction handles for
		/// what it sends, tracks which of them the client has confirmed, and owns the Sender that
		/// receives that client's commands.
		/// </summary>
		private class ServerChannel:Lock.Handle
		{
			/// <summary>
			/// Once set, transmitBlock, uploadChange and transmitUnblock send nothing, and
			/// IsCommandConfirmed reports every handle as confirmed, so nobody waits on a dead
			/// channel.
			/// </summary>
			bool isClosed = false;
			/// <summary>
			/// Blocks issued by this client and not yet released; unblockOnClose releases exactly
			/// this many on the other channels.
			/// </summary>
			int privateBlockCount;
			/// <summary>
			/// Array copy of monitoredOutstandingConfirms, reset to null on every add or remove so
			/// the next poll rebuilds it.
			/// </summary>
			OutstandingConfirms[] cachedMonitoredOutArray = null;
			/// <summary>
			/// Receives packets coming back from the client on this channel's socket and dispatches
			/// them by their first byte.
			/// </summary>
			class Sender:ChainedSenderSocket
			{
				/// <summary>
				/// Hides the base class member of the same name so the handlers can reach the
				/// ServerChannel and, through it, the ChannelServer.
				/// </summary>
				new internal ServerChannel owner;
				int dbgIdSocket;
				internal int DbgIdSocket
				{
					set
					{
						dbgIdSocket = value;
					}
					
					get
					{
						return dbgIdSocket;
					}
					
				}
				internal Sender(ServerChannel owner, ReceiverSocket receiver):base(receiver)
				{
					this.owner = owner;
				}
				bool isGreeted;
				/// <summary>
				/// Reused for every packet; setInput points it at the new packet before anything is
				/// read.
				/// </summary>
				ExtractBuffer extractBuffer = new ExtractBuffer();
				
				/// <summary>
				/// These three are static, so they are shared by every Sender in the process, not
				/// kept per channel; case 22 counts a download when no block and unblock pair was
				/// seen since the previous one.
				/// </summary>
				static int consecutiveDownloads = 0;
				static bool hasHadBlock;
				static bool hasHadUnBlock;
				/// <summary>
				/// Unknown command bytes are ignored. A packet too short for its fields raises
				/// EndOfStreamException, which is reported and the rest of the packet dropped;
				/// other exceptions propagate to the caller.
				/// </summary>
				public override void  receiveBackwardPacket(Packet packet, int hFrom)
				{
					extractBuffer.setInput(packet);
					try
					{
						int cmd = extractBuffer.readByte();
						switch (cmd)
						{
							
							case 9: 
								// Replies with byte 10 and the current block count across all
								// channels, so a newly greeted client learns whether the value is
								// blocked.
								isGreeted = true;
								{
									using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
										buildBuffer.appendByte(10);
										buildBuffer.appendInt32(owner.owner.blockCount);
										base.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
									}
								}
								break;
							
							case 22: 
								if (!hasHadBlock || !hasHadUnBlock) {
									consecutiveDownloads += 1;
								}
								hasHadBlock = false;
								hasHadUnBlock = false;
		
								// Waits until the local client has confirmed every handle
								// allocated so far, so the snapshot written below includes changes
								// already sent to it.
								owner.owner.localClient.WaitTillTransactionsConfirmed();
								Value value = owner.owner.value;
								ValueClient vc = owner.owner.getValueServer().LocalValueClient;
								System.Threading.Thread thr = vc.ReceiverThread;
								BinaryDatasetOutputStream dataOut = new BinaryDatasetOutputStream(owner.owner.valueServer);
								WriteContext wc = new ChannelWriteContext(owner.owner.valueServer, owner.idClient);
								// The local value client's receiver thread is pushed as friendly
								// lock owner only for the duration of the write and popped right
								// after.
								Value.PushFriendlyLockOwner(thr);
								value.InternalInitializedAndWrite(dataOut, wc, "value", null);
								Value.PopFriendlyLockOwner();
								
								Packet packetOut = dataOut.ToPacket();
								using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
									buildBuffer.appendByte(23);
									// The length prefix lets the client read exactly the
									// serialized bytes that follow.
									buildBuffer.appendInt32(packetOut.Length);
									buildBuffer.appendPacket(packetOut);
									base.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
								}
								break;
							
							case 28: 
								// The client id and server-channel id pair identifies one remote
								// channel; if no channel matches, the packet is dropped silently.
								int idClient = extractBuffer.readInt32();
								int idChannelServer = extractBuffer.readInt32();
								// need to track down the right outgoing file-channel to the client-server
								ServerChannel targetChannel = null;
								lock (owner.owner.clients) 
								{
									
									for (int i = 0; i < owner.owner.clients.Count; i++) 
									{
										ServerChannel sc = (ServerChannel) owner.owner.clients[i];
										if (sc.idClient == idClient && sc.idServerChannel == idChannelServer) 
										{
											targetChannel = sc;
											break;
										}
									}
								}
								if (targetChannel != null) 
								{
									// Forwarding happens outside the clients lock, so a slow send
									// does not hold up adding or removing channels.
									targetChannel.transmitDownloadedValue(extractBuffer);
								}
								break;
							
							case 1: 
								hasHadBlock = true;
								owner.owner.valueServer.enterUploadCriticalSection();
								try 
								{
									ServerChannel[] serverChannels = owner.owner.ServerChannels;
									// Both counters are raised before the block reaches the
									// others, inside the critical section, so a concurrent
									// greeting cannot see a lower count than the blocks already
									// sent.
									owner.owner.blockCount++;
									owner.privateBlockCount++;
									for (int i = 0; i < serverChannels.Length; i++) 
									{
										ServerChannel serverChannel2 = serverChannels[i];
										if (serverChannel2 != owner) 
										{
											serverChannel2.transmitBlock();
										}
									}
								}
								finally 
								{
									owner.owner.valueServer.leaveUploadCriticalSection();
								}
								break;
							
							case 3: 
								// The three flags and the uploader's handle come first; the rest
								// of the packet is the change forwarded to each other channel.
								bool recursive = extractBuffer.readBoolean();
								bool mustConfirm = extractBuffer.readBoolean();
								bool hasAttr = extractBuffer.readBoolean();
								int handleEntireTransaction = extractBuffer.readInt32();
								owner.owner.valueServer.enterUploadCriticalSection();
								try 
								{
									ServerChannel[] serverChannelsArray = owner.owner.ServerChannels;
									// Sized for all channels including the uploader, so it cannot
									// overflow; it is trimmed below. It stays null when not
									// recursive, and nothing is stored in it then.
									OutstandingConfirmation[] outstandingConfirmArray = recursive ? new OutstandingConfirmation[serverChannelsArray.Length] : null;
									int nOutstandingConfirmArray = 0;
									for (int i = 0; i < serverChannelsArray.Length; i++) 
									{
										ServerChannel serverChannel = serverChannelsArray[i];
										if (serverChannel != owner) 
										{
											int handle = serverChannel.uploadChange(extractBuffer, recursive);
											// The local client is waited on synchronously; remote
											// targets are only recorded, and only for recursive
											// uploads.
											if (owner.isClientLocal(serverChannel)) 
											{
												serverChannel.waitForCommandConfirm(handle);
											}
											else if (recursive) 
											{
												OutstandingConfirmation outstandingConfirmation = new OutstandingConfirmation();
												outstandingConfirmation.handle = handle;
												outstandingConfirmation.serverChannel = serverChannel;
												outstandingConfirmArray[nOutstandingConfirmArray++] = outstandingConfirmation;
											}
										}
									}
									// Example: uploader A, local L and remote R, recursive with
									// mustConfirm and hasAttr: L is waited on, R is recorded, and
									// A gets byte 33 only after R confirms. Non-recursive, or
									// recursive with mustConfirm false, sends byte 33 right away
									// if hasAttr is set.
									if (nOutstandingConfirmArray > 0 && mustConfirm == true && hasAttr == true) {
										OutstandingConfirmation[] realOutstandingconfirmArray = new OutstandingConfirmation[nOutstandingConfirmArray];
										System.Array.Copy(outstandingConfirmArray, 0, realOutstandingconfirmArray, 0, nOutstandingConfirmArray);
										owner.AddOutstandingConfirms(realOutstandingconfirmArray, handleEntireTransaction);
									}
									else if (hasAttr)
									{
										owner.TransmitConfirmTransaction(33, handleEntireTransaction);
									}
								}
								finally 
								{
									owner.owner.valueServer.leaveUploadCriticalSection();
								}
								break;
							
							case 4: 
								hasHadUnBlock = true;
								owner.owner.valueServer.enterUploadCriticalSection();
								try 
								{
									// Unblocks are sent before the counters drop, mirroring case
									// 1.
									foreach (ServerChannel serverChannel in owner.owner.ServerChannels) 
									{
										if (serverChannel != owner) 
										{
											serverChannel.transmitUnblock();
										}
									}
									owner.owner.blockCount--;
									owner.privateBlockCount--;
								}
								finally 
								{
									owner.owner.valueServer.leaveUploadCriticalSection();
								}
								break;
							
							// Cases 18, 34 and 32 all raise this channel's confirmed handle; 34
							// also logs it.
							case 18: 
								int handleCS = extractBuffer.readInt32();
								owner.TransactionConfirmed(handleCS);
								break;
							
							case 34: 
								int handleEE = extractBuffer.readInt32();
								System.Console.WriteLine("Recursive upload confirmed. handle: " + handleEE);
								owner.TransactionConfirmed(handleEE);
								break;
							
							case 32: 
								int handleTrans = extractBuffer.readInt32();
								owner.TransactionConfirmed(handleTrans);
								break;
							
							case 20: 
								System.Console.WriteLine("CMD_CLOSE, idSocket = " + dbgIdSocket);
								// The channel is marked closed before the reply; the reply byte 21
								// goes straight through the base class, so it is still sent. close
								// then removes the channel again, which has no effect the second
								// time.
								owner.isClosed = true;
								owner.owner.removeChild(owner);
			
								using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
									buildBuffer.appendByte(21);
									base.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
								}
								owner.close();
			
								break;
							
							case 29: 
								int l = extractBuffer.readInt32();
								// The length is checked against the whole packet length before it
								// is used for allocation.
								if (l < 0 || l > packet.Length)
								{
									throw new System.IO.EndOfStreamException("Streamed value length " + l + " exceeds packet length " + packet.Length);
								}
								byte[] data = extractBuffer.readByteArray(l);
								// Kept on the ChannelServer until instanciateUploadedValue
								// consumes it.
								owner.owner.uploadedStreamedValueData = data;
								break;
							
							case 30: 
								Value v = owner.owner.valueServer.getValue(owner.owner.idValue);
								if (v == null)
									Console.WriteLine("value == null ?!");
	                            break;
	                        }
					}
					catch (System.IO.EndOfStreamException ex)
					{
						GaltaVan.Util.Unexpected.exception(ex);
					}
				}
                /// <summary>
                /// Called when sending to this client fails: its blocks are released and it is
                /// removed. Marking it closed makes IsCommandConfirmed treat its handles as
                /// confirmed, so the repoll lets transactions waiting on it finish.
                /// </summary>
                public override void senderFailed()
				{
					owner.unblockOnClose();
					owner.owner.removeChild(owner);
					owner.isClosed = true;
					owner.owner.PollAllOutstandingConfirms();
				}
			}
			// used to allocate transaction handles and receive handles 
			private int transactionHandleCounter;
			/// <summary>
			/// Highest handle the client has confirmed, guarded by transactionWaitObject.
			/// </summary>
			private int receiveHandleCounter;
			/// <summary>
			/// Process-wide counter, incremented under lock(typeof(ServerChannel)), giving each
			/// channel a distinct idServerChannel.
			/// </summary>
			private static int serverChannelCounter;
			
			/// <summary>
			/// Monitor that waitForCommandConfirm waits on and that TransactionConfirmed pulses.
			/// </summary>
			private object transactionWaitObject = new object();
			private ChannelServer owner;
			private MultiplexerSocket multiplexer;
			private bool isLocal;
			private int idClient;
			
			private int idServerChannel;
			private Sender sender;
			
			private string nameOfClient;
			
			/// <summary>
			/// This channel's recursive uploads that still await confirmations from other channels.
			/// </summary>
			private System.Collections.ArrayList monitoredOutstandingConfirms = new System.Collections.ArrayList();
			
			/// <summary>
			/// Sends one unblock to each other channel for every block this client still holds.
			/// Example: two held blocks and two other channels make four unblocks, and blockCount
			/// drops by two.
			/// </summary>
			private void  unblockOnClose()
			{
				ServerChannel[] serverChannels = owner.ServerChannels;
				while (privateBlockCount > 0)
				{
					for (int i = 0; i < serverChannels.Length; i++)
					{
						ServerChannel serverChannel = serverChannels[i];
						if (serverChannel != this)
						{
							serverChannel.transmitUnblock();
						}
					}
					privateBlockCount--;
					owner.blockCount--;
				}
			}
			
			private void  close()
			{
				// Blocks are released before removal; the sender is then shut, and the repoll lets
				// other channels' transactions that targeted this one complete.
				unblockOnClose();
				owner.removeChild(this);
				sender.senderOpen(false);
				owner.PollAllOutstandingConfirms();
			}
			
			private int allocateTransactionHandle()
			{
				lock (this) 
				{
					int handle = ++transactionHandleCounter;
					int retHandle = handle;
					return retHandle;
				}
			}
			
			//  return a confirm, per transaction...
			private void  TransactionConfirmed(int handle)
			{
				lock (transactionWaitObject) 
				{
					int diff = handle - receiveHandleCounter;
					if (diff > 0)
					{
						receiveHandleCounter = handle;
					}
					System.Threading.Monitor.PulseAll(transactionWaitObject);
				}
				// Outstanding-confirm records are polled outside the lock, across every channel,
				// because any of them may have been waiting on this one.
				owner.PollAllOutstandingConfirms();
			}
			
			/// <summary>
			/// Returns true if the handle is at or below the confirmed counter, or if the
			/// multiplexer failed or the channel is closed. Locking again here is allowed because
			/// C# monitors are reentrant.
			/// </summary>
			private bool IsCommandConfirmed(int handle) 
			{
				lock(transactionWaitObject) 
				{
					int diff = receiveHandleCounter - handle;
					if (diff >= 0)
					{
						// confirmed
						return true;
					}
					if (multiplexer.Failed || isClosed) 
					{
						return true;
					}
				}
				return false;
			}
			
			// the commands sent so far should be confirmed by the client. when they are, this method returns
			private void  waitForCommandConfirm(int handle)
			{
				try 
				{
					while (true) 
					{
						lock(transactionWaitObject) 
						{
							if (IsCommandConfirmed(handle))
							{
								break;
							}
							System.Threading.Monitor.Wait(transactionWaitObject, System.TimeSpan.FromMilliseconds(500));
						}
					}
				}
				catch (System.Exception)
				{
				}
			}
			
			// wait for all transactions sent so far to be confirmed by the client
			private void  WaitTillTransactionsConfirmed()
			{
				int maxHandleToConfirm;
				lock (this) 
				{
					maxHandleToConfirm = transactionHandleCounter;
				}

				waitForCommandConfirm(maxHandleToConfirm);
			}
			
			/// <summary>
			/// Allocates a handle for the block and sends byte 11 with it. Failures are reported
			/// rather than thrown, so the caller's loop over channels goes on.
			/// </summary>
			private void  transmitBlock()
			{
				if (isClosed)
					return;
				
				try 
				{
					int transactionHandle = allocateTransactionHandle();
					using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
						buildBuffer.appendByte(11);
						buildBuffer.appendInt32(transactionHandle);
						sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
					}
				}
				catch (System.Exception ex)
				{
					GaltaVan.Util.Unexpected.exception(ex);
				}
			}
			
			/// <summary>
			/// The handle is allocated before the closed check, so the caller always gets one; on a
			/// closed channel it counts as confirmed anyway. Byte 14 marks a recursive upload and
			/// 13 a plain one, followed by the handle and the packet taken from extractBuffer.
			/// </summary>
			private int uploadChange(ExtractBuffer extractBuffer, bool recursive)
			{
				int transactionHandle = allocateTransactionHandle();
				if (isClosed)
					return transactionHandle;
				try 
				{
						using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
							buildBuffer.appendByte((recursive ? 14 : 13));
							buildBuffer.appendInt32(transactionHandle);
							using (Packet packet = extractBuffer.toPacket()) {
								buildBuffer.appendPacket(packet);
							}
							sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
						}	
				}
				catch (System.Exception ex)
				{
					GaltaVan.Util.Unexpected.exception(ex);
				}
				
				return transactionHandle;
			}
			
			/// <summary>
			/// Byte 15 carries no handle, so an unblock is never waited on.
			/// </summary>
			private void  transmitUnblock()
			{
				if (isClosed)
					return;
				try 
				{
					using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
						buildBuffer.appendByte(15);
						sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
					}
				}
				catch (System.Exception ex)
				{
					GaltaVan.Util.Unexpected.exception(ex);
				}
			}
			
			/// <summary>
			/// Sends byte 26 followed by the client id and server-channel id.
			/// </summary>
			private void  transmitLocalClientDownloadNonrecursive(int idClient, int idChannelServer)
			{
				try 
				{
					using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
						buildBuffer.appendByte(26);
						buildBuffer.appendInt32(idClient);
						buildBuffer.appendInt32(idChannelServer);
						sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
					}
				}
				catch (System.Exception ex)
				{
					GaltaVan.Util.Unexpected.exception(ex);
				}
			}
			
			/// <summary>
			/// Unlike case 22, no length is prefixed; the forwarded packet is appended as received.
			/// </summary>
			private void transmitDownloadedValue(ExtractBuffer extractBuffer)
			{
				try 
				{
					using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
						buildBuffer.appendByte(23);
						buildBuffer.appendPacket(extractBuffer.toPacket());
						sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
					}
				}
				catch (System.Exception ex)
				{
					GaltaVan.Util.Unexpected.exception(ex);
				}
			}
			
			/// <summary>
			/// Byte 19 alone, with no handle.
			/// </summary>
			private void  transmitPing()
			{
				try 
				{
					using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
						buildBuffer.appendByte(19);
						sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
					}
				}
				catch (System.Exception ex)
				{
					GaltaVan.Util.Unexpected.exception(ex);
				}
			}
			
			/// <summary>
			/// The lock is needed because removeChild and createChild replace localClient under the
			/// clients lock.
			/// </summary>
			private bool isClientLocal(ServerChannel serverChannel)
			{
				lock (owner.clients) 
				{
					return serverChannel == owner.localClient;
				}
			}
			
			/// <summary>
			/// Neither checks isClosed nor catches exceptions, so send failures reach the caller.
			/// </summary>
			private void  TransmitConfirmTransaction(int commandConfirm, int handleTransaction)
			{
				using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized()) {
					buildBuffer.appendByte(commandConfirm);
					buildBuffer.appendInt32(handleTransaction);
					sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
				}
			}
			
			/// <summary>
			/// Returns at the first target not yet confirmed. Otherwise it sends byte 33 once, then
			/// removes the record and clears the cache, so later polls skip it.
			/// </summary>
			private void PollOutstandingConfirms(OutstandingConfirms outstandingConfirms) 
			{
				// we shouldn't confirm the entire upload/"upload blocked" transaction before all local clients have polled all 
				//	their values to be uploaded. Since remember, it is _THE_SERVER_CORE_ that receives all local clients' value 
				//	images in their entirety, before the blockCount-decrement. We have to keep the entire transaction outstanding until 
				// all values have confirmed themselves.
				foreach (OutstandingConfirmation outstandingConfirmation in outstandingConfirms.outstandingConfirmArray)
				{
					if (!outstandingConfirmation.serverChannel.IsCommandConfirmed(outstandingConfirmation.handle)) 
					{
						System.Console.WriteLine("Waiting for confirmation, handle: " + outstandingConfirmation.handle);
						return;
					}
				}
				try
				{
					bool shoudConfirm = false;
					lock (outstandingConfirms)
					{
						if (!outstandingConfirms.hasReponded) 
						{
							outstandingConfirms.hasReponded = true;
							shoudConfirm = true;
						}
					}
					if (shoudConfirm) 
					{
						TransmitConfirmTransaction(33, outstandingConfirms.handleEntireTransaction);
					}
				}
				catch (System.Exception ex)
				{
					GaltaVan.Util.Unexpected.exception(ex);
				}
				lock (monitoredOutstandingConfirms)
				{
					monitoredOutstandingConfirms.Remove(outstandingConfirms);
					cachedMonitoredOutArray = null;
					System.Console.WriteLine("OutstandningConfirm confirmed");
				}
			}
			
			/// <summary>
			/// The snapshot is taken under the lock and polled outside it, because
			/// PollOutstandingConfirms takes the same lock to remove records. nPolled counts
			/// records examined, not records confirmed.
			/// </summary>
			internal void PollAllMyOutstandingConfirms(ref int nPolled) 
			{
				OutstandingConfirms[] outs;
				lock(monitoredOutstandingConfirms) 
				{
					if (cachedMonitoredOutArray == null)
						cachedMonitoredOutArray =  (OutstandingConfirms[]) monitoredOutstandingConfirms.ToArray(typeof(OutstandingConfirms));
					outs = cachedMonitoredOutArray;
				}
				for (int i = 0; i < outs.Length; i++)
					PollOutstandingConfirms(outs[i]);
				nPolled += outs.Length;
			}
			
			/// <summary>
			/// Polls right after registering, because the targets may already have confirmed before
			/// the record existed.
			/// </summary>
			private void AddOutstandingConfirms(OutstandingConfirmation[] outstandingConfirmArray, int handleEntireTransaction) {
				
				OutstandingConfirms outConfirms = new OutstandingConfirms();
				outConfirms.outstandingConfirmArray = outstandingConfirmArray;
				outConfirms.handleEntireTransaction = handleEntireTransaction;
				
				lock (monitoredOutstandingConfirms) 
				{
					monitoredOutstandingConfirms.Add(outConfirms);
					cachedMonitoredOutArray = null;
				}

				// poll all myOutstandingConfirms here, the others will be polled when they receive a TransactionConfirmed
				int nPolled = 0;
				PollAllMyOutstandingConfirms(ref nPolled);
				if (nPolled != 0) 
				{
					System.Console.WriteLine("numPolled: " + nPolled);
				}
			}
			
			/// <summary>
			/// Opens socket 1 for the token manager's handshake with this client and socket 2 for
			/// this channel's own traffic.
			/// </summary>
			internal ServerChannel(ChannelServer owner, MultiplexerSocket multiplexer, bool isLocal, int idClient, string nameOfClient) 
			{
				this.owner = owner;
				this.multiplexer = multiplexer;
				this.isLocal = isLocal;
				this.idClient = idClient;
				this.nameOfClient = nameOfClient;
				
				lock (typeof(ServerChannel)) 
				{
					idServerChannel = ++serverChannelCounter;
				}
				
				ReceiverSocket handshakeReceiver = multiplexer.openSocket(1);
				owner.serverTokenManager.acceptClient(handshakeReceiver, nameOfClient);
				
				ReceiverSocket serverPushAddress = multiplexer.openSocket(2);
				sender = new Sender(this, serverPushAddress);
				sender.DbgIdSocket = 2;
				sender.senderOpen(true);
			}
			
			/// <summary>
			/// Uses the socket id the caller gives and opens no handshake socket.
			/// </summary>
			internal ServerChannel(ChannelServer owner, MultiplexerSocket multiplexer, int idSocket, bool isLocal, int idClient, string nameOfClient) 
			{
				this.owner = owner;
				this.multiplexer = multiplexer;
				this.isLocal = isLocal;
				this.idClient = idClient;
				this.nameOfClient = nameOfClient;
				
				lock (typeof(ServerChannel)) 
				{
					idServerChannel = ++serverChannelCounter;
				}
				
				ReceiverSocket serverPushAddress = multiplexer.openSocket(idSocket);
				sender = new Sender(this, serverPushAddress);
				sender.DbgIdSocket = idSocket;
				sender.senderOpen(true);
			}
			
			internal int IdClient
			{
				get
				{
					return idClient;
				}
				
			}
		}
		
		/// <summary>
		/// BuildClientsArray replaces the array instead of changing it, so callers may iterate the
		/// returned reference outside the lock.
		/// </summary>
		private ServerChannel[] ServerChannels
		{
			get
			{
				ServerChannel[] ret;
				lock (this.clients) 
				{
					ret = clientsArray;
				}
				return ret;
			}
			
		}
		private ServerChannel LocalClientServerChannel
		{
			get
			{
				ServerChannel ret;
				lock (this.clients) 
				{
					ret = this.localClient;
				}
				return ret;
			}
			
		}
		/// <summary>
		/// Holds remote channels only; it is also the lock object for localClient and clientsArray.
		/// </summary>
		private System.Collections.ArrayList clients = new System.Collections.ArrayList();
		private static int clientCounter;
		private byte[] uploadedStreamedValueData;
		private ValueID idValue;
		private Value value;
		/// <summary>
		/// Blocks currently held across all channels; raised and lowered by cases 1 and 4 and by
		/// unblockOnClose.
		/// </summary>
		private int blockCount;
		private string dbgName; // SPIPE name of value for debugging
		private ValueServer valueServer;
		private ServerWriteTokenManager serverTokenManager;
		
		private ServerChannel localClient;
		/// <summary>
		/// Local channel first, then remote channels in the order they were added.
		/// </summary>
		private ServerChannel[] clientsArray;

		/// <summary>
		/// For a value that already exists here: it is registered and its id looked up.
		/// </summary>
		internal ChannelServer(Value value, ValueServer valueServer) 
		{
			// normal value...
			this.value = value;
			this.valueServer = valueServer;
			this.serverTokenManager = valueServer.getServerWriteTokenManager();
			valueServer.registerValue(value);
			this.idValue = valueServer.getValueID(value);
		}
		
		/// <summary>
		/// For a value whose first upload is pending: only the id is known until
		/// instanciateUploadedValue builds the value.
		/// </summary>
		internal ChannelServer(ValueID idValue, ValueServer valueServer) 
		{
			// this.value is null,
			// this value is being uploaded for the first time...
			this.idValue = idValue;
			this.valueServer = valueServer;
			this.serverTokenManager = valueServer.getServerWriteTokenManager();
			valueServer.registerPendingValue(this, idValue);
		}
		
		/// <summary>
		/// Shared by every ChannelServer and ServerChannel in the process; buffers are taken with
		/// the synchronized getter.
		/// </summary>
		static BuildBufferPool buildBufferPool = new BuildBufferPool();
		
		public void  close()
		{
			value.removeChannel();
		}
		
		// used to allocate client ids in a unique way.
		internal static int allocateClientId()
		{
			int ret;
			lock (typeof(ChannelServer)) 
			{
				ret = ++clientCounter;
			}
			return ret;
		}
		
		/// <summary>
		/// Callers must hold the clients lock. Example: a local channel and two remote ones give
		/// [local, r1, r2].
		/// </summary>
		private void BuildClientsArray() 
		{
			int nClients = clients.Count;
			if (localClient != null) 
			{
				nClients++;
			}
			ServerChannel[] newArray = new ServerChannel[nClients];
			int idx = 0;
			if (localClient != null) 
			{
				newArray[idx++] = localClient;
			}
			for (int i = 0; i < clients.Count; i++) 
			{
				newArray[idx++] = (ServerChannel) clients[i];
			}
			clientsArray = newArray;
		}
		
		// nameOfClient on other-side clients are "setup" for 
		//	consumption by the server (for diagnostics).
		internal void  createChild(int idSocket, MultiplexerSocket multiplexer, bool isLocal, int idClient, string nameOfClient)
		{
			ServerChannel serverChannel = new ServerChannel(this, multiplexer, idSocket, isLocal, idClient, nameOfClient);
			lock (clients) 
			{
				if (isLocal) 
				{
					localClient = serverChannel;
				}
				else 
				{
					clients.Add(serverChannel);
				}
				BuildClientsArray();
			}
		}
		
		/// <summary>
		/// Searches remote channels only; the local channel is not checked.
		/// </summary>
		internal bool HasClient(int idClient) 
		{
			lock(this.clients) 
			{
				for (int i = 0; i < this.clients.Count; i++) 
				{
					ServerChannel sc = (ServerChannel) this.clients[i];
					if (sc.IdClient == idClient) 
					{
						return true;
					}
				}
			}
			return false;
		}
		
		// in order for clients to be able to remove themselves from us.
		private void  removeChild(ServerChannel serverChannel)
		{
			lock (clients) 
			{
				if (serverChannel == localClient) 
				{
					localClient = null;
				}
				else 
				{
					clients.Remove(serverChannel);
				}
				BuildClientsArray();
			}
		}
		
		// ugly ;-)...
		internal ServerWriteTokenManager getTokenManager()
		{
			return serverTokenManager;
		}
		
		internal ValueServer getValueServer()
		{
			return valueServer;
		}
		
		/// <summary>
		/// Parses the bytes stored by case 29. The field is cleared before parsing, so the data is
		/// used at most once. On a parse failure the exception is reported and null returned.
		/// </summary>
		internal Value instanciateUploadedValue()
		{
			using (BinaryDatasetInputStream inputStream = new BinaryDatasetInputStream(uploadedStreamedValueData)) {
				uploadedStreamedValueData = null;
				CreationContext context = new CreationContext();
				context.valueServer = valueServer;
				
				try 
				{
					NamedValue namedValue = DataTypeManager.readValue(inputStream, context, idValue);
					value = namedValue.value;
					value.setChannelServer(this);
					ValueClient valueClient = getValueServer().LocalValueClient;
					valueClient.getValue(idValue);
					
					return value;
				}
				catch (System.Exception ex)
				{
					GaltaVan.Util.Unexpected.exception(ex);
					return null;
				}
			}
		}
		
		/// <summary>
		/// Takes the snapshot under the lock and polls each channel's records outside it.
		/// </summary>
		private void  PollAllOutstandingConfirms() 
		{
			ServerChannel[] serverChannelsArray;
			lock (this.clients) 
			{
				serverChannelsArray = this.clientsArray;
			}
			int nPolled = 0;
			for (int i = 0; i < serverChannelsArray.Length; i++) 
			{
				serverChannelsArray[i].PollAllMyOutstandingConfirms(ref nPolled);
			}
			if (nPolled != 0) 
			{
				System.Console.WriteLine("numPolled: " + nPolled);
			}
		}

		/// <summary>
		/// Factory used by the pool below.
		/// </summary>
		private static object CreateMutableInt() {
			return new MutableInt();
		}

		static LossyPool mutableIntPool = new LossyPool(CreateMutableInt, 1000);
	}
}
