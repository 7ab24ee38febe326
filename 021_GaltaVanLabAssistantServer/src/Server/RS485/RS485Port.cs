using System;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Server.Server.RS485
{
    using Diagnostics;
    using Com;
    using Com.Socket;
    using Util;
    using global::GaltaVan.Util;

    /// <remarks>
    /// <para>
    /// The RS485Port class is a simple implementation of a RS-485 network
    /// interface. The RS-485 edition currently uses CSMA/CD. Its code
    /// can easily be modified to implement CS or Token Bus instead, and probably
    /// most networks at this level. The main data handling states:
    /// </para>
    /// <list type="bullet">
    /// <item>
    ///    Outgoing packets are routed to the PostPacket method.
    /// </item>
    /// <item>
    ///    Idle polling on the hardware e.g. by calling TrySendBuffer.
    /// </item>
    /// <item>
    ///    CanSendPacket returns false if the hardware cannot physically receive
    ///    a buffer of given size.
    /// </item>
    /// <item>
    ///    On receipt the ReceivedByte method is called.
    /// </item>
    /// </list>
    /// </remarks>
    internal class RS485Port
    {
        private static GaltaVan.Diagnostics.ILogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(RS485Port));

        /// <summary>
        /// The length byte can encode 0..255, but 255 is the start marker on the wire, so data is
        /// capped at 254.
        /// </summary>
        static readonly int MaxPacketDataSize = 254;
        static readonly int PacketOverhead = 7;    //      5 bytes header, 2 bytes CRC
        /// <summary>
        /// 254 + 7 = 261 bytes for the largest unencoded packet.
        /// </summary>
        static readonly int MaxPacketSize = MaxPacketDataSize + PacketOverhead;
        static readonly int BufferedPackets = 50; // As we are busy-waiting we have to 'sleep' every so often
        /// <summary>
        /// 261 * 50 = 13050 bytes of ring space for grouped packets.
        /// </summary>
        static readonly int OutBufferSize = MaxPacketSize * BufferedPackets;
        static readonly double DefaultBaudrate = 57600.0;
        // Characters are transmitted asynchronously 10 bits each (start,8 data,stop)
        static TimeSpan TransmitCharTime = TimeSpan.FromSeconds(10.0/DefaultBaudrate);
        /// <summary>
        /// 30 characters, about 5.2 ms, the shortest random backoff after line activity.
        /// </summary>
        static TimeSpan MinDelay = TimeSpan.FromTicks(TransmitCharTime.Ticks*30);
        /// <summary>
        /// 100 characters, about 17.4 ms, the longest backoff; the retry delay is picked between
        /// MinDelay and this.
        /// </summary>
        static TimeSpan DefaultMaxDelay = TimeSpan.FromTicks(TransmitCharTime.Ticks*100);
        static TimeSpan DefaultGroupTime = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// Without a token for this long, the line is assumed free so a lost token cannot stall
        /// sending forever.
        /// </summary>
        static TimeSpan TokenTimeout = TimeSpan.FromSeconds(10.0);

        /// <summary>
        /// Guards the socket and snooper snapshots and the last-input time, which receive and send
        /// paths share.
        /// </summary>
        private readonly object m_syncRoot = new object();
       
        private ReceiverSocket m_busSocket;			// This interface
        private int m_address;				// This interface address

        private bool m_carrierSense;			// This interface support carrier sense
        private TickCount m_timeOfLastInput;		// Time of last data into interface
        private bool m_validSendTime;			// Sets of following variables are valid
        private bool m_lineIsMine;			// Line is mine, ON during RES sequence

        private bool m_haveToken;			// Have the GAP, normal idle condition
        private TickCount m_tickLastToken;		// ... so we can make sure we didn't lose it

        private TickCount m_earliestTimeOfNextSend;	// Message collision retry time counter.

        /// <summary>
        /// Receives the decoded bytes of one incoming packet: length, address, socket id, data,
        /// checksum.
        /// </summary>
        private byte[] m_buildBuffer = new byte[MaxPacketSize];	// Data is built here
        private int m_buildPos;			// Where it goes next
        private bool m_lastWasMiniHuffman;	// Dle encountered
        private int m_buildLen;			// Length of this packet if we know it

        private byte[] m_postBuffer = new byte[MaxPacketSize];	// Data is built here for immediate send
        /// <summary>
        /// Worst case every byte is escaped into two, plus the two start bytes: 261 * 2 + 2 = 524.
        /// </summary>
        private byte[] m_encodeBuffer = new byte[MaxPacketSize * 2 + 2];	// Encoded data stored here
        private TimeSpan m_maxDelay;			// Stagger time for transmit retry
        private TimeSpan m_minDelay;


        private TimeSpan m_groupTime;			// When grouping how long to wait
        private byte[] m_outBuffer = new byte[OutBufferSize];	// Space for buffering while grouping
        private PostedPacket[] m_bufferedPackets = new PostedPacket[BufferedPackets];

        private List<SocketData> m_sockets = new List<SocketData>();
        private SocketData[] m_socketsArray = new SocketData[0];
        private List<SnooperData> m_snoopers = new List<SnooperData>();
        private SnooperData[] m_snoopersArray = new SnooperData[0];

        private bool m_grouping;			// Have we started grouping something
        private TickCount m_tickOfGroupRelease;		// Evt when group time ends

        private Random m_random = new Random();

        private int m_nBufferedPackets;		// How many packets are buffered now.

        private UnmanagedPacket m_tmpBackwardPacket = new GaltaVan.Com.UnmanagedPacket();
        private UnmanagedPacket m_tmpForwardPacket = new GaltaVan.Com.UnmanagedPacket();

        private int m_nDiscarded;			// Count of discarded packets
        private int m_nBadChecksums;			// Count of packets with bad checksums
        private bool m_hasLoggedOutOfSync;

        private bool m_hasTimeLastOutBufferOverflowReport;
        private double m_timeLastOutBufferOverflowReport;

        /// <summary>
        /// RS485Port
        /// </summary>
        /// <param name="receiver"></param>
        /// <param name="address"></param>
        /// <param name="carrierSense"></param>
        /// <remarks>
        /// <para>
        /// Initializes this RS interface.
        /// </para>
        /// </remarks>
        public RS485Port(ReceiverSocket receiver, int address, bool carrierSense)
        {
            m_busSocket = receiver;
            m_address = address;	// Hardware addr of this interface

            m_carrierSense = carrierSense;	// WaitForTransmitIdle supported

            m_validSendTime = false;
            m_lineIsMine = false;

            m_haveToken = false;		// Start out not having GAP

            // -1 means no packet is in progress; bytes are dropped until a 0xFF start byte
            // arrives.
            m_buildPos = -1;		// Not currently receiving a buffer
            m_lastWasMiniHuffman = false;
            m_buildLen = 0;

            m_timeOfLastInput = TickCount.Now;
            m_tickLastToken = m_timeOfLastInput;

            m_minDelay = MinDelay;
            m_maxDelay = DefaultMaxDelay;

            // Grouping is used only with carrier sense; in token mode packets are never held back
            // for a group.
            if (m_carrierSense)
                m_groupTime = DefaultGroupTime;
            else
                m_groupTime = TimeSpan.FromSeconds(0.0);

            m_nBufferedPackets = 0;

            m_nDiscarded = 0;
            m_nBadChecksums = 0;

            m_sender = new Sender(this, m_busSocket);

            for (int i = 0; i < m_bufferedPackets.Length; i++)
                m_bufferedPackets[i] = new PostedPacket();
		}


        public void Open()
        {
            m_sender.senderOpen(true);
        }

        public void Close()
        {
            m_sender.senderOpen(false);
        }

        private static int DecodeUInt16(byte[] buffer, int offset)
        {
            // Little-endian: bytes 0x34, 0x12 decode to 0x1234.
            int i = (buffer[offset] & 0xff) + ((buffer[offset + 1] & 0xff) << 8);
            return i;
        }

        private static void EncodeByte(byte[] buffer, ref int offset, byte value)
        {
            int i = value& 0xff;

            // Values 254 and 255 become two bytes, 254 then value-254, so 254 -> 254,0 and 255 ->
            // 254,1; no data byte is ever 0xFF.
            if(i >= 254)
            {
                buffer[offset++] = 254;
                buffer[offset++] = (byte)(i - 254);
            }
            else
            {
                buffer[offset++] = (byte)i;
            }
        }

        private static void EncodeUInt16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        private static int CalcCheckSum(byte[] buffer, int offset, int length)
        {
            int chkSum;
            int i, j, loopCount;
            byte headerByte;

            // Seeding with 66 makes an all-zero packet give a nonzero checksum.
            chkSum = 66;			// A bit more random than 0
            loopCount = length / 2;
            for(i = 0; i< loopCount; i++)
            {
                j = DecodeUInt16(buffer, offset);
                chkSum = (chkSum + j) & 0xffff;
                // Each 16-bit word is added, then the sum rotated left one bit, so word order
                // affects the result.
                chkSum = ((chkSum << 1) | (chkSum >> 15)) & 0xffff;
                offset += 2;
            }

            // An odd trailing byte is added once without rotation.
            if((length & 1) != 0) 
            {
                headerByte = buffer[offset];
                chkSum = (chkSum + (headerByte & 0xff)) & 0xffff;
            }
            return chkSum;
        }

        bool CanSendPacket(int length)
        {
            // Check if output buffer has plenty space left
            {
                IMonitoredPort hmp = m_busSocket as IMonitoredPort;
                if (hmp!=null)
                {
                    // The driver holding more than 1000 unsent bytes counts as full; the packet
                    // length is not considered.
                    if(hmp.NumBufferedBytes>1000)
                    {
                        // The warning is limited to once per second so a stuck line does not flood
                        // the log.
                        if (!m_hasTimeLastOutBufferOverflowReport || SystemTime.GetSystemDoubleTime() > m_timeLastOutBufferOverflowReport+1.0)
                        {
                            dbgLogger.Warn("Output buffer overflow");
                            m_timeLastOutBufferOverflowReport = SystemTime.GetSystemDoubleTime();
                            m_hasTimeLastOutBufferOverflowReport = true;
                        }
                        return false;
                    }
                }
            }

                return true;
        }

        void ReceivedByte(byte inByte)			// Receive with 1b packet Dle handling
        {
            lock (m_syncRoot)
            {
                m_timeOfLastInput = TickCount.Now;
                m_validSendTime = false;
            }
            // Any non-start byte outside a packet is a sync loss, logged once until the next start
            // byte.
            if (m_buildPos < 0 && inByte != 255 && !m_hasLoggedOutOfSync)
            {
                dbgLogger.Warn("Stray byte?");
                m_hasLoggedOutOfSync = true;
            }
            if(inByte == 0xff)				// Start of packet header Dle
            {
                // A start byte in mid-packet resets the build, dropping the partial packet.
                if(m_buildPos > 0)
                {
                    dbgLogger.Warn("Packet was interrupted");
                }
                m_buildPos = 0;			// Mark start of a buffer
                m_buildLen = 0;			// Don't know how long it is
                m_lastWasMiniHuffman = false;	// Don't have Dle compression
                m_hasLoggedOutOfSync = false;
                // The wire sends two 0xFF start bytes; each simply resets the build, so the second
                // one is harmless.
                return; // We only allow one Dle. Then don't accept anything until next start packet Dle.
            }
            if(m_buildPos >= 0)			// Accepting data for a buffer
            {
                if(inByte == 254) 		// Don't store the DLE
                {
                    m_lastWasMiniHuffman = true;// Note the Dle encounter
                    return;
                }
            
                if(m_lastWasMiniHuffman)	// Previous char was DLE
                {
                    // Reverses EncodeByte: 254,0 gives 254 and 254 followed by anything else gives
                    // 255.
                    if(inByte == 0)
                    {
                        inByte = 254;	// Replace with the DLE
                    }
                    else
                    {
                        inByte = 0xFF;	// Replace with the start Dle
                    }
                    m_lastWasMiniHuffman = false;
                }
                m_buildBuffer[m_buildPos++] = inByte;// Save the byte

                if(m_buildPos == 1) 		// The first byte is the length
                {
                    int dataLen = m_buildBuffer[0] & 0xff;
                    // A length above 254 cannot be valid, so the frame is dropped and the input
                    // resynchronises on the next start byte.
                    if(dataLen > MaxPacketDataSize)
                    {
                        m_buildPos = -1;	// Length does not fit a packet
                        dbgLogger.Warn("Packet of illegal size");
                        m_hasLoggedOutOfSync = true;
                        return;			// Swallow rest of buffer
                    }
                    // Total bytes expected, e.g. length 10 gives 10 + 7 = 17.
                    m_buildLen = dataLen + PacketOverhead;
                }
                if(m_buildPos == 3)		// Check if packet for us
                {
                    int addrTo = DecodeUInt16(m_buildBuffer, 1);
                    // Address 0 is broadcast and accepted; other addresses are filtered after
                    // three bytes so foreign frames are not checksummed.
                    if(addrTo != 0 && addrTo != m_address)
                    {
                        m_buildPos = -1;	// Not for us (common for RS)
                        dbgLogger.Warn("Packet not for us");
                        m_hasLoggedOutOfSync = true;
                        return;			// Swallow rest of buffer
                    }
                }
                // The checksum covers everything before the trailing two bytes, header included.
                if(m_buildPos >= m_buildLen)
                {
                    int packetChkSum = DecodeUInt16(m_buildBuffer, m_buildPos - 2);	// Chk sum is last 2 chars of packet
                    int chkSum = CalcCheckSum(m_buildBuffer, 0, m_buildLen - 2);	// Not counting chksum itself in length
                    if(chkSum == packetChkSum)
                    {
                        // Buffer is complete
                        int socketId = DecodeUInt16(m_buildBuffer, 3);
                        int length = m_buildBuffer[0]& 0xff;
                        // One packet object is reused for every delivery; receivers must copy data
                        // they keep after returning.
                        m_tmpBackwardPacket.SetData(m_buildBuffer, 5, length);
                        SocketData[] currentSockets;
                        lock (m_syncRoot)
                            currentSockets = m_socketsArray;

                        // Every socket registered under this id receives the packet, then every
                        // snooper does, whatever its id.
                        for (int i = 0; i < currentSockets.Length; i++)
                        {
                            SocketData socketData = currentSockets[i];
                            if (socketData.SocketId == socketId)
                                socketData.Socket.receiveBackwardPacket(m_tmpBackwardPacket, socketId);
                        }

                        SnooperData[] currentSnoopers;
                        lock (m_syncRoot)
                            currentSnoopers = m_snoopersArray;

                        for (int i = 0; i < currentSnoopers.Length; i++)
                        {
                            SnooperData snooperData = currentSnoopers[i];
                            snooperData.Snooper.receiveBackwardPacket(m_tmpBackwardPacket, socketId);
                        }

                    }
                    else
                    {
                        m_nBadChecksums++;
                        dbgLogger.Warn("Bad checksum");
                    }
                    // Good or bad, the build ends here and the next packet must begin with a start
                    // byte.
                    m_buildPos = -1;
                    m_hasLoggedOutOfSync = false;
                }
            }
        }

        TickCount GetTimeOfLastInput()			// Never travels with transmit, avoid deadlock
        {
            lock(m_syncRoot)
            {
                return m_timeOfLastInput;
            }
        }

        bool IsLineFree()					// Transmitter Delay algorithm
        {
            if (m_carrierSense)
            {
                if (!m_validSendTime)
                {
                    // Random backoff in [min, max) ticks after the last input, so stations that
                    // heard the same traffic don't transmit together.
                    long r = m_minDelay.Ticks + m_random.Next((int)m_maxDelay.Ticks - (int)m_minDelay.Ticks);
                    if (r < 2)
                        r = 2;
                    lock (m_syncRoot)
                    {
                        m_earliestTimeOfNextSend = m_timeOfLastInput + TimeSpan.FromTicks(r);
                        m_validSendTime = true;
                    }
                }

                TickCount now = TickCount.Now;
                TimeSpan delta = now - m_earliestTimeOfNextSend;
                // delta>0:   We are past the designated send time, so we can send if the line is free.
                // delta<0:   It's too early to start sending. There might be incoming data that will set a new time. Don't sent.
                if (delta.Ticks >= 0)
                {
                    return true;				// ok, we can send
                }
                // A deadline further away than the maximum delay means the clock or input time
                // went wrong; the time is reset so a new backoff gets picked on the next call.
                if (delta.Ticks < -m_maxDelay.Ticks)
                {
                    m_validSendTime = false;		// Soon incoming data will have been comitted
                    lock (m_syncRoot)
                        m_timeOfLastInput = now;
                }

                return false;
            }

            if (m_haveToken)
            {
                return true;
            }

            TimeSpan timeWithoutToken = TickCount.Now - m_tickLastToken;

            // In token mode, sending is allowed only with the token or after the token timeout.
            return timeWithoutToken > TokenTimeout;
        }

        bool IsLineMine()			// Tell them line is in use - can send again
        {
            return m_lineIsMine;
        }

        private void EncodeData(byte[] src, int srcOffset, byte[] dst, ref int dstIndex, int size)
        {
            for(int i = 0; i < size; i++)
                EncodeByte(dst, ref dstIndex, src[srcOffset+i]);
        }

        private int EncodePacket(byte[] src, int srcOffset, byte[] dst, int dstOffset, int size)
        {
            int dstIndex = dstOffset;

            // Two 0xFF bytes open each frame; escaping keeps 0xFF out of the body, so the receiver
            // syncs on it.
            dst[dstIndex++] = 0xff;		// Start Dle

            dst[dstIndex++] = 0xff;		// Second Dle

            EncodeData(src, srcOffset, dst, ref dstIndex, size);

            return dstIndex - dstOffset; // The total length
        }


        private void BuildPacket(byte[] dst, int dstOffset, int trgAddress, int socketId, byte[] data, int srcOffset, int size)
        {
            // Frame layout: length, target address (LE16), socket id (LE16), data, checksum (LE16)
            // over the first 5 + size bytes.
            dst[dstOffset] = (byte)size;
            EncodeUInt16(dst, dstOffset + 1, trgAddress);
            EncodeUInt16(dst, dstOffset + 3, socketId);
            System.Array.Copy(data, srcOffset, dst, dstOffset + 5, size);

            int chkSum = CalcCheckSum(dst, dstOffset, 5 + size);
            EncodeUInt16(dst, dstOffset + 5 + size, chkSum);
        }

        private bool CouldTransmitImmediately(byte[] data, int srcOffset, int size)
        {
            // Illegal sizes report true only to skip buffering; PostPacket already rejects them
            // before calling this.
            if(size > MaxPacketDataSize || size <= 0)
            {
                return true;	// Sent illegal packet
            }

            // Sending at once is allowed only without grouping and with an empty queue, so posted
            // packets never overtake queued ones.
            if(m_groupTime.Ticks == 0 && CanSendPacket(size+PacketOverhead) && m_nBufferedPackets == 0)
            {
                if(IsLineMine() || IsLineFree())
                {
                    return true;		// Fast path
                }
            }
            return false;
        }

        private void SendPacket(byte[] data, int start, int size)
        {
            // Shared encode and forward buffers mean SendPacket must not run on two threads at
            // once.
            int sizeOfEncodedData = EncodePacket(data, start, m_encodeBuffer, 0, size);
            m_tmpForwardPacket.SetData(m_encodeBuffer, 0, sizeOfEncodedData);
            m_sender.Transmit(m_tmpForwardPacket);
        }

        public void PostPacket(int trgAddress, int socketId, byte[] data, int srcOffset, int size)
        {
            if(size > MaxPacketDataSize || size <= 0)
            {
                dbgLogger.Error("Outgoing packet of illegal size was discarded");
                return;
            }

            if(CouldTransmitImmediately(data, srcOffset, size))
            {
                // Fast transmit path
                BuildPacket(m_postBuffer, 0, trgAddress, socketId, data, srcOffset, size);
                SendPacket(m_postBuffer, 0, size+PacketOverhead);
            }
            else
            {
                // Buffer for future transmit
                int bufferSizeNeeded = size+PacketOverhead;
                if(m_nBufferedPackets != 0)
                {
                    // The next slot starts right after the newest packet in the ring.
                    int pos = m_bufferedPackets[m_nBufferedPackets-1].m_packetBufferIndex + m_bufferedPackets[m_nBufferedPackets-1].m_size;
                    while(true)
                    {
                        bool skip = (m_nBufferedPackets >= BufferedPackets);
                        if(!skip)
                        {
                            // Writing here would overlap the oldest queued packet, so that packet
                            // is dropped and the check repeats.
                            if(pos <= m_bufferedPackets[0].m_packetBufferIndex &&
                                pos + bufferSizeNeeded > m_bufferedPackets[0].m_packetBufferIndex)
                            {
                                dbgLogger.Warn("About to discard because of buffer full");
                                skip = true;  // We've wrapped around and are no overwrite oldest buffer
                            }
                            else
                            {
                                // Strict < leaves the last byte unused; if the packet does not fit
                                // before the end it wraps to 0 and is checked again.
                                if((pos+bufferSizeNeeded) < OutBufferSize)
                                    break;	// Room at the end
                                pos = 0;	// Wrap around
                            }
                        }
                        if(skip)		// Need to discard the oldest
                        {
                            // The oldest entry is dropped by shifting the array down; index 0 is
                            // always the next one to send.
                            m_nBufferedPackets--;
                            System.Array.Copy(m_bufferedPackets, 1, m_bufferedPackets, 0, m_nBufferedPackets);
                            dbgLogger.Warn("Packet discarded");
                            m_nDiscarded++;
                        }
                    }
                    m_bufferedPackets[m_nBufferedPackets].m_packetBufferIndex = pos;
                }
                else
                {
                    m_bufferedPackets[0].m_packetBufferIndex = 0;
                }
                m_bufferedPackets[m_nBufferedPackets].m_size = bufferSizeNeeded;

                // Built unencoded; escaping happens only at send time in SendPacket.
                BuildPacket(m_outBuffer, m_bufferedPackets[m_nBufferedPackets].m_packetBufferIndex, trgAddress, socketId, data, srcOffset, size);
                m_nBufferedPackets++;

                // Group packets
                if(m_groupTime.Ticks > 0 && !m_grouping)
                {
                    m_grouping = true;
                    m_tickOfGroupRelease = TickCount.Now + m_groupTime;
                }
            }
        }

        public void TrySendBuffer()				// Poll at idle time (or interrupt)
        {
            if(m_grouping)
            {
                TickCount tNow = TickCount.Now;
                // Until the group time ends, nothing is sent, so queued packets go out together.
                if((tNow - m_tickOfGroupRelease).Ticks < 0)
                    return;
            }

            while(m_nBufferedPackets > 0 && (IsLineMine() || IsLineFree()))
            {
                // Stops without dropping anything when the driver is full, so the packet is
                // retried on the next poll.
                if(!CanSendPacket(m_bufferedPackets[0].m_size))
                {
                    return; // Network input buffer full
                }
                SendPacket(m_outBuffer, m_bufferedPackets[0].m_packetBufferIndex, m_bufferedPackets[0].m_size);
                m_nBufferedPackets--;
                if(m_nBufferedPackets > 0)
                {
                    System.Array.Copy(m_bufferedPackets, 1, m_bufferedPackets, 0, m_nBufferedPackets);
                }
                // After any packet is sent the group is released, and later posts start a new
                // window.
                m_grouping = false;
            }
        }

        public void SetToken(bool token)		// Receive the GAP token
        {
            m_haveToken = token;
            if(token)
            {
                m_tickLastToken = TickCount.Now;
            }
            else
            {
                // Losing the token also ends line ownership.
                m_lineIsMine = false;
            }
        }

        class Sender : ChainedSenderSocket
        {
            private readonly RS485Port m_owner;

			internal Sender( RS485Port owner, ReceiverSocket receiver) : base(receiver)
			{				
                m_owner = owner;
			}

		    internal void Transmit(Packet packet)
		    {
			    base.relayForwardPacket(packet,0);
		    }

	        public override void receiveBackwardPacket(Packet packet, int hFrom)
            {            
			    // Bytes are fed one at a time into the receive state machine, so packets may split
			    // across reads.
			    byte[] buffer= packet.Data;
                int offset= packet.start;
			    int length= packet.Length;
			    for(int i=0;i<length;i++)
                {            
                    m_owner.ReceivedByte(buffer[offset+i]);
                }
			}


            public override void senderFailed()
            {            
                RS485Port.dbgLogger.Error("Sender failed");            
            }			
        }

        private Sender m_sender;

        public class SocketData
        {
            private readonly RS485Port m_owner;

            internal readonly int SocketId;
            internal readonly SenderSocket Socket;
            internal SocketData(RS485Port owner, int socketId, SenderSocket socket)
            {
                m_owner = owner;
                SocketId = socketId;
                Socket = socket;
            }
        }

        public SocketData AddSocket(int socketId, SenderSocket socket)
        {
            SocketData socketData = new SocketData(this, socketId, socket);
            lock (m_syncRoot)
            {
                m_sockets.Add(socketData);
                m_socketsArray = m_sockets.ToArray();
            }

            return socketData;
        }

        public void RemoveSocket(SocketData socketData)
        {
            lock (m_syncRoot)
            {
                m_sockets.Remove(socketData);
                m_socketsArray = m_sockets.ToArray();
            }
        }

        public void RemoveSocket(SenderSocket socket)
        {
            SocketData socketData = FindSocketData(socket);
            if (socketData != null)
                RemoveSocket(socketData);
        }

        private SocketData FindSocketData(SenderSocket socket)
        {
            lock (m_syncRoot)
            {
                for(int i = 0; i < m_sockets.Count; i++)
                {
                    if (m_sockets[i].Socket == socket)
                    {
                        return m_sockets[i];
                    }
                }

                return null;
            }
        }

        public class SnooperData
        {
            private readonly RS485Port m_owner;

            internal readonly SenderSocket Snooper;
            internal SnooperData(RS485Port owner, SenderSocket snooper)
            {
                m_owner = owner;
                Snooper = snooper;
            }
        }

        public SnooperData AddSnooper(SenderSocket snooper)
        {
            SnooperData snooperData = new SnooperData(this, snooper);
            lock (m_syncRoot)
            {
                m_snoopers.Add(snooperData);
                m_snoopersArray = m_snoopers.ToArray();
            }

            return snooperData;
        }

        public void RemoveSnooper(SnooperData snooperData)
        {
            lock (m_syncRoot)
            {
                m_snoopers.Remove(snooperData);
                m_snoopersArray = m_snoopers.ToArray();
            }
        }

        public void RemoveSnooper(SenderSocket snooper)
        {
            SnooperData snooperData = FindSnooperData(snooper);
            if (snooperData != null)
                RemoveSnooper(snooperData);
        }

        private SnooperData FindSnooperData(SenderSocket snooper)
        {
            lock (m_syncRoot)
            {
                for (int i = 0; i < m_snoopers.Count; i++)
                {
                    if (m_snoopers[i].Snooper == snooper)
                    {
                        return m_snoopers[i];
                    }
                }

                return null;
            }
        }

        struct PostedPacket
        {
            internal int m_packetBufferIndex;
            internal int m_size;
        }
    }
}
