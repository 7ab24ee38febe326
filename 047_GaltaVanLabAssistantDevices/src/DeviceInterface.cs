/*
 * Defines the abstract base for device interfaces, each backed by one or more Device objects that
 * a derived class returns from getDevices, along with its type identifier, name, capabilities,
 * values and histories. On top of that device list, the base builds composite operations: an
 * identifier that joins the device ids, an all-or-nothing lock over every device, lookup of a
 * single containing interface through ContainedDeviceCacher and DeviceInterfaceManager, and a
 * recreation DataSet. It also tracks an activation state: derived classes register
 * DelegateDispatchers and collections, and UpdateActive, serialized by m_activationLock, calls
 * OnActivated or OnDeactivated only when that state flips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices
{
    /// <summary>
    /// Base device interface class.
    /// </summary>
    public abstract class DeviceInterface : ServerSponsoredMbrObject
    {
        /// <summary>
        /// Used for SessionId and handed to DeviceInterfaceManager when container interfaces are
        /// created; it may be null, in which case SessionId reports SessionId.Empty.
        /// </summary>
        private ServerConnection connection;
        private Guid contextId;

        public abstract String getTypeIdentifier();

        public abstract String Name { get; }

        public abstract bool IsSameInterface(DeviceInterface other);

        public abstract Device[] getDevices();

        public abstract DeviceCapabilityCollection Capabilities { get; }

        public abstract Value getValue(string name);

        public abstract Value getHistory(string name);

        // Ho dovuto aggiungere questa funzione perche' il
        // getHistory restituisce Value.null se la serie e' 
        // vuota, ma io dovevo agire solamente sul Name
        // del primo campo del dataset, percio' quando
        // l'unico modo di avere questo dato e' aver avuto 
        // una serie non vuota, non avevo altra scelta.
        public abstract String getLocalizedHistoryName(String name);

        public abstract String GetHistoryHeritage(String name);

        /// <summary>
        /// Last activation state reported to OnActivated or OnDeactivated; it starts false, so the
        /// first UpdateActive that finds something registered as non-empty fires OnActivated.
        /// </summary>
        private bool m_isActive;
        /// <summary>
        /// Dispatchers added here are watched through their HandlersChanged event, so adding or
        /// removing a handler re-evaluates activation automatically.
        /// </summary>
        private List<DelegateDispatcher> m_activationDispatchers = new List<DelegateDispatcher>();
        /// <summary>
        /// Collections added here have no change notification: their Count is read only when
        /// UpdateActive runs, so a derived class that changes one must call UpdateActive itself.
        /// </summary>
        private List<ICollection> m_activationCollections = new List<ICollection>();

        /// <summary>
        /// Makes the read, compare and write of m_isActive one step, so two concurrent
        /// HandlersChanged events cannot both see the old state and fire the same hook twice.
        /// </summary>
        private Object m_activationLock = new object();

        protected DeviceInterface(ServerConnection connection)
        {
            this.connection = connection;
        }

        public SessionId SessionId
        {
            get
            {
                if (connection == null)
                    return SessionId.Empty;
                return connection.SessionId;
            }
        }

        public Guid ContextId
        {
            get { return contextId; }
            set { contextId = value; }
        }

        public bool isOfType(string interfaceType)
        {
            return StringUtilities.DotStrMatch(interfaceType, getTypeIdentifier());
        }

        public virtual string ShortName
        {
            get { return null; }
        }

        /// <summary>
        /// Combines ShortName and Name: with ShortName "T1" and Name "Oven" the result is "T1
        /// [Oven]"; a null or empty ShortName, the base default, yields Name alone.
        /// </summary>
        public string FullName
        {
            get
            {
                string shortName = ShortName;
                if (shortName != null && shortName.Length > 0)
                    return shortName + " [" + Name + "]";
                else
                    return Name;
            }
        }

        /// <summary>
        /// Gathers, for every device of this interface, the containers reported by
        /// ContainedDeviceCacher, keeping first-seen order and skipping duplicates. The duplicate
        /// test compares ArrayList entries typed as object, so it is reference identity.
        /// </summary>
        private Device[] GetContainers()
        {
            Device[] containedDevices = getDevices();
            System.Collections.ArrayList dynamicContainers = new System.Collections.ArrayList();

            for (int i = 0; i < containedDevices.Length; i++)
            {
                Device containedDevice = containedDevices[i];
                foreach (Device container in ContainedDeviceCacher.GetContainerDevices(containedDevice))
                {
                    // Becomes true when the container is already in the list; the container is
                    // added only while it stays false.
                    bool notInSet = false;
                    for (int j = 0; j < dynamicContainers.Count; j++)
                    {
                        if (dynamicContainers[j] == container)
                        {
                            notInSet = true;
                            break;
                        }
                    }
                    if (!notInSet)
                        dynamicContainers.Add(container);
                }
            }
            return (Device[])dynamicContainers.ToArray(typeof(Device));
        }

        /// <summary>
        /// Returns a device interface that contains this device interface.
        /// </summary>
        /// <param name="deviceType">The device type of the containing device interface. May be null.</param>
        /// <param name="capabilities">The device capabilities the containing device interface
        /// must implement. May be null.</param>
        /// <param name="wantedLock">The lock that will be acquired on the container device interface.</param>
        /// <returns>The containing device interface, where only a single container device must match the specified type
        /// and device capabilities, null if no such device is found.</returns>
        public DeviceInterface GetContainer(string deviceType, DeviceCapabilityId[] capabilities,
          DeviceInterfaceLockType wantedLock)
        {
            Device[] containerDevices = GetContainers();
            DeviceInterface result = null;
            // Every candidate container is opened with the primary-device sub-id from
            // IdPrimaryDeviceInterface.
            ISubIdDeviceInterface containerSubId = IdPrimaryDeviceInterface.Id;
            for (int i = 0; i < containerDevices.Length; i++)
            {
                // A null result is treated as this container not matching the requested type,
                // capabilities or lock.
                DeviceInterface containerInterface = DeviceInterfaceManager.CreateDeviceInterface(connection,
                  containerDevices[i], containerSubId, deviceType, capabilities,
                  wantedLock);
                if (containerInterface != null)
                {
                    // A second match makes the answer ambiguous, so the method returns null at
                    // once: with containers A and B both matching, the caller gets null exactly as
                    // when none match.
                    if (result != null)
                        return null;
                    result = containerInterface;
                }
            }
            return result;
        }

        /// <summary>
        /// Determines whether there is a single device interface that contains this device
        /// </summary>
        /// <param name="deviceType">The device type of the containing device interface. May be null.</param>
        /// <param name="capabilities">The device capabilities the containing device interface
        /// must implement. May be null.</param>
        /// <returns>
        /// 	<c>true</c> is there is a single device interface that contains this 
        /// device interface; <c>false</c> otherwise.
        /// </returns>
        public virtual bool IsContainerConfigured(string deviceType, DeviceCapabilityId[] capabilities)
        {
            // Asks with DeviceInterfaceLockType.None so the check acquires no lock; true means
            // exactly one container matched.
            DeviceInterface containingInterface = GetContainer(deviceType, capabilities, DeviceInterfaceLockType.None);
            if (containingInterface == null)
                return false;
            return true;
        }

        /// <summary>
        /// Locks every device in getDevices order with the same description and type, all or
        /// nothing. With three devices where the second refuses, the first lock is released and
        /// null is returned. A null or empty device list yields an AcquiredDeviceLock holding no
        /// locks, which counts as success.
        /// </summary>
        public virtual AcquiredDeviceLock Lock(String lockDescription, DeviceInterfaceLockType lockType)
        {
            Device[] devices = getDevices();
            if (devices != null && devices.Length > 0)
            {
                AcquiredRemoteLock[] acquiredLocks = new AcquiredRemoteLock[devices.Length];
                int i;
                for (i = 0; i < devices.Length; i++)
                {
                    AcquiredRemoteLock acquiredLock = devices[i].Lock(lockDescription, lockType);
                    if (acquiredLock == null)
                        break;
                    acquiredLocks[i] = acquiredLock;
                }
                if (i < devices.Length)
                {
                    // Entries from the failing index onward were never filled and stay null, so
                    // only locks actually taken are released.
                    for (int j = 0; j < acquiredLocks.Length; j++)
                    {
                        if (acquiredLocks[j] != null)
                            acquiredLocks[j].Release();
                    }
                    return null;
                }
                return new AcquiredDeviceLock(acquiredLocks);
            }
            return new AcquiredDeviceLock(new AcquiredRemoteLock[0]);
        }

        /// <summary>
        /// Joins the IdDevice of each device with commas in getDevices order, with no trailing
        /// comma: ids 3 and 7 give "3,7", and no devices give an empty string.
        /// </summary>
        public virtual String getIdentifier()
        {
            StringBuilder builder = new StringBuilder();
            Device[] devices = this.getDevices();
            for (int i = 0; i < devices.Length; i++)
            {
                builder.Append(devices[i].IdDevice);
                if (i < devices.Length - 1)
                    builder.Append(',');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Derived classes return the data needed to rebuild them; the default null marks the
        /// interface as not recreatable.
        /// </summary>
        protected virtual Value GetRecreationDataImpl()
        {
            return null;
        }

        /// <summary>
        /// When GetRecreationDataImpl supplies data, wraps it in a DataSet with the
        /// assembly-qualified type name under "interfaceName", the shared server's ToDataSet under
        /// "serverConnectionInfo" and the data under "recreationData". Otherwise, or when the
        /// devices sit on different servers, returns the string value "&lt;Not recreatable&gt;".
        /// </summary>
        public Value GetRecreationData()
        {
            Value data = GetRecreationDataImpl();
            if (data != null)
            {
                DataSet ds = new DataSet();
                ds.setString("interfaceName", GetType().AssemblyQualifiedName);

                Device[] devices = getDevices();
                ServerConnectionInfo connInfo = null;
                for (int i = 0; i < devices.Length; i++)
                {
                    // The first device's Server is the reference; any later device whose Server is
                    // not Equal to it makes the interface not recreatable.
                    if (connInfo == null)
                        connInfo = devices[i].Server;
                    else if (!connInfo.Equals(devices[i].Server))
                        return new StringValue("<Not recreatable>");
                }
                ds.addValue(connInfo.ToDataSet(), "serverConnectionInfo");
                ds.addValue(data, "recreationData");
                return ds;
            }

            return new StringValue("<Not recreatable>");
        }

        public virtual int CompareTo(DeviceInterface other)
        { return 0; }

        public virtual String[] getHistories()
        { return null; }

        public virtual String[] getInterestingHistories()
        { return null; }

        /// <summary>
        /// The default works only for exactly one device; zero or several devices throw
        /// NotImplementedException, so a multi-device interface must override it.
        /// </summary>
        public virtual SerializableValue GetDeviceInformation()
        {
            Device[] devices = this.getDevices();
            if (devices.Length == 1)
                return devices[0].GetDeviceInformation();
            throw new NotImplementedException("Cannot use default GetDeviceInformation on a multiple device device interface.");
        }

        /// <summary>
        /// Hooks for derived classes, called from UpdateActive while m_activationLock is held, so
        /// an override runs under that lock.
        /// </summary>
        protected virtual void OnActivated()
        { }
        protected virtual void OnDeactivated()
        { }

        /// <summary>
        /// Registers the dispatcher so changes to its handlers reach UpdateActive through
        /// dispatcher_HandlersChanged; it does not evaluate activation itself, so that waits for
        /// the next change or an explicit UpdateActive.
        /// </summary>
        protected void AddActivationDispatcher(DelegateDispatcher dispatcher)
        {
            dispatcher.HandlersChanged += new EventHandler(dispatcher_HandlersChanged);
            m_activationDispatchers.Add(dispatcher);
        }

        protected void AddActivationCollection(ICollection collection)
        {
            m_activationCollections.Add(collection);
        }

        /// <summary>
        /// The interface counts as active when at least one registered dispatcher is non-empty or
        /// one registered collection has a positive Count; collections are checked only when no
        /// dispatcher is active. The hooks fire only on a transition, so repeated calls in the same
        /// state do nothing, and with nothing registered the state stays false.
        /// </summary>
        protected void UpdateActive()
        {
            lock (m_activationLock)
            {
                bool isActive = false;
                foreach (DelegateDispatcher d in m_activationDispatchers)
                {
                    if (!d.IsEmpty)
                    {
                        isActive = true;
                        break;
                    }
                }
                if (!isActive)
                {
                    foreach (ICollection c in m_activationCollections)
                    {
                        if (c.Count > 0)
                        {
                            isActive = true;
                            break;
                        }
                    }
                }

                if (isActive != m_isActive)
                {
                    m_isActive = isActive;
                    if (m_isActive)
                        OnActivated();
                    else
                        OnDeactivated();
                }
            }
        }

        /// <summary>
        /// Any change in a registered dispatcher's handlers re-evaluates the activation state.
        /// </summary>
        void dispatcher_HandlersChanged(object sender, EventArgs e)
        {
            UpdateActive();
        }
    }
}
