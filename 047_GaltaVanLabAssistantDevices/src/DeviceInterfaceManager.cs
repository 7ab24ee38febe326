/*
 * Keeps a static list of interface factories that CreateDeviceInterface consults in turn, and
 * rebuilds device interfaces from recreation data sets whose "interfaceName" names a type that
 * reflection constructs with the set's "recreationData" value. recreateDeviceInterface handles one
 * item synchronously after resolving its server. RecreateDeviceInterfaces hands a batch to a
 * DeviceRecreator, which groups items by server connection info and starts one DeviceServerInfo
 * connection per server on the thread pool. Build passes run on the pool whenever a server
 * connects or its device manager reports an added device, until every item is built, a server
 * fails, or the caller's wait ends. Recreator state is guarded by locking the recreator object
 * itself.
 */
namespace GaltaVan.LabAssistant.Devices
{
	using System;
	using System.Reflection;
	using System.Security;
    using System.Threading;
    using GaltaVan.LabAssistant.Security;
    using GaltaVan.Util;
    using GaltaVan.Diagnostics;
    using GaltaVan.DataSets;
    using GaltaVan.LabAssistant.Util;
    using System.Collections.Specialized;

	/// <summary>
	/// Manages device interface factories and the recreation of device interfaces.
    /// </summary>
    public sealed class DeviceInterfaceManager
	{
        /// <summary>
        /// Registers an interface factory class
        /// </summary>
        static public void addInterfaceFactory(System.Type factoryClass)
        {
            // The factory is instantiated once here and kept; a type without a public
            // parameterless constructor makes GetConstructor return null and the call throws
            // before the list changes, as does a type that does not implement
            // IDeviceInterfaceFactory.
            IDeviceInterfaceFactory factory = (IDeviceInterfaceFactory)factoryClass.GetConstructor(System.Type.EmptyTypes).Invoke(null);
            // The new factory takes the last slot, so registration order is the order
            // CreateDeviceInterface asks factories in.
            factories = MemUtilities.realloc(factories, factories.Length + 1);
            factories[factories.Length - 1] = factory;
        }

		/// <summary>
		/// Returns the list of registered IDeviceInterfaceFactory
		/// </summary>
		static public IDeviceInterfaceFactory[] getInterfaceFactories()
		{
			// Callers get the field's current array rather than a copy.
			return factories;
		}

