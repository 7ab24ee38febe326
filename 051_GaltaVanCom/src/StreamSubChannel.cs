/*
 * Multiplexes many two-way streams over one underlying stream. Every write goes out as frames of a
 * 32-bit channel id, a 16-bit length and that many payload bytes; channel -1 is a sideband that
 * carries open and close commands. One receive thread in SubStreamer reads each frame header and
 * hands the payload to that channel's SubStream, whose Read pulls the bytes straight from the
 * underlying stream while the receive thread waits. Client picks a free id, registers the
 * SubStream and sends an open command; Server's sideband handler creates the matching SubStream
 * and queues it for accept.
 */
namespace GaltaVan.Com
{
   using System;
   using System.Collections;
   using System.Threading;
   
   public class StreamSubChannel
   {
      private const int DEFAULT_COMMON_BUFFER_SIZE = 2048;

      /// <summary>
      /// Frames on this id go to handlers registered with addSideband instead of a SubStream.
      /// </summary>
      private const int ID_SIDEBAND = -1;

      public delegate void SidebandEventHandler( DataReader reader );

      private const int COMMAND_OPEN_CHANNEL = 1;
      private const int COMMAND_CLOSE_CHANNEL = 2;

      /// <summary>
      /// Owns the underlying stream for one end. Writes from any thread are serialized by
      /// syncRootWrite. Reading is a handoff: the receive thread publishes the current chunk in
      /// idReaderChannel and channelChunkLength under the SubStream's monitor, and that stream's
      /// reader consumes it directly from actualStream. readerException and shouldTerminate let
      /// waiting readers end when the receive thread stops.
      /// </summary>
      private class SubStreamer {
          private System.IO.Stream actualStream;
          private DataReader reader;
          private DataWriter writer;
          private Hashtable sidebands = new Hashtable();
          private Hashtable subStreams = Hashtable.Synchronized(new Hashtable());
          /// <summary>
          /// -1 while no chunk is waiting to be consumed; otherwise the channel whose reader may
          /// read now.
          /// </summary>
          private int idReaderChannel = -1;
          private bool isStarted;
          private bool shouldTerminate;
          private string name;
          internal object owner;
          private object syncRootWrite = false;
          private object syncRootRead = false;
          /// <summary>
          /// Payload bytes of the current chunk still unread from actualStream.
          /// </summary>
          private int channelChunkLength;
          private Exception readerException;
          /// <summary>
          /// Reused as the lookup key for every incoming frame; only the receive thread uses it.
          /// </summary>
          private GaltaVan.Util.MutableInt tmpInt = new GaltaVan.Util.MutableInt();
          internal event EventHandler OnFailed;
          internal event EventHandler OnClosed;
          
          internal SubStreamer(System.IO.Stream actualStream) {
              this.actualStream = actualStream;
              this.reader = new DataReader(actualStream);
              this.writer = new DataWriter(actualStream);
          }
          
          internal string Name {
              set {
                  this.name = value;
              }
          }
          
          internal object Owner {
              set {
                  owner = value;
              }
          }
          
          /// <summary>
          /// A second start throws, so each SubStreamer has at most one receive thread; it is a
          /// background thread and does not keep the process alive.
          /// </summary>
          internal void start() {
              if (this.isStarted)
                  throw new Exception("Started twice");
              this.isStarted = true;
              GaltaVan.Util.ThreadEx thread = new GaltaVan.Util.ThreadEx(new System.Threading.ThreadStart(this.run));
              thread.Name = "SubChannel receiver " + (this.name != null ? ("\"" + this.name + "\"") : "");
              thread.IsBackground = true;
              thread.Start();
          }
          
          internal void stop() {
              // Set before the stream is closed so the receive loop and waiting readers see it at
              // their next check.
              shouldTerminate = true;
              actualStream.Close();
          }
          
          internal void addSideband(int idChannel, SidebandEventHandler sideband) {
              sidebands.Add(new GaltaVan.Util.MutableInt(idChannel), sideband);
          }


