/*
 * A Packet over its own byte array that Dispose hands back to its owning pool, if it has one.
 */
namespace GaltaVan.Com
{
	using GaltaVan.Util;
	using System.Net.Sockets;

	public class PooledPacket : Packet
	{
		internal PooledPacket( PacketPool pool, int size )
			: base( new byte[size] )
		{
			this.pool = pool;
		}

		public PacketPool Pool
		{
			get
			{
				return pool;
			}
		}

		/// <summary>
		/// Copies length bytes from data at offset to the front of this array, last byte first.
		/// Length must not exceed this array's size.
		/// </summary>
		public void SetData( byte[] data, int offset, int length ) 
		{
		    int i = length;
		    while( --i >= 0 ) 
		    {
			    this.data[i] = data[i + offset];
			}
			
			end = length;
			start = 0;
		}
		
		public void SetData( Packet packet ) 
		{
		    SetData( packet.Data, packet.start, packet.Length );
		}

		public override void Dispose()
		{
			if ( pool != null )
				pool.ReturnPacketSynchronized( this );
		}

		internal bool isInPool = false;

		private PacketPool pool;

	}
}
