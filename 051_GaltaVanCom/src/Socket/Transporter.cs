/*
 * Makes an unreliable packet socket reliable using a sliding window, checksums and
 * acknowledgements. Each outgoing packet goes into one of 8 ring slots and is sent with a 4-byte
 * header (7-bit receive count plus a NAK bit, 16-bit data length, 8-bit sequence number), zero
 * padding to a multiple of 4 and a 32-bit checksum. When no slot is free, packets wait in
 * bufferedPackets. Incoming packets are checked; their state byte frees confirmed slots or
 * triggers a retransmission, and in-order data goes upward unwrapped. A periodic idle timer sends
 * state packets, detects timeouts and fails the link on overflow.
 */
using System.Threading;
using System;
using System.Collections;
using GaltaVan.Util;
using System.Collections.Generic;

namespace GaltaVan.Com.Socket
{
	public class Transporter : LinkSocket
	{
		/// <summary>
		/// Minimum gap after a NAK-triggered retransmission before another NAK can trigger one
		/// again.
		/// </summary>
		static readonly TimeSpan TRANSPORTER_RETRANSMITDELTATIME = TimeSpan.FromSeconds(0.5);
		/// <summary>
		/// A state packet is sent once nothing has been transmitted for longer than this.
		/// </summary>
		static readonly TimeSpan TRANSPORTER_POLLPACKETINTERVAL = TimeSpan.FromSeconds(1.1);
		/// <summary>
		/// Each idle tick beyond this much silence counts towards failure.
		/// </summary>
		static readonly TimeSpan TRANSPORTER_TIMEOUT = TimeSpan.FromSeconds(40);
		/// <summary>
		/// Time without an accepted data packet after which diagnostic logging starts.
		/// </summary>
		static readonly TimeSpan TRANSPORTER_TIMEOUT_ACCEPTWARN = TimeSpan.FromSeconds(45);
		/// <summary>
		/// How long the receive timeout stays suspended after the idle timer was found running
		/// late.
		/// </summary>
		static readonly TimeSpan TRANSPORTER_INFREQUENTIDLEDURATION = TimeSpan.FromSeconds(15);
		const int TRANSPORTER_WINDOWSIZE = 8;
		/// <summary>
		/// More buffered packets than this fails the link unless lenient timeouts are on.
		/// </summary>
		const int TRANSPORTER_MAXBUFFEREDPACKETS = 6000;
		static bool globallyLenientTimeouts = false;
		const int TRANSPORTER_MAXLINGERTIME = 10;
		
		/// <summary>
		/// One TimerScheduler per thread priority, shared by all instances.
		/// </summary>
		static Dictionary<ThreadPriority, TimerScheduler> s_timerSchedulerDictionary = new Dictionary<ThreadPriority, TimerScheduler>();

		ScheduledTimer m_idleTimer;

		ThreadPriority m_priority = ThreadPriority.Normal;

		public static bool GlobalLenientTimeouts
		{
			get { return Transporter.globallyLenientTimeouts; }
			set { Transporter.globallyLenientTimeouts = value; }
		}

		public bool InstanceLenientTimouts
		{
			get
			{
				return this.instanceLenientTimeouts;
			}
			set
			{
				this.instanceLenientTimeouts = value;
			}
		}

		public System.Threading.ThreadPriority Priority
		{
			get
			{
				return m_priority;
			}
			set
			{
				// Priority picks the shared scheduler when the idle timer is created on first
				// open, so it is fixed after that.
				if (m_idleTimer != null)
					throw new System.InvalidOperationException("Cannot change priority once started");
				m_priority = value;
			}
		}

		/// <summary>
		/// Total number of packets waiting in bufferedPackets across all instances.
		/// </summary>
		public static int NumTotalBufferedPackets
		{
			get
			{
				return totalNumPackets.Value;
			}
		}

		// ____________________________________________ Static variables

		static ByteCounter globalByteCounter = new ByteCounter();
		static GaltaVan.Diagnostics.ILogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(Transporter));
		/// <summary>
		/// Increased for each buffered packet and decreased on dequeue or on close.
		/// </summary>
		static SynchronizedInt totalNumPackets = new SynchronizedInt();
		/// <summary>
		/// Shared by all instances, which is why calcCheckSum locks it.
		/// </summary>
		static ExtractBuffer tmpChecksumExtractBuffer = new ExtractBuffer();

