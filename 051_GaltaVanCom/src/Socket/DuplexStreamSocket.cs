/*
 * Carries packets over a stream as length-prefixed frames, with one thread for each direction.
 * receiveForwardPacket prefixes each forward packet with a 4-byte little-endian length and queues
 * both into the Writer's buffer under the Writer's lock; the writer thread drains that buffer to
 * the stream in chunks. The reader thread fills a growable buffer from the stream, cuts out
 * complete frames and relays each one backward. ReceiverOpen(true) starts both threads and
 * ReceiverOpen(false) sets terminating and closes the DuplexStream; a read, write or overflow
 * failure marks the receiver failed and closes the socket.
 */
namespace GaltaVan.Com.Socket
{
    using System;
    using GaltaVan.Com;
    using System.Threading;
    using System.IO;
    
    public class DuplexStreamSocket : ReceiverSocket {
        private const int DEFAULT_READ_BUFFER_SIZE = 8192;
        private const int DEFAULT_WRITE_BUFFER_SIZE = 8192;
        /// <summary>
        /// Caps both the length accepted in an incoming frame header and the total bytes queued for
        /// writing; going over either fails the socket.
        /// </summary>
        private const int MAX_WRITE_BUFFER_SIZE = 10000000;
        private byte[] buffer = new byte[DEFAULT_READ_BUFFER_SIZE];
        /// <summary>
        /// Scratch space for an outgoing length prefix; shared across calls, so it is only touched
        /// under the Writer's lock.
        /// </summary>
        private byte[] tmpBytes4 = new byte[4];
        private Reader reader;
        private Writer writer;
        private Thread readerThread;
        private Thread writerThread;
        private DuplexStream duplexStream;
        internal System.IO.Stream stream;
        /// <summary>
        /// Reused for every incoming frame; it points into the read buffer instead of holding a
        /// copy.
        /// </summary>
        private UnmanagedPacket backwardPacket = new UnmanagedPacket();
        private int id = blehCount++;
        private bool shouldFlush;
        private string name;
        /// <summary>
        /// Count of bytes in buffer that are read but not yet consumed; a frame always starts at
        /// index 0.
        /// </summary>
        private int bufferPosition;
        /// <summary>
        /// Set by ReceiverOpen(false); both thread loops poll it through shouldTerminate and stop.
        /// </summary>
        private bool terminating;
        private static int blehCount;
        private static int streamCount;
        
        public DuplexStreamSocket(DuplexStream duplexStream) {
            this.duplexStream = duplexStream;
            this.stream = duplexStream.getStream();
            this.reader = new Reader(this);
            this.writer = new Writer(this);
        }
        
        public string Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }
        
        public override void ReceiverOpen(bool open) {
            lock(this) {
                // The null check means repeated open calls start the threads only once.
                if (open && this.readerThread == null) {
                    this.readerThread = new GaltaVan.Util.ThreadEx(new System.Threading.ThreadStart(this.reader.run)).Thread;
                    this.writerThread = new GaltaVan.Util.ThreadEx(new System.Threading.ThreadStart(this.writer.run)).Thread;
                    
                    if (name != null) {
                        this.readerThread.Name = this.name + " reader";
                        this.writerThread.Name = this.name + " writer";
                    } else {
                        // streamCount numbers unnamed sockets only; named ones do not advance it.
                        this.readerThread.Name = "DuplexStream reader " + streamCount;
                        this.writerThread.Name = "DuplexStream writer " + streamCount;
                        ++streamCount;
                    }
                    this.readerThread.Start();
                    this.writerThread.Start();
                }
                base.ReceiverOpen(open);
                // Runs only for a socket that has started threads and is not already terminating,
                // so a second close does nothing. An IOException from closing the stream is
                // ignored because the socket is shutting down anyway.
                if (!open && this.readerThread != null && !this.terminating) {
                    this.terminating = true;
                    try {
                        this.duplexStream.close();
                    } catch(IOException) {
                    }
                    this.readerThread = null;
                    this.writerThread = null;
                }
            }
        }
        
        public bool ShouldFlush {
            set {
                this.shouldFlush = value;
            }
        }
        
        public override void receiveForwardPacket(Packet packet, int hSocket) {
            lock(this.writer) {
                // The frame is the 4-byte length followed by the payload; for a 300-byte packet
                // the prefix is 0x2C, 0x01, 0x00, 0x00.
                int length = packet.end - packet.start;
                this.tmpBytes4[0] = (byte)(length & 0xFF);           /* low byte of 4-byte length */
                this.tmpBytes4[1] = (byte)((length >> 8) & 0xFF);    /* next byte of 4-byte length */
                this.tmpBytes4[2] = (byte)((length >> 16) & 0xFF);   /* next byte of 4-byte length */
                this.tmpBytes4[3] = (byte)((length >> 24) & 0xFF);   /* high byte of 4-byte length */
                this.writer.WriteBuffer(this.tmpBytes4, 0, 4);
                this.writer.WriteBuffer(packet.Data, packet.start, length);

                // Both parts are queued under one lock so frames from different callers never
                // interleave; the pulse wakes the writer thread if it is waiting on an empty
                // buffer.
                System.Threading.Monitor.PulseAll(this.writer); 
            }
        }
        
