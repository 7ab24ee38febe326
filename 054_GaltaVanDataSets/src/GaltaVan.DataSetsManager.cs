/*
 * Keeps a process-wide static registry of value clients keyed by server id, together with the
 * known hosts, all guarded by the single syncRoot lock. addHost registers a host and installs a
 * binary socket factory on first use. getValueClient then returns a ready client, waits for one
 * that another thread is creating, or opens a socket through the factory and starts a new client.
 * removeHost drops every entry of a host, stopping ready clients after it releases the lock and
 * flagging pending ones. NotifyValueClientFailed raises DataSetHostDisconnected once per host
 * record, and shutdown sets the termination flag, wakes the waiter and closes the binary factory's
 * stream clients.
 */
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Threading;

namespace GaltaVan.DataSets {
/**
	Singleton class for pending ValueClient objects.
  */
public class ValueClientManager {
	/// <summary>
	/// Each entry is either a ready ValueClient or a PendingValueClient still being created.
	/// </summary>
	private static Hashtable valueClientHashtable = new Hashtable();
	/// <summary>
	/// Once shutdown sets this, removeHost returns at once and the loop in run stops.
	/// </summary>
	private static bool shouldTerminate = false;
	/// <summary>
	/// While this is above zero, run skips removing empty clients, so each enterCleanupMutex needs
	/// a matching leaveCleanupMutex.
	/// </summary>
	private static int cleanupMutexCounter = 0;
	private static readonly Object syncRoot = new Object();

	private static ISocketFactory socketFactory = null;
	private static ISessionProvider sessionProvider = null;
	/// <summary>
	/// Maps idHost to HostInfo, and getValueClient throws DataSetDisconnectedException for any host
	/// missing here.
	/// </summary>
	private static Hashtable hosts = new Hashtable();
	private static DataSetHostEventDispatcher dataSetHostDisconnectedDispatcher = new DataSetHostEventDispatcher();

	public static DataSetHostEventHandlerCollection DataSetHostDisconnected {
		get { return dataSetHostDisconnectedDispatcher.Collection; }
	}

	public static void setSocketProvider( ISocketFactory socketFactory ) {
		ValueClientManager.socketFactory = socketFactory;
	}

	public static ISessionProvider SessionProvider {
		set {
			// Can be assigned only while null, so a second non-null assignment throws
			// InvalidOperationException.
			if( ValueClientManager.sessionProvider != null )
				throw new InvalidOperationException( "SessionProvider already set" );

			ValueClientManager.sessionProvider = value;
		}
		get {
			return ValueClientManager.sessionProvider;
		}
	}

	public interface ISocketFactory {
		ReceiverSocket openSocket( Object idHost, int idSocket, String strSessionId );
	}

	public class BinarySocketFactory : ISocketFactory {
		private Hashtable streamClients = new Hashtable();

		internal void addHost( Object idHost, StreamClient streamClient ) {
			// Hashtable.Add throws on a duplicate idHost before open is reached.
			streamClients.Add( idHost, streamClient );
			streamClient.open();
		}

		internal void removeHost( Object idHost ) {
			StreamClient streamClient = (StreamClient)streamClients[ idHost ];
			streamClient.close();
			streamClients.Remove( idHost );
		}

		public void open() {
		}

		public void close() {
			// The keys are copied first because removeHost changes streamClients, and changing a
			// Hashtable during enumeration throws.
			String[] hostIds = new String[ streamClients.Count ];

			int counter = 0;

			foreach( String id in streamClients.Keys ) {
				hostIds[ counter++ ] = id;
			}

			{
				for( int i = 0; i < hostIds.Length; i++ ) {
					String id = hostIds[ i ];

					if( streamClients[ id ] != null ) {
						removeHost( id );
					}
				}
			}
		}