		// ____________________________________________ Variables
		int nFilledSlots;
		/// <summary>
		/// Ring of sent but unconfirmed packets; currentSlot is the next slot to fill, and the
		/// nFilledSlots slots before it are the unconfirmed ones, oldest first.
		/// </summary>
		UnmanagedPacket[] packets = new UnmanagedPacket[TRANSPORTER_WINDOWSIZE];
		int currentSlot;
		int windowSize = TRANSPORTER_WINDOWSIZE;
		/// <summary>
		/// Count of data packets sent; its low 8 bits are the sequence number, and its low 7 bits
		/// are compared with the peer's acknowledgement.
		/// </summary>
		int packetCounter;
		/// <summary>
		/// nFreeSlots + nFilledSlots stays 6 throughout, so at most 6 of the 8 slots are ever
		/// unconfirmed.
		/// </summary>
		int nFreeSlots = 6;
		/// <summary>
		/// Count of in-order data packets accepted from the peer, sent back as the acknowledgement.
		/// </summary>
		int receiverPacketCounter;
		/// <summary>
		/// Set by sendState; receiverState clears both flags once they are written into any
		/// outgoing header.
		/// </summary>
		bool pendingStateMessage = false;
		bool pendingNak = false;
	   
		/// <summary>
		/// Packets that arrived while all slots were in use, kept in arrival order.
		/// </summary>
		Queue bufferedPackets = new Queue();
		bool sendIdlePackets = true;
		bool receiveIdlePackets = true;
		bool linger = false;
		bool instanceLenientTimeouts = false;
		bool hasTimeLastReceivedPacket;
		TickCount timeLastReceivedPacket;
		bool failed = false;
		bool m_hasTimeLastAcceptedPacket;
		TickCount m_timeLastAcceptedPacket;
		bool m_loggedAcceptWarn;
		int m_timeoutCounterAcceptWarn;
		ByteCounter byteCounter = new ByteCounter();
		
		/// <summary>
		/// Set when the idle timer ran at least 2 s late; suppresses the receive timeout until
		/// timeToLowerInfrequentIdle.
		/// </summary>
		bool infrequentIdle;
		TickCount timeToLowerInfrequentIdle;
		bool hasTimeLastIdle;
		TickCount timeLastIdle;
		int timeoutCounter = 0;
		/// <summary>
		/// Signalled when a confirmation frees slots and nothing is queued; waitTillPacketConfirmed
		/// waits on it.
		/// </summary>
		GaltaVan.Util.EventSemaphore eventPacketConfirmed = new GaltaVan.Util.EventSemaphore();
		TickCount timeLastTransmit;
		bool hasTimeLastTransmit = false;
		protected BuildBufferPool buildBufferPool = new BuildBufferPool();
		bool retransmittedRecently;
		TickCount timeAllowRetransmit;
		ExtractBuffer tmpExtractBuffer = new ExtractBuffer();
		UnmanagedPacket tmpPacket = new UnmanagedPacket();
		TickCount? m_timeLastLogAcceptInfo;

		// debug
		int nAcceptedPackets = 0;
		int nRejectedPackets = 0;
		int nNaks = 0;
        GaltaVan.Util.HangDetector hd_relayBackwardPacket = new GaltaVan.Util.HangDetector();
		int dbgHisState;
		int dbgDataLen;
		int dbgHisSentPacketCount;
		int dbgRecvPacketCount;
		int dbgOurSentPacketCount;

		// ____________________________________________ Constructers
		public Transporter(ReceiverSocket unreliableSocket) : base(unreliableSocket)
		{
			// Slots are allocated once and reused for every packet placed in them.
			for(int c=0; c < packets.Length; c++)
			{
				packets[c] = new UnmanagedPacket();
			}
		}

		private bool UseLenientTimeouts
		{
			get
			{
				// Either switch disables both the receive timeout and the buffer-overflow failure.
				return Transporter.globallyLenientTimeouts || this.instanceLenientTimeouts;
			}
		}

