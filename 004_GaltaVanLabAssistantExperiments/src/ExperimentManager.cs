/*
 * Keeps the one registry per process of experiments that are running locally. It raises added and
 * removed events through dispatchers, and holds remoting leases alive for registered experiments
 * and their controllers. It also holds experiments that were interrupted and now await resume, and
 * a timer that resumes them automatically once their time runs out. TransferExperiment moves an
 * experiment to another server. LocateDestServer picks the destination from its devices' servers.
 * The experiment's state is then written into the destination's ExperimentTransferInterface
 * stream, and EndTransfer is called. The source then waits for the finished or failed event, which
 * the destination raises after rebuilding the controller, recreating devices and resuming on a
 * pool thread.
 */
#region Using Directives
using System;
using System.Collections;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Experiments.Controllers;

using System.IO;
#endregion

namespace GaltaVan.LabAssistant.Experiments {
	/// <summary>
	/// Manages the experiments created by the running program. There should be
	/// only one instance of ExperimentManager per application.
	/// </summary>
	/// <remarks>All methods are thread safe.</remarks>
	public sealed class ExperimentManager : MarshalByRefObject
    {
        /// <summary>
        /// Lookup key used by GetExperimentManager on remote service providers, and the prefix of
        /// the URI this instance is published under.
        /// </summary>
        public const string ServiceName = "ExperimentManager";