		public ReceiverSocket openSocket( Object idHost, int idSocket, String strSessionId ) {
			StreamClient streamClient = (StreamClient)streamClients[ idHost ];

			if( streamClient == null ) {
				throw new IOException( "Unknown host: " + idHost );
			}

			Console.WriteLine( "ValueClientManager.BinarySocketFactory: connecting streamClient" );
			DuplexStream duplexStream = streamClient.connect();

			Stream outStream = duplexStream.getStream();

			DataWriter writer = new DataWriter( outStream );

			// Handshake: the socket id as int32, then flag 1 followed by the session string, or
			// flag 0 alone. Flush sends it before the reply is awaited.
			writer.writeInt32( idSocket );

			if( strSessionId != null ) {
				writer.writeInt32( 0x01 );
				writer.writeString( strSessionId );
			} else {
				writer.writeInt32( 0x00 );
			}

			outStream.Flush();

			Console.WriteLine( "ValueClientManager.BinarySocketFactory: Awaiting answer" );
			// The reply is read from the same duplex stream, and any value other than 1 throws an
			// IOException naming the host and socket.
			DataReader reader = new DataReader( outStream );

			int result = reader.readInt32();

			if( result == 0x01 ) {
				return new DuplexStreamSocket( duplexStream );
			} else {
				throw new IOException( "Failed to open socket: " + idHost + ", " + idSocket );
			}
		}
	}

	public static void addHost( Object idHost, StreamClient streamClient ) {
		lock( ValueClientManager.syncRoot ) {
			// The first addHost creates the binary factory unless setSocketProvider installed
			// another one, in which case the stream client is recorded only in hosts.
			if( ValueClientManager.socketFactory == null ) {
				BinarySocketFactory binarySocketFactory = new BinarySocketFactory();
				ValueClientManager.socketFactory = binarySocketFactory;
				binarySocketFactory.open();
			}

			HostInfo hostInfo = new HostInfo( idHost, streamClient );
			// A duplicate idHost throws here before the factory sees the host.
			ValueClientManager.hosts.Add( idHost, hostInfo );

			BinarySocketFactory factory = ValueClientManager.socketFactory as BinarySocketFactory;
			if( factory != null ) {
				factory.addHost( idHost, streamClient );
			}
		}
	}

	public static void removeHost( Object idHost ) {
		// Clients are collected under the lock but stopped after it is released, so stop never
		// runs while syncRoot is held.
		ArrayList disconnected = new ArrayList();
		lock( ValueClientManager.syncRoot ) {
			if( shouldTerminate ) return;

			if( ValueClientManager.socketFactory != null ) {
				BinarySocketFactory binarySocketFactory = ValueClientManager.socketFactory as BinarySocketFactory;
				if( binarySocketFactory != null ) {
					binarySocketFactory.removeHost( idHost );
				}
				ValueClientManager.hosts.Remove( idHost );

				int size = valueClientHashtable.Count;
				ValueServerId[] keys = new ValueServerId[ size ];
				valueClientHashtable.Keys.CopyTo( keys, 0 );

				for( int i = 0; i < keys.Length; i++ ) {
					ValueServerId valueServerId = keys[ i ];

					// Example: if a host has one ready and one pending server id, both entries are
					// removed now. The ready one is stopped below, and the pending one is flagged
					// so getValueClient stops it once it is created.
					if( idHost.Equals( valueServerId.IdHost ) ) {
						Object value = valueClientHashtable[ valueServerId ];

						if( value is ValueClient ) {
							ValueClient valueClient = (ValueClient)value;
							disconnected.Add( valueClient );
						} else if( value is PendingValueClient ) {
							PendingValueClient pendingValueClient = (PendingValueClient)value;
							pendingValueClient.shouldStop = true;
						}

						valueClientHashtable.Remove( valueServerId );
					}
				}
			}
		}

		foreach( ValueClient valueClient in disconnected ) {
			valueClient.stop();
		}
	}

	static public void shutdown() {
		lock( syncRoot ) {
			shouldTerminate = true;
			// Wakes a thread waiting on syncRoot in run so it sees shouldTerminate before its
			// 30-second timeout ends.
			Monitor.Pulse( syncRoot );
			BinarySocketFactory binarySocketFactory = socketFactory as BinarySocketFactory;

			if( binarySocketFactory != null ) {
				binarySocketFactory.close();
			}
		}
	}

