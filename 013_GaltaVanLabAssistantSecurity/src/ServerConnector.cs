namespace GaltaVan.LabAssistant.Security {
	using System;
	using System.Collections;
	using System.Threading;
	using GaltaVan.Util;
	using System.Runtime.Remoting;

	/// <summary>
	/// Manages server connections and contains related utility routines.
	/// </summary>
	public sealed class ServerConnector {
		const string RemotingExceptionMessage =
			"Server \"{0}\" is not responding correctly.";

		/// <summary>
		/// Age after which the timer queues a recheck of an open connection; the timer itself fires
		/// every two seconds, so a connection is rechecked roughly 10 to 12 seconds after its last
		/// success.
		/// </summary>
		static readonly TimeSpan ValidationInterval =
			TimeSpan.FromSeconds(10);
		static readonly TimeSpan ValidationTimerInterval =
			TimeSpan.FromSeconds(2);

		/// <summary>
		/// Upper bound handed to ServiceProviderFinder when the direct lookup fails;
		/// VerifyOrFindCore's overall duration depends on it.
		/// </summary>
		static readonly TimeSpan FindServiceProviderTimeout =
			TimeSpan.FromSeconds(3);

		/// <summary>
		/// The synchronization root for syncronizing access between threads.
		/// </summary>
		/// <remarks>
		/// Currently only used for syncronization between ServerConnector and
		/// ServerConnection.
		/// </remarks>
		internal static readonly object SyncRoot = new object();

		/// <summary>
		/// Holds ActiveConnection entries with weak references, so a connection the caller drops
		/// can still be finalized; dead entries are pruned by the timer or by Disconnect.
		/// </summary>
		static ArrayList activeConnections = new ArrayList();
		static ArrayList verifiedConnections = new ArrayList();
		/// <summary>
		/// Connection infos currently being verified; other callers for the same info wait on
		/// SyncRoot instead of starting a second attempt.
		/// </summary>
		static ArrayList pendingVerifies = new ArrayList();
		static ArrayList pendingConnects = new ArrayList();
		static ArrayList serverConnectorExtenders = new ArrayList();

		/// <summary>
		/// Set while a verify with an empty ServerId runs. Such a lookup may resolve to any server,
		/// so all other verifies wait until it finishes.
		/// </summary>
		static bool hasPendingEmptyVerify = false;
		static bool hasPendingEmptyConnect = false;

		/// <summary>
		/// Bookkeeping for one open connection: the provider instance id seen at connect time lets
		/// validation detect a restarted server.
		/// </summary>
		sealed class ActiveConnection {
			internal WeakReference weakConnection;
			internal ServerConnectionState state;
			internal Guid providerInstanceId;
			internal Version providerVersion;
			internal TickCount lastValidationTime;
			internal bool validating;

			internal ActiveConnection(
				ServerConnection connection,
				Guid providerInstanceId,
				Version providerVersion) {
				this.weakConnection = new WeakReference(connection);
				this.state = ServerConnectionState.Connected;
				this.providerInstanceId = providerInstanceId;
				this.providerVersion = providerVersion;
				this.lastValidationTime = TickCount.Now;
			}

			public ServerConnection Connection {
				// Null once the ServerConnection has been collected.
				get { return weakConnection.Target as ServerConnection; }
			}
		}

		/// <summary>
		/// Maps the info a caller asked with to the resolved info, so later lookups by either form
		/// hit the cache.
		/// </summary>
		sealed class VerifiedConnection {
			internal ServerConnectionInfo orgConnectionInfo;
			internal ServerConnectionInfo connectionInfo;

			internal VerifiedConnection(
				ServerConnectionInfo orgConnectionInfo,
				ServerConnectionInfo connectionInfo) {
				this.orgConnectionInfo = orgConnectionInfo;
				this.connectionInfo = connectionInfo;
			}
		}

		static TimerEx validationTimer = null;


		/// <summary>
		/// Can't create instances of the ServerConnector class.
		/// </summary>
		private ServerConnector() { }

		#region Events

		/// <summary>
		/// Occurs before a server connection is established.
		/// </summary>
		public static event ServerConnectionStartEventHandler ServerConnectionStarted;

		static void OnServerConnectionStarted(ServerConnectionStartEventArgs e) {
			// Copy to a local so a handler removed on another thread between the null check and
			// the call does not cause a null reference.
			ServerConnectionStartEventHandler handler =
				ServerConnectionStarted;

			if (handler != null)
				handler(null, e);
		}

		/// <summary>
		/// Occurs if server connection fails.
		/// </summary>
		public static event ServerConnectionFailingEventHandler ServerConnectionFailing;

		static void OnServerConnectionFailing(
			ServerConnectionFailingEventArgs e) {
			ServerConnectionFailingEventHandler handler =
				ServerConnectionFailing;

			if (handler != null)
				handler(null, e);
		}

		/// <summary>
		/// Occurs when the server connection is closed or otherwise disconnected.
		/// </summary>
		public static event ServerConnectionEventHandler ServerDisconnected;

		static void OnServerDisconnected(ServerConnectionEventArgs e) {
			ServerConnectionEventHandler handler =
				ServerDisconnected;

			if (handler != null)
				handler(null, e);
		}
		#endregion // Events

		#region General server information
		/// <summary>
		/// Finds the verified connection for the specified server connection.
		/// </summary>
		/// <remarks>
		/// This method is not thread safe, it requires
		/// <see cref="ServerConnector.SyncRoot" /> to be locked when it is
		/// called.
		/// </remarks>
		/// <param name="connectionInfo"></param>
		/// <returns></returns>
		static VerifiedConnection GetVerifiedConnection(ServerConnectionInfo connectionInfo) {
			foreach (VerifiedConnection vc in verifiedConnections) {
				if (vc.orgConnectionInfo.Equals(connectionInfo) ||
					vc.connectionInfo.Equals(connectionInfo))
					return vc;
			}
			return null;
		}

		public static void RegisterServerConnectorExtender(
			IServerConnectorExtender serverConnectorExtender) {
			serverConnectorExtenders.Add(serverConnectorExtender);
		}

		/// <summary>
		/// Verifies that the specified server connection info is valid, by
		/// locating the server. Or finds the matching server if only the
		/// unique server id is specified.
		///
		/// Also determines which of the known server connection infos that
		/// equals the specified information.
		/// </summary>
		/// <param name="connectionInfo"></param>
		/// <returns></returns>
		/// <remarks>
		/// <para>
		/// Note that this method is not thread safe. The caller is responsible
		/// for ensuring that is only called once per specified server.
		/// </para>
		/// <para>
		/// Also note that other third party user have taken a dependency on
		/// the max duration of this method. It must remain at 3 seconds.
		/// </para>
		/// </remarks>
		static VerifiedConnection VerifyOrFindCore(
			ServerConnectionInfo connectionInfo,
			AbortActionEvent abortEvent) {
			ServerConnectionInfo orgConnectionInfo = connectionInfo;

			VerifiedConnection verifiedConnection = null;

			lock (SyncRoot) {
				// Check if someone else is currently already connecting
				// (blocking) or has verified the connection.
				//
				// This also ensures that we only have one attempt at connecting
				// to a specific server.
				while (true) {
					verifiedConnection = GetVerifiedConnection(connectionInfo);

					if (verifiedConnection != null)
						return verifiedConnection;

					// Wait while the same info, or any empty-id lookup, is in progress; the
					// finally block pulses SyncRoot when each attempt ends, after which the cache
					// is checked again.
					if (!pendingVerifies.Contains(connectionInfo) && hasPendingEmptyVerify == false) {
						// Done waiting, no match found.
						break;
					}
					else {
						if (MonitorWaitResult.Abort ==
							AbortActionEvent.WaitForMonitor(abortEvent, SyncRoot))
							return null;
					}
				}
				pendingVerifies.Add(connectionInfo);
				// An empty-id attempt blocks every other verify, since its result is not known
				// until the server answers.
				if (connectionInfo.ServerId == ServerId.Empty)
					hasPendingEmptyVerify = true;
			}

			try {
				ServerConnectionException remotingEx = null;

				try {
					// Try the remote connection.
					ServiceProvider sp =
						ServiceProvider.GetServiceProvider(connectionInfo);

					// But only use it if was the correct server.
					ServerId actualId = sp.ServerId;
					// With an empty id the answering server defines the id; with a set id the
					// reply is accepted only if the ids match.
					if (connectionInfo.ServerId == ServerId.Empty) {
						connectionInfo = connectionInfo.SetServerId(actualId);
						// We have to recheck since this ConnectionInfo might
						// alread have been looked up.
						verifiedConnection = GetVerifiedConnection(connectionInfo);
					}
					if (verifiedConnection == null && actualId == connectionInfo.ServerId)
						verifiedConnection =
							new VerifiedConnection(orgConnectionInfo, connectionInfo);
				}
				catch (Exception e) {
					// Communication failures are kept so the fallback search can still run; any
					// other exception propagates at once.
					if (e is RemotingException || ExceptionManager.IsCommunicationException(e))
						remotingEx = new ServerConnectionException(
							String.Format(RemotingExceptionMessage,
								connectionInfo),
							e);
					else
						throw;
				}

				// Fallback, only if next is non-empty, because otherwise we have
				// already tried that.
				if (verifiedConnection == null &&
					connectionInfo.ServerId != ServerId.Empty) {
					// The result returned should be the connectionInfo, not the
					// orgConnectionInfo, because the connectionInfo could have
					// been updated to a more correct value in the
					// ServiceProvider.GetServiceProvider call.
					ServerConnectionInfo newConnectionInfo =
						ServiceProviderFinder.FindServiceProvider(
							connectionInfo.ServerId,
							abortEvent,
							FindServiceProviderTimeout);

					// Null means the finder found nothing in time; it is reported as an abort only
					// when the abort event is set.
					if (newConnectionInfo != null) {
						verifiedConnection = GetVerifiedConnection(newConnectionInfo);

						if (verifiedConnection == null)
							verifiedConnection = new VerifiedConnection(orgConnectionInfo,
								newConnectionInfo);
					}
					else if (abortEvent != null && abortEvent.IsAborted)
						return null;
				}

				if (verifiedConnection == null) {
					// The original remoting error is preferred over the generic message because it
					// carries the cause.
					if (remotingEx != null)
						throw remotingEx;
					else
						throw new ServerConnectionException(
							"Failed to find the requested" +
							" server, maybe it's not running.");
				}

				return verifiedConnection;
			}
			catch (Exception e) {
				if (e is RemotingException || ExceptionManager.IsCommunicationException(e))
					throw new ServerConnectionException(
						String.Format(RemotingExceptionMessage, connectionInfo),
						e);
				throw;
			}
			finally {
				lock (SyncRoot) {
					pendingVerifies.Remove(orgConnectionInfo);
					// Cleared unconditionally; only one empty-id verify runs at a time, so this
					// one owned the flag.
					hasPendingEmptyVerify = false;
					if (verifiedConnection != null)
						verifiedConnections.Add(verifiedConnection);
					// Wakes every waiter so each can recheck the cache and the pending list.
					Monitor.PulseAll(SyncRoot);
				}
			}
		}

		/// <summary>
		/// Verifies that the specified server connection info is valid, by
		/// locating the server. Or finds the matching server if only the
		/// unique server id is specified.
		/// </summary>
		/// <param name="connectionInfo"></param>
		/// <returns></returns>
		public static ServerConnectionInfo VerifyOrFind(
			ServerConnectionInfo connectionInfo,
			AbortActionEvent abortEvent) {
			VerifiedConnection verifiedConnection =
				VerifyOrFindCore(connectionInfo, abortEvent);
			if (verifiedConnection == null)
				return null;
			else
				return verifiedConnection.connectionInfo;
		}

		/// <summary>
		/// Performs a lookup of the verified server connection info without
		/// verifying or finding the server.
		/// </summary>
		/// <param name="connectionInfo"></param>
		/// <returns></returns>
		/// <remarks>
		/// This method is a compromise to get similar behaviour to the old
		/// version, but avoid waiting 3 seconds for ServiceProviderFinder.
		/// </remarks>
		public static ServerConnectionInfo
			LookupVerifiedConnectionInfo(ServerConnectionInfo connectionInfo) {
			lock (SyncRoot) {
				VerifiedConnection verifiedConnection =
					GetVerifiedConnection(connectionInfo);
				if (verifiedConnection != null)
					return verifiedConnection.connectionInfo;
				else
					return null;
			}
		}

		/// <summary>
		/// Verifies that the specified server connection info is valid, by
		/// locating the server. Or finds the matching server if only the
		/// unique server id is specified.
		/// </summary>
		/// <param name="connectionInfo"></param>
		/// <returns></returns>
		public static ServerConnectionInfo VerifyOrFind(
			ServerConnectionInfo connectionInfo) {
			VerifiedConnection verifiedConnection =
				VerifyOrFindCore(connectionInfo, null);
			// No abort event is passed here, so VerifyOrFindCore either throws or returns a
			// result, and no null check is needed.
			return verifiedConnection.connectionInfo;
		}
		#endregion // General server information

		#region Server connection management members
		/// <summary>
		/// Lookup the specified server connection to see if there already
		/// exists a matching connection with the requested services.
		/// </summary>
		/// <param name="connectionInfo"></param>
		/// <param name="sessionId"></param>
		/// <param name="wantedServices"></param>
		/// <returns></returns>
		static ServerConnection Lookup(
			ServerConnectionInfo connectionInfo,
			SessionId sessionId,
			string[] wantedServices) {
			// Locked against the timer and Disconnect; Connect calls it only while holding the
			// pending-connect slot for this info.
			lock (SyncRoot)
			foreach (ActiveConnection ac in activeConnections) {
				ServerConnection connection = ac.Connection;

				if (connection != null &&
					connection.ConnectionInfo.Equals(connectionInfo) &&
					connection.SessionId == sessionId) {
					bool match = true;
					string[] availableServices = connection.GetRequestedServices();

					// Check if all requested services are available
					for (int i = 0; i < wantedServices.Length; i++) {
						match = false;
						for (int j = 0;
							j < availableServices.Length && !match;
							j++)
							match = (wantedServices[i] == availableServices[j]);
						if (!match)
							break;
					}
					if (match)
						return connection;
				}
			}
			return null;
		}

		static bool CanUseVersion(Version ver) {
			return true;			
		}

		/// <summary>
		/// Connects to the specified server, requesting that the specified
		/// services are returned in the ServerConnection object.
		/// 
		/// Will reuse a current connection that satisfies the requested services,
		/// or establish a new connection, if no such connection exists.
		/// </summary>
		/// <param name="connectionInfo"></param>
		/// <param name="wantedServices"></param>
		/// <returns></returns>
		public static ServerConnection Connect(
			ServerConnectionInfo connectionInfo,
			string[] wantedServices,
			AbortActionEvent abortEvent) {
			ServerConnectionInfo orgConnectionInfo = connectionInfo;

			lock (SyncRoot) {
				// Serializes connects per info in the same way as VerifyOrFindCore, so two callers
				// cannot open duplicate connections.
				while (pendingConnects.Contains(orgConnectionInfo) ||
					hasPendingEmptyConnect) {
					if (MonitorWaitResult.Abort ==
						AbortActionEvent.WaitForMonitor(abortEvent, SyncRoot))
						return null;
				}
				pendingConnects.Add(orgConnectionInfo);
				if (connectionInfo.ServerId == ServerId.Empty)
					hasPendingEmptyConnect = true;
			}

			try {
				VerifiedConnection verifiedConnection = null;
				bool retry = false;
				int retries = 0;

				do
				{
					retry = false;
					try
					{
						verifiedConnection = VerifyOrFindCore(connectionInfo, abortEvent);
					}
					catch (ServerConnectionException)
					{
						ServerConnectionFailingEventArgs args =
							new ServerConnectionFailingEventArgs(connectionInfo);
						OnServerConnectionFailing(args);
						// Handlers may replace the info and ask for a retry, but only one retry is
						// allowed, so a handler that always sets Retry cannot loop forever.
						if (args.Retry && retries < 1)
						{
							connectionInfo = args.ConnectionInfo;
							retry = true;
							retries++;
						}
						else
							throw;
					}
				} while (retry);

				if (verifiedConnection == null)
					return null;

				// From here on the resolved info is used, so the lookup and the new connection
				// share the cached key.
				connectionInfo = verifiedConnection.connectionInfo;
				SessionId sessionId = SessionTracker.CurrentSession;

				ServerConnection connection =
					Lookup(connectionInfo, sessionId, wantedServices);

				if (connection != null)
					return connection;

				// Attempt to connect to specified server.
				try {
					ServerConnectionStartEventArgs e =
						new ServerConnectionStartEventArgs(connectionInfo);
					OnServerConnectionStarted(e);
					// A handler that sets Cancel makes Connect fall through and return null
					// without an error.
					if (!e.Cancel) {
						ServiceProvider provider =
							ServiceProvider.GetServiceProvider(
							connectionInfo);
						Version version = provider.ProviderVersion;
						if (!CanUseVersion(version))
							throw new
								ServerConnectionException(
								"The version of the service is not correct.");

						for (int i = 0; i < wantedServices.Length; i++) {
							if (!provider.CanGetService(wantedServices[i]))
								throw new
									ServerConnectionException(
									"Failed to get a requested service.");
						}

						// Found the correct server
						connection =
							new ServerConnection(connectionInfo, provider,
							sessionId, wantedServices);

						int prepared;
						// Extenders are prepared in registration order. If one refuses, only the
						// ones already prepared (indexes below prepared) are told it failed, then
						// connect fails.
						for (prepared = 0; prepared < serverConnectorExtenders.Count; prepared++) {
							IServerConnectorExtender sce =
								(IServerConnectorExtender) serverConnectorExtenders[prepared];
							if (!sce.PrepareServerConnection(connection))
								break;
						}

						if (prepared < serverConnectorExtenders.Count) {
							for (int j = 0; j < prepared; j++) {
								IServerConnectorExtender sce =
									(IServerConnectorExtender) serverConnectorExtenders[j];
								sce.PreparedServerConnectionFailed(connection);
							}

							throw new ServerConnectionException(
								"An extender failed to prepare the connection.");
						}

						ActiveConnection ac =
							new ActiveConnection(connection,
							provider.ProviderInstanceId,
							version);

						// Registered only after every extender succeeded; the timer is started on
						// the first active connection.
						lock (SyncRoot)
							activeConnections.Add(ac);
						UpdateTimer();
						return connection;
					}
				}
				catch (Exception e) {
					if (e is RemotingException || ExceptionManager.IsCommunicationException(e))
						throw new ServerConnectionException(
							String.Format(RemotingExceptionMessage,
							connectionInfo),
							e);
					else
						throw;
				}
			}
			finally {
				lock (SyncRoot) {
					pendingConnects.Remove(orgConnectionInfo);
					hasPendingEmptyConnect = false;
					Monitor.PulseAll(SyncRoot);
				}
			}

			// It was cancelled
			return null;
		}

		/// <summary>
		/// Connects to the specified server, requesting that the specified
		/// services are returned in the ServerConnection object.
		/// 
		/// Will reuse a current connection that satisfies the requested services,
		/// or establish a new connection, if no such connection exists.
		/// </summary>
		/// <param name="connectionInfo"></param>
		/// <param name="wantedServices"></param>
		/// <returns></returns>
		public static ServerConnection Connect(
			ServerConnectionInfo connectionInfo,
			params string[] wantedServices) {
			return Connect(connectionInfo, wantedServices, null);
		}

		/// <summary>
		/// Disconnects from the specified server by releasing
		/// the ServerConnection object.
		/// Should only be called by ServerConnection.Dispose and
		/// ~ServerConnection.
		///
		/// Note: The ServerConnection must be connected
		/// </summary>
		/// <param name="serverConnection">Server connection to release.</param>
		/// <param name="inFinalize">Set true if called from finalizer</param>
		internal static void Disconnect(
			ServerConnection serverConnection,
			bool inFinalize) {
			lock (SyncRoot) {
				// Guards against double disconnect, for example Dispose followed by the finalizer.
				if (!serverConnection.connected)
					return;

				serverConnection.connected = false;

				// Remove the disposed ServerConnection from
				// the active connections.
				if (!inFinalize) {
					int i = activeConnections.Count;
					while (--i >= 0) {
						ActiveConnection ac =
							(ActiveConnection) activeConnections[i];
						ServerConnection sc = null;

						try {
							sc = ac.Connection;
						}
						catch (InvalidOperationException) {
							// Thrown by weak reference when accessed from finalizer.
						}

						// Also prunes any entries whose target has already been collected.
						if (sc == null || sc == serverConnection)
							activeConnections.RemoveAt(i);
					}
				}
			}

			// Runs outside the lock so extender callbacks cannot block other connector threads.
			for (int i = 0; i < serverConnectorExtenders.Count; i++) {
				IServerConnectorExtender sce =
					(IServerConnectorExtender) serverConnectorExtenders[i];
				sce.ServerDisconnected(serverConnection);
			}

			// Skipped during app-domain unload, when subscribers may already be torn down.
			if (!AppDomain.CurrentDomain.IsFinalizingForUnload())
				OnServerDisconnected(new ServerConnectionEventArgs(serverConnection));
		}

		/// <summary>
		/// Runs on a pool thread. A matching provider instance id means the same server process is
		/// still up; a different id or any exception leads to disconnect.
		/// </summary>
		static void ValidateConnection(object stateAc) {
			ActiveConnection ac = (ActiveConnection) stateAc;
			ServerConnection sc = ac.Connection;
			if (sc != null) {
				try {
					Guid providerInstanceId = sc.ServiceProvider.ProviderInstanceId;
					// A different id means the server restarted, so the old connection state is
					// invalid.
					if (providerInstanceId == ac.providerInstanceId) {
						ac.lastValidationTime = TickCount.Now;
						ac.validating = false;
						return;
					}
				}
				catch (Exception e) {
					if (!(e is RemotingException || ExceptionManager.IsCommunicationException(e)))
						ExceptionManager.UnexpectedException(e);
				}

				lock (SyncRoot)
					Disconnect(sc, false);
			}
		}

		static void BeginValidateConnection(ActiveConnection ac) {
			ac.validating = true;
			ThreadPoolEx.QueueUserWorkItem(
				new WaitCallback(ValidateConnection),
				ac);
		}

		static void ValidateConnections(object state) {
			lock (SyncRoot) {
				// Null means UpdateTimer has stopped the timer; a callback already queued exits
				// here.
				if (validationTimer == null)
					return;

				int i = activeConnections.Count;
				while (--i >= 0) {
					ActiveConnection ac =
						(ActiveConnection) activeConnections[i];
					ServerConnection sc = ac.Connection;
					// A collected connection is dropped here, because its finalizer does not touch
					// the list.
					if (sc == null)
						activeConnections.RemoveAt(i);
					else if (!ac.validating) {
						if (TickCount.Now - ac.lastValidationTime >
							ValidationInterval)
							BeginValidateConnection(ac);
					}
				}
			}
		}

		static void UpdateTimer() {
			lock (SyncRoot) {
				// The timer runs only while connections exist; it is created lazily and disposed
				// when the list is empty.
				if (activeConnections.Count > 0) {
					if (validationTimer == null)
						validationTimer =
							new TimerEx(
							new TimerCallback(ValidateConnections),
							null,
							ValidationTimerInterval,
							ValidationTimerInterval);
				}
				else {
					if (validationTimer != null)
						validationTimer.Dispose();
					validationTimer = null;
				}
			}
		}


		/// <summary>
		/// Called before application shutdown.
		/// </summary>
		public static void ShutDown() {
		}

		/// <summary>
		/// Called to determine if the specifed connection should be considered
		/// as failed.
		/// </summary>
		/// <param name="serverConnection"></param>
		public static void ServerConnectionFailed(
			ServerConnection serverConnection) {
		}
		#endregion // Server connection management members
	}
}
