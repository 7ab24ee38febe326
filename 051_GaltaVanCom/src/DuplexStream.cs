/*
 * Packets describe a slice of a byte array as the half-open range [start, end), so Length is end
 * minus start and the array may hold more bytes than the slice. Packet exposes its array
 * read-only, while UnmanagedPacket lets callers swap the array, point the packet at an outside
 * range, or copy bytes into its own array from index 0.
 */
namespace GaltaVan.Com
{
    using System;
    
    public class Packet : IDisposable {
        protected byte [] data;
        public int start;
        public int end;
        
        protected Packet() {
            this.data = new byte [100];
        }
        
        protected Packet(byte [] data) {
            this.data = data;
            this.start = 0;
            this.end = data.Length;
        }
        
        protected Packet(Packet src) {
            // Takes the range bounds from src and its array as returned by MemUtilities.copy.
            this.data = GaltaVan.Util.MemUtilities.copy(src.data);
            this.start = src.start;
            this.end = src.end;
        }
        
        public byte[] Data {
            get {
                return this.data;
            }
        }
        
        public int Length {
            get {
                return this.end - this.start;
            }
        }
        
        public virtual void Dispose() {
        }
    }
    
    public class UnmanagedPacket : Packet
    {
       public UnmanagedPacket()
       {
       }

       public UnmanagedPacket( byte [] data )
               : base( data )
       {
       }

       public UnmanagedPacket( Packet source )
               : base( source )
       {
       }

       public new byte[] Data {
             get {
                 return this.data;
             }

             set {
                 this.data = value;
             }
       }

       public void SetData( byte[] data, int start, int length )
       {
           this.data = data;
           this.start = start;
           // end is derived from start, so SetData(buf, 4, 10) gives start 4, end 14 and Length
           // 10.
           this.end = start + length;
       }

       public void CopyData( byte[] data, int start, int size )
       {
          // The array is replaced only when too small, so a larger existing array is reused and
          // bytes past size keep their old contents; the source must hold start + size bytes.
          if (this.data.Length < size)
          {
                this.data = new byte[size];
          }

          for( int i = size-1; i >= 0; --i)
          {
                this.data[i] = data[i+start];
          }

          // After a copy the slice always begins at index 0, whatever start the source had.
          this.end = size;
          this.start = 0;
       }

       public void CopyData( Packet packet )
       {
           CopyData( packet.Data, packet.start, packet.Length );
       }
    }
}
