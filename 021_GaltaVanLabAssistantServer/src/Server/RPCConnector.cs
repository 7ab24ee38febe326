/*
 * Finds RPC devices on a socket bus and brings each one up as an RPC client. Packets on the
 * datagram socket drive discovery: a HelloHereIAm (command 1) records a BusDeviceInfo with an id
 * from socketIds, and a RouterOpened (command 3) carrying this connector's instance id supplies
 * the device's ExtensiveRPCInfo and triggers connectDevice. connectDevice stacks sockets over a
 * bus socket and hands the result to an RPCOpener thread, which creates the client through
 * RPCFactory and announces it. A timer drives Idle, which at most once a second sends the
 * broadcast reset, polls devices still connecting (command 2) and sends queued selective resets.
 * When a device's receiver fails, DeviceComponentFailNotificator removes the device, returns its
 * id and queues ten rounds of forced resets.
 */
using System ;
using System.Net.Sockets ;
using System.Collections ;
using System.IO ;
using System.Threading ;

using GaltaVan.Util ;
using GaltaVan.Diagnostics ;
using GaltaVan.Com ;
using GaltaVan.Com.Socket ;

using GaltaVan.LabAssistant.Devices.Com.Rpc ;
using GaltaVan.LabAssistant.Server.Device ;

namespace GaltaVan.LabAssistant.Server.Server
{
	public class RPCConnector : ChainedSenderSocket
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger( typeof( RPCConnector ) ) ;

		/// <summary>
		/// Sits in a device's socket chain so that a receiver failure on that device also tears
		/// down the connector's record of it.
		/// </summary>
		private class DeviceComponentFailNotificator : LinkSocket
		{
			private RPCConnector owner ;
			private BusDeviceInfo devInfo ;
			
			internal DeviceComponentFailNotificator( RPCConnector owner, ReceiverSocket receiver, BusDeviceInfo devInfo ) : base( receiver )
			{
				this.owner = owner ;
				this.devInfo = devInfo ;
			}
			
			public override void receiverFailed()
			{
				dbgLogger.Info( "Receiver failed. Address:" + devInfo.address ) ;
				// The bus interface is told of the problem before the device is removed.
				owner.socketBusInterface.NotifyProblems() ;
				
				base.receiverFailed() ;
				
				// disconnectDevice runs only for a device that already left the connecting state;
				// a device still negotiating never got a socket in connectDevice.
				if ( !devInfo.connecting )
					owner.disconnectDevice( devInfo ) ;
				
				owner.detachDevice( devInfo.address ) ;
				owner.deleteDevice( devInfo ) ;
				
				// Queued last, after the device record is gone, so Idle resets that address for
				// the next CONNECTOR_NUMRESETS rounds.
				owner.forcedResets.Add( new ForcedReset( devInfo.address ) ) ;
			}
		}
		
		/// <summary>
		/// Idle does its work at most once per interval, however often the timer fires.
		/// </summary>
		private static readonly TimeSpan IDLE_INTERVAL = TimeSpan.FromSeconds( 1.0d ) ;
		private SocketBusInterface socketBusInterface ;
		
		private VanillaTimer idleTimer ;
		/// <summary>
		/// Hands out the per-device socket ids; getId returning 0 is treated as exhausted, and
		/// deleteDevice gives ids back.
		/// </summary>
		private IdBag socketIds ;
		
		/// <summary>
		/// Sent in resets and idle packets, and compared with the id a device reports, to tell
		/// whether that device is already talking to this connector.
		/// </summary>
		private int connectorInstanceId ;

		/// <summary>
		/// Reassigned with the array returned by ArrayUtilities on each add and remove, and
		/// searched linearly by address or slot.
		/// </summary>
		private BusDeviceInfo[] deviceInfos = new BusDeviceInfo[ 0 ] ;

		DateTime timeLastIdle ;
		
		private bool hasTimeLastIdle ;
		
