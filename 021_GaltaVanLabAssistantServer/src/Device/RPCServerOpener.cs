/*
 * Opens a local RPC server and attaches an RPC client to it on a thread-pool thread. A
 * ServerContext owns a BottomFemaleSocket: its getSocket(true) end is published as ServerSocket,
 * and the constructor that takes a context wraps its getSocket(false) end in an opened
 * ManagedMultiplexerSocket that serves as the socket provider. Start queues Run, which opens the
 * server, builds a client for rpcInfo on a socket from the provider, opens the client, announces
 * it through RemoteDeviceManager and then raises RPCServerOpened. Any exception on that path goes
 * to Unexpected.exception instead of escaping the worker.
 */
using System ;

using GaltaVan.LabAssistant.Devices.Com ;
using GaltaVan.LabAssistant.Devices.Com.Rpc ;
using GaltaVan.LabAssistant.Server.Server ;

using GaltaVan.Com ;
using GaltaVan.Com.Socket ;

using GaltaVan.Util ;

namespace GaltaVan.LabAssistant.Server.Device
{
	public class RPCServerOpener
	{
		public class ServerContext
		{
			internal BottomFemaleSocket bottomFemale = new BottomFemaleSocket( ) ;
			
			internal ServerContext( )
			{
				bottomFemale.Name = "Local RPCServer";
			}
			
			public ReceiverSocket ServerSocket
			{
				get { return bottomFemale.getSocket( true ) ; }
			}
		}

		public RPCServerOpener( SocketProvider provider, RPCServer server, ExtensiveRPCInfo rpcInfo )
		{
			this.provider = provider ;
			this.server = server ;
			this.rpcInfo = rpcInfo ;
		}
		
		private SocketProvider provider ;
		
		private RPCServer server ;
		
		private ExtensiveRPCInfo rpcInfo ;
		
		/// <summary>
		/// Builds its own provider from the context instead of taking one, so the client in Run
		/// talks over the other end of the same socket that ServerContext.ServerSocket exposes.
		/// </summary>
		public RPCServerOpener( ServerContext context, RPCServer server, ExtensiveRPCInfo rpcInfo )
		{
			this.server = server ;
			this.rpcInfo = rpcInfo ;
			
			var top = context.bottomFemale.getSocket( false ) ;
			var parallel = new ManagedMultiplexerSocket( top, 2, 10000, false ) ;
			// The multiplexer is opened here, before Start, so Run can take a socket from the
			// provider straight away.
			parallel.open( true ) ;
			provider = new Server.ManagedMultiplexedSocketProvider( parallel ) ;
		}

		public static ServerContext createServerContext(  )
		{
			ServerContext context = new ServerContext() ;
			return context ;
		}
		
		public void Start( )
		{
			ThreadPoolEx.QueueUserWorkItem( Run );
		}
		
		private void Run( object state )
		{
			try
			{
				// The server is opened before the client is created and opened, so the client side
				// has something to connect to.
				server.open( ) ;
				
				ReceiverSocket rpcSocket = provider.getSocket() ;
				RPCClient client = RPCFactory.createRPC( rpcSocket, rpcInfo ) ;
				
				BuildBuffer bb = new BuildBuffer() ;
				rpcInfo.streamTo( bb ) ;
				
				client.open( ) ;
				RemoteDeviceManager.multicastClientConnected( client ) ;
				
				// The event fires only after the client is open and has been announced, and only
				// if a handler is attached.
				if ( RPCServerOpened != null )
					RPCServerOpened( server, client ) ;
			}
			catch ( Exception ex )
			{
				Unexpected.exception( ex ) ;
			}
		}
		
		public event RPCServerOpenedEventHandler RPCServerOpened ;
	}
}
