using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Diagnostics;

using StringHistory = GaltaVan.LabAssistant.Util.IStringHistory;
using DataSet = GaltaVan.DataSets.DataSet;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Diagnostics;
using GaltaVan.Documents;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.RunSequences;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.HugeHistory;
using GaltaVan.Util;

using RunSequenceManager = GaltaVan.LabAssistant.Devices.RunSequences.RunSequenceManager;

namespace GaltaVan.LabAssistant.Experiments
{
    /// <summary>
    /// Derives from MarshalByRefObject so remote callers work through a proxy;
    /// InitializeLifetimeService hands a new lease to the local experiment manager as sponsor.
    /// </summary>
    public sealed class Experiment : MarshalByRefObject
    {
        /// <summary>
        /// Empty private type whose only instance is the monitor behind SyncRoot; a dedicated
        /// object means outside code can lock it only through SyncRoot.
        /// </summary>
        private class ExperimentSyncRoot {}
		
		private ExperimentSyncRoot syncRoot = new ExperimentSyncRoot();

		internal const int EXPINFO_GENERAL = 0;
		internal const int EXPINFO_ADMINISTRATIVE = 1;

		private GaltaVan.DataSets.ValueServer valueServer;
		private HeadedValue headedResults;
		private ExperimentInfo expInfo;
		/// <summary>
		/// Write lock on the results data set, taken in InitNew and by the outermost
		/// BeginExperimentUpdate, and released when EndExperimentUpdate brings the update count
		/// back to zero.
		/// </summary>
		private AcquiredLock acquiredResultsLock;
		private DataSet dataSeries;
		private DataSet autoSaveData;
		private string currentAutoSaveName;
		private Thread autoSaveThread;
		private int autoSaveInterval;
		/// <summary>
		/// Device locks handed over in TransferData, keyed by device interface identifier;
		/// AddDeviceInterface takes a matching lock out of this table instead of locking the device
		/// again.
		/// </summary>
		private Hashtable remoteDeviceLocks;
		private ExperimentController controller;
		/// <summary>
		/// Start and save times read from resume data; null for a new experiment or one saved
		/// before it started, in which case starting uses the current time.
		/// </summary>
		private ResumeTimes resumeTimes;
		private ExperimentState experimentState;
		private bool deviceInterfacesRecreated;
		private bool discarded;
		private bool resultsCreated;
		private bool isDisposed;
		private bool areHugeHistoriesBroken;
		private double experimentStartTime;
		private double actualExperimentStartTime;
		private double experimentEndTime;
		private string _operator;
		/// <summary>
		/// Nesting depth of BeginExperimentUpdate; while above zero, sample, device-interface and
		/// added-value changes only set flags or queue accessors, and EndExperimentUpdate does the
		/// work once.
		/// </summary>
		private int experimentUpdateCount;
		private bool samplesChanged;
		private bool deviceInterfacesChanged;
		/// <summary>
		/// Path of the sectored file that holds huge histories; once set it cannot be changed to a
		/// different path through SectoredFilename.
		/// </summary>
		private string sectoredFilename;
		private double hugeReductionProgress;
		/// <summary>
		/// Persistent login session bound to the experiment; its id is the session entered by
		/// BeginView, BeginChange and the background threads.
		/// </summary>
		private LoginSession session;
		private UserId experimentOwner;
		/// <summary>
		/// User ids, as strings, of non-owners who changed the experiment; the same vector object
		/// sits in experimentInfo under administrative.changeUsers, and it is null when security
		/// was off at creation.
		/// </summary>
		private StringVectorValue changeUsers;
		private IDetailedLogger standardLogger;
		private IDetailedLogger securityLogger;
		private RunSequenceSet m_runSequenceSet;
		private ContextSwitcher viewContextSwitcher;
		private ContextSwitcher changeContextSwitcher;

		private EventDispatcher experimentInitialized = new EventDispatcher();
		private EventDispatcher experimentStarted = new EventDispatcher();
		private EventDispatcher experimentEnded = new EventDispatcher();
		private EventDispatcher reductionStarted = new EventDispatcher();
		private StringValue operatorValue = new StringValue();
		private List<DeviceInterfaceEntry> devInterfaceEntries = new List<DeviceInterfaceEntry>();
		/// <summary>
		/// Used as a set: TrigInitDeviceInterface and TrigDeInitDeviceInterface test key presence
		/// so the controller inits or de-inits an entry at most once per change.
		/// </summary>
		private Dictionary<DeviceInterfaceEntry, bool> initedDeviceInterfaces = new Dictionary<DeviceInterfaceEntry, bool>();
		/// <summary>
		/// A fresh id per instance, replaced on resume by SetExperimentId; it also serves as the
		/// results file id and as the object id of both audit loggers.
		/// </summary>
		private Guid experimentId = Guid.NewGuid();
		/// <summary>
		/// Accessors whose extracted histories changed during an open update; EndExperimentUpdate
		/// raises their change events once each and then clears the list.
		/// </summary>
		private ArrayList changedHistoriesAccessors = new ArrayList();
		private ArrayList reservedFiles = new ArrayList();
		/// <summary>
		/// Separate lock for the reduction progress, so the reducer thread's updates and readers of
		/// HugeReductionProgress do not wait on SyncRoot.
		/// </summary>
		private object hugeReductionProgressSyncRoot = new object();

		public EventHandlerCollection ExperimentInitialised {
			get {
				return experimentInitialized.Collection;
			}
		}

		public EventHandlerCollection ExperimentStarted {
			get {
				return experimentStarted.Collection;
			}
		}

		public EventHandlerCollection ExperimentEnded {
			get {
				return experimentEnded.Collection;
			}
		}

		public EventHandlerCollection ReductionStarted {
			get {
				return reductionStarted.Collection;
			}
		}

		internal object SyncRoot {
			get {
				return syncRoot;
			}
		}

		public IDetailedLogger SecurityLogger {
			get {
				return securityLogger;
			}
		}

		public IDetailedLogger StandardLogger {
			get {
				return standardLogger;
			}
		}
		#region --- Custom Serialization

		/// <summary>
		/// Parsed form of one element of the resume data's recreationData vector, as written per
		/// device interface by CreateExperimentData.
		/// </summary>
		private class DeviceInterfaceRecreationInfo
		{
			internal Value recreationData;
			internal VectorValue addedValuesVector;

			internal string groupKey;
			internal DeviceInterfaceLockType wantedLock;
			internal bool allowRemove;
			internal bool addHistories;

			internal DeviceInterfaceRecreationInfo(DataSet ds)
			{
				this.recreationData = ds.getValue("deviceInterfaceRecreationData");
				if (ds.exists("groupKey"))
					this.groupKey = ds.getString("groupKey");
				if (ds.exists("wantedLock"))
					wantedLock = (DeviceInterfaceLockType) ds.getRawInteger("wantedLock");
				// When allowRemove is missing it defaults to true only for entries without a group
				// key, and a missing addHistories in turn defaults to allowRemove.
				if (ds.exists("allowRemove"))
					this.allowRemove = ds.getRawBoolean("allowRemove");
				else
					this.allowRemove = (this.groupKey == null);
				if (ds.exists("addHistories"))
					this.addHistories = ds.getRawBoolean("addHistories");
				else
					this.addHistories = this.allowRemove;
				// Null when the entry had no addedValues vector; RecreateDeviceInterfaces then
				// re-creates the interface without restoring any extracted histories.
				this.addedValuesVector = ds.getValueWeak("addedValues") as VectorValue;
			}
		}

		/// <summary>
		/// Starts with an empty file, a zero extracted-signal time origin and loggers keyed on the
		/// new experimentId; the state is set to Customizing only when asked, else it keeps the
		/// enum's default.
		/// </summary>
		internal Experiment(ExperimentController controller, bool isCustomizing)
		{
			this.controller = controller;
			file = new UnqualifiedFile("");
			extractedSignalTimeOriginValue = new TimeValue(0.0);	
			InitLoggers();
			sequentialWorker = new SequentialWorker();
			if (isCustomizing)
			{
				experimentState = ExperimentState.Customizing;
			}
		}

		
		private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(Experiment));

		/// <summary>
		/// Token under which the experiment itself is registered with the run-sequence serializer
		/// and deserializer, so run-sequence references to it are stored as this token and resolved
		/// back to the live instance.
		/// </summary>
		internal static readonly Guid SerializationTokenId = new Guid("{C4E88C61-A41B-4081-B091-D7850DF38219}"); 
		/// <summary>
		/// Registers the experiment action factory with the run-sequence manager once, before the
		/// type is first used.
		/// </summary>
		static Experiment()
		{
			RunSequenceManager.RegisterActionFactory(new ExperimentActionFactory());
		}

		/// <summary>
		/// Both audit loggers are bound to experimentId, which is why SetExperimentId calls this
		/// again after the id changes.
		/// </summary>
		private void InitLoggers() {
			standardLogger = new AuditLogger("$Standard.Experiment", experimentId, ObjectIdType.Experiment, ExperimentAuditCategoryIds.Standard);
			securityLogger = new AuditLogger("$Security.Experiment", experimentId, ObjectIdType.Experiment, StandardAuditCategoryIds.Security);
		}

		/// <summary>
		/// Only a lease still in its Initial state is passed to the local experiment manager for
		/// sponsoring; a lease that is already active is returned as it is.
		/// </summary>
		public override object InitializeLifetimeService() {
			ILease lease = (ILease) base.InitializeLifetimeService();
			if (lease.CurrentState == LeaseState.Initial) {
				ExperimentManager.Local.SponsorExperiment(this, lease);
			}
			return lease;
		}
		#endregion

		#region --- Internal Classes

		/// <summary>
		/// Token returned by BeginExperimentUpdate; Release clears owner after ending the update,
		/// so calling Release and then Dispose ends the update only once.
		/// </summary>
		public sealed class UpdateLock: IDisposable
		{
			private Experiment owner;

			internal UpdateLock(Experiment owner)
			{
				this.owner = owner;
			}

			public void Release()
			{
				if (owner != null)
				{
					owner.EndExperimentUpdate();
					this.owner = null;
				}
			}


			void IDisposable.Dispose() {
				this.Release();
			}
		}

		// Store information on who to ask for a lease extension.
		private class DeviceInterfaceSponsor: ISponsor
		{
			public TimeSpan Renewal(ILease lease)
			{
				// The client has called, renew their lease on the server.
				return LifetimeServices.RenewOnCallTime;
			}
		}

		/// <summary>
		/// Lets other code enter this experiment's change or view context without taking SyncRoot:
		/// EnterContext calls BeginChange(false) or BeginView(false), which still check rights and
		/// switch the session.
		/// </summary>
		private sealed class ContextSwitcher: IContextSwitcher {
			private Experiment owner;
			private bool change;

			internal ContextSwitcher(Experiment owner, bool change){
				this.owner = owner;
				this.change = change;
			}

			public IDisposable EnterContext() {
				if(this.change) {
					return this.owner.BeginChange(false);
				} else {
					return this.owner.BeginView(false);
				}
			}
		}

		private sealed class ResumeTimes
		{
			internal double startTime;
			internal double saveTime;

			internal ResumeTimes(double startTime, double saveTime)
			{
				this.startTime = startTime;
				this.saveTime = saveTime;
			}
		}

		/// <summary>
		/// One device interface in the experiment: its data accessor, requested lock type, group
		/// key, removal and history flags, and the display name chosen by
		/// UpdateDeviceIntefaceNames.
		/// </summary>
		[Serializable]
		public sealed class DeviceInterfaceEntry
		{
			private DeviceInterface devInterface;
			private IDeviceInterfaceDataAccessor accessor;
			private bool allowRemove;
			private bool addHistories;
			private string groupKey;
			private DeviceInterfaceLockType requestLock;
			private string name;
			private bool useShortName;

			internal DeviceInterfaceEntry(DeviceInterface devInterface, IDeviceInterfaceDataAccessor accessor,
				bool allowRemove, bool addHistories, string groupKey, DeviceInterfaceLockType requestLock)
			{
				this.devInterface = devInterface;
				this.accessor = accessor;
				this.allowRemove = allowRemove;
				this.addHistories = addHistories;
				this.groupKey = groupKey;
				this.requestLock = requestLock;
				this.name = null;
				if (useShortName)
					this.name = devInterface.ShortName;
				if (this.name == null)
					this.name = devInterface.Name;
			}

			public DeviceInterface DeviceInterface {
				get {
					return devInterface;
				}
			}

			public IDeviceInterfaceDataAccessor Accessor {
				get {
					return accessor;
				}
			}

			public bool AllowRemove {
				get {
					return allowRemove;
				}
			}

			public bool AddHistories {
				get {
					return addHistories;
				}
			}

			public string GroupKey {
				get {
					return groupKey;
				}
			}

			public DeviceInterfaceLockType RequestLock {
				get {
					return requestLock;
				}
			}

			public string Name {
				get {
					return name;
				}
			}

			internal bool UseShortName {
				get {
					return useShortName;
				}
				// Recomputes the display name: the short name when allowed and not null, otherwise
				// the full name. Example: an interface whose short name is shared with another
				// entry gets UseShortName false and shows its FullName.
				set {
					useShortName = value;
					name = null;
					if (useShortName)
						name = devInterface.ShortName;
					if (name == null)
						name = devInterface.FullName;
				}
			}
		}
		#endregion

		#region --- Accessors