		// ____________________________________________ Static methods
		static int calcCheckSum(byte[] data, int nIntDatas, int start)
		{
			// The extract buffer is static and shared, so it is locked for the whole computation.
			lock (tmpChecksumExtractBuffer)
			{
				// Starts at 66 and, for each 32-bit word, rotates the key left by one bit and XORs
				// the word in. With one word v, 66 rotates to 132 and the result is 132 ^ v.
				int key = 66;
				tmpChecksumExtractBuffer.setInput(data, nIntDatas * 4, start);

				for (int c = 0; c < nIntDatas; c++)
				{
					// (key >> 31) & 1 brings the top bit back in at bit 0, which the arithmetic
					// shift alone would not do.
					key = (key << 1) | ((key >> 31) & 1);
					key ^= tmpChecksumExtractBuffer.readInt32();
				}
				return key;
			}
		}

		// ____________________________________________ Functions

		private byte receiverState()
		{
			// Low 7 bits are receiverPacketCounter and bit 7 is the pending NAK; with counter 133
			// and a NAK pending, 133 & 127 = 5, and 5 | 128 = 133.
			byte retRes = (byte)(((byte)(receiverPacketCounter & 127)) | ((byte)(pendingNak ? 128 : 0)));
			// Any header carrying this byte delivers the acknowledgement, so the pending flags are
			// cleared here rather than by each caller.
			pendingNak = pendingStateMessage = false;

			return retRes;
		}

		private void transmitPacketSlot(int slotNo)
		{
			BuildBuffer buffer;

			lock (this)
			{
				try
				{
					buffer = buildBufferPool.getBuildBufferSynchronized();

					Packet packet = packets[slotNo];
					int nDataBytes = packet.Length;
					// Distance back from currentSlot; a slot equal to currentSlot is a full window
					// (8) back. With currentSlot 2 and slotNo 7: 2 - 7 + 8 = 3.
					int relSlotNo = currentSlot - slotNo + (slotNo >= currentSlot ? windowSize : 0);
					// The newest packet, one slot back, gets packetCounter - 1, which is the
					// counter value before memorizeAndTransmitPacket increased it.
					int slotPacketCounter = packetCounter - relSlotNo;
					byte monoState = receiverState();
					buffer.appendByte(monoState);
					buffer.appendInt16(nDataBytes);
					buffer.appendByte((byte)slotPacketCounter);
					buffer.appendPacket(packet);
					// Header plus data is padded with zero bytes to a multiple of 4; with 5 data
					// bytes, 9 becomes 12 and 3 zeros are added.
					int nDataBytesTotalAlign4 = 4 + nDataBytes;
					for (; (nDataBytesTotalAlign4 & 3) != 0; nDataBytesTotalAlign4++)
						buffer.appendByte(0);

					Packet tmpPacket = buffer.toPacket();
					// The checksum covers header, data and padding, and is appended after them as
					// the final word.
					int checkSum = calcCheckSum(tmpPacket.Data,
						nDataBytesTotalAlign4 / 4,
						tmpPacket.start);

					buffer.appendInt32(checkSum);
					nDataBytesTotalAlign4 += 4;

					try
					{
						// Send errors are only logged, so the slot stays unconfirmed until it is
						// acknowledged or resent.
						relayForwardPacket(buffer.toPacketAndFlush(), 0);
					}
					catch (Exception e)
					{
						dbgLogger.Error("Caught exception when relaying forward packet", e);
					}

					// Per-packet logging runs only while m_timeoutCounterAcceptWarn > 0, that is,
					// after a long stretch without accepted packets.
					if (m_timeoutCounterAcceptWarn > 0)
					{
						if (dbgLogger.IsInfoEnabled)
							dbgLogger.Info(string.Format("Transmitted packet slot {0}. receiverState: {1}, packetCounter: {2}", slotNo, monoState, packetCounter));
					}

					buildBufferPool.returnObjectSynchronized(buffer);
				}
				catch (System.IO.EndOfStreamException e)
				{
					// Do nothing
				}
			}
		}