        private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ExperimentManager));

        /// <summary>
        /// The services wanted from the server.
        /// </summary>
        public static readonly string[] WantedServices = new string[] { "DeviceManager", "ExperimentManager", "BinarySocketsProvider" };

        /// <summary>
        /// Time limit handed to RecreateDeviceInterfaces when a transferred experiment is resumed
        /// on the destination.
        /// </summary>
        internal static readonly TimeSpan RecreationTimeOut = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Longest time TransferExperiment waits for the destination to report finished or failed
        /// before treating the transfer as failed.
        /// </summary>
        internal static readonly TimeSpan MaximumTransferTime = TimeSpan.FromMinutes(3);

        /// <summary>
        /// The static initializer creates the single instance, and its constructor publishes it for
        /// remoting at the same moment.
        /// </summary>
        private static ExperimentManager local = new ExperimentManager();

        private static readonly string ExperimentRightsCategory = LabAssistantResources.GetDefaultString("experimentRights");

        /// <summary>
        /// Replaced with the results of ArrayUtilities calls under lock(this); it is never edited
        /// in place by the code here.
        /// </summary>
        private Experiment[] experiments = new Experiment[0];
        /// <summary>
        /// One sponsor shared by every experiment and controller lease registered below;
        /// RemoveExperiment unregisters it.
        /// </summary>
        private ExperimentSponsor expSponsor = new ExperimentSponsor();

        /// <summary>
        /// Identifies this manager in PendingResumeExperimentsEventArgs; a new Guid is created each
        /// time the process starts.
        /// </summary>
        private Guid id = Guid.NewGuid();

        // Resumable experiments
        private PendingResumeExperiment[] pendingResumeExperiments = new PendingResumeExperiment[0];

        /// <summary>
        /// Null while nothing awaits resume; created by InternalLoadInterruptedExperiments and
        /// disposed once the pending list becomes empty.
        /// </summary>
        private TimerEx resumeTimer;

        // Events

        private PendingResumeExperimentsEventDispatcher resumeExperimentsChanged = new PendingResumeExperimentsEventDispatcher();

        private ExperimentEventDispatcher experimentAdded = new ExperimentEventDispatcher();
        private ExperimentEventDispatcher experimentRemoved = new ExperimentEventDispatcher();

        private ExperimentTransferEventDispatcher transferStarted = new ExperimentTransferEventDispatcher();
        private ExperimentTransferEventDispatcher transferFinished = new ExperimentTransferEventDispatcher();
        private ExperimentTransferEventDispatcher transferFailed = new ExperimentTransferEventDispatcher();

        /// <summary>
        /// The writer in TransferExperiment and the reader in EndTransfer must use this same header
        /// text, or reading the state fails.
        /// </summary>
        internal const string ExperimentStateHeader = "Lab Assistant Experiment State";
        /// <summary>
        /// 64 KiB (65536 bytes), used both as the write buffer size and as the initial capacity of
        /// the destination's state stream.
        /// </summary>
        internal const int TransferBufferSize = 1024 * 64;

        /// <summary>
        /// Private so the only instance is the static one; publishing it lets remote clients
        /// obtain this object (through their server's service provider). Each process publishes
        /// its own under a name of its own: Mono takes another process's manager, published under
        /// the same name, for the local one (a client's transfer to its server stayed in the client).
        /// </summary>
        private ExperimentManager() {
            // The object URI looks like "ExperimentManager/" followed by the 32 hex digits of a
            // new Guid (format "N" leaves out hyphens).
            RemotingServices.Marshal(this, ServiceName + "/" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Overriden to make it possible to have a infinite lease.
        /// </summary>
        public override object InitializeLifetimeService() {
            // Returning null gives an infinite lease, so the published singleton is never
            // collected by the remoting lifetime service.
            return null;
        }

        public void InitSecurity() {
        }

        /// <summary>
        /// Set before loading starts, so a second call throws even when the first load threw.
        /// </summary>
        private static bool interruptedExperimentsLoaded = false;

        /// <summary>
        /// Replaces the pending list wholesale with one entry per restarter, each given a server
        /// sponsor that RemovePendingResumeExperiment later removes. The timer exists only when
        /// there is something to resume: first check after 30000 ms, then every 1000 ms.
        /// </summary>
        private void InternalLoadInterruptedExperiments() {            
            InterruptedExperiment[] experimentRestarters = ExperimentControllerFactory.LoadExperimentRestarters();
            pendingResumeExperiments = new PendingResumeExperiment[experimentRestarters.Length];
            for (int i = 0; i < experimentRestarters.Length; i++) {
                InterruptedExperiment prExperiment = experimentRestarters[i];
                this.pendingResumeExperiments[i] = new PendingResumeExperiment(prExperiment.Controller.Experiment, prExperiment.RestartFileName);
                ServerSponsoredMbrObject.AddSponsorTo(this.pendingResumeExperiments[i]);
            }

            if (experimentRestarters.Length > 0)
                resumeTimer = new TimerEx(new TimerCallback(ResumeTimerCallback), null, 30000, 1000); // Check every second.
        }

        /// <summary>
        /// May be called at most once per process; the second call throws
        /// InvalidOperationException.
        /// </summary>
        public static void LoadInterruptedExperiments() {
            if (interruptedExperimentsLoaded)
                throw new InvalidOperationException("Interrupted experiments have already been loaded.");
            interruptedExperimentsLoaded = true;
            Local.InternalLoadInterruptedExperiments();
        }

        /// <summary>
        /// Gets the local instance of the ExperimentManager.
        /// </summary>
        public static ExperimentManager Local {
            get {
                return local;
            }
        }

        /// <summary>
        /// The local connection info short-circuits to Local. Any other server is asked through its
        /// ServiceProvider for the service registered as ServiceName, and the result is cast to a
        /// manager.
        /// </summary>
        public static ExperimentManager GetExperimentManager(ServerConnectionInfo serverConnectionInfo)
        {
            if (serverConnectionInfo == null)
                throw new ArgumentNullException("serverConnectionInfo");

            if (serverConnectionInfo.Equals(ServerConnectionInfo.Local))
                return Local;
            else {
                ServiceProvider serviceProvider = ServiceProvider.GetServiceProvider(serverConnectionInfo);
                ExperimentManager em = (ExperimentManager)serviceProvider.GetService(ServiceName);
                return em;
            }
        }

        public Guid Id {
            get {
                return id;
            }
        }


        /// <summary>
        /// Gets all conducting experiments. This method is thread safe.
        /// </summary>
        public Experiment[] GetExperiments() {
            // Returns a new array holding only experiments whose CanView() is true, so callers
            // never hold the internal array.
            ArrayList allowedExps;
            Experiment[] retVal;

            lock (this) {
                allowedExps = new ArrayList();
                foreach (Experiment experiment in experiments)
                    if (experiment.CanView())
                        allowedExps.Add(experiment);

                retVal = (Experiment[])allowedExps.ToArray(typeof(Experiment));
            }

            return retVal;
        }

        /// <summary>
        /// Gets all Experiments that are resumable.
        /// </summary>
        public PendingResumeExperiment[] GetPendingResumeExperiments() {
            // Array.Clone is shallow: the array is copied, but its entries are the same
            // PendingResumeExperiment objects.
            lock (this)
                return (PendingResumeExperiment[])this.pendingResumeExperiments.Clone();
        }

        /// <summary>
        /// Adds a new experiment to the list of experiment. This method is thread safe.
        /// </summary>
        public void AddExperiment(Experiment experiment) {
            // Only local experiments can be registered; a transparent proxy to one living in
            // another process is rejected.
            if (RemotingServices.IsTransparentProxy(experiment))
                throw new ArgumentException("Cannot add a remote experiment to ExperimentManager", "experiment");

            bool notify = false;
            lock (this) {
                // Adding an experiment that is already present does nothing and raises no event.
                notify = !ArrayUtilities.Contains(experiments, experiment, true);
                if (notify) {
                    this.experiments = ArrayUtilities.Add(experiments, experiment);
                    // Raised inside the lock so added and removed events come out in the same
                    // order as the list changes.
                    this.experimentAdded.Invoke (this, new ExperimentEventArgs(experiment, experiment.ExperimentId));
                }
            }

            if (notify) {
                // Called outside the lock, so controller work cannot block other callers of this
                // manager.
                experiment.getController().OnExperimentAdded();
            }
        }

        /// <summary>
        /// Removes a experiment from the list of experiment. This method is thread safe.
        /// </summary>
        public void RemoveExperiment(Experiment experiment) {
            // Removing an experiment that is not present is a no-op. On removal, the shared
            // sponsor is unregistered from both the experiment's and its controller's leases, so
            // they no longer get renewed on its behalf.
            bool notify = false;
            lock (this) {
                notify = ArrayUtilities.Contains(experiments, experiment, true);
                if (notify) {
                    this.experiments = ArrayUtilities.Remove(experiments, experiment);
                    this.experimentRemoved.Invoke (this, new ExperimentEventArgs(experiment, experiment.ExperimentId));

                    // This experiment does not need to be sponsored anymore.
                    ILease lease = (ILease)experiment.GetLifetimeService();
                    if (lease != null)
                        lease.Unregister(expSponsor);

                    lease = (ILease)experiment.getController().GetLifetimeService();
                    if (lease != null)
                        lease.Unregister(expSponsor);
                }
            }

            if (notify) {
                experiment.getController().OnExperimentRemoved();
            }
        }

        private void ExperimentTransferred(Experiment experiment, Experiment newExperiment, ExperimentManager destManager) {
        }

        /// <summary>
        /// Also reached from ResumeTimerCallback while that method already holds lock(this);
        /// Monitor locks are re-entrant, so this does not deadlock.
        /// </summary>
        internal void RemovePendingResumeExperiment(PendingResumeExperiment prExperiment) {
            lock (this) {
                int index = ArrayUtilities.IndexOf(pendingResumeExperiments, prExperiment, true);
                if (index >= 0) {
                    this.pendingResumeExperiments = ArrayUtilities.RemoveAt(this.pendingResumeExperiments, index);
                    ServerSponsoredMbrObject.RemoveSponsorFrom(prExperiment);
                    // The event carries the new array after the removal.
                    resumeExperimentsChanged.Invoke (this, new PendingResumeExperimentsEventArgs(id, pendingResumeExperiments));
                }

                // Stop the resume timer if the list is empty.
                if (pendingResumeExperiments.Length == 0 && resumeTimer != null) {
                    resumeTimer.Dispose();
                    resumeTimer = null;
                }
            }
        }

        /// <summary>
        /// Walks the list from the end because RemovePendingResumeExperiment shrinks it. With three
        /// entries where index 2 has expired, removing it leaves indices 1 and 0, the ones still to
        /// visit, unchanged.
        /// </summary>
        private void ResumeTimerCallback(object state) {
            ArrayList expToAutoResume = new ArrayList();
            lock (this) {
                int i = this.pendingResumeExperiments.Length;
                while (--i >= 0) {
                    DoubleEx timeLeft = this.pendingResumeExperiments[i].GetAutoResumeTimeLeft();
                    // An invalid time left means no automatic resume for that entry; only a valid
                    // value at or below zero triggers it.
                    if (timeLeft.Valid && timeLeft.Value <= 0) {
                        expToAutoResume.Add(this.pendingResumeExperiments[i]);
                        RemovePendingResumeExperiment(this.pendingResumeExperiments[i]);
                    }
                }
            }

            // Make the experiments resume outside the lock.
            foreach (PendingResumeExperiment experiment in expToAutoResume) {
                try {
                    // Each failure is swallowed on its own, so one bad resume neither skips the
                    // others nor throws on the timer thread.
                    experiment.ResumeDefault();
                }
                catch (Exception) {
                    // The exception is not passed on, because
                    // this is an error while auto-resuming.
                }
            }
        }

        /// <summary>
        /// Only experiments already registered here can be sponsored; any other throws
        /// ArgumentException.
        /// </summary>
        internal void SponsorExperiment(Experiment experiment, ILease lease) {
            lock (this) {
                if (ArrayUtilities.Contains(experiments, experiment))
                    lease.Register(expSponsor);
                else
                    throw new ArgumentException("Cannot sponsor a device that is not added to the DeviceManager");
            }
        }

        /// <summary>
        /// Unlike SponsorExperiment, a controller whose experiment is not registered is silently
        /// not sponsored.
        /// </summary>
        internal void SponsorExperimentController(ExperimentController experimentController, ILease lease) {
            lock (this) {
                if (ArrayUtilities.Contains(experiments, experimentController.Experiment))
                    lease.Register(expSponsor);
            }
        }

        /// <summary>
        /// Gets the transfer interface that is going to be used for the ongoing transfer.
        /// </summary>
        public ExperimentTransferInterface GetTransferInterface() {
            // Each call makes a new interface, so each transfer has its own state stream and
            // events.
            ExperimentTransferInterface transferInterface = new ExperimentTransferInterface();
            return transferInterface;
        }

        /// <summary>
        /// Transfers this experiment to another server, if found.
        /// If no server is found that can take over the experiment, or the
        /// transfer fails, this method returns null.
        /// </summary>
        /// <param name="experiment">The experiment to transfer.</param>
        /// <returns>The transfered experiment.</returns>
        internal Experiment TransferExperiment(Experiment experiment) {
            // Holds lock(this) for the whole transfer, including the wait of up to
            // MaximumTransferTime. Returns null when no destination is chosen, when the wait times
            // out, when the destination reports failure, or when an exception is thrown.
            dbgLogger.Info("TransferExperiment begin");
            lock (this) {
                ServerConnection destServer = LocateDestServer(experiment);
                if (destServer == null) {
                    dbgLogger.Info("No destination server found!");
                    // Transfer failed...
                    return null;
                }

                ExperimentTransferEventArgs transferArgs = new ExperimentTransferEventArgs(experiment, destServer);
                transferStarted.Invoke (this, transferArgs);
                try {
                    dbgLogger.Info("Getting destination ExperimentManager");
                    ExperimentManager destManager  = GetExperimentManager(destServer.ConnectionInfo);

                    dbgLogger.Info("Getting ExperimentTransferInterface");
                    ExperimentTransferInterface transferInterface = destManager.GetTransferInterface();
                    // The waiter subscribes before any state is written, so a finished or failed
                    // event raised on the destination's pool thread after EndTransfer cannot be
                    // missed.
                    using (TransferWaiter waiter = new TransferWaiter(transferInterface) ) {
                        dbgLogger.Info("Creating experiment state data for transfer");
                        DataSet expStateData = experiment.CreateExperimentData(true);

                        dbgLogger.Info("Writing experiment state data");
                        // Disposing the BufferedStream flushes the last buffered bytes into the
                        // remote state stream before EndTransfer reads it.
                        using (Stream s = new BufferedStream(transferInterface.ExperimentStateStream, TransferBufferSize)) {
                            HeadedValue.WriteHeadedValue(s, new HeadedValue(expStateData), null, ExperimentStateHeader, false, null, true);
                        }

                        dbgLogger.Info("Calling EndTransfer");
                        transferInterface.EndTransfer(experiment.GetExperimentTransferData());

                        dbgLogger.Info("Waiting for transfer to finish");
                        // WaitOne returns false on timeout; Finished separates a success from a
                        // reported failure, since both set the same event.
                        bool waitResult = waiter.FinishedOrFailedEvent.WaitOne(MaximumTransferTime, false);
                        if (waitResult && waiter.Finished) {
                            dbgLogger.Info("Experiment transferred successfully");

                            // Marked as transferred before RemoveExperiment, which calls the
                            // controller's OnExperimentRemoved outside its lock.
                            experiment.getController().SetIsTransferred(true);

                            // Remove experiment from our list of experiments, without killing it
                            RemoveExperiment(experiment);

                            transferFinished.Invoke (this, transferArgs);

                            return waiter.TransferredExperiment;
                        }
                        else {
                            dbgLogger.Error("Failed to transfer experiment");
                            transferFailed.Invoke (this, transferArgs);
                            return null;
                        }
                    }
                }
                catch (Exception ex) {
                    // Communication failures and access denials are only logged and reported as
                    // failed; any other exception is also passed to ExceptionManager.
                    if (!ExceptionManager.IsCommunicationException(ex) &&
                        !(ex is System.UnauthorizedAccessException))
                            ExceptionManager.UnexpectedException(ex, true);

                    dbgLogger.Error("Failed to transfer experiment (exception caught)", ex);
                    transferFailed.Invoke (this, transferArgs);
                    return null;
                }
            }
        }

        /// <summary>
        /// Connects once to each distinct server hosting any device of the experiment; a failed
        /// connection is logged and skipped. A default destination is preset only when exactly one
        /// server was reached. With devices on A, A and B, two servers are found and the default is
        /// null. With no TransferDestinationSelect handler to set DestServer, the result is then
        /// null.
        /// </summary>
        private ServerConnection LocateDestServer(Experiment experiment) {
            ArrayList connectedServers = new ArrayList();
            ArrayList serverInfos = new ArrayList();

            Experiment.DeviceInterfaceEntry[] deviceEntries = experiment.GetDeviceInterfaceEntries();
            dbgLogger.Info("Locating device servers");
            for (int i = 0; i < deviceEntries.Length; i++) {
                dbgLogger.Info(String.Format("Getting devices for entry '{0}'", deviceEntries[i].Name));
                Device[] devices = deviceEntries[i].DeviceInterface.getDevices();
                dbgLogger.Info(String.Format("{0} devices retrieved", devices.Length));
                for (int j = 0; j < devices.Length; j++) {
                    dbgLogger.Info(String.Format("Retrieving device server", devices.Length));

                    ServerConnectionInfo connInfo = devices[j].Server;

                    dbgLogger.Info(String.Format("Device server retrieved: {0}", connInfo != null ? connInfo.DisplayName : "(null)"));

                    if (!serverInfos.Contains(connInfo)) {
                        dbgLogger.Info(String.Format("Connecting to server: {0}", connInfo != null ? connInfo.DisplayName : "(null)"));
                        try {
                            ServerConnection serverConnection = ServerConnector.Connect(connInfo, WantedServices);
                            dbgLogger.Info(String.Format("Connected to server"));

                            // Checked again with the connection's own ConnectionInfo, which can
                            // differ from the device's, so one server is never listed twice.
                            if (!serverInfos.Contains(serverConnection.ConnectionInfo)) {
                                dbgLogger.Info("Adding potential destination server.");
                                connectedServers.Add(serverConnection);
                                serverInfos.Add(serverConnection.ConnectionInfo);
                            }
                        }
                        catch (Exception ex) {
                            dbgLogger.Error("Failed to connect to server.", ex);
                        }
                    }
                }
            }

            ServerConnection[] allServers = (ServerConnection[])connectedServers.ToArray(typeof(ServerConnection));
            ExperimentTransferDestinationEventArgs e = new ExperimentTransferDestinationEventArgs(experiment, allServers, allServers.Length == 1 ? allServers[0] : null);
            if (destinationEvent!=null)
                destinationEvent (this, e);

            ServerConnection destServer = e.DestServer;
            return destServer;
        }

        private ExperimentTransferDestinationEventHandler destinationEvent;

        public PendingResumeExperimentsEventHandlerCollection ResumeExperimentsChanged {
            get {
                return this.resumeExperimentsChanged.Collection;
            }
        }

        public ExperimentEventHandlerCollection ExperimentAdded {
            get {
                return this.experimentAdded.Collection;
            }
        }

        public ExperimentEventHandlerCollection ExperimentRemoved {
            get {
                return this.experimentRemoved.Collection;
            }
        }

        public event ExperimentTransferDestinationEventHandler TransferDestinationSelect
        {
            // Lock-free subscribe: retries the combine whenever another thread changed
            // destinationEvent between the read and the CompareExchange.
            add
            {
                ExperimentTransferDestinationEventHandler original;
                ExperimentTransferDestinationEventHandler val;
                ExperimentTransferDestinationEventHandler value2 = this.destinationEvent;
                do
                {
                    original = value2;
                    val = (ExperimentTransferDestinationEventHandler) Delegate.Combine(original, value);
                    value2 = Interlocked.CompareExchange<ExperimentTransferDestinationEventHandler>(ref this.destinationEvent, val, original);
                }
                while (value2 != original);
            }

            // Same retry loop as add, using Delegate.Remove.
            remove
            {
                ExperimentTransferDestinationEventHandler original;
                ExperimentTransferDestinationEventHandler val;
                ExperimentTransferDestinationEventHandler value2 = this.destinationEvent;
                do
                {
                    original = value2;
                    val = (ExperimentTransferDestinationEventHandler) Delegate.Remove(original, value);
                    value2 = Interlocked.CompareExchange<ExperimentTransferDestinationEventHandler>(ref this.destinationEvent, val, original);
                }
                while (value2 != original);
            }
        }

        private ExperimentTransferEventHandlerCollection TransferStarted {
            get {
                return this.transferStarted.Collection;
            }
        }

        private ExperimentTransferEventHandlerCollection TransferFinished {
            get {
                return this.transferFinished.Collection;
            }
        }

        private ExperimentTransferEventHandlerCollection TransferFailed {
            get {
                return this.transferFailed.Collection;
            }
        }

        #region Nested types

        /// <summary>
        /// Turns the destination's finished and failed events into one ManualResetEvent plus flags
        /// that TransferExperiment checks after waiting. While alive it keeps the transfer
        /// interface sponsored.
        /// </summary>
        private class TransferWaiter : IDisposable {

            private ManualResetEvent finishedOrFailedEvent = new ManualResetEvent(false);

            private bool failed = false;
            private bool finished = false;

            private Experiment transferredExperiment;

            private ExperimentTransferInterface transferInterface;

            internal TransferWaiter(ExperimentTransferInterface transferInterface) {
                dbgLogger.Info("Initializing TransferWaiter");
                this.transferInterface = transferInterface;
                StaticClientSponsor.Register(transferInterface);
                transferInterface.TransferFinished.Add(new ExperimentEventHandler(transferInterface_TransferFinished));
                transferInterface.TransferFailed.Add(new EventHandler(transferInterface_TransferFailed));
                dbgLogger.Info("TransferWaiter initialized");
            }

            internal bool Failed {
                get { return failed; }
            }

            internal bool Finished {
                get { return finished; }
            }

            internal Experiment TransferredExperiment {
                get { return transferredExperiment; }
            }

            internal ManualResetEvent FinishedOrFailedEvent {
                get { return finishedOrFailedEvent; }
            }

            private void transferInterface_TransferFinished(object source, ExperimentEventArgs e) {
                this.transferredExperiment = e.Experiment;
                // The flag and the experiment are set before Set(), so they are already visible
                // once WaitOne returns.
                this.finished = true;
                this.finishedOrFailedEvent.Set();
            }

            private void transferInterface_TransferFailed(object source, EventArgs e) {
                this.failed = true;
                this.finishedOrFailedEvent.Set();
            }

            #region IDisposable Members

            /// <summary>
            /// Unsubscribes, ends the client sponsorship and closes the wait handle;
            /// TransferExperiment's using block runs this on every path out of the transfer.
            /// </summary>
            public void Dispose() {
                transferInterface.TransferFinished.Remove(new ExperimentEventHandler(transferInterface_TransferFinished));
                transferInterface.TransferFailed.Remove(new EventHandler(transferInterface_TransferFailed));
                StaticClientSponsor.Unregister(transferInterface);
                finishedOrFailedEvent.Close();
            }

            #endregion
        }

        /// <summary>
        /// Renews each registered lease by RenewOnCallTime for as long as it stays registered.
        /// </summary>
        private class ExperimentSponsor : ISponsor {
            #region ISponsor Members

            public TimeSpan Renewal(ILease lease) {
                return LifetimeServices.RenewOnCallTime;
            }
            #endregion
        }
        #endregion
    }

    /// <summary>
    /// Lives on the destination server and receives one transfer. The source writes serialized
    /// state into ExperimentStateStream and then calls EndTransfer. The outcome comes back through
    /// TransferFinished or TransferFailed.
    /// </summary>
    public class ExperimentTransferInterface : MarshalByRefObject {
        private MemoryStream stateStream = new MemoryStream(ExperimentManager.TransferBufferSize);

        private ExperimentEventDispatcher transferFinished = new ExperimentEventDispatcher();
        private EventDispatcher transferFailed = new EventDispatcher();

        private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ExperimentTransferInterface));

        public ExperimentTransferInterface() {
            dbgLogger.Info("ExperimentTransferInterface created");
        }

        public ExperimentEventHandlerCollection TransferFinished {
            get {
                return this.transferFinished.Collection;
            }
        }

        public EventHandlerCollection TransferFailed {
            get {
                return this.transferFailed.Collection;
            }
        }

        public Stream ExperimentStateStream {
            get {
                return this.stateStream;
            }
        }

        /// <summary>
        /// Rebuilds a controller from the written state and queues the resume on a pool thread, so
        /// the source's remote call returns before devices are recreated. A failure at this stage
        /// raises TransferFailed at once.
        /// </summary>
        public void EndTransfer(Experiment.TransferData transferData) {
            dbgLogger.Info("EndTransfer begin, closing stateStream");
            stateStream.Close();
            // ToArray still works on a closed MemoryStream; the copy gives a fresh readable stream
            // at position 0 holding exactly the written bytes.
            stateStream = new MemoryStream(stateStream.ToArray());

            try {

                dbgLogger.Info("Reading experiment state data");
                DataSet expStateData = HeadedValue.ReadHeadedValueFromStream(stateStream, ExperimentManager.ExperimentStateHeader, DataSetStreamType.Binary).HeadedValue.Value;

                dbgLogger.Info("Experiment state data read, creating controller");
                ExperimentController controller = ExperimentControllerFactory.CreateResumedController(expStateData, transferData);

                dbgLogger.Info("Controller created, queueing ResumeExperiment");
                ThreadPoolEx.QueueUserWorkItem(new WaitCallback(ResumeExperiment), new ResumeData(transferData, controller));
            }
            catch (Exception ex) {
                dbgLogger.Error("EndTransfer failed", ex);
                transferFailed.Invoke(this, EventArgs.Empty);
            }
        }

        private class ResumeData
        {
            internal readonly Experiment.TransferData TransferData;
            internal readonly ExperimentController Controller;

            internal ResumeData(Experiment.TransferData transferData, ExperimentController controller) {
                TransferData = transferData;
                Controller = controller;
            }
        }


        /// <summary>
        /// Runs inside the experiment's session. Devices must be recreated within RecreationTimeOut
        /// before Resume is called. The event outcome is finished, carrying the resumed experiment,
        /// only on success; a failed recreation or any exception raises TransferFailed.
        /// </summary>
        private void ResumeExperiment(object state) {
            try
            {
                dbgLogger.Info("ResumeExperiment begin");
                using (ThreadTracker.BeginJob("Resume experiment"))
                {
                    ResumeData resumeData = ((ResumeData)state);
                    Experiment.TransferData transferData = resumeData.TransferData;
                    ExperimentController controller = resumeData.Controller;


                    dbgLogger.Info(String.Format("Entering experiment session: '{0}'", controller.Experiment.SessionId));
                    using (SessionTracker.BeginSession(controller.Experiment.SessionId, SecurityContextIds.Experiment))
                    {
                        dbgLogger.Info(String.Format("Start device recreation", controller.Experiment.SessionId));
                        if (controller.Experiment.RecreateDeviceInterfaces(ExperimentManager.RecreationTimeOut, transferData.IdInitedDeviceInterfaces))
                        {
                            dbgLogger.Info(String.Format("Devices recreated, let's resume", controller.Experiment.SessionId));
                            controller.Resume(null, null);

                            dbgLogger.Info(String.Format("Experiment resumed", controller.Experiment.SessionId));
                            transferFinished.Invoke(this, new ExperimentEventArgs(controller.Experiment, controller.Experiment.ExperimentId));
                        }
                        else
                        {
                            dbgLogger.Info("Failed to recreate devices");
                            transferFailed.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                dbgLogger.Error("ResumeExperiment failed", ex);
                transferFailed.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