		/// <summary>
		/// connecting stays true from creation until a matching RouterOpened arrives; after that
		/// the device counts as connected.
		/// </summary>
		private class DeviceInfo
		{
			internal int idSocket ;
			internal bool connecting = true ;

			internal ExtensiveRPCInfo extensiveRPCInfo = new ExtensiveRPCInfo( ) ;
			
			internal DeviceInfo( int idSocket, int slot )
			{
				this.idSocket = idSocket ;
				this.extensiveRPCInfo.slot = slot ;
			}
		}
		
		private class BusDeviceInfo : DeviceInfo
		{
			internal int connectProtocolVersion ;
			internal int address ;
			internal ReceiverSocket socket ;
			
			internal BusDeviceInfo( int address, int connectProtocolVersion, int idSocket, int slot ) : base( idSocket, slot )
			{
				this.address = address ;
				this.connectProtocolVersion = connectProtocolVersion ;
			}
		}
		
		/// <summary>
		/// A pending selective reset for one address; Idle decrements nResetsToSend once per round
		/// and sends a reset every round, including the one that removes it.
		/// </summary>
		private class ForcedReset
		{
			internal int address ;
			internal bool jiggleConnectorInstanceId = true ;
			internal int nResetsToSend = CONNECTOR_NUMRESETS ;

			internal ForcedReset( int address )
			{
				this.address = address ;
			}
		}
		
		private ArrayList forcedResets = new ArrayList( ) ;
		
		internal RPCConnector( SocketBusInterface socketBusInterface, ReceiverSocket datagramSocket ) : base( datagramSocket )
		{
			this.socketBusInterface = socketBusInterface ;
			socketIds = new IdBag( 4096, 4096 ) ;
			
			Random rnd = new Random() ;
			do
			{
				// Random.Next never returns a negative value, so the loop only redraws values 0 to
				// 9; the result is at least 10, and connectorInstanceId-1 in sendSelectiveReset
				// cannot overflow.
				connectorInstanceId = rnd.Next() ;
				// Do not allow negative or low numbers and the like.
			} while( Math.Abs( connectorInstanceId ) < CONNECTOR_NUMRESETS ) ;
			
			idleTimer = new VanillaTimer( new EventHandler( idleTimer_Tick ), 100 ) ;
			
			// Sets reseting, so every Idle round broadcasts a reset.
			doReset() ;
		}
		
		
		public void start()
		{
			idleTimer.Enabled = true ;
		}
		
		public void stop()
		{
			idleTimer.Enabled = false ;
		}
		
		/// <summary>
		/// Returns the first record with that address, or null.
		/// </summary>
		private BusDeviceInfo findDeviceInfo( int address )
		{
			for ( int i = 0 ; i < deviceInfos.Length ; i++ )
			{
				if ( deviceInfos[ i ].address == address )
					return deviceInfos[ i ] ;
			}
			
			return null ;
		}
		
		private BusDeviceInfo findDeviceBySlot( int slot )
		{
			for ( int i = 0 ; i < deviceInfos.Length ; i++ )
			{
				if ( deviceInfos[ i ].extensiveRPCInfo.slot == slot )
					return deviceInfos[ i ] ;
			}
			
			return null ;
		}
		
		/// <summary>
		/// Source of idRPCServer values for devices that report none: the first such device gets
		/// 0x20000000, the next 0x20000001.
		/// </summary>
		private int idRPCServerCounter = 0x20000000 ;
		