		private void memorizeAndTransmitPacket(Packet packet)
		{
			int curSlotNo;

			lock (this)
			{
				curSlotNo = currentSlot;
				// Both callers check nFreeSlots > 0 before calling.
				packets[curSlotNo].CopyData(packet);
				
				currentSlot++;

				if (currentSlot >= windowSize)
					currentSlot = 0;

				nFreeSlots--;
				nFilledSlots++;
				packetCounter++;

				// Sent after packetCounter was increased, so transmitPacketSlot derives this
				// packet's sequence number as packetCounter - 1.
				transmitPacketSlot(curSlotNo);
				
				timeLastTransmit = TickCount.Now;
				hasTimeLastTransmit = true;
			}
		}

		private void bufferPacket(Packet packet)
		{
			lock (this)
			{
				bufferedPackets.Enqueue(new UnmanagedPacket(packet));
				totalNumPackets.Increase();
			}
		}

		private void transmitState()
		{
			byte state;
			BuildBuffer buffer;

			lock (this)
			{
				try
				{
					buffer = buildBufferPool.getBuildBufferSynchronized();

					state = this.receiverState();
					buffer.appendByte(state);
					// A zero data length marks a state-only packet. Its sequence byte is the next
					// number to be sent, which lets the peer detect that the last data packet was
					// lost.
					buffer.appendInt16(0);
					byte monoCounter = (byte)packetCounter;
					buffer.appendByte(monoCounter);

					Packet tmpPacket = buffer.toPacket();
					// The checksum covers the single header word, so a state packet is 8 bytes,
					// the minimum the receiver accepts.
					int checkSum = calcCheckSum(tmpPacket.Data, 1, tmpPacket.start);
					buffer.appendInt32(checkSum);

					try
					{
						relayForwardPacket(buffer.toPacketAndFlush(), 0);
					}
					catch (Exception e)
					{
						dbgLogger.Error("Caught exception when relaying forward packet", e);
					}

					if (m_timeoutCounterAcceptWarn > 0)
					{
						if (dbgLogger.IsInfoEnabled)
							dbgLogger.Info(string.Format("Transmitted state. receiverState: {0}, packetCounter: {1}", state, packetCounter));
					}

					buildBufferPool.returnObjectSynchronized(buffer);

					timeLastTransmit = TickCount.Now;
					hasTimeLastTransmit = true;
				}
				catch (System.IO.EndOfStreamException e)
				{
					// Do nothing
				}
			}
		}

		private void sendState(bool nak)
		{
			lock (this)
			{
				pendingStateMessage = true;
				pendingNak |= nak;
			}
		}

		private void confirmPacketsTill(int firstHeHasnt)
		{
			lock (this)
			{
				// Despite the name, this is how many of our packets the peer still lacks. With
				// packetCounter 10, firstHeHasnt 8 and nFilledSlots 4, it is 2, so 2 slots are
				// freed and nFilledSlots becomes 2.
				int nPacketsConfirmed = packetCounter - firstHeHasnt;
				// If the peer lacks at least as many packets as are unconfirmed, nothing new is
				// confirmed; lacking more means an acknowledgement older than the window.
				if (nPacketsConfirmed >= nFilledSlots)
				{
					if (nPacketsConfirmed > nFilledSlots)
					{
						dbgLogger.Warn("Transporter: Very old packet confirmed");
					}
					return;
				}
				// the rest of the thing is possibly, but unlikely (also possibly, but
				// unlikely, confirmed)
				nFreeSlots += (nFilledSlots - nPacketsConfirmed);
				nFilledSlots = nPacketsConfirmed;

				// waitTillPacketConfirmed is woken only once nothing is left queued.
				if (bufferedPackets.Count == 0)
				{
					eventPacketConfirmed.Set();
				}
			}
		}

		private void retransmitAllPackets()
		{
			lock (this)
			{
				// Resends the unconfirmed slots oldest first; with currentSlot 1 and 3 filled
				// slots, that is slots 6, 7 and 0.
				for (int c = nFilledSlots; c > 0; c--)
				{
					int nextSlot = currentSlot - c;
					if (nextSlot < 0)
						nextSlot += windowSize;
					transmitPacketSlot(nextSlot);
				}
				retransmittedRecently = true;
				// Idle clears retransmittedRecently after this time, so a burst of NAKs within 0.5
				// s causes only one retransmission.
				timeAllowRetransmit = TickCount.Now + TRANSPORTER_RETRANSMITDELTATIME;
			}
		}