        public override bool isSuccessfullyConnected() {
            return this.duplexStream != null && !this.hasReceiverFailed();
        }
        
        internal bool shouldTerminate() {
            return this.terminating;
        }

        /// <summary>
        /// Performs one stream read, then relays every complete frame now in the buffer. Returns
        /// false when terminating or after a failure; end of stream, IOException and
        /// ObjectDisposedException end it quietly, while other exceptions are reported first.
        /// </summary>
        private bool tryToReceivePacket() {
            try {
                int n = this.buffer.Length;
                // A full buffer is reallocated before reading so the read has room; toRead is
                // capped at the length the buffer had before this step.
                if (this.bufferPosition == this.buffer.Length) {
                    this.buffer = GaltaVan.Util.MemUtilities.realloc(this.buffer);
                }
                int remainingRoom = this.buffer.Length - this.bufferPosition;
                int toRead = remainingRoom < n ? remainingRoom : n;
                if (this.shouldTerminate()) {
                    return false;
                }
                int bytesReceived = this.stream.Read(this.buffer, this.bufferPosition, toRead);
                // A zero-length read means the peer has closed; raising it as an IOException sends
                // it through the same failure path as any other stream error.
                if (bytesReceived <= 0) {
                    throw new IOException("End of stream");
                }
                this.bufferPosition += bytesReceived;
                if (this.shouldTerminate()) {
                    return false;
                }
                // May loop several times when one read delivers several frames, and breaks out
                // leaving a partial frame at the front for the next read.
                while (this.bufferPosition >= 4) {     // is the array size of 4-byte packet length filled? (at least)
                    int b0 = this.buffer[0];
                    int b1 = this.buffer[1];
                    int b2 = this.buffer[2];
                    int b3 = this.buffer[3];
                    // Little-endian: bytes 0x10, 0x00, 0x00, 0x00 give 16. A high byte of 0x80 or
                    // more makes the value negative, which is rejected.
                    int packetLength = (b3 << 24) | (b2 << 16) | (b1 << 8) | b0;
                    if (packetLength < 0 || packetLength > MAX_WRITE_BUFFER_SIZE) {
                        throw new IOException("Invalid packet length: " + packetLength);
                    }
                    if (this.bufferPosition < 4 + packetLength) {
                        break;   /*wait for more chars since full packet length hasn't arrived yet*/
                    }
                    // The relayed packet is the live read buffer, which is shifted as soon as the
                    // call returns, so a receiver that needs the bytes later must copy them during
                    // the call.
                    this.backwardPacket.Data = this.buffer;
                    this.backwardPacket.start = 4;
                    this.backwardPacket.end = this.backwardPacket.start + packetLength;
                    try {
                        this.relayBackwardPacket(this.backwardPacket, 0);
                    }
                    catch(IOException ioe) {
                        // Wrapped so that an IOException thrown further along the chain is
                        // reported as unexpected instead of being taken for a failure of this
                        // stream.
                        throw new Exception("IOException occurred while relaying backward packet.", ioe);
                    }
                    // Moves the unconsumed tail to index 0; with 30 bytes buffered and a 16-byte
                    // frame, nOffset is 20 and 10 bytes move down.
                    int nOffset = 4 + packetLength;
                    System.Array.Copy(this.buffer, nOffset, this.buffer, 0, this.bufferPosition - nOffset);
                    this.bufferPosition -= nOffset;
                }
                // After a large frame has grown the buffer, it goes back to the default size once
                // what remains fits.
                if (this.buffer.Length > DEFAULT_READ_BUFFER_SIZE && this.bufferPosition < DEFAULT_READ_BUFFER_SIZE) {
                    this.buffer = GaltaVan.Util.MemUtilities.realloc(this.buffer, DEFAULT_READ_BUFFER_SIZE);
                }
                return true;
            }
            catch(System.IO.IOException) {
            }
            catch(System.ObjectDisposedException) {
            }
            catch(Exception e) {
                GaltaVan.Util.Unexpected.exception(e);
            }
            // Failure is reported once, and not for reads broken by a deliberate close.
            if (!this.shouldTerminate() && !this.hasReceiverFailed()) {
                this.receiverFailed();
                this.ReceiverOpen(false);
            }
            return false;
        }
        
        private class Reader {
            private DuplexStreamSocket parent;
            
            public Reader(DuplexStreamSocket parent) {
                this.parent = parent;
            }
            
