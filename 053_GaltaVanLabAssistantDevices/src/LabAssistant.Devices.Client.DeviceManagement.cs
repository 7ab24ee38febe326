/*
 * Caches per-device data read from a Device proxy, and caches downloaded data-set values by path.
 * DeviceCache reads each value from the proxy on first request and holds it under its own monitor.
 * It drops or replaces cached values when the proxy raises name, lock-state or access-control
 * events, and forwards those events to its own subscribers. Subclasses queue pre-cache jobs on a
 * pool shared by all instances and can block until those jobs finish. DoPreCache runs PreCache
 * only when viewing is allowed, then raises PreCacheFinished through the main-thread invoker.
 * ValueCache hands out ValueCacheEntry handles so that only the first requester of a path
 * downloads it, while later requesters wait for that download.
 */
using System;
using System.Collections;
using System.Threading;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices
{

	/// <summary>
	/// Used to cache frequently retrieved values from a device proxy.
	/// </summary>
	public class DeviceCache
	{
        #region Events
        public event DeviceNameEventHandler  NameChanged;
        public event DeviceLockStateEventHandler  LockStateChanged;
        public event EventHandler  PermissionsChanged;
        public event EventHandler PreCacheFinished;
        public event EventHandler CacheInvalidated;
        #endregion

        /// <summary>
        /// Maps a path to CBoolean.TRUE or CBoolean.FALSE, so a null lookup means the proxy has not
        /// been asked yet rather than false.
        /// </summary>
        Hashtable cachedHasPublicValues = new Hashtable();
        /// <summary>
        /// Maps a path to the Value returned by the proxy; entries stay until
        /// RemoveCachedPublicValue drops them.
        /// </summary>
        Hashtable cachedPublicValues = new Hashtable();
        /// <summary>
        /// One pool shared by all DeviceCache instances, so pre-cache jobs from every device queue
        /// on the same workers.
        /// </summary>
        static SimpleThreadPool threadPool = new SimpleThreadPool(10, false);
        /// <summary>
        /// Volatile because DoPreCache sets it on whichever thread runs it, while IsPreCached may
        /// read it from another thread without taking the lock.
        /// </summary>
        volatile bool isPreCached = false;
        Device device = null;
        /// <summary>
        /// Captured once in the constructor; IsDeviceAcoId compares against this copy rather than
        /// asking the proxy again.
        /// </summary>
        AcoId deviceAcoId = AcoId.Empty;
        /// <summary>
        /// Each string field is null until first read, and null means not cached, so setters reset
        /// it to null to force a fresh read from the proxy.
        /// </summary>
        string idDevice = null;
        string idDeviceType = null;
        string serialNumber = null;
        string name = null;
        string shortName = null;
        /// <summary>
        /// Separate flag because the proxy's short name may itself be null, which a null check
        /// alone could not tell apart from not yet read.
        /// </summary>
        bool knowShortName = false;
        string fullName = null;
        /// <summary>
        /// The has* flags mark whether the field that follows holds a value read from the proxy,
        /// since value-type fields have no null to signal that.
        /// </summary>
        bool hasCategory = false;
        DeviceCategory category;
        bool hasLockState = false;
        DeviceLockState lockState;
        bool hasPermissions = false;
        bool canView;
        bool canChangeSettings;
        bool canChangeAdvancedSettings;
        /// <summary>
        /// The view permission as it stood when the cache was built; IsCacheValid compares the live
        /// permission against it, and the cache is discarded once they differ.
        /// </summary>
        bool initialCanView;

        /// <summary>
        /// Count of queued pre-cache jobs not yet finished, guarded by lock(this) and paired with
        /// Monitor.Wait and Monitor.Pulse on the same object.
        /// </summary>
        int numJobsInProgress = 0;

        /// <summary>
        /// Caches the specified device.
        /// </summary>
        /// <param name="device">The device.</param>
        public DeviceCache(Device device)
        {
            this.device = device;
            this.deviceAcoId = device.DeviceAcoId;
            // Read straight from the proxy rather than through RetrievePermissions, so it is a
            // fixed snapshot that clearing hasPermissions never changes.
            this.initialCanView = device.CanViewDevice();
        }

        static DeviceCache()
        {
            // Names the shared pool once per type, before any instance can queue work on it.
            threadPool.Name = "Device PreCacher";
        }
    
        /// <summary>
        /// Registers this instance to listen for events coming from the device proxy.
        /// </summary>
        protected virtual void Start()
        {
            // Subscribes to the three proxy events that keep the cached name, lock state and
            // permissions current; Stop removes the same three handlers.
            this.device.NameChanged.AddMainThread(new DeviceNameEventHandler(this.Device_NameChanged));
            this.device.LockStateChanged.AddMainThread(new DeviceLockStateEventHandler(device_LockStateChanged));
            this.device.AccessControlChanged.AddMainThread(new EventHandler(device_AccessControlChanged));
        }

	    /// <summary>
	    /// Wraps Start so communication failures while subscribing are swallowed and any other
	    /// exception goes to ExceptionManager.UnexpectedException instead of propagating.
	    /// </summary>
	    internal void InternalStart()
		{
			try
			{
				this.Start();
			}
			catch (Exception Ex)
			{
				if (!ExceptionManager.IsCommunicationException(Ex))
				{
					ExceptionManager.UnexpectedException(Ex);
				}
			}
		}

		protected virtual void Stop()
		{
			try
			{
                device.LockStateChanged.Remove(new DeviceLockStateEventHandler(device_LockStateChanged));
				this.device.NameChanged.Remove(new DeviceNameEventHandler(this.Device_NameChanged));
                this.device.AccessControlChanged.Remove(new EventHandler(device_AccessControlChanged));
			}
			catch (Exception Ex)
			{
				if (!ExceptionManager.IsCommunicationException(Ex))
				{
					ExceptionManager.UnexpectedException(Ex);
				}
			}
		}

		/// <summary>
		/// Same exception handling as InternalStart, applied around the overridable Stop.
		/// </summary>
		internal void InternalStop()
		{
			try
			{
				this.Stop();
			}
			catch (Exception Ex)
			{
				if (!ExceptionManager.IsCommunicationException(Ex))
				{
					ExceptionManager.UnexpectedException(Ex);
				}
			}
		}

        /// <summary>
        /// Reads all three permissions from the proxy together and keeps them until a lock-state or
        /// access-control event clears hasPermissions; callers hold lock(this) around it.
        /// </summary>
        private void RetrievePermissions()
        {
            if(!hasPermissions)
            {
                canView = device.CanViewDevice();
                canChangeSettings = device.CanChangeSettings();
                canChangeAdvancedSettings = device.CanChangeAdvancedSettings();                

                hasPermissions = true;
            }
        }

        /// <summary>
        /// Checks if the user has permission to view this device.
        /// </summary>
        /// <returns>Whether the user has permission to view this device.</returns>
        public bool CanViewDevice()
        {
            // Locked so the three permission fields are filled and flagged as a unit, and a
            // concurrent reset cannot leave them half-filled.
            lock(this)
            { 
                RetrievePermissions();
                return this.canView;
            }
        }

        /// <summary>
        /// Checks if the user has permission to change the setting of this device.
        /// </summary>
        /// <returns>Whether the user has pemission to change the settings of this device.</returns>
        public bool CanChangeSettings()
        {
            lock(this)
            { 
                RetrievePermissions();
                return this.canChangeSettings;
            }
        }

        /// <summary>
        /// Checks if the user has permission to change the advanced settings of this device.
        /// </summary>
        /// <returns>Whether the user has pemission to change the advanced settings of this device.</returns>
        public bool CanChangeAdvancedSettings()
        {
            lock(this)
            { 
                RetrievePermissions();
                return this.canChangeAdvancedSettings;
            }
        }

        bool IsCacheValid
        {
            get
            {
                // True while the live view permission still equals the constructor snapshot;
                // CanViewDevice refetches from the proxy if permissions were reset.
                return initialCanView == CanViewDevice();
            }
        }

        /// <summary>
        /// The Device that this cache is associated with.
        /// </summary>
        public Device Device
        {
            get
            {
                return this.device;
            }
        }

        /// <summary>
        /// Gets the id device.
        /// </summary>
        public string IdDevice
        {
            get
            {
                // Cached after the first successful read. On a communication failure a placeholder
                // is returned but not stored, so the next get tries the proxy again; any other
                // exception is rethrown.
                if (idDevice == null)
                {
					try 
					{
						this.idDevice = device.IdDevice;
					}
					catch (Exception Ex)
					{
						if (!ExceptionManager.IsCommunicationException(Ex))
						{ 
							throw;
						}
						return "<Invalid IdDevice>";
					}

                }

                return idDevice;
            }
        }

        /// <summary>
        /// Gets the id device type.
        /// </summary>
        public string IdDeviceType
        {
            get
            {
                // Same pattern as IdDevice: a placeholder on communication failure, left uncached
                // so a later read retries.
                if (idDeviceType == null)
                {            
					try 
					{
						idDeviceType = device.IdDeviceType;
					}
					catch (Exception Ex)
					{
						if (!ExceptionManager.IsCommunicationException(Ex))
						{ 
							throw;
						}
						return "<Invalid IdDeviceType>";
					}
                }

                return idDeviceType;
            }
        }

        /// <summary>
        /// Gets the serial number.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                // Same pattern as IdDevice: a placeholder on communication failure, not stored, so
                // the proxy is asked again next time.
                if (serialNumber == null)
                {            
					try 
					{
						serialNumber = device.SerialNumber;
					}
					catch (Exception Ex)
					{						
						if (!ExceptionManager.IsCommunicationException(Ex))
						{ 
							throw;
						}

						return "<Invalid IdDevice>";
					}
                }

                return serialNumber;
            }
			set
			{
				// Unlike Name, the new value is kept in the cache directly instead of being
				// cleared for a reread.
				this.serialNumber = value;
				this.device.SerialNumber = this.serialNumber;
			}
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name
        {
            get
            {
                lock(this)
                {
                    if (name == null)
                    {
  					    try 
					    {
						    name = Device.Name;
					    }
					    catch (Exception Ex)
					    {
						    if (!ExceptionManager.IsCommunicationException(Ex))
						    { 
							    throw;
						    }

						    return "<Unknown>";
					    }
                    }

                    return name;
                }
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                lock(this)
                {
                
                    // The cache is cleared rather than set to value, so the next get rereads
                    // whatever name the proxy reports, unless a NameChanged event fills it in
                    // first.
                    device.Name = value;
                    name = null;
                }
            }
        }

        /// <summary>
        /// Clears the name assigned to the device.
        /// </summary>
        public void ClearAssignedName()
        {
            lock(this)
            {
                device.ClearAssignedName();
                // Cleared so the next get reports the name the proxy falls back to after clearing.
                name = null;
            }
        }

        /// <summary>
        /// Gets the short name.
        /// </summary>
        public string ShortName
        {
            get
            {
                // Copied to a local inside the lock, so the value returned is the one seen under
                // the lock even if the setter resets the field right after.
                string shortName;
                lock(this)
                {
                    if (!knowShortName)
                    {
                        this.shortName = device.ShortName;
                        this.knowShortName = true;
                    }

                    shortName = this.shortName;
                }
                return shortName;
            }
            set
            {
                lock(this)
                {

                    // Both the field and knowShortName are reset, so the next get asks the proxy
                    // again.
                    this.device.ShortName = value;
                    this.shortName = null;
                    this.knowShortName = false;
                }
            }            
        }

        /// <summary>
        /// Gets the full name.
        /// </summary>
        public string FullName
        {
            get
            {
                string fullName;
                lock(this)
                {
                    // There is no exception handling here, unlike Name, so proxy failures reach
                    // the caller; a null full name from the proxy is requested again on every get.
                    if (this.fullName == null)
                    {
                        this.fullName = this.device.FullName;
                    }
                    
                    fullName = this.fullName;
                }
                return fullName;
            }
        }

        /// <summary>
        /// The category of this device.
        /// </summary>
        public DeviceCategory Category
        {
            get
            {
                // On a communication failure hasCategory stays false and the current field value
                // is returned, so a later get retries the proxy.
                if (!hasCategory)
                {
                    try 
                    {
                        category = device.Category;
                        hasCategory = true;
                    }
                    catch (Exception Ex) 
                    {
                        if (!ExceptionManager.IsCommunicationException(Ex))
                        {
                            throw;
                        }
                    }
                }

                return category;
            }
        }

        #region PublicValues

        /// <summary>
        /// Answers from the CBoolean cache, asking the proxy only on the first request for a path;
        /// both true and false answers are cached.
        /// </summary>
        public bool HasPublicValue( string path )
        {           
            CBoolean hasPublicValue;
            bool b;
            lock(this)
            {
                hasPublicValue = (CBoolean)cachedHasPublicValues[path];
                if( hasPublicValue == null  )
                {
                    b = device.HasPublicValue(path);
                    hasPublicValue = b ? CBoolean.TRUE : CBoolean.FALSE;
                    // The lookup and Add happen under one lock, so no other caller can insert the
                    // same path in between and make Add throw for a duplicate key.
                    cachedHasPublicValues.Add(path, hasPublicValue);
                }

                b = hasPublicValue.booleanValue();
            }

            return b;
        }

        public Value GetPublicValue( string path )
        {
            Value value;

            lock(this)
            {
                value = (Value)cachedPublicValues[path];
                // A null from the proxy is stored too, but a null lookup also means missing, so
                // such a path is fetched again on each call.
                if( value == null ) 
                {
                    value = device.GetPublicValue(path);
                    cachedPublicValues[path] = value;
                }
            }

            return value;
        }

        /// <summary>
        /// Drops both the value and the existence answer for a path, so subclasses can force a
        /// refetch of each.
        /// </summary>
        protected void RemoveCachedPublicValue( string path )
        {
            lock(this)
            { 
                cachedPublicValues.Remove(path);
                cachedHasPublicValues.Remove(path);
            }
        }

        #endregion

        /// <summary>
        /// The proxy event carries all three names, so the cache is filled from it directly without
        /// another round trip; subscribers are raised after the lock is released.
        /// </summary>
        void Device_NameChanged(object source, DeviceNameEventArgs e)
        {
            lock(this)
            { 
                this.name = e.Name;
                this.shortName = e.ShortName;
                this.knowShortName = true;
                this.fullName = e.FullName;

            }

            if (NameChanged != null)
            {
                NameChanged (this, e);
            }
        }

        void device_LockStateChanged(object source, DeviceLockStateEventArgs e)
        {
            lock(this)
            {
                // Lock state and permissions are only marked stale here, so the next read fetches
                // fresh values; both events are raised because both flags were cleared.
                hasLockState = false;
                hasPermissions = false;
            }

            if (LockStateChanged != null)
            {
                LockStateChanged (this, e);
            }

            if (PermissionsChanged != null)
            {
                PermissionsChanged (this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The <see cref="DeviceLockState"/> 
        /// </summary>
        public DeviceLockState LockState
        {
            get
            {
                // Fetched from the proxy on the first read after construction, or after a
                // lock-state event cleared hasLockState.
                if (!hasLockState)
                {
                    lockState = device.LockState;
                    
                    hasLockState = true;
                }

                return lockState;
            }
        }

        /// <summary>
        /// Subclasses can override this to match further ids; the base compares only with the id
        /// captured in the constructor.
        /// </summary>
        protected virtual bool IsDeviceAcoId(AcoId acoId)
        {
            return acoId == this.deviceAcoId;
        }

        
        /// <summary>
        /// Clears permissions so IsCacheValid refetches the view right. If that right no longer
        /// matches the constructor snapshot, the cache unregisters itself from DeviceCacheManager
        /// and raises CacheInvalidated; otherwise only PermissionsChanged is raised. Example: a
        /// cache built with view allowed whose view is then revoked has initialCanView true and
        /// CanViewDevice false, so it is removed.
        /// </summary>
        protected virtual void OnAccessControlChanged(EventArgs e)
        {
            lock(this)
            {
		        this.hasPermissions = false;
            }

            if (!IsCacheValid)
            {
                DeviceCacheManager.RemoveCache(this);

                if (CacheInvalidated != null)
                {
                    CacheInvalidated (this, EventArgs.Empty);                    
                }
            }
            else
            {

                if (PermissionsChanged != null)
                {
                    this.PermissionsChanged(this, EventArgs.Empty);
                }
            }
        }

        private void device_AccessControlChanged( object source, EventArgs e)
        {
            this.OnAccessControlChanged(e);
        }

        /// <summary>
        /// The counter is raised before the job is queued, so an AwaitJobsInProgress call made
        /// right after cannot see zero while the job is still pending.
        /// </summary>
        protected void QueuePreCacheJob( PreCacheJob job )
        {
            PreCacheWorker worker = new PreCacheWorker(this, job);
            lock(this)
            {
                numJobsInProgress++;
            }

            threadPool.QueueUserWorkItem(new WaitCallback(worker.Work));
        }

        /// <summary>
        /// Wraps a callback and its string in a StringProcessorJob, so a pool thread later calls
        /// callback(str).
        /// </summary>
        protected void QueuePreCacheJob( StringProcessorCallback callback, string str)
        {
            QueuePreCacheJob(new StringProcessorJob(callback, str)); 
        }

        /// <summary>
        /// Blocks until every queued job has finished. Monitor.Wait releases the lock while
        /// waiting, each finished worker pulses, and the loop checks the count again after each
        /// wake-up.
        /// </summary>
        protected void AwaitJobsInProgress()
        {
            while (true)
            {
                lock(this)
                {
                    if (numJobsInProgress == 0)
                    {
                        return;
                    }

                    Monitor.Wait(this);
                }
            }
        }

        /// <summary>
        /// Gets whether this object has been pre-cached or not. Use <see cref="DeviceCacheManager.AddPreCache"> to
        /// ensure an object is proactively pre-cached.</see>
        /// </summary>
        public bool IsPreCached
        {
            get
            {
                return this.isPreCached;
            }
        }

        /// <summary>
        /// Called to indicate that all relevant caches should be pre-cached.
        /// </summary>
        protected virtual void PreCache()
        {
        }

        /// <summary>
        /// Runs PreCache on the calling thread only if the user can view the device, but marks the
        /// cache pre-cached either way; PreCacheFinished is posted asynchronously, and only when a
        /// main-thread invoker exists.
        /// </summary>
        internal void DoPreCache()
        {
            if (CanViewDevice())
            {
                PreCache();
            }

            this.isPreCached = true;
            
            if (DelegateDispatcher.MainThreadInvoker != null)
            {
                DelegateDispatcher.MainThreadInvoker.BeginInvoke(PreCacheFinished, new object[] {this, EventArgs.Empty});
            }
        }

        /// <summary>
        /// Runs one job on a pool thread, then reports completion to its owner's counter.
        /// </summary>
        private class PreCacheWorker
        {
            DeviceCache owner;
            PreCacheJob job;

            internal PreCacheWorker( DeviceCache owner, PreCacheJob job )
            {
                this.owner = owner;
                this.job = job;
            }

            internal void Work(object state)
            {
                // The count is decremented even if the job throws, so AwaitJobsInProgress does
                // not wait forever.
                try
                {
                    job.Work();
                }
                finally
                {
                    lock(owner)
                    {
                        owner.numJobsInProgress--;
                        // Wakes a thread blocked in AwaitJobsInProgress so it checks the count
                        // again.
                        Monitor.Pulse(owner);
                    }
                }
            }
        }

        /// <summary>
        /// A unit of work queued by subclasses; Work runs on a shared pool thread, not on the
        /// caller's thread.
        /// </summary>
        protected interface PreCacheJob
        {
            void Work();
        }

        protected class StringProcessorJob : PreCacheJob
        {
            StringProcessorCallback callback;
            string str;

            public StringProcessorJob( StringProcessorCallback callback, string str ) 
            {
                this.callback = callback;
                this.str = str;
            }

            public void Work()
            {
                callback(str);
            }
        }
    }

    /// <summary>
    /// The cache for values. Provides access to a specified <see cref="GaltaVan.DataSets.Value"/>, where the value is downloaded
    /// from the server on the first call to <c>GetValueProxy</c> and then is stored in the cache until explicitly removed.
    /// </summary>
    /// <remarks>The cache expects the client to be well behaved in two senses:
    /// (1) when the client is given a <see cref="GaltaVan.DataSets.Value"/>; it must set the value of that
    /// <see cref="GaltaVan.DataSets.Value"/> before any other thread is allowed to see the value (this is relatively easy
    /// since the least that should happen between getting the value and returning to the cache is learning to be able tell
    /// the cache that the value has been initialized).
    /// (2) The client cannot store a reference to <see cref="GaltaVan.DataSets.Value"/> without telling
    /// the cache in some way, since otherwise the cache may not know how up to date its value is.  
    /// </remarks>	
    public class ValueCache
    {
        /// <summary>
        /// Maps a path to either a downloaded Value or a PendingDownload placeholder; every access
        /// locks this table.
        /// </summary>
        Hashtable hashtable = new Hashtable();

        /// <summary>
        /// True both for a finished value and for a download still pending, since either is a
        /// non-null entry.
        /// </summary>
        public bool HasCachedValue( string path )
        {
            lock(hashtable)
            {
                object o = hashtable[path];
                if( o != null )
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }           
        }

        /// <summary>
        /// Returns an entry for a stored value, or for a pending download with ShouldDownload
        /// false, so the caller waits on it. For an unknown path it stores a new placeholder and
        /// returns an entry with ShouldDownload true, making that caller responsible for fetching
        /// and assigning the value. Example: if A and then B ask for the same new path, A downloads
        /// and B's Value get blocks until A sets it.
        /// </summary>
        public ValueCacheEntry GetValue(string path)
        {
            lock(hashtable)
            {
                object o = hashtable[path];
                if (o is GaltaVan.DataSets.Value)
                {
                    return new ValueCacheEntry((Value) o);
                }
                else if (o is PendingDownload)
                {
                    return new ValueCacheEntry((PendingDownload) o, false);
                }

                PendingDownload pendingDownload = new PendingDownload(this, path);
                hashtable[path] = pendingDownload;
                return new ValueCacheEntry(pendingDownload, true);
            }
        }

        public ValueCacheEntry this[string path]
        {
            get
            {
                return GetValue(path);
            }
        }

        /// <summary>
        /// Removes either kind of entry; entries already handed out keep working through their own
        /// PendingDownload.
        /// </summary>
        public void RemoveValue( string path )
        {
            lock(hashtable)
            { 
              hashtable.Remove(path);
            }
        }

        /// <summary>
        /// Meeting point between the one downloading caller and any waiters for the same path.
        /// </summary>
        internal class PendingDownload
        {
            internal GaltaVan.DataSets.Value actualValue = null;
            ValueCache owner;
            string path;

            internal PendingDownload(ValueCache owner, string path)
            {
                this.owner = owner;
                this.path = path;
            }

            /// <summary>
            /// Swaps the placeholder in the table for the real value so later GetValue calls get it
            /// directly; it does nothing until a value has been assigned.
            /// </summary>
            internal void Update() 
            {
                if (actualValue == null)
                {
                    return;
                }

                lock(owner.hashtable)
                {
                    owner.hashtable[path] = actualValue;
                }
            }

            internal Value Value
            {
                get
                {
                    lock(this)
                    {
                        // Monitor.Wait releases this object's lock while blocked, so the setter
                        // can take it and assign the value.
                        while (actualValue == null)
                        {
                            Monitor.Wait(this);
                        }

                        return actualValue; 
                    }
                }
                // Assigning twice throws. PulseAll wakes every waiting reader, and Update runs
                // only after this object's lock is released, so the table lock is never taken
                // while that lock is held.
                set
                {
                    lock(this)
                    {
                        if (actualValue != null)
                        {
                            throw new InvalidOperationException("Cannot assign downloaded value");
                        }
                        
                        actualValue = value;
                        Monitor.PulseAll(this);
                    }

                    Update();
                }
            }
        }
    }

    /// <summary>
    /// Handle returned by ValueCache that holds either a finished value or a pending download, plus
    /// whether this holder must do the download.
    /// </summary>
    public struct ValueCacheEntry
    {
        bool shouldDownload;
        ValueCache.PendingDownload pendingDownload;
        GaltaVan.DataSets.Value actualValue;

        internal ValueCacheEntry( GaltaVan.DataSets.Value actualValue)
        {
            shouldDownload = false;
            pendingDownload = null;
            this.actualValue = actualValue;
        }


        internal ValueCacheEntry(ValueCache.PendingDownload pendingDownload, bool shouldDownload)
        {
            this.shouldDownload = shouldDownload;
            this.pendingDownload = pendingDownload;
            this.actualValue = null;
        }

        public bool ShouldDownload
        {
            get
            {
                return shouldDownload;
            }
        }

        public Value Value
        {
            get
            {
                // A pending entry blocks here until the downloading holder assigns the value.
                if (pendingDownload != null)
                {
                  return pendingDownload.Value;
                }
                else
                {
                    return actualValue;
                }
            }

            set
            {   
                // Only the holder that was told to download may assign. After assignment this
                // entry stops referring to the placeholder and returns the stored value directly.
                if (!shouldDownload)
                {
                    throw new InvalidOperationException("Cannot assign a downloaded value");
                }

                actualValue = value;
                shouldDownload = false;
                // Sets the shared placeholder, which wakes waiting readers and puts the value into
                // the cache table.
                pendingDownload.Value = value;
                pendingDownload = null;
            }
        }        
    }
}