		private static int ExtendSign(int maskedValue, int lastValidBit)
		{
			if ((maskedValue & lastValidBit) != 0)
			{
				// ORing with -lastValidBit sets every bit from lastValidBit upward; with
				// lastValidBit 64, 127 becomes -1 and 63 stays 63.
				return maskedValue = maskedValue | -lastValidBit;
			}
			return maskedValue;
		}

		private void receivedState(int hisState)
		{
			lock (this)
			{
				bool remoteNak = ((hisState & 128) != 0);

				// calc remote's packet counter
				int packCDiff = ((packetCounter - hisState) & 127);

				// extend sign in order to set the sign bit (bit 8) according to bit 7
				int packCDSigned = ExtendSign(packCDiff, 64);

				// A negative difference means the peer acknowledges packets not yet sent; it is
				// treated as nothing outstanding.
				if (packCDSigned < 0)
				{
					dbgLogger.Warn("Transporter: (N)Acked a nonsent packet");
					packCDSigned = 0;
				}

				// The & 127 above drops the NAK bit and takes the difference modulo 128;
				// packetCounter 10 and a peer count of 7 give 3 outstanding, so firstHeHasnt is 7.
				int firstHeHasnt = packetCounter - packCDSigned;

				confirmPacketsTill(firstHeHasnt);

				// request retransmission
				if (remoteNak && !retransmittedRecently)
				{
					// A NAK resends the whole window unless a retransmission happened within the
					// last 0.5 s.
					retransmitAllPackets();
					nNaks++;
					if (dbgLogger.IsInfoEnabled)
						dbgLogger.Info("Transporter: Retransmitted on request (NAK)");
				}
			}
		}

		private void tryFlushBuffer()
		{
			lock (this)
			{
				// Moves queued packets into slots while any slot is free, keeping their order.
				while (nFreeSlots > 0 && bufferedPackets.Count > 0)
				{
					Packet p = (Packet)bufferedPackets.Dequeue();
					totalNumPackets.Decrease();
					memorizeAndTransmitPacket(p);
				}
			}
		}

		protected override void processForwardPacket(Packet packet, int hSocket)
		{
			// Flushing first lets queued packets leave before this one.
			tryFlushBuffer();

			lock (this)
			{
				// A new packet is queued whenever others are still queued, so it cannot overtake
				// them.
				if (nFreeSlots == 0 || bufferedPackets.Count > 0)
					bufferPacket(packet);
				else
					memorizeAndTransmitPacket(packet);
			}
		}

