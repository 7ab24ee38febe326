using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

using GaltaVan.Diagnostics;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.MainControl;
using GaltaVan.LabAssistant.Reduction;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	public class ExperimentControllerClientCache: IDisposable
    {

        ExperimentController controller;

        Experiment experiment;
        Guid experimentId;

        string experimentName;
        AbstractFile experimentFile;
        Guid saveClientGuid;
        string saveClientName;
        DataSet controllerData;
        ExperimentState experimentState;
        bool isCustomizing;
        DeviceInterfaceGroup[] deviceInterfaceGroups;
        Experiment.DeviceInterfaceEntry[] deviceInterfaceEntries;
        ExperimentInfo experimentInfo;
        double experimentStart;
        double actualExperimentStart;
        RequestedSignature requestedSignature;

        bool allowInitGeneralExpInfo;
        bool allowAddSamples;
        bool allowExperimentStartChange;
        bool m_allowChangeDeviceInterfaceGroups;

        HeadedValue headedResults;
        DataSet resultsData;

        bool resultsDocumentCreated;

        /// <summary>
        /// Flag to keep track if the client has received the Initialised event (or checked if it missed it).
        /// </summary>
        bool m_hasNotifiedInitialised;

        RunSequenceSet m_pendingRunSequenceSet;
        SequenceExecutorSet m_pendingSequenceExecutorSet;

        ExperimentResultsDocument experimentDocument;
        ExperimentRootReference experimentRootReference;

        RunSequencesClientCache m_sequencesCache = new RunSequencesClientCache();

        ListDictionary extractedHistoriesProviders = new ListDictionary();
        ListDictionary addedSelectorsData = new ListDictionary();

        /// <summary>
        /// Gets a value indicating whether the cache is valid. I.e. the contents of the properties should not
        /// change for the time being.
        /// </summary>
        bool m_isValid = true;
        readonly object m_syncRoot = new object();

        ExperimentEventInvoker eventInvoker = new ExperimentEventInvoker(DelegateDispatcher.MainThreadInvoker);

        public ExperimentControllerClientCache(ExperimentController controller) {
            this.controller = controller;

            // Records whether initialisation already happened before this cache existed, so
            // ExperimentInitialised is not raised for it later.
            m_hasNotifiedInitialised = controller.Experiment.IsExperimentInitialised;
		}

        protected System.ComponentModel.ISynchronizeInvoke EventInvoker
        {
            get
            {
                return this.eventInvoker;
            }
        }

        /// <summary>
        /// Reloads every cached value from the current controller. It runs both on first use and
        /// after each transfer, so it must tolerate fields that are already set.
        /// </summary>
        protected virtual void InitAll()
        {
			experiment = controller.Experiment;
            experimentId = this.experiment.ExperimentId;

            experiment.DeviceInterfacesChanged.Add(new EventHandler<ExpDeviceInterfacesEventArgs>(experiment_DeviceInterfacesChanged), EventInvoker);
			experiment.FileChanged.Add(new EventHandler<ExperimentFileEventArgs>(experiment_NameChanged), EventInvoker);
			experiment.ExperimentStartChanged.Add(new EventHandler<AbsTimeEventArgs>(experiment_ExperimentStartChanged), EventInvoker);

			experiment.ExperimentInitialised.Add(new EventHandler(controller_ExperimentInitialised), EventInvoker);
			experiment.ExperimentStarted.Add(new EventHandler(controller_ExperimentStarted), EventInvoker);
			experiment.ExperimentEnded.Add(new EventHandler(controller_ExperimentEnded), EventInvoker);
			experiment.ReductionStarted.Add(new EventHandler(controller_ReductionStarted), EventInvoker);
            if(System.Runtime.Remoting.RemotingServices.IsTransparentProxy(experiment)) {
                Console.WriteLine(DateTime.Now.ToShortTimeString() + ": Adding to remote" );
            } else {
                Console.WriteLine(DateTime.Now.ToShortTimeString() + ": Adding to local" );
            }
            experiment.ResultsDocumentCreated.Add(new EventHandler<ResultsDocumentCreatedEventArgs>(controller_ResultsDocumentCreated), EventInvoker);

            
            // Controller transfer and group events are added without EventInvoker. Otherwise
            // TransferDone could not get past the invoker that TransferStarted has suspended.
            controller.TransferDone.Add(new EventHandler(controller_ExperimentTransferred));
            controller.TransferStarted.Add(new EventHandler(controller_TransferStarted));

            controller.DeviceInterfaceGroupsChanged.Add(new EventHandler(controller_DeviceInterfaceGroupsChanged));

            headedResults = experiment.HeadedResults;
            resultsData = headedResults.Value;

            controllerData = controller.ControllerData;
            experimentState = controller.ExperimentState;
            isCustomizing = controller.IsCustomizing;

            deviceInterfaceGroups = controller.GetDeviceInterfaceGroups();
            deviceInterfaceEntries = experiment.GetDeviceInterfaceEntries();

            experimentName = experiment.Name;
            experimentFile = experiment.File;
            saveClientGuid = experiment.SaveClientGuid;
            saveClientName = experiment.SaveClientName;

            experimentStart = this.experiment.getExperimentStart();
            actualExperimentStart = experiment.getActualExperimentStart();

            experimentInfo = controller.ExperimentInfo;
            requestedSignature = experiment.RequestedSignature;

			// Sequence sets are only parked here. PerformPendingUpdates applies them later on the
			// main thread.
			this.m_pendingRunSequenceSet = experiment.RunSequenceSet;
			this.m_pendingSequenceExecutorSet = controller.SequenceExecutorSet;


            // The first call creates and registers the document and root reference. After a
            // transfer the same objects are kept and told the experiment moved, so references held
            // by clients stay valid.
            if(experimentDocument == null) {
                experimentDocument = new ExperimentResultsDocument(this);
                experimentRootReference = new ExperimentRootReference(this, experimentDocument, true);
                RootReferenceManager.AddRootReference(experimentRootReference);
            } else {
                experimentDocument.ExperimentMoved();
                this.experimentRootReference.ExperimentMoved();
            }
            
            // Selectors depend on both deviceInterfaceGroups and deviceInterfaceEntries, so both
            // must already be loaded above.
            UpdateAddedSelectors();
            
            UpdateExtractedHistoriesProviders(deviceInterfaceEntries);


            this.allowInitGeneralExpInfo = controller.AllowInitGeneralExperimentInfo;
            this.allowAddSamples = controller.AllowAddSamples;
            this.allowExperimentStartChange = controller.AllowExperimentStartChange;
			m_allowChangeDeviceInterfaceGroups = controller.AllowChangeDeviceInterfaceGroups;
		}

        /// <summary>
        /// Performs updates of features which must be done in the main (UI) thread, but not 
        /// in the same notification call.
        /// </summary>
		internal void PerformPendingUpdates() {
            // Should always be performed in the main thread. But needed if the cache
            // is sent to a different app domain.
			if(this.m_pendingRunSequenceSet != null) {
				m_sequencesCache.RunSequenceSet = m_pendingRunSequenceSet;
				m_pendingRunSequenceSet = null;
			}
			if(this.m_pendingSequenceExecutorSet != null) {
				m_sequencesCache.SequenceExecutorSet = m_pendingSequenceExecutorSet;
				m_pendingSequenceExecutorSet = null;
			}
		}

        /// <summary>
        /// Invokes InitAll. Should be always be performed in main (UI) thread.
        /// </summary>
		internal void InvokeInitAll() {
			// No updates are allowed until call ends.
            this.eventInvoker.Suspend();
            MakeInvalid();
            // Set after MakeInvalid, which clears it. This lets InitAll and PerformPendingUpdates
            // read the cache from this thread.
            this.m_updateThread = Thread.CurrentThread;
            try {
				InitAll();
                PerformPendingUpdates();
			} finally {
				MakeValid();
                this.eventInvoker.Resume();
			}
		}

        /// <summary>
        /// Sets the m_isValid flag to false and the m_update thread to null. 
        /// </summary>
        void MakeInvalid()
        {
            // Waits for a previous update to end before starting a new one. Two updates therefore
            // never overlap.
            lock (this.m_syncRoot)
            {
                this.WaitForValid();
                this.m_isValid = false;
                // The update thread is cleared here, so callers must set it after this call.
                this.m_updateThread = null;
            }
        }

        /// <summary>
        /// Sets the m_isValid flag to true and the m_update thread to null. 
        /// </summary>
        void MakeValid()
        {
            // The update thread is cleared before the cache becomes valid. PulseAll then releases
            // every reader waiting in EnterCache or WaitForValid.
            lock (this.m_syncRoot)
            {
                this.m_updateThread = null;
                this.m_isValid = true;
                Monitor.PulseAll(this.m_syncRoot);
            }
        }

        protected CacheLock EnterCacheTimeout()
        {
            return EnterCache(5.0d);
        }

        /// <summary>
        /// Waits for an update by another thread to finish, for at most about the given number of
        /// seconds. On success the monitor stays entered and is released by disposing the returned
        /// CacheLock.
        /// </summary>
        protected CacheLock EnterCache(double seconds)
        {
            DateTime updatingSince = DateTime.Now;
            DateTime now = DateTime.Now;
            TimeSpan waitTime = updatingSince - now;

            Monitor.Enter(this.m_syncRoot);

            // Monitor.Wait releases the lock while waiting and wakes on the PulseAll in MakeValid.
            // The update thread itself is never made to wait, so InitAll can read its own
            // properties.
            while (!this.m_isValid &&
                this.m_updateThread != Thread.CurrentThread &&
                waitTime.TotalSeconds < seconds)
            {
                Monitor.Wait(this.m_syncRoot, TimeSpan.FromSeconds(seconds) - waitTime);

                now = DateTime.Now;
                waitTime = now - updatingSince;
            }
            // The caller gets no CacheLock to dispose on failure, so the monitor is exited here
            // before throwing.
            if (!this.m_isValid && this.m_updateThread != Thread.CurrentThread)
            {
                Monitor.Exit(this.m_syncRoot);
                throw new InvalidOperationException("Error Cannot retrieve cache.");
            }

            // Monitor is re-entrant, so a property getter called while this thread already holds a
            // CacheLock nests without blocking.
            return new CacheLock(this);
        }

        /// <summary>
        /// Blocks until no update is in progress. It returns at once on the update thread, which
        /// would otherwise wait for itself.
        /// </summary>
        public void WaitForValid() {
            lock (this.m_syncRoot) {
                while (!this.m_isValid) {
                    // If we wait in the update thread, we'll deadlock.
                    if (this.m_updateThread == Thread.CurrentThread)
                        return;
                    Monitor.Wait(this.m_syncRoot);
                }
            }
        }

        /// <summary>
        /// Unlike EnterCache(double), this variant does not wait. It throws at once if another
        /// thread is updating.
        /// </summary>
        protected CacheLock EnterCache()
        {
            Monitor.Enter(this.m_syncRoot);
            if (!this.m_isValid && this.m_updateThread != Thread.CurrentThread)
            {
                Monitor.Exit(this.m_syncRoot);
                throw new InvalidOperationException("Cannot retrieve cache properties while the cache is being updated.");
            }

            return new CacheLock(this);
        }

        /// <summary>
        /// This method should be called when retrieval of several cached properties begins.
        /// Immediately after the call cached properties given a consistant state.
        /// When the client is done retrieving properties it should dispose/use the returned 
        /// object.
        /// </summary>
        /// <remarks>This method is quite similar to the EnterCache method, but is public and takes
        /// no arguments.</remarks>
        /// <exception cref="System.InvalidOperationException">Cache is currently
        /// being updated.</exception>
        /// <returns>An IDisposable instance that <b>must</b> be disposed by 
        /// the client when it is done retrieving properties.</returns>
        public IDisposable BeginRetrieveProperties()
        {
            Monitor.Enter(this.m_syncRoot);
            if (!this.m_isValid && this.m_updateThread != Thread.CurrentThread)
            {
                Monitor.Exit(this.m_syncRoot);
                throw new InvalidOperationException("Cannot retrieve cache properties while the cache is being updated.");
            }
            return new CacheLock(this);
        }


        /// <summary>
        /// Gets a value indicating whether the cache is valid. I.e. the contents of the properties should not
        /// change for the time being.
        /// </summary>
        /// <remarks>
        /// <para>The value of this property should only interest clients doing timing critical
        /// operations such as data acquisition, since updates caused by an
        /// experiment transfer are performed with a low priority. Alternatively, all of these 
        /// operations could be performed at a higher priority, but the lower priotity is believed
        /// to be preferable and a more general solution.</para>
        /// <para>This property can also be used to check if the properties of the controller 
        /// cache should be retrived while in the main/UI thread.</para>
        /// </remarks>
        public bool IsValid
        {
            get
            {
                bool isValid;
                lock (this.m_syncRoot)
                {
                    isValid = this.m_isValid;
                }
                return isValid;
            }
        }

        protected virtual void CleanupAll()
        {
            experiment.DeviceInterfacesChanged.Remove(new EventHandler<ExpDeviceInterfacesEventArgs>(experiment_DeviceInterfacesChanged));
            experiment.FileChanged.Remove(new EventHandler<ExperimentFileEventArgs>(experiment_NameChanged));
            experiment.ExperimentStartChanged.Remove(new EventHandler<AbsTimeEventArgs>(experiment_ExperimentStartChanged));

            experiment.ExperimentInitialised.Remove(new EventHandler(controller_ExperimentInitialised));
            experiment.ExperimentStarted.Remove(new EventHandler(controller_ExperimentStarted));
            experiment.ExperimentEnded.Remove(new EventHandler(controller_ExperimentEnded));
            experiment.ReductionStarted.Remove(new EventHandler(controller_ReductionStarted));
            if(System.Runtime.Remoting.RemotingServices.IsTransparentProxy(experiment)) {
                Console.WriteLine(DateTime.Now.ToShortTimeString() + ": Removing from remote" );
            } else {
                Console.WriteLine(DateTime.Now.ToShortTimeString() + ": Removing from local" );
            }
            experiment.ResultsDocumentCreated.Remove(new EventHandler<ResultsDocumentCreatedEventArgs>(controller_ResultsDocumentCreated));

            controller.TransferDone.Remove(new EventHandler(controller_ExperimentTransferred));
            controller.TransferStarted.Remove(new EventHandler(controller_TransferStarted));

            controller.DeviceInterfaceGroupsChanged.Remove(new EventHandler(controller_DeviceInterfaceGroupsChanged));

            foreach(ExtractedHistoriesProvider prov in extractedHistoriesProviders.Values) {
                prov.Dispose();
            }
            extractedHistoriesProviders.Clear();

            addedSelectorsData.Clear();
        }

        /// <summary>
        /// For each group, stores the entries whose GroupKey matches. For example, entries with
        /// keys a, b, a and group a give two selected entries.
        /// </summary>
        void UpdateAddedSelectors() {
            for(int c = 0; c < this.deviceInterfaceGroups.Length; c++) {
                DeviceInterfaceGroup dig = deviceInterfaceGroups[c];
                ArrayList includedEntries = new ArrayList();
                ArrayList excludedEntries = new ArrayList();
                AddedSelectorData addedSelectorData = GetAddedSelectorData(dig);
                for(int i = 0; i < deviceInterfaceEntries.Length; i++) {
                    Experiment.DeviceInterfaceEntry entry = deviceInterfaceEntries[i];
                    if(entry.GroupKey == dig.GroupKey) {
                        includedEntries.Add(entry);
                    } else {
                        excludedEntries.Add(entry);
                    }
                }
                addedSelectorData.selectedEntries = new Experiment.DeviceInterfaceEntry[includedEntries.Count];
                includedEntries.CopyTo(addedSelectorData.selectedEntries);
            }
        }

        /// <summary>
        /// Creates and stores an empty record the first time a group key is seen.
        /// </summary>
        AddedSelectorData GetAddedSelectorData(string groupKey) {
            AddedSelectorData data = (AddedSelectorData) addedSelectorsData[groupKey];
            if(data == null) {
                data = new AddedSelectorData();
                addedSelectorsData[groupKey] = data;
            }
            return data;
        }

        AddedSelectorData GetAddedSelectorData(DeviceInterfaceGroup dig) {
            return this.GetAddedSelectorData(dig.GroupKey);
        }   




        sealed class AddedSelectorData {
            internal Experiment.DeviceInterfaceEntry[] selectedEntries;
        }


        /// <summary>
        /// Gets the ExperimentController instance of the controller.
        /// This controller may be shared with other clients.
        /// </summary>
        /// <returns></returns>
        public ExperimentController Controller {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.controller;
                }
            }
        }

        /// <summary>
        /// Gets the Experiment instance of the controller.
        /// This experiment may be shared with other clients.
        /// </summary>
        /// <returns></returns>
        public Experiment Experiment {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.experiment;
                }
            }
        }

        public ExperimentInfo ExperimentInfo {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.experimentInfo;
                }
            }
        }

        /// <summary>
        /// Read without the cache lock. The value is set only by InitAll.
        /// </summary>
        public Guid ExperimentId {
            get {
                return experimentId;
            }
        }

        public HeadedValue HeadedResults {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.headedResults;
                }
            }
        }

        public bool IsResultsDocumentCreated {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.resultsDocumentCreated;
                }
            }
        }

        public RequestedSignature RequestedSignature {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.requestedSignature;
                }
            }
        }

        public ExperimentResultsDocument ExperimentDocument {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.experimentDocument;
                }
            }
        }

        public ExperimentRootReference ExperimentRootReference {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.experimentRootReference;
                }
            }
        }

        public bool IsCustomizing {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.isCustomizing;
                }
            }
        }

        public DataSet ControllerData {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.controllerData;
                }
            }
        }

        public ExperimentState ExperimentState {
            get
            {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.experimentState;
                }
            }            
        }

        public double ActualExperimentStart {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.actualExperimentStart;
                }
            }
        }

        public double ExperimentStart {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.experimentStart;
                }
            }
        }

        public string ExperimentName {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return experimentName;
                }
            }
        }

        public AbstractFile ExperimentFile {
          get {
            using(CacheLock l = this.EnterCacheTimeout()) {
              return experimentFile;
            }
          }
        }

        public Guid SaveClientGuid {
          get {
            using(CacheLock l = this.EnterCacheTimeout()) {
              return saveClientGuid;
            }
          }
        }

        public string SaveClientName {
          get {
            using(CacheLock l = this.EnterCacheTimeout()) {
              return saveClientName;
            }
          }
        }

        /// <summary>
        /// Read without the cache lock. The same instance is kept across transfers.
        /// </summary>
        public RunSequencesClientCache SequencesCache {
            get {
                return m_sequencesCache;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the default controller allows a custom 
        /// experiment start to be set.
        /// </summary>
        public bool AllowExperimentStartChange
        {
            get
            {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.allowExperimentStartChange;
                }
            }
        }

        public bool AllowChangeDeviceInterfaceGroups {
            get {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    bool dummy = controller.AllowChangeDeviceInterfaceGroups; // This forces synchronization with the server and is
                                                                              // the easiest way to guarantee that not controller allowance query
                                                                              // was performed between customizing.
                    return this.m_allowChangeDeviceInterfaceGroups;
                }
            }

            internal set {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    // PropertyChanged is raised only when the value actually changes.
                    if(this.m_allowChangeDeviceInterfaceGroups != value) {
                        this.m_allowChangeDeviceInterfaceGroups = value;
                        this.NotifyPropertyChanged("AllowChangeDeviceInterfaceGroups");
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the default controller allows 
        /// init of general experiment info.
        /// </summary>
        public bool AllowInitGeneralExperimentInfo
        {
            get
            {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.allowInitGeneralExpInfo;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the default controller allows 
        /// more samples to be added.
        /// </summary>
        public bool AllowAddSamples
        {
            get
            {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    return this.allowAddSamples;
                }
            }
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) {
            if(this.PropertyChanged != null) {
                this.PropertyChanged(this, e);
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets the groupKey of the DeviceInterfaceGroup with id id.
        /// </summary>
        /// <param name="id">The id of the DeviceInterfaceGroup.</param>
        /// <returns></returns>
        string GetGroupKey(int id) {
            string foundKey = null;
            for(int i = 0; i < this.deviceInterfaceGroups.Length; i++) {
                if(this.deviceInterfaceGroups[i].Id == id) {
                    if(foundKey != null) {
                        throw new InvalidOperationException("The supplied id has more than one associated groupKey");
                    }
                    foundKey = this.deviceInterfaceGroups[i].GroupKey;
                }
            }
            return foundKey;
        }

        public DeviceInterfaceGroup GetDeviceInterfaceGroup(string groupKey) {
            using(CacheLock l = this.EnterCacheTimeout()) {
                for(int c = 0; c < this.deviceInterfaceGroups.Length; c++) {
                    if(this.deviceInterfaceGroups[c].GroupKey == groupKey) {
                        return this.deviceInterfaceGroups[c];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Adds additional devices of each DeviceInterfaceGroup according to the 
        /// specifications AdditionalDevicesSpec.
        /// </summary>
        /// <param name="add">The AdditionalDevicesSpec instances.</param>
        /// <returns>True if the devices were added in time, otherwise false.</returns>
        public bool AddAdditionalDevices(AdditionalDevicesData add) {
            // Holds the cache lock until the adder reports or three minutes pass. Returns false on
            // failure or timeout.
            using(CacheLock l = this.EnterCacheTimeout()) {
                DeviceInterfaceAdder daa = this.controller.GetDeviceInterfaceAdder();
                // The waiter subscribes before BeginAddAdditionalDevices, so a fast finish is not
                // missed.
                using(AddDeviceWaiter waiter = new AddDeviceWaiter(daa)) {
                    daa.BeginAddAdditionalDevices(add);
                    waiter.FinishedOrFailedEvent.WaitOne(MaximumAddDevicesTime, false);
                    return waiter.Finished;
                }
            }
        }

        #region AddDeviceWaiter
        /// <summary>
        /// Turns the adder's finished and failed events into one wait handle. Dispose unsubscribes,
        /// unregisters and closes the handle.
        /// </summary>
        private class AddDeviceWaiter: IDisposable {
            bool failed = false;
            bool finished = false;
            DeviceInterfaceAdder devInterfaceAdder;
            ManualResetEvent finishedOrFailedEvent = new ManualResetEvent(false);

            internal AddDeviceWaiter(DeviceInterfaceAdder deviceInterfaceAdder) {
                this.devInterfaceAdder = deviceInterfaceAdder;
                StaticClientSponsor.Register(deviceInterfaceAdder);
                deviceInterfaceAdder.AddDevicesFinished.Add(new EventHandler(devInterfaceAdder_AddDevicesFinished));
                deviceInterfaceAdder.AddDevicesFailed.Add(new EventHandler(devInterfaceAdder_AddDevicesFailed));
            }

            internal bool Failed {
                get {
                    return this.failed;
                }
            }

            internal bool Finished {
                get {
                    return this.finished;
                }
            }

            internal ManualResetEvent FinishedOrFailedEvent {
                get {
                    return this.finishedOrFailedEvent;
                }
            }

            void devInterfaceAdder_AddDevicesFinished(object source, EventArgs e) {
                finished = true;
                this.finishedOrFailedEvent.Set();
            }

            void devInterfaceAdder_AddDevicesFailed(object source, EventArgs e) {
                failed = true;
                this.finishedOrFailedEvent.Set();
            }

            #region IDisposable Members

            public void Dispose() {
                devInterfaceAdder.AddDevicesFinished.Remove(new EventHandler(devInterfaceAdder_AddDevicesFinished));
                devInterfaceAdder.AddDevicesFailed.Remove(new EventHandler(devInterfaceAdder_AddDevicesFailed));
                StaticClientSponsor.Unregister(devInterfaceAdder);
                this.finishedOrFailedEvent.Close();
            }

            #endregion
        }
        #endregion

        /// <summary>
        /// Upper bound used by AddAdditionalDevices.
        /// </summary>
        static readonly TimeSpan MaximumAddDevicesTime = TimeSpan.FromMinutes(3.0);



		/// <summary>
		/// Returns the DeviceInterfaceGroup with the id id.
		/// </summary>
		/// <param name="id">The id of the DeviceInterfaceGroup.</param>
		/// <returns></returns>
        public DeviceInterfaceGroup GetDeviceInterfaceGroup(int id) {
			using(CacheLock l = this.EnterCacheTimeout()) {
                return GetDeviceInterfaceGroup(GetGroupKey(id));
            }
        }
        
        /// <summary>
        /// A copy is returned, so callers cannot change the cached array.
        /// </summary>
        public DeviceInterfaceGroup[] GetDeviceInterfaceGroups() {
            DeviceInterfaceGroup[] dig;
            using(CacheLock l = this.EnterCacheTimeout()) {
                dig = new DeviceInterfaceGroup[deviceInterfaceGroups.Length];
                deviceInterfaceGroups.CopyTo(dig, 0);
            }
            return dig;
        }

        public DeviceInterface[] GetExcludeInterfaces(string groupKey) {
            using(this.EnterCacheTimeout()) {
                ArrayList aux = new ArrayList();

                for(Int32 i = 0; i < this.deviceInterfaceEntries.Length; i++) {
                    Experiment.DeviceInterfaceEntry entry = this.deviceInterfaceEntries[i];
                    // A null groupKey returns the interfaces of all entries.
                    if(groupKey == null || groupKey != entry.GroupKey) {
                        aux.Add(entry.DeviceInterface);
                    }
                }

                DeviceInterface[] gDeviceInterfaces = new DeviceInterface[aux.Count];
                aux.CopyTo(gDeviceInterfaces);
                return gDeviceInterfaces;
            }
        }

        /// <summary>
        /// Returns an array of all device-interface pairs.
        /// </summary>
        /// <returns></returns>
        public Experiment.DeviceInterfaceEntry[] GetDeviceInterfaceEntries() {
            lock(deviceInterfaceEntries) {
                Experiment.DeviceInterfaceEntry[] devs;
                using(CacheLock l = this.EnterCacheTimeout()) {
                    devs = new Experiment.DeviceInterfaceEntry[deviceInterfaceEntries.Length];
                    this.deviceInterfaceEntries.CopyTo(devs, 0);
                }
                return devs;
            }
        }

        public Experiment.DeviceInterfaceEntry[] GetDeviceInterfaceEntries(string groupKey) {
            using(this.EnterCacheTimeout()) {
                List<Experiment.DeviceInterfaceEntry> aux = new List<Experiment.DeviceInterfaceEntry>();

                foreach(Experiment.DeviceInterfaceEntry entry in this.deviceInterfaceEntries) {
                    if(entry.GroupKey == groupKey) {
                        aux.Add(entry);
                    }
                }

                return aux.ToArray();
            }
        }

        public DeviceInterface[] GetDeviceInterfaces() {
            DeviceInterface[] devs;
            using(CacheLock l = this.EnterCacheTimeout()) {
                devs = new DeviceInterface[deviceInterfaceEntries.Length];
                for(int c = 0; c < devs.Length; c++) {
                    devs[c] = this.deviceInterfaceEntries[c].DeviceInterface;
                }
            }
            return devs;
        }

        public IDeviceInterfaceDataAccessor[] GetDeviceInterfaceAccessors() {
            IDeviceInterfaceDataAccessor[] accessors;
            using(CacheLock l = this.EnterCacheTimeout()) {
                accessors = new IDeviceInterfaceDataAccessor[deviceInterfaceEntries.Length];

                for(int c = 0; c < accessors.Length; c++) {
                    accessors[c] = this.deviceInterfaceEntries[c].Accessor;
                }
            }
            return accessors;
        }

        public IExtractedHistoriesProvider GetExtractedHistoriesProvider(DeviceInterface deviceInterface) {
            IExtractedHistoriesProvider prov;
            using(CacheLock l = this.EnterCacheTimeout()) {
                prov = (IExtractedHistoriesProvider)extractedHistoriesProviders[deviceInterface.getIdentifier()];
            }
            return prov;
        }

        /// <summary>
        /// Client-side wrapper around a server provider. It caches the histories and re-raises
        /// server change events.
        /// </summary>
        sealed class ExtractedHistoriesProvider: IExtractedHistoriesProvider {
            IExtractedHistoriesProvider serverProvider;
            ExtractedHistory[] extractedHistories;
            ExtractedHistoriesEventDispatcher extractedHistoriesChanged = new ExtractedHistoriesEventDispatcher();

            internal ExtractedHistoriesProvider(IExtractedHistoriesProvider serverProvider) {
                this.serverProvider = serverProvider;
            }

            /// <summary>
            /// The server handler is only added when histories are first fetched, so it is only
            /// removed if that happened.
            /// </summary>
            public void Dispose() {
                if(this.extractedHistories != null) {
                    this.serverProvider.ExtractedHistoriesChanged.Remove(new ExtractedHistoriesEventHandler(ServerHistoriesChanged));
                }
            }

            void ServerHistoriesChanged(object source, ExtractedHistoriesEventArgs e) {
                this.extractedHistories = e.GetExtractedHistories();
                extractedHistoriesChanged.Invoke(this, e);
            }

            #region IExtractedHistoriesProvider Members

            /// <summary>
            /// Subscribes before the first fetch, so later server changes replace the cached array.
            /// Later calls return the cached array without contacting the server.
            /// </summary>
            public GaltaVan.LabAssistant.Devices.ExtractedHistory[] GetExtractedHistories() {
                if(this.extractedHistories == null) {
                    // Have to do it this way to avoid deadlocks on multithreaded ASP.Net servers.
                    this.serverProvider.ExtractedHistoriesChanged.AddMainThread(new ExtractedHistoriesEventHandler(ServerHistoriesChanged));
                    GaltaVan.LabAssistant.Devices.ExtractedHistory[] serverHistories = this.serverProvider.GetExtractedHistories();

                    this.extractedHistories = new ExtractedHistory[serverHistories.Length];
                    for(int c = 0; c < serverHistories.Length; c++) {
                        GaltaVan.LabAssistant.Devices.ExtractedHistory serverHistory = serverHistories[c];
                        this.extractedHistories[c] = serverHistory;
                    }
                }
                return this.extractedHistories;
            }

            /// <summary>
            /// Ensures the histories are loaded. Returns null when no history has the key.
            /// </summary>
            public GaltaVan.LabAssistant.Devices.ExtractedHistory GetExtractedHistory(string key) {
                this.GetExtractedHistories();
                for(int c = 0; c < this.extractedHistories.Length; c++) {
                    if(this.extractedHistories[c].Key == key)
                        return this.extractedHistories[c];
                }
                return null;
            }

            public ExtractedHistoriesEventHandlerCollection ExtractedHistoriesChanged
            {
                get
                {
                    return extractedHistoriesChanged.Collection;
                }
            }

            #endregion

        }

        /// <summary>
        /// The predefined ExperimentInitialised event.
        /// </summary>
        public event EventHandler ExperimentInitialised;
        /// <summary>
        /// The predefined ExperimentStarted event.
        /// </summary>
        public event EventHandler ExperimentStarted;
        /// <summary>
        /// The predefined ExperimentEnded event.
        /// </summary>
        public event EventHandler ExperimentEnded;
        /// <summary>
        /// The predefined ExperimentStateChanged event.
        /// </summary>
        public event EventHandler ExperimentStateChanged;

        /// <summary>
        /// The predefined ExperimentTransferred event.
        /// </summary>
        public event EventHandler ExperimentTransferred;

        /// <summary>
        /// The ExeriementNameChanged event.
        /// </summary>
        public event EventHandler ExperimentNameChanged;

        /// <summary>
        /// The ExperimentStartChanged event.
        /// </summary>
        public event EventHandler ExperimentStartChanged;


        /// <summary>
        /// The DeviceInterfacesChanged event.
        /// </summary>
        public event EventHandler DeviceInterfacesChanged;


        /// <summary>
        /// The DeviceInterfaceGroupsChanged event.
        /// </summary>
        public event EventHandler DeviceInterfaceGroupsChanged;

        public event EventHandler ResultsDocumentCreated;


        /// <summary>
        /// Raises the predefined ExperimentInitialised event.
        /// </summary>
        protected virtual void OnExperimentInitialised(EventArgs e) {
            // ExperimentInitialised is raised at most once per cache. It can arrive both from the
            // experiment event and from a transfer.
            if (m_hasNotifiedInitialised) {
                // Already notified, do not notify twice!
                return;
            }
            m_hasNotifiedInitialised = true;
            if(ExperimentInitialised != null)
                ExperimentInitialised(this, e);
        }
        /// <summary>
        /// Raises the predefined ExperimentStarted event.
        /// </summary>
        protected virtual void OnExperimentStarted(EventArgs e) {
            if(ExperimentStarted != null)
                ExperimentStarted(this, e);
        }
        /// <summary>
        /// Raises the predefined ExperimentEnded event.
        /// </summary>
        protected virtual void OnExperimentEnded(EventArgs e) {
            if(ExperimentEnded != null)
                ExperimentEnded(this, e);
        }
        /// <summary>
        /// Raises the predefined ExperimentStateChanged event.
        /// </summary>
        protected virtual void OnExperimentStateChanged(EventArgs e) {
            if(ExperimentStateChanged != null)
                ExperimentStateChanged(this, e);
        }

        /// <summary>
        /// Raises the predefined ExperimentTransferred event.
        /// </summary>
        protected virtual void OnExperimentTransferred(EventArgs e) {
            if(ExperimentTransferred != null) {
                ExperimentTransferred(this, e);
            }
            // Raised after the transferred event when the new controller's experiment is already
            // initialised but this cache has not yet reported it.
            if (!m_hasNotifiedInitialised && this.experiment.IsExperimentInitialised) {
                // We get a new controller, which is initialised even if the original was not.
                // Therefore transfer initialised notification.
                OnExperimentInitialised(e);
            }
        }

        protected virtual void OnResultsDocumentCreated(EventArgs e) {
            if(ResultsDocumentCreated != null) {
                ResultsDocumentCreated(this, e);
            }
        }

        protected virtual void OnDeviceInterfaceGroupsChanged(EventArgs e) {
            if(DeviceInterfaceGroupsChanged != null)
                DeviceInterfaceGroupsChanged(this, e);
        }

        protected virtual void OnDeviceInterfacesChanged(EventArgs e) {
            UpdateAddedSelectors();
            if(DeviceInterfacesChanged != null)
                DeviceInterfacesChanged(this, e);
        }

        protected virtual void OnExperimentNameChanged(EventArgs e) {
            if(ExperimentNameChanged != null)
                ExperimentNameChanged(this, e);
        }

        /// <summary>
        /// Raises the ExperimentStartChanged event.
        /// </summary>
        protected virtual void OnExperimentStartChanged(EventArgs e) {
            if(ExperimentStartChanged != null)
                ExperimentStartChanged(this, e);
        }


        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Communication exceptions are swallowed, because after a transfer or disconnect the
        /// server side may be unreachable. All other exceptions propagate.
        /// </summary>
        protected virtual void Dispose(Boolean disposing) {
            try {
                m_sequencesCache.Dispose();
                CleanupAll();
            } catch (Exception ex) {
                if (!ExceptionManager.IsCommunicationException(ex))
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// Disposes under the cache lock, so it waits for a transfer update in progress. The
        /// disposed flag makes repeated calls do nothing.
        /// </summary>
        public void Dispose() {
            if(!this.disposed) {
                using(CacheLock l = this.EnterCacheTimeout()) {
                    this.Dispose(true);
                }
                GC.SuppressFinalize(this);
                this.disposed = true;
            }
        }

        /// <summary>
        /// The finalizer cleans up without taking the cache lock.
        /// </summary>
        ~ExperimentControllerClientCache() {
            Dispose(false);
        }

        bool disposed = false;





        #region Change Handling




        /// <summary>
        /// Builds the provider map for the new entries. Providers whose identifier is still present
        /// are reused, missing ones are created, and those left in the old map are disposed. For
        /// example, old {A, B} and new {B, C} keep B, create C and dispose A.
        /// </summary>
        void UpdateExtractedHistoriesProviders(Experiment.DeviceInterfaceEntry[] newDeviceInterfaces) {
            ListDictionary providers = new ListDictionary();
            for(int i = 0; i < newDeviceInterfaces.Length; i++) {
                DeviceInterface deviceInterface = newDeviceInterfaces[i].DeviceInterface;
                string key = deviceInterface.getIdentifier();
                ExtractedHistoriesProvider prov = (ExtractedHistoriesProvider)this.extractedHistoriesProviders[key];
                if(prov == null) {
                    prov = new	ExtractedHistoriesProvider(newDeviceInterfaces[i].Accessor);
                } else {
                    // The reused provider is removed from the old map so the disposal loop below
                    // skips it.
                    this.extractedHistoriesProviders.Remove(key);
                }
                providers[key] = prov;
            }
            foreach(ExtractedHistoriesProvider remainingProvider in this.extractedHistoriesProviders.Values) {
                remainingProvider.Dispose();
            }
            extractedHistoriesProviders = providers;
        }

        /// <summary>
        /// Providers are updated before the entries field is replaced. OnDeviceInterfacesChanged
        /// then rebuilds the selectors from the new entries.
        /// </summary>
        void experiment_DeviceInterfacesChanged(Object source, ExpDeviceInterfacesEventArgs e) {
			Experiment.DeviceInterfaceEntry[] devs = e.DeviceInterfaces;
            UpdateExtractedHistoriesProviders(devs);
            this.deviceInterfaceEntries = devs;

            OnDeviceInterfacesChanged(EventArgs.Empty);
		}

        void experiment_NameChanged(object source, ExperimentFileEventArgs e) {
            this.experimentName = e.File.Name;
            this.experimentFile = e.File;
            this.saveClientGuid = e.SaveClientGuid;
            this.saveClientName = e.SaveClientName;
            OnExperimentNameChanged(EventArgs.Empty);
        }

        void experiment_ExperimentStartChanged(object source, AbsTimeEventArgs e) {
            // Stored in the same double form as getExperimentStart.
            this.experimentStart = e.Time.ToDouble();
            OnExperimentStartChanged(EventArgs.Empty);
        }

        void controller_ExperimentInitialised(Object source, EventArgs e) {
            this.experimentState = ExperimentState.Initialised;
            this.OnExperimentInitialised(e);
            this.OnExperimentStateChanged(e);
        }

        /// <summary>
        /// The executor set is assigned directly here, while a transfer goes through
        /// PerformPendingUpdates.
        /// </summary>
        void controller_ExperimentStarted(Object source, EventArgs e) {
            this.experimentState = ExperimentState.Running;
            this.actualExperimentStart = this.experiment.getActualExperimentStart();
            m_sequencesCache.SequenceExecutorSet = this.controller.SequenceExecutorSet;
            this.OnExperimentStarted(EventArgs.Empty);
            this.OnExperimentStateChanged(e);
        }

        void controller_ExperimentEnded(object source, EventArgs e) {
            this.experimentState = ExperimentState.Ended;
            this.OnExperimentEnded(e);
            this.OnExperimentStateChanged(e);
            // The executor set is cleared only after the ended and state-changed handlers have
            // run.
            m_sequencesCache.SequenceExecutorSet = null;
        }

        void controller_ReductionStarted(object sender, EventArgs e) {
            this.experimentState = ExperimentState.Reducing;
            this.OnExperimentStateChanged(e);
        }

        /// <summary>
        /// The thread currently updating the cache.
        /// </summary>
        private Thread m_updateThread;

        /// <summary>
        /// Ensures exclusive access to the cache, while performing updates.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void controller_TransferStarted(object sender, EventArgs e) {
            // Opens an update window. It first waits for any running update to finish. It then
            // holds experiment events and marks the cache invalid. From then on readers on other
            // threads wait up to five seconds and then throw. The window is closed by
            // UpdateTransferred.
            lock (this.m_syncRoot) {
                this.WaitForValid();

                // Block event invoker in order to prevent any thread from reading the cache while updating.
                this.eventInvoker.Suspend();
                
                this.m_isValid = false;
            }
        }

        void controller_ExperimentTransferred(object sender, EventArgs e) {
            // The work item is queued while holding the lock, so it cannot start before this
            // handler returns.
            lock(this.m_syncRoot) {
                // Perform the major chunk of updates in the thread pool.
                // Rationale: Updating should be performed quickly in order to avoid blocking
                //  of other threads, which use the cache. But several updates should preferably
                //  be aggregated if several notifications arrive in quick succession.
                ThreadPoolEx.QueueUserWorkItem(new WaitCallback(UpdateTransferred));
            }
        }

        void controller_DeviceInterfaceGroupsChanged(object sender, EventArgs e) {
            this.deviceInterfaceGroups = this.controller.GetDeviceInterfaceGroups();
            this.OnDeviceInterfaceGroupsChanged(e);
        }

        /// <summary>
        /// Runs on a thread-pool thread after a transfer. It registers itself as the update thread
        /// so that its own property reads inside InitAll pass EnterCache. Other readers keep
        /// waiting or failing until the cache is made valid again.
        /// </summary>
        void UpdateTransferred(object state) {
            this.m_updateThread = Thread.CurrentThread;

            // Shows who must make the cache valid and resume the invoker. It stays true when there
            // is no remote controller or when InitAll throws, so the finally block does it here
            // and readers are not left blocked. It is set to false only once
            // TransferUpdateFinished has been queued on the main thread, which then resumes the
            // invoker.
            bool schedulerResumed = true;
            try {
                try {
                    ExperimentController newController = controller.RemoteController;
                    if(newController != null) {
                        // The old controller's handlers and history providers are removed before
                        // the controller field changes, because CleanupAll unsubscribes from the
                        // current controller and experiment fields.
                        this.CleanupAll();
                        this.controller = newController;

                        this.InitAll();
                        schedulerResumed = false;

                        // The controller is initialised in the thread pool by the RemoteController
                        // method. We must complete the update in the main thread for the remaining updates,
                        // which include setting the run sequence set.
                        DelegateDispatcher.MainThreadInvoker.BeginInvoke(new MethodInvoker(TransferUpdateFinished), null);
                        // Valid here, not in TransferUpdateFinished: the main thread may be waiting in EnterCache.
                        this.MakeValid();
                    }
                } catch (Exception exp) {
                    if(ExceptionManager.IsFatalException(exp))
                        throw;
                    // Non-fatal failures are only logged, and the finally block still restores
                    // validity. The cache then keeps the pre-transfer controller.
                    LabAssistantCore.StandardLogger.Error("Failed to initialize transferred controller.", exp);
                }
            } finally {
                if (schedulerResumed) {
                    this.MakeValid();
                    this.eventInvoker.Resume();
                }                
            }
        }

        /// <summary>
        /// The invoker is resumed before the transferred event is raised, so queued experiment
        /// notifications are delivered first.
        /// </summary>
        void TransferUpdateFinished() {
            PerformPendingUpdates();
            this.eventInvoker.Resume();
            OnExperimentTransferred(EventArgs.Empty);
        }

        void controller_ResultsDocumentCreated(object sender, ResultsDocumentCreatedEventArgs e) {
            Console.WriteLine(DateTime.Now.ToShortTimeString() + ": controller_ResultsDocumentCreated");
            resultsDocumentCreated = true;
            OnResultsDocumentCreated(EventArgs.Empty);
        }


        #endregion

        #region Default Query-Event Implementations

        /// <summary>
        /// Queries the user when trying to end the experiment.
        /// </summary>
        /// <param name="owner">The owner form when querying.</param>
        /// <returns>The response when the experiment should be ended.</returns>
        /// <remarks>
        /// <para>This function should always be run in the main thread, since it displays a message
        /// window. Thus, it may be necessary to call this function with the help of the 
        /// BeginInvoke method of the Control class.</para>
        /// </remarks>
        public virtual EndExperimentResponse QueryEndExperiment(Form owner) {
            // Any answer other than Yes cancels. Yes with the discard box checked discards,
            // otherwise the experiment ends.
            using(EndExperimentForm qEnd = new EndExperimentForm()) {
                if(qEnd.ShowDialog(owner) != DialogResult.Yes)
                    return EndExperimentResponse.Cancel;
                if(qEnd.discardCheckBox.Checked == true)
                    return EndExperimentResponse.Discard;
                else
                    return EndExperimentResponse.End;
            }
        }



        #endregion

        #region CacheLock
        /// <summary>
        /// Releases the monitor entered by EnterCache or BeginRetrieveProperties. Dispose clears
        /// the owner, so calling Dispose twice on the same copy exits only once.
        /// </summary>
        protected struct CacheLock: IDisposable {

            // Struct data.
            private ExperimentControllerClientCache m_owner;

            internal CacheLock (ExperimentControllerClientCache owner)
            {
                m_owner = owner;
            }

            /// <summary>
            ///Releases the lock on the controlled cache.
            /// </summary>
            public void Dispose () {
                if (m_owner != null) {
                    Monitor.Exit(m_owner.m_syncRoot);
                    m_owner = null;
                }
            }
        }
        #endregion CacheLock
    }
}