            public void run() {
                try {
                    // The return value is ignored; a failure ends the loop because it calls
                    // ReceiverOpen(false), which sets terminating.
                    while (!this.parent.shouldTerminate()) {
                        this.parent.tryToReceivePacket();
                    }
                } catch(ThreadAbortException) {
                } catch(Exception e) {
                    GaltaVan.Util.Unexpected.exception(e);
                }
            }
        }
        
        /// <summary>
        /// Collects outgoing frames in writeBuffer from producer threads and sends them to the
        /// stream from its own thread. head is the number of queued bytes, always at the front of
        /// the array. overflown stays set once set: later writes are dropped and the loop ends.
        /// </summary>
        private class Writer {
            private DuplexStreamSocket parent;
            private byte[] writeBuffer = new byte[DEFAULT_WRITE_BUFFER_SIZE];
            int head;
            bool overflown = false;
            private byte[] tmpBuffer = new byte[DEFAULT_WRITE_BUFFER_SIZE];
            
            public Writer(DuplexStreamSocket parent) {
                this.parent = parent;
            }
            
            /// <summary>
            /// Called under the Writer's lock by receiveForwardPacket.
            /// </summary>
            public void WriteBuffer(byte[] data, int start, int length) {
                if (this.overflown) {
                    return;
                }
                int newHead = this.head + length;
                // The cap applies to bytes queued but not yet sent, so a stream slower than its
                // producers eventually fails the socket.
                if (newHead > MAX_WRITE_BUFFER_SIZE) {
                    this.overflown = true;
                    if (!this.parent.hasReceiverFailed()) {
                        this.parent.receiverFailed();
                        this.parent.ReceiverOpen(false);
                    }
                    this.writeBuffer = null;
                    return;
                }
                if (newHead > this.writeBuffer.Length) {
                    // Grows to twice the needed size to leave room; with head 8000 and a 500-byte
                    // write, newHead is 8500 and the array becomes 17000 bytes.
                    this.writeBuffer = GaltaVan.Util.MemUtilities.realloc(this.writeBuffer, newHead * 2);
                }
                System.Array.Copy(data, start, this.writeBuffer, this.head, length);
                this.head += length;
            }
            
            public void run() {
                try {
                    while (!this.parent.shouldTerminate() && !this.overflown) {
                        int chunk = 0;
                        lock(this) {
                            // An empty queue is when a buffer grown by a burst is dropped. The
                            // wait ends on a pulse from receiveForwardPacket or after one second,
                            // so terminating is noticed even when idle.
                            if (this.head == 0) {
                                if (this.writeBuffer.Length > DEFAULT_WRITE_BUFFER_SIZE) {
                                    this.writeBuffer = new byte[DEFAULT_WRITE_BUFFER_SIZE];                               
                                }
                                System.Threading.Monitor.Wait(this, 1000);
                            }
                            
                            if (this.writeBuffer == null) {
                                break;
                            }
                            
                            // At most one tmpBuffer's worth is taken per pass; the rest moves to
                            // the front so head stays a plain count.
                            chunk = System.Math.Min(this.head, this.tmpBuffer.Length);
                            System.Array.Copy(this.writeBuffer, 0, this.tmpBuffer, 0, chunk);
                            
                            if (this.head > chunk) {
                                System.Array.Copy(this.writeBuffer, chunk, this.writeBuffer, 0, this.head - chunk);
                            }
                            
                            this.head -= chunk;                            
                        }
                        // Written outside the lock, so producers can keep queuing while the stream
                        // write blocks.
                        if (chunk > 0) {
                            this.parent.stream.Write(this.tmpBuffer, 0, chunk);
                            if (this.parent.shouldFlush) {
                                this.parent.stream.Flush();
                            }
                        }
                    }
                } catch(ThreadAbortException) {
                } catch(Exception e) {
                    bool acceptableExceptionFound;
                    
                    // Any exception fails the socket unless it is already terminating or failed.
                    if (!this.parent.shouldTerminate() && !this.parent.hasReceiverFailed()) {
                        this.parent.receiverFailed();
                        this.parent.ReceiverOpen(false);
                    }
                    
                    // IOException, ObjectDisposedException and an InvalidOperationException whose
                    // message contains "support" are expected when the stream goes away; any other
                    // exception is also reported.
                    acceptableExceptionFound = false;
                    if( e is IOException) {
                        acceptableExceptionFound = true;
                    }
                    if( e is ObjectDisposedException) {
                        acceptableExceptionFound = true;
                    }
                    if( e is System.InvalidOperationException && e.Message.Contains( "support" ) ) {
                        acceptableExceptionFound = true;
                    }
                    if (!acceptableExceptionFound)
                        GaltaVan.Util.Unexpected.exception( e );
                }
            }
        }
    }
}