		protected override void processBackwardPacket(Packet packet, int hFrom)
		{
			try
			{
				// A valid packet is at least 8 bytes (header plus checksum) and a multiple of 4;
				// the local failed below hides the field of the same name.
				int packetLen = packet.Length;

				// sanity check 1: check if len is a multiple of four
				bool failed = (((packetLen & 3) != 0) || packetLen < 8);

				// sanity check 2: check crc
				if (!failed)
				{
					int len_div_four = packetLen / 4;

					int checkSum = calcCheckSum(
						packet.Data,
						len_div_four - 1,
						packet.start);

					// The last word starts at (len/4 - 1) * 4; for a 16-byte packet the checksum
					// covers 3 words and is read from offset 12.
					int nSignedOrphanDatas = (len_div_four - 1) * 4;
					tmpExtractBuffer.setInput(packet.Data,
						packetLen - nSignedOrphanDatas,
						nSignedOrphanDatas + packet.start);
					int hisCheckSum = tmpExtractBuffer.readInt32();			
					failed = (checkSum != hisCheckSum);
				}

				// sanity check 3: check if we're NAKed - request retransmission
				if (failed)
				{
					// A corrupt packet requests retransmission by setting the NAK bit in the next
					// outgoing header.
					sendState(true);
					dbgLogger.Warn("Bad packet");
				}

				// Processing
				if (!failed)
				{
					tmpExtractBuffer.setInput(packet);
					int hisState = tmpExtractBuffer.readByte();
					int dataLen = tmpExtractBuffer.readInt16();
					int hisSentPacketCount = tmpExtractBuffer.readByte();

					bool deliverToReceiver = false;

					dbgHisState = hisState;
					dbgDataLen = dataLen;
					dbgHisSentPacketCount = hisSentPacketCount;
					dbgRecvPacketCount = receiverPacketCounter;
					dbgOurSentPacketCount = packetCounter;

					lock (this)
					{
						TickCount timeNow = TickCount.Now;

						timeLastReceivedPacket = timeNow;
						hasTimeLastReceivedPacket = true;

						// The peer's state byte is applied for every valid packet, whether it
						// carries data or only state.
						receivedState(hisState);	// manage NAK/windows etc

						// Manage sequence numbers:
						int relPackSeqNoSigned = ExtendSign((hisSentPacketCount - receiverPacketCounter) & 255, 128);
						if (m_timeoutCounterAcceptWarn > 0)
						{
							if (dbgLogger.IsInfoEnabled)
								dbgLogger.Info(string.Format("Processing backward packet. hisSentPacketCount: {0}, receiverPacketCounter: {1}, delta: {2}, dataLen: {3}", hisSentPacketCount, receiverPacketCounter, relPackSeqNoSigned, dataLen));
						}

						// (his - ours) & 255, sign-extended at bit 128, gives -128..127: 0 is the
						// expected packet, positive means earlier packets were lost, and negative
						// is a duplicate.
						if (relPackSeqNoSigned > 0)
						{ // we have missed a packet!!!
							if (dbgLogger.IsInfoEnabled)
								dbgLogger.Info("Too new packet. Nacked");
							nRejectedPackets++;
							sendState(true);
						}
						// Only data packets advance receiverPacketCounter; for state packets a
						// positive delta has still sent a NAK above.
						if (dataLen > 0)
						{
							if (relPackSeqNoSigned < 0)
							{ // we have received an old packet more than one times. it will be discarded
								if (dbgLogger.IsInfoEnabled)
									dbgLogger.Info("Old packet discarded");
								nRejectedPackets++;
							}
							if (relPackSeqNoSigned == 0)
							{
								receiverPacketCounter++;
								nAcceptedPackets++;
								// Counts the packet without its 4-byte checksum.
								byteCounter.add(packetLen - 4);											// debug
								lock(globalByteCounter)
								{
									globalByteCounter.add(packetLen - 4);	// debug
								}
								sendState(false);
								deliverToReceiver = true;
							}
						}
						else
						{
							if (relPackSeqNoSigned < 0)
								dbgLogger.Warn("Old state packet");
						}
					}

					// deliver packet (unwrapping header) to receiver
					tmpPacket.Data = packet.Data;
					// tmpPacket is reused on each call as a view into the received buffer; data
					// starts after the 4-byte header and ends after dataLen bytes, dropping
					// padding and checksum.
					tmpPacket.start = packet.start + 4;	// remove header
					tmpPacket.end = tmpPacket.start + dataLen;		// remove padding and footer

					// Delivery upward happens outside lock(this).
					if (deliverToReceiver)
					{
						this.m_timeLastAcceptedPacket = TickCount.Now;
						this.m_hasTimeLastAcceptedPacket = true;
						this.m_loggedAcceptWarn = false;
                        try
                        {
                            using (this.hd_relayBackwardPacket.CommenceDetection())
                            {
                                relayBackwardPacket(tmpPacket, hFrom);
                            }
                        }
                        catch (Exception e)
                        {
                            dbgLogger.Error("Caught exception when relaying backward packet", e);
                        }
					}
				}

				// The state byte may have freed slots, so queued packets go out now; any of them
				// carries the pending acknowledgement in its header.
				tryFlushBuffer();

				// termination
				if (pendingStateMessage)
				{
					// Sends a state-only packet only when no outgoing data packet has already
					// carried the acknowledgement.
					transmitState();
				}
			}
			catch (System.IO.EndOfStreamException e)
			{
				// Do nothing
			}
		}

		private void waitTillPacketConfirmed()
		{
			try
			{
				// Returns once every packet is confirmed, or when the thread is interrupted.
				while (bufferedPackets.Count > 0 || nFilledSlots > 0)
				{
					eventPacketConfirmed.await();
					tryFlushBuffer();
				}
			} catch(ThreadInterruptedException e)
			{
				// Do nothing
			}
		}