	public static void addRef( ValueClient valueClient ) {
	}

	public static void removeRef( ValueClient valueClient ) {
	}

	class HostInfo {
		private Object idHost;
		private StreamClient streamClient;
		private Boolean failed = false;

		internal HostInfo( Object idHost, StreamClient streamClient ) {
			this.idHost = idHost;
			this.streamClient = streamClient;
		}

		internal StreamClient StreamClient {
			get { return streamClient; }
		}

		internal Object IdHost {
			get { return idHost; }
		}

		/// <summary>
		/// Returns true only on the first call for a HostInfo, which limits the disconnect event to
		/// once per registered host.
		/// </summary>
		internal Boolean FlagFailed() {
			lock( this ) {
				Boolean returnValue = !failed;
				failed = true;
				return returnValue;
			}
		}
	}

	internal static void NotifyValueClientFailed( HandleValueClient hValueClient ) {
		Object idHost = null;
		Boolean shouldNotify = false;
		lock( syncRoot ) {
			ValueClientInfo valueClientInfo = (ValueClientInfo)hValueClient;
			HostInfo hostInfo = valueClientInfo.HostInfo;
			idHost = hostInfo.IdHost;
			int idSocket = valueClientInfo.IdSocket;

			shouldNotify = hostInfo.FlagFailed();
		}

		// The event is raised outside the lock, so handlers do not run while syncRoot is held.
		if( shouldNotify ) {
			dataSetHostDisconnectedDispatcher.Invoke( null, new DataSetHostEventArgs( idHost ) );
		}
	}

	class PendingValueClient {
		internal ValueClient valueClient = null;
		internal Boolean shouldStop = false;
		/// <summary>
		/// The creating thread signals this whether creation succeeds or fails, and waiters tell
		/// the two apart by a null valueClient.
		/// </summary>
		internal EventSemaphore isLive = new EventSemaphore();

		public PendingValueClient() {
		}
	}

	/// <summary>
	/// Passed to ValueClient as its handle, and NotifyValueClientFailed casts it back to reach the
	/// HostInfo.
	/// </summary>
	class ValueClientInfo : HandleValueClient {
		private HostInfo hostInfo;
		private int idSocket;

		internal ValueClientInfo( HostInfo hostInfo, int idSocket ) {
			this.hostInfo = hostInfo;
			this.idSocket = idSocket;
		}

		internal HostInfo HostInfo {
			get { return hostInfo; }
		}

		internal Object IdHost {
			get { return hostInfo.IdHost; }
		}

		internal int IdSocket {
			get { return idSocket; }
		}
	}

	internal static void enterCleanupMutex() {
		lock( syncRoot ) {
			cleanupMutexCounter++;
		}
	}

	internal static void leaveCleanupMutex() {
		lock( syncRoot ) {
			cleanupMutexCounter--;
		}
	}

	private static ReceiverSocket openConnection( ValueServerId idServer ) {
		String strSessionId = null;

		ISessionProvider sessionProvider = ValueClientManager.sessionProvider;

		// The session id is optional, and without a provider the handshake sends flag 0.
		if( sessionProvider != null ) {
			strSessionId = sessionProvider.StrRepCurrentSession;
		}

		// Relies on a factory being installed, which addHost does.
		ReceiverSocket receiverSocket = socketFactory.openSocket( idServer.IdHost, idServer.Id, strSessionId );
		return receiverSocket;
	}

