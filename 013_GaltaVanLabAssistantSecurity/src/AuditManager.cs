/*
 * Routes audit entries and audit categories from the application to an audit manager that is
 * either the in-process instance or a remote one obtained through a ServiceProvider. The abstract
 * AuditManager holds the static Local and Current instances and a per-thread current user id. Its
 * AddEntry works out the acting user and the context, builds an AuditEntry and passes it to the
 * subclass. AuditManagerProxy queues entries and drains them on a pool thread, connecting lazily,
 * dropping the connection on communication errors and retrying every 5 seconds. AuditTrailProxy
 * wraps a trail so that communication failures give empty results. The dispatcher and collection
 * classes are typed event plumbing over DelegateDispatcher.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Threading;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Subclasses supply category registration, entry storage and the global trail. Deriving from
	/// MarshalByRefObject lets instances be reached through .NET remoting.
	/// </summary>
	public abstract class AuditManager : MarshalByRefObject
	{
		private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(AuditManager));
		
		/// <summary>
		/// One static lock shared by SetLocal, the CurrentUserId setter and the proxy's connection
		/// state. Connect and ConnectionLost also Wait and PulseAll on it, so threads blocked in
		/// Connect wake when another attempt finishes.
		/// </summary>
		private static object SyncRoot = new object();

		private AuditEntryEventDispatcher auditEntryAdded = new AuditEntryEventDispatcher();
		private AuditCategoryEventDispatcher auditCategoryAdded = new AuditCategoryEventDispatcher();

		/// <summary>
		/// Set only through SetLocal. It stays null in processes that do not host a manager.
		/// </summary>
		private static AuditManager local;

		/// <summary>
		/// Created once and never replaced. SetLocal and InitCurrent only retarget it, so
		/// references already handed out through Current stay valid.
		/// </summary>
		private static AuditManagerProxy current = new AuditManagerProxy();

		public abstract void RegisterAuditCategory(AuditCategory auditCategory);
		public abstract AuditCategory[] GetAuditCategories();

		public abstract AuditCategory GetAuditCategory(Guid categoryId);

		/// <summary>
		/// Returns the current audit manager. May return null.
		/// </summary>
		public static AuditManager Local { get { return local; } }
		/// <summary>
		/// Updating current under the same lock points the Current proxy at the local instance. The
		/// proxy's AuditManager setter then starts flushing any entries already queued.
		/// </summary>
		protected static void SetLocal(AuditManager value)
		{
			lock(SyncRoot)
			{
				local = value;
				current.AuditManager = value;
			}
		}

		/// <summary>
		/// Returns the current audit manager.
		/// </summary>
		public static AuditManager Current { get { return current; } }
		/// <summary>
		/// Returns early if Current already targets the same connection. When a local manager
		/// exists, only the local connection is accepted. The local connection forwards straight to
		/// Local; any other connection, including null when no local manager exists, is stored as
		/// connection info. A null value empties the queue and makes later AddEntry calls drop
		/// their entries.
		/// </summary>
		internal static void InitCurrent(UserManagerProxy userManager)
		{
			if (userManager == null)
				throw new ArgumentNullException("userManager");

			ServerConnectionInfo connectionInfo = userManager.ConnectionInfo;

			if (current.ConnectionInfo != null && current.ConnectionInfo.Equals(connectionInfo))
				return;

			if (local != null && !object.Equals(ServerConnectionInfo.Local, connectionInfo))
			{
				throw new InvalidOperationException("Must use Local AuditManager as the current AuditManager.");
			}

			// Stored in the proxy's inherited userManager field, which AddEntry uses to resolve
			// session users.
			current.userManager = userManager;

			if (connectionInfo != null && object.Equals(ServerConnectionInfo.Local, connectionInfo))
				current.AuditManager = AuditManager.Local;
			else
				current.ConnectionInfo = connectionInfo;
		}
		/// <summary>
		/// Creates a new AuditManager for the category server at the specified connection info.
		/// </summary>
		public static AuditManager GetAuditManager(ServerConnectionInfo connectionInfo)
		{
			// A match with Current returns the shared proxy. Any other connection gets a fresh
			// proxy with its own queue, category cache and retry timer.
			if (connectionInfo == null)
				throw new ArgumentNullException();
			if (connectionInfo.Equals(current.ConnectionInfo))
				return current;

			AuditManagerProxy auditManager = new AuditManagerProxy();
			// With a local manager present and the local connection info, the new proxy forwards
			// to Local without connecting.
			if (local != null && connectionInfo == ServerConnectionInfo.Local)
				auditManager.AuditManager = Local;
			else
				auditManager.ConnectionInfo = connectionInfo;

			return auditManager;
		}

		public IUserManager UserManager { get { return userManager; } }

		/// <summary>
		/// May be null. Then entries without a thread user id keep UserId.Empty.
		/// </summary>
		private IUserManager userManager;
		/// <summary>
		/// Allocated on the first CurrentUserId set and kept per instance. Each thread sees only
		/// the value it stored itself.
		/// </summary>
		private LocalDataStoreSlot currentUserIdSlot;
		public AuditManager(IUserManager userManager)
		{
			this.userManager = userManager;
		}
		public AuditManager()
		{
		}

		public UserId CurrentUserId
		{
			get
			{
				// Gives UserId.Empty when nothing was ever set on this instance or the calling
				// thread never set a value.
				if(currentUserIdSlot != null)
				{
					object currentId = Thread.GetData(currentUserIdSlot);
					if(currentId != null)
						return (UserId) currentId;
				}
				return UserId.Empty;
			}
			set
			{
				// The lock makes allocation happen once even when several threads set the value at
				// the same time. The store follows outside the lock because each thread writes its
				// own slot value.
				lock(SyncRoot)
				{
					if(currentUserIdSlot == null)
					{
						currentUserIdSlot = Thread.AllocateDataSlot();
					}
				}
				Thread.SetData(currentUserIdSlot, value);
			}
		}

		public AuditEntryEventHandlerCollection AuditEntryAdded
		{
			get { return auditEntryAdded.Collection; }
		}

		public AuditCategoryEventHandlerCollection AuditCategoryAdded
		{
			get { return auditCategoryAdded.Collection; }
		}

		protected virtual void OnAuditEntryAdded(AuditEntryEventArgs e)
		{
			auditEntryAdded.Invoke(this, e);
		}

		public void AddEntry(
			AbsTime sourceTimeStamp,
			Guid categoryId,
			AuditEntryType entryType,
			Guid objectId,
			ObjectIdType objectIdType,
			string text,
			string detailsText,
			AuditLevel level)
		{
			// The user comes from the thread's CurrentUserId first. If that is Empty, the user
			// comes from the access token of the current session through userManager. If neither
			// gives one, the user stays Empty. The context is Experiment only when the current
			// security context id equals SecurityContextIds.Experiment.
			AuditEntryContext context = AuditEntryContext.Normal;
			UserId userId = CurrentUserId;
			
			if (userId == UserId.Empty)
			{
				SessionId currentSession = SessionTracker.CurrentSession;
				if (currentSession != SessionId.Empty && userManager != null)
				{
					AccessToken	accessToken = userManager.GetAccessToken(currentSession);
					if (accessToken != null)
						userId = accessToken.UserId;
				}
			}

			if (SessionTracker.CurrentContextId == SecurityContextIds.Experiment)
			{
				context = AuditEntryContext.Experiment;
			}
			AuditEntry ae = new AuditEntry(
				sourceTimeStamp,
				categoryId, 
				entryType, 
				userId,
				objectId, 
				objectIdType, 
				text, 
				detailsText,
				level, context);

			// On the proxy this only queues the entry and returns without waiting for delivery.
			AddEntry(ae);
		}

		public abstract void AddEntry(AuditEntry ae);
		public abstract long GetCurrentEntryNo();
		public abstract AuditTrail GlobalAuditTrail { get; }

		#region Inner class AuditManagerProxy
		/// <summary>
		/// Stands in for a manager that may not be reachable yet. Its target is either an instance
		/// given directly or connection info that Connect turns into an instance. Entries leave
		/// entriesToAdd in order through one worker at a time. An entry is removed only after the
		/// target accepts it, so a failed send keeps it at the head for the next attempt.
		/// </summary>
		private class AuditManagerProxy : AuditManager
		{
			internal AuditManagerProxy()
			{
				// Starts disarmed. ConnectionLost arms it to fire every 5000 ms, and a successful
				// Connect disarms it.
				retryTimer = new TimerEx(new TimerCallback(retryTimer_Callback), null, Timeout.Infinite, Timeout.Infinite);
			}

			/// <summary>
			/// Volatile because the AuditManager getter and the AddEntries worker read it outside
			/// SyncRoot.
			/// </summary>
			private volatile AuditManager _auditManager;
			private ServerConnectionInfo auditManagerConnectionInfo;
			/// <summary>
			/// Separates "never configured" from "configured with null". Only the second makes
			/// AddEntry discard entries.
			/// </summary>
			private bool hasConnectionInfo;

			internal ServerConnectionInfo ConnectionInfo
			{
				get 
				{
					return auditManagerConnectionInfo;
				}
				set
				{
					lock(SyncRoot)
					{
						// Replacing existing info drops the current connection so that the next
						// Connect uses the new server. A first assignment keeps an instance set
						// earlier through the AuditManager setter.
						if (auditManagerConnectionInfo != null)
							_auditManager = null;

						auditManagerConnectionInfo = value;
					}

					hasConnectionInfo = true;
					
					bool beginConnect = false;

					// Null info means there is no destination, so queued entries are discarded and
					// GetCurrentEntryNo waiters are released. Otherwise a background connect
					// starts only if entries are waiting.
					lock (entriesToAdd.SyncRoot)
					{
						if (auditManagerConnectionInfo == null)
						{
							entriesToAdd.Clear();
							System.Threading.Monitor.PulseAll(entriesToAdd.SyncRoot);
						}
						else
							beginConnect = entriesToAdd.Count > 0;
					}
					if (beginConnect)
						BeginConnect();
				}
			}

			internal AuditManager AuditManager
			{
				get
				{
					// Every read attempts a connection. It may block on network calls or on
					// another thread's attempt, and it gives null when no connection exists.
					Connect();
					return _auditManager;
				}
				set
				{
					lock (SyncRoot)
					{
						_auditManager = value;

						// Flushes entries that were queued before the target was known.
						if (_auditManager != null)
							BeginAddEntries();
					}
				}
			}

			public override void AddEntry(AuditEntry entry)
			{
				lock (entriesToAdd.SyncRoot)
				{
					// Entries are kept while no connection exists yet. They are dropped only once
					// the connection info has been set to null.
					if (hasConnectionInfo && auditManagerConnectionInfo == null)
						return;

					entriesToAdd.Enqueue(entry);
					BeginAddEntries();
				}
			}

			public override void RegisterAuditCategory(AuditCategory auditCategory)
			{
				// auditCategories caches every known category. localAuditCategories keeps only
				// those registered here so that Connect can register them again on each new
				// connection. For that reason, communication errors while forwarding are
				// swallowed.
				lock (auditCategories.SyncRoot)
				{
					auditCategories[auditCategory.Id] = auditCategory;
					localAuditCategories[auditCategory.Id] = auditCategory;
				}

				AuditManager auditManager = AuditManager;
				if (auditManager != null)
				{
					try
					{
						auditManager.RegisterAuditCategory(auditCategory);
					}
					catch (Exception ex)
					{
						if (!ExceptionManager.IsCommunicationException(ex))
							throw;
					}
				}
			}

			/// <summary>
			/// Subscribed on the remote manager during Connect, so categories that others register
			/// enter the cache.
			/// </summary>
			private void auditManager_AuditCategoryAdded(
				object source, 
				AuditCategoryEventArgs e)
			{
				lock(auditCategories.SyncRoot)
				{
					auditCategories[e.Category.Id] = e.Category;
				}
			}

			public override AuditCategory[] GetAuditCategories()
			{
				lock(auditCategories.SyncRoot)
				{
					// Copies a snapshot under the lock, so callers can iterate the result while
					// the cache changes.
					AuditCategory[] result = new AuditCategory[auditCategories.Count];
					auditCategories.Values.CopyTo(result, 0);

					return result;
				}
			}

			public override AuditCategory GetAuditCategory(Guid categoryId)
			{
				return (AuditCategory) auditCategories[categoryId];
			}

			
			/// <summary>
			/// FIFO of entries the target has not accepted yet. Its SyncRoot also guards
			/// addingEntries, and it is pulsed when the queue becomes empty.
			/// </summary>
			private Queue entriesToAdd = new Queue();

			private Hashtable auditCategories = new Hashtable();
			private Hashtable localAuditCategories = new Hashtable();

			/// <summary>
			/// Cleanup current connection and change state to reconnect
			/// </summary>
			private void ConnectionLost()
			{
				dbgLogger.Info("ConnectionLost begin.");
				AuditManager current;
				// Returns at once if a Connect or another ConnectionLost is running, because both
				// use the same connecting flag. The target is cleared under the lock. The handler
				// is then removed outside the lock, and any error is ignored because the remote
				// side may already be gone.
				lock (AuditManager.SyncRoot)
				{
					if (connecting)
					{
						dbgLogger.Info("Currently connecting or disconnecting, just return.");
						return;
					}

					connecting = true;

					current = _auditManager;
					_auditManager = null;
				}

				if (current != null)
				{
					try
					{
						current.AuditCategoryAdded.Remove(new AuditCategoryEventHandler(auditManager_AuditCategoryAdded));
					}
					catch (Exception)
					{
					}

				}

				// Recording the time makes Connect refuse to reconnect for 5 seconds. PulseAll
				// wakes threads waiting in Connect, which then see a null target and return false.
				lock (AuditManager.SyncRoot)
				{
					connectionLostTime = TickCount.Now;
					connectionLost = true;
					connecting = false;
					Monitor.PulseAll(AuditManager.SyncRoot);

					retryTimer.Change(5000, 5000);
				}
				dbgLogger.Info("ConnectionLost end.");
			}

			/// <summary>
			/// Connects to the configured AuditManager. Returns true if a connection exists.
			/// </summary>
			/// <returns></returns>
			private bool Connect()
			{
				dbgLogger.Info("Connect begin.");
				// Only one thread connects at a time. Later callers wait until connecting clears
				// and then report the other attempt's outcome without trying themselves.
				lock (AuditManager.SyncRoot)
				{
					if (connecting)
					{
						while (connecting)
							Monitor.Wait(AuditManager.SyncRoot);

						if (_auditManager != null)
						{
							dbgLogger.Info("Returning auditManager connected by other Connect");
							return true;
						}
						else
						{
							dbgLogger.Info("Other Connect failed, returning false");
							return false;
						}
					}
					else if (_auditManager != null)
					{
						dbgLogger.Info("Already connected.");
						return true;
					}

					connecting = true;
				}

				// The network work runs outside SyncRoot so that other threads can wait on it.
				// connecting stays true until the finally block clears it.
				try
				{
					if (auditManagerConnectionInfo == null)
					{
						dbgLogger.Info("AuditManager connection not configured");
						return false;
					}

					// For example, if the connection was lost at tick T, every call before T + 5 s
					// returns false here. The retry timer, firing every 5 s, then makes the next
					// attempt.
					if (connectionLost && TickCount.Now - connectionLostTime < TimeSpan.FromSeconds(5))
					{
						dbgLogger.Info("It's to soon to reconnect.");
						return false;
					}

					dbgLogger.Info(String.Format("Trying to connect to AuditManager '{0}'", auditManagerConnectionInfo.ToString()));
					
					ServiceProvider serviceProvider = ServiceProvider.GetServiceProvider(
						ServerConnector.VerifyOrFind(auditManagerConnectionInfo));


					dbgLogger.Info("Service provider retrieved");
					_auditManager = (AuditManager) serviceProvider.GetService("AuditManager");
					dbgLogger.Info("_auditManager retrieved");
					
					// Subscribing before reading the list means a category added during the read
					// still reaches the cache through the event.
					_auditManager.AuditCategoryAdded.Add( 
							new AuditCategoryEventHandler(auditManager_AuditCategoryAdded));

					AuditCategory[] remoteCategories = _auditManager.GetAuditCategories();

					dbgLogger.Info("categories retrieved");

					lock(auditCategories.SyncRoot)
					{
						for(int catNo = 0; catNo < remoteCategories.Length; catNo++)
						{
							auditCategories[remoteCategories[catNo].Id] = remoteCategories[catNo];
						}
					}

					// The new target may not know the categories registered through this proxy, so
					// each one is registered again.
					foreach(AuditCategory auditCategory in localAuditCategories.Values)
					{
						_auditManager.RegisterAuditCategory(auditCategory);
					}

					// After success, retries stop and the queue is flushed to the new target.
					retryTimer.Change(Timeout.Infinite, Timeout.Infinite);
					
					connectionLost = false;
					dbgLogger.Info("AuditManager connected");

					BeginAddEntries();
					return true;
				}
				catch (ServerConnectionException)
				{
					dbgLogger.Info("AuditManager connection failed (ServerConnectionException thrown");
					// Ignore
				}
				catch (Exception transEx)
				{
					// ServerConnectionException and communication errors are only logged. Other
					// exceptions are also reported to ExceptionManager.UnexpectedException. In
					// every case control falls through to ConnectionLost.
					if (!ExceptionManager.IsCommunicationException(transEx))
					{
						// Is not a remoting exception
						dbgLogger.Info("AuditManager connection failed (Exception thrown)", transEx);

						ExceptionManager.UnexpectedException(transEx, true);
					}
					else
						dbgLogger.Info("AuditManager connection failed (RemotingException thrown)", transEx);

					// Ignore
				}
				finally
				{
					// Cleared and pulsed in finally so that waiters wake on every outcome,
					// including the early false returns.
					lock (AuditManager.SyncRoot)
					{
						connecting = false;
						Monitor.PulseAll(AuditManager.SyncRoot);
					}
				}

				// Reached only after an exception, because the two early returns inside the try
				// skip it.
				ConnectionLost();

				dbgLogger.Info("Connection failed.");
				return false;
			}

			/// <summary>
			/// WaitCallback form used by BeginConnect to run Connect on the thread pool.
			/// </summary>
			private void Connect(object state)
			{
				Connect();
			}

			private void BeginConnect()
			{
				ThreadPoolEx.QueueUserWorkItem(new WaitCallback(Connect));
			}

			/// <summary>
			/// If it fires while another attempt is running, this Connect just waits for that
			/// attempt's result.
			/// </summary>
			private void retryTimer_Callback(object state)
			{
				Connect();
			}

			private void AddEntries(object state)
			{
				// Started by BeginAddEntries. The head entry is peeked, sent outside the lock so
				// that AddEntry callers never block on the network, and dequeued only after it is
				// sent. AuditTrailException or a communication error calls ConnectionLost and
				// leaves the entry queued. Any other exception goes to UnexpectedException, and if
				// that returns, the entry is dequeued and the loop goes on.
				try
				{
					// Triggers a connect. Without a target the queue is left unchanged and the
					// worker ends.
					AuditManager auditManager = AuditManager;
					if (auditManager == null)
						return;

					while (true)
					{
						AuditEntry entry = null;
						lock (entriesToAdd.SyncRoot)
						{
							if (auditManager != null && entriesToAdd.Count > 0)
							{
								entry = (AuditEntry)entriesToAdd.Peek();
							}
						}

						if (entry == null)
							break;

						try
						{
							auditManager.AddEntry(entry);
						}
						catch (AuditTrailException ex)
						{
							dbgLogger.Warn("AuditTrailException caught when adding entry", ex);
							ConnectionLost();
							return;
						}
						catch (Exception transEx)
						{
							if (ExceptionManager.IsCommunicationException(transEx))
							{
								ConnectionLost();
								return;
							}
							else
							{
								ExceptionManager.UnexpectedException(transEx, true);
							}
						}

						lock (entriesToAdd.SyncRoot)
						{
							entriesToAdd.Dequeue();
							// Pulsing on empty releases GetCurrentEntryNo callers waiting for the
							// queue to drain.
							if (entriesToAdd.Count == 0)
							{
								Monitor.PulseAll(entriesToAdd.SyncRoot);
								break;
							}
						}
					}
				}
				finally
				{
					// Reset on every exit so that a later BeginAddEntries can start a new worker.
					lock(entriesToAdd.SyncRoot)
					{
						addingEntries = false;
					}
				}
			}

			private void BeginAddEntries()
			{
				// addingEntries allows at most one worker per proxy, which keeps entries in queue
				// order.
				lock (entriesToAdd.SyncRoot)
				{
					if (!addingEntries && entriesToAdd.Count > 0)
					{
						addingEntries = true;
					    ThreadPoolEx.QueueUserWorkItem(new WaitCallback(AddEntries));
					}
				}
			}

			private GaltaVan.Util.TimerEx retryTimer;

			/// <summary>
			/// Compared with TickCount.Now in Connect to enforce the 5-second pause after a lost
			/// connection.
			/// </summary>
			private TickCount connectionLostTime;
			private bool connectionLost;
			private bool connecting;
			private bool addingEntries;

			public override AuditTrail GlobalAuditTrail
			{
				get
				{
					// The trail proxy is reused until it marks its own connection lost. With no
					// target, or after a communication error (which also calls ConnectionLost), a
					// new proxy around null is returned, and its methods give empty results.
					AuditManager auditManager = AuditManager;
					if (auditManager != null)
					{
						try
						{
							if (globalAuditTrailProxy == null || globalAuditTrailProxy.ConnectionLost)
							{
								dbgLogger.Info("Creating new GlobalAuditTrail.");
								globalAuditTrailProxy = new AuditManager.AuditTrailProxy(auditManager.GlobalAuditTrail);
							}
							return globalAuditTrailProxy;
						}
						catch (Exception ex)
						{
							if (!ExceptionManager.IsCommunicationException(ex))
								throw;
							dbgLogger.Info("Remoting exception caught when getting GlobalAuditTrail.");
							ConnectionLost();
						}
					}
					dbgLogger.Info("Return null GlobalAuditTrail.");
					return new AuditTrailProxy(null);
				}
			}
			private AuditManager.AuditTrailProxy globalAuditTrailProxy;

			public override long GetCurrentEntryNo()
			{
				// Monitor.Wait releases the lock while waiting so that AddEntries can dequeue. Any
				// pulse ends the wait, including the one sent when the queue is cleared for null
				// connection info.
				lock(entriesToAdd.SyncRoot)
				{
					// Waits up to 10 s for the pending queue to drain before reading the entry
					// number, so the number includes entries added locally; a queue that does not
					// drain (no connection) throws RemotingTimeoutException.
					if (entriesToAdd.Count > 0 &&
						!Monitor.Wait(entriesToAdd.SyncRoot, TimeSpan.FromSeconds(10)))
					{
						throw new System.Runtime.Remoting.RemotingTimeoutException();
					}
				}
				// The trail proxy returns 0 if the trail cannot be reached.
				return GlobalAuditTrail.GetCurrentEntryNo();
			}
		}
		#endregion

		#region Inner class AuditTrailProxy
		/// <summary>
		/// Each call forwards to the wrapped trail. A communication exception nulls the trail
		/// permanently, after which calls return empty arrays, null or 0, and ConnectionLost
		/// becomes true so that the owner builds a new proxy. Other exceptions propagate.
		/// </summary>
		private class AuditTrailProxy : AuditTrail
		{
			private AuditTrail auditTrail;
			/// <summary>
			/// Keyed by UserId for the proxy's lifetime. Only non-null results are stored, so an
			/// unknown user is looked up again on each call.
			/// </summary>
			private Hashtable cachedUserInfo = new System.Collections.Hashtable();

			internal AuditTrailProxy(AuditTrail auditTrail)
			{
				this.auditTrail = auditTrail;
				if (auditTrail != null)
				{
					try
					{
						// Relays the trail's category-change event through this proxy's own
						// dispatcher. A communication failure here leaves the proxy already marked
						// as lost.
						this.auditTrail.AuditCategoriesChanged.Add(
							new EventHandler(auditTrail_AuditCategoriesChanged));
					}
					catch (Exception ex)
					{
						if (ExceptionManager.IsCommunicationException(ex))
						{
							this.auditTrail = null;
						}
						else
							throw ex;
					}
				}
			}

			internal bool ConnectionLost { get { return auditTrail == null; } }
			private EventDispatcher auditCategoriesChanged = new EventDispatcher();
			public override EventHandlerCollection AuditCategoriesChanged
			{
				get { return auditCategoriesChanged.Collection; }
			}

			private void auditTrail_AuditCategoriesChanged(object source, EventArgs e)
			{
				auditCategoriesChanged.Invoke(this, e);
			}

			public override FullAuditEntry[] GetEntries(
				AuditEntryFilter filter,
				long startEntryNo,
				int count,
				AuditSearchOrigin searchStart,
				out long lastEntryNo,
				out bool hasMoreEntries)
			{
				try
				{
					if (auditTrail != null)
					{
						return auditTrail.GetEntries(
							filter,
							startEntryNo,
							count,
							searchStart,
							out lastEntryNo,
							out hasMoreEntries);
					}
				}
				catch(Exception ex)
				{
					if (ExceptionManager.IsCommunicationException(ex))
					{
						auditTrail = null;
						dbgLogger.Info("Remoting exception caught in AuditTrailProxy.GetEntries");
					}
					else
						throw;
				}

				// The out parameters must be set before the empty result is returned: no more
				// entries and last entry number 0.
				hasMoreEntries = false;
				lastEntryNo = 0;
				dbgLogger.Info("Failed to get entries, returning 0 entries");
				return new FullAuditEntry[0];
			}

			public override DomainEntityInfo GetBaseUserInfo(UserId userId)
			{
				dbgLogger.Info("GetBaseUserInfo begin.");
				// A cache hit skips the remote call entirely.
				DomainEntityInfo result = (DomainEntityInfo) cachedUserInfo[userId];
				if (result == null)
				{
					dbgLogger.Info("UserInfo not in cache, let's retrieve.");
					try
					{
						if (auditTrail != null)
						{
							dbgLogger.Info("Calling auditTrail.GetBaseUserInfo.");
							result = auditTrail.GetBaseUserInfo(userId);

							if (result != null)
							{
								dbgLogger.Info("UserInfo retrieved");
								cachedUserInfo[userId] = result;
							}
							else
								dbgLogger.Info("No UserInfo returned.");
						}
					}
					catch (Exception e)
					{
						if (ExceptionManager.IsCommunicationException(e))
						{
							auditTrail = null;
							dbgLogger.Info("Remoting exception caught in AuditTrailProxy.GetBaseUserInfo");
						}
						else
							throw;
					}
				}
				return result;
			}
			public override AuditCategory[] GetAuditCategories()
			{
				try
				{
					if (auditTrail != null)
						return auditTrail.GetAuditCategories();
				}
				catch(Exception ex)
				{
					if (ExceptionManager.IsCommunicationException(ex))
						auditTrail = null;
					else
						throw;
				}

				return new AuditCategory[0];
			}

			public override AuditCategory GetAuditCategory(Guid categoryId)
			{
				try
				{
					if (auditTrail != null)
						return auditTrail.GetAuditCategory(categoryId);
				}
				catch(Exception ex)
				{
					if (ExceptionManager.IsCommunicationException(ex))
						auditTrail = null;
					else
						throw;
				}

				return null;
			}

			public override string GetObjectName(Guid objectId, ObjectIdType idType)
			{
				try
				{
					if (auditTrail != null)
						return auditTrail.GetObjectName(objectId, idType);
				}
				catch(Exception ex)
				{
					if (ExceptionManager.IsCommunicationException(ex))
						auditTrail = null;
					else
						throw;
				}
				return null;
			}
			public override FilteredAuditEntryEventHandlerCollection GetAuditEntryAddedCollection(AuditEntryFilter filter)
			{
				try
				{
					if (auditTrail != null)
						return auditTrail.GetAuditEntryAddedCollection(filter);
				}
				catch(Exception ex)
				{
					if (ExceptionManager.IsCommunicationException(ex))
						auditTrail = null;
					else
						throw;
				}

				return null;
			}
			public override long GetCurrentEntryNo()
			{
				try
				{
					if (auditTrail != null)
						return auditTrail.GetCurrentEntryNo();
				}
				catch(Exception ex)
				{
					if (ExceptionManager.IsCommunicationException(ex))
						auditTrail = null;
					else
						throw;
				}
				return 0;
			}
		}
		#endregion
	}

	/// <summary>
	/// Marked serializable so that event args can be passed by value across a remoting boundary.
	/// </summary>
	[Serializable()]
	public class AuditEntryEventArgs: EventArgs
	{
		private FullAuditEntry entry;
		public AuditEntryEventArgs(FullAuditEntry entry)
		{
			this.entry = entry;
		}

		public FullAuditEntry Entry { get { return entry; } }
	}

	/// <summary>
	/// Typed DelegateDispatcher for AuditEntryEventHandler. The parameterless constructor passes
	/// false for allowSynchronous.
	/// </summary>
	public sealed class AuditEntryEventDispatcher : GaltaVan.Util.DelegateDispatcher
	{
		public AuditEntryEventDispatcher() : base(false) {}
		public AuditEntryEventDispatcher(bool allowSynchronous) : base(allowSynchronous) {}
		private AuditEntryEventHandlerCollection collection;
		public AuditEntryEventHandlerCollection Collection
		{
			get
			{
				// The collection is created once, lazily, under a lock on the dispatcher.
				lock(this)
				{
					if(collection == null)
						collection = new AuditEntryEventHandlerCollection(this);
					return collection;
				}
			}
		}

		/// <summary>
		/// Local handlers run synchronously on the caller's thread first. Sender and args then go
		/// to InvokeRemoteHandlers when remote handlers exist.
		/// </summary>
		public void Invoke(object sender, AuditEntryEventArgs e)
		{
			AuditEntryEventHandler eventHandler = (AuditEntryEventHandler) LocalHandlers;
			if(eventHandler!=null)
				eventHandler(sender, e);
			if(HasRemoteHandlers)
				InvokeRemoteHandlers(new object[]{sender, e});
		}
		/// <summary>
		/// The base class works with an untyped Delegate and an object array, so both are cast
		/// back. args[0] is the sender and args[1] the event args, matching the array built in
		/// Invoke.
		/// </summary>
		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			return ((AuditEntryEventHandler)d).BeginInvoke(args[0], (AuditEntryEventArgs)args[1], ac, state);
		}
		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((AuditEntryEventHandler)d).EndInvoke(ar);
		}
	}

	[Serializable]
	public sealed class AuditEntryEventHandlerCollection : GaltaVan.Util.DelegateCollection
	{
		internal AuditEntryEventHandlerCollection(AuditEntryEventDispatcher dispatcher) : base(dispatcher) {}
		/// <summary>
		/// When SyncInvoke needs another thread, the call is marshalled there (posted if
		/// Asynchronous, otherwise blocking) and re-enters this method, which then calls
		/// DestHandler directly.
		/// </summary>
		sealed class Wrapper : GaltaVan.Util.DelegateCollection.Wrapper
		{
			internal Wrapper() 
			{
				InternalHandler = new AuditEntryEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, AuditEntryEventArgs e)
			{
				
				if(SyncInvoke!=null && SyncInvoke.InvokeRequired)
				{
					if(Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[]{source, e});
					else
						SyncInvoke.Invoke(InternalHandler, new object[]{source, e});
				}
				else
				{
					AuditEntryEventHandler eventHandler = (AuditEntryEventHandler) DestHandler;
					if(eventHandler!=null)
						eventHandler(source, e);
				}
			}
		}

		protected override GaltaVan.Util.DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		public void Add(AuditEntryEventHandler eventHandler)
		{
			base.Add(eventHandler, true);
		}
		public void AddMainThread(AuditEntryEventHandler eventHandler)
		{
			base.AddMainThread(eventHandler, true);
		}

		public void Remove(AuditEntryEventHandler eventHandler)
		{
			base.Remove(eventHandler);
		}
	}

	[Serializable()]
	public class AuditCategoryEventArgs: EventArgs
	{
		private AuditCategory category;
		public AuditCategoryEventArgs(AuditCategory category)
		{
			this.category = category;
		}

		public AuditCategory Category { get { return category; } }
	}

	/// <summary>
	/// Same pattern for AuditCategoryEventHandler. AuditManager raises AuditCategoryAdded through
	/// it, and the proxy subscribes to a remote manager's collection during Connect.
	/// </summary>
	public sealed class AuditCategoryEventDispatcher : GaltaVan.Util.DelegateDispatcher
	{
		public AuditCategoryEventDispatcher() : base(false) {}
		public AuditCategoryEventDispatcher(bool allowSynchronous) : base(allowSynchronous) {}
		private AuditCategoryEventHandlerCollection collection;
		public AuditCategoryEventHandlerCollection Collection
		{
			get
			{
				lock(this)
				{
					if(collection == null)
						collection = new AuditCategoryEventHandlerCollection(this);
					return collection;
				}
			}
		}

		public void Invoke(object sender, AuditCategoryEventArgs e)
		{
			AuditCategoryEventHandler eventHandler = (AuditCategoryEventHandler) LocalHandlers;
			if(eventHandler!=null)
				eventHandler(sender, e);
			if(HasRemoteHandlers)
				InvokeRemoteHandlers(new object[]{sender, e});
		}
		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			// args[0] is the sender and args[1] the category args, as built in Invoke.
			return ((AuditCategoryEventHandler)d).BeginInvoke(args[0], (AuditCategoryEventArgs)args[1], ac, state);
		}
		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((AuditCategoryEventHandler)d).EndInvoke(ar);
		}
	}
}