		public void setIsServer(bool isServer, bool twoServers)
		{
			// Servers send a state packet at least every 1.1 s. Non-servers check the receive
			// timeout, and with twoServers both sides check it.
			sendIdlePackets = isServer;
			if (twoServers)
				receiveIdlePackets = true;
			else
				receiveIdlePackets = !isServer;
		}

		private void setLinger(bool linger)
		{
			this.linger = linger;
			}

		void Idle()
		{
			if (retransmittedRecently)
			{
				TickCount timeNow = TickCount.Now;

				if (timeNow > timeAllowRetransmit)
					retransmittedRecently = false;
			}

			// debug 
			byteCounter.idle();
			// All the checks below run only while the sender is open.
			if (getSender().IsSenderOpen)
			{
				TickCount timeNow = TickCount.Now;

				// A gap of 2 s or more between ticks means the timer was starved; the receive
				// timeout is then suspended for 15 s so the delay is not taken for a silent peer.
				if (hasTimeLastIdle && timeNow - timeLastIdle >= TimeSpan.FromSeconds(2))
				{
					// We have been gone for a while
					infrequentIdle = true;
					double idleSec = (timeNow - timeLastIdle).TotalSeconds;
					dbgLogger.Warn(string.Format("Infrequent idle. Freeze duration: {0}s", idleSec));
					timeToLowerInfrequentIdle = timeNow + TRANSPORTER_INFREQUENTIDLEDURATION;
				}
				else if (infrequentIdle && timeNow > timeToLowerInfrequentIdle)
					infrequentIdle = false;

				/* Check if we have to send a packet */
				if (sendIdlePackets || nFilledSlots > 0)
				{
					// Non-servers still send state packets while they have unconfirmed packets.
					if (!hasTimeLastTransmit || timeNow - timeLastTransmit > TRANSPORTER_POLLPACKETINTERVAL)
					{
						transmitState();

						if (nRejectedPackets > 0)
						{
							double bad_procent = (100.0 * nRejectedPackets) / (nRejectedPackets + nAcceptedPackets);
							dbgLogger.Debug("rejectedPackets: %" + bad_procent);
						}
					}
				}

				/* Check for timeout */
				if (receiveIdlePackets)
				{
					// The first check only starts the clock.
					if (!hasTimeLastReceivedPacket)
					{
						timeLastReceivedPacket = timeNow;
						hasTimeLastReceivedPacket = true;
					}
					else
					{
						if (!failed && !infrequentIdle)
						{
							// Each tick after more than 40 s of silence increments timeoutCounter;
							// any tick within that time resets it.
							if (timeNow - timeLastReceivedPacket > TRANSPORTER_TIMEOUT && !this.UseLenientTimeouts)
							{
								timeoutCounter++;
								if (dbgLogger.IsInfoEnabled)
									dbgLogger.Info ("Has been a very long time since we got a packet (" + timeoutCounter + ")");
								// The link fails on the 21st consecutive late tick; the timer is
								// stopped and the sender is notified.
								if (timeoutCounter > 20)
								{
									failed = true;
									dbgLogger.Error("Transporter failed because of timeout");

									m_idleTimer.Enabled = false;
									getSender().senderFailed();
								}
							}
							else
							{
								if (timeoutCounter > 0)
								{
									if (dbgLogger.IsInfoEnabled)
										dbgLogger.Info("Connection not lost after all");
								}
								timeoutCounter = 0;
							}
						}
					}
				}

				// Debug stuff
				string dbgInfo;

				if (this.m_hasTimeLastAcceptedPacket)
				{
					if (timeNow - m_timeLastAcceptedPacket > TRANSPORTER_TIMEOUT_ACCEPTWARN)
					{
						// Once no data packet has been accepted for 45 s, this logs at most once
						// per second. A nonzero m_timeoutCounterAcceptWarn also turns on
						// per-packet logging in the send and receive paths.
						if (m_timeLastLogAcceptInfo == null || timeNow - m_timeLastLogAcceptInfo.Value > TimeSpan.FromSeconds(1))
						{
							m_timeLastLogAcceptInfo = timeNow;

							m_timeoutCounterAcceptWarn++;
							if (dbgLogger.IsInfoEnabled)
							{
								dbgInfo = "hisState: " + dbgHisState +
									" dataLen: " + dbgDataLen +
									" hisSentPacketCount: " + dbgHisSentPacketCount +
									" ourRecvPacketCount: " + dbgRecvPacketCount +
									" ourSentPacketCount: " + dbgOurSentPacketCount +
									" ourNumFilledSlots: " + nFilledSlots +
									" ourNumFreeSlots: " + nFreeSlots;

								dbgLogger.Info("Has been a very long time since we accepted a packet (" + m_timeoutCounterAcceptWarn + ")" + "\r\n" + dbgInfo);
							}

							if (m_timeoutCounterAcceptWarn > 20 && !m_loggedAcceptWarn)
							{
								dbgLogger.Warn("Has been a very long time since we accepted a packet");
								m_loggedAcceptWarn = true;
							}
							m_timeoutCounterAcceptWarn++;
						}
					}
					else
					{
						// Normal execution
						m_timeoutCounterAcceptWarn = 0;
						m_timeLastLogAcceptInfo = null;
					}
				}
				else
				{
					// The first tick starts the accept clock.
					m_timeLastAcceptedPacket = TickCount.Now;
					m_hasTimeLastAcceptedPacket = true;
				}

				// Lenient timeouts also suppress the failure on buffer overflow.
				if (!failed && bufferedPackets.Count > TRANSPORTER_MAXBUFFEREDPACKETS && !UseLenientTimeouts)
				{
					failed = true;
					dbgLogger.Error("Transporter failed because of full buffers");

					m_idleTimer.Enabled = false;
					getSender().senderFailed();
				}

				// Recorded for the next tick's lateness check.
				timeLastIdle = timeNow;
				hasTimeLastIdle = true;
			}
		}