	internal static ValueClient getValueClient( ValueServerId idServer ) {
		PendingValueClient pending = null;
		Boolean shouldCreate = false;
		HostInfo hostInfo = null;
		lock( ValueClientManager.syncRoot ) {
			Object obj = valueClientHashtable[ idServer ];

			// There are three cases: a ready client returns at once, and a pending entry makes
			// this thread wait. A missing entry makes this thread the creator, and it reserves the
			// key with a placeholder so concurrent callers wait instead of opening a second
			// socket.
			if( obj is ValueClient ) {
				return (ValueClient)obj;
			} else if( obj is PendingValueClient ) {
				pending = (PendingValueClient)obj;
			} else {
				hostInfo = (HostInfo)hosts[ idServer.IdHost ];

				if( hostInfo == null ) {
					throw new DataSetDisconnectedException( "Unknown host" );
				}

				pending = new PendingValueClient();
				valueClientHashtable.Add( idServer, pending );
				shouldCreate = true;
			}
		}

		Console.WriteLine( "ValueClientManager: shouldCreate: " + shouldCreate );
		if( shouldCreate ) {
			ValueClientInfo valueClientInfo = new ValueClientInfo( hostInfo, idServer.Id );

			Console.WriteLine( "ValueClientManager: opening socket" );
			ReceiverSocket receiverSocket;
			try {
				// The socket is opened outside the lock, so callers for other server ids are not
				// blocked by the network handshake.
				receiverSocket = ValueClientManager.openConnection( idServer );
			} catch( Exception ) {
				lock( syncRoot ) {
					// The placeholder is removed only if it is still this one, since removeHost
					// may already have removed it.
					if( valueClientHashtable[ idServer ] == pending ) {
						valueClientHashtable.Remove( idServer );
					}
				}
				pending.isLive.SetLasting();
				throw;
			}
			Console.WriteLine( "ValueClientManager: newing ValueClient" );
			pending.valueClient = new ValueClient( valueClientInfo, receiverSocket );
			Console.WriteLine( "ValueClientManager: Starting ValueClient" );
			pending.valueClient.start();
			Console.WriteLine( "ValueClientManager: Started ValueClient" );
			pending.isLive.SetLasting();

			Boolean shouldStop;
			lock( syncRoot ) {
				// If removeHost ran while the socket was opening, it already dropped the pending
				// entry and set shouldStop; the client is then not re-added, and it is stopped
				// below.
				shouldStop = pending.shouldStop;
				if( !shouldStop ) {
					valueClientHashtable.Remove( idServer );
					valueClientHashtable.Add( idServer, pending.valueClient );
				}
			}

			if( shouldStop ) {
				pending.valueClient.stop();
			}
		} else {
			// Blocks until the creating thread calls SetLasting; if opening the socket throws
			// there, no client is set and this caller throws as well.
			pending.isLive.@await();

			if( pending.valueClient == null ) {
				throw new DataSetDisconnectedException( "Connection failed" );
			}
		}

		return pending.valueClient;
	}

	private static void run() {
		while( !shouldTerminate ) {
			// Each round sleeps 30 seconds and then waits up to 30 more on syncRoot, which
			// shutdown pulses.
			Thread.Sleep( TimeSpan.FromSeconds( 30 ) );
			lock( ValueClientManager.syncRoot ) {
				Monitor.Wait( syncRoot, TimeSpan.FromSeconds( 30 ) );

				if( shouldTerminate ) {
					break;
				}

				if( cleanupMutexCounter == 0 ) {
					// Collect keys
					ValueServerId[] keys = (ValueServerId[])ArrayUtilities.toArray( valueClientHashtable.Keys, typeof( ValueServerId ) );

					ArrayList disconnected = null;
					for( int i = 0; i < keys.Length; i++ ) {
						ValueServerId valueServerId = keys[ i ];
						ValueClient valueClient = (ValueClient)valueClientHashtable[ valueServerId ];
						lock( valueClient ) {
							// Empty clients are removed from the registry during the scan and
							// stopped after it finishes.
							if( valueClient.IsEmpty ) {
								valueClientHashtable.Remove( valueServerId );

								if( disconnected == null )
									disconnected = new ArrayList();

								disconnected.Add( valueClient );
							}
						}
					}

					if( disconnected != null )
						for( int i = 0; i < disconnected.Count; i++ ) {
							ValueClient valueClient = (ValueClient)disconnected[ i ];
							valueClient.stop();
						}

				}
			}
		}
	}

}
}
