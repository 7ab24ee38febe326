/*
 * Connects in the background to one remote service object, makes callers wait until the first
 * attempt settles, and schedules a retry after failures or disconnects. BeginConnect queues
 * Connect on the thread pool. Connect calls DoConnect, runs InitNewConnection, refreshes the
 * registered cached properties, then publishes the result and wakes threads blocked in
 * GetRealObject or WaitForInitialConnect. RetrieveFailed, AssignFailed and the ServerConnector
 * disconnect event lead to NotifyConnectionLost, which drops the real object and schedules
 * Reconnect through a DelayCaller. syncRoot guards every flag and the property cache.
 */
using System;
using System.Threading;
using System.Collections;

using GaltaVan.LabAssistant.Security;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Base class for LabAssistant proxy objects.
	/// </summary>
	public abstract class ProxyBase : MarshalByRefObject, IDisposable
	{
		/// <summary>
		/// DoConnect returns null when this is null. Unless a derived class overrides DoConnect,
		/// the proxy then ends up marked connected with no real object, and GetRealObject throws
		/// InvalidOperationException.
		/// </summary>
		private ServerConnectionInfo connectionInfo;
		private string wantedService;

		private ServerConnection connection;
		private MarshalByRefObject realObject;
		/// <summary>
		/// pendingConnect marks a requested attempt that has not settled, connecting marks Connect
		/// running its body, and started makes BeginConnect act only once until Dispose.
		/// </summary>
		private bool connectionLost;
		private bool pendingConnect;
		private bool connecting;
		/// <summary>
		/// Set on the first successful connect and cleared neither by NotifyConnectionLost nor by
		/// Dispose; WaitForInitialConnect tests it.
		/// </summary>
		private bool hasInitialConnection = false;
		private bool connected;
		private bool started;

		private DelayCaller reconnectCaller;

		private event EventHandler connectedEvent;
		private event EventHandler connectionLostEvent;

		/// <summary>
		/// Captured on the constructing thread so Connect, which runs on a pool thread, can reopen
		/// the same session.
		/// </summary>
		private SessionAndContext sessionAndContext;

		protected abstract Type RealObjectType
		{
			get;
		}

		public event EventHandler Connected
		{
			add
			{
				connectedEvent += value;
			}
			remove
			{
				connectedEvent -= value;
			}
		}

		public event EventHandler ConnectionLost
		{
			add
			{
				connectionLostEvent += value;
			}
			remove
			{
				connectionLostEvent -= value;
			}
		}

		/// <summary>
		/// The constructor replaces this with its syncRoot argument when one is given, so several
		/// objects can share one monitor for Wait and PulseAll.
		/// </summary>
		private object syncRoot = new object();

		private bool throwOnFailedRetrieve = true;
		private bool throwOnFailedAssign = true;
		
		/// <summary>
		/// Creates a new instance of the ProxyBase class, using a specified set of connection info.
		/// </summary>
		/// <param name="connectionInfo"></param>
		protected ProxyBase(ServerConnectionInfo connectionInfo, string wantedService, object syncRoot)
		{
			if (syncRoot != null)
			{
				this.syncRoot = syncRoot;
			}

			this.connectionInfo = connectionInfo;
			this.wantedService = wantedService;

			this.sessionAndContext = SessionTracker.CurrentSessionAndContext;

			this.reconnectCaller = new DelayCaller(TimeSpan.FromSeconds(5f), new MethodInvoker(Reconnect));

			// Dispose removes this static subscription; until then the static event holds a
			// reference to this proxy.
			ServerConnector.ServerDisconnected += new ServerConnectionEventHandler(ServerConnector_ServerDisconnected);
		}

		protected ProxyBase(object syncRoot)
			: this(null, null, syncRoot)
		{
		}
		
		protected object SyncRoot
		{
			get { return syncRoot; }
		}

		/// <summary>
		/// Indicates whether a <see cref="ProxyDisconnectedException"/> exception 
		/// should be thrown when a command fails to retrieve a result. If <see langword="false"/>
		/// the raw exception will be thrown, or the command will return without throwing an exception.
		/// </summary>
		protected bool ThrowOnFailedRetrieve
		{
			get { return throwOnFailedRetrieve; }
		}

		/// <summary>
		/// Indicates whether a <see cref="ProxyDisconnectedException"/> exception 
		/// should be thrown when a command fails for void methods or assigning values to properties. If <see langword="false"/>
		/// the raw exception will be thrown, or the command will return without throwing an exception.
		/// </summary>
		protected bool ThrowOnFailedAssign
		{
			get { return throwOnFailedAssign; }
		}

		/// <summary>
		/// Classifies a failed read. A ProxyDisconnectedException or communication exception marks
		/// the connection lost and is thrown only when ThrowOnFailedRetrieve is set, the latter
		/// wrapped; otherwise the method returns and the caller falls back, as GetProperty does
		/// with null. Any other exception is rethrown.
		/// </summary>
		protected void RetrieveFailed(Exception e)
		{
			if (e is ProxyDisconnectedException)
			{
				this.NotifyConnectionLost();

				if (this.ThrowOnFailedRetrieve)
				{
					throw e;
				}
			}
			else if (ExceptionManager.IsCommunicationException(e))
			{
				this.NotifyConnectionLost();

				if (this.ThrowOnFailedRetrieve)
				{
					throw new ProxyDisconnectedException("", e);
				}
			}
			else
			{
				throw e;
			}
		}

		/// <summary>
		/// Same rules as RetrieveFailed, gated by ThrowOnFailedAssign; used for writes and by
		/// UpdateCachedProperty(string).
		/// </summary>
		protected void AssignFailed(Exception e)
		{
			if (e is ProxyDisconnectedException)
			{
				this.NotifyConnectionLost();

				if (this.ThrowOnFailedAssign)
				{
					throw e;
				}
			}
			else if (ExceptionManager.IsCommunicationException(e))
			{
				this.NotifyConnectionLost();

				if (this.ThrowOnFailedAssign)
				{
					throw new ProxyDisconnectedException("", e);
				}
			}
			else
			{
				throw e;
			}
		}

		protected sealed class CachedProperty
		{
			private string propertyName;
			private object defaultValue;

			public CachedProperty(string propertyName, object defaultValue)
			{
				this.propertyName = propertyName;
				this.defaultValue = defaultValue;
			}

			public string PropertyName
			{
				get { return propertyName; }
			}

			public object DefaultValue
			{
				get { return defaultValue; }
			}
		}

		protected virtual void OnConnected(EventArgs e)
		{
			EventHandler handler = connectedEvent;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected virtual void OnConnectionLost(EventArgs e)
		{
			EventHandler handler = connectionLostEvent;
			if (handler != null)
			{
				handler(this, e);
			}
		}
		
		/// <summary>
		/// Keeps the ServerConnection so the disconnect handler can match it, and returns the
		/// requested service as the real object.
		/// </summary>
		protected virtual MarshalByRefObject DoConnect()
		{
			if (connectionInfo != null)
			{
				this.connection = ServerConnector.Connect(connectionInfo, new string[] { wantedService });
				return connection.ServiceProvider.GetService(this.wantedService);
			}
			return null;
		}

		private void Connect(object state)
		{
			lock (syncRoot)
			{
				// Returns when an attempt is already running, already succeeded, or was cancelled
				// by Dispose clearing pendingConnect.
				if (connecting || connected || !pendingConnect)
				{
					return;
				}
				connecting = true;
			}

			bool connectionLost = false;
			MarshalByRefObject realObject = null;
			try
			{
				using (SessionAndContextKeeper scKeeper = SessionTracker.BeginSession(sessionAndContext))
				{
					realObject = DoConnect();
					if (realObject != null)
					{
						// Initialization finishes before realObject is published below, so callers
						// of RealObject see the new object only after the cache has been
						// refreshed.
						lock (SyncRoot)
						{
							try
							{
								InitNewConnection(realObject);
								InitCachedProperties(realObject);
							}
							catch (Exception e)
							{
								// Any failure during initialization ends this attempt as lost;
								// only non-communication errors are reported.
								if (!ExceptionManager.IsCommunicationException(e))
								{
									ExceptionManager.UnexpectedException(e, true);
								}
								realObject = null;
								connectionLost = true;
							}
						}
					}
				}
			}
			catch (Exception fe)
			{
				if (ExceptionManager.IsFatalException(fe))
				{
					ExceptionManager.UnexpectedException(fe);
				}
				connectionLost = true;
			}

			lock (syncRoot)
			{
				// Dispose ran meanwhile: the attempt's result is dropped and no reconnect is
				// scheduled.
				if (!pendingConnect)
				{
					return;
				}
				pendingConnect = false;
				connecting = false;

				if (connectionLost)
				{
					this.connectionLost = true;
					connection = null;
					// Waiters wake with connectionLost set, so GetRealObject throws instead of
					// waiting for the retry that BeginReconnect requests. The flags cleared above
					// let BeginReconnect accept that request.
					Monitor.PulseAll(syncRoot);

					this.BeginReconnect();
				}
				else
				{
					this.realObject = realObject;
					hasInitialConnection = true;

					connected = true;
					this.connectionLost = false;
					Monitor.PulseAll(SyncRoot);

					// Raised while syncRoot is held, so Connected handlers run inside the lock.
					OnConnected(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Only the first call after construction or Dispose queues Connect; reconnects go through
		/// BeginReconnect.
		/// </summary>
		public void BeginConnect()
		{
			lock (syncRoot)
			{
				// Ignore consequent invokes.
				if (started)
					return;
				started = true;

				pendingConnect = true;
			}

			ThreadPoolEx.QueueUserWorkItem(Connect);
		}

		private void Reconnect()
		{
			Connect(null);
		}

		/// <summary>
		/// Refuses while an attempt is requested, running or connected, so repeated failure reports
		/// schedule at most one reconnect.
		/// </summary>
		private void BeginReconnect()
		{
			lock (syncRoot)
			{
				// Ignore consequent invokes.
				if (connecting || connected || pendingConnect)
					return;

				pendingConnect = true;
			}

			reconnectCaller.Trig();
		}

		/// <summary>
		/// Monitor.Wait releases syncRoot so Connect can finish. With throwOnError false, a lost
		/// connection falls through to the null check and its InvalidOperationException.
		/// </summary>
		protected MarshalByRefObject GetRealObject(bool throwOnError)
		{
			lock (syncRoot)
			{
				BeginConnect();

				while (pendingConnect && !connectionLost)
					Monitor.Wait(syncRoot);

				if (connectionLost)
				{
					if (throwOnError)
					{
						throw new ProxyDisconnectedException();
					}
				}

				if (realObject == null)
				{
					throw new InvalidOperationException("Cannot get real object when connection info is null.");
				}

				return realObject;
			}
		}

		protected MarshalByRefObject RealObject
		{
			get
			{
				return GetRealObject(true);
			}
		}

		/// <summary>
		/// Throws only if no attempt has ever succeeded; a loss after one success does not make it
		/// throw.
		/// </summary>
		public void WaitForInitialConnect()
		{
			lock (syncRoot)
			{
				BeginConnect();

				while (pendingConnect && !connectionLost)
					Monitor.Wait(syncRoot);

				if (!hasInitialConnection)
				{
					throw new ProxyDisconnectedException();
				}
			}
		}

		public ServerConnectionInfo ConnectionInfo
		{
			get { return connectionInfo; }
		}

		/// <summary>
		/// Ignored while an attempt is pending. Otherwise it drops the object and connection,
		/// raises ConnectionLost only if the proxy was connected, and schedules a reconnect. The
		/// property cache is kept.
		/// </summary>
		public void NotifyConnectionLost()
		{
			bool wasConnected = false; 

			lock (syncRoot)
			{
				if (pendingConnect)
				{
					return;
				}

				if (connected)
				{
					wasConnected = true;
				}

				connectionLost = true;
				connection = null;
				connected = false;
				realObject = null;

				if (wasConnected)
				{
					OnConnectionLost(EventArgs.Empty);
				}

				Monitor.PulseAll(syncRoot);

				BeginReconnect();
			}
		}

		/// <summary>
		/// Tests realObject, not connected, so a proxy connected without connection info reports
		/// false.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				lock (SyncRoot)
				{
					return realObject != null;
				}
			}
		}

		/// <summary>
		/// Invoked when a new connection is established.
		/// </summary>
		/// <param name="realObject"></param>
		/// <remarks>Called from a lock on the syncRoot object.</remarks>
		protected virtual void InitNewConnection(MarshalByRefObject realObject)
		{
		}
		
		/// <summary>
		/// Invoked when a new connection is established.
		/// </summary>
		/// <param name="realObject"></param>
		/// <remarks>Called from a lock on the syncRoot object.</remarks>
		private void InitCachedProperties(MarshalByRefObject realObject)
		{
			// A failed read here propagates to Connect, which counts the attempt as lost.
			lock (syncRoot)
			{
				foreach (string propertyName in this.registeredProperties)
				{
					object value = RetrieveProperty(realObject, propertyName);
					this.cachedProperties[propertyName] = value;
				}
			}
		}

		protected virtual void OnPropertyChanged(PropertyValueChangedEventArgs e)
		{
		}

		/// <summary>
		/// Unwrapping TargetInvocationException lets RetrieveFailed and AssignFailed see the remote
		/// exception's own type.
		/// </summary>
		protected virtual object RetrieveProperty(MarshalByRefObject realObject, string propertyName)
		{
			try
			{
				System.Reflection.PropertyInfo propInfo = this.RealObjectType.GetProperty(propertyName);
				System.Reflection.MethodInfo getMethod = propInfo.GetGetMethod(false);
				return getMethod.Invoke(realObject, null);
			}
			catch (System.Reflection.TargetInvocationException tie)
			{
				throw tie.InnerException;
			}
		}

		protected virtual void AssignProperty(MarshalByRefObject realObject, string propertyName, object value)
		{
			try
			{
				System.Reflection.PropertyInfo propInfo = this.RealObjectType.GetProperty(propertyName);
				System.Reflection.MethodInfo setMethod = propInfo.GetSetMethod(false);
				setMethod.Invoke(realObject, new object[] { value });
			}
			catch (System.Reflection.TargetInvocationException tie)
			{
				throw tie.InnerException;
			}
		}

		/// <summary>
		/// Not cleared on disconnect, so cached names keep answering with the last known values
		/// while offline.
		/// </summary>
		private Hashtable cachedProperties = new Hashtable();
		/// <summary>
		/// An uncached name is read through RealObject, which may block until connected. If
		/// RetrieveFailed swallows the failure, the result is null and nothing is cached.
		/// </summary>
		protected object GetProperty(string propertyName)
		{
			lock (this.SyncRoot)
			{
				if (cachedProperties.Contains(propertyName))
				{
					return cachedProperties[propertyName];
				}
				else
				{
					try
					{
						object value = RetrieveProperty(RealObject, propertyName);
						cachedProperties[propertyName] = value;
						return value;
					}
					catch (Exception e)
					{
						RetrieveFailed(e);
						return null;
					}
				}
			}
		}

		/// <summary>
		/// With 5 cached, SetProperty(name, 5) makes no remote call and raises no event, while 6 is
		/// assigned remotely, then cached and reported. The cache changes only after AssignProperty
		/// succeeds.
		/// </summary>
		protected void SetProperty(string propertyName, object value)
		{
			lock (this.SyncRoot)
			{
				try
				{
					MarshalByRefObject realObject = this.RealObject;

					lock (this.SyncRoot)
					{
						if (cachedProperties.Contains(propertyName) &&
							object.Equals(cachedProperties[propertyName], value))
						{
							return;
						}

						AssignProperty(realObject, propertyName, value);
						cachedProperties[propertyName] = value;
						this.OnPropertyChanged(new PropertyValueChangedEventArgs(propertyName, value));
					}
				}
				catch (Exception e)
				{
					this.AssignFailed(e);
				}
			}
		}

		/// <summary>
		/// Updates the cache without touching the remote object and raises OnPropertyChanged only
		/// when object.Equals finds a change.
		/// </summary>
		protected void UpdateCachedProperty(string propertyName, object value)
		{
			lock (this.SyncRoot)
			{
				if (cachedProperties.Contains(propertyName) &&
					object.Equals(cachedProperties[propertyName], value))
				{
					return;
				}

				cachedProperties[propertyName] = value;
				this.OnPropertyChanged(new PropertyValueChangedEventArgs(propertyName, value));
			}
		}

		/// <summary>
		/// Re-reads one property remotely and applies the change check above; failures go through
		/// AssignFailed.
		/// </summary>
		protected void UpdateCachedProperty(string propertyName)
		{
			try
			{
				MarshalByRefObject realObject = this.RealObject;

				lock (this.SyncRoot)
				{
					this.UpdateCachedProperty(propertyName, RetrieveProperty(realObject, propertyName));
				}
			}
			catch (Exception e)
			{
				this.AssignFailed(e);
			}
		}

		private ArrayList registeredProperties = new ArrayList();
		/// <summary>
		/// Defaults are cached at once when requested. Each name enters the refresh list only once,
		/// and that list is read again on every connect.
		/// </summary>
		protected void RegisterCachedProperties(CachedProperty[] cachedProperties, bool useDefaultValues)
		{
			foreach (CachedProperty regProp in cachedProperties)
			{
				if (useDefaultValues)
				{
					UpdateCachedProperty(regProp.PropertyName, regProp.DefaultValue);
				}

				if (!this.registeredProperties.Contains(regProp.PropertyName))
				{
					this.registeredProperties.Add(regProp.PropertyName);
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Resetting the flags makes a running Connect drop its result, lets BeginConnect start
		/// again, and releases blocked callers, which then find no real object.
		/// </summary>
		public void Dispose()
		{
			lock (syncRoot)
			{
				started = false;
				pendingConnect = false;
				connecting = false;
				connected = false;

				connection = null;
				realObject = null;

				ServerConnector.ServerDisconnected -=
					new ServerConnectionEventHandler(ServerConnector_ServerDisconnected);

				Monitor.PulseAll(syncRoot);
			}
		}

		#endregion

		/// <summary>
		/// The event fires for every connection; the reference check ignores connections this proxy
		/// does not hold.
		/// </summary>
		private void ServerConnector_ServerDisconnected(
			object source, ServerConnectionEventArgs e)
		{
			lock (syncRoot)
			{
				// Check if this is the current connection
				if (this.connection != null &&
					this.connection == e.Connection)
				{
					this.NotifyConnectionLost();
				}
			}
		}
	}
}