		/// <summary>
		/// Scratch buffers reused on every packet; toPacketAndFlush empties a build buffer after
		/// each send, so each message starts from an empty buffer.
		/// </summary>
		private GaltaVan.Com.ExtractBuffer tmpExtractBuffer = new GaltaVan.Com.ExtractBuffer() ;
		private GaltaVan.Com.BuildBuffer tmpResetBuildBuffer = new GaltaVan.Com.BuildBuffer() ;
		private GaltaVan.Com.BuildBuffer tmpIdleBuildBuffer = new GaltaVan.Com.BuildBuffer() ;
		
		
		private void detachDevice( int address )
		{
			Console.WriteLine( "detachDevice: " + address ) ;
			// Walks backwards so RemoveAt does not shift entries still to be checked, and removes
			// every record with that address.
			for ( int i = deviceInfos.Length; --i >= 0 ; )
			{
				if ( deviceInfos[ i ].address == address )
				{
					deviceInfos = ArrayUtilities.RemoveAt( deviceInfos, i ) ;
				}
			}
		}
		
		private void deleteDevice( BusDeviceInfo devInfo )
		{
			// An id of 0 never came from socketIds, so there is nothing to return.
			if ( devInfo.idSocket != 0 )
			{
				socketIds.returnId( devInfo.idSocket ) ;
			}
		}
		
		private void disconnectDevice( BusDeviceInfo devInfo )
		{
			ReceiverSocket socket = devInfo.socket ;
			if ( socket != null )
			{
				// The field is cleared before the socket is failed, so a second call for the same
				// device does nothing.
				devInfo.socket = null ;
				socket.receiverFailed() ;
			}
		}
		
		private void connectDevice( BusDeviceInfo devInfo )
		{
			// The bus socket is kept in devInfo so disconnectDevice can fail it later.
			ReceiverSocket busSocket = socketBusInterface.createSocket( devInfo.address, devInfo.idSocket ) ;
			
			devInfo.socket = busSocket ;

			Transporter transporter = new Transporter( busSocket ) ;
			transporter.Priority = ThreadPriority.Highest ;
			transporter.setIsServer( false, false ) ;
			
			// The notificator wraps the transporter, so receiver failures pass through it and
			// trigger the cleanup above.
			DeviceComponentFailNotificator notificator = new DeviceComponentFailNotificator( this, transporter, devInfo ) ;

			ThreadLinkSocket threadLink = new ThreadLinkSocket( notificator ) ;
			threadLink.Name = "RPC-Chain Link" ;

			// The device's idSocket is the sub-address for this chain; the multiplexer on top of
			// it is what RPCOpener draws its socket from.
			SubAddressSocket addressLink = new SubAddressSocket( threadLink, devInfo.idSocket ) ;
			
			ManagedMultiplexerSocket parallelSocket = new ManagedMultiplexerSocket( addressLink, 2, 10000, false, false ) ;
			parallelSocket.open( true ) ;

			Console.WriteLine( "Opening: " + devInfo.address + " ThreadId: " + Thread.CurrentThread.GetHashCode() ) ;
			dbgLogger.Debug( "Opening: " + devInfo.address + " ThreadId: " + Thread.CurrentThread.GetHashCode() ) ;
			// Do the open in a separate thread since it will consume the transporter input stream and block the transporter while doing so
			RPCOpener opener = new RPCOpener( this, parallelSocket, devInfo ) ;
			ThreadEx openerThread = new ThreadEx( new ThreadStart( opener.run ) );
			openerThread.Name = "Single RPC Opener" ;
			openerThread.Start() ;
		}
		
		private class RPCOpener
		{
			private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger( typeof( RPCOpener ) ) ;
			
			private RPCConnector owner ;
			
			private ManagedMultiplexerSocket parallelSocket ;
					
			private DeviceInfo devInfo ;
			
			internal RPCOpener( RPCConnector owner, ManagedMultiplexerSocket parallelSocket, DeviceInfo devInfo )
			{
				this.owner = owner ;
				this.parallelSocket = parallelSocket ;
				this.devInfo = devInfo ;
				
				dbgLogger.Info( "RPCOpener created: idProduct = " + devInfo.extensiveRPCInfo.idProduct ) ;
			}
			