		/// <summary>
		/// Exceptions from Idle are logged here and not passed on to the scheduler.
		/// </summary>
		private void idleTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				Idle();
			}
			catch (Exception ex)
			{
				dbgLogger.Error("Idle exception", ex);
			}
		}

		public override void ReceiverOpen(bool open)
		{
			#region forward open
			if (open)
			{
				dbgLogger.Info("Transporter opened");
				
				// The timer is created on the first open and reused afterwards; later opens only
				// re-enable it.
				if (m_idleTimer == null)
				{
					ThreadPriority priority = m_priority;

					TimerScheduler scheduler;
					lock (s_timerSchedulerDictionary)
					{
						if (!s_timerSchedulerDictionary.ContainsKey(priority))
						{
							s_timerSchedulerDictionary[priority] = new TimerScheduler(priority);
						}

						scheduler = s_timerSchedulerDictionary[priority];
					}

					m_idleTimer = new ScheduledTimer(scheduler, new EventHandler(this.idleTimer_Tick), 100);
				}

				m_idleTimer.Enabled = true;
			}
			#endregion

			// relay openning to the next guy up
			base.ReceiverOpen(open);

			#region reverse open
			if (!open)
			{
				// On close, queued packets are dropped and removed from the global count; filled
				// slots are left as they are.
				if (bufferedPackets.Count != 0)
				{
					dbgLogger.Warn("Closed with packets in buffer");
					totalNumPackets.Subtract(bufferedPackets.Count);
					bufferedPackets.Clear();
				}

				if (m_idleTimer != null)
				{
					m_idleTimer.Enabled = false;
				}

				dbgLogger.Info("Transporter closed");
			}
			#endregion

		}

	}
	/// <summary>
	/// Integer counter whose every read and update takes a private lock; used for totalNumPackets.
	/// </summary>
	class SynchronizedInt
	{
		object syncRoot = new object();

		int val = 0;

		internal void Increase()
		{
			lock (syncRoot)
			{
				val++;
			}
		}

		internal void Decrease()
		{
			lock (syncRoot)
			{
				val--;
			}
		}

		internal void Add(int op)
		{
			lock (syncRoot)
			{
				val += op;
			}
		}

		internal void Subtract(int op)
		{
			lock (syncRoot)
			{
				val -= op;
			}
		}

		internal int Value
		{
			get
			{
				int returnVal;

				lock (syncRoot)
				{
					returnVal = val;
				}

				return returnVal;
			}
		}
	}
}
