/*
 * Runs the client end of one value's channel over a sub-socket of a ManagedMultiplexerSocket.
 * Outgoing requests are built from pooled BuildBuffers and sent through Sender.relayForwardPacket.
 * Incoming packets go to Sender.receiveBackwardPacket, which branches on a leading command byte
 * and updates the owning channel's shared state: blockCount, m_lockStack, eventGreeted,
 * eventValueCreated and pendingDownload. open must run first: it announces the channel, then
 * either waits for the greeting for a local value or downloads and parses a remote one. After
 * that, incoming deltas are applied either on the receive thread or on a DeltaUploader worker
 * thread, and each one is confirmed back to the server.
 */
using System;
using System.IO;
using System.Diagnostics;
using GaltaVan;
using GaltaVan.Com;
using GaltaVan.DataSets.Lock;
using GaltaVan.Util;
using System.Threading;
using GaltaVan.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using GaltaVan.Remoting;
using GaltaVan.Com.Socket;

namespace GaltaVan.DataSets
{
	public class ClientChannel : ChannelCommon
	{
		#region Class variables

		/// <summary>
		/// Set only on a DeltaUploader worker thread when its run loop starts, and read through
		/// IsThreadUploader.
		/// </summary>
		[ThreadStatic]
		private static bool threadIsUploader;
		/// <summary>
		/// Set by the receiving thread the first time a Sender handles a packet, and read through
		/// IsThreadClientChannel.
		/// </summary>
		[ThreadStatic]
		private static bool threadIsClientChannel;

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ClientChannel));

		#endregion

		#region Sender and PendingDownload classes

		/// <summary>
		/// Each ClientChannel has one Sender wrapped around its multiplexed sub-socket; it receives
		/// server packets and owns the confirm helper used for replies.
		/// </summary>
		private class Sender : ChainedSenderSocket
		{
			private ClientChannel owner;
			private ManagedMultiplexerSocket.MultiplexedSocket receiver;
			private bool hasSetThreadProperties;
			/// <summary>
			/// Held while checking isClosed and sending a confirmation, and also by close around
			/// its close packet, so a confirmation sent under this lock is always ordered before
			/// the close packet.
			/// </summary>
			private object transmitSyncRoot = new object();

			internal Sender(ClientChannel owner, ManagedMultiplexerSocket.MultiplexedSocket receiver)
                : base(receiver)
			{
				this.owner = owner;
				this.receiver = receiver;
			}

			internal int IdSocket { get { return receiver.getIdSocket(); } }

			internal object TransmitSyncRoot { get { return transmitSyncRoot; } }

			/// <summary>
			/// Sends a five-byte packet of the command byte followed by the int32 handle on
			/// sub-stream 0, then returns the buffer to the shared pool.
			/// </summary>
			internal void confirm(int command, int handle)
			{
				BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized();
				buildBuffer.appendByte(command);
				buildBuffer.appendInt32(handle);

				relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
				buildBufferPool.returnObjectSynchronized(buildBuffer);
			}

			/// <summary>
			/// The first byte selects the command; command bytes with no case are silently ignored,
			/// and a truncated packet raises EndOfStreamException, which is reported and swallowed.
			/// </summary>
			public override void receiveBackwardPacket(Packet packet, int hFrom)
			{
				if (!hasSetThreadProperties)
				{
					threadIsClientChannel = true;
					hasSetThreadProperties = true;
				}

				using (ExtractBuffer extractBuffer = ExtractBufferPool.StaticGetExtractBuffer())
				{
					extractBuffer.setInput(packet);

					try
					{
						int command = extractBuffer.readByte();

						switch (command)
						{
							case 10: // greeted
								{
									// Replaces the initial int.MaxValue, so waiters in
									// acquireVirtualWriteLock, woken by the PulseAll below, now
									// see the server's real count.
									int blockCount = extractBuffer.readInt32();

									// NOTE: Order may be important
									// to ensure that we're actually
									// blocked when we have greeted.
									using (MonitorLock l = GroupLock.StaticSyncRoot.Lock())
									{
										owner.blockCount = blockCount;
										GroupLock.StaticSyncRoot.PulseAll();
									}

									// eventGreeted is set and then nulled under lock(owner), so
									// open, which copies it under the same lock, finds either a
									// released semaphore or null and never blocks after the
									// greeting.
									lock (owner)
									{
										if (owner.eventGreeted != null)
											owner.eventGreeted.SetLasting();
										owner.eventGreeted = null;
									}
								}
								break;

							case 23: // value streamed
								// The payload is an int32 length followed by that many bytes of
								// serialized value.
								int nbribytes = extractBuffer.readInt32();
								byte[] recbytes = extractBuffer.readByteArray(nbribytes);

								owner.pendingDownload.data = recbytes;
								// Created before the download event is released, so open finds a
								// semaphore to release once parsing is done, while OurValue
								// callers on other threads wait on it meanwhile.
								owner.eventValueCreated = new EventSemaphore();
								owner.hasDownloadedValue = true;
								owner.pendingDownload._event.SetLasting();
								break;

							case 11: // increase blocked
								{
									int lockReaderHandle = extractBuffer.readInt32();

									// A placeholder lock is pushed only when the value has been
									// downloaded and is still alive; blockCount is raised in
									// either case.
									Value value = owner.HasDownloadedValue ? owner.OurValue : null;
									if (value != null)
									{
										LockMarshaller lm = owner.valueClient.LockMarshaller;

										MarshalledAcquiredLock lrSem = lm.PlaceHolderLockNonRecursive(value, LockContext.Server, new NoArgsHandler(owner.ConfirmPlaceholder));
										owner.m_lockStack.Push(lrSem);
									}

									lock (owner)
									{
										owner.blockCount++;
									}

									// Replies with command 32 and the reader handle unless the
									// channel has been closed.
									if (!owner.isClosed)
									{ // Just play along.
										confirm(32, lockReaderHandle);
									}
								}
								break;

							case 13: // update 
								{
									// The delta is applied here on the receive thread only if the
									// value exists and is still alive, but a confirmation with
									// command 18 is still attempted either way.
									int handle = extractBuffer.readInt32();

									// Ignore updates from an unreferenced value 
									if (owner.HasDownloadedValue)
									{
										Value value = owner.OurValue;
										if (value != null)
										{
											value.channelUploadDelta(extractBuffer, owner.valueClient.ReadContext);
										}
									}

									lock (TransmitSyncRoot)
									{

										if (!owner.isClosed)
										{
											confirm(18, handle);
										}
									}
								}
								break;

							case 14:
							{
								// queueUpload copies the extract buffer because this one is
								// disposed when the surrounding using block ends; the delta is
								// applied and confirmed later on the uploader thread.
								DeltaUploader deltaUploader = owner.valueClient.DeltaUploader;
								deltaUploader.queueUpload(owner, extractBuffer);
							}
								break;

							case 15:
								{
									// Before the value is downloaded, only the count changes and
									// one monitor waiter on the owner is woken.
									lock (owner)
									{
										owner.blockCount--;

										if (!owner.HasDownloadedValue)
										{
											Monitor.Pulse(owner);
										}
									}

									if (owner.HasDownloadedValue)
									{
										// NOTE: It may happen server-side that the near connection
										// blocker is hit. But we never gets to the near connection here.
										// It is very unlikely that this will happen, but it happened 
										// once when we did an unbindBase().
										if (owner.m_lockStack.Count == 0)
										{
											Value value = owner.OurValue;
											if (value == null)
											{
												// Already closed down
												return;
											}

											ClientChannel.dbgLogger.Warn("Unblocked non-blocked value");
											
											return;
										}

										// Releases the most recently pushed placeholder, matching
										// the pushes made by command 11 and AcquireLocks.
										MarshalledAcquiredLock lr = owner.m_lockStack.Pop();
										lr.Unlock();

										lock (owner)
										{
										}
									}
								}
								break;

							case 21: // closed
							{
								// Just to make sure that the packet passing caqn die out.
								this.senderOpen(false);
								// Stops the sender first, then records that the server
								// acknowledged the close.
								owner.isClosedConfirmed = true;
							}
							break;

						case 26: // queryValue(page)
							{
								// The reply echoes both ids; if the value is gone, no reply is
								// sent at all.
								int idQuery = extractBuffer.readInt32();
								int idPage = extractBuffer.readInt32();

								Value value = owner.OurValue;
								if (value == null)
								{
									break;
								}

								BinaryDatasetOutputStream bdos = new BinaryDatasetOutputStream(owner.valueClient.ValueServer);
								value.InternalInitializedAndWrite(bdos, PlainWriteContext.WriteContext, "value", null);

								using (BuildBuffer buf = buildBufferPool.getBuildBufferSynchronized())
								{
									// Reply layout: byte 28, query id, page id, int32 length of
									// the serialized value, then its bytes.
									buf.appendByte(28);
									buf.appendInt32(idQuery);
									buf.appendInt32(idPage);

									Packet dat = bdos.ToPacket();
									buf.appendInt32(dat.end - dat.start);
									buf.appendPacket(dat);

									relayForwardPacket(buf.toPacketAndFlush(), 0);
								}
							}
							break;

							case 33:
								{
									// Wakes the thread blocked in uploadChange on the transaction
									// with this handle.
									int handleTransaction = extractBuffer.readInt32();
									owner.ConfirmTransaction(handleTransaction, 33);
								}
								break;
						}
					}

					catch (EndOfStreamException eose)
					{
						GaltaVan.Util.Unexpected.exception(eose);
					}
				}
			}

			public override void senderFailed()
			{
			}

		}

		/// <summary>
		/// Lives for one download call; the handler for command 23 fills data before it releases
		/// _event.
		/// </summary>
		private class PendingDownload
		{
			internal byte[] data;
			internal EventSemaphore _event = new EventSemaphore();
		}

		#endregion

		#region Transaction class

		/// <summary>
		/// Tracks one upload awaiting server confirmation; ConfirmTransaction finds it by
		/// handleTransaction alone and releases eventConfirmed.
		/// </summary>
		private class Transaction : IDisposable
		{
			private ClientChannel owner;
			internal int handleTransaction;
            internal int confirmCommand;

			internal EventSemaphore eventConfirmed = new EventSemaphore();

			internal Transaction(ClientChannel owner, int handleTransaction, int confirmCommand)
			{
				this.owner = owner;
				this.handleTransaction = handleTransaction;
                this.confirmCommand = confirmCommand;
			}

			public void Dispose()
			{
			}
		}

		#endregion

		#region Non-class variables

		/// <summary>
		/// Shared by every channel and every Sender, always through the synchronized get and return
		/// calls.
		/// </summary>
		private static BuildBufferPool buildBufferPool = new BuildBufferPool();

		private ManagedMultiplexerSocket multiplexer;
		private int idValue;
		private ValueClient valueClient;
		private bool hasDownloadedValue;
		/// <summary>
		/// Non-null only between receipt of command 23 and the end of open's parse;
		/// GetOurValue(false) waits on it.
		/// </summary>
		private volatile EventSemaphore eventValueCreated;

		private bool isClosed;
		private bool isClosedConfirmed;
		/// <summary>
		/// Keeps a freshly downloaded value alive while the only other reference is the weak one;
		/// clearStrongReference drops it.
		/// </summary>
		private Value temporaryStrongReference;

		/// <summary>
		/// Weak, so the channel does not keep the value alive; once it is collected, GetOurValue
		/// orders a hit and returns null.
		/// </summary>
		private WeakReference valueReference;

		private int idSocket;
		private bool knowIdSocket;
		private ClientWriteTokenManager clientTokenManager;

		private Sender sender;
		private PendingDownload pendingDownload;

		private EventSemaphore eventGreeted = new EventSemaphore();
		/// <summary>
		/// Because it starts at int.MaxValue, acquireVirtualWriteLock cannot get past its wait loop
		/// until a greeting sets the real count.
		/// </summary>
		private int blockCount = int.MaxValue; // Block everybody until we're greeted.

		private NoArgsHandler placeHeldHandler;

		/// <summary>
		/// Holds one placeholder lock per block: pushes come from command 11 and AcquireLocks, pops
		/// from command 15 and releaseLocks.
		/// </summary>
		private Stack<MarshalledAcquiredLock> m_lockStack = new Stack<MarshalledAcquiredLock>();
		private bool m_expectOnlyGreeting = false;
		private bool m_assertLockCount = false;

		/// <summary>
		/// May become null after the last confirmation; AllocateTransaction recreates it. Handles
		/// start at 1, so the 0 written by uploadChange means no transaction.
		/// </summary>
		private ArrayList pendingTransactions = new ArrayList();
		private int transactionCounter = 0;

		private static int bullCounter = 0;

		#endregion

		#region Construction Initialization

		/// <summary>
		/// Opens a new sub-socket on the multiplexer; for a remote value, valueReference stays null
		/// until open downloads it.
		/// </summary>
		internal ClientChannel(ManagedMultiplexerSocket multiplexer, ValueID valueID, ValueClient valueClient, ClientWriteTokenManager clientTokenManager)
		{
			this.multiplexer = multiplexer;
			this.clientTokenManager = clientTokenManager;

			this.idValue = valueID.Id;
			this.valueClient = valueClient;

			ManagedMultiplexerSocket.MultiplexedSocket receiver = multiplexer.openSocket();
			sender = new Sender(this, receiver);
		}

		/// <summary>
		/// A local value is known from the start, so hasDownloadedValue is true before any server
		/// traffic.
		/// </summary>
		internal ClientChannel(ManagedMultiplexerSocket multiplexer, ValueID valueID, Value value, ValueClient valueClient, ClientWriteTokenManager clientTokenManager)
		: this(multiplexer, valueID, valueClient, clientTokenManager)
		{
			valueReference = new WeakReference(value);
			hasDownloadedValue = true;
		}

		#region Static methods

		internal static DeltaUploader createUploader(ValueClient valueClient)
		{
			return new DeltaUploader(valueClient);
		}

		#endregion // Static methods

		#endregion Construction Initialization

		#region Operations

		/// <summary>
		/// The order matters: the sender is opened, the current write-lock count is read, the
		/// server is told, and the open byte is sent before either branch waits.
		/// </summary>
		internal void open(ReadContext readContext, ValueID valueId, bool clientCreated)
		{
			{
				if (valueReference != null)
				{  // This value
					m_expectOnlyGreeting = true; // Remember this variable
					//  before next call.
				}

				sender.senderOpen(true);

				// NOTE: BE WARNED, that if virtual locks can cause deadlocks
				//       here when uploading remote changes (queueing changes owner by register-uploader)
				//       and then starting acquire virtual lock here.
				int nLocks = 0;
				// Read before telling the server; for example, a local value that is not
				// client-created and holds 2 write locks causes two byte-1 packets below.
				if (valueReference != null)
				{
					Value value = OurValue;
					nLocks = value.NumAcquiredWriteLocks;
				}

				valueClient.tellServerToOpenChannel(new ValueID(idValue), this, clientCreated);

				using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized())
				{
					buildBuffer.appendByte(9); ////////////////// open
					sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
				}

				if (valueReference != null)
				{ // Local value
					Value value = OurValue;

					if (!clientCreated)
					{
						// Must transmit lock and it's status since the value is already locked.
						for (int i = 0; i < nLocks; i++)
						{
							transmitWriteLockAcquired();
						}
					}

					value.setChannelNonRecursive(this);

					// The greeting handler nulls eventGreeted after releasing it, so null here
					// means the greeting has already arrived.
					EventSemaphore evSem;
					lock (this)
					{
						evSem = eventGreeted;
					}
					if (evSem != null)
					{
						evSem.@await();
					}

					// Runs after the greeting so that blockCount holds the server's value; a
					// greeting of 3 pushes 3 placeholder locks.
					AcquireLocks();

					m_expectOnlyGreeting = false;
				}
				else
				{ // Remote value
					// value gets read before eventGreeted .

					ValueID valueID = valueId;
					try
					{
						// Do this read pulling
						NamedValue namedValue;
						// Blocks until command 23 delivers the bytes.
						DatasetInputStream stream = this.download();
						using (stream)
						{
							if (stream == null)
							{
								throw new IOException("Failed to download value");
							}

							namedValue = DataTypeManager.readValue(stream, readContext, valueID);

							valueReference = new WeakReference(namedValue.value);
							temporaryStrongReference = namedValue.value;
						}

						Value value = namedValue.value;

						// Command 23 creates this semaphore before the download returns; this only
						// logs if it is missing.
						if (this.eventValueCreated == null)
						{
							dbgLogger.Debug("eventValueCreated == null");
						}

						AcquireLocks();

						// Released only after AcquireLocks, so threads waiting in
						// GetOurValue(false) cannot obtain the value before its placeholder locks
						// are in place.
						eventValueCreated.SetLasting();
						eventValueCreated = null;

						// Causes setChannel, which may start pull.
						value.setChannelNonRecursive(this);
						// This is a bit dangerous. Although all locks are set client-side,
						// if the value e.g. adds a groupChanged event handler, the value should never
						// get blocked.
					}
					catch (DatasetStreamException dse)
					{
						// Parse failures are reported and rethrown as IOException; an IOException
						// from download passes through unchanged.
						Unexpected.exception(dse);
						throw new IOException("Could not parse streamed value");
					}
				}
			}
		}

		/// <summary>
		/// A second call returns at once; the close byte is sent under TransmitSyncRoot so no
		/// confirmation from a Sender or DeltaUploader follows it.
		/// </summary>
		internal void close()
		{
			if (isClosed)
			{
				return;
			}
			isClosed = true;

			using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized())
			{
				buildBuffer.appendByte(20);			// close channel

				lock (sender.TransmitSyncRoot)
				{
					sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
				}
				// senderOpen might need to be blocked due to a queueOut() wait.
				// Can't dequeue packets any more.
			}
		}

		internal void shutdown()
		{
			ClientChannel.dbgLogger.Debug("Shutdown ClientChannel, idSocket = " + idSocket);
			close();
			valueClient.deassociate(new ValueID(idValue), this);
		}

		internal void clearStrongReference()
		{
			temporaryStrongReference = null;
		}

		/// <summary>
		/// Returns false only when a downloaded value's weak target has been collected; reading
		/// OurValue in that case also orders a hit on this channel.
		/// </summary>
		internal bool checkReference()
		{
			if (!hasDownloadedValue)
			{
				// We have nothing to say. 
				// We recover when the server downloads.
				// The server is allowed to hit us
				return true;
			}
			if (valueReference == null)
			{
				// error
				return true;
			}
			Value value = OurValue;
			if (value == null)
			{
				// Orphan or being downloaded.
				// We'll never regain a link to this now-dead value.
				return false;
			}

			return true;
		}

		internal int getIdSocket()
		{
			return IdSocket;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Read from the sender once, then cached.
		/// </summary>
		internal int IdSocket
		{
			get
			{
				if (!knowIdSocket)
				{
					idSocket = sender.IdSocket;
					knowIdSocket = true;
				}

				return idSocket;
			}
		}

		internal int Id { get { return idValue; } }

		internal ClientWriteTokenManager getClientWriteTokenManager()
		{
			return clientTokenManager;
		}

		internal static bool IsThreadUploader
		{ get { return ClientChannel.threadIsUploader; } }

		internal static bool IsThreadClientChannel
		{ get { return threadIsClientChannel; } }

		internal bool IsDoingAnythingImportant
		{
			get
			{
				return false;
			}
		}

		public void uploadChild(Value value)
		{
			valueClient.uploadValue(value);
		}

		#endregion

		#region Public static methods

		/// <summary>
		/// Values without a channel are ignored; otherwise the channel is detached from the value
		/// and its write-token manager is closed.
		/// </summary>
		public static void killClientValue(Value value)
		{
			ClientChannel channel = value.getChannel();
			if (channel == null)
			{
				return;
			}
			value.removeChannel();
			channel.clientTokenManager.close();
		}


		#endregion // Static methods

		#region Private method

		/// <summary>
		/// Sends byte 22 on a fresh, unpooled buffer and waits for command 23; an interrupted wait
		/// becomes IOException. pendingDownload is cleared before returning.
		/// </summary>
		private DatasetInputStream download()
		{
			pendingDownload = new PendingDownload();
			if (isClosed)
			{
				dbgLogger.Warn("What the hey?");
			}
			BuildBuffer buf = new BuildBuffer();
			buf.appendByte(22);        // download	
			sender.relayForwardPacket(buf.toPacket(), 0);

			try
			{
				pendingDownload._event.@await();
			}
			catch (ThreadInterruptedException)
			{
				throw new IOException("Failed to download");
			}

			BinaryDatasetInputStream datasetInputStream = new BinaryDatasetInputStream(pendingDownload.data); // does copy
			datasetInputStream.ShouldNotifyReadValues = false;
			pendingDownload = null; // Garbage collect the byte array
			return datasetInputStream;
		}

		/// <summary>
		/// The write token is taken from valueClient's ClientWriteTokenManager and the packet is
		/// sent while GroupLock.StaticSyncRoot is held, so both steps are ordered with other
		/// group-lock users.
		/// </summary>
		internal void transmitWriteLockAcquired()
		{
			using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized())
			{
				buildBuffer.appendByte(1); // write lock acquired/inc. blocking

				// NOTE: GroupLock.StaticSyncRoot lock is for group locks
				//       (dynamic group locks )

				using (MonitorLock l = GroupLock.StaticSyncRoot.Lock())// Obtain token
				{
					ClientWriteTokenManager clientTokenManager = valueClient.ClientWriteTokenManager;
					clientTokenManager.acquireToken();
					sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
				}
			}
		}

		/// <summary>
		/// The handle is pre-incremented under lock(this), so the first transaction gets 1 and each
		/// handle is distinct.
		/// </summary>
		private Transaction AllocateTransaction(int confirmCommand)
		{
			lock (this)
			{
				int handleTransaction = ++transactionCounter;
				Transaction transaction = new Transaction(this, handleTransaction, confirmCommand);
				if (pendingTransactions == null)
				{
					pendingTransactions = new ArrayList();
				}
				pendingTransactions.Add(transaction);
				return transaction;
			}
		}

		/// <summary>
		/// Packet layout: byte 3, isRecursive, NeedsConfirm written twice as booleans, an int32
		/// handle (or 0), then the change. When NeedsConfirm is set, the caller blocks until
		/// command 33 returns the same handle.
		/// </summary>
		internal void uploadChange(ValueChange change)
		{
			bool isRecursive = change is RecursiveChange;
			bool isMillAllowed = change.NeedsConfirm;
			bool withTransaction = isMillAllowed;

			Transaction transaction = null;
			if (withTransaction)
			{
				transaction = AllocateTransaction(33); // NOTE: Need to change confirmCommand if we start supporting more.
			}

			using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized())
			{
				buildBuffer.appendByte(3);
				buildBuffer.appendBoolean(isRecursive);
				buildBuffer.appendBoolean(isMillAllowed);
				buildBuffer.appendBoolean(withTransaction);
				buildBuffer.appendInt32(transaction != null ? transaction.handleTransaction : 0); // handle for transaction id.

				change.write(buildBuffer);

				using (MonitorLock l = GroupLock.StaticSyncRoot.Lock())// Obtain token
				{
					ClientWriteTokenManager clientTokenManager = valueClient.ClientWriteTokenManager;

					clientTokenManager.acquireToken();

					// Transmit change to server
					sender.relayForwardPacket(buildBuffer.toPacket(), 0);

					// Lock is released automatically when GroupLock.StaticSyncRoot is released
				}
			}

			if (isMillAllowed)
			{
				transaction.eventConfirmed.@await();
				transaction.Dispose();
			}
		}

		/// <summary>
		/// Same token-then-send sequence as transmitWriteLockAcquired, with byte 4.
		/// </summary>
		internal  void transmitWriteLockReleased()
		{
			using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized())
			{
				buildBuffer.appendByte(4);	// release lock

				using (MonitorLock l = GroupLock.StaticSyncRoot.Lock())// Achieve token
				{
					ClientWriteTokenManager clientTokenManager = valueClient.ClientWriteTokenManager;
					clientTokenManager.acquireToken();
					sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
				}
			}
		}

		/// <summary>
		/// Sends byte 29, an int32 length, then the value serialized without recursion under the
		/// name "id" plus idValue, for example "id7" when idValue is 7.
		/// </summary>
		internal void uploadValueData()
		{
			// NOTE: The recursive pulling suffered from the same bug that
			//       causes trouble in U_AcquireWriteLock() (The group of locks is never released). Hence recursion
			//       is not quite supported.

			// NOTE: In order to avoid deadlocks, we always block the local token datastore here.
			//       This since we might have got here in a non-synchronized way.

			using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized())
			{
				buildBuffer.appendByte(29);

				BinaryDatasetOutputStream outputStream = new BinaryDatasetOutputStream(valueClient);
				outputStream.setRecurse(false);

				Value value = OurValue;

				value.InternalInitializedAndWrite(outputStream, PlainWriteContext.WriteContext, "id" + idValue, null);

				Packet dat = outputStream.ToPacket();
				buildBuffer.appendInt32(dat.end - dat.start);
				buildBuffer.appendPacket(dat);

				sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
			}
		}

		internal void transmitInstanciate()
		{
			using (BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized())
			{
				buildBuffer.appendByte(30);	// Collect atom
				sender.relayForwardPacket(buildBuffer.toPacketAndFlush(), 0);
			}
		}

		private void ConfirmPlaceholder()
		{
		}

		private void initiateWriteLock(LockContext lockContext, bool recursive)
		{
		}

		/// <summary>
		/// Pops and unlocks every placeholder, newest first.
		/// </summary>
		private void releaseLocks()
		{
			while (m_lockStack.Count > 0)
			{
				MarshalledAcquiredLock lr = m_lockStack.Pop();
				lr.Unlock();
			}
		}

		/// <summary>
		/// Creates the delegate once and reuses it afterwards.
		/// </summary>
		private NoArgsHandler ConfirmPlaceholderHandler
		{
			get
			{
				if (placeHeldHandler == null)
				{
					placeHeldHandler = new NoArgsHandler(ConfirmPlaceholder);
				}

				return placeHeldHandler;
			}
		}

		/// <summary>
		/// Passes true so GetOurValue skips waiting on eventValueCreated: open calls this before
		/// releasing that semaphore, so waiting here would block forever.
		/// </summary>
		private void AcquireLocks()
		{
			Value value = GetOurValue(true);
			for (int i = 0; i < blockCount; i++)
			{
				LockMarshaller lm = valueClient.LockMarshaller;
				MarshalledAcquiredLock lrSem = lm.PlaceHolderLockNonRecursive(value, LockContext.Server, new NoArgsHandler(ConfirmPlaceholder));
				m_lockStack.Push(lrSem);
			}

			lock (this)
			{
				m_assertLockCount = true;
			}
		}

		/// <summary>
		/// Loops while blocked or while permission is refused; a 10-second timeout only prints a
		/// message and keeps waiting, and the greeting's PulseAll wakes it. The acquisition is
		/// transmitted while the lock is still held.
		/// </summary>
		private void acquireVirtualWriteLock()
		{
			using (MonitorLock l = GroupLock.StaticSyncRoot.Lock())
			{
				while (blockCount > 0 || !clientTokenManager.requestPermission())
				{
					if (!GroupLock.StaticSyncRoot.Wait(10 * 1000))
					{
						Console.WriteLine("Wait timeout'd (acquireVirtualWriteLock)");
					}
				}
				transmitWriteLockAcquired();
			}
		}

		private void releaseVirtualWriteLock()
		{
			transmitWriteLockReleased();
		}

		private void orderHitOnOurChannel()
		{
			ClientChannel.dbgLogger.Debug("hit ordered");
			valueClient.orderHit(this);
		}

		private bool IsValueCreated
		{
			get
			{
				return valueReference != null;
			}
		}

		/// <summary>
		/// With knowIsCreated false, waits in one-second slices until eventValueCreated is
		/// released; a collected target orders a hit through valueClient and returns null.
		/// </summary>
		private Value GetOurValue(bool knowIsCreated)
		{
			if (!knowIsCreated)
			{
				EventSemaphore eventSemaphore = eventValueCreated;
				if (eventSemaphore != null)
				{
					bool done;
					do
					{
						done = eventSemaphore.@await(1000); // eventValueCreated
					}
					while (!done);
				}
			}

			Value value = (Value)valueReference.Target;
			if (value == null)
			{
				ClientChannel.dbgLogger.Debug("Ordering hit on us, idSocket = " + idSocket);

				orderHitOnOurChannel();
			}

			return value;
		}

		private Value OurValue
		{
			get
			{
				return GetOurValue(false);
			}
		}

		private bool HasDownloadedValue
		{
			get
			{
				return hasDownloadedValue;
			}
		}

		#endregion

		#region Reader methods

		/// <summary>
		/// Linear search by handle; an unknown handle is ignored, and the list is set to null once
		/// the last entry is removed.
		/// </summary>
		private void ConfirmTransaction(int handleTransaction, int confirmCommand)
		{
			ClientChannel.dbgLogger.Debug("Confirmed handle: " + handleTransaction);
			lock (this)
			{
				for (int i = 0; i < pendingTransactions.Count; i++)
				{
					Transaction transaction = (Transaction)pendingTransactions[i];
					if (transaction.handleTransaction == handleTransaction)
					{
						pendingTransactions.RemoveAt(i);

						transaction.eventConfirmed.SetLasting();
						if (pendingTransactions.Count == 0)
							pendingTransactions = null;

						return;
					}
				}
			}
		}

		private static void saveDownloadedValue(string str)
		{
			int b = bullCounter++;
			string strfil = @"c:\download" + b + ".dat";
			DataSetFile.writeStringFile(strfil, str);
		}

		#endregion

		#region Uploader inner class

		/// <summary>
		/// Applies queued deltas on one lazily started worker thread per uploader; the thread ends
		/// after a 2-second idle wait with an empty queue, or after Stop sets shouldExit.
		/// </summary>
		internal class DeltaUploader
		{
			private ValueClient valueClient;
			private bool isRunning;
			private ArrayList uploadQueue = new ArrayList();
			private bool shouldExit;

			internal DeltaUploader(ValueClient valueClient)
			{
				this.valueClient = valueClient;
			}

			internal void Start()
			{
			}

			internal void Stop()
			{
				lock (this)
				{
					shouldExit = true;
					Monitor.PulseAll(this);
				}
			}

			private class Upload
			{
				internal ClientChannel clientChannel;
				internal ExtractBuffer extractBuffer;
			}

			/// <summary>
			/// Copies the buffer so the caller's pooled one can be disposed, enqueues it under
			/// lock(this), starts a worker if none is running, and wakes the worker.
			/// </summary>
			internal void queueUpload(ClientChannel clientChannel, ExtractBuffer extractBuffer)
			{
				Upload upload = new Upload();
				upload.clientChannel = clientChannel;
				upload.extractBuffer = new ExtractBuffer(extractBuffer);

				lock (this)
				{
					uploadQueue.Add(upload);
					if (!isRunning)
					{
						ThreadEx thread = new ThreadEx(new ThreadStart(this.run));
						thread.Name = valueClient.Name + " DeltaUploader";
						thread.Start();

						isRunning = true;
					}

					Monitor.PulseAll(this);
				}
			}

			/// <summary>
			/// Processes uploads first in, first out: it reads the handle, applies the delta if the
			/// value is alive, then sends confirmation 34 under TransmitSyncRoot unless the channel
			/// is closed.
			/// </summary>
			private void run()
			{
				ClientChannel.threadIsUploader = true;

				while (!shouldExit)
				{
					Upload upload;
					lock (this)
					{
						if (uploadQueue.Count == 0)
						{
							Monitor.Wait(this, TimeSpan.FromMilliseconds(2000));
						}

						if (shouldExit)
						{
							break;
						}

						// isRunning is cleared under the same lock queueUpload checks, so an
						// upload enqueued concurrently is either taken by this thread or starts a
						// new one.
						if (uploadQueue.Count == 0)
						{
							isRunning = false;
							break;
						}

						upload = (Upload)uploadQueue[0];
						uploadQueue.RemoveAt(0);
					}

					ExtractBuffer extractBuffer = upload.extractBuffer;
					int handle = extractBuffer.readInt32();

					ClientChannel clientChannel = upload.clientChannel;
					if (clientChannel.HasDownloadedValue)
					{
						Value value = clientChannel.OurValue;
						if (value != null)
						{
							value.channelUploadDelta(upload.extractBuffer, clientChannel.valueClient.ReadContext);
						}
					}

					// Send confirmation, ignore errors (the uploaded changes should just be ignore it the
					// channel isn't opened).
					lock (clientChannel.sender.TransmitSyncRoot)
					{
						if (!clientChannel.isClosed)
						{
							clientChannel.sender.confirm(34, handle);
							ClientChannel.dbgLogger.Debug("Upload confirmed. handle: " + handle);
						}
						else
						{
							ClientChannel.dbgLogger.Debug("Upload *not* confirmed. handle: " + handle);
						}
					}
				}
			}
		}
		#endregion //Reader methods
	}
}