			/// <summary>
			/// Takes one socket from the multiplexer, creates the client class registered for the
			/// product id, opens it, uploads its function database and then announces it. An
			/// IOException from these steps is reported; other exceptions are not caught here.
			/// </summary>
			public void run()
			{
				SocketProvider provider = new ManagedMultiplexedSocketProvider( parallelSocket ) ;
				ReceiverSocket receiver = provider.getSocket() ;
		
				try
				{
					RPCClient rpcClient = RPCFactory.createRPC( receiver, devInfo.extensiveRPCInfo ) ;
					
					dbgLogger.Info( "rpcClient created" ) ;

					rpcClient.open() ;
					rpcClient.uploadFunctionDatabase() ;
					
					BuildBuffer bb = new BuildBuffer() ;
					devInfo.extensiveRPCInfo.streamTo( bb ) ;
					
					RemoteDeviceManager.multicastClientConnected( rpcClient ) ;

					dbgLogger.Info( "rpcClient reported" ) ;
				}
				catch ( IOException exception )
				{
					ExceptionManager.UnexpectedException( exception, true ) ;
				}
			}
		}


		/// <summary>
		/// Every packet starts with a command byte. A packet that runs short throws
		/// EndOfStreamException, which is caught at the end, so the rest of that packet is dropped.
		/// </summary>
		public override void receiveBackwardPacket( Packet packet, int hFrom )
		{
			try 
			{
				ExtractBuffer eb = tmpExtractBuffer ;
				eb.setInput( packet ) ;
				int command = eb.readByte() ;
				
				switch ( command )
				{
					case 1:
					{
						// HelloHereIAm packet
						
						int protocolVersion = eb.readInt16() ;
						int deviceAddress = eb.readInt16() ;
						int connectingToId = eb.readInt32() ;
						int slot = eb.readInt16() ;
						dbgLogger.Debug( "Receiver HelloHereIAm packet. protocolVersion: " + protocolVersion + ", deviceAddress: " + deviceAddress + ", connectingToId: " + connectingToId + ", slot: " + slot ) ;
							
						// A different id means the device is not negotiating with this connector,
						// so it is taken as a candidate.
						if ( connectingToId != connectorInstanceId )
						{
							foreach( ForcedReset forcedReset in forcedResets )
							{
								if ( forcedReset.address == deviceAddress )
								{
									// The device answered with another id, so the remaining forced
									// resets for it no longer send the extra reset with
									// connectorInstanceId-1.
									forcedReset.jiggleConnectorInstanceId = false ;
								}
							}
							
							BusDeviceInfo devInfo = findDeviceInfo( deviceAddress ) ;
							// A repeat hello from a device already being polled with the same slot
							// does not allocate a second id.
							if ( devInfo != null && devInfo.connecting && devInfo.extensiveRPCInfo.slot == slot )
							{
								dbgLogger.Debug( "HelloHereIAm packet ignored since we're already trying to connect to the unit" ) ;
							}
							else
							{
								int newId = socketIds.getId() ;
								if ( newId == 0 )
								{
									dbgLogger.Warn( "HelloHereIAm packet response failed since we're out of sockets" ) ;
								}
								else
								{
									dbgLogger.Debug( "HelloHereIAm packet caused the creation of a BusDevice." ) ;
	
									addDevice( new BusDeviceInfo( deviceAddress, protocolVersion, newId, slot ) ) ;
								}
							}
						}
						else
							dbgLogger.Debug( "HelloHereIAm packet rejected since the unit is apparently already negotiating a connection" ) ;
							
						break;
					}
					
					case 3:
					{
						int deviceAddress = eb.readInt16() ;
						dbgLogger.Debug( "RouterOpened packet received. deviceAddress: " + deviceAddress ) ;
						 
						BusDeviceInfo devInfo = findDeviceInfo( deviceAddress ) ;
						
						if ( devInfo == null )
						{
							dbgLogger.Warn( "RouterOpened packet rejected - we have no record of trying to connect" ) ;
						}
						else if ( !devInfo.connecting )
						{
							dbgLogger.Debug( "RouterOpened packet rejected since it is already connected" ) ;
						}
						else
						{
							int connectingToId = eb.readInt32() ;
							// A reply addressed to another connector instance is dropped, and the
							// device stays in the connecting state.
							if ( connectingToId == connectorInstanceId )
							{
								ExtensiveRPCInfo extInfo = new ExtensiveRPCInfo() ;
								extInfo.readFrom( eb ) ;
								// The received timeStart is subtracted from the current absolute
								// time, turning it into an absolute start time.
								extInfo.timeStart = new AbsTime( AbsTime.GetDoubleAbsoluteTime( ) - extInfo.timeStart.ToDouble( ) ) ;
								
								// Handle legacy RPC with protocol version 0x00010000
								if ( extInfo.rpcProtocolVersion < 0x00010001 )
								{
									extInfo.idRPCServer = deviceAddress ;
									extInfo.rpcProtocolVersion = 0x00010001 ;
								}
								
								// This check runs after the legacy step, so a legacy device keeps
								// its address as idRPCServer, and only newer devices that report 0
								// draw from idRPCServerCounter.
								if ( extInfo.idRPCServer == 0 )
								{
									extInfo.idRPCServer = idRPCServerCounter++ ;
									extInfo.rpcProtocolVersion = 0x00010001 ;
								}
								
								devInfo.extensiveRPCInfo = extInfo ;
								// Cleared before connectDevice, so further RouterOpened packets
								// are rejected and Idle stops polling this device.
								devInfo.connecting = false ;
								
								connectDevice( devInfo ) ;
							}
						}
						
						break ;
					}
					default:
					{
						dbgLogger.Warn( "Unknown command: " + command ) ;
						break;
					}
				}
			}
			catch ( EndOfStreamException )
			{
			}
		}
		