        public static GaltaVan.DataSets.Value getRecreationData(DeviceInterface deviceInterface)
        {
            // A null interface yields a plain string value instead of a data set; fed back into
            // recreateDeviceInterface it fails the DataSet cast, which is caught there and gives
            // null.
            if (deviceInterface != null)
            {
                return deviceInterface.GetRecreationData();
            }
            else
            {
                return new StringValue("<Not recreatable>");
            }
        }
        static GaltaVan.Diagnostics.IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DeviceInterfaceManager));
        /// <summary>
        /// Builds one interface for a server that is already connected, for DeviceRecreator passes.
        /// Null means the item stays pending and is tried again on the next pass: it is returned
        /// when the type name does not resolve, when the type lacks a (ServerConnection,
        /// DeviceManager, Value) constructor, or when that constructor throws. The cast and lookups
        /// before the try are not guarded.
        /// </summary>
        static DeviceInterface RecreateDeviceInterface(ServerConnection connection, DeviceManager deviceManager, GaltaVan.DataSets.Value recreationData)
        {
            GaltaVan.DataSets.DataSet dataSet = (GaltaVan.DataSets.DataSet)recreationData;
            string interfaceName = dataSet.getString("interfaceName");
            // With this overload an unknown type name gives null rather than an exception.
            Type type = Type.GetType(interfaceName);
            if (type != null)
            {
                Type[] types = new Type[3] { typeof(ServerConnection), typeof(DeviceManager), typeof(GaltaVan.DataSets.Value) };
                System.Reflection.ConstructorInfo constructor = type.GetConstructor(types);
                if (constructor != null)
                {
                    try
                    {
                        // Exceptions thrown by the constructor arrive wrapped in
                        // TargetInvocationException and are turned into null here.
                        return (DeviceInterface)constructor.Invoke(new object[3] { connection, deviceManager, dataSet.getValue("recreationData") });
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Blocks until the recreator signals, the stop event fires, or the timeout passes. The
        /// using block runs Stop on every exit, so connections or passes still running afterwards
        /// find the recreator stopped. Returns an array parallel to recreationDatas, or null on
        /// server failure, abort or timeout.
        /// </summary>
        public static DeviceInterface[] RecreateDeviceInterfaces(GaltaVan.DataSets.Value[] recreationDatas, TimeSpan timeOut, AbortActionEvent stopRecreationEvent)
        {
            dbgLogger.Info("RecreateDeviceInterfaces begin");
            using (DeviceRecreator deviceRecreator = new DeviceRecreator(recreationDatas, stopRecreationEvent))
            {
                WaitHandle[] waiters;
                // Without a stop event only the finish event or the timeout can end the wait.
                if (stopRecreationEvent != null)
                {
                    waiters = new WaitHandle[2] { deviceRecreator.CreationFinishedEvent, stopRecreationEvent.WaitHandle };
                }
                else
                {
                    waiters = new WaitHandle[1] { deviceRecreator.CreationFinishedEvent };
                }

                dbgLogger.Info("Waiting for creation finished");
                int waitAnyIndex;

                // MaxValue selects the untimed overload, since the timed overload rejects a
                // TimeSpan longer than Int32.MaxValue milliseconds.
                if (timeOut == TimeSpan.MaxValue)
                {
                    waitAnyIndex = WaitHandle.WaitAny(waiters);
                }
                else
                {
                    // On timeout WaitAny returns WaitHandle.WaitTimeout; a fired stop event
                    // returns index 1; both reach the failure branch.
                    waitAnyIndex = WaitHandle.WaitAny(waiters, timeOut, false);
                }
                // Index 0 is the finish event, which is also set when a server fails; in that case
                // recreatedInterfaces was set to null first, so null is returned here too.
                if (waitAnyIndex == 0)
                {
                    // Device interfaces recreated
                    dbgLogger.Info("Device interfaces recreated");
                    // The array reference is read before Dispose runs Stop, and Stop does not
                    // touch it.
                    return deviceRecreator.GetRecreatedInterfaces();
                }
                else
                {
                    dbgLogger.Warn("Failed to recreate device interfaces");
                }
            }
            return null;

        }

        /// <summary>
        /// Same as the three-argument form but with no way to abort except the timeout.
        /// </summary>
        public static DeviceInterface[] RecreateDeviceInterfaces(GaltaVan.DataSets.Value[] recreationDatas, TimeSpan timeOut)
        {
            return RecreateDeviceInterfaces(recreationDatas, timeOut, null);
        }

        /// <summary>
        /// Synchronous single-item path: resolves the server named in "serverConnectionInfo", gets
        /// its DeviceManager and constructs the type through a (DeviceManager, Value) constructor,
        /// a different signature from the batch path, which also passes the ServerConnection. Null
        /// input, missing connection info, an unresolved server, an unknown type or a missing
        /// constructor all give null.
        /// </summary>
        public static DeviceInterface recreateDeviceInterface(GaltaVan.DataSets.Value recreationData)
        {
            DeviceInterface deviceInterface = null;
            if (recreationData != null)
            {
                // Only the four exception types caught below become a null result; any other
                // exception propagates to the caller.
                try
                {
                    GaltaVan.DataSets.DataSet dataSet = (GaltaVan.DataSets.DataSet)recreationData;

                    // The null check that follows treats a missing entry as not recreatable.
                    GaltaVan.DataSets.Value connectionInfoValue = dataSet.getValueWeak("serverConnectionInfo");
                    if (connectionInfoValue == null)
                    {
                        // No connection info avilable in recreationdata
                        return null;
                    }

                    ServerConnectionInfo connectionInfo = ServerConnectionInfo.FromDataSet(connectionInfoValue);
                    try
                    {
                        // VerifyOrFind may return different connection info from what was stored;
                        // any exception it throws ends the attempt with null.
                        connectionInfo = ServerConnector.VerifyOrFind(connectionInfo);
                    }
                    catch (Exception)
                    {
                        // Failed to verify or find server
                        return null;
                    }

                    if (connectionInfo == null)
                    {
                        // No server connector found
                        return null;
                    }

                    DeviceManager deviceManager = DeviceManager.GetDeviceManager(connectionInfo);

                    string interfaceName = dataSet.getString("interfaceName");
                    Type type = Type.GetType(interfaceName);
                    if (type != null)
                    {
                        Type[] types = new Type[2] { typeof(DeviceManager), typeof(GaltaVan.DataSets.Value) };
                        System.Reflection.ConstructorInfo constructor = type.GetConstructor(types);
                        if (constructor != null)
                        {
                            // Constructor failures surface as TargetInvocationException and are
                            // caught below.
                            deviceInterface = (DeviceInterface)constructor.Invoke(new object[2] { deviceManager, dataSet.getValue("recreationData") });
                        }
                    }

                    return deviceInterface;
                }
                catch (System.Reflection.TargetInvocationException)
                {
                }
                catch (InvalidCastException)
                {
                }
                catch (DataSetException)
                {
                }
                catch (SecurityException)
                {
                }
            }

            // Every caught exception happens before deviceInterface is assigned, so this path
            // returns null.
            return deviceInterface;
        }

        /// <summary>
        /// Drives one batch recreation: connects to each distinct server in parallel and repeats
        /// build passes until all items exist. Passes never overlap because of the scheduling
        /// flags, and Stop turns every later callback into a no-op.
        /// </summary>
        class DeviceRecreator : IDisposable
        {
            /// <summary>
            /// Set exactly once, on completion or server failure, while not stopped; Stop closes it
            /// and nulls the field, which is why every Set call rechecks stopped under the lock.
            /// </summary>
            ManualResetEvent creationFinishedEvent = new ManualResetEvent(false);
            AbortActionEvent stopRecreationEvent;
            /// <summary>
            /// Keys are ServerConnectionInfo values; items whose infos compare equal share one
            /// entry and therefore one connection.
            /// </summary>
            ListDictionary servers;
            GaltaVan.DataSets.Value[] recreationDatas;
            /// <summary>
            /// Slot i receives the interface for recreationDatas[i]; the field becomes null when
            /// any server fails.
            /// </summary>
            DeviceInterface[] recreatedInterfaces;
            bool stopped = false;
            /// <summary>
            /// True while a pass is queued on the pool but has not yet started; further triggers
            /// are absorbed by it.
            /// </summary>
            bool hasPendingRecreateInvoke = false;
            /// <summary>
            /// True while Recreate is running on a pool thread.
            /// </summary>
            bool isPerformingRecreate = false;
            /// <summary>
            /// Records a trigger that arrived during a running pass so that exactly one more pass
            /// is queued after it ends.
            /// </summary>
            bool hasPendingPendingRecreate = false;


            /// <summary>
            /// The lock is held while connections start, so a connection that completes quickly
            /// blocks at lock(recreator) in Connect until every index is registered; otherwise a
            /// pass could see a partial index list and signal completion too early.
            /// </summary>
            internal DeviceRecreator(GaltaVan.DataSets.Value[] recreationDatas, AbortActionEvent stopRecreationEvent)
            {
                dbgLogger.Info("Initializing DeviceRecreator");
                // Results are stored at the same index as their item.
                recreatedInterfaces = new DeviceInterface[recreationDatas.Length];
                servers = new ListDictionary();

                this.recreationDatas = recreationDatas;
                this.stopRecreationEvent = stopRecreationEvent;

                lock (this)
                {
                    for (int i = 0; i < recreationDatas.Length; i++)
                    {
                        GaltaVan.DataSets.DataSet dataSet = (GaltaVan.DataSets.DataSet)recreationDatas[i];
                        GaltaVan.DataSets.Value connectionInfoValue = dataSet.getValue("serverConnectionInfo");
                        ServerConnectionInfo info = ServerConnectionInfo.FromDataSet(connectionInfoValue);
                        dbgLogger.Info(string.Format("serverConnectionInfo retrieved from recreationData: {0}", info.DisplayName));

                        // Items 0 and 2 on server A and item 1 on server B give two entries: A
                        // holding {0, 2} and B holding {1}.
                        DeviceServerInfo deviceServerInfo = (DeviceServerInfo)servers[info];
                        if (deviceServerInfo == null)
                        {
                            dbgLogger.Info("New device connection found, starting to connect");
                            deviceServerInfo = new DeviceServerInfo(this, info);
                            // The connection starts before the entry is stored; its completion
                            // waits on this same lock, so it sees the finished entry.
                            deviceServerInfo.StartConnect();

                            servers[info] = deviceServerInfo;
                        }
                        deviceServerInfo.AddRecreationDataIndex(i);
                    }
                }
                dbgLogger.Info("DeviceRecreator initialized");
            }

            internal ManualResetEvent CreationFinishedEvent
            {
                get
                {
                    return creationFinishedEvent;
                }
            }

            internal AbortActionEvent StopRecreationEvent
            {
                get
                {
                    return stopRecreationEvent;
                }
            }

            /// <summary>
            /// Returns null after a server failure.
            /// </summary>
            internal DeviceInterface[] GetRecreatedInterfaces()
            {
                return recreatedInterfaces;
            }

            /// <summary>
            /// One build pass. It copies the server list under the lock, then any failed server
            /// ends the batch through ServerConnectionFailed. Otherwise it tries each pending item
            /// of every connected server and drops the indices that succeed. The finish event is
            /// set only when no server has items left, so a server still connecting keeps the batch
            /// open.
            /// </summary>
            internal void Recreate()
            {
                if (stopped == false)
                {
                    bool creationFinished = true;
                    DeviceServerInfo[] devices;
                    lock (this)
                    {
                        devices = new DeviceServerInfo[servers.Count];
                        servers.Values.CopyTo(devices, 0);
                    }
                    for (int i = 0; i < devices.Length; i++)
                    {
                        DeviceServerInfo deviceServerInfo = devices[i];
                        // One failed server fails the whole batch, even if items on other servers
                        // were already built.
                        if (deviceServerInfo.Failed)
                        {
                            ServerConnectionFailed();
                            return;
                        }
                        else
                        {
                            // GetRecreationDataIndices returns a copy, so removing indices inside
                            // this loop is allowed.
                            foreach (int deviceIndex in deviceServerInfo.GetRecreationDataIndices())
                            {
                                // A null DeviceManager means the connection has not completed; its
                                // items stay pending for a later pass.
                                if (deviceServerInfo.DeviceManager != null)
                                {
                                    DeviceInterface deviceInterface = RecreateDeviceInterface(deviceServerInfo.Connection, deviceServerInfo.DeviceManager, recreationDatas[deviceIndex]);
                                    // A null result leaves the index pending; a later device-added
                                    // event triggers another attempt.
                                    if (deviceInterface != null)
                                    {
                                        deviceServerInfo.RemoveRecreationDataIndex(deviceIndex);
                                        recreatedInterfaces[deviceIndex] = deviceInterface;
                                    }
                                }
                            }
                            if (deviceServerInfo.HasRecreationDataIndices)
                            {
                                creationFinished = false;
                            }
                        }
                    }
                    if (creationFinished)
                    {
                        lock (this)
                        {
                            // Stop may have closed and nulled the event since the pass began, so
                            // it is rechecked under the lock.
                            if (stopped == false)
                            {
                                creationFinishedEvent.Set();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Pool callback for a pass. Clearing hasPendingRecreateInvoke before the pass lets
            /// triggers that arrive during it set hasPendingPendingRecreate instead of being lost.
            /// Recreate runs outside the lock so triggers and connection callbacks are not blocked
            /// by slow constructors.
            /// </summary>
            private void threadpool_PerformRecreate(Object state)
            {
                lock (this)
                {
                    hasPendingRecreateInvoke = false;
                    hasPendingPendingRecreate = false;
                    isPerformingRecreate = true;
                }
                Recreate();
                lock (this)
                {
                    isPerformingRecreate = false;
                    if (hasPendingPendingRecreate)
                    {
                        hasPendingPendingRecreate = false;
                        if (stopped)
                        {
                            // The recreation process was aborted, just leave  
                            return;
                        }

                        hasPendingRecreateInvoke = true;
                        // Queues exactly one follow-up pass, however many triggers arrived while
                        // the pass was running.
                        ThreadPoolEx.QueueUserWorkItem(new WaitCallback(threadpool_PerformRecreate));
                    }
                }
            }

            /// <summary>
            /// Coalesces triggers: three DeviceAdded events before the queued pass starts produce a
            /// single pass, and a trigger during a pass produces one follow-up.
            /// </summary>
            private void TrigRecreate()
            {
                lock (this)
                {
                    // If there is a pending recreation request just wait for this, since the recreation
                    // will take care of the new state
                    if (hasPendingRecreateInvoke)
                        return;

                    if (stopped)
                    {
                        // Don't do anything when stopped
                        return;
                    }
                    if (isPerformingRecreate)
                    {
                        // Should be rare but is still necessary. Marks it as pending
                        // to be done after the recreation in progress
                        hasPendingPendingRecreate = true;
                    }
                    else
                    {
                        hasPendingRecreateInvoke = true;
                        ThreadPoolEx.QueueUserWorkItem(new WaitCallback(threadpool_PerformRecreate));
                    }
                }
            }

            /// <summary>
            /// Called from Connect while it already holds the recreator lock, which this method
            /// re-enters. Subscribing here lets devices that appear later on this server start new
            /// passes. A pass is queued even if other servers are still connecting.
            /// </summary>
            internal void ServerConnected(DeviceServerInfo deviceServerInfo)
            {
                lock (this)
                {
                    if (stopped == false)
                    {
                        deviceServerInfo.DeviceManager.DeviceAdded.Add(new DeviceEventHandler(deviceManager_DeviceAdded));

                        // Force the recreation on the threadpool just to get out of this thread
                        TrigRecreate();
                    }
                }
            }

            /// <summary>
            /// Called from Connect on a pool thread and from Recreate. The results are nulled
            /// before the event is set, so the waiting thread returns null; after Stop it does
            /// nothing.
            /// </summary>
            internal void ServerConnectionFailed()
            {
                lock (this)
                {
                    if (stopped == false)
                    {
                        recreatedInterfaces = null; // To indicate something is wrong
                        creationFinishedEvent.Set();
                    }
                }
            }


            // This event should be invoked to notify that a new device (interface) was added. This in turn will lead
            // to a new recreation round, which in turn might lead to a notification that all device interfaces have
            // been recreated.
            private void deviceManager_DeviceAdded(object source, DeviceEventArgs e)
            {
                // Device events arrive on threads outside the recreator, so the stopped check and
                // trigger happen under the recreator lock.
                lock (this)
                {
                    if (stopped == false)
                    {
                        TrigRecreate();
                    }
                }
            }

            /// <summary>
            /// Idempotent. Unsubscribes from every connected server, closes and nulls the finish
            /// event, and marks the recreator stopped so that late connection completions, device
            /// events and queued passes do nothing.
            /// </summary>
            public void Stop()
            {
                lock (this)
                {
                    if (stopped)
                    {
                        // Recreator already stopped
                        return;
                    }
                    foreach (DeviceServerInfo deviceServerInfo in servers.Values)
                    {
                        // Connection and DeviceManager are assigned together under this lock, and
                        // ServerConnected subscribes in the same locked block while not stopped,
                        // so a non-null Connection means a subscription was made.
                        if (deviceServerInfo.Connection != null)
                        {
                            deviceServerInfo.DeviceManager.DeviceAdded.Remove(new DeviceEventHandler(deviceManager_DeviceAdded));
                        }
                    }

                    creationFinishedEvent.Close();
                    creationFinishedEvent = null;
                    stopped = true;
                }
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                Stop();
            }

            #endregion
        }

        /// <summary>
        /// Per-server state for one batch: the connection made on the pool and the indices of items
        /// still waiting for this server. After construction its index list is only touched by
        /// build passes, which never overlap.
        /// </summary>
        class DeviceServerInfo
        {
            ServerConnectionInfo connectionInfo;
            ServerConnectionInfo verifiedConnectionInfo;

            ServerConnection connection;
            DeviceManager deviceManager;
            bool failed;

            IntVector recreationDataIndices = new IntVector();
            DeviceRecreator recreator;

            internal DeviceServerInfo(DeviceRecreator recreator, ServerConnectionInfo connectionInfo)
            {
                this.recreator = recreator;
                this.connectionInfo = connectionInfo;
            }

            /// <summary>
            /// The caller's session and context go with the work item so Connect runs under that
            /// session on the pool thread.
            /// </summary>
            internal void StartConnect()
            {
                ThreadPoolEx.QueueUserWorkItem(
                new WaitCallback(Connect), SessionTracker.CurrentSessionAndContext);
            }

            /// <summary>
            /// Verifies or finds the server, connects with the "DeviceManager" and
            /// "BinarySocketsProvider" names, gets the DeviceManager and then publishes the result.
            /// A null from VerifyOrFind or Connect, or any exception, falls through to the failure
            /// path. The batch's stop event is passed on to both server calls.
            /// </summary>
            private void Connect(object oSessionAndContext)
            {
                dbgLogger.Info("Connect begin");
                SessionAndContext sessionAndContext = (SessionAndContext)oSessionAndContext;
                using (SessionAndContextKeeper keeper = SessionTracker.BeginSession(sessionAndContext))
                {
                    try
                    {
                        dbgLogger.Info("Verifying connection");
                        ServerConnectionInfo verifiedInfo = ServerConnector.VerifyOrFind(connectionInfo, recreator.StopRecreationEvent);
                        dbgLogger.Info("Connection verified");
                        if (verifiedInfo != null)
                        {
                            dbgLogger.Info("Connecting to verified connection");
                            ServerConnection serverConnection = ServerConnector.Connect(verifiedInfo, new string[2] { "DeviceManager", "BinarySocketsProvider" }, recreator.StopRecreationEvent);
                            if (serverConnection != null)
                            {
                                dbgLogger.Info("Retrieving DeviceManager");
                                DeviceManager newDeviceManager = DeviceManager.GetDeviceManager(verifiedInfo);
                                dbgLogger.Info("DeviceManager retrieved");
                                // The three fields are written under the recreator lock, together
                                // with the notification, so passes and Stop see them all set or
                                // none.
                                lock (recreator)
                                {
                                    verifiedConnectionInfo = verifiedInfo;
                                    connection = serverConnection;
                                    deviceManager = newDeviceManager;
                                    recreator.ServerConnected(this);
                                }
                                // Returning here skips the failure marking below.
                                return;
                            }
                        }
                    }
                    catch (ServerConnectionException exc)
                    {
                        dbgLogger.Warn("Failed to connect to Device server", exc);
                    }
                    catch (Exception exc)
                    {
                        ExceptionManager.UnexpectedException(exc);
                    }
                    // On failure the server is marked as failed and the recreator is notified.
                    lock (this)
                    {
                        // Read by Recreate, which then fails the whole batch.
                        failed = true;
                    }
                    // The recreator ignores this once it is stopped.
                    recreator.ServerConnectionFailed();
                }
            }

            internal ServerConnectionInfo ConnectionInfo
            {
                get
                {
                    return connectionInfo;
                }
            }

            internal ServerConnectionInfo VerifiedConnectionInfo
            {
                get
                {
                    return verifiedConnectionInfo;
                }
            }

            internal ServerConnection Connection
            {
                get
                {
                    return connection;
                }
            }

            internal DeviceManager DeviceManager
            {
                get
                {
                    return deviceManager;
                }
            }

            internal bool Failed
            {
                get
                {
                    return failed;
                }
            }

            internal void AddRecreationDataIndex(int index)
            {
                recreationDataIndices.Add(index);
            }

            internal void RemoveRecreationDataIndex(int index)
            {
                recreationDataIndices.Remove(index);
            }

            /// <summary>
            /// Returns a copy so callers can remove indices while iterating.
            /// </summary>
            internal int[] GetRecreationDataIndices()
            {
                int[] indices = new int[recreationDataIndices.Count];
                recreationDataIndices.CopyTo(indices);
                return indices;
            }

            internal bool HasRecreationDataIndices
            {
                get
                {
                    // True while any item for this server is still unbuilt.
                    return recreationDataIndices.Count > 0;
                }
            }
        }

        /// <summary>
        /// Only static members are used; the private constructor prevents instances.
        /// </summary>
        private DeviceInterfaceManager()
        {
        }

        /// <summary>
        /// Starts empty, so CreateDeviceInterface returns null until a factory is registered.
        /// </summary>
        static IDeviceInterfaceFactory[] factories = new IDeviceInterfaceFactory[0];

        static object syncRoot = new object();

        /// <summary>
        /// Creates a new interface for a certain device. Will ask the registered
        /// interface factories to find a suitable factory.
        /// </summary>
        /// <param name="device">The device to create a device interface for</param>
        /// <param name="subIdDeviceInterface">The sub id interface to create an interface for</param>
        /// <param name="deviceType">The type of device interface to create</param>
        /// <param name="capabilities">The capabilities to ask for. Empty/null if no capabilities needed</param>
        /// <param name="wantedLock">The type of lock needed</param>
        /// <returns>A device interface of the specified type. Null if no 
        /// interface factory could create the interface</returns>
        static public
            DeviceInterface

            CreateDeviceInterface
            (
            GaltaVan.LabAssistant.Security.ServerConnection connection,
            Device device,
            ISubIdDeviceInterface subIdDeviceInterface,
            string deviceType,
            DeviceCapabilityId[] capabilities,
            DeviceInterfaceLockType wantedLock)
        {
            // Each factory receives the same empty collection of existing interfaces.
            DeviceInterface[] interfaceCollection = new DeviceInterface[0];
            for (int i = 0; i < factories.Length; i++)
            {
                IDeviceInterfaceFactory factory = factories[i];
                SubIdDeviceInterfaceCollection subInterfaceCollection = factory.CanCreateInterface(device, deviceType, capabilities, interfaceCollection, wantedLock);

                // The first factory whose offered set contains the requested sub-interface builds
                // it; if factories A and B both list it, A, registered earlier, is used.
                if (subInterfaceCollection.Contains(subIdDeviceInterface))
                    return factory.GetInterface(connection, device, subIdDeviceInterface, deviceType);
            }
            // Null when no registered factory offers the sub-interface.
            return null;
        }
	}
}