		/// <summary>
		/// Grants viewing in this order: customizing state, the embedded or internal session,
		/// security switched off, or a caller on the experiment's own session. Any other non-empty
		/// session is refused if it has no access token and allowed if its user owns the
		/// experiment; everyone else, including an empty session, depends on the ViewAny right.
		/// </summary>
		public bool CanView() {
			if (experimentState == ExperimentState.Customizing)
				return true;
			SessionId sessionId = SessionTracker.CurrentSession;
			if (sessionId != SessionId.Empty && sessionId == LabAssistantSettings.EmbeddedSessionId)
				return true;
			if (sessionId == SessionTracker.InternalSessionId)
				return true;
			if (RightsManagerProxy.Current.NoSecurity)
				return true;
			if (this.session == null || this.session.SessionId != sessionId) {
				if(sessionId != SessionId.Empty) {
					AccessToken accessToken = UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession);
					if(accessToken == null)
						return false;
					if (experimentOwner == accessToken.UserId)
						return true;
				}
				return RightsManagerProxy.Current.HasPermission(RightsManagerProxy.Current.ExperimentCategoryId, ExperimentRights.ViewAny);
			}
			return true;
		}

		/// <summary>
		/// The refusal is written to the security audit log before the exception is thrown.
		/// </summary>
		internal void DemandView() {
			if (!this.CanView()) {
				string errorMessage = "The current user does not have permission to view this experiment.";
				this.securityLogger.Error(errorMessage);
				throw new UnauthorizedAccessException(errorMessage);
			}
		}


		/// <summary>
		/// Same sequence of checks as CanView, except that the embedded session is not accepted and
		/// the right asked for is ChangeAny.
		/// </summary>
		public bool CanChange() {
			if (experimentState == ExperimentState.Customizing)
				return true;
			SessionId sessionId = SessionTracker.CurrentSession;
			if (sessionId == SessionTracker.InternalSessionId)
				return true;
			if (RightsManagerProxy.Current.NoSecurity)
				return true;
			if (this.session == null || this.session.SessionId != sessionId) {
				if(sessionId != SessionId.Empty) {
					AccessToken accessToken = UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession);
					if(accessToken == null)
						return false;
					if (experimentOwner == accessToken.UserId)
						return true;
				}
				return RightsManagerProxy.Current.HasPermission(RightsManagerProxy.Current.ExperimentCategoryId, ExperimentRights.ChangeAny);
			}
			return true;
		}

		/// <summary>
		/// After the rights check passes the caller is recorded as a change user, so every
		/// BeginChange can add to administrative.changeUsers.
		/// </summary>
		internal void DemandChange() {
			if (!CanChange()) {
				string errorMessage = "The current user does not have permission to make changes to this experiment.";
				this.securityLogger.Error(errorMessage);
				throw new UnauthorizedAccessException(errorMessage);
			}
			RegisterChangeUser();
		}
		
		/// <summary>
		/// Turns the stored id strings back into UserId values; gives an empty array when no
		/// change-user list exists, as with security off.
		/// </summary>
		public GaltaVan.LabAssistant.Security.UserId[] GetChangeUsers()
		{
			using(BeginView()) {
				if(changeUsers != null) {
					UserId[] users = new UserId[changeUsers.Count];
					for(int i = 0; i < changeUsers.Count; i++)
						 users[i] = new UserId(changeUsers[i]);
					return users;
				} else
					return new UserId[0];
			}
		}

		/// <summary>
		/// Records a user only when security is on, the caller's session is not the experiment's
		/// own, the user is not the owner and the list exists; the Contains test keeps each user
		/// once. Example: a second user editing many times through their own session appears once.
		/// </summary>
		internal void RegisterChangeUser() {
			SessionId sid = SessionTracker.CurrentSession;
			if(!UserManagerProxy.Current.NoSecurity && sid != SessionId.Empty && session != null && sid != session.SessionId) {
				AccessToken acc = UserManagerProxy.Current.GetAccessToken(sid);
				if(acc != null && acc.UserId != this.experimentOwner && changeUsers != null) {
					using(changeUsers.lockNonRecursive(LockType.WRITE)) {
						string u = acc.UserId.ToString();
						if(!changeUsers.Contains(u)) {
							changeUsers.Add(u);
						}
					}
				}
			}
		}

		
		/// <summary>
		/// Checks change rights before touching any state, so a refused caller leaves nothing to
		/// undo. The returned object reverses what is set up here: the audit user, the experiment
		/// session and context, and, when lockSyncRoot is set, the SyncRoot monitor.
		/// </summary>
		internal IDisposable BeginChange(bool lockSyncRoot) {
			this.DemandChange();
			
			// Only a call that finds no audit user set fills one in and clears it again on
			// dispose; nested calls see a user already set and leave it alone.
			bool auditClearUser = (AuditManager.Current.CurrentUserId == UserId.Empty);
			if(auditClearUser) {
				SessionId sid = SessionTracker.CurrentSession;
				if(sid != SessionId.Empty && !UserManagerProxy.Current.NoSecurity) {
					AccessToken acc = UserManagerProxy.Current.GetAccessToken(sid);
					if(acc != null) {
						AuditManager.Current.CurrentUserId = acc.UserId;
					}
				}
			}

			// The monitor is entered after the session switch; ChangeAndViewSession exits the
			// monitor before disposing the session keeper.
			SessionAndContextKeeper sKeeper = SessionTracker.BeginSession(this.SessionId, SecurityContextIds.Experiment);
			if(lockSyncRoot)
				Monitor.Enter(this.SyncRoot);
			return new ChangeAndViewSession((lockSyncRoot ? this.SyncRoot : null), sKeeper, auditClearUser);
		}

		internal IDisposable BeginChange() {
			return BeginChange(true);
		}

		/// <summary>
		/// Created once under SyncRoot and reused for every later request.
		/// </summary>
		internal IContextSwitcher ChangeContextSwitcher {
			get {
				lock(this.SyncRoot) {
					if(this.changeContextSwitcher == null)
						this.changeContextSwitcher = new ContextSwitcher(this, true);
					return this.changeContextSwitcher;
				}
			}
		}
		
		/// <summary>
		/// Like BeginChange but with the view check only, no change-user registration and no audit
		/// user handling.
		/// </summary>
		internal IDisposable BeginView(bool lockSyncRoot) {
			this.DemandView();
			SessionAndContextKeeper sKeeper = SessionTracker.BeginSession(this.SessionId, SecurityContextIds.Experiment);
			if(lockSyncRoot)
				Monitor.Enter(this.SyncRoot);
			return new ChangeAndViewSession((lockSyncRoot ? this.SyncRoot : null), sKeeper, false);
		}

		internal IDisposable BeginView() {
			return BeginView(true);
		}

		/// <summary>
		/// Enters the experiment's session and context with no rights check and no lock; the
		/// autosave loop and the thread-pool run-sequence update use it.
		/// </summary>
		internal IDisposable BeginChangeInternal() {
			return SessionTracker.BeginSession(this.SessionId, SecurityContextIds.Experiment);
		}

		/// <summary>
		/// Dispose clears the audit user if this session set it, exits the monitor if one was
		/// entered, then disposes the session keeper. A second Dispose finds syncRoot null, so the
		/// monitor is not exited twice, and throws because scKeeper is null.
		/// </summary>
		private class ChangeAndViewSession: IDisposable {
			private object syncRoot;
			private SessionAndContextKeeper scKeeper;
			private bool changeUserId;

			internal ChangeAndViewSession(object syncRoot, SessionAndContextKeeper scKeeper, bool changeUserId) {
				this.syncRoot = syncRoot;
				this.scKeeper = scKeeper;
				this.changeUserId = changeUserId;
			}

			public void Dispose() {
				if(this.changeUserId) {
					AuditManager.Current.CurrentUserId = UserId.Empty;
				}

				if(this.syncRoot != null)
					Monitor.Exit(this.syncRoot);
				if (scKeeper == null)
					throw new InvalidOperationException("Cannot dispose twice.");
				this.scKeeper.Dispose();
				this.scKeeper = null;
				this.syncRoot = null;
			}
		}
		
		internal IContextSwitcher ViewContextSwitcher {
			get {
				lock(this.SyncRoot) {
					if(this.viewContextSwitcher == null)
						this.viewContextSwitcher = new ContextSwitcher(this, false);
					return this.viewContextSwitcher;
				}
			}
		}
		/// <summary>
		/// Created on first use; the lock is taken on the ExperimentController type, so creation is
		/// serialised across every experiment in the process.
		/// </summary>
		private GaltaVan.DataSets.ValueServer ValueServer {
			get {
				lock(typeof(ExperimentController)) {
					if(valueServer == null) 
						valueServer = new GaltaVan.DataSets.ValueServer(false);
					return valueServer;
				}
			}
		}

		private SequentialWorker SequentialWorker {
			get {
				return sequentialWorker;
			}
		}

		/// <summary>
		/// Empty when the experiment has no persistent session, which happens when it was created
		/// without a session and with security off.
		/// </summary>
		internal SessionId SessionId {
			get {
				if (session == null) {
					return SessionId.Empty;
				} else
					return session.SessionId;
			}
		}

		/// <summary>
		/// Huge histories are collected only in a server process, and stop for the rest of the
		/// experiment once a builder fails with an IOException during resume.
		/// </summary>
		internal bool ShouldCollectHugeHistory {
			get {
				if(areHugeHistoriesBroken)
					return false;
				return LabAssistantCore.IsServer;
			}
		}

		public bool HasHugeHistories {
			get {
				using(this.BeginView()) {
					return ShouldCollectHugeHistory;
				}
			}
		}

		/// <summary>
		/// The getter checks view rights without taking SyncRoot. The setter accepts the current
		/// value again but throws on a different one, and validates the path before storing it.
		/// </summary>
		public string SectoredFilename {
			get {
				using(this.BeginView(false)) {
					return this.sectoredFilename;
				}
			}
			set {
				using (BeginChange()) {
					if(sectoredFilename != null && !sectoredFilename.Equals(value))
						throw new InvalidOperationException("Sectored filename cannot be changed");
					FileUtilities.ValidateFilePath(value, false);
					sectoredFilename = value;
				}
			}
		}

		/// <summary>
		/// Needs view rights but takes only the progress lock, so polling during reduction does not
		/// queue behind SyncRoot.
		/// </summary>
		public double HugeReductionProgress {
			get {
				using(this.BeginView(false)) {
					lock(this.hugeReductionProgressSyncRoot) {
						return hugeReductionProgress;
					}
				}
			}
		}

		internal void SetHugeReductionProgress(double val) {
			lock(this.hugeReductionProgressSyncRoot) {
				hugeReductionProgress = val;
			}
		}

		/// <summary>
		/// Null until a sectored file name exists; otherwise the sector interface opened through
		/// the file system manager.
		/// </summary>
		public ISectorInterface SectorInterface {
			get {
				using(this.BeginView()) {
					if (sectoredFilename == null)
						return null;
					return SectoredFileSystemManager.GetSectorInterface(this.sectoredFilename, false);
				}
			}
		}

		/// <summary>
		/// On first call picks a temporary file name in the HugeHistories folder under the common
		/// application data folder, skipping SectoredFilename's rights check; later calls return
		/// that name. DeleteAllHugeHistories sweeps the same folder.
		/// </summary>
		private string GetOrCreateSectoredFilename() {
			if (sectoredFilename == null) {
				string tempFolder = LabAssistantSettings.CommonApplicationDataFolder + "\\HugeHistories";
				FileUtilities.ValidateFolderPath(tempFolder, true);
				this.sectoredFilename = FileUtilities.getTempFileName(tempFolder);
			}
			return sectoredFilename;
		}

		/// <summary>
		/// Any ArgumentException from the commit is swallowed, so autosave and ending carry on
		/// without a commit.
		/// </summary>
		internal void CommitHugeHistories() {
			string filename = this.SectoredFilename;
			if(filename != null) {
				try {
					SectoredFileSystemManager.CommitFileSystem(filename);
				} catch(ArgumentException) {
					// Just ignore it.
				}
			}
		}
		/// <summary>
		/// Looks in experimentInfo.samples for a sample whose sampleBaseKey, or its own key when it
		/// has none, equals sampleKey and whose sampleId equals sampleId; a null sampleId matches
		/// only samples without a sampleId. With leave the caller gets a clone and the set is
		/// untouched, otherwise the sample is removed and returned; null when nothing matches.
		/// </summary>
		private DataSet getSampleWithId(string sampleKey, string sampleId,
			DataSet results, bool leave, bool matchSingleSample)
		{
			DataSet infos = results.getDataSet("experimentInfo.samples");
			KeyEnumerator keys = infos.enumerateKeys();
			try {
				while( keys.hasMoreKeys() ) {
					string key = keys.nextKey();
					DataSet info = infos.getDataSet(key);
					bool basekeyMatched = key.Equals(sampleKey);
					bool idMatched = (sampleId == null);
					DataSet sampleInfo = info.getInfo();
					if (sampleInfo != null) {
						if (sampleInfo.exists("sampleBaseKey")) {
							basekeyMatched = (sampleInfo.getString("sampleBaseKey").Equals(sampleKey));
						}
						if (sampleInfo.exists("sampleId")) {
							idMatched = (sampleInfo.getString("sampleId").Equals(sampleId));
						}
					}
					if (basekeyMatched && idMatched) {
						if (leave) {
							return (DataSet) info.Clone();
						} else {
							infos.removeValue(key);
							return info;
						}
					}
				}
			} finally {
				// The enumerator is disposed even when a match returns from inside the loop.
				keys.Dispose();
			}
			return null;
		}

		/// <summary>
		/// Removes and returns the one sample whose base key equals sampleKey. If two or more
		/// match, it returns null and removes nothing. Example: samples keyed 'A' and 'A2', both
		/// with base key 'A', give null.
		/// </summary>
		private DataSet getSingleSample(string sampleKey, DataSet results)
		{
			DataSet infos = results.getDataSet("experimentInfo.samples");
			DataSet mySample = null;
			string mySampleKey = null;
			KeyEnumerator keys = infos.enumerateKeys();
			try {
				while( keys.hasMoreKeys() ) {
					string key = keys.nextKey();
					DataSet info = infos.getDataSet(key);
					bool basekeyMatched = key.Equals(sampleKey);
					DataSet sampleInfo = info.getInfo();
					if (sampleInfo != null && sampleInfo.exists("sampleBaseKey")) {
							basekeyMatched = sampleInfo.getString("sampleBaseKey").Equals(sampleKey);
					}
					if (basekeyMatched) {
						if (mySample != null)
							return null;
						mySample = info;
						mySampleKey = key;
					}
				}
			} finally {
				keys.Dispose();
			}
			if (mySample != null) {
				infos.removeValue(mySampleKey);
				return mySample;
			}
			return null;
		}		
		
		/// <summary>
		/// Flat list of every AddedValue from all accessors plus the values added directly through
		/// AddDataSeriesValue, which have no accessor; naming and sorting of dataSeries read from
		/// it.
		/// </summary>
		private ArrayList addedValues = new ArrayList();

		/// <summary>
		/// Wakes the autosave thread before its one-second wait ends: Autosave(false) sets it after
		/// staging data, and end, shutdown and discard set it so the loop rechecks the state.
		/// </summary>
		private AutoResetEvent autoSaveEvent = new AutoResetEvent(false);
		private object autosaveLock = new object();

		/// <summary>
		/// Marker put in removedSingleSamples when a second sample is stored under the same key, so
		/// that key no longer names a single sample.
		/// </summary>
		private static readonly object NULL_SAMPLE = new object();

		/// <summary>
		/// removedSamples is keyed by key plus id, removedSingleSamples by key alone; both are
		/// filled by storeRemovedSample and emptied by clearRemovedExperimentInfo.
		/// </summary>
		private ListDictionary removedSamples = new ListDictionary();
		private ListDictionary removedSingleSamples = new ListDictionary();

		/// <summary>
		/// Hands back a sample stored by storeRemovedSample: first by key plus id, then, only when
		/// matchSingleSample is set, by key alone unless that key was marked ambiguous. Every hit
		/// is removed so a stored sample is handed out once. Example: after storing key 'S' with
		/// ids '1' and '2', a lookup of 'S' with no id finds NULL_SAMPLE and returns null.
		/// </summary>
		internal DataSet getDefaultSample(string sampleKey, string sampleId, bool matchSingleSample)
		{
			lock (this.SyncRoot) {
				if (removedSamples != null) {
					string s = sampleKey;
					if (sampleId != null)
						s += sampleId;
					DataSet sample = (DataSet) removedSamples[s];
					if (sample != null) {
						removedSamples.Remove(s);
						return sample;
					}
				}
				DataSet ret = null;
				if (removedSingleSamples != null) {
					if (matchSingleSample) {
						object o = removedSingleSamples[sampleKey];
						if (o != NULL_SAMPLE) {
							ret = (DataSet) o;
						}
					}
				}
				if (ret != null) {
					removedSingleSamples.Remove(sampleKey);
				}
				return ret;
			}
		}

		/// <summary>
		/// Builds the skeleton results: an experimentInfo of the given type with undefined start
		/// and end times, the running program's file version, administrative data and a samples
		/// set, plus an empty dataSeries set. Each field gets its display name from the default
		/// resource strings.
		/// </summary>
		public static DataSet createDefaultExperimentData( string experimentInfoType, 
			StringValue operatorValue, UserInfo userInfo, LabAssistantSettings.UserInformation settingsUserInfo )
		{
			DataSet params1 = new DataSet();
			DataSet defaultInfo = null;
			DataSet ei = params1.addDataSet(experimentInfoType,
				"experimentInfo", LabAssistantResources.GetDefaultString("experimentInfo") );
			ei.setTime("startTime", LabAssistantResources.GetDefaultString("startTime"), null);
			ei.setTime("endTime", LabAssistantResources.GetDefaultString("endTime"), null);
			string version = null;
			// Failing to read the file version leaves programVersion null instead of failing
			// creation.
			try {
				version = Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion;
			} catch(Exception) {}
			ei.setString("programVersion", version);
			addAdministrativeData(ei, operatorValue, userInfo, settingsUserInfo);
			DataSet general = null;
			DataSet samples = null;
			if (ei.exists("general")) {
				general = ei.getDataSet("general");
			}
			if (ei.exists("samples")) {
				samples = ei.getDataSet("samples");
			}
			if (defaultInfo != null) {
				if (general == null) {
					try {
						general = (DataSet) defaultInfo.getDataSet("experimentInfo.general").Clone();
						ei.addValue(general, "general", LabAssistantResources.GetDefaultString("general"));
					} catch (DataSetException) {}
				}
				if (samples == null) {
					try {
						samples = (DataSet) defaultInfo.getDataSet("experimentInfo.samples").Clone();
						ei.addValue(samples, "samples", LabAssistantResources.GetDefaultString("samples"));
					} catch (DataSetException) {}
				}
			}
			// getSampleWithId and getSingleSample read experimentInfo.samples, so an empty set is
			// added here if the info type did not create one.
			if (samples == null) {
				samples = ei.addDataSet(null, "samples", LabAssistantResources.GetDefaultString("samples") );
			}
			if (!params1.exists("dataSeries"))
				params1.addDataSet(null, "dataSeries", LabAssistantResources.GetDefaultString("dataSeries"));
			return params1;
		}

		public static DataSet createDefaultExperimentData(string experimentInfoType, UserInfo userInfo) {
			return createDefaultExperimentData(experimentInfoType, null, userInfo, null);
		}

		/// <summary>
		/// Runs only when no administrative set exists yet. The operator defaults to the newest
		/// entry of the operator string history unless an operatorValue is passed, and that very
		/// object is then placed in the set so later Operator changes appear in the results.
		/// Contact fields come from the user record when given, else from the settings user
		/// information, else are left out.
		/// </summary>
		private static void addAdministrativeData( DataSet expInfo,
			StringValue operatorValue, UserInfo userInfo, LabAssistantSettings.UserInformation settingsUserInfo )
		{
			if (!expInfo.exists("administrative")) {
				DataSet administrative = expInfo.addDataSet(null, "administrative", LabAssistantResources.GetDefaultString("administrative"));
				administrative.setString("project", LabAssistantResources.GetDefaultString("project"), null);
				administrative.setString("subProject", LabAssistantResources.GetDefaultString("subProject"), null);
				StringHistory opHistory = RegistryStringHistory.getHistoryOf("administrative.operator");
				string[] history = opHistory.getStrings();
				string latestOp = (history.Length > 0) ? history[0] : null;
				if(operatorValue == null)
					operatorValue = administrative.setString("operator", LabAssistantResources.GetDefaultString("operator"), latestOp);
				else
					administrative.replaceValue(operatorValue, "operator");
				if (userInfo != null) {
					administrative.setString("organisation", LabAssistantResources.GetDefaultString("organisation"), userInfo.Company);
					administrative.setString("department", LabAssistantResources.GetDefaultString("department"), userInfo.Department);
					administrative.setString("address", LabAssistantResources.GetDefaultString("address"), userInfo.StreetAddress);
					administrative.setString("phone", LabAssistantResources.GetDefaultString("phone"), userInfo.PhoneNo);
					administrative.setString("fax", LabAssistantResources.GetDefaultString("fax"), "");
					administrative.setString("eMail", LabAssistantResources.GetDefaultString("eMail"), userInfo.EMail);
				} else if (settingsUserInfo != null) {
					administrative.setString("organisation", LabAssistantResources.GetDefaultString("organisation"), settingsUserInfo.getOrganisation());
					administrative.setString("department", LabAssistantResources.GetDefaultString("department"), settingsUserInfo.getDepartment());
					administrative.setString("address", LabAssistantResources.GetDefaultString("address"), settingsUserInfo.getAddress());
					administrative.setString("phone", LabAssistantResources.GetDefaultString("phone"), settingsUserInfo.getPhone());
					administrative.setString("fax", LabAssistantResources.GetDefaultString("fax"), settingsUserInfo.getFax());
					administrative.setString("eMail", LabAssistantResources.GetDefaultString("eMail"), settingsUserInfo.getEMail());
				}
			}
		}

		/// <summary>
		/// Stores the audit log's current entry number as experimentInfo.auditEndEntryNo, but only
		/// once the experiment has started; communication failures are logged and ignored, any
		/// other exception is rethrown.
		/// </summary>
		private void UpdateAuditEndEntryNo()
		{
			if (isExperimentStarted) {
				try {
					long auditEndEntryNo = GaltaVan.LabAssistant.Security.AuditManager.Current.GetCurrentEntryNo();
					this.ResultsData.SetLong("experimentInfo.auditEndEntryNo", auditEndEntryNo);
				} catch (Exception ex) {
					if (ExceptionManager.IsCommunicationException(ex)) {
						dbgLogger.Error("Failed to retrieve audit sequence no.", ex);
					} else {
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Returns a clone of the results with current controller settings, the audit end number
		/// and freshly serialised run sequences. With includeExperimentState a resumeData set is
		/// added holding what ExtractResumeData reads back: session, file, save client, signature,
		/// times, id, sectored file, state, per-interface recreation data and controller data.
		/// Everything runs under SyncRoot so the snapshot is consistent.
		/// </summary>
		internal DataSet CreateExperimentData(bool includeExperimentState)
		{
			lock(this.SyncRoot) {
				controller.UpdateControllerSettings();

				UpdateAuditEndEntryNo();
				DataSet res = headedResults.Value.Clone() as DataSet;
			
				if (this.m_runSequenceSet != null) {
					Value runSeqData = this.SerializeRunSequences();
					res.replaceValue(runSeqData, "runSequences");
				}

				if (includeExperimentState) {
					using(res.lockNonRecursive(LockType.WRITE)) {
						DataSet resumeData = res.addDataSet(null, "resumeData");
						using(resumeData.Lock(LockType.WRITE)) {
							resumeData.setString("sessionId", SessionId.ToString());
							resumeData.addValue(AbstractFileConverter.CreateDataSet(File), "name");
							resumeData.setString("saveClientGuid", SaveClientGuid.ToString());
							resumeData.setString("saveClientName", SaveClientName);
							resumeData.setBoolean("allowServerSave", AllowServerSave);
							resumeData.setInteger("requestedSignature", (int) RequestedSignature);
							// Times are written only for these states, so a snapshot taken before
							// start resumes with resumeTimes null and a fresh start time.
							if (experimentState == ExperimentState.Running ||
								experimentState == ExperimentState.Ended ||
								experimentState == ExperimentState.Reducing) {
								resumeData.setTime("startTime", getExperimentStart());
								// Marks when the snapshot was taken; after a resume,
								// StartExperiment and RestorePendingResumeExperimentState put an
								// interruption comment at this time.
								resumeData.setTime("saveTime", AbsTime.GetDoubleAbsoluteTime());
							}
							resumeData.setString("experimentId", ExperimentId.ToString());
							resumeData.setString("sectoredFilename", SectoredFilename);
							resumeData.setInteger("pendingResumeExpState", (int) experimentState);
							VectorValue vec = new VectorValue();
							foreach (DeviceInterfaceEntry diEntry in this.devInterfaceEntries) {
								DataSet addEntryData = new DataSet();
								Value di = DeviceInterfaceManager.getRecreationData(diEntry.DeviceInterface);
								// Interfaces without recreation data are left out, so the
								// recreation vector can hold fewer elements than there are
								// entries.
								if (di != null) {
									addEntryData.addValue(di, "deviceInterfaceRecreationData");
									addEntryData.setInteger("wantedLock", (int) diEntry.RequestLock);
									if (diEntry.GroupKey != null)
										addEntryData.setString("groupKey", diEntry.GroupKey);
									addEntryData.setBoolean("allowRemove", diEntry.AllowRemove);
									addEntryData.setBoolean("addHistories", diEntry.AddHistories);
									// Only a DIDataAccessor carries added values; each one writes
									// its own resume data, and values that are not histories
									// return null and are skipped.
									DIDataAccessor accessor = diEntry.Accessor as DIDataAccessor;
									if (accessor != null) {
										VectorValue addedValuesVector = new VectorValue();
										AddedValue[] addedValues = accessor.GetAddedValues();
										foreach(AddedValue addedValue in addedValues) {
											Value addedValueResumeData = addedValue.CreateResumeData();
											if(addedValueResumeData != null)
												addedValuesVector.Add(addedValueResumeData);
										}
										addEntryData.addValue(addedValuesVector, "addedValues");
									}
									vec.Add(addEntryData);
								}
							}
							resumeData.addValue(vec, "recreationData");
						}
						Value controllerSpecific = controller.CreateResumeData();
						if (controllerSpecific != null)
							resumeData.addValue(controllerSpecific, "controllerSpecific");
					}
				}
				return res;
			}
		}

		/// <summary>
		/// Registers the experiment and each device interface as instance tokens before
		/// serialising, so run sequences refer to them by token (the fixed Guid or the interface
		/// identifier) instead of copying them; RetrieveRunSequences registers the same tokens to
		/// resolve them.
		/// </summary>
		private Value SerializeRunSequences()
		{
			DataSetSerializer serializer = new DataSetSerializer();
			
			// Experiment reference
			serializer.AddInstanceToken(this, SerializationTokenId);

			// Device interfaces
			DeviceInterfaceEntry[] diEntries = this.GetDeviceInterfaceEntries();
			foreach (DeviceInterfaceEntry diEntry in diEntries) {
				serializer.AddInstanceToken(diEntry.DeviceInterface, diEntry.DeviceInterface.getIdentifier());
			}

			Value sequenceData = serializer.SerializeObject(this.m_runSequenceSet);
			return sequenceData;
		}


		/// <summary>
		/// Reads the resumeData set written by CreateExperimentData: first the persistent session,
		/// controller data and recreation infos, then file, id, signature, sectored file, times and
		/// pending state. A DataSetException at any step is swallowed, leaving the fields read so
		/// far set and the rest unchanged.
		/// </summary>
		private void ExtractResumeData(DataSet resumeData)
		{
			try {
				SessionId sid = new SessionId(resumeData.getString("sessionId"));
				session = UserManagerProxy.Current.CreatePersistentSession(sid);
				if (session != null)
					session.TakeOwnership();
				suppliedControllerResumeData = resumeData.getValueWeak("controllerSpecific");
				VectorValue resumeRecreationData = resumeData.getVector("recreationData");
				recreationInfos = new DeviceInterfaceRecreationInfo[resumeRecreationData.Count];
				for(int i = 0;  i < resumeRecreationData.Count; i++)   {
					recreationInfos[i] = new DeviceInterfaceRecreationInfo((DataSet) resumeRecreationData[i]);
				}

				AbstractFile file = AbstractFileConverter.CreateFile(resumeData.getValue("name"));
				Guid saveClientGuid = new Guid(resumeData.getString("saveClientGuid"));
				string saveClientName = resumeData.getString("saveClientName");
				bool allowServerSave = resumeData.getRawBoolean("allowServerSave");
				Guid expId = new Guid(resumeData.getString("experimentId"));
				// The id is restored before SetFile, because SetFile rejects a database file whose
				// id differs from experimentId.
				this.SetExperimentId(expId);   // Get the same id as we had before (if we have one)
				this.SetFile(file, saveClientGuid, saveClientName, allowServerSave);
					RequestedSignature = (RequestedSignature) resumeData.getRawInteger("requestedSignature");
				string sectoredFilename = resumeData.getString("sectoredFilename");
				if (sectoredFilename != null)
					this.SectoredFilename = sectoredFilename;
				if (resumeData.exists("startTime")) {
					this.resumeTimes = new ResumeTimes(resumeData.getTime("startTime").doubleValue(),
						resumeData.getTime("saveTime").doubleValue());
				} else {
					this.resumeTimes = null;
				}
				// Kept aside until RestorePendingResumeExperimentState, which only works from
				// Initialising, applies it.
				pendingResumeExpState = (ExperimentState) resumeData.getRawInteger("pendingResumeExpState");
			} catch (DataSetException) {}
		}

		internal Value SuppliedControllerResumeData {
			get {
				return suppliedControllerResumeData;
			}
		}

		/// <summary>
		/// Filled by ExtractResumeData in the order of the saved recreation vector;
		/// RecreateDeviceInterfaces pairs the recreated interfaces with these by index.
		/// </summary>
		private Experiment.DeviceInterfaceRecreationInfo[] recreationInfos;
		private Value suppliedControllerResumeData;
		private ExperimentState pendingResumeExpState;

		/// <summary>
		/// Rebuilds the saved device interfaces and adds them back in saved order. Only one
		/// recreation runs at a time: stopRecreationEvent is set under SyncRoot for its duration
		/// and StopDeviceInterfaceRecreation aborts it. The manager call runs outside SyncRoot so a
		/// slow recreation does not block other callers. Returns true when every interface was
		/// added, false otherwise.
		/// </summary>
		internal bool RecreateDeviceInterfaces(TimeSpan timeOut, string[] idInitedDeviceInterfaces) {
			dbgLogger.Info("RecreateDeviceInterfaces begin");
			lock(this.SyncRoot) {
				if(stopRecreationEvent != null)
					throw new InvalidOperationException("Device interfaces are already being recreated.");
				stopRecreationEvent = new AbortActionEvent(); 
			}
			Value[] recreationDatas = new Value[recreationInfos.Length];
			for(int i = 0; i < recreationDatas.Length; i++)
				recreationDatas[i] = recreationInfos[i].recreationData;
			dbgLogger.Info(string.Format("{0} recreationDatas found, calling DeviceInterfaceManager.RecreateDeviceInterfaces", recreationDatas.Length));
			
			DeviceInterface[] deviceInterfaces;
			try {
				// Any exception clears the abort event before being rethrown, so a later call is
				// not refused as already running.
				deviceInterfaces = DeviceInterfaceManager.RecreateDeviceInterfaces(recreationDatas, timeOut, stopRecreationEvent);
			} catch {
				lock(this.SyncRoot) {
					if(stopRecreationEvent != null)
						stopRecreationEvent.Dispose();
					stopRecreationEvent = null;
				}
				throw;
			}
			int numDeviceInterfaces = deviceInterfaces != null ? deviceInterfaces.Length : 0;
			dbgLogger.Info(String.Format("{0} device interfaces recreated", numDeviceInterfaces));
			lock(this.SyncRoot) {
				if(stopRecreationEvent != null)
					stopRecreationEvent.Dispose();
				stopRecreationEvent = null;
				if (deviceInterfaces != null) {
					bool deviceInterfacesChanged = false;
					DIDataAccessor[] accessors = new DIDataAccessor[recreationDatas.Length];
					// The loop stops at the first interface that yields no DIDataAccessor, for
					// example because its device could not be locked; accessors keeps those added
					// so far so they can be removed again below.
					for (int i = 0; !deviceInterfacesChanged && i < recreationDatas.Length; i++) {
						DeviceInterfaceRecreationInfo di = recreationInfos[i];
						// isResuming true appends the entry unsorted and skips history creation,
						// controller init and change notification.
						DIDataAccessor accessor = this.AddDeviceInterface(deviceInterfaces[i],
							di.allowRemove, di.addHistories, di.wantedLock, di.groupKey, true) as DIDataAccessor;
						accessors[i] = accessor;
						if (accessor != null) {
							VectorValue addedValuesVector = di.addedValuesVector;
							// Saved added values are re-created on the new accessor with
							// isResuming true, so matching data already in dataSeries is reused
							// and the extractor does not clear it.
							if (accessor is DIDataAccessor && addedValuesVector != null) {
								for (int valIx = 0; valIx < addedValuesVector.Count; valIx++) {
									AddedValue addedValue = new AddedValue(addedValuesVector[valIx], accessor);
									accessor.AddExtractedHistory(addedValue, false, false, true);
								}
							}
						} else {
							deviceInterfacesChanged = true;
						}
					}
					if (!deviceInterfacesChanged) {
						// With identifiers from transfer data only those interfaces are marked
						// inited; otherwise every entry is, so the controller does not init them a
						// second time.
						if (idInitedDeviceInterfaces != null) {
							for (int i = 0; i < idInitedDeviceInterfaces.Length; i++) {
								DeviceInterfaceEntry entry = GetDeviceInterfaceEntry(idInitedDeviceInterfaces[i]);
								if (entry != null)
									initedDeviceInterfaces.Add(entry, true);
							}
						} else {
							for (int i = 0; i < devInterfaceEntries.Count; i++) {
								initedDeviceInterfaces.Add(devInterfaceEntries[i], true);
							}
						}
						// Sorting and naming run once here because the resumed entries were
						// appended unsorted.
						SortAndUpdateDeviceInterfaceEntries();
						SortAndUpdateAddedValues();
						// Run sequences are restored only now because the deserializer needs the
						// interfaces registered as tokens.
						Value runSeqData = this.headedResults.Value.getValueWeak("runSequences");
						if (runSeqData != null) {
							RunSequenceSet = RetrieveRunSequences(runSeqData);
						}
						deviceInterfacesRecreated = true;
						controller.OnDeviceInterfacesRecreated();
						return true;
					} else {
						for (int i = 0; i < recreationDatas.Length; i++) {
							if (accessors[i] != null)
								RemoveDeviceInterface(accessors[i]);
						}
						return false;
					}
				} else {
					return false;
				}
			}
		}

		/// <summary>
		/// Does nothing when no recreation is running.
		/// </summary>
		internal void StopDeviceInterfaceRecreation() {
			lock(this.SyncRoot) {
				if(stopRecreationEvent != null)
					stopRecreationEvent.Abort();
			}
		}

		private AbortActionEvent stopRecreationEvent;

		/// <summary>
		/// Builds the results for a new experiment, once only. Inside an update it binds a
		/// persistent session and owner from the caller's access token, or settings user
		/// information when security is off, creates the default data, attaches experiment info,
		/// owner and change-user list, and takes controller data and run sequences from defaultData
		/// when given. The results lock taken here is released when the update ends.
		/// </summary>
		internal void InitNew(string expInfoType, DataSet defaultData) {
			if (headedResults != null)
				throw new InvalidOperationException(
				"Cannot initialize results more than once.");
			UserInfo UserInfo = null;
			LabAssistantSettings.UserInformation userSettingsInfo = null;
			using(UpdateLock l = BeginExperimentUpdate()) {
			if (ExperimentState != ExperimentState.Customizing || ExperimentState == ExperimentState.Initialising)
			{
				// Obtain a Persistent Session if there is a current access token
				SessionId sessionId = SessionTracker.CurrentSession;
				if (sessionId != SessionId.Empty)
				{
					var accessToken = UserManagerProxy.Current.GetAccessToken(sessionId);
					if (accessToken == null)
					{
						throw new InvalidOperationException("The current session is not associated with an AccessToken.");
					}

					session = UserManagerProxy.Current.CreatePersistentSession(sessionId);
					experimentOwner = accessToken.UserId;
					UserInfo = UserManagerProxy.Current.GetUserInfo(accessToken.UserId);
					if (session == null)
					{
						throw new InvalidOperationException("Failed to obtain a persistent session for the experiment.");
					}
				} else if (UserManagerProxy.Current.NoSecurity) {
					userSettingsInfo = LabAssistantSettings.getUserInformation();
				} else if (!UserManagerProxy.Current.NoSecurity) {
					throw new InvalidOperationException("Cannot create an experiment without an active session.");
				}
			}

			if(session != null)
				session.TakeOwnership();

			// Example: type 'Cell' becomes 'Cell:ExperimentInfo'; a null or empty type gives plain
			// 'ExperimentInfo'.
			if (expInfoType != null && expInfoType.Length > 0) {
				expInfoType += ":ExperimentInfo";
			} else {
				expInfoType = "ExperimentInfo";
			}
			try {
				DataSet res = createDefaultExperimentData(expInfoType, 
					operatorValue, UserInfo, userSettingsInfo);
				this.acquiredResultsLock = res.Lock(LockType.WRITE);
				DataSet expInfo = res.getDataSet("experimentInfo");
				this.expInfo = new ExperimentInfo(this, expInfo);
						// With security on, the owner id and the changeUsers vector go into the
						// info, so RegisterChangeUser writes straight into the results.
						if(!UserManagerProxy.Current.NoSecurity) {
							expInfo.setString("administrative.owner", experimentOwner.ToString());
							changeUsers = new StringVectorValue();
							expInfo.addValue(changeUsers, "administrative.changeUsers");
						}
				controller.InitExperimentInfo(this.expInfo);
				dataSeries = res.getDataSet("dataSeries");
				DataSet controllerData = null;
				// A non-fatal failure reading controller data or run sequences is logged; empty
				// controller data and, when no set was restored, a run-sequence set from the
				// controller are used instead.
				if (defaultData != null) {
				try {
						controllerData = (DataSet) defaultData.getDataSet("controllerData").Clone();
						// Note: We do not need to check if the RunSequenceSet is non-null, since the
						// InitNew method is only called when the number of devices interfaces are changed.
						// And therefore it should not have been called if the RunSequences has been created
						// in the previous state.
						Value sequenceData = defaultData.getValueWeak("runSequences");
						if (sequenceData != null)
							this.RunSequenceSet = RetrieveRunSequences(sequenceData);
					} catch (Exception e) {
						if (ExceptionManager.IsFatalException(e))
							throw;
						dbgLogger.Error("Failed to extract controllerData.", e);
						controllerData = null;
					}
				}
				if (controllerData == null) {
					controllerData = new DataSet();
				}
				if (this.RunSequenceSet == null)
					this.RunSequenceSet = controller.CreateRunSequenceSet();
				res.addValue(controllerData, "controllerData");
				// Assigned last, which also makes a second InitNew throw at the check above.
				this.headedResults = new HeadedValue(res);
				this.headedResults.FileId = this.experimentId;
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
			} // using UpdateLock
  		}

		/// <summary>
		/// Mirror of SerializeRunSequences: the same tokens must be registered, so the interfaces
		/// have to be entries already.
		/// </summary>
		private RunSequenceSet RetrieveRunSequences(Value sequenceData) {
			DataSetDeserializer deserializer = new DataSetDeserializer();

			// Add the experiment itself
			deserializer.AddInstanceToken(this, SerializationTokenId);

			// Add the device interfaces
			DeviceInterfaceEntry[] diEntries = this.GetDeviceInterfaceEntries();
			foreach (DeviceInterfaceEntry diEntry in diEntries) {
				deserializer.AddInstanceToken(diEntry.DeviceInterface, diEntry.DeviceInterface.getIdentifier());
			}

			return deserializer.Deserialize<ExperimentRunSequenceSet>(sequenceData);
		}

		private DataSet m_runSequencesData;
		/// <summary>
		/// Keeps a copy of the serialised run sequences at dataSeries.runSequences.data; the holder
		/// set with RunSequences heritage is created once through AddDataSeriesValue, after which
		/// only its data value is replaced.
		/// </summary>
		private void UpdateRunSequencesData() {
			lock(this.SyncRoot) {
				if (this.RunSequenceSet == null)
					return;

				if(this.m_runSequencesData == null) {
					DataSet dsRunSequence = new DataSet();
					dsRunSequence.Heritage = new Heritage( "RunSequences");
					this.m_runSequencesData = (DataSet) AddDataSeriesValue("runSequences", dsRunSequence, LabAssistantResources.GetDefaultString("runSequences"));
				}
				m_runSequencesData.replaceValue(this.SerializeRunSequences(), "data");
			}
		}

		/// <summary>
		/// Thread-pool callback for run-sequence changes; it enters the experiment's session itself
		/// because it runs on a pool thread.
		/// </summary>
		private void UpdateRunSequencesData(object state) {
			using(this.BeginChangeInternal()) {
				this.UpdateRunSequencesData();
			}
		}

		/// <summary>
		/// Restores an experiment from a saved data set. resumeData is removed from the results
		/// before they become headedResults, so a later CreateExperimentData adds a fresh one.
		/// Owner, change users and the saved operator value object are picked up from the info, and
		/// the sequential worker starts; the device interfaces come back separately through
		/// RecreateDeviceInterfaces.
		/// </summary>
		internal void InitResumed(DataSet experimentStateData, TransferData transferData) {
			lock(this.SyncRoot) {
				if (transferData != null)
					remoteDeviceLocks = transferData.DeviceLocks;
			DataSet resumeData = experimentStateData.getDataSet("resumeData");
			experimentStateData.removeValue("resumeData");
			ExtractResumeData(resumeData);
			DataSet expInfo = experimentStateData.getDataSet("experimentInfo");
			this.expInfo = new ExperimentInfo(this, expInfo);
				if(expInfo.exists("administrative.owner")) {
					experimentOwner = new UserId(expInfo.getString("administrative.owner"));
				}
				changeUsers = expInfo.getValueWeak("administrative.changeUsers") as StringVectorValue;
			// The saved value object replaces the field, so the Operator setter writes straight
			// into the restored results.
			operatorValue = (StringValue) this.expInfo.ExperimentInfoDataSet.getValue("administrative.operator");
			_operator = operatorValue.Get();
			dataSeries = experimentStateData.getDataSet("dataSeries");
			headedResults = new HeadedValue(experimentStateData);
			headedResults.FileId = this.experimentId;
			}
			ActivateSequentialWorker();
		}

		/// <summary>
		/// In a server process the results are distributed through the value server before the
		/// experiment is registered with the local experiment manager.
		/// </summary>
		internal void Publish() {
			if (LabAssistantCore.IsServer) {
				headedResults.Distribute(ValueServer);
			}
			ExperimentManager.Local.AddExperiment(this);
		}

		/// <summary>
		/// Adds a value tree to the value server in a server process; on a client it does nothing.
		/// </summary>
		internal void PublishValue(Value value) {
			if (LabAssistantCore.IsServer && ValueServer != null) {
				ValueServer.infectTree(value);
			}
		}

		internal DataSet ControllerData {
			get {
				return headedResults.Value.getDataSet("controllerData");
			}
		}

		/// <summary>
		/// Keeps a removed sample so getDefaultSample can hand it back later. The exact slot is key
		/// plus id; the single slot is the key alone and turns into NULL_SAMPLE the second time the
		/// same key is stored.
		/// </summary>
		internal void storeRemovedSample(string key, string id, DataSet sample)
		{
			lock (this.SyncRoot) {
				string s = key;
				if (id != null)
					s += id;
				removedSamples[s] = sample;
				if (removedSingleSamples.Contains(key)) {
					removedSingleSamples[key] = NULL_SAMPLE;
				} else {
					removedSingleSamples[key] = sample;
				}
			}
		}		
		
		/// <summary>
		/// Sorting runs at once outside an update and is deferred to EndExperimentUpdate inside
		/// one.
		/// </summary>
		internal void OnSamplesChanged()
		{
			lock (this.SyncRoot) {
				if (experimentUpdateCount == 0)
					SortAndUpdateSamples();
				else
					samplesChanged = true;
			}
		}

		internal void clearRemovedExperimentInfo()
		{
			lock (this.SyncRoot) {
				removedSamples.Clear();
				removedSingleSamples.Clear();
			}
		}

		/// <summary>
		/// Per-interface snapshot keyed by identifier holding lock type, whether the user may
		/// remove it and the device information; CreateResultsDocument inserts it as 'devices'.
		/// </summary>
		private DataSet devInfos = new DataSet();

		/// <summary>
		/// Does nothing before start. Without forceUpdate an interface already recorded is kept as
		/// it is, so only newly added interfaces are read; EndExperiment forces a full refresh.
		/// </summary>
		private void UpdateDeviceInfos(bool forceUpdate) {
			lock (this.SyncRoot) {
				if (!isExperimentStarted)
					return;
				foreach(DeviceInterfaceEntry diEntry in devInterfaceEntries) {
					DeviceInterface di = diEntry.DeviceInterface;
					string key = di.getIdentifier();
					if (devInfos.exists(key)) {
						if (forceUpdate) {
							devInfos.removeValue(key);
						} else {
							continue;
						}
					}
					SerializableValue svInfo = di.GetDeviceInformation();
					DataSet ds = new DataSet();
					ds.setInteger("lockType", "Lock type", (int)diEntry.RequestLock);
					ds.setBoolean("userControlled", "User controlled", diEntry.AllowRemove);

					if (svInfo != null) {
						ds.addValue(svInfo.Value, "devInfo", "Device info");
					}
					string name = diEntry.Name;
					devInfos.addValue(ds, key, name);
				}
			}
		}

		/// <summary>
		/// Enters SyncRoot and keeps it until the matching EndExperimentUpdate, so other threads
		/// stay blocked for the whole update. The outermost call also write-locks the results.
		/// Example: two nested calls raise the count to 2, and the deferred work runs only when
		/// both have been released.
		/// </summary>
		public UpdateLock BeginExperimentUpdate() {
			Monitor.Enter(this.SyncRoot);
			if (experimentUpdateCount == 0 && headedResults != null)
				this.acquiredResultsLock = this.headedResults.Value.Lock(LockType.WRITE);
			experimentUpdateCount++;
			return new UpdateLock(this);
		}

		/// <summary>
		/// At count zero runs the deferred work in order: sort and rename entries and tell the
		/// controller, sort samples, rename and sort added values, raise queued history events,
		/// then drop the results lock. The device-interface change event fires only after the
		/// monitor is exited.
		/// </summary>
		private void EndExperimentUpdate() {
			DeviceInterfaceEntry[] newEntries = null;
			experimentUpdateCount--;
			if (experimentUpdateCount == 0) {
				if (deviceInterfacesChanged) {
					SortAndUpdateDeviceInterfaceEntries();

					controller.OnDeviceInterfacesChanged();
					newEntries = this.GetDeviceInterfaceEntries();
				}
				deviceInterfacesChanged = false;
				if (samplesChanged)
					SortAndUpdateSamples();
				samplesChanged = false;
				SortAndUpdateAddedValues();
				for (int i = 0; i < changedHistoriesAccessors.Count; i++) {
					DIDataAccessor accessor = (DIDataAccessor) changedHistoriesAccessors[i];
					accessor.InvokeExtractedHistoriesChanged();
				}
				changedHistoriesAccessors.Clear();

				if (this.acquiredResultsLock != null) {
					this.acquiredResultsLock.Unlock();
				this.acquiredResultsLock = null;
				}
			}

			// One exit per update level, pairing with the Monitor.Enter in BeginExperimentUpdate.
			Monitor.Exit(this.SyncRoot);

			if (newEntries != null)
				this.NotifyDeviceInterfacesChanged(newEntries);
			this.UpdateDeviceInfos(false);
		}


		#endregion

		#region --- IExperiment - Read Only Properties
		
		public ExperimentInfo ExperimentInfo {
			get {
				using(this.BeginView()) {
					return expInfo;
				}
			}
		}

		/// <summary>
		/// Goes through BeginView, so reading the state needs view rights and takes SyncRoot; the
		/// autosave loop reads it this way on each pass.
		/// </summary>
		public ExperimentState ExperimentState
		{
			get
			{
				using (this.BeginView()) {
					return experimentState;
				}
			}
		}

		public bool IsDeviceInterfacesRecreated {
			get {
				using (this.BeginView()) {
					return this.deviceInterfacesRecreated;
				}
			}
		}

		
		public bool IsDiscarded
		{
			get {
				using (this.BeginView()) {
					return discarded;
				}
			}
		}

		/// <summary>
		/// True until the experiment is discarded or turned into a results document.
		/// </summary>
		public bool IsActive {
			get {
				using (this.BeginView()) {
					return !discarded && !resultsCreated;
				}
			}
		}

		public bool IsResultsDocumentCreated
		{
			get {
				using (this.BeginView()) {
					return resultsCreated;
				}
			}
		}

		public string ResultsName {
			get {
				using(this.BeginView()) {
					return this.Name;
				}
			}
		}
		
		public Guid ExperimentId
		{
			get {
				using (this.BeginView()) {
					return experimentId;
				}
			}
		}

		/// <summary>
		/// The loggers are rebuilt and the results file id follows the new id.
		/// </summary>
		private void SetExperimentId(Guid value)
		{
			experimentId = value;
			InitLoggers();
			if (this.headedResults != null)
				this.headedResults.FileId = value;
		}
		
		public DataSet ResultsData
		{
			get {
				using (this.BeginView()) {
					return headedResults.Value;
				}
			}
		}
	
		public HeadedValue HeadedResults
		{
			get {
				using (this.BeginView()) {
					return headedResults;
				}
			}
		}

		#endregion
				
		#region --- Helper methods for DeviceInterfaceEntries

		/// <summary>
		/// Index-based access to devInterfaceEntries with no locking of its own; indexes change
		/// whenever SortAndUpdateDeviceInterfaceEntries reorders the list.
		/// </summary>
		internal int NumDevInterfaceEntries {
			get {
				return devInterfaceEntries.Count;
			}
		}

		internal DeviceInterfaceEntry DevInterfaceEntryAt(int index) {
			return devInterfaceEntries[index];
		}

		private DIDataAccessor AccessorAt(int index) {
			return (DIDataAccessor) DevInterfaceEntryAt(index).Accessor;
		}

		private DeviceInterface DevInterfaceAt(int index) {
			return DevInterfaceEntryAt(index).DeviceInterface;
		}
		#endregion
		
		#region --- IExperiment - Read Write Accessors
		
		/// <summary>
		/// The setter updates both the string and operatorValue, which is the same object as the
		/// results' administrative.operator.
		/// </summary>
		public string Operator
		{
			get {
				using (this.BeginView()) {
					return _operator;
				}
			}
			set {
				using (this.BeginChange()) {
					_operator = value;
					this.operatorValue.Set(value);
				}
			}
		}

		

		public double getExperimentStart()
		{
			using (this.BeginView()) {
				return experimentStartTime;
			}
		}

		public double getActualExperimentStart()
		{
			using (this.BeginView()) {
				return actualExperimentStartTime;
			}
		}

		/// <summary>
		/// A valid explicit origin wins. When it becomes invalid, the shared time value falls back
		/// to the experiment start once started, else to zero. Every extracted table and event
		/// vector refers to this one TimeValue as timeOrigin, so a change moves them all. Example:
		/// clearing it after a start at time T sets the value to T.
		/// </summary>
		public DoubleEx ExtractedSignalsTimeOrigin {
			get {
				using (this.BeginView()) {
					return this.extractedSignalsTimeOrigin;
				}
			}
			set {
				using (this.BeginChange()) {
					if (this.extractedSignalsTimeOrigin != value) {
						this.extractedSignalsTimeOrigin = value;
						
						if (this.extractedSignalsTimeOrigin.Valid)
							this.extractedSignalTimeOriginValue.Set(this.extractedSignalsTimeOrigin.Value);
						else if(isExperimentStarted)
							this.extractedSignalTimeOriginValue.Set(this.experimentStartTime);
						else 
							this.extractedSignalTimeOriginValue.Set(0.0);
					}
				}
			}
		}

		private DoubleEx extractedSignalsTimeOrigin;

		/// <summary>
		/// The single TimeValue instance placed as timeOrigin into the info of every extracted
		/// destination.
		/// </summary>
		internal TimeValue ExtractedSignalTimeOriginValue {
			get {
				return extractedSignalTimeOriginValue;
			}
		}
		private TimeValue extractedSignalTimeOriginValue;



		#endregion

		#region --- Helper Methods
		
		/// <summary>
		/// An explicit extracted-signals origin overrides the experiment start; with neither, the
		/// headed value is left unchanged. Example: started at T with explicit origin O, the header
		/// gets O.
		/// </summary>
		private void SetTimeOrigin(HeadedValue hv) 
		{
			double? timeOrigin = null;
			if (isExperimentStarted)
				timeOrigin = experimentStartTime;
			if (extractedSignalsTimeOrigin.Valid)
				timeOrigin = extractedSignalsTimeOrigin.Value;
			if (timeOrigin.HasValue)
				hv.setTimeOrigin(timeOrigin.Value);
		}
		#endregion

		#region --- Autosave methods

		/// <summary>
		/// With immediate, writes a full snapshot synchronously to a new temporary file in the
		/// autosave folder, deletes the previous autosave and, while running, commits huge
		/// histories; an IOException keeps the previous autosave. Without immediate it acts only
		/// while running, staging the snapshot for the autosave thread and waking it.
		/// </summary>
		public void Autosave(bool immediate)
		{
			using (this.BeginChange()) {
			if (experimentState != ExperimentState.Running && !immediate)
				return;

			if (immediate) {
				HeadedValue hv = new HeadedValue(CreateExperimentData(true));
				if (isExperimentStarted)
						SetTimeOrigin(hv);
					string fileName = GetAutoSaveName();
					if (fileName != null) {
						try {
							HeadedValue.writeHeadedValue(fileName, hv,
								AutosaveFileHeader, false );
							// The old file is deleted only after the new one is written, so a
							// failed write leaves the previous autosave in place.
							if (currentAutoSaveName != null)
								System.IO.File.Delete(currentAutoSaveName);
							this.currentAutoSaveName = fileName;
							if(experimentState == ExperimentState.Running)
								CommitHugeHistories();
						} catch (IOException) {
							fileName = null;
						}
					}
			} else {
				autoSaveData = CreateExperimentData(true);
				autoSaveEvent.Set();
			}
		}
		}
		
		/// <summary>
		/// Seconds between periodic autosaves; zero turns periodic saves off, since RunAutosave
		/// tests autoSaveInterval != 0. Setting it restarts the countdown from now.
		/// </summary>
		public int AutosaveInterval
		{
			get {
				lock(this.SyncRoot) {
					return autoSaveInterval;
				}
			}
			set {
				lock(this.SyncRoot) {
					autoSaveInterval = value;
					nextAutoSaveTime = DateTime.Now + TimeSpan.FromSeconds(autoSaveInterval);
				}
			}
		}

		/// <summary>
		/// Can be assigned once; assigning again while a name is set throws.
		/// </summary>
		internal string CurrentAutosaveName {
			get {
				return currentAutoSaveName;
			}
			set {
				if(currentAutoSaveName != null)
					throw new InvalidOperationException("Cannot change an initialized autosave name");
				currentAutoSaveName = value;
			}
		}

		/// <summary>
		/// A server process uses RunningExperiments under the common application data folder, a
		/// client uses RunningClientExperiments under its own application data folder.
		/// ValidateFolderPath's result is returned, and GetAutoSaveName checks it for null.
		/// </summary>
		public static string AutoSaveFolder {
			get
			{
				String autosaveFolder;

				if (LabAssistantCore.IsServer)
					autosaveFolder = LabAssistantSettings.CommonApplicationDataFolder + "\\RunningExperiments\\";
				else
					autosaveFolder = LabAssistantSettings.ApplicationDataFolder + "\\RunningClientExperiments\\";
				autosaveFolder = FileUtilities.ValidateFolderPath(autosaveFolder, true);
				return autosaveFolder;
			}
		}

		private static string GetAutoSaveName()
		{
			String autosaveFolder = AutoSaveFolder;
			string fileName = null;

			if (autosaveFolder != null)
				fileName = FileUtilities.getTempFileName(autosaveFolder);
			return fileName;
		}

		/// <summary>
		/// Autosave thread loop, running while the state is Running. The snapshot is taken under
		/// SyncRoot, the file is written outside it so slow disk writes do not block the
		/// experiment, and the result is swapped in under SyncRoot again. Each pass waits up to a
		/// second, less when autoSaveEvent is set.
		/// </summary>
		private void RunAutosave()
		{
			using(this.BeginChangeInternal()) {
			while( this.ExperimentState == ExperimentState.Running ) {
				HeadedValue newAutoSave = null;
				string oldSaveName = currentAutoSaveName;
				lock (this.SyncRoot) {
					// && binds tighter than ||, so a snapshot is taken when the interval is
					// non-zero and due, or whenever staged data waits. Example: with interval 0,
					// Autosave(false) still leads to a save.
					if (autoSaveInterval != 0 && DateTime.Now > nextAutoSaveTime || autoSaveData != null) {
						if (autoSaveData != null) {
							newAutoSave = new HeadedValue(autoSaveData);
							autoSaveData = null;
						} else {
							newAutoSave = new HeadedValue(CreateExperimentData(true));
						}
						if(isExperimentStarted)
							SetTimeOrigin(newAutoSave);
					}
				}

				string newAutoSaveName = null; 
				if (newAutoSave != null) {
					newAutoSaveName = GetAutoSaveName();
					if (newAutoSaveName != null) {
						try {
							HeadedValue.writeHeadedValue(newAutoSaveName, newAutoSave,
								AutosaveFileHeader, false );
						}  catch (IOException e) {
							// The failure is reported and this pass's file dropped;
							// nextAutoSaveTime still advances, so the next try comes a full
							// interval later.
							ExceptionManager.UnexpectedException(e, true);
							newAutoSaveName = null;
						}
					}
				}
				
				lock (this.SyncRoot) {
					if (newAutoSave != null) {
						// If currentAutoSaveName changed while writing, an immediate Autosave
						// produced its own file meanwhile, so the file just written is deleted
						// instead of replacing it.
						if (currentAutoSaveName == oldSaveName) {
							if (newAutoSaveName != null) {
								if (currentAutoSaveName != null)
									System.IO.File.Delete(currentAutoSaveName);
								currentAutoSaveName = newAutoSaveName;
								if(experimentState == ExperimentState.Running)
									CommitHugeHistories();
							}
						} else {
							if (newAutoSaveName != null) {
								System.IO.File.Delete(newAutoSaveName);
							}
						}
						nextAutoSaveTime = DateTime.Now + TimeSpan.FromSeconds(autoSaveInterval);
					}
				}

				// Wait 1s or until an event is set saying time to shut down
				autoSaveEvent.WaitOne(1000, true);
			}
			}
		}

		private DateTime nextAutoSaveTime;

		public const string AutosaveFileHeader = "Lab Assistant Autosaved Experiment";

		#endregion

		#region --- Device Interface entry (init/shutdown)

		/// <summary>
		/// Passed to table extractors; started at below-normal priority after initialisation or
		/// resume, stopped in CleanupRunning and Dispose.
		/// </summary>
		private SequentialWorker sequentialWorker;

		/// <summary>
		/// Set by StartExperiment and RestorePendingResumeExperimentState and not reset at end, so
		/// the end time, audit numbers and time origins still apply after the state leaves Running.
		/// </summary>
		private bool isExperimentStarted = false;

		private void ActivateSequentialWorker() {
			sequentialWorker.Start(System.Threading.ThreadPriority.BelowNormal, true, "Experiment");
		}

		/// <summary>
		/// Inits an entry at most once until it is de-initialised; no lock is taken here.
		/// </summary>
		internal void TrigInitDeviceInterface(DeviceInterfaceEntry entry)
		{
			if (initedDeviceInterfaces.ContainsKey(entry))
				return;
			initedDeviceInterfaces.Add(entry, true);
			controller.InitDeviceInterface(entry);
		}

		internal void TrigInitAllDeviceInterfaces()
		{
			for (int i = 0; i < devInterfaceEntries.Count; i++) {
				TrigInitDeviceInterface(devInterfaceEntries[i]);
			}
		}
		internal void TrigDeInitDeviceInterface(DeviceInterfaceEntry entry)
		{
			if (!initedDeviceInterfaces.ContainsKey(entry))
				return;
			initedDeviceInterfaces.Remove(entry);
			controller.DeInitDeviceInterface(entry);
		}

		/// <summary>
		/// Requires Initialising, moves to Initialised and notifies controller and listeners under
		/// SyncRoot, then starts the sequential worker after releasing it.
		/// </summary>
		private void NotifyExperimentInitialised()
		{
			lock (this.SyncRoot) {
			if (experimentState != ExperimentState.Initialising)
				throw new InvalidOperationException("Experiment is not being initialized");
			experimentState = ExperimentState.Initialised;
				controller.InvokeOnExperimentInitialised();			
				experimentInitialized.Invoke(this, EventArgs.Empty);
			} 
			ActivateSequentialWorker();
		}

		/// <summary>
		/// Inits every current entry before announcing the Initialised state.
		/// </summary>
		public void GoStateInitialised() {
			for(int i=0; i < devInterfaceEntries.Count; i++) {
				TrigInitDeviceInterface(devInterfaceEntries[i]);
			}
			NotifyExperimentInitialised();
		}

		/// <summary>
		/// From Initialising it first passes through Initialised; from Initialised it starts; in
		/// any other state it does nothing. The start is the saved start of a resumed experiment,
		/// so new data lines up with data from before the interruption, else now. Added values
		/// start extracting, the controller hears before the state becomes Running, then times,
		/// audit start number, autosave thread and device infos are set up and listeners told.
		/// </summary>
		public void StartExperiment()
		{
			lock(this.SyncRoot) {
				if(experimentState == ExperimentState.Initialising)
					this.GoStateInitialised();
			if (experimentState == ExperimentState.Initialised) {
				AbsTime start = (resumeTimes != null) ? AbsTime.FromDouble(resumeTimes.startTime) : AbsTime.Now;
				for (int i = 0; i < devInterfaceEntries.Count; i++) {
					foreach (AddedValue av in AccessorAt(i).addedValues.Values) {
						try {
							av.Start(start);
						} catch (DataSetException e) {
							Unexpected.exception(e);
						}
					}
				}
				// After a resume two comments mark the gap, one at the last save time and one at
				// now.
				if (resumeTimes != null) {
					AddComment(AbsTime.FromDouble(resumeTimes.saveTime), LabAssistantResources.GetDefaultString("experimentInterrupted"));
					AddComment(AbsTime.FromDouble(AbsTime.Now.ToDouble()), LabAssistantResources.GetDefaultString("experimentRestarted"));
				}
				controller.InvokeOnExperimentAboutToStart();
				isExperimentStarted = true;
				experimentState = ExperimentState.Running;
					experimentStartTime = start.ToDouble();
					actualExperimentStartTime = start.ToDouble();
				// The extracted-signal origin follows the start only while no explicit origin is
				// set.
				if(!extractedSignalsTimeOrigin.Valid)
					extractedSignalTimeOriginValue.Set(start);

				ResultsData.setTime("experimentInfo.startTime", start.ToDouble());
				SetTimeOrigin(headedResults);
				try {
					long auditStartEntryNo = GaltaVan.LabAssistant.Security.AuditManager.Current.GetCurrentEntryNo();
					this.ResultsData.SetLong("experimentInfo.auditStartEntryNo", auditStartEntryNo);
				} catch (Exception ex) {
					if (ExceptionManager.IsCommunicationException(ex)) {
						dbgLogger.Error("Failed to retrieve audit sequence no.", ex);
					} else {
						throw;
					}
				}
				
				// The autosave thread starts after the state is Running, because its loop ends as
				// soon as it sees any other state.
				nextAutoSaveTime = DateTime.Now + TimeSpan.FromSeconds(autoSaveInterval);
				autoSaveThread = new ThreadEx(new ThreadStart(RunAutosave)).Thread;
				autoSaveThread.Name = "Experiment Autosaver";
				autoSaveThread.Start();

				UpdateDeviceInfos(false);

				if (resumeTimes == null) {
					standardLogger.Info("Experiment started.");
				} else {
					standardLogger.Warn("Experiment has been resumed after being unexpectedly interrupted.");
				}

				controller.OnExperimentStarted();
				experimentStarted.Invoke(this, EventArgs.Empty);
				NotifyExperimentStartChanged(start);
			}
			}
			
		}

		/// <summary>
		/// Moves the start of a running experiment to a time not in the future; a later time is
		/// ignored. Each added value restarts from the later of its own start and the new one.
		/// Example: new start 900 and an added value whose own start is 950 restart it from 950.
		/// The start-changed event fires after SyncRoot is released.
		/// </summary>
		public void SetExperimentStart(double startTime)
		{
			AbsTime newAbsoluteStartTime = AbsTime.Undefined;

			lock(this.SyncRoot) {
			if (experimentState != ExperimentState.Running) {
				if(!isExperimentStarted) {
					throw new InvalidOperationException("Cannot set experiment start on an ended experiment.");
				} else {
					StartExperiment();
				}
			}
			if ( startTime <= AbsTime.GetDoubleAbsoluteTime() && 
				 experimentState == ExperimentState.Running ) {
				this.experimentStartTime = startTime;
				if(!extractedSignalsTimeOrigin.Valid)
					extractedSignalTimeOriginValue.Set(startTime);
				ResultsData.setTime("experimentInfo.startTime", startTime);
					newAbsoluteStartTime = AbsTime.FromDouble(this.experimentStartTime);
				SetTimeOrigin(headedResults);
					for(int i=0;  i < devInterfaceEntries.Count; i++)  {
						DIDataAccessor accessor = AccessorAt(i);
						foreach (AddedValue av in accessor.addedValues.Values) {
							av.Restart(AbsTime.FromDouble(startTime));
						}
					}
			}
			}
			if(newAbsoluteStartTime.Valid)
				this.NotifyExperimentStartChanged(newAbsoluteStartTime);				
		}

		/// <summary>
		/// Applies the state saved in resume data instead of a normal start, and requires
		/// Initialising. A saved Running experiment restarts its added values from the saved start,
		/// marks the interruption and starts autosave; a saved Ended one runs the cleanup that
		/// stops extraction and releases device locks. No controller or listener events are raised
		/// here.
		/// </summary>
		public void RestorePendingResumeExperimentState()
		{
			lock(this.SyncRoot) {
			if (experimentState != ExperimentState.Initialising)
				throw new InvalidOperationException();
			experimentState = pendingResumeExpState;
			AbsTime start = (resumeTimes != null) ? AbsTime.FromDouble(resumeTimes.startTime) : AbsTime.Now;
			isExperimentStarted = true;
				actualExperimentStartTime = start.ToDouble();
				experimentStartTime = start.ToDouble();
				if(!extractedSignalsTimeOrigin.Valid)
					extractedSignalTimeOriginValue.Set(start);
			ResultsData.setTime("experimentInfo.startTime", start.ToDouble());
			SetTimeOrigin(headedResults);
			if (pendingResumeExpState == ExperimentState.Running) {
				for (int i = 0; i < devInterfaceEntries.Count; i++) {
					foreach (AddedValue av in AccessorAt(i).addedValues.Values) {
						try {
							av.Start(start);
						} catch (DataSetException e) {
							Unexpected.exception(e);
						}
					}
				}
				if (resumeTimes != null) {
					AddComment(AbsTime.FromDouble(resumeTimes.saveTime), LabAssistantResources.GetDefaultString("experimentInterrupted"));
					AddComment(AbsTime.FromDouble(AbsTime.Now.ToDouble()), LabAssistantResources.GetDefaultString("experimentRestarted"));
				}

				nextAutoSaveTime = DateTime.Now + TimeSpan.FromSeconds(autoSaveInterval);
				autoSaveThread = new ThreadEx(new ThreadStart(RunAutosave)).Thread;
				autoSaveThread.Name = "Experiment Autosaver";
				autoSaveThread.Start();
			} else if (pendingResumeExpState == ExperimentState.Ended) {
				CleanupRunning();
			}
			}
		}

		public ExperimentState PendingResumeExperimentState {
			get {
				return pendingResumeExpState;
			}
		}

		/// <summary>
		/// Stops the sequential worker, then, inside one update, stops every added value of each
		/// accessor and releases its device lock, printing the time each accessor took to the
		/// console.
		/// </summary>
		private void CleanupRunning()	 {
			sequentialWorker.Stop();
			using(BeginExperimentUpdate()) {
				Stopwatch stopWatch = new Stopwatch();
				for(int i=0; i< devInterfaceEntries.Count; i++)
				{		
					stopWatch.Reset();
					stopWatch.Start();
					DeviceInterfaceEntry entry = devInterfaceEntries[i];
					DIDataAccessor accessor = (DIDataAccessor) entry.Accessor;
					foreach (AddedValue av in accessor.addedValues.Values) {
						av.Stop();
					}
					accessor.ReleaseLock();
					stopWatch.Stop();
					Console.WriteLine(string.Format("Remove accessor time: " + stopWatch.Elapsed.TotalSeconds, new object[0]));
				}
			}


			// All inited/added value extractors are now complete so we can tell the huge
			// history builders that no more values will be added.
			ConcludeHugeHistory();
		}

		/// <summary>
		/// Does nothing once Ended or Reducing. Device infos are refreshed before cleanup, while
		/// interfaces are still locked. If the experiment had started, end time and audit end
		/// number are recorded, the state becomes Ended, the autosave thread is woken so its loop
		/// exits, and a final autosave and commit follow. Controller and listeners are told in
		/// either case.
		/// </summary>
		public void EndExperiment(bool forcedEnd) {
			lock(this.SyncRoot) {
			if (experimentState != ExperimentState.Ended && experimentState != ExperimentState.Reducing) 
			{
				UpdateDeviceInfos(true);

				CleanupRunning();
				if(isExperimentStarted) {
					double doubleEndTime = AbsTime.GetDoubleAbsoluteTime();

					SetExperimentEnd(doubleEndTime);
						UpdateAuditEndEntryNo();
					experimentState = ExperimentState.Ended;
					autoSaveEvent.Set();
					autoSaveThread = null;
					// Runs after the state is Ended, so the commit inside Autosave is skipped and
					// done explicitly on the next line.
					Autosave(true);
					CommitHugeHistories();
					standardLogger.Info("Experiment ended.");
				}
				controller.OnExperimentEnded(forcedEnd);
				experimentEnded.Invoke(this, EventArgs.Empty);
			}
			}
		}

		/// <summary>
		/// Stops the experiment but keeps its files: a running experiment gets a last autosave,
		/// including a huge-history commit, before the state becomes Ended; it is then marked
		/// discarded, removed from the manager and its device locks and sponsors released. No
		/// controller events fire and the autosave file stays.
		/// </summary>
		public void ShutDownExperiment()
		{
			lock (this.SyncRoot) {
				CleanupRunning();

				if (experimentState == ExperimentState.Running)
					Autosave(true);
				experimentState = ExperimentState.Ended;
				autoSaveEvent.Set();
				autoSaveThread = null;
				discarded = true;
				ExperimentManager.Local.RemoveExperiment(this);
				// We shouldn't delete the file, but instead leave it
				// to the session watcher to detect that the client is not
				// online anymore
				ReleaseDeviceInterfaceEntries();
			}
		}

		/// <summary>
		/// Ends without results: stops extraction, removes the experiment from the manager, tells
		/// the controller it ended forcibly and was discarded, deletes the autosave file, notifies
		/// listeners and disposes, which also deletes the huge-history file.
		/// </summary>
		public void DiscardExperiment()
		{
			lock(this.SyncRoot) {
				CleanupRunning();
				experimentState = ExperimentState.Ended;
				autoSaveEvent.Set();
				autoSaveThread = null;
				discarded = true;
				ExperimentManager.Local.RemoveExperiment(this);
				controller.OnExperimentEnded(true);
				controller.OnExperimentDiscarded();
				if (this.currentAutoSaveName != null) {
					System.IO.FileInfo fi = new System.IO.FileInfo(currentAutoSaveName);
					fi.Delete();
				}
				experimentEnded.Invoke(this, EventArgs.Empty);
				this.Dispose();
			}
		}
		
		#endregion

		#region --- Post Experiment Processing

		private void HugeHistoryProgressReport(double val) {
			this.SetHugeReductionProgress(val);
		}

		/// <summary>
		/// Runs on the reducer thread inside the experiment's session; progress is reported through
		/// HugeHistoryProgressReport, and ReductionFinished is set before the controller is told.
		/// </summary>
		private void PerformReduction() {
			using(SessionTracker.BeginSession(this.SessionId, SecurityContextIds.Experiment)) {
				DelegateProgressListener progressListener = new DelegateProgressListener(new ProgressReportHandler(HugeHistoryProgressReport));
				HugeReducer.PerformReduction(controller, progressListener);
				m_reductionFinished = true;
				controller.InvokeOnReductionComplete();
			}
		}

		private bool m_reductionFinished;

		public bool ReductionFinished {
			get {
				using(this.BeginView()) {
					return m_reductionFinished;
				}
			}
		}

		/// <summary>
		/// Allowed only from Ended; a second call while Reducing returns quietly. The state and
		/// notifications change before the lowest-priority reducer thread starts.
		/// </summary>
		public void StartHugeReducer()
		{
			lock(this.SyncRoot) {
			if (experimentState == ExperimentState.Reducing)
				return;
			else if (experimentState != ExperimentState.Ended)
				throw new InvalidOperationException("Invalid experiment state");

			experimentState = ExperimentState.Reducing;
			controller.InvokeOnReductionStarted();
			reductionStarted.Invoke(this, EventArgs.Empty);

			ThreadEx thrd = new ThreadEx(new ThreadStart(this.PerformReduction));
				thrd.Priority = System.Threading.ThreadPriority.Lowest;
			thrd.Start();
			}
		}

		#endregion

		#region --- Resulting Document and Cleanup

		/// <summary>
		/// The clone keeps the file and revision ids of the live results and gets the current time
		/// origin.
		/// </summary>
		private HeadedValue CloneResults()
		{
			DataSet clonedData = (DataSet) headedResults.Value.Clone();
			HeadedValue clonedResults = new HeadedValue(clonedData, headedResults.FileId,
				headedResults.RevisionId);
			this.SetTimeOrigin(clonedResults);
			return clonedResults;
		}

		/// <summary>
		/// Ends a still running experiment first; discarded or already converted experiments return
		/// at once. When server save is allowed, a signature is mandatory and the file is in the
		/// connected results database, the document is committed there; otherwise it is written to
		/// a unique file in the pending-download folder (server) or a temporary file (client) and
		/// registered with the results manager. Success removes the experiment, deletes its
		/// autosave and disposes it; failure fires only the failure event.
		/// </summary>
		public void CreateResultsDocument(bool show)
		{
			lock(this.SyncRoot) {
			if (experimentState == ExperimentState.Running)
				EndExperiment(true);
			 if (discarded)
				return;
			if (resultsCreated)
				return;

				controller.UpdateControllerSettings();

				HeadedValue clonedResults = CloneResults();

				DataSet data = clonedResults.Value;
				try {

					if(data.exists("devices")) {
						dbgLogger.Warn("Devices dataset already added.");
						data.removeValue("devices");
					}
					// Inserted at position 1, right after experimentInfo, the first value in data
					// built by createDefaultExperimentData; an existing devices set is replaced.
					data.insertValueAt(devInfos, "devices",
						LabAssistantResources.GetDefaultString("devices"), 1);
					// Set end time if it wasn't set during reduction (happens if
					// the experiment is ended after a save/resume)
					if (!data.HasDefinedTime("experimentInfo.endTime"))
						data.setTime("experimentInfo.endTime", AbsTime.Now.ToDouble());
				}
				catch(Exception e)
				{
					ExceptionManager.UnexpectedException(e);
					if(ExceptionManager.IsFatalException(e))
						throw;
				}
				AbstractFile expFile = File;
				AbstractFile resultsFile = null;
				ResultsInfo resultsInfo = null;
				Guid saveClientGuid = this.SaveClientGuid;
				ResultsDocument resDoc = null;
				if(AllowServerSave && requestedSignature == RequestedSignature.Mandatory) {
					DbFile dbExpFile = expFile as DbFile;
					if(dbExpFile != null) {
						using(ResultsDbConnector dbCon = ResultsDbConnector.Create()) {
							IResultsDatabase db = dbCon.ResultsDb;
							if( db != null && dbCon.ResultsDbGuid == dbExpFile.ResultsDbGuid) {
								resDoc = new ResultsDocument(expFile, clonedResults, null, false);
								try {
									resDoc.Commit();
									resultsFile = expFile;
									saveClientGuid = Guid.Empty; // Already saved in the database. 
																// Importing client shouldn't gather the results...
									resultsCreated = true;
								} catch(Exception e) {
									standardLogger.Error(String.Format("Failed to commit results document '{0}'", expFile.Name), e);
								}
							}
						}
					}
				}

				if(!resultsCreated) {	// Results file wasn't created in database yet, so we will create a normal result file instead.
					try {
						string filePath;
						if (LabAssistantCore.IsServer) {
							string experimentsPath = LabAssistantSettings.PendingDownloadResultsFolder;
							experimentsPath = FileUtilities.ValidateFolderPath(experimentsPath, true);
							if (experimentsPath == null)
								throw new IOException("Invalid path specified for PendingDownloadResultsFolder");
							filePath = Path.Combine(experimentsPath, expFile.Name);
							filePath = FileUtilities.CreateUniqueFilePath(filePath);
						} else {
							filePath = System.IO.Path.GetTempFileName();
						}
						resultsFile = new DiskFile(filePath);
						resultsInfo = new ResultsInfo(clonedResults, expFile.Name, filePath,
							this.SaveClientName, this.SaveClientGuid, expFile,
							requestedSignature, experimentOwner, GetChangeUsers());
						standardLogger.Info(String.Format( "clonedResults has a value count of {0}.",
							clonedResults.Value.Count));
						if(resDoc == null) {
							resDoc = new ResultsDocument(resultsFile, clonedResults, null, false);
						}
						resDoc.Commit();

						standardLogger.Info(String.Format(
							"ResultsFile size is {0} bytes.",
							FF.GetFileSize(resultsFile.FullName)));

						resultsCreated = true;
					} catch(Exception) {
						resultsDocumentCreationFailed.Invoke(this, new ResultsDocumentCreatedEventArgs(ExperimentId, expFile, saveClientGuid));
					}
				}

				if(resultsCreated) {
					if(resultsInfo != null)
						ResultsManager.AddResults(resultsInfo);
				standardLogger.Info("Results document created.");
				controller.OnResultsDocumentCreated();
					resultsDocumentCreated.Invoke(this, new ResultsDocumentCreatedEventArgs(ExperimentId, expFile, saveClientGuid));
					Thread.Sleep(100);

				ExperimentManager.Local.RemoveExperiment(this);
				if (this.currentAutoSaveName != null) {
					System.IO.FileInfo fi = new System.IO.FileInfo(currentAutoSaveName);
					fi.Delete();
				}
				Dispose();
			}
		}
		}

		private ResultsDocumentCreatedEventDispatcher resultsDocumentCreated = 
			new ResultsDocumentCreatedEventDispatcher();
		public ResultsDocumentCreatedEventHandlerCollection ResultsDocumentCreated {
			get {
				return resultsDocumentCreated.Collection;
			}
		}

		private ResultsDocumentCreatedEventDispatcher resultsDocumentCreationFailed =
			new ResultsDocumentCreatedEventDispatcher();
		public ResultsDocumentCreatedEventHandlerCollection ResultsDocumentCreationFailed {
			get {
				return resultsDocumentCreationFailed.Collection;
			}
		}

		/// <summary>
		/// Takes only SyncRoot, with no rights check; zero until an end time has been set.
		/// </summary>
		public double getExperimentEnd()
		{
			double doubleEndTime;
			lock(this.SyncRoot) {
				doubleEndTime = experimentEndTime;
			}
			return doubleEndTime;
		}


		private void SetExperimentEnd(double endTime)
		{
			lock (this.SyncRoot) {
				this.experimentEndTime = endTime;
				ResultsData.setTime("experimentInfo.endTime", endTime);
			}
		}

		/// <summary>
		/// Failures only produce a warning, so ending carries on; HasHugeHistories goes through
		/// BeginView and so needs view rights.
		/// </summary>
		private void ConcludeHugeHistory() {
			if(!HasHugeHistories)
				return;
			string filename = SectoredFilename;
			if(filename != null) {
				try {
					SectoredFileSystemManager.ReleaseWriteRight(filename);
				} catch(Exception e) {
					dbgLogger.Warn("Failed to conclude huge history", e);
				}
			}
		}

		/// <summary>
		/// Files in the HugeHistories folder last written less than this long ago are kept unless
		/// evenRecent is set.
		/// </summary>
		private static readonly TimeSpan hugeHistoryLingerDuration = TimeSpan.FromDays(30);

		internal void DeleteHugeHistory() {
			if(!HasHugeHistories)
				return;
			string filename = SectoredFilename;
			if(filename != null) {
				try {
					SectoredFileSystemManager.DeleteFileSystem(filename);
				} catch(Exception e) {
					dbgLogger.Error("Failed to delete huge history \"" + filename + "\"", e);
				}
			}
		}

		/// <summary>
		/// Example: with evenRecent false, a file last written 10 days ago stays and one written 40
		/// days ago is deleted. A file that cannot be deleted is logged and skipped.
		/// </summary>
		public static void DeleteAllHugeHistories(bool evenRecent) {
			try {
				DateTime currentTime = DateTime.Now;
				string filename = LabAssistantSettings.CommonApplicationDataFolder + "\\HugeHistories";
				foreach(string file in System.IO.Directory.GetFiles(filename, "*.*")) {
					try {
						if(!evenRecent) {
							DateTime fileTime = System.IO.File.GetLastWriteTime(file);
							TimeSpan dif = currentTime - fileTime;
							if(dif < hugeHistoryLingerDuration)
								continue;
						}
						System.IO.File.Delete(file);
					} catch (Exception) {
						LabAssistantCore.StandardLogger.Error("Failed to delete file: \"" + file + "\"");
					}
				}
			} catch(Exception) {}	// The folder may no longer exist, or we don't have the rights.
		}

		/// <summary>
		/// Drops the server sponsors and device locks of every entry; the entries themselves stay
		/// in the list.
		/// </summary>
		private void ReleaseDeviceInterfaceEntries() {
			for (int i = 0; i < devInterfaceEntries.Count; i++) {
				DeviceInterfaceEntry diEntry = devInterfaceEntries[i];
				ServerSponsoredMbrObject.RemoveSponsorFrom(diEntry.DeviceInterface);
				DIDataAccessor accessor = diEntry.Accessor as DIDataAccessor;
				if (accessor != null) {
					accessor.ReleaseLock();
					ServerSponsoredMbrObject.RemoveSponsorFrom(accessor);
				}
			}
		}

		/// <summary>
		/// Guarded by isDisposed so repeated calls do nothing. Clearing RunSequenceSet first
		/// detaches its handlers and sponsor; then locks are released, the huge-history file
		/// deleted, the value server closed and the worker stopped.
		/// </summary>
		internal void Dispose() {
			lock (this.SyncRoot) {
				if (!isDisposed) {
					RunSequenceSet = null;
					ReleaseDeviceInterfaceEntries();
					DeleteHugeHistory();
					if(valueServer != null)
							valueServer.close();
					this.isDisposed = true;
					sequentialWorker.Stop();
				}
			}
		}
		#endregion


		#region --- Comments
		/// <summary>
		/// Comments are DataSetEvent entries stamped with the given time in dataSeries.comments,
		/// which is created as an EventVector on first use; the vector is write-locked only for the
		/// add.
		/// </summary>
		public void AddComment(AbsTime absTime, string comment)
		{
			lock (this.SyncRoot) {
			DataSet results = ResultsData;
			try {
				DataSet set = results.getDataSet("dataSeries");
				VectorValue vec = set.getValueWeak("comments") as VectorValue;
				if (vec == null) {
					vec = new VectorValue("EventVector");
					set.addValue(vec, "comments", LabAssistantResources.GetDefaultString("comments") );
				}
				AcquiredLock ac = vec.lockNonRecursive(LockType.WRITE);
				DataSetEvent commentEvent = new DataSetEvent(absTime);
				DataSetUtil.addLocalStringValue(commentEvent, "text", LabAssistantResources.GetDefaultString("text"), comment);
				vec.Add(commentEvent);
				ac.Unlock();
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
			} // lock
		}

		public void AddComment(string comment)
		{
			AddComment(AbsTime.Now, comment);
		}

		/// <summary>
		/// Null until the first comment has been added.
		/// </summary>
		public VectorValue getComments() 
		{
			DataSet results = ResultsData;
			DataSet set = results.getDataSet("dataSeries");
			return set.getValueWeak("comments") as VectorValue;
		}

		#endregion

		#region --- Series handling


		/// <summary>
		/// Only a table with no rows or a vector with no entries counts as empty; any other value
		/// is never treated as empty, so it is not hidden.
		/// </summary>
		private static bool isEmpty(Value value) {
			using (AcquiredLock l = value.lockNonRecursive(LockType.READ)) {
				if (value is TableValue) {
					return ((TableValue)value).getHeight() == 0;
				} else if (value is VectorValue) {
					return ((VectorValue)value).Count == 0;
				} else {
					return false;
				}
			}
		}
		

		/// <summary>
		/// Appends the interface identifier with no separator. Example: key 'temp' on interface
		/// 'dev7' gives 'tempdev7', used as the dataSeries key and the accessor's addedValues key.
		/// </summary>
		public static string getUniqueKeyOfValue(string key, DeviceInterface devInterface) {
			string interfaceKey = devInterface.getIdentifier();
			return key + interfaceKey;
		}

		public static string getUniqueValueName(string sourceName,
			DeviceInterface devInterface)
		{
			return string.Format(LabAssistantResources.GetDefaultString("uniqueExpValueName"),
				sourceName, devInterface.Name);
		}

		/// <summary>
		/// Linear search of the flat list; null when no value has that unique key.
		/// </summary>
		private AddedValue getAddedValue(string uniqueKey)
		{
			foreach( AddedValue av in addedValues ) {
				if (av.UniqueKey == uniqueKey)
					return av;
			}
			return null;
		}

		/// <summary>
		/// Text before the first dot of the type identifier. Example: 'Pump.Model2' gives 'Pump';
		/// an identifier without a dot is returned whole.
		/// </summary>
		private static string getBaseInterfaceType(DeviceInterface di)
		{
			string typeIdentifier = di.getTypeIdentifier();
			string baseType;
			int dotIndex = typeIdentifier.IndexOf('.');
			if (dotIndex >= 0) {
				baseType = typeIdentifier.Substring(0, dotIndex);
			} else {
				baseType = typeIdentifier;
			}
			return baseType;
		}

		/// <summary>
		/// One dataSeries value derived from a source: either a history extracted from device
		/// columns, with an extractor and huge-history builders, or a value added directly through
		/// AddDataSeriesValue. Only the first kind writes resume data.
		/// </summary>
		internal sealed class AddedValue
		{
			internal AddedValue(string uniqueKey, string destKey, string destLocalizedName,
				ColumnExtractionSpecifier[] columns, string heritage, DIDataAccessor accessor,
				AbsTime startTime, bool removable)
			{
				if (destKey == null)
					throw new ArgumentNullException("destKey");
				this.uniqueKey = uniqueKey;
				this.key = destKey;
				this.baseName = destLocalizedName;
				// The array is copied, so later changes to the caller's array do not reach this
				// value.
				this.columns = (ColumnExtractionSpecifier[]) columns.Clone();
				this.heritage = heritage;
				this.accessor = accessor;
				this.startTime = startTime;
				this.isHistory = true;
				this.removable = removable;
			}

			/// <summary>
			/// A plain data-series value: no accessor, not a history, and removable stays false.
			/// </summary>
			internal AddedValue(string uniqueKey, string destKey, string destLocalizedName,
				ColumnExtractionSpecifier[] columns, Value value)
			{
				this.uniqueKey = uniqueKey;
				key = destKey;
				this.columns = (ColumnExtractionSpecifier[]) columns.Clone();
				baseName = destLocalizedName;
				this.value = value;
				Heritage heritage = value.Heritage;
				if (heritage != null)
					this.heritage = heritage.ToString();
			}

			/// <summary>
			/// Reads what CreateResumeData wrote. Columns come from a vector of specifier data
			/// sets, or, when that is absent, from a sourceKeys string vector with one specifier
			/// per key. A missing startTime leaves startTime at its default.
			/// </summary>
			internal AddedValue(Value resumeData, DIDataAccessor accessor)
			{
				this.accessor = accessor;
				DataSet resumeAddedValue = (DataSet) resumeData;
				this.key = resumeAddedValue.getString("key");

				VectorValue columnSpecifiers = (VectorValue) resumeAddedValue.getValueWeak("columns");
				if(columnSpecifiers != null) {
					columns = new ColumnExtractionSpecifier[columnSpecifiers.Count];
					for(int i = 0; i < columns.Length; i++) {
						DataSet ds = (DataSet) columnSpecifiers[i];
						columns[i] = ColumnExtractionSpecifier.FromDataSet(ds);
					}
				} else {
					// Old method.
					StringVectorValue sourceKeys = (StringVectorValue) resumeAddedValue.getValue("sourceKeys");
					string[] sourceKeyStrings = new string[sourceKeys.Count];
					sourceKeys.CopyTo(sourceKeyStrings);
					columns = new ColumnExtractionSpecifier[sourceKeyStrings.Length];
					for(int i = 0; i < columns.Length; i++)
						columns[i] = new ColumnExtractionSpecifier(sourceKeyStrings[i]);
				}
				this.uniqueKey = resumeAddedValue.getString("uniqueKey");
				this.baseName = resumeAddedValue.getString("baseName");
				this.heritage = resumeAddedValue.getString("heritage");
				CDouble startTimeValue = resumeAddedValue.getFloat("startTime");
				if (startTimeValue != null)
					this.startTime = AbsTime.FromDouble(startTimeValue.doubleValue());
				this.removable = resumeAddedValue.getRawBoolean("removable");
				this.isHistory = true;
			}

			/// <summary>
			/// Undefined start times are stored as a null time and so read back as absent.
			/// </summary>
			internal Value CreateResumeData()
			{
				if (this.isHistory) {
					DataSet resumeAddedValue = new DataSet();
					resumeAddedValue.setString("key", key);
					VectorValue vv = new VectorValue();
					resumeAddedValue.addValue(vv, "columns");
					for(int i = 0; i < this.columns.Length; i++) {
						vv.Add(this.columns[i].ToDataSet());
					}
					resumeAddedValue.setString("uniqueKey", uniqueKey);
					resumeAddedValue.setString("baseName", baseName);
					resumeAddedValue.setString("heritage", heritage);
					resumeAddedValue.setTime("startTime",
						startTime.Valid ? new CDouble(startTime.ToDouble()) : null);
					resumeAddedValue.setBoolean("removable", removable);
					return resumeAddedValue;
				} else {
					return null;
				}
			}

			private bool isHistory;
			private DIDataAccessor accessor;
			private ColumnExtractionSpecifier[] columns;
			private Value value;
			private string key;
			private string uniqueKey;
			private string baseName;
			private string fullName;
			private string heritage;
			private AbsTime startTime;



			private bool hidden;
			private bool removable;
			private IHistoryExtractor tableExtractor;
			private EventHistoryExtractor eventExtractor;

			/// <summary>
			/// Keyed by destination column key; filled by AddExtractedHistory on a server.
			/// </summary>
			private Hashtable hugeHistoryBuilders = new Hashtable();

			/// <summary>
			/// Starts from the later of the given start and this value's own start. Example:
			/// experiment start 100 and own start 150 extract from 150.
			/// </summary>
			internal void Start(AbsTime startTime)
			{
				AbsTime adjustedStartTime = (this.startTime > startTime ? this.startTime : startTime);
				if (tableExtractor != null)
					tableExtractor.Start(adjustedStartTime);
				if (eventExtractor != null)
					eventExtractor.Start(adjustedStartTime);
				foreach(HugeHistoryBuilder hhb in hugeHistoryBuilders.Values)
					hhb.Start();
			}
			internal void Stop() {
				if (tableExtractor != null)
					tableExtractor.Stop();
				if (eventExtractor != null)
					eventExtractor.Stop();
				foreach(HugeHistoryBuilder hhb in hugeHistoryBuilders.Values)
					hhb.Stop();
			}

			/// <summary>
			/// Stops, flushes and restarts the extractors from the later start; huge-history
			/// builders are not touched.
			/// </summary>
			internal void Restart(AbsTime startTime) {
				AbsTime adjustedStartTime = (this.startTime > startTime ? this.startTime : startTime);
				if (tableExtractor != null) {
					tableExtractor.Stop();
					tableExtractor.FlushDestination();
					tableExtractor.Start(adjustedStartTime);
				}
				if (eventExtractor != null) {
					eventExtractor.Stop();
					eventExtractor.FlushDestination();
					eventExtractor.Start(adjustedStartTime);
				}

			}

			internal void AddHugeHistory(string columnKey, HugeHistoryBuilder hugeHistoryBuilder) {
				hugeHistoryBuilders.Add(columnKey, hugeHistoryBuilder);
			}

			internal HugeHistoryBuilder GetHugeHistoryBuilder(string columnKey) {
				return (HugeHistoryBuilder) hugeHistoryBuilders[columnKey];
			}

			internal ColumnExtractionSpecifier[] Columns {
				get {
					return this.columns;
				}
			}

			internal AbsTime StartTime {
				get {
					return startTime;
				}
			}

			internal bool Removable {
				get {
					return removable;
				}
			}
			internal bool Hidden
			{
				get {
					return hidden;
				}
				set {
					hidden = value;
				}
			}

			internal Value Value 
			{
				get {
					return value;
				}
				set {
					this.value = value;
				}
			}

			internal string Key
			{
				get {
					return key;
				}
			}

			internal string UniqueKey
			{
				get {
					return uniqueKey;
				}
			}

			internal string BaseName
			{
				get {
					return baseName;
				}
			}

			internal string FullName
			{
				get {
					return fullName;
				}
				set {
					fullName = value;
				}
			}

			internal string Heritage
			{
				get {
					return heritage;
				}
				set {
					heritage = value;
				}
			}

			
			internal DIDataAccessor Accessor {
				get {
					return accessor;
				}
			}

			/// <summary>
			/// Only one extractor may be set, and only once: setting either while one is already
			/// present throws.
			/// </summary>
			internal IHistoryExtractor TableExtractor
			{
				get {
					return tableExtractor;
				}
				set {
					if (tableExtractor != null || EventExtractor != null)
						throw new InvalidOperationException("Cannot set an extractor twice.");
					tableExtractor = value;
				}
			}
			internal EventHistoryExtractor EventExtractor
			{
				get {
					return eventExtractor;
				}
				set {
					if (tableExtractor != null || EventExtractor != null)
						throw new InvalidOperationException("Cannot set an extractor twice.");
					eventExtractor = value;
				}
			}
		}

		#region DIDataAccessor
        /// <summary>
        /// Remotable accessor bound to one device interface and its device lock. It turns source
        /// histories into AddedValues in the owner's dataSeries, keeping its own map keyed by
        /// unique key that mirrors entries in the owner's flat addedValues list.
        /// </summary>
        internal sealed class DIDataAccessor: ServerSponsoredMbrObject, 
			IDeviceInterfaceDataAccessor, IExtractedHistoriesProvider
        {
            private Experiment owner;
			internal DeviceInterface devInterface;
			private AcquiredDeviceLock acquiredDeviceLock;

			internal Hashtable addedValues = new Hashtable();
			
			private string getUniqueKeyOfValue(string key)
			{
				return Experiment.getUniqueKeyOfValue(key, this.devInterface);
			}

			internal DIDataAccessor(Experiment owner, DeviceInterface devInterface,
				AcquiredDeviceLock _lock)
			{
				this.owner = owner;
				this.devInterface = devInterface;
				acquiredDeviceLock = _lock;
			}

			public DeviceInterface getInterface() {
				return devInterface;
			}

			internal AcquiredDeviceLock AcquiredDeviceLock {
				get {
					return acquiredDeviceLock;
				}
			}

			/// <summary>
			/// Releases the device lock at most once; the field is cleared after release.
			/// </summary>
			internal void ReleaseLock() {
				dbgLogger.Debug("About to release DevInterfaceLock " + devInterface.Name);
				if (acquiredDeviceLock != null) {
					dbgLogger.Debug("Releasing DevInterfaceLock " + devInterface.Name);
					acquiredDeviceLock.Release();
					this.acquiredDeviceLock = null;
				}
			}

			/// <summary>
			/// Builds extraction for one AddedValue. Returns null with no changes if any source
			/// history is missing. An existing non-removable value under the same unique key wins
			/// and is returned; a removable one is stopped and replaced. One source table gets a
			/// single-table extractor, one source vector an event extractor, and several sources a
			/// merged table extractor.
			/// </summary>
			internal Value AddExtractedHistory(AddedValue av, bool copyPredefinedValuePlots,
				bool hideWhenEmpty, bool isResuming) {
				ColumnExtractionSpecifier[] cols = av.Columns;
				Value[] sourceValues = new Value[cols.Length];
				for (int i = 0; i < cols.Length; i++)
					sourceValues[i] = devInterface.getHistory(cols[i].Source.KeyHistory);
				for (int i = 0; i < sourceValues.Length; i++) {
					if (sourceValues[i] == null)
						return null;
				}
				AddedValue historyPresented = (AddedValue) (addedValues[av.UniqueKey]);
				if (historyPresented != null) {
					if (!historyPresented.Removable) {
						return historyPresented.Value;
					} else {
						historyPresented.Stop();
						owner.addedValues.Remove(historyPresented);
					}
				}
				addedValues[av.UniqueKey] = av;
				owner.addedValues.Add(av);
				Value dataValue = null;
				bool sameValue = true;
				// The stored value under the unique key is taken out of dataSeries in every case
				// and reused as the destination only when its type fits; it goes back in below
				// unless hidden.
				using (AcquiredLock l = owner.dataSeries.lockNonRecursive(LockType.WRITE)) {
					if (owner.dataSeries.exists(av.UniqueKey)) {
						Value prevValue = owner.dataSeries.getValue(av.UniqueKey);
						owner.dataSeries.removeValue(av.UniqueKey);
						if (sameValue) {
							if (dataValue == null) {
								if (sourceValues.Length == 1 && ((prevValue.getType() == sourceValues[0].getType()))) {
									dataValue = prevValue;
								} else if (prevValue.getType().Type == 4) {
									dataValue = prevValue;
								} else {
									sameValue = false;
								}
							} else if (dataValue != prevValue) {
								sameValue = false;
							}
						}
					} else {
						sameValue = false;
					}
				}
				string originalHeritage = av.Heritage;
				// Existing data is cleared only for new additions while not running; during a
				// resume or a run extraction continues on top of what is there.
				bool clearData = !isResuming && !(owner.getController().ExperimentState == ExperimentState.Running);
				if (sourceValues.Length == 1) {
					if (sourceValues[0] is TableValue) {
						TableValue tableValue;
						if (sameValue) {
							tableValue = (TableValue) dataValue;
						} else {
							tableValue = new TableValue();
							if (originalHeritage != null)
								tableValue.Heritage = new Heritage(originalHeritage);
						}
						DataSet tableInfo = tableValue.createInfo();
						// Every destination points its timeOrigin at the owner's shared time
						// value, so ExtractedSignalsTimeOrigin changes reach all of them.
						tableInfo.replaceValue(owner.extractedSignalTimeOriginValue, "timeOrigin");
						av.Value = tableValue;
						SourceHistory sourceHis = new SourceHistory((TableValue) sourceValues[0], cols[0].Source.KeyColumn);
						TableHistoryExtractor the = new TableHistoryExtractor(sourceHis, tableValue,
							cols[0].KeyDestColumn, clearData, owner.SequentialWorker, copyPredefinedValuePlots);
						av.TableExtractor = the;
					} else if (sourceValues[0] is VectorValue) {
						VectorValue eventVector;
						if (sameValue) {
							eventVector = (VectorValue) dataValue;
						} else {
							string destType = originalHeritage;
							if (destType == null)
								destType = "EventVector";
							eventVector = new VectorValue(destType);
						}
						DataSet eventVectorInfo = eventVector.createInfo();
						eventVectorInfo.replaceValue(owner.extractedSignalTimeOriginValue, "timeOrigin");
						av.Value = eventVector;
						EventHistoryExtractor eve = new EventHistoryExtractor((VectorValue)
							sourceValues[0], eventVector, clearData);
						av.EventExtractor = eve;
					}
				} else { // More than one column has been assigned
					TableValue tableValue;
					if (sameValue) {
						tableValue = (TableValue) dataValue;
					} else {
						tableValue = new TableValue();
						if (originalHeritage != null)
							tableValue.Heritage = new Heritage(originalHeritage);
					}
					DataSet tableInfo = tableValue.createInfo();
					tableInfo.replaceValue(owner.extractedSignalTimeOriginValue, "timeOrigin");
					av.Value = tableValue;
					SourceHistory[] sourceHistories = new SourceHistory[sourceValues.Length];
					string[] destColumns = new string[sourceValues.Length];
					for (int i = 0; i < sourceValues.Length; i++) {
						sourceHistories[i] = new SourceHistory((TableValue) sourceValues[i], cols[i].Source.KeyColumn);
						destColumns[i] = cols[i].KeyDestColumn;
					}
					TableHistoriesExtractor the = new TableHistoriesExtractor(sourceHistories, tableValue,
						destColumns, clearData, owner.SequentialWorker);
					av.TableExtractor = the;
				}

				// On a server, each non-function column other than time whose column type id is 1
				// also gets a HugeHistoryBuilder in the sectored file, keyed unique key, dot,
				// column. Example: 'tempdev7' and column 'value' give 'tempdev7.value'. A failed
				// builder is logged; an IOException while resuming also stops huge histories for
				// the whole experiment.
				if( av.Value is TableValue && owner.ShouldCollectHugeHistory) {
					TableValue hugeTable = (TableValue) av.Value;
					IDoubleHistoryExtractor tableHistory = (IDoubleHistoryExtractor) av.TableExtractor;
					foreach(string col in hugeTable.GetKeys(false)) {
						if(col.Equals("time"))
							continue;
						if(!hugeTable.isFunctionColumn(col) && (hugeTable.getColumnTypeId(col) == 1)) {
							try {
								TableValue sourceTable = tableHistory.GetSourceTable(col);
								string sourceCol = tableHistory.GetSourceColumnKey(col);
								string filename = owner.GetOrCreateSectoredFilename();
								string key = av.UniqueKey + "." + col;
								HugeHistoryLocation loc = new HugeHistoryLocation(filename, key);
								HugeHistoryBuilder builder = new HugeHistoryBuilder(sourceTable, sourceCol, loc, null);
								av.AddHugeHistory(col, builder);
							} catch(IOException ioe) {
								if(isResuming)
									owner.areHugeHistoriesBroken = true;
								LabAssistantCore.StandardLogger.Error("Failed to AddExtractedHistory. isResuming:" + isResuming, ioe);
								dbgLogger.Error("Failed to AddExtractedHistory. isResuming:" + isResuming, ioe);
							}
							catch (Exception e) {
								LabAssistantCore.StandardLogger.Error("Failed to AddExtractedHistory. isResuming:" + isResuming, e);
								dbgLogger.Error("Failed to AddExtractedHistory. isResuming:" + isResuming, e);
							}
						}
					}
				}
				// Extraction starts at once when the experiment is already running.
				if (owner.ExperimentState == ExperimentState.Running)
					av.Start(AbsTime.FromDouble(owner.getExperimentStart()));
				// A hidden value stays out of dataSeries until SortAndUpdateAddedValues finds it
				// holds data.
				if (hideWhenEmpty && isEmpty(av.Value))
					av.Hidden = true;
				
				// Update the dataseries
				using (owner.dataSeries.lockNonRecursive(LockType.WRITE)) {
					if (!av.Hidden) {
						owner.dataSeries.replaceValue(av.Value, av.UniqueKey);
					}
					if (!isResuming)	{
						if (owner.experimentUpdateCount == 0) {
							owner.SortAndUpdateAddedValues();
						}
					}
				}
				// The change event fires at once outside an update, otherwise the accessor is
				// queued once for EndExperimentUpdate.
				if (!isResuming) {
					if(owner.experimentUpdateCount == 0) {
						this.InvokeExtractedHistoriesChanged();
					} else if(!owner.changedHistoriesAccessors.Contains(this)) {
						owner.changedHistoriesAccessors.Add(this);
					}
				}
				return av.Value;
			}
			
			/// <summary>
			/// Builds the AddedValue under the owner's lock; a DataSetException is reported and
			/// gives null.
			/// </summary>
			private Value addExtractedHistory(string destTableKey, string destTableLocalizedName,
				ColumnExtractionSpecifier[] columns, string heritage, bool hideWhenEmpty, bool removable, AbsTime startTime,
				bool copyPredefinedValuePlots)
			{
				try {
					lock (this.owner.SyncRoot) {
						string uniqueKey = this.getUniqueKeyOfValue(destTableKey);
						AddedValue av = new AddedValue(uniqueKey, destTableKey, destTableLocalizedName,
							columns, heritage, this, startTime, removable);
						return this.AddExtractedHistory(av, copyPredefinedValuePlots, hideWhenEmpty, 
							false);
					}
				} catch (DataSetException e) {
					Unexpected.exception(e);
				}
				return null;
			}

			internal void InvokeExtractedHistoriesChanged() {
				this.extractedHistoriesChanged.Invoke(this, 
					new ExtractedHistoriesEventArgs(GetExtractedHistories()));
			}
			
			public Value AddExtractedHistory(string destTableKey, string destTableLocalizedName,
				ColumnExtractionSpecifier columnExtractionSpecifier, 
				string heritage, AbsTime startTime, bool hideWhenEmpty, bool removable, 
				bool copyPredefinedValuePlots)
			{
				if(columnExtractionSpecifier == null)
					throw new ArgumentNullException("columnExtractionSpecifier");
				// Without a display name, the interface's localized name for the source history is
				// used.
				if (destTableLocalizedName == null)
					destTableLocalizedName = this.devInterface.getLocalizedHistoryName(
						columnExtractionSpecifier.Source.KeyHistory);
				return this.addExtractedHistory(destTableKey, destTableLocalizedName, 
					new ColumnExtractionSpecifier[] {columnExtractionSpecifier},
					heritage, hideWhenEmpty, removable, startTime, copyPredefinedValuePlots);
			}


			/// <summary>
			/// Merged histories have no own start time and do not copy predefined plots.
			/// </summary>
			public Value AddExtractedMergedHistory(string destTableKey, string destTableLocalizedName,
				ColumnExtractionSpecifier[] columns, 
				string heritage, bool hideWhenEmpty, bool removable)
			{
				return this.addExtractedHistory(destTableKey, destTableLocalizedName, 
					columns,
					heritage, hideWhenEmpty, removable, AbsTime.Undefined, 
					false);
			}

			
			/// <summary>
			/// Reports each history under the key it was added with, not the unique key, together
			/// with its display name.
			/// </summary>
			public ExtractedHistory[] GetExtractedHistories()
			{
				lock (this.owner.SyncRoot) {
					ExtractedHistory[] ret = new ExtractedHistory[this.addedValues.Count];
					int ix = 0;
					foreach (AddedValue av in this.addedValues.Values) {
						string origKey = av.Key;
 						ExtractedHistory he = new ExtractedHistory(origKey, av.FullName,
							av.Value);
						ret[ix++] = he;
					}
					return ret;
				}
			}
			
			public ExtractedHistory GetExtractedHistory(string key)
			{
				lock(this.owner.SyncRoot) {
					string uniqueKey = this.getUniqueKeyOfValue(key);
					AddedValue av = (AddedValue) this.addedValues[uniqueKey];
					if (av != null) {
						return new ExtractedHistory(key, av.FullName, av.Value);
					} else {
						return null;
					}
				}
			}
		
			private ExtractedHistoriesEventDispatcher extractedHistoriesChanged = new ExtractedHistoriesEventDispatcher();
			public ExtractedHistoriesEventHandlerCollection ExtractedHistoriesChanged {
				get {
					return extractedHistoriesChanged.Collection;
				}
			}			
			
			public IHistoryExtractor GetHistoryExtractor(string key) {
				lock (this.owner.SyncRoot) {
					string uniqueKey = this.getUniqueKeyOfValue(key);
					AddedValue av = (AddedValue) this.addedValues[uniqueKey];
					if (av != null) {
						return av.TableExtractor;
					} else {
						return null;
					}
				}
			}

			public EventHistoryExtractor GetEventHistoryExtractor(string key) {
				lock (this.owner.SyncRoot) {
					string uniqueKey = this.getUniqueKeyOfValue(key);
					AddedValue av = (AddedValue) this.addedValues[uniqueKey];
					if (av != null) {
						return av.EventExtractor;
					} else {
						return null;
					}
				}
			}

			public HugeHistoryBuilder GetHugeHistoryBuilder(string key, string columnKey) {
				lock (this.owner.SyncRoot) {
					string uniqueKey = this.getUniqueKeyOfValue(key);
					AddedValue av = (AddedValue) this.addedValues[uniqueKey];
					if (av == null)
						return null;
					return av.GetHugeHistoryBuilder(columnKey);
				}
			}

			public bool IsHistoryRemovable(string key) {
				lock (this.owner.SyncRoot) {
					string uniqueKey = this.getUniqueKeyOfValue(key);
					AddedValue av = (AddedValue) this.addedValues[uniqueKey];
					if (av != null) {
						return av.Removable;
					} else {
						return false;
					}
				}
			}
			
			public void RemoveHistory(string key) {
				lock (this.owner.SyncRoot) {
					string uniqueKey = this.getUniqueKeyOfValue(key);
					AddedValue av = (AddedValue) this.addedValues[uniqueKey];
					if (av != null && av.Removable) {
						av.Stop();
						this.owner.dataSeries.removeValue(uniqueKey);

						owner.addedValues.Remove(av);
						addedValues.Remove(uniqueKey);
						if (this.owner.experimentUpdateCount == 0) {
							InvokeExtractedHistoriesChanged();
						} else if (!owner.changedHistoriesAccessors.Contains(this)) {
							owner.changedHistoriesAccessors.Add(this);
						}
					}
				}
			}
			
			public string[] EnumerateHistories()
			{
				lock (this.owner.SyncRoot) {
					string[] ret = new string[this.addedValues.Count];
					int ix = 0;
					foreach (AddedValue av in this.addedValues.Values) {
						ret[ix++] = av.Key;
					}
					return ret;
				}
			}
			
			/// <summary>
			/// Example: key 'temp' on interface 'dev7' gives 'dataSeries.tempdev7'; the path is
			/// built even when no such history exists.
			/// </summary>
			public string GetPathOfHistory(string key)
			{
				lock (this.owner.SyncRoot) {
					string uniqueKey = this.getUniqueKeyOfValue(key);
					string path = "dataSeries." + uniqueKey;
					return path;
				}
			}
			
			public Value addExtractedValue(string key)
			{
				return null;
			}
			
			public Value getExtractedValue(string key)
			{
				return null;
			}
			
			public string[] getExtractedValues()
			{
				return null;
			}

			/// <summary>
			/// Snapshot of the values in the map's own order.
			/// </summary>
			internal AddedValue[] GetAddedValues()
			{
				AddedValue[] ret = new AddedValue[this.addedValues.Count];
				this.addedValues.Values.CopyTo(ret,0);
				return ret;
			}
        }
		#endregion

		#region NullDataAccessor
        /// <summary>
        /// Accessor used while customizing: it accepts every call, records nothing and holds no
        /// device lock.
        /// </summary>
        private sealed class NullDataAccessor: IDeviceInterfaceDataAccessor, IExtractedHistoriesProvider
        {
			internal DeviceInterface devInterface;

			internal NullDataAccessor(DeviceInterface devInterface)
			{
				this.devInterface = devInterface;
			}

			public Value addValue(string key, Value value, string localizedName)
			{
				return value;
			}
			
			public Value getValue(string key)
			{
				return null;
			}

			public Value AddExtractedHistory(string destTableKey, string destTableLocalizedName,
				ColumnExtractionSpecifier columnExtractionSpecifier, 
				string heritage, AbsTime startTime, bool hideWhenEmpty, bool removable, 
				bool copyPredefinedValuePlots)
			{
				return null;
			}


			public Value AddExtractedMergedHistory(string destTableKey, string destTableLocalizedName,
				ColumnExtractionSpecifier[] columns, 
				string heritage, bool hideWhenEmpty, bool removable)
			{
				return null;
			}

			public DeviceInterface getInterface() {
				return devInterface;
			}

			internal DeviceInterfaceLock getDeviceInterfaceLock() {
				return null;
			}

			public IHistoryExtractor GetHistoryExtractor(string key) {
				return null;
			}

			public EventHistoryExtractor GetEventHistoryExtractor(string key) {
				return null;
			}

			public HugeHistoryBuilder GetHugeHistoryBuilder(string key, string columnKey) {
				return null;
			}

			public ExternalValue GetExtractedHistoryExternalValue(string key) {
				return null;
			}
			
			public ExtractedHistory[] GetExtractedHistories()
			{
				return null;
			}
			
			public ExtractedHistory GetExtractedHistory(string key)
			{
				return null;
			}
			
			private ExtractedHistoriesEventDispatcher extractedHistoriesChanged = new ExtractedHistoriesEventDispatcher();
			public ExtractedHistoriesEventHandlerCollection ExtractedHistoriesChanged {
				get {
					return extractedHistoriesChanged.Collection;
				}
			}			
			
			
			public Value addExtractedValue(string key)
			{
				return null;
			}
			

			
			public Value getExtractedValue(string key)
			{
				return null;
			}
			
			public string[] getExtractedValues()
			{
				return null;
			}


			public bool IsHistoryRemovable(string key) {
				return false;
			}

			public void RemoveHistory(string key) {
			}


			public string[] EnumerateHistories()
			{
				return new string[] {};
			}
			
			public string GetPathOfHistory(string key)
			{
				return null;
			}
        }
		#endregion

		/// <summary>
		/// Same interface types use the type's own comparison first. Then single-device entries
		/// come before multi-device ones, multi-device entries sort by name, and single-device
		/// entries by device order, or by name when they share the device.
		/// </summary>
		private class DeviceIntefaceEntryComparer: IComparer<DeviceInterfaceEntry> {
			private Experiment owner;
			private GaltaVan.LabAssistant.Devices.DeviceComparer deviceComparer = new GaltaVan.LabAssistant.Devices.DeviceComparer();

			internal DeviceIntefaceEntryComparer(Experiment owner) {
				this.owner = owner;
			}

			public int Compare(DeviceInterfaceEntry x, DeviceInterfaceEntry y) {
				DeviceInterfaceEntry entryX = x;
				DeviceInterfaceEntry entryY = y;
				if (entryX.DeviceInterface.GetType() == entryY.DeviceInterface.GetType()) {
					int cmp = entryX.DeviceInterface.CompareTo(entryY.DeviceInterface);
					if (cmp != 0)
						return cmp;
				}

				Device[] devsX = entryX.DeviceInterface.getDevices();
				Device[] devsY = entryY.DeviceInterface.getDevices();
				if (devsX.Length > 1) {
					if (devsY.Length > 1) {
						return entryX.Name.CompareTo(entryY.Name);
					} else {
						return 1;
					}
				} else {
					if (devsY.Length > 1)
						return -1;
				}
				if (devsX[0] == devsY[0])
					return entryX.Name.CompareTo(entryY.Name);
				return deviceComparer.Compare(devsX[0], devsY[0]);
			}
		}
		/// <summary>
		/// Sorts dataSeries keys: keys with an AddedValue before those without, which sort by
		/// display name; non-removable before removable; values with an accessor before those
		/// without; then by the position of their interface in the sorted entries, and by display
		/// name within one interface.
		/// </summary>
		private class AddedValueComparer: IComparer {
			private Experiment owner;

			internal AddedValueComparer(Experiment owner) {
				this.owner = owner;
			}

			public int Compare(object x, object y) {
				string keyX = (string) x;
				string keyY = (string) y;
				AddedValue valueX = null;
				AddedValue valueY = null;
				for(int i = 0; i < owner.addedValues.Count && (valueX == null || valueY == null); i++) {
					AddedValue value = (AddedValue) owner.addedValues[i];
					if (valueX == null && value.UniqueKey.Equals(keyX))
						valueX = value;
					if (valueY == null && value.UniqueKey.Equals(keyY))
						valueY = value;
				}
				if (valueX == null) {
					if (valueY == null) {
						string strX = owner.dataSeries.getLocalizedName(keyX);
						string strY = owner.dataSeries.getLocalizedName(keyY);
						return String.Compare(strX, strY);
					} else {
						return 1;
					}
				}
				if (valueY == null)
					return -1;
				if (valueX.Removable != valueY.Removable) {
					if (valueX.Removable)
						return 1;
					else
						return -1;
				}

				DIDataAccessor accessorX = valueX.Accessor;
				DIDataAccessor accessorY = valueY.Accessor;
				if (accessorX == null) {
					if (accessorY == null) {
						string strX = owner.dataSeries.getLocalizedName(keyX);
						string strY = owner.dataSeries.getLocalizedName(keyY);
						return String.Compare(strX, strY);
					} else {
						return 1;
					}
				} else {
					if (accessorY == null)
						return -1;
				}
				DeviceInterface diX = accessorX.getInterface();
				DeviceInterface diY = accessorY.getInterface();
				if (diX == diY) {
					string strX = owner.dataSeries.getLocalizedName(keyX);
					string strY = owner.dataSeries.getLocalizedName(keyY);
					return String.Compare(strX, strY);
				}
				int indexX = owner.IndexOf(diX);
				int indexY = owner.IndexOf(diY);
				if (indexX < indexY) {
					return -1;
				} else {
					return 1;
				}
			}
		}

		/// <summary>
		/// Samples tied to an interface come before untied ones and follow the interfaces' order;
		/// ties fall back to display name.
		/// </summary>
		private class SampleComparer : IComparer {
			private Experiment owner;
			private ExperimentInfo expInfo;

			internal SampleComparer(Experiment owner, ExperimentInfo expInfo) {
				this.owner = owner;
				this.expInfo = expInfo;
			}

			public int Compare(object x, object y) {
				string c = (string) x;
				string d = (string) y;
				DeviceInterface devX = this.expInfo.GetSampleAssociatedDeviceInterface(c);
				DeviceInterface devY = this.expInfo.GetSampleAssociatedDeviceInterface(d);
				if (devX != null) {
					if (devY != null) {
						if (devX != devY) {
							int indexX = owner.IndexOf(devX);
							int indexY = owner.IndexOf(devY);
							if (indexX < indexY) {
								return -1;
							} else {
								return 1;
							}
						}
					} else {
						return -1;
					}
				} else {
					if (devY != null) {
						return 1;
					}
				}				
				string n1 = expInfo.SampleInfosDataSet.getLocalizedName(c);
				string n2 = expInfo.SampleInfosDataSet.getLocalizedName(d);
				return String.Compare(n1, n2);
			}
		}

		public ExperimentController getController() {
			return controller;
		}

		/// <summary>
		/// A new set has its handlers and sponsor attached and its data written into dataSeries at
		/// once, after the old set's handlers and sponsor are detached; later changes are written
		/// from the thread pool.
		/// </summary>
		public RunSequenceSet RunSequenceSet {
			get {
				return m_runSequenceSet;
			}
			private set {
				lock (this.SyncRoot) {
					if (m_runSequenceSet != value && m_runSequenceSet != null) {
						m_runSequenceSet.SequenceChanged.Remove(new EventHandler<SequenceEventArgs>(runSequenceSet_SequenceChanged));
						m_runSequenceSet.SequenceSetChanged.Remove(new EventHandler(runSequenceSet_SequenceSetChanged));
						m_runSequenceSet.RemoveSponsor();
					}
					m_runSequenceSet = value;
					if (m_runSequenceSet != null) {
						m_runSequenceSet.AddSponsor();
						m_runSequenceSet.SequenceChanged.Add(new EventHandler<SequenceEventArgs>(runSequenceSet_SequenceChanged));
						m_runSequenceSet.SequenceSetChanged.Add(new EventHandler(runSequenceSet_SequenceSetChanged));
						UpdateRunSequencesData();
					}
				}
			}
		}

		/// <summary>
		/// Handled on a pool thread, which enters the experiment's session itself.
		/// </summary>
		private void runSequenceSet_SequenceChanged(object sender, SequenceEventArgs e) {
			ThreadPoolEx.QueueUserWorkItem(new WaitCallback(UpdateRunSequencesData));
		}

		private void runSequenceSet_SequenceSetChanged(object sender, EventArgs e) {
			ThreadPoolEx.QueueUserWorkItem(new WaitCallback(UpdateRunSequencesData));
		}

		/// <summary>
		/// Distinct devices across all interfaces, in entry order.
		/// </summary>
		public Device[] GetDevices() {
			lock (this.SyncRoot) {
				ArrayList list = new ArrayList();
				for (int i = 0; i < devInterfaceEntries.Count; i++) {
					Device[] devices = DevInterfaceAt(i).getDevices();
					if (devices != null) {
						for (int j = 0; j < devices.Length; j++) {
							if (!list.Contains(devices[j]))
								list.Add(devices[j]);
						}
					}
				}
				Device[] ret = new Device[list.Count];
				list.CopyTo(ret);
				return ret;
			}
		}

		/// <summary>
		/// Compares by reference; -1 when the interface is not an entry.
		/// </summary>
		private int IndexOf(DeviceInterface devInterface) {
			for(int i = 0; i < devInterfaceEntries.Count; i++) {
				DeviceInterfaceEntry diEntry = DevInterfaceEntryAt(i);
				if (diEntry.DeviceInterface == devInterface)
					return i;
			}
			return -1;
		}

		private DeviceInterfaceEntry GetDevInterfaceEntryFor(DeviceInterface devInterface) {
			for(int i = 0; i < devInterfaceEntries.Count; i++) {
				DeviceInterfaceEntry diEntry = DevInterfaceEntryAt(i);
				if (diEntry.DeviceInterface == devInterface)
					return diEntry;
			}
			return null;
		}

		/// <summary>
		/// Sorting comes first because the naming pass and later index lookups depend on the new
		/// order.
		/// </summary>
		private void SortAndUpdateDeviceInterfaceEntries() {
			lock (this.SyncRoot) {
				devInterfaceEntries.Sort(new DeviceIntefaceEntryComparer(this));
				UpdateDeviceIntefaceNames();
			}
		}

        /// <summary>
        /// A short name used by exactly one interface is shown; a short name shared by two or more
        /// switches all of them to full names. Example: two interfaces both with short name 'P'
        /// show full names, while a lone 'T' shows 'T'.
        /// </summary>
        private void UpdateDeviceIntefaceNames()
        {
			/*
				Collect the short names that are used by more than one device interface entry
			*/
			Hashtable shortNames = new Hashtable();
			Hashtable fullNames = new Hashtable();

			for (int i = 0; i < devInterfaceEntries.Count; i++) {
				DeviceInterfaceEntry deviceInterfaceEntry = devInterfaceEntries[i];
				DeviceInterface deviceInterface = deviceInterfaceEntry.DeviceInterface;
				string shortName = deviceInterface.ShortName;
				if (shortName != null) {
					if (shortNames.Contains(shortName)) {
						if (!fullNames.Contains(shortName)) {
							fullNames.Add(shortName, "");
						}
					} else {
						shortNames.Add(shortName, "");
					}
				}
			}

			for (int i = 0; i < devInterfaceEntries.Count; i++) {
				DeviceInterfaceEntry deviceInterfaceEntry = devInterfaceEntries[i];
				DeviceInterface deviceInterface = deviceInterfaceEntry.DeviceInterface;
				string typeName = Experiment.getBaseInterfaceType(deviceInterface);
				string shortName = deviceInterface.ShortName;
				bool allowShort = false;
				if (shortName != null) {
					if (!fullNames.Contains(shortName)) {
						allowShort = true;
					}
				}
				deviceInterfaceEntry.UseShortName = allowShort;
			}
        }

		/// <summary>
		/// Chooses display names and order in dataSeries. A value gets the uniqueExpValueName
		/// format, value name plus interface name, when its interface's base type occurs more than
		/// once, when another added value shares its base name, or when its accessor owns such a
		/// shared name; values without an accessor keep their base name. Hidden values that now
		/// hold data are put back, and finally every key is reordered by AddedValueComparer.
		/// </summary>
		private void SortAndUpdateAddedValues()
		{			
			try {
				/*
					Collect the device interface types that occur more than once
				*/
				Hashtable containedTypeNames = new Hashtable();
				Hashtable mixedTypeNames = new Hashtable();
				ArrayList mixedDeviceInterfaceNames = new ArrayList();

				for (int i = 0; i < devInterfaceEntries.Count; i++) {
					DeviceInterfaceEntry deviceInterfaceEntry = devInterfaceEntries[i];
					DeviceInterface deviceInterface = deviceInterfaceEntry.DeviceInterface;
					string typeName = Experiment.getBaseInterfaceType(deviceInterface);
					if (containedTypeNames.Contains(typeName)) {
						if (!mixedTypeNames.Contains(typeName))
							mixedTypeNames.Add(typeName, "");
					} else {
						containedTypeNames.Add(typeName, "");
					}
				}
			
				/*
					Collect the added value names that occur more than once
				*/

				Hashtable containedValueNames = new Hashtable();
				Hashtable mixedValueNames = new Hashtable();
				foreach( AddedValue av in addedValues ) {
					if (containedValueNames.Contains(av.BaseName)) {
						if (!mixedValueNames.Contains(av.BaseName))
							mixedValueNames.Add(av.BaseName ,"");
					} else {
						containedValueNames.Add(av.BaseName, "");
					}
				}

				/*
				Update FullName of AddedValues
				*/
				foreach( AddedValue av in addedValues ) {
					if (mixedValueNames.Contains(av.BaseName)) {
						if (av.Accessor != null) {
							if (!mixedDeviceInterfaceNames.Contains(av.Accessor))
								mixedDeviceInterfaceNames.Add(av.Accessor);
						} else {
							string oldFullName = dataSeries.getLocalizedName(av.UniqueKey);
							if (!string.Equals(oldFullName, av.BaseName))
								dataSeries.setLocalizedName(av.UniqueKey, av.BaseName);
							av.FullName = av.BaseName;
						}
					} else {
						if (av.Accessor == null) {
							string oldFullName = dataSeries.getLocalizedName(av.UniqueKey);
							if (!string.Equals(oldFullName, av.BaseName))
								dataSeries.setLocalizedName(av.UniqueKey, av.BaseName);
						}
					}
				}

				for(int i=0; i < devInterfaceEntries.Count; i++) {
					DeviceInterfaceEntry diEntry = devInterfaceEntries[i];
					DIDataAccessor accessor = diEntry.Accessor as DIDataAccessor;
					if (accessor == null)
						continue;
					DeviceInterface deviceInterface = diEntry.DeviceInterface;
					string diType = Experiment.getBaseInterfaceType(deviceInterface);
					string diName = diEntry.Name;
					foreach(AddedValue av in accessor.addedValues.Values) {
						// Update the name of the value
						string uniqueKey = av.UniqueKey;
						if (av.Hidden && !isEmpty(av.Value)) {
							dataSeries.addValue(av.Value, uniqueKey);
							av.Hidden = false;
						}
						if (!av.Hidden) {
							string key = av.BaseName;
							if (mixedTypeNames.Contains(diType)  ||
								mixedValueNames.Contains(key) ||
								mixedDeviceInterfaceNames.Contains(accessor)) {
								string unique = LabAssistantResources.GetDefaultString("uniqueExpValueName");
								key = string.Format(unique, key, diName);
							}
							string oldLocName = dataSeries.getLocalizedName(uniqueKey);
							if (!string.Equals(oldLocName, key))
								dataSeries.setLocalizedName(uniqueKey, key);
							av.FullName = key;
						}
					}
				}
				string[] keys = dataSeries.getKeys();
				Array.Sort(keys, new AddedValueComparer(this));
				for(int i=0; i < keys.Length; i++) 
					dataSeries.moveValueTo(keys[i], i);
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Renames samples tied to an interface by formatting their name pattern with the entry's
		/// display name, then reorders them with SampleComparer. Example: pattern 'Sample of {0}'
		/// and entry name 'Pump A' give 'Sample of Pump A'.
		/// </summary>
		private void SortAndUpdateSamples() {
			DataSet allSamples = expInfo.SampleInfosDataSet;
			string[] sampleKeys = allSamples.getKeys();
			for (int i = 0; i < sampleKeys.Length; i++) {
				DeviceInterface devInterface = expInfo.GetSampleAssociatedDeviceInterface(sampleKeys[i]);
				if (devInterface != null) {
					string namePattern = expInfo.GetSampleNamePattern(sampleKeys[i]);
					if (namePattern != null) {
						DeviceInterfaceEntry entry = this.GetDevInterfaceEntryFor(devInterface);
						if (entry != null) {
							string newLocName = String.Format(namePattern, entry.Name);
							string oldLocName = allSamples.getLocalizedName(sampleKeys[i]);
							if (!String.Equals(oldLocName, newLocName)) {
								allSamples.setLocalizedName(sampleKeys[i], newLocName);
							}
						}
					}
				}
			}
			Array.Sort(sampleKeys, new SampleComparer(this, expInfo));
			for (int i = 0; i < sampleKeys.Length; i++) {
				allSamples.moveValueTo(sampleKeys[i], i);
			}
		}

		/// <summary>
		/// Sorting and renaming run at once outside an update and are deferred to
		/// EndExperimentUpdate inside one.
		/// </summary>
		private void AddDeviceInterfaceEntry(DeviceInterfaceEntry diEntry) {
			this.devInterfaceEntries.Add(diEntry);
            if (experimentUpdateCount == 0)
                SortAndUpdateDeviceInterfaceEntries();
            else
                deviceInterfacesChanged = true;
        }

        /// <summary>
        /// A copy, so callers can iterate while the list changes.
        /// </summary>
        public DeviceInterfaceEntry[] GetDeviceInterfaceEntries()
        {
			lock (this.SyncRoot) {
				DeviceInterfaceEntry[] ret = new DeviceInterfaceEntry[devInterfaceEntries.Count];
				this.devInterfaceEntries.CopyTo(ret);
				return ret;
			}
		}

		private DeviceInterfaceEntry GetDeviceInterfaceEntry(string idDeviceInterface) {
			lock (this.SyncRoot) {
				for(int i=0; i < this.devInterfaceEntries.Count; i++) {
					DeviceInterfaceEntry info = this.devInterfaceEntries[i];
					if (info.DeviceInterface.getIdentifier() == idDeviceInterface)
						return info;
				}
				return null;
			}
		}

		/// <summary>
		/// A null group key matches the entries that have no group key.
		/// </summary>
		public DeviceInterfaceEntry[] GetDeviceInterfaceEntries(string groupKey) {
			lock (this.SyncRoot) {
				ArrayList list = new ArrayList();
				foreach(DeviceInterfaceEntry entry in devInterfaceEntries) {
					if (entry.GroupKey == groupKey)
						list.Add(entry);
				}
				return (DeviceInterfaceEntry[]) list.ToArray(typeof(DeviceInterfaceEntry));
			}
		}

		public IDeviceInterfaceDataAccessor[] GetDeviceInterfaceAccessors()
		{
			using (this.BeginView()) {
			lock (this.SyncRoot) {
				ArrayList list = new ArrayList();
				for (int i = 0; i < devInterfaceEntries.Count; i++) {
					IDeviceInterfaceDataAccessor devAcc = AccessorAt(i);
					if (!list.Contains(devAcc))
						list.Add(devAcc);
				}
				IDeviceInterfaceDataAccessor[] ret = new IDeviceInterfaceDataAccessor[list.Count];
				list.CopyTo(ret);
				return ret;
			}
		}
		}

		public DeviceInterface[] getDeviceInterfaces()
		{
			using (this.BeginView()) {
			lock (this.SyncRoot) {
				ArrayList list = new ArrayList();
				for (int i = 0; i < devInterfaceEntries.Count; i++) {
					DeviceInterface deviceInterface = DevInterfaceAt(i);
					if (!list.Contains(deviceInterface))
						list.Add(deviceInterface);
				}
				DeviceInterface[] ret = new DeviceInterface[list.Count];
				list.CopyTo(ret);
				return ret;
			}
		}
		}

		private ExpDeviceInterfacesEventDispatcher deviceInterfacesChangedDispatcher = new ExpDeviceInterfacesEventDispatcher();
        private void NotifyDeviceInterfacesChanged(DeviceInterfaceEntry[] newEntries) {
			ExpDeviceInterfacesEventArgs ea = new ExpDeviceInterfacesEventArgs(newEntries);
            deviceInterfacesChangedDispatcher.Invoke(this,  ea);
        }
		public ExpDeviceInterfacesEventHandlerCollection DeviceInterfacesChanged {
			get {
				return (ExpDeviceInterfacesEventHandlerCollection)deviceInterfacesChangedDispatcher.Collection;
			}
		}

		private AbsTimeEventDispatcher experimentStartChanged = new AbsTimeEventDispatcher();
		private void NotifyExperimentStartChanged(AbsTime newExperimentStart) {
			AbsTimeEventArgs ea = new AbsTimeEventArgs(newExperimentStart);
			experimentStartChanged.Invoke(this,  ea);
		}
		public AbsTimeEventHandlerCollection ExperimentStartChanged {
			get {
				return experimentStartChanged.Collection;
			}
		}


		[Serializable]
		public class TransferData
		{
			private Hashtable deviceLocks;
			private string[] idInitedDevInterfaces;

			internal TransferData(Hashtable deviceLocks, string[] idInitedDevInterfaces)
			{
				this.deviceLocks = deviceLocks;
				this.idInitedDevInterfaces = idInitedDevInterfaces;
			}

			internal Hashtable DeviceLocks
			{
				get {
					return deviceLocks;
				}
			}

			internal string[] IdInitedDeviceInterfaces
			{
				get {
					return idInitedDevInterfaces;
				}
			}
		}
		

		/// <summary>
		/// Packages each accessor's device lock by interface identifier, plus the identifiers of
		/// inited interfaces, so a receiving instance can pass them to InitResumed and
		/// RecreateDeviceInterfaces and take over the locks without locking the devices again.
		/// </summary>
		internal Experiment.TransferData GetExperimentTransferData() {
			Hashtable hashTable = new Hashtable();
			lock (this.SyncRoot) {
				foreach (DeviceInterfaceEntry diEntry in devInterfaceEntries) {
					DIDataAccessor diData = (DIDataAccessor) diEntry.Accessor;
					string diId = diData.devInterface.getIdentifier();
					hashTable[diId] = diData.AcquiredDeviceLock;
				}
			}
			
			List<string> idInitedDevInterfaces = new List<string>();
			
			foreach (DeviceInterfaceEntry deviceInterfaceEntry in this.initedDeviceInterfaces.Keys) {
				idInitedDevInterfaces.Add(deviceInterfaceEntry.DeviceInterface.getIdentifier());
			}

			return new TransferData(hashTable, idInitedDevInterfaces.ToArray());
		}



		internal void ExperimentTransferred() {
			// The experiment has been transferred to another client. Remove the experiment sponsor from
			// device interfaces and their accessors
			lock (this.SyncRoot) {
				foreach (DeviceInterfaceEntry diEntry in devInterfaceEntries) {
					if(diEntry.Accessor is DIDataAccessor) {
						ServerSponsoredMbrObject.RemoveSponsorFrom(diEntry.DeviceInterface);
						ServerSponsoredMbrObject.RemoveSponsorFrom((DIDataAccessor) diEntry.Accessor);
					}
				}
			}
		}
		/// <summary>
		/// Compares enum order: true only for states declared after Initialised, so Initialised
		/// itself gives false.
		/// </summary>
		public bool IsExperimentInitialised
		{
			get {
				return (int) ExperimentState > (int) ExperimentState.Initialised;
			}
		}

		/// <summary>
		/// While customizing a NullDataAccessor is used and nothing is locked. Otherwise a Read or
		/// ReadWrite request takes a transferred lock for this interface if one was handed over,
		/// else locks the device; if that fails ContextId is cleared and null returned with nothing
		/// added. New entries are sorted in, get their interesting histories as removable extracted
		/// histories, are announced to the controller, inited once past initialisation and
		/// announced to listeners outside an update.
		/// </summary>
		private IDeviceInterfaceDataAccessor AddDeviceInterface(DeviceInterface deviceInterface, bool allowRemove, bool addHistories,
				DeviceInterfaceLockType requestLock, string groupKey, bool isResuming)
		{
			if(deviceInterface == null)
				throw new ArgumentNullException("deviceInterface", 
					"Cannot add a null DeviceInterface to the experiment.");
            DeviceInterfaceEntry[] newEntries = null;
			IDeviceInterfaceDataAccessor accessor = null;
			if (deviceInterface != null) {
				lock(this.SyncRoot) {
				if(this.getController().IsCustomizing) {
					accessor = new NullDataAccessor(deviceInterface);
				} else {
				AcquiredDeviceLock deviceLock = null;
				if (requestLock == DeviceInterfaceLockType.Read ||
					requestLock == DeviceInterfaceLockType.ReadWrite) {
					AcquiredDeviceLock remoteDeviceLock = null;
					if(remoteDeviceLocks != null) {
						string id = deviceInterface.getIdentifier();
						remoteDeviceLock = (AcquiredDeviceLock) remoteDeviceLocks[id];
						if(remoteDeviceLock != null)
							remoteDeviceLocks.Remove(id);
					}
					if(remoteDeviceLock == null) {
						deviceLock = deviceInterface.Lock("Locked by experiment",
							requestLock);
						if (deviceLock == null) {
							deviceInterface.ContextId = Guid.Empty;
							// do not add a DeviceInterfaceEntry if the Device Interface could not be locked.
							return null;
						}
						deviceLock.TakeOwnership();
					} else {
						deviceLock = remoteDeviceLock;
						deviceLock.TakeOwnership();
					}
				}
				accessor = new DIDataAccessor(this, deviceInterface, deviceLock);
				ServerSponsoredMbrObject.AddSponsorTo(deviceInterface);
				ServerSponsoredMbrObject.AddSponsorTo((DIDataAccessor) accessor);
				}
				DeviceInterfaceEntry diEntry = new DeviceInterfaceEntry(deviceInterface, accessor, allowRemove, addHistories, groupKey, requestLock);
				if (!isResuming) {
                    AddDeviceInterfaceEntry(diEntry);
                } else {
					// Resuming appends unsorted; RecreateDeviceInterfaces sorts once after all
					// entries are back.
					devInterfaceEntries.Add(diEntry);
				}
				if(addHistories && !isResuming) {
					string[] histKeys = deviceInterface.getInterestingHistories();
					if(histKeys != null)
					for(int i = 0; i < histKeys.Length; i++) {
						string id = histKeys[i];
						string heritage = deviceInterface.GetHistoryHeritage(id);
						accessor.AddExtractedHistory(id, null,	new ColumnExtractionSpecifier(id),
							heritage, AbsTime.Undefined, false, true, true);
					}
				}
				if (!isResuming) {
						controller.OnDeviceInterfaceAdded(diEntry);
					if(this.IsExperimentInitialised) {
							TrigInitDeviceInterface(diEntry);
						} 
						if (experimentUpdateCount == 0) {
							controller.OnDeviceInterfacesChanged();
                            newEntries = this.GetDeviceInterfaceEntries();
							if (newEntries != null)
								this.NotifyDeviceInterfacesChanged(newEntries);
						}
					}
				}
			}
			return accessor;
		}

		/// <summary>
		/// The caller must already be in this experiment's session and context, for example inside
		/// BeginChange, otherwise it throws.
		/// </summary>
		public IDeviceInterfaceDataAccessor AddDeviceInterface(DeviceInterface deviceInterface, bool allowRemove, bool addHistories,
			DeviceInterfaceLockType requestLock, string groupKey)
		{
			if ((this.SessionId != SessionTracker.CurrentSession) || 
				(SecurityContextIds.Experiment != SessionTracker.CurrentContextId))
				throw new InvalidOperationException("Cannot add device outside of the experiment context and session.");
			return AddDeviceInterface(deviceInterface, allowRemove, addHistories, requestLock,
				groupKey, false);
		}

		
		/// <summary>
		/// Searches backwards for the entry with this accessor and removes the first found. Its
		/// added values stop; when not running, their data series and the interface's samples are
		/// removed too, so a running experiment keeps data already gathered. Then lock, sponsors
		/// and context are released, and the controller de-inits and hears of the removal; inside
		/// an update the change event is left to EndExperimentUpdate.
		/// </summary>
		public void RemoveDeviceInterface(IDeviceInterfaceDataAccessor accessor)
		{
			using(this.BeginChange()) {
			lock (this.SyncRoot) {
			if(accessor == null)
				return;
			for (int i = devInterfaceEntries.Count; --i >= 0; ) {
				DeviceInterfaceEntry deviceInterfaceEntry = DevInterfaceEntryAt(i);
				if (deviceInterfaceEntry.Accessor == accessor) {
					changedHistoriesAccessors.Remove(accessor);
					devInterfaceEntries.RemoveAt(i);
					deviceInterfacesChanged = true;
					if (accessor is DIDataAccessor) {
						DIDataAccessor diAccessor = (DIDataAccessor)accessor;
						foreach(string key in diAccessor.addedValues.Keys) {
							AddedValue av = (AddedValue) diAccessor.addedValues[key];
							av.Stop();
							addedValues.Remove(av);
							if (controller.ExperimentState != ExperimentState.Running) {
								dataSeries.removeValue(key);
							}
						}
						if (controller.ExperimentState != ExperimentState.Running) {
							string[] sampleKeys = expInfo.GetDeviceInterfaceSamples(deviceInterfaceEntry.DeviceInterface);
							string interfaceId = deviceInterfaceEntry.DeviceInterface.getIdentifier();
							for(int j = 0; j < sampleKeys.Length; j++) 
								expInfo.RemoveSample(sampleKeys[j], interfaceId);
						}

						((DIDataAccessor) accessor).ReleaseLock();
						ServerSponsoredMbrObject.RemoveSponsorFrom(deviceInterfaceEntry.DeviceInterface);
						ServerSponsoredMbrObject.RemoveSponsorFrom((DIDataAccessor) deviceInterfaceEntry.Accessor);
						deviceInterfaceEntry.DeviceInterface.ContextId = System.Guid.Empty;
					}
					TrigDeInitDeviceInterface(deviceInterfaceEntry);
					controller.OnDeviceInterfaceRemoved(deviceInterfaceEntry);
					if (experimentUpdateCount != 0)
						break;

					controller.OnDeviceInterfacesChanged();
					NotifyDeviceInterfacesChanged(GetDeviceInterfaceEntries());
					break;
				}
			}
			}
			}
		}

		/// <summary>
		/// Puts a value into dataSeries under key and registers it as an accessor-less AddedValue,
		/// replacing any earlier AddedValue with that key. If a value of the same type is already
		/// stored, that stored value is kept and returned instead of the new one, so callers must
		/// use the returned value.
		/// </summary>
		public Value AddDataSeriesValue(string key, Value value, string localizedName)
		{
			using(this.BeginChange()) {
			lock (this.SyncRoot) {
			Value prevValue = null;
			try {
				if (dataSeries.exists(key)) 
				{
					Value val = dataSeries.getValue(key);
					if (prevValue != null) {
						if (prevValue != val)
							prevValue = null;
					} else {
						prevValue = val;
					}
				}
				for( int i = 0; i < addedValues.Count; i++ )
				{
					if ( ((AddedValue) addedValues[i]).UniqueKey.Equals(key) )
					{
						addedValues.RemoveAt(i);
						break;
					}
				}
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
				if(prevValue == null || prevValue.getType() != value.getType()) {
			dataSeries.replaceValue(value, key, localizedName);
				} else {
					value = prevValue;
				}
			addedValues.Add(new AddedValue(key, key, localizedName, 
				new ColumnExtractionSpecifier [] {new ColumnExtractionSpecifier(key)}, value));
			return value;
			}
			}
		}

		
		/// <summary>
		/// Takes SyncRoot only, with no rights check.
		/// </summary>
		public bool HasDataSeriesValue(string key)
		{
			lock (this.SyncRoot) {
				return dataSeries.exists(key);
			}
		}
		
		public Value GetDataSeriesValue(string key)
		{
			using (this.BeginView()) {
				lock (this.SyncRoot) {
					return dataSeries.getValue(key);
				}
			}
		}
		
		#endregion

		#region Experiment File handling
		private ExperimentFileEventDispatcher fileChanged = new ExperimentFileEventDispatcher();

		private void OnFileChanged(ExperimentFileEventArgs e) {
			fileChanged.Invoke(this, e);
		}

		/// <summary>
		/// A database file must carry this experiment's id or none, and one with none is stamped
		/// with experimentId. Server save is allowed only in a server process. Listeners get the
		/// file and the save client.
		/// </summary>
		public void SetFile(AbstractFile file, Guid clientGuid, string clientName, bool allowServerSave) {
			using(this.BeginChange()) {
				DbFile dbFile = file as DbFile;
				if(dbFile != null) {
					if( dbFile.FileId != Guid.Empty && dbFile.FileId != experimentId)
						throw new ArgumentException("Cannot save an experiment to a file with a different id.");
					if(dbFile.FileId == Guid.Empty)
						file = dbFile.SetFileId(this.experimentId);
				}

				this.file = file;
				this.saveClientGuid = clientGuid;
				this.saveClientName = clientName;
				this.allowServerSave = allowServerSave && LabAssistantCore.IsServer;
				OnFileChanged(new ExperimentFileEventArgs(file, clientGuid, clientName));
			}
		}

		public AbstractFile File {
			get {
				return this.file;
			}
		}

		private RequestedSignature requestedSignature;
		public RequestedSignature RequestedSignature {
			get {
				return requestedSignature;
			}
			set {
				requestedSignature = value;
			}
		}

		public Guid SaveClientGuid {
			get {
				return saveClientGuid;
			}
		}

		public string SaveClientName {
			get {
				return saveClientName;
			}
		}

		public bool AllowServerSave {
			get {
				return allowServerSave;
			}
		}

		#region IFileData Members
		/// <summary>
		/// The file name without extension; ResultsName returns this under view rights.
		/// </summary>
		public string Name {
			get {
				return this.file.NameWithoutExtension;
			}
		}

		public SourceFileInterface SourceFileInterface {
			get {
				return null;
			}
		}

		public void AddDocumentOwner() {
		}

		public void RemoveDocumentOwner() {
		}
		
		public bool IsLastOwner {
			get {
				return false;
			}
		}

		public bool HasOwner  {
			get {
				return false;
			}
		}
		#endregion

		public ExperimentFileEventHandlerCollection FileChanged {
			get {
				return (ExperimentFileEventHandlerCollection)fileChanged.Collection;
			}
		}

		#region Private members
		private AbstractFile file;


		private Guid saveClientGuid;
		private string saveClientName;
		private bool allowServerSave;
		#endregion
		#endregion
	}
}