		public override void senderFailed()
		{
		}
		
		/// <summary>
		/// On close the timer stops before the base class closes; on open it starts only after the
		/// base class is open. Idle also checks isSenderOpen.
		/// </summary>
		protected override void senderOpenForward( bool open )
		{
			if ( !open )
				stop() ;
			
			base.senderOpenForward( open ) ;
			
			if ( open )
				start() ;
		}

		private void idleDevice( BusDeviceInfo devInfo )
		{
			// Only devices still waiting for RouterOpened are polled; the poll is command 2
			// carrying the device's socket id and this instance id.
			if ( devInfo.connecting )
			{
				BuildBuffer bb = tmpIdleBuildBuffer ;
				bb.appendByte( 2 ) ;
				bb.appendInt16( devInfo.idSocket ) ;
				bb.appendInt32( connectorInstanceId ) ;
				relayForwardPacket( bb.toPacketAndFlush(), devInfo.address ) ;
			}
		}
		
		private void sendReset()
		{
			BuildBuffer bb = tmpResetBuildBuffer ;
			bb.appendByte( 0 ) ;
			bb.appendInt32( connectorInstanceId ) ;
			// Address 0 is used for the broadcast reset; selective resets go to a single device
			// address.
			relayForwardPacket( bb.toPacketAndFlush(), 0 ) ;
		}
		
		private void sendSelectiveReset( int address, bool jiggleConnectorInstanceId )
		{
			BuildBuffer bb = tmpResetBuildBuffer ;
			// With jiggle set, the device first receives a reset carrying connectorInstanceId-1
			// and then one carrying the real id.
			if ( jiggleConnectorInstanceId )
			{
				bb.appendByte( 0 ) ;
				bb.appendInt32( connectorInstanceId-1 ) ;
				relayForwardPacket( bb.toPacketAndFlush(), address ) ;
			}
			bb.appendByte( 0 ) ;
			bb.appendInt32( connectorInstanceId ) ;
			// Flushed so that the next append into tmpResetBuildBuffer starts from an empty
			// buffer.
			relayForwardPacket( bb.toPacketAndFlush(), address ) ;
		}
		