          /// <summary>
          /// Keys are MutableInt objects; run and removeSubStream look them up with another
          /// MutableInt holding the same id.
          /// </summary>
          internal SubStream addSubstream(int idChannel) {
              Console.WriteLine("SubStreamer: new SubStream");
              SubStream subStream = new SubStream(this, idChannel);
              Console.WriteLine("SubStreamer: newed SubStream. Acquiring lock");
              lock (subStreams) {
                 Console.WriteLine("SubStreamer: Lock acquired");
                 subStreams.Add(new GaltaVan.Util.MutableInt(idChannel), subStream);
              }
              return subStream;
          }
          
          internal void removeSubStream(int idChannel) {
              lock(subStreams) {
                  subStreams.Remove( new GaltaVan.Util.MutableInt( idChannel ) );
              }
          }

          /// <summary>
          /// Closes a channel that the other end has closed, so that a reader waiting on it ends.
          /// </summary>
          internal void closeSubStream(int idChannel) {
              SubStream subStream;
              lock(subStreams) {
                  subStream = (SubStream) subStreams[ new GaltaVan.Util.MutableInt( idChannel ) ];
              }
              if (subStream != null)
                  subStream.Close();
          }
          
          /// <summary>
          /// Runs on the receive thread until stop or a stream failure; frames of size 0 carry no
          /// payload and are skipped.
          /// </summary>
          internal void run() {
        try {
            while (!shouldTerminate) {
                int channelId = reader.readInt32();
                // The length is masked to 0..65535, so a header value of -1 means 65535 bytes.
                int size = reader.readInt16() & 0xFFFF;
                if (shouldTerminate)
                   break;
                if (size != 0) {
                   tmpInt.Value = channelId;
                   SubStream subStream;
                   lock (subStreams) {
                      subStream = (SubStream) subStreams[ tmpInt ];
                   }
                   // Handoff: publish the chunk, wake a reader waiting in read, then wait until
                   // channelChunkLength reaches 0. Meanwhile no further header is read, so every
                   // channel waits behind a reader that is slow to consume.
                   if (subStream != null) {
                      lock (subStream) {
                          this.channelChunkLength = size;
                          this.idReaderChannel = channelId;
                          Monitor.Pulse(subStream);
                          while (channelChunkLength > 0) {
                              Monitor.Wait(subStream, TimeSpan.FromSeconds(10));
                              // Each 10 s without the chunk being drained: a closed stream has the
                              // rest read and dropped so the frame boundary is kept, while an open
                              // one only logs and waits again.
                              if (channelChunkLength > 0) {
                                  if (subStream.IsClosed) {
                                      this.PurgeMessage(channelChunkLength);
                                      channelChunkLength = 0;
                                  } else {
                                      if (shouldTerminate)
                                          break;

                                      Console.WriteLine("StreamSubChannel: Someone ain't listening (id:" + channelId + ")");
                                  }
                              }
                          }
                          // Reset here as well because the loop can end early on shouldTerminate
                          // or a purge.
                          this.idReaderChannel = -1;
                      }
                   } else {
                      // A frame for no registered stream goes to a sideband handler, which reads
                      // the payload itself from reader.
                      SidebandEventHandler sideband = ( SidebandEventHandler ) sidebands[ tmpInt ];
                      if (sideband != null) {
                          sideband(reader);
                      }
                      else {
                          System.Console.WriteLine("Huh? Data to unknown stream:" + channelId);
                          // The payload of an unknown channel is read and thrown away so the next
                          // header is read at the right position.
                          this.PurgeMessage(size);    // read and discard...
                      }
                   }
                }
            }
        }
        catch(Exception e) {
            // Stored so readers waiting in read rethrow it instead of waiting on. If an OnFailed
            // handler throws, the original failure is reported.
            this.readerException = e;
            try {
                if (this.OnFailed != null)
                    this.OnFailed(this, EventArgs.Empty);
            }
            catch(Exception) {
                GaltaVan.Util.ExceptionManager.UnexpectedException(e, true);
            }
        }
        
        // OnClosed is raised after the loop ends, whether by stop or by failure.
        try {
            if (this.OnClosed != null)
                this.OnClosed(this, EventArgs.Empty);
        }
        catch(Exception e) {
            GaltaVan.Util.ExceptionManager.UnexpectedException(e, true);
        }
          }

