/*
 * Pools fixed 200-byte PooledPacket objects through a LossyPool and hands out fresh, unpooled
 * packets for larger requests. GetPacket and ReturnPacket take no lock. The Synchronized variants
 * lock the instance, and the static pair goes through a shared default pool using those locked
 * calls.
 */
namespace GaltaVan.Com
{
	using GaltaVan.Util;

	public class PacketPool
	{
	    private const int DefaultSize = 200;
		private LossyPool pool;

		public PacketPool()
		{
			pool = new LossyPool( new CreateObjectHandler( CreatePacket ), 2000 );
		}
		
		private object CreatePacket() 
		{
		    PooledPacket packet = new PooledPacket( this, DefaultSize );
		    packet.isInPool = true;
		    return packet;
		}

		/// <summary>
		/// Example: a 300-byte request gets a new 300-byte packet whose Pool is null, so
		/// ReturnPacket and Dispose later ignore it.
		/// </summary>
		public PooledPacket GetPacket( int size )
		{
            if (size > DefaultSize )
                return new PooledPacket( null, size );
            
			PooledPacket packet = (PooledPacket)pool.getObject();	
			packet.isInPool = false;
			return packet;
		}

				
		public void ReturnPacket( PooledPacket packet )
		{
		    if ( packet.Pool == null )
		        return;
		        
			packet.isInPool = true;
			pool.returnObject( packet );
		}

		public PooledPacket GetPacketSynchronized( int size )
		{
			lock( this )
			{
				return GetPacket( size );
			}
		}
		
		
		public void ReturnPacketSynchronized( PooledPacket packet )
		{
			lock( this )
			{
				ReturnPacket( packet );
			}
		}

		private static PacketPool defaultPool = new PacketPool();
		
		public static PooledPacket StaticGetPacket( int size ) 
		{
		    return defaultPool.GetPacketSynchronized( size );
		}

		public static void StaticReturnPacket( PooledPacket packet )
		{
		    defaultPool.ReturnPacketSynchronized( packet );
		}
		
	}
}