		private void Idle()
		{
			if ( !isSenderOpen )
				return ;
			
			DateTime now = DateTime.Now ;
			// The first call always does its work because hasTimeLastIdle starts false.
			if ( !hasTimeLastIdle || ( now - timeLastIdle ) > IDLE_INTERVAL )
			{
				timeLastIdle = now ;
				hasTimeLastIdle = true ;

				if ( reseting )
					sendReset() ;

				for ( int i = 0 ; i < deviceInfos.Length ; i++ )
					idleDevice( deviceInfos[ i ] ) ;
				
				int resetId = forcedResets.Count ;
				// Walks backwards so RemoveAt only shifts entries already handled. A reset created
				// with 10 sends in rounds 1 to 10, is removed in round 10, and still sends in that
				// round.
				while ( --resetId >= 0 )
				{
					ForcedReset forcedReset = (ForcedReset)forcedResets[ resetId ] ;
					forcedReset.nResetsToSend-- ;
					if ( forcedReset.nResetsToSend <= 0 )
						forcedResets.RemoveAt( resetId ) ;
					
					sendSelectiveReset( forcedReset.address, forcedReset.jiggleConnectorInstanceId ) ;
				}
			}
		}
		
		/// <summary>
		/// Keeps at most one record per slot above 0 and one per address. Example: a device at
		/// address 5 that is already connected sends a new hello; its old record is disconnected,
		/// removed and its id returned before the new connecting record is appended.
		/// </summary>
		private void addDevice( BusDeviceInfo devInfo )
		{
			if ( devInfo.extensiveRPCInfo.slot > 0 )
			{
				BusDeviceInfo slotDevice = findDeviceBySlot( devInfo.extensiveRPCInfo.slot ) ;
				if ( slotDevice != null && slotDevice.address != devInfo.address )
				{
					if ( slotDevice.connecting )
					{
						detachDevice( slotDevice.address ) ;
						deleteDevice( slotDevice ) ;
					}
					else
					{
						disconnectDevice( slotDevice ) ;
						detachDevice( slotDevice.address ) ;
						deleteDevice( slotDevice ) ;
					}
				}
			}
			
			BusDeviceInfo samedev = findDeviceInfo( devInfo.address ) ;
			if ( samedev != null )
			{
				// While the existing record is still connecting, it is kept and only takes the new
				// slot; the new record's freshly allocated id is returned.
				if ( samedev.connecting )
				{
					samedev.extensiveRPCInfo.slot = devInfo.extensiveRPCInfo.slot ;
					deleteDevice( devInfo ) ;
					return ;
				}
				else
				{
					disconnectDevice( samedev ) ;
					detachDevice( samedev.address ) ;
					deleteDevice( samedev ) ;
				}
			}
			
			deviceInfos = ArrayUtilities.Add( deviceInfos, devInfo ) ;
		}
	
		private void idleTimer_Tick( Object sender, EventArgs e )
		{
			try
			{
				// Exceptions from Idle are logged here and do not leave the timer callback.
				Idle() ;
			}
			catch ( Exception exception )
			{
				dbgLogger.Error( "Idle exception", exception ) ;
			}
		}
		
		private const int CONNECTOR_NUMRESETS = 10 ;
		
		private bool reseting = false ;
		
		private void doReset()
		{
			reseting = true ;
		}

		/// <summary>
		/// The connector's traffic runs on datagram socket 1 of the bus interface.
		/// </summary>
		public static RPCConnector create( SocketBusInterface socketBusInterface )
		{
			ReceiverSocket socket = socketBusInterface.createDatagramSocket( 1 ) ;
			
			return new RPCConnector( socketBusInterface, socket ) ;
		}
	}
}