          private void PurgeMessage(int length)
          {
                byte[] bytes = new byte[length];
                while( length > 0 )
                {
                       int bytesRead = actualStream.Read( bytes, 0, length );
                       // A Read of zero means the peer closed the stream mid-chunk.
                       if( bytesRead <= 0 )
                           throw new System.IO.IOException("Stream closed");
                       length -= bytesRead;
                }
          }

          /// <summary>
          /// Sends count bytes of buffer on idChannel as chunks, each with its own header; the lock
          /// keeps every header next to its payload when several threads write.
          /// </summary>
          internal void write(int idChannel, byte[] buffer, int offset, int count) {
              lock (this.syncRootWrite) {
                  if (count == 0)
                      Console.WriteLine("0 length packet");

                  // A do loop, so a count of 0 still sends one empty header, which the receiver
                  // skips; 70000 bytes go out as 65535 then 4465.
                  do {
                      // Each chunk must fit in 16 bits; the receiver masks the length to 0..65535.
                      int chunk = Math.Min(count, 0xFFFF);
                      writer.writeInt32(idChannel);
                      writer.writeInt16(chunk);
                      actualStream.Write(buffer, offset, chunk);
                      offset += chunk;
                      count -= chunk;
                  } while (count > 0);
              }
          }
          
          /// <summary>
          /// Reads up to count bytes of this channel's current chunk into buffer and returns how
          /// many it read. It returns early when the chunk is used up: with a 100-byte chunk and
          /// count 60, one call returns 60 and the next 40, after which the receive thread is woken
          /// for the next frame.
          /// </summary>
          internal int read(SubStream subStream, byte[] buffer, int offset, int count) {
              int idChannel = subStream.IdChannel;
              int total = 0;
                  lock (subStream) {
                      while (total < count) {
                          int nWaited = 0;
                          // Waits in one-second steps, checking each time for a receive-thread
                          // failure, stop or close, so a reader does not hang after any of them.
                          while (this.idReaderChannel != idChannel) {
                              if (this.readerException != null)
                                  throw this.readerException;
                              if (shouldTerminate)
                                  throw new System.IO.IOException("Stream closed");
                              if (subStream.IsClosed)
                                  throw new System.IO.IOException("Stream closed");
                              Monitor.Wait(subStream, TimeSpan.FromSeconds(1));
                              ++nWaited;
                          }
                          if (this.readerException != null)
                              throw this.readerException;
                          if (shouldTerminate)
                              throw new System.IO.IOException("Stream closed");
                          if (subStream.IsClosed)
                              throw new System.IO.IOException("Stream closed");

                          // Never reads past the current chunk, which would consume the next frame
                          // header.
                          int chunk = Math.Min(count - total, this.channelChunkLength);
                          int n = actualStream.Read(buffer, offset, chunk);

                          // Zero bytes from actualStream means the underlying stream ended inside
                          // a chunk.
                          if (n == 0)
                          {
                              System.Console.WriteLine("read 0 length packet?");
                              throw new System.IO.IOException("Stream closed");
                          }
                          else
                          {
                          if (n < 0)
                              throw new Exception("WTF?");
                          total += n;
                          offset += n;
                          this.channelChunkLength -= n;
                          // The last byte of the chunk ends the handoff: idReaderChannel goes back
                          // to -1 and the pulse lets run read the next header.
                          if (this.channelChunkLength == 0) {
                              this.idReaderChannel = -1;
                              Monitor.Pulse(subStream);
                              break;
                          }
                          }
                      }
                  }
              return total;
          }
      }
      
      /// <summary>
      /// A Stream view of one channel: Read and Write go through the shared SubStreamer with this
      /// channel's id. It cannot seek, and Length and Position return fixed values.
      /// </summary>
      private class SubStream : System.IO.Stream {
          private SubStreamer subStreamer;
          private int idChannel;
          private bool isClosed;

          internal SubStream(SubStreamer subStreamer, int idChannel) {
              this.subStreamer = subStreamer;
              this.idChannel = idChannel;
          }

          internal int IdChannel {
              get {
                  return this.idChannel;
              }
          }
          
          internal bool IsClosed {
                get {
                    return this.isClosed;
                }
          }

