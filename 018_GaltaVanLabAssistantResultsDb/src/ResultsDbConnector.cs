/*
 * Keeps a lazily built connection to the results database services that retries after failure. The
 * constructor subscribes to a global disconnect event and a connection-info-change event, then
 * queues a background DoConnect. The fields connecting, connection, connectionLost and
 * lostConnections are guarded by connectMonitor, and waiters block in Monitor.Wait until DoConnect
 * pulses. A failed or lost connection schedules a retry through reconnectCaller. The service
 * proxies are fetched only on first use of ResultsDb or DbConfigurator, and Dispose must be called
 * to unhook the static event handlers.
 */
using System;
using System.Collections;
using System.Threading;

using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb {

	public class ResultsDbConnector : IDisposable {
		static ServerConnectionInfo defaultResultsDbConnectionInfo;
		static event EventHandler ServerConnectionInfoChanged;

		bool connecting;
		bool connectionLost;
		ServerConnection connection;

		IResultsDatabase resultsDb;
		IResultsDatabaseConfigurator dbConfigurator;

		Guid resultsDbGuid = Guid.Empty;

		object connectMonitor = new object();
		bool disposed;

		DelayCaller reconnectCaller;

		ArrayList lostConnections = new ArrayList();

		SessionAndContext sessionAndContext;
		ServerConnectionInfo resultsDbConnectionInfo;

		/// <summary>
		/// The two static event subscriptions keep this instance referenced until Dispose removes
		/// them; the first connection attempt is queued at once.
		/// </summary>
		public ResultsDbConnector(SessionAndContext sessionAndContext, ServerConnectionInfo resultsDbConnectionInfo) {
			ServerConnector.ServerDisconnected += new ServerConnectionEventHandler(ServerConnector_ServerDisconnected);
			ServerConnectionInfoChanged += new EventHandler(ResultsDbConnector_ServerConnectionInfoChanged);

			this.sessionAndContext = sessionAndContext;
			this.resultsDbConnectionInfo = resultsDbConnectionInfo;

			this.reconnectCaller = new DelayCaller(TimeSpan.FromSeconds(5), new MethodInvoker(DoReconnect));
			this.BeginConnect();
		}

		public static ResultsDbConnector Create() {
			return new ResultsDbConnector(SessionTracker.CurrentSessionAndContext, null);
		}

		/// <summary>
		/// Setting this raises ServerConnectionInfoChanged, so each undisposed connector calls
		/// BeginConnect, which starts an attempt only if it holds no connection yet.
		/// </summary>
		public static ServerConnectionInfo DefaultResultsDbConnectionInfo {
			get { return defaultResultsDbConnectionInfo; }
			set {
				defaultResultsDbConnectionInfo = value;
				if (ServerConnectionInfoChanged != null)
					ServerConnectionInfoChanged(null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Runs with connecting already set, either on a pool thread from BeginConnect or directly
		/// from DoReconnect. The network attempt runs outside connectMonitor, a
		/// ServerConnectionException just leaves tempConnection null, and only the outcome is
		/// published under the lock.
		/// </summary>
		private void DoConnect(object state) {
			ServerConnection tempConnection = null;
			try {
				using (SessionTracker.BeginSession(this.sessionAndContext)) {
					ServerConnectionInfo connectionInfo = this.resultsDbConnectionInfo;
					if (connectionInfo == null)
						connectionInfo = defaultResultsDbConnectionInfo;
					tempConnection = ServerConnector.Connect(connectionInfo, new string[] { "ResultsDatabase", "ResultsDatabaseConfigurator" });
				}
			} catch (ServerConnectionException) {
				// If connection fails for some other reason return null
			} catch (Exception e) {
				ExceptionManager.UnexpectedException(e);
			}

			lock (connectMonitor) {
				// A connector disposed during the attempt clears connecting, wakes its waiters and
				// returns.
				if (this.disposed) {
					this.connecting = false;
					Monitor.PulseAll(this.connectMonitor);
					return;
				}

				this.connecting = false;

				// A connection reported as disconnected while this attempt was running is dropped,
				// so the attempt counts as failed and triggers a retry.
				foreach (ServerConnection connection in lostConnections) {
					if (tempConnection == connection) {
						tempConnection = null;
						break;
					}
				}

				lostConnections.Clear();

				this.connection = tempConnection;

				// Try to reconnect
				if (tempConnection == null) {
					this.connectionLost = true;
					BeginReconnect();
				} else {
					this.connectionLost = false;
				}

				Monitor.PulseAll(this.connectMonitor);
			}
		}

		/// <summary>
		/// Waits out any running attempt, then queues one only when connection info exists and no
		/// connection is held. With no info anywhere, nothing happens and ResultsDb stays null.
		/// </summary>
		public void BeginConnect() {
			lock (this.connectMonitor) {
				while (this.connecting)
					Monitor.Wait(connectMonitor);

				ServerConnectionInfo connectionInfo = this.resultsDbConnectionInfo;

				if (connectionInfo == null)
					connectionInfo = defaultResultsDbConnectionInfo;

				if (connectionInfo != null && this.connection == null) {
					this.connecting = true;
					ThreadPoolEx.QueueUserWorkItem(new WaitCallback(this.DoConnect));
				}
			}
		}

		/// <summary>
		/// Claims the connecting flag under the lock so a retry never overlaps a running attempt,
		/// then connects on the delay caller's thread.
		/// </summary>
		private void DoReconnect() {
			lock (connectMonitor) {
				if (connecting)
					return;

				connecting = true;
			}

			this.DoConnect(null);
		}

		private void BeginReconnect() {
			this.reconnectCaller.Trig();
		}

		public Guid ResultsDbGuid {
			get {
				return resultsDbGuid;
			}
		}

		/// <summary>
		/// Drops the connection and both cached proxies so the next ResultsDb access refetches
		/// them, then schedules a retry. The lock is reentrant, so ConnectResultsDb can call this
		/// while holding it.
		/// </summary>
		public void ConnectionLost() {
			lock (connectMonitor) {
				// Wait for the DoConnect thread to finish if it is running
				while (connecting)
					Monitor.Wait(connectMonitor);

				connectionLost = true;
				connection = null;
				resultsDb = null;
				dbConfigurator = null;

				BeginReconnect();
			}
		}

		public bool HasResultsDb {
			get {
				lock (connectMonitor) {
					// Wait until done (unless connectionLost is true - this indicates that
					// a connection loss has through a an exception from the underlying real proxy, so we shouldn't wait,
					// since we are probably inside an invoke -> exception could not be generated when waiting).
					if (!connectionLost) {
						while (connecting)
							Monitor.Wait(connectMonitor);
					}

					return connection != null;
				}
			}
		}

		/// <summary>
		/// Fetches both proxies once per connection. On failure the connection is marked lost; a
		/// communication exception is swallowed and leaves the proxies null, while any other
		/// exception is rethrown.
		/// </summary>
		private void ConnectResultsDb() {
			lock (connectMonitor) {
				// Wait until done (unless connectionLost is true - this indicates that
				// a connection loss has through a an exception from the underlying real proxy, so we shouldn't wait,
				// since we are probably inside an invoke -> exception could not be generated when waiting).
				if (!connectionLost) {
					while (connecting)
						Monitor.Wait(connectMonitor);
				}

				if (connection != null) {
					if (resultsDb == null) {
						try {
							using (SessionTracker.BeginSession(sessionAndContext)) {
								resultsDb = (IResultsDatabase)connection.ServiceProvider.GetService("ResultsDatabase");
								dbConfigurator = (IResultsDatabaseConfigurator)connection.ServiceProvider.GetService("ResultsDatabaseConfigurator");
							}
						} catch (Exception e) {
							ConnectionLost();
							if (!ExceptionManager.IsCommunicationException(e))
								throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// Null when no connection exists or the fetch failed with a communication error;
		/// DbFile.CheckDb turns that null into an IOException.
		/// </summary>
		public IResultsDatabase ResultsDb {
			get {
				IResultsDatabase result;
				lock (connectMonitor) {
					ConnectResultsDb();
					result = resultsDb;
				}
				return result;
			}
		}
		
		public IResultsDatabaseConfigurator DbConfigurator {
			get {
				IResultsDatabaseConfigurator result;
				lock (connectMonitor) {
					ConnectResultsDb();
					result = dbConfigurator;
				}
				return result;
			}
		}

		/// <summary>
		/// During an attempt, the disconnected connection is queued for DoConnect to reject;
		/// otherwise only this connector's own connection counts as lost.
		/// </summary>
		private void ServerConnector_ServerDisconnected(object source, ServerConnectionEventArgs e) {
			lock (connectMonitor) {
				if (connecting) {
					lostConnections.Add(e.Connection);

				} else if (e.Connection == connection) {
					ConnectionLost();
				}
			}
		}

		/// <summary>
		/// A second call returns at once. A DoConnect already in flight sees disposed, wakes its
		/// waiters and returns without storing its connection.
		/// </summary>
		public void Dispose() {
			lock (connectMonitor) {
				if (disposed) {
					return;
				}
				disposed = true;

				reconnectCaller.Dispose();

				ServerConnectionInfoChanged -= new EventHandler(ResultsDbConnector_ServerConnectionInfoChanged);
				ServerConnector.ServerDisconnected -= new ServerConnectionEventHandler(ServerConnector_ServerDisconnected);
			}
		}

		private void ResultsDbConnector_ServerConnectionInfoChanged(object sender, EventArgs e) {
			this.BeginConnect();
		}
	}
}
