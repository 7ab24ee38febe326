namespace GaltaVan.LabAssistant.Devices
{
	using System;
	using System.Collections;
	using System.Net.Sockets;
	using System.Threading;
	using System.Windows.Forms;

	using Microsoft.Win32;

	using GaltaVan;
	using GaltaVan.Util;

	using GaltaVan.LabAssistant;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.Security;
    using GaltaVan.UI;

	/// <summary>
	/// Keeps track of the connections to the servers and re-establishes lost connections.
	/// </summary>
	public class ServerConnectionTracker
	{
		private static readonly TimeSpan ConnectionPingInterval = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan ReconnectionInterval = TimeSpan.FromSeconds(10);	// How long to wait before trying to reconnect
		private static readonly TimeSpan ReconnectTimerInterval = TimeSpan.FromSeconds(5);		// How often should the Reconnector check if a reconnect should be done (should be lower than ReconnectionInterval).
		public static readonly string[] WantedServices = new string[] { "DeviceManager", "ExperimentManager", "ResultsManager", "BinarySocketsProvider" };

		private const int FastConnectTimeout = 1000;		// How long should we (at most) wait for the fast connections? (msecs).
		/// <summary>
		/// Created during type initialization; the constructor is private, so this is the only
		/// instance.
		/// </summary>
		private static ServerConnectionTracker current = new ServerConnectionTracker();
		/// <summary>
		/// Shared across the process and never written to the registry. Entries equal to a registry
		/// server are dropped when the set is built.
		/// </summary>
		private static ArrayList additionalServerConnections = new ArrayList();

		/// <summary>
		/// Use <see cref="Current"/> to get the instance.
		/// </summary>
		private ServerConnectionTracker()
		{
		}

		public static ServerConnectionTracker Current
		{
			get
			{
				return current;
			}
		}

		/// <summary>
		/// Starts the ServerConnectionTracker, causing it to build the server connection set and 
		/// establish connections to the servers.
		/// </summary>
		public void Start()
		{
			// Set before connecting, so registry and additional-server changes made from now on
			// rebuild the set.
			this.isStarted = true;
			this.ConnectToCurrentSet();
		}

		/// <summary>
		/// Stops the ServerConnectionTracker.
		/// </summary>
		public void Stop()
		{
			// Cleared first so static add/remove calls stop rebuilding the set. The empty set then
			// disposes every entry, and with no entries the Reconnector is not restarted.
			this.isStarted = false;
			this.ConnectToServers(new ServerConnectionInfo[] { });
		}

		/// <summary>
		/// Is the ServerConnectionTracker active (i.e. Have we called <see cref="Start"/>)?
		/// </summary>
		public bool IsStarted
		{
			get
			{
				return this.isStarted;
			}
		}

		/// <summary>
		/// Raised when the server connection set is changed.
		/// </summary>
		public event EventHandler ServerConnectionSetChanged;

		/// <summary>
		/// Called when the <see cref="ServerConnectionSetChanged"/> is raised.
		/// <seealso cref="ServerConnectionSetChanged"/>
		/// </summary>
		/// <param name="e">Event args for the event.</param>
		protected virtual void OnServerConnectionSetChanged(EventArgs e)
		{
			if (this.ServerConnectionSetChanged != null)
				this.ServerConnectionSetChanged(this, e);
		}

		/// <summary>
		/// Raised when the state of one of the server connections is changed.
		/// </summary>
		public event ServerConnectionStateEventHandler ServerConnectionStateChanged;

		/// <summary>
		/// Called when the <see cref="ServerConnectionStateChanged"/> is raised.
		/// <seealso cref="ServerConnectionStateChanged"/>
		/// </summary>
		/// <param name="e">Event args for the event.</param>
		protected virtual void OnServerConnectionStateChanged(ServerConnectionStateEventArgs e)
		{
			if (this.ServerConnectionStateChanged != null)
				this.ServerConnectionStateChanged(this, e);
		}

		//===========================================================================
		/// <summary>
		/// Raised when the a ServerConnection is added to the registry.
		/// </summary>
		public static event EventHandler<ServerConnectionInfoEventArgs> ServerAddedToRegistry;

		//===========================================================================
		/// <summary>
		/// Called when the <see cref="ServerAddedToRegistry"/> is raised.
		/// <seealso cref="ServerAddedToRegistry"/>
		/// </summary>
		/// <param name="e">Event args for the event.</param>
		protected static void OnServerAddedToRegistry(ServerConnectionInfoEventArgs e)
		{
			if (ServerAddedToRegistry != null)
				ServerAddedToRegistry(null, e);
		}

		//===========================================================================
		/// <summary>
		/// Raised when the a ServerConnection is removed from the registry.
		/// </summary>
		public static event EventHandler<ServerConnectionInfoEventArgs> ServerRemovedFromRegistry;

		//===========================================================================
		/// <summary>
		/// Called when the <see cref="ServerRemovedFromRegistry"/> is raised.
		/// <seealso cref="ServerRemovedFromRegistry"/>
		/// </summary>
		/// <param name="e">Event args for the event.</param>
		protected static void OnServerRemovedFromRegistry(ServerConnectionInfoEventArgs e)
		{
			if (ServerRemovedFromRegistry != null)
				ServerRemovedFromRegistry(null, e);
		}

		/// <summary>
		/// Notify about a change to the state of one of the server connecctions.
		/// </summary>
		/// <param name="source">The source of the state change. This may not be the connection itself, but can be either the Current ServerConnectionTracker, or the server connector, for instance.</param>
		/// <param name="e">Event data for the event.</param>
		private void NotifyServerConnectionStateChanged(object source, ServerConnectionStateEventArgs e)
		{
			// The event is queued to the main thread with BeginInvoke, so a caller holding
			// syncRoot does not wait for the handlers. Without an invoker, both events are raised
			// on the calling thread.
			if (DelegateDispatcher.MainThreadInvoker != null && DelegateDispatcher.MainThreadInvoker.InvokeRequired)
			{
				DelegateDispatcher.MainThreadInvoker.BeginInvoke(new ServerConnectionStateEventHandler(this.NotifyServerConnectionStateChanged), new object[] { source, e });
			}
			else
			{
				this.OnServerConnectionStateChanged(e);
				this.OnServerConnectionSetChanged(EventArgs.Empty);
			}
		}

		private bool isStarted = false;
		private bool reconnectorRunning = false;
		private TimerEx reconnectorTimer;

		/// <summary>
		/// Starts the Reconnector, a timer that run periodically and checks if any server connections needs to
		/// be re-established.
		/// </summary>
		private void StartReconnector()
		{
			lock (this.syncRoot)
			{
				if (this.activeConnections.Length > 0)
				{
					this.reconnectorRunning = true;
					// A due time of zero makes the first tick run at once, which starts the
					// connects still in the Unknown state.
					this.reconnectorTimer = new TimerEx(new System.Threading.TimerCallback(this.ReconnectorCallback), null, TimeSpan.FromTicks(0), ReconnectTimerInterval);
					ServerConnectionEventHandler cev = new ServerConnectionEventHandler(this.ServerConnector_ServerDisconnected);
					// Disconnects reported by ServerConnector mark the matching entry Lost.
					ServerConnector.ServerDisconnected += cev;
				}
			}
		}

		/// <summary>
		/// Stops the Reconnector (i.e. no auto-reconnecting will be done after this call).
		/// </summary>
		private void StopReconnector()
		{
			lock (this.syncRoot)
			{
				// Cleared under the lock, so a tick that is already queued returns without
				// starting any connects.
				this.reconnectorRunning = false;
				if (this.reconnectorTimer != null)
					this.reconnectorTimer.Dispose();
				ServerConnector.ServerDisconnected -= new ServerConnectionEventHandler(this.ServerConnector_ServerDisconnected);
			}
		}

		/// <summary>
		/// Does the server connection set contain a connection to this server?
		/// </summary>
		/// <param name="connectionInfo">The server connection info to search for.</param>
		private bool HasConnectionTo(ServerConnectionInfo connectionInfo)
		{
			lock (this.syncRoot)
			{
				for (int i = 0; i < this.activeConnections.Length; ++i)
				{
					ActiveConnection ac = this.activeConnections[i];
					// Only Connected entries of the current set count. The result picks which
					// servers of a new set get the quick connect wait.
					if (ac.connection != null && ac.connection.ConnectionInfo.Equals(connectionInfo) && ac.connectionState == ServerConnectionState.Connected)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Sets the new active connections and disposes the old.
		/// </summary>
		/// <param name="newActiveConnections"></param>
		private void SetActiveConnections(ActiveConnection[] newActiveConnections)
		{
			ActiveConnection[] oldActiveConnections;
			lock (this.syncRoot)
			{
				oldActiveConnections = this.activeConnections;
				// The published array is never modified, only replaced.
				this.activeConnections = WithoutDuplicates(newActiveConnections);
			}
			// Raised on the calling thread, outside the lock, before the old entries are disposed.
			this.OnServerConnectionSetChanged(EventArgs.Empty);

			for (int i = 0; i < oldActiveConnections.Length; ++i)
			{
				ActiveConnection oac = oldActiveConnections[i];
				// After this, a worker still running for an old entry discards its result.
				oac.Dispose();
			}
		}

		/// <summary>
		/// Disconnect existing connections, and connects to the specified server.
		/// </summary>
		/// <param name="serverConnectionInfos">The servers to connect to.</param>
		private void ConnectToServers(ServerConnectionInfo[] serverConnectionInfos)
		{
			// Stop reconnector until we are finished...
			this.StopReconnector();

			// Servers already Connected in the old set are connected at once and waited for. All
			// other servers stay Unknown until the Reconnector's first tick.
			ArrayList waitConnections = new ArrayList();
			ActiveConnection[] newActiveConnections = new ActiveConnection[serverConnectionInfos.Length];
			for (int i = 0; i < serverConnectionInfos.Length; ++i)
			{
				// Every entry is new, even for a server that is already in the old set.
				ActiveConnection ac = new ActiveConnection(this, serverConnectionInfos[i]);

				if (this.HasConnectionTo(serverConnectionInfos[i]))
					waitConnections.Add(ac);

				newActiveConnections[i] = ac;
			}
			WaitHandle[] waitHandles = new WaitHandle[waitConnections.Count];
			for (int i = 0; i < waitHandles.Length; ++i)
			{
				ActiveConnection ac = (ActiveConnection)waitConnections[i];
				waitHandles[i] = ac.connectedEvent;
				// The entries are not published yet, so BeginConnect runs here without the lock.
				this.BeginConnect(ac);
			}

			if (waitConnections.Count > 0)
			{
				// WaitAll runs on a queued work item rather than the calling thread. In a Windows
				// Forms app that thread may be STA, where WaitAll on several handles is not
				// supported.
				using (this.fastReconnectFinishedEvent = new ManualResetEvent(false))
				{
					// Wait for at most FastConnectTimeout ms for all connections...
					ThreadPoolEx.QueueUserWorkItem(new WaitCallback(this.WaitForFastConnections), waitHandles);
					// Returns when every quick connect has ended, or after FastConnectTimeout
					// (1000 ms), whichever comes first.
					this.fastReconnectFinishedEvent.WaitOne();
				}
				this.fastReconnectFinishedEvent = null;
			}

			// Published only after the wait, so listeners see the quick connects already settled.
			this.SetActiveConnections(newActiveConnections);

			if (newActiveConnections.Length > 0)
				this.StartReconnector();
		}

		/// <summary>
		/// Disconnect existing connections, and connects to the servers in the current server set.
		/// </summary>
		private void ConnectToCurrentSet()
		{
			// Build server connection set
			ServerConnectionInfo[] serverConnectionInfos = ServerConnectionTracker.GetRegistryServerConnectionInfos(true);

			this.ConnectToServers(serverConnectionInfos);
		}

		public bool IsConnected
		{
			// True whenever the set has any entries, whatever their state.
			get { return activeConnections.Length > 0; }
		}

		/// <summary>
		/// Waits for all connections...
		/// </summary>
		/// <param name="state">The WaitHandles for the connection attempts.</param>
		private void WaitForFastConnections(object state)
		{
			WaitHandle[] waitHandles = (WaitHandle[])state;
			// Connect sets the event on failure as well, so a failed attempt also ends the wait
			// early.
			WaitHandle.WaitAll(waitHandles, FastConnectTimeout, false);
			this.fastReconnectFinishedEvent.Set();
		}

		/// <summary>
		/// Contains info about one particalar active connection.
		/// </summary>
		private sealed class ActiveConnection : IDisposable
		{
			internal ServerConnectionInfo connectionInfo;
			internal ServerConnection connection;
            internal Exception connectionError;
			/// <summary>
			/// Reset by BeginConnect and set by Connect when an attempt ends, whatever the outcome.
			/// Closed and nulled by Dispose.
			/// </summary>
			internal ManualResetEvent connectedEvent = new ManualResetEvent(false);
			/// <summary>
			/// True while a Connect work item is queued or running. Keeps a second attempt from
			/// starting for the same entry.
			/// </summary>
			internal bool connecting;
			internal bool isDisposed;
			internal bool pinging;

			private ServerConnectionTracker owner;
			/// <summary>
			/// Time of the last failed attempt or disconnect. The Reconnector waits
			/// ReconnectionInterval from this point.
			/// </summary>
			internal TickCount connectionLostTime;
			internal TickCount lastConnectionPingTime;
			internal ServerConnectionState connectionState;

			internal ActiveConnection(ServerConnectionTracker owner, ServerConnectionInfo connectionInfo)
			{
				this.owner = owner;
				this.connectionInfo = connectionInfo;
				this.connectionState = ServerConnectionState.Unknown;
			}

			public void Dispose()
			{
				// Repeated calls do nothing after the first.
				lock (this.owner.syncRoot)
				{
					if (!this.isDisposed)
					{
						this.connection = null;
						this.connectedEvent.Close();
						this.connectedEvent = null;
						this.isDisposed = true;
					}
				}
			}
		}

		/// <summary>
		/// Runs as a queued work item, one per attempt.
		/// </summary>
		private void Connect(object activeConnection)
		{
			ActiveConnection ac = (ActiveConnection)activeConnection;

			ServerConnection newConnection = null;
			ServerConnectionState newState;
			Exception connectionError = null;

			try
			{
				lock (this.syncRoot)
				{
					// The set may have been replaced before this item ran; in that case no attempt
					// is made.
					if (ac.isDisposed)
						return;
				}

				newConnection = ServerConnector.Connect(ac.connectionInfo, WantedServices);
				if (newConnection != null)
				{
					newState = ServerConnectionState.Connected;
				}
				else
				{
					// A null connection counts as a failure and starts the retry delay.
					newState = ServerConnectionState.NotConnected;
					ac.connectionLostTime = TickCount.Now;
				}
			}
			catch (Exception ex)
			{
				// BeginConnect turned Lost into Reconnecting, so a failed reconnect goes back to
				// Lost rather than NotConnected.
				if (ac.connectionState == ServerConnectionState.Reconnecting)
				{
					newState = ServerConnectionState.Lost;
				}
				else
				{
					newState = ServerConnectionState.NotConnected;
				}

				ac.connectionLostTime = TickCount.Now;
				connectionError = ex;
				// ServerConnectionException is an expected outcome. Any other exception is also
				// passed to ExceptionManager.
				if (!(ex is ServerConnectionException))
					ExceptionManager.UnexpectedException(ex, !ExceptionManager.IsFatalException(ex));
			}

			lock (this.syncRoot)
			{
				ac.connecting = false;
				// A disposed entry belongs to a set that was already replaced, so its result,
				// including any new connection, is discarded.
				if (!ac.isDisposed)
				{
					// Listeners hear only of real state changes.
					bool notify = !(newState == ac.connectionState);
					ac.connection = newConnection;
					ac.connectionState = newState;
					ac.connectionError = connectionError;
					ac.connectedEvent.Set();

					if (notify)
					{
						this.activeConnections = WithoutDuplicates(this.activeConnections);
						this.NotifyServerConnectionStateChanged(this, new ServerConnectionStateEventArgs(ac.connectionInfo, ac.connectionState));
					}
				}
			}
		}

		/// <summary>
		/// A server reached under two names (a registry server and the additional 127.0.0.1) is one
		/// server once connected, its connection's info naming it by its id: the set keeps the
		/// first entry of each server.
		/// </summary>
		private static ActiveConnection[] WithoutDuplicates(ActiveConnection[] activeConnections)
		{
			ArrayList kept = new ArrayList();
			ArrayList keptServers = new ArrayList();
			foreach (ActiveConnection ac in activeConnections)
			{
				if (ac.connection != null && keptServers.Contains(ac.connection.ConnectionInfo))
				{
					ac.Dispose();
					continue;
				}
				kept.Add(ac);
				if (ac.connection != null)
					keptServers.Add(ac.connection.ConnectionInfo);
			}
			return (ActiveConnection[])kept.ToArray(typeof(ActiveConnection));
		}

		/// <summary>
		/// Starts a connection to a server.
		/// </summary>
		/// <param name="ac">The server connection to be established.</param>
		private void BeginConnect(ActiveConnection ac)
		{
			// Callers must hold syncRoot or own an entry that is not yet published.
			if (ac.connecting || ac.isDisposed)
				return;

			ac.connectedEvent.Reset();

			ac.connection = null;
			ac.connectionError = null;
			// Lost becomes Reconnecting so Connect can tell a reconnect from a first connect.
			if (ac.connectionState == ServerConnectionState.Lost)
			{
				ac.connectionState = ServerConnectionState.Reconnecting;
			}
			else
			{
				ac.connectionState = ServerConnectionState.Connecting;
			}

			ac.connecting = true;
			 
			ThreadPoolEx.QueueUserWorkItem(new WaitCallback(Connect), ac);
		}

		/// <summary>
		/// Begins connects to servers which we are not connected or we lost connection to (and it is
		/// due for an automatic reconnect). Called by the Reconnector timer. At most 
		/// <see cref="ReconnectTimerInterval"/> are wasted after the <see cref="Stop"/> call before
		/// this function knows that it shouldn't start any new reconnectings.
		/// </summary>
		/// <param name="state">The state.</param>
		private void ReconnectorCallback(object state)
		{
			lock (this.syncRoot)
			{
				if (!this.reconnectorRunning)
					return;

				// Connected entries are not touched here. They change only through the disconnect
				// event.
				foreach (ActiveConnection ac in this.activeConnections)
				{
					if (ac.connecting)
						continue;

					bool doReconnect = false;
					if (ac.connectionState == ServerConnectionState.Lost ||
						ac.connectionState == ServerConnectionState.NotConnected)
					{
						// With 5 s ticks and a 10 s interval, a connection lost at t=0 is retried
						// on the first tick after t=10 s, so roughly 10 to 15 s later.
						if (TickCount.Now - ac.connectionLostTime > ReconnectionInterval)
							doReconnect = true;
					}
					else if (ac.connectionState == ServerConnectionState.Unknown)
					{
						// Unknown entries belong to a newly built set and got no quick connect.
						doReconnect = true;
					}

					if (doReconnect)
						this.BeginConnect(ac);
				}
			}
		}

		/// <summary>
		/// Gets the connections to the servers.
		/// </summary>
		/// <returns>An array of all the active server connections.</returns>
		public ServerConnection[] GetConnectedServers()
		{
			lock (this.syncRoot)
			{
				ArrayList connectedServers = new ArrayList();
				for (int i = 0; i < this.activeConnections.Length; ++i)
				{
					if (this.activeConnections[i].connectionState == ServerConnectionState.Connected)
						connectedServers.Add(this.activeConnections[i].connection);
				}

				// Entries that are not Connected are left out, so the result may be empty.
				return (ServerConnection[])connectedServers.ToArray(typeof(ServerConnection));
			}
		}

		/// <summary>
		/// Gets all the servers, both connected and not. Some of these is for sure not
		/// connected at the moment, but reconnector timer might start a new connection.
		/// </summary>
		/// <returns>The connection info for all the servers (connected or not).</returns>
		public ServerConnectionInfo[] GetAllServers()
		{
			lock (this.syncRoot)
			{
				ServerConnectionInfo[] results = new ServerConnectionInfo[this.activeConnections.Length];
				for (int i = 0; i < this.activeConnections.Length; ++i)
				{
					ActiveConnection ac = this.activeConnections[i];
					// The live connection's info is preferred; the configured info is used while
					// there is no connection.
					if (ac.connection != null)
					{
						results[i] = ac.connection.ConnectionInfo;
					}
					else
					{
						results[i] = ac.connectionInfo;
					}
				}

				return results;
			}
		}

		/// <summary>
		/// Gets the connection state for the server associated with the supplied connectionInfo.
		/// </summary>
		/// <param name="connectionInfo">The connection to get the state for.</param>
		/// <returns>The connection state for the selected server.</returns>
		public ServerConnectionState GetConnectionState(ServerConnectionInfo connectionInfo)
		{
			if (connectionInfo == null)
				throw new ArgumentNullException("connectionInfo");

			lock (this.syncRoot)
			{
				for (int i = 0; i < this.activeConnections.Length; ++i)
				{
					ActiveConnection ac = this.activeConnections[i];
					// Matches either the live connection's info or the configured info; the first
					// matching entry wins.
					if (ac.connection != null && connectionInfo.Equals(ac.connection.ConnectionInfo))
					{
						return ac.connectionState;
					}
					else if (connectionInfo.Equals(ac.connectionInfo))
					{
						return ac.connectionState;
					}
				}
			}
			// Also thrown after Stop, since the set is then empty.
			throw new ArgumentException("The supplied connectionInfo does not refer to an active connection.");
		}

		private ManualResetEvent fastReconnectFinishedEvent;

		/// <summary>
		/// Permits only ServerConnections in one thread at a time...
		/// </summary>
		private object syncRoot = new object();

		/// <summary>
		/// The array of active connections. This array is never changed but replaced
		/// with a new array when needed.
		/// </summary>
		ActiveConnection[] activeConnections = new ActiveConnection[] { };

		/// <summary>
		/// Parses a ServerConnectionInfo object from computer's registry
		/// </summary>
		/// <param name="key">
		/// A RegistryKey describing a server connection (inside
		/// HKEY_CURRENT_USER/Software/GaltaVan/Labassistant/Servers/ServerN where N is a number).
		/// </param>
		/// <returns>A ServerConnectionInfo object</returns>
		private static ServerConnectionInfo ParseServerConnectionInfo(RegistryKey key, IDictionary defaultProperties)
		{
			return ServerConnectionRegistryUtil.ParseServerConnectionInfo(key, defaultProperties);
		}

		/// <summary>
		/// Write a server connection info to the registry.
		/// </summary>
		/// <param name="serverInfo">The server connection info to write.</param>
		/// <param name="dest">The registry key to write it to. The caller is responsible for closing the key.</param>
		private static void WriteServerConnectionInfo(ServerConnectionInfo serverInfo, RegistryKey dest)
		{
			ServerConnectionRegistryUtil.WriteServerConnectionInfo(serverInfo, dest);
		}

		/// <summary>
		/// Gets the ServerConnectionInfos from registry or local host if problem.
		/// </summary>
		/// <returns>An array of ServerConnectionInfos</returns>
		public static ServerConnectionInfo[] GetRegistryServerConnectionInfos(
			bool includeAdditionalConnections)
		{
			ArrayList servers = new ArrayList();
			// When registry data is off, only the additional servers are returned.
			if (LabAssistantCore.RetrieveRegistryData)
			{
				using (RegistryKey key =
							 Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\LabAssistant\\Servers"))
				{
					if (key != null)
					{
						string[] subKeyNames = key.GetSubKeyNames();
						for (int i = 0; i < subKeyNames.Length; i++)
						{
							// Each server key is parsed with default TCP/IP properties on port
							// 8085; a key that yields null is skipped.
							RegistryKey subKey = key.OpenSubKey(subKeyNames[i]);
							ServerConnectionInfo serverInfo = ParseServerConnectionInfo(
								subKey,
								ServerConnectionRegistryUtil.CreateDefaultTcpIpProperties(
								TcpServerConnectionInfo.DefaultRemotingPort));
							if (serverInfo != null)
								servers.Add(serverInfo);
						}
					}
				}
			}

			if (includeAdditionalConnections)
			{
				// Here we check if the list already contains a server equivalent to the additional
				// connections, to avoid having multiple connections to the servers. If the registry
				// is not being used it is not unusual that the additional connections contain
				// duplicates...
				foreach (ServerConnectionInfo additionalInfo in additionalServerConnections)
				{
					// Contains compares with Equals, so an equal registry entry keeps its place
					// and the additional one is dropped.
					if (!servers.Contains(additionalInfo))
						servers.Add(additionalInfo);
				}
			}

			return (ServerConnectionInfo[])ArrayUtilities.toArray(servers, typeof(ServerConnectionInfo));
		}

		/// <summary>
		/// Saves an array of server connection info to the registry.
		/// </summary>
		/// <param name="servers">An array of ServerConnectionInfo objects to save to registry.</param>
		private static void SetRegistryServerConnectionInfos(ServerConnectionInfo[] servers)
		{
			using (RegistryKey key =
					   Registry.CurrentUser.CreateSubKey("Software\\GaltaVan\\LabAssistant\\Servers"))
			{
				// Delete all old server keys
				string[] serverKeys = key.GetSubKeyNames();
				// Every server key is rewritten, so the registry ends up holding exactly the given
				// array.
				for (int i = 0; i < serverKeys.Length; ++i)
					key.DeleteSubKey(serverKeys[i]);

				int serverNumber = 1;
				for (int i = 0; i < servers.Length; ++i)
				{
					try
					{
						RegistryKey serverKey = key.CreateSubKey("Server" + serverNumber);
						WriteServerConnectionInfo(servers[i], serverKey);
						// Advanced only after a successful write, so the key names stay contiguous
						// (Server1..ServerN) when one write fails.
						++serverNumber;
					}
					catch (System.Exception ex)
					{
						// A failed server is reported and skipped; the rest are still written.
						Unexpected.exception(ex);
					}
				}
			}
		}

		/// <summary>
		/// Add one server connection info to the registry.
		/// </summary>
		/// <param name="serverConnectionInfo">The connection info to add.</param>
		public static void AddServerConnectionInfoToRegistry(ServerConnectionInfo serverConnectionInfo)
		{
			// Additional servers are excluded, so they are never persisted by this call.
			ServerConnectionInfo[] servers = ServerConnectionTracker.GetRegistryServerConnectionInfos(false);
			// Duplicates are detected by ServerId, not Equals; an existing ID makes this call do
			// nothing.
			for (int i = 0; i < servers.Length; ++i)
			{
				// Only save new connection one time
				if (serverConnectionInfo.ServerId == servers[i].ServerId)
					return;
			}

			servers = ArrayUtilities.Add(servers, serverConnectionInfo);
			
			SetRegistryServerConnectionInfos(servers);

			// Listeners are told before the set is rebuilt.
			ServerConnectionTracker.OnServerAddedToRegistry(
				new ServerConnectionInfoEventArgs(serverConnectionInfo));

			if (ServerConnectionTracker.Current.IsStarted)
				ServerConnectionTracker.Current.ConnectToCurrentSet();
		}

		/// <summary>
		/// Remove the specified connection info from the registry.
		/// </summary>
		/// <param name="serverConnectionInfo">The connection info to remove. The first server in the 
		/// registry with a matching serverId is removed</param>
		public static void RemoveServerConnectionInfoFromRegistry(ServerConnectionInfo serverConnectionInfo)
		{
			ServerConnectionInfo[] servers = ServerConnectionTracker.GetRegistryServerConnectionInfos(false);
			bool found = false;
			for (int i = 0; i < servers.Length; ++i)
			{
				// Only the first server with this ServerId is removed.
				if (serverConnectionInfo.ServerId == servers[i].ServerId)
				{
					servers = ArrayUtilities.RemoveAt(servers, i);
					found = true;
					break;
				}
			}

			// When no server matches, nothing is written, raised or reconnected.
			if (found)
			{
				ServerConnectionTracker.SetRegistryServerConnectionInfos(servers);

				ServerConnectionTracker.OnServerRemovedFromRegistry(
					new ServerConnectionInfoEventArgs(serverConnectionInfo));

				if (ServerConnectionTracker.Current.IsStarted)
					ServerConnectionTracker.Current.ConnectToCurrentSet();
			}
		}

		/// <summary>
		/// Adds an additional server connection. These server connections are owned by the
		/// application (i.e. not stored in the registry).
		/// </summary>
		/// <param name="serverConnectionInfo"></param>
		public static void AddAdditionalServerConnection(ServerConnectionInfo serverConnectionInfo)
		{
			// An entry equal to an existing one is ignored and causes no rebuild.
			if (!additionalServerConnections.Contains(serverConnectionInfo))
			{
				additionalServerConnections.Add(serverConnectionInfo);
				if (ServerConnectionTracker.Current.IsStarted)
					ServerConnectionTracker.Current.ConnectToCurrentSet();
			}
		}

		/// <summary>
		/// Removes an additional server connection. These server connections are owned by the
		/// application (i.e. not stored in the registry).
		/// </summary>
		/// <param name="serverConnectionInfo"></param>
		public static void RemoveAdditionalServerConnection(ServerConnectionInfo serverConnectionInfo)
		{
			if (additionalServerConnections.Contains(serverConnectionInfo))
			{
				additionalServerConnections.Remove(serverConnectionInfo);
				if (ServerConnectionTracker.Current.IsStarted)
					ServerConnectionTracker.Current.ConnectToCurrentSet();
			}
		}

		/// <summary>
		/// Called when one of the servers in the current set gets disconnected.
		/// </summary>
		private void ServerConnector_ServerDisconnected(object source, ServerConnectionEventArgs e)
		{
			lock (this.syncRoot)
			{
				foreach (ActiveConnection ac in this.activeConnections)
				{
					// Reference comparison; entries without a live connection hold null.
					if (ac.connection == e.Connection)
					{
						// Lost makes the Reconnector retry after ReconnectionInterval.
						ac.connectionState = ServerConnectionState.Lost;
						ac.connectionLostTime = TickCount.Now;
						this.NotifyServerConnectionStateChanged(this, new ServerConnectionStateEventArgs(ac.connectionInfo, ac.connectionState));
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// A class containing the new ServerConnectionState (used by ServerConnectionStateEventHandler).
	/// </summary>
	/// <seealso cref="ServerConnectionStateEventHandler"/>
	[Serializable]
	public class ServerConnectionStateEventArgs : EventArgs
	{
		private ServerConnectionInfo connectionInfo;
		private ServerConnectionState state;

		public ServerConnectionStateEventArgs(ServerConnectionInfo connectionInfo, ServerConnectionState state)
		{
			this.connectionInfo = connectionInfo;
			this.state = state;
		}

		public ServerConnectionInfo ConnectionInfo
		{
			get
			{
				return this.connectionInfo;
			}
		}

		public ServerConnectionState ConnectionState
		{
			get
			{
				return this.state;
			}
		}
	}
}