          #region System.IO.Stream members
          public override bool CanRead {
              get {
                  return true;
              }
          }
          
          public override bool CanSeek {
              get {
                  return false;
              }
          }
          
          public override bool CanWrite {
              get {
                  return true;
              }
          }
          
          public override long Length {
              get {
                  return 1;
              }
          }
          
          public override long Position {
              get {
                  return 0;
              }
              
              set {
                  throw new System.NotSupportedException("Cannot set Position");
              }
          }
          
          public override long Seek(long positino, System.IO.SeekOrigin origin) {
              throw new System.NotSupportedException("Cannot Seek");
          }
          
          public override void SetLength(long length) {
              throw new System.NotSupportedException("Cannot SetLength");
          }
          
          public override int Read([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] buffer, int offset, int count) {
              return subStreamer.read(this, buffer, offset, count);
          }
          
          public override void Write(byte[] buffer, int offset, int count) {
              subStreamer.write(this.idChannel, buffer, offset, count);
          }
          
          /// <summary>
          /// Removes the channel and wakes any waiter so the receive thread can purge a pending
          /// chunk; a client's channel is then closed at the server too, and its id is free again.
          /// Closing again does nothing, as the id may by then be another channel's.
          /// </summary>
          public override void Close() {
              base.Close();
              if (this.isClosed)
                  return;
              this.isClosed = true;
              this.subStreamer.removeSubStream(this.idChannel);
              lock (this)
                  Monitor.Pulse(this);
              if (this.subStreamer.owner is Client)
                  ((Client) this.subStreamer.owner).closeChannel(this.idChannel);
          }
          
          public override void Flush() {
          }
          #endregion
      }
      
      /// <summary>
      /// Wraps a SubStream as a DuplexStream; open does nothing because the channel already exists,
      /// and close closes the SubStream at most once.
      /// </summary>
      private class SubDuplexStream : DuplexStream {
          private SubStream stream;
          private bool isClosed;
          
          internal SubDuplexStream(SubStream stream) {
              this.stream = stream;
          }
          
          public System.IO.Stream getStream() {
              return stream;
          }
          
          public void open() {
          }
          
          public void close() {
              if (!this.isClosed) {
                  this.isClosed = true;
                  stream.Close();
              }
          }
      }
      
      /// <summary>
      /// The connecting end: open starts the receive thread, and each connect creates a new channel
      /// on the shared stream.
      /// </summary>
      public class Client : StreamClient {
        private DuplexStream duplexStream;
        private SubStreamer subStreamer;
        /// <summary>
        /// Channel ids are taken from this bag in connect and given back in closeChannel, always
        /// under a lock on the bag.
        /// </summary>
        private GaltaVan.Util.IdBag idBag = new GaltaVan.Util.IdBag(0, 65535);
        
        public Client(DuplexStream duplexStream) {
            this.duplexStream = duplexStream;
            this.subStreamer = new SubStreamer(duplexStream.getStream());
            subStreamer.Owner = this;
        }

        /// <summary>
        /// The SubStream is registered before the open command is sent, so frames the server sends
        /// on the new id find it. Returns without waiting for the server to accept.
        /// </summary>
        public DuplexStream connect() 
        {
            Console.WriteLine("StreamSubChannel.connect");
            int idChannel;
            lock (this.idBag)
               idChannel = this.idBag.getId();
            Console.WriteLine("StreamSubChannel: addSubstream");
            SubStream subStream = subStreamer.addSubstream(idChannel); 
            Console.WriteLine("StreamSubChannel: new SubDuplexStream");
            DuplexStream duplexStream = new SubDuplexStream(subStream);
            BuildBuffer bb = new BuildBuffer();
            // The open command payload is the command code followed by the channel id, sent on the
            // sideband channel.
            bb.appendInt32(COMMAND_OPEN_CHANNEL);
            bb.appendInt32(idChannel);
            Packet packet = bb.toPacket();
            Console.WriteLine("connect; Writing");
            subStreamer.write(ID_SIDEBAND, packet.Data, packet.start, packet.Length);
            Console.WriteLine("connect; Written");
            return duplexStream;
        }

        /// <summary>
        /// Sends the close command before the id goes back, so that the server never sees an id
        /// opened again before it is closed; a stream that has gone takes no command.
        /// </summary>
        internal void closeChannel(int idChannel) {
            BuildBuffer bb = new BuildBuffer();
            bb.appendInt32(COMMAND_CLOSE_CHANNEL);
            bb.appendInt32(idChannel);
            Packet packet = bb.toPacket();
            try {
                subStreamer.write(ID_SIDEBAND, packet.Data, packet.start, packet.Length);
            }
            catch (System.IO.IOException) {
                return;
            }
            catch (ObjectDisposedException) {
                return;
            }
            lock (this.idBag)
                this.idBag.returnId(idChannel);
        }

        public string Name {
            set {
                subStreamer.Name = value;
            }
        }
        
        public void open() {
            subStreamer.start();
        }
            
        public void close() {
            // Readers on existing channels then fail with "Stream closed" through shouldTerminate.
            subStreamer.stop();
        }
      }
      
      /// <summary>
      /// The accepting end: open commands arriving on the sideband create channels that accept
      /// hands out in arrival order.
      /// </summary>
      public class Server : StreamServer {
          private DuplexStream duplexStream;
          private SubStreamer subStreamer;
          private System.Collections.ArrayList pendingAccepts = new System.Collections.ArrayList();
          private bool shouldTerminate;

          public Server(DuplexStream duplexStream) {
              this.duplexStream = duplexStream;
              this.subStreamer = new SubStreamer(duplexStream.getStream());
              subStreamer.Owner = this;
              // Only the server registers a sideband handler, so open and close commands are
              // handled on this side only.
              this.subStreamer.addSideband(ID_SIDEBAND, new SidebandEventHandler(onSidebandData));
              // When the receive loop ends the server closes, so callers blocked in accept get an
              // IOException.
              subStreamer.OnClosed += new EventHandler( OnSubStreamClosed );
          }

          /// <summary>
          /// Blocks until an open command has queued a stream or the server is closed; after close
          /// it throws even if streams are still queued.
          /// </summary>
          public DuplexStream accept() {
              lock (this) {
                  while (pendingAccepts.Count == 0 && !shouldTerminate)
                      Monitor.Wait(this);
                  if (shouldTerminate)
                        throw new System.IO.IOException("Server was closed");
                  DuplexStream duplexStream = ( DuplexStream ) pendingAccepts[0];
                  pendingAccepts.RemoveAt(0);
                  return duplexStream;
              }
          }
          
          public string Name {
              set {
                  subStreamer.Name = value;
              }
          }

          public void open() {
              this.duplexStream.open();
              this.subStreamer.start();
          }
          
          public void close() {
              lock (this) {
                  shouldTerminate = true;
                  // PulseAll wakes every accept caller; each sees shouldTerminate and throws.
                  Monitor.PulseAll( this );   
              }
              this.subStreamer.stop();
              this.duplexStream.close();
          }

          /// <summary>
          /// Runs on the receive thread and reads the command straight from the underlying stream.
          /// </summary>
          private void onSidebandData(DataReader reader) {
              int command = reader.readInt32();
              switch(command) {
                 case COMMAND_OPEN_CHANNEL: {
                    int idChannel = reader.readInt32();
                    // Registered here, on the receive thread, before any data frame for this id
                    // can be read, because frames arrive in order on one stream.
                    SubStream subStream = subStreamer.addSubstream(idChannel);
                    DuplexStream duplexStream = new SubDuplexStream(subStream);
                    lock (this) {
                       pendingAccepts.Add(duplexStream);
                       Monitor.Pulse(this);
                    }
                    break;
                 }
                 case COMMAND_CLOSE_CHANNEL: {
                    int idChannel = reader.readInt32();
                    // Closing the local stream wakes its reader, which then fails with "Stream
                    // closed".
                    subStreamer.closeSubStream(idChannel);
                    return;
                 }
                 default:
                    Console.WriteLine("StreamSubChannel: Unknown command");
                    break;
              }
          }
          
          private void OnSubStreamClosed(object source, EventArgs e)
          {
                 // Raised by SubStreamer.run through OnClosed once the receive loop has ended.
                 close();
          }
      }
      
   }
}
