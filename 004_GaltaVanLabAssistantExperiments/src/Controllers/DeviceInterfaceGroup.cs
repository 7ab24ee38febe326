using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Runtime.Versioning;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	#region class DeviceInterfaceGroup    
	/// <summary>
	/// Encapsulates information about a group of device interfaces that the application
	/// wishes to add to a running experiment.  
	/// </summary>
	[Serializable]
	public sealed class DeviceInterfaceGroup {
		private int m_id;
		private string m_groupKey;
		private string m_description;
		private string m_interfaceTypeId;
		private DeviceCapabilityId[] m_wantedCapabilities = EmptyCapabilityArray;
		private string[] m_histories;
		private string[] m_exludedHistories;
		private bool m_multiSelect;
		private DeviceInterfaceLockType m_requestLock;
		private DeviceInterfaceGroupType m_groupType;
		private PropertyChangedEventHandler m_PropertyChanged;
		private bool m_allowRemove;
		private int m_minInterfaces;

		private static readonly DeviceCapabilityId[] EmptyCapabilityArray = new DeviceCapabilityId[] {} ;
		
		/// <summary>
		/// Occurs whenever one of the object's properties changes.
		/// </summary>
		/// <remarks>This event must be raised on the thread where the property is changed.</remarks>
		public event PropertyChangedEventHandler PropertyChanged {
			add {
				// Lock-free add: retry until no other thread swapped the delegate between the read
				// and the CompareExchange. Without the loop, a concurrent subscribe or unsubscribe
				// could be lost.
				PropertyChangedEventHandler propertyChanged = this.m_PropertyChanged;
				PropertyChangedEventHandler currentPropertyChanged;
				do {
					currentPropertyChanged = propertyChanged;
					PropertyChangedEventHandler newPropertyChanged =
						(PropertyChangedEventHandler)Delegate.Combine(currentPropertyChanged, value);
					// CompareExchange returns the value it found. If that differs from the
					// snapshot, another thread won the race, and the loop rebuilds the delegate
					// from the newer value.
					propertyChanged = Interlocked.CompareExchange<PropertyChangedEventHandler>(
						ref this.m_PropertyChanged, newPropertyChanged, currentPropertyChanged);
				} while (propertyChanged != currentPropertyChanged);
			}
			remove {
				// Same retry pattern as add. Delegate.Remove returns null when the last handler is
				// removed, which leaves the field null rather than empty.
				PropertyChangedEventHandler propertyChanged = this.m_PropertyChanged;
				PropertyChangedEventHandler currentPropertyChanged;
				do {
					currentPropertyChanged = propertyChanged;
					PropertyChangedEventHandler newPropertyChanged =
						(PropertyChangedEventHandler)Delegate.Remove(currentPropertyChanged, value);
					propertyChanged = Interlocked.CompareExchange<PropertyChangedEventHandler>(
						ref this.m_PropertyChanged, newPropertyChanged, currentPropertyChanged);
				} while (propertyChanged != currentPropertyChanged);
			}
		}

		/// <summary>
		/// Default group for ad hoc additional devices. Id 0 and the fixed key distinguish it from
		/// wizard groups (caller-given id) and run-sequence groups (id -1).
		/// </summary>
		internal DeviceInterfaceGroup() {
			this.m_id = 0;
			this.m_groupKey = "additionalDevices";
			this.m_groupType = DeviceInterfaceGroupType.AdditionalDevices;

			this.m_histories = null;
			this.m_exludedHistories = null;
			this.m_allowRemove = true;
			this.m_minInterfaces = 0;
			this.m_interfaceTypeId = "";
			this.m_wantedCapabilities = EmptyCapabilityArray;
			this.m_multiSelect = true;
			this.m_requestLock = DeviceInterfaceLockType.ReadWrite;
			m_description = "";
		}

		/// <summary>
		/// Creates a new DeviceInterfaceGroup.
		/// </summary>
		/// <param name="interfaceTypeId">The id of the interface type which the device interface should have.</param>
		/// <param name="histories">The act histories which the device interface should have.</param>
		public DeviceInterfaceGroup(int id, string groupKey, string interfaceTypeId, string description, DeviceCapabilityId[] wantedCapabilities, string[] histories, string[] excludedHistories, bool multiSelect, DeviceInterfaceLockType requestLock, bool allowRemove, int minInterfaces) {
			// Wizard groups keep the caller's id. Only RunSequence groups are written by
			// ToDataSet, so a wizard group round-trips to an empty DataSet.
			m_groupType = DeviceInterfaceGroupType.Wizard;

			m_id = id;
			m_groupKey = groupKey;
			m_interfaceTypeId = interfaceTypeId;
			// The arrays are stored by reference, not copied. A later change by the caller to them
			// shows through this group, and null stays null.
			m_wantedCapabilities = wantedCapabilities;
			m_histories = histories;
			m_exludedHistories = excludedHistories;
			m_multiSelect = multiSelect;
			m_requestLock = requestLock;
			m_allowRemove = allowRemove;
			m_minInterfaces = minInterfaces;

			m_description = description;
		}

		/// <summary>
		/// Creates a new DeviceInterfaceGroup.
		/// </summary>
		/// <param name="interfaceTypeId">The id of the interface type which the device interface should have.</param>
		/// <param name="histories">The act histories which the device interface should have.</param>
		/// <param name="excludedHistories">The act histories which the device interface should not have.</param>
		/// <param name="wantedCapabilities">Capabilities which the device interface should have.</param>
		public DeviceInterfaceGroup(string groupKey, string interfaceTypeId, string description, DeviceCapabilityId[] wantedCapabilities, string[] histories, string[] excludedHistories, 
		                            bool multiSelect, DeviceInterfaceLockType requestLock, bool allowRemove, int minInterfaces) {
			
			m_groupType = DeviceInterfaceGroupType.RunSequence;

			// Run-sequence groups always get id -1. They are identified by GroupKey instead.
			m_id = -1;
			m_groupKey = groupKey;
			m_interfaceTypeId = interfaceTypeId;
			m_wantedCapabilities = wantedCapabilities;
			m_histories = histories;
			m_exludedHistories = excludedHistories;
			m_multiSelect = multiSelect;
			m_requestLock = requestLock;
			m_allowRemove = allowRemove;
			m_minInterfaces = minInterfaces;

			m_description = description;
		}

		/// <summary>
		/// Interface for compatibility with old versions of the RunSequenceTool.
		/// </summary>
		public DeviceInterfaceGroup(string interfaceTypeId, string description, bool multiSelect, DeviceInterfaceLockType requestLock) {
			// This older constructor never sets capabilities, histories or excluded histories.
			// Capabilities keep the field initializer's empty array, and both history arrays stay
			// null.
			m_groupType = DeviceInterfaceGroupType.RunSequence;

			m_id = -1;
			// A fresh Guid key makes each group created this way distinct, even with the same type
			// and description.
			m_groupKey= Guid.NewGuid().ToString();
			m_interfaceTypeId = interfaceTypeId;
			m_multiSelect = multiSelect;
			m_requestLock = requestLock;
			m_allowRemove = true;
			// The minimum is 1 here, unlike the parameterless constructor's 0.
			m_minInterfaces = 1;

			m_description = description;
		}

		/// <summary>
		/// Reverses ToDataSet for RunSequence groups. Excluded histories are not saved, so they
		/// come back null. The casts throw if "capabilities" or "histories" is missing or holds
		/// another value type.
		/// </summary>
		internal DeviceInterfaceGroup(DataSet ds) {
			m_id = -1;
			m_groupType = DeviceInterfaceGroupType.RunSequence;
			m_groupKey = ds.getString("groupKey");
			m_description = ds.getString("description");
			m_interfaceTypeId = ds.getString("interfaceTypeId");

			StringVectorValue capabilities = (StringVectorValue)ds.getValue("capabilities");
			m_wantedCapabilities = new DeviceCapabilityId[capabilities.Count];
			for (int i = 0; i < m_wantedCapabilities.Length; ++i)
				m_wantedCapabilities[i] = new DeviceCapabilityId(capabilities[i]);

			StringVectorValue histories = (StringVectorValue)ds.getValue("histories");
			m_histories = new String[histories.Count];
			histories.CopyTo(m_histories);

			m_multiSelect = ds.getRawBoolean("multiselect");
			// The lock type is stored as its integer value, so renumbering DeviceInterfaceLockType
			// would change how saved requests are read back.
			m_requestLock = (DeviceInterfaceLockType)ds.getRawInteger("requestLock");
			m_allowRemove = ds.getRawBoolean("allowRemove");
			m_minInterfaces = ds.getRawInteger("minInterfaces");
		}

		private void NotifyPropertyChanged(string propertyName) {
			this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Raises the PropertyChanged event with the provided arguments.
		/// </summary>
		/// <param name="e">Arguments associated with the PropertyChanged event.</param>	
		protected void OnPropertyChanged(PropertyChangedEventArgs e) {
			// The field is read twice. A concurrent remove between the test and the call could
			// leave it null, so the event is raised on the thread that changed the property.
			if (this.m_PropertyChanged != null) {
				m_PropertyChanged(this, e);
			}
		}

		/// <summary>
		/// The unique identifier for this object.
		/// </summary>
		public int Id {
			get { return m_id; }
		}

		/// <summary>
		/// Gets the key identifying the DeviceInterfaceGroup.
		/// </summary>
		public string GroupKey {
			get { return m_groupKey; }
		}

		/// <summary>
		/// Gets the id of the interface type which the device interfaces should have.
		/// </summary>
		public string InterfaceTypeId {
			get { return m_interfaceTypeId; }
		}

		/// <summary>
		/// Gets the group type.
		/// </summary>
		public DeviceInterfaceGroupType GroupType {
			get { return m_groupType; }
		}

		/// <summary>
		/// Gets/sets a textual description of the group.
		/// </summary>
		public string Description {
			get { return m_description; }
			set {
				if (m_description != value) {
					m_description = value;
					this.NotifyPropertyChanged("Description");
				}
			}
		}

		/// <summary>
		/// Gets a copy of the capabilities which the device interfaces should have.
		/// </summary>
		public DeviceCapabilityId[] GetWantedCapabilities() {
			// The field can be null when a constructor was given null, so callers always get an
			// array. A clone is returned so callers cannot change the stored capabilities.
			if (m_wantedCapabilities == null)
				return EmptyCapabilityArray;
			else
				return (DeviceCapabilityId[])m_wantedCapabilities.Clone();
		}

		internal void SetWantedCapabilities(DeviceCapabilityId[] value) {
			if (value == null)
				throw new ArgumentNullException("value");
			// The array is cloned so the caller's later edits do not reach the group. Unlike the
			// constructors, null is rejected here.
			m_wantedCapabilities = (DeviceCapabilityId[])value.Clone();
		}

		/// <summary>
		/// The 'histories' of the object.
		/// </summary>
		/// <remarks>See the Laboratory Assistant User's Guide for an explanation of this term.</remarks>
		public string[] GetHistories() {
			// The stored array is returned directly, not copied, and may be null.
			return m_histories; 
		}

		/// <summary>
		/// The 'histories' which the device interfaces should not have.
		/// </summary>
		/// <remarks>See the Laboratory Assistant User's Guide for an explanation of this term.</remarks>
		public string[] ExcludedHistories {
			// May be null, since excluded histories are never restored from a DataSet and are not
			// set by the compatibility constructor.
			get { return m_exludedHistories; }
		}

		/// <summary>
		/// Gets or sets a value indicating weather to request exclusive or shared lock on new device interfaces
		/// </summary>
		public DeviceInterfaceLockType RequestLock {
			get { return m_requestLock; }
			set {
				if (m_requestLock != value) {
					m_requestLock = value;
					this.NotifyPropertyChanged("RequestLock");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether several device interfaces may be selected.
		/// </summary>
		public bool MultiSelect {
			get { return m_multiSelect; }
			set {
				if (m_multiSelect != value) {
					m_multiSelect = value;
					this.NotifyPropertyChanged("MultiSelect");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the interfaces added to the group should be possible to remove or not.
		/// If this is false, the interface will never be possible to remove using the interface group, even if the
		/// group still has more interfaces than MinAllowedInterfaces.
		/// </summary>
		public bool AllowRemove {
			get { return m_allowRemove; }
		}

		/// <summary>
		/// Gets the minimum allowed number of interfaces in the group.  Interfaces can still be removed using the
		/// Criteria editable list even if the minimum is reached, but if the interface group does not always run after 
		/// the act configuration has been done, the run sequence tool may not be able to run.
		/// </summary>
		public int MinAllowedInterfaces {
			get { return m_minInterfaces; }
		}

		internal DataSet ToDataSet() {
			DataSet ds = new DataSet();
			// Only run-sequence groups are persisted. For Wizard and AdditionalDevices groups an
			// empty DataSet is returned.
			if (m_groupType == DeviceInterfaceGroupType.RunSequence) {
				ds.setString("groupKey", m_groupKey);
				ds.setString("description", m_description);
				ds.setString("interfaceTypeId", m_interfaceTypeId);
				
				StringVectorValue capabilities = new StringVectorValue();
				// Null arrays are written as empty vectors. After a round trip, a null becomes an
				// empty array, not null.
				if (m_wantedCapabilities != null) {
					for (int i = 0; i < m_wantedCapabilities.Length; ++i)
						capabilities.Add(m_wantedCapabilities[i].ToString());
				}
				ds.addValue(capabilities, "capabilities");
				
				StringVectorValue histories = new StringVectorValue();
				if (m_histories != null)
					histories.AddRange(m_histories);
				ds.addValue(histories, "histories");
				
				ds.setBoolean("multiselect", m_multiSelect);
				// Saved as an int, and cast back to the enum when loading.
				ds.setInteger("requestLock", (int)m_requestLock);
				ds.setBoolean("allowRemove", m_allowRemove);
				ds.setInteger("minInterfaces", m_minInterfaces);
			}

			return ds;
		}
	}
	#endregion
	
	#region class DeviceInterfaceAdder
	/// <summary>
	/// A helper class that makes it easier to add device interfaces to a running experiment
	/// in a background thread from e.g. a worker thread.  
	/// Create an object of this type and call BeginAddAdditionalDevices with the device interface
	/// group(s) you wish to add.
	/// </summary>
	public class DeviceInterfaceAdder: MarshalByRefObject {
		/// <summary>
		/// Gets an event handler collection that can be used to provide callbacks to the class, so that you are notified when
		/// all requested device interfaces have been added.
		/// </summary>
		public EventHandlerCollection AddDevicesFinished {
			get { return this.addDevicesFinished.Collection; }
		}

		/// <summary>
		/// Gets an event handler collection that can be used to provide callbacks to the class, so that you are notified if the
		/// device interfaces could not not be added to the experiment.
		/// </summary>
		public EventHandlerCollection AddDevicesFailed {
			get { return this.addDevicesFailed.Collection; }
		}

		private ExperimentController owner;
		private SessionId session;
		private EventDispatcher addDevicesFinished = new EventDispatcher();
		private EventDispatcher addDevicesFailed = new EventDispatcher();
		private bool devicesAdded;

		/// <summary>
		/// Creates a new instance of DeviceInterfaceAdder for the provided experiment controller and session.
		/// </summary>
		/// <param name="owner">The experiment controller to provide callbacks from.</param>
		/// <param name="session">The session to run the callbacks in.</param>
		internal DeviceInterfaceAdder(ExperimentController owner, SessionId session) {
			this.owner = owner;
			this.session = session;
		}

		/// <summary>
		/// Add additional device interfaces describes by the provided AdditionalDevicesData object
		/// to the experiment.
		/// </summary>
		/// <param name="add">Data defining what device interfaces to add.</param>
		/// <exception cref="ArgumentNullException"><paramref name="add"/> is null.</exception>
		/// <exception cref="InvalidOperationException">This method has previously been called on this
		/// instance.</exception>
		public void BeginAddAdditionalDevices(AdditionalDevicesData add) {
			if (add == null)
				throw new ArgumentNullException("add", "AdditionalDevicesData cannot be null.");

			// Each adder runs only once. The flag is set before queuing, so a second call throws
			// even if the first add has not finished yet. The check and set are not synchronized
			// between threads.
			if (devicesAdded)
				throw new InvalidOperationException("An instance of AddDeviceInterface can only add one set of device interfaces.");
			devicesAdded = true;
			// The work runs on a pool thread, so BeginAddAdditionalDevices returns before any
			// device is added. The outcome arrives only through the two callback collections.
			ThreadPoolEx.QueueUserWorkItem(DoAddAdditionalDevices, add);
		}

		private void DoAddAdditionalDevices(object state) {
			AdditionalDevicesData add = (AdditionalDevicesData)state;
			try {
				// The caller's session is entered on the worker thread so the controller runs in
				// the context the adder was created for. It is disposed before the callbacks fire.
				using (SessionTracker.BeginSession(session)) {
					owner.AddAdditionalDevices(add);
				}
				// This is inside the try, so an exception thrown by a Finished handler also
				// triggers the Failed callbacks.
				addDevicesFinished.Invoke(this, EventArgs.Empty);
			} catch (Exception) {
				addDevicesFailed.Invoke(this, EventArgs.Empty);
			}
		}
	}
	#endregion
	
	#region class AddDevicesException
	/// <summary>
	/// Exception that is thrown when an error occurs insert additional devices into an experiment.
	/// </summary>
	[Serializable]
	public class AddDevicesException : ApplicationException {
		/// <summary>
		/// Creates a new instance of AddDevicesException.
		/// </summary>
		/// <param name="msg">Error message.</param>
		public AddDevicesException(string msg) : base(msg) { }
		/// <summary>
		/// Creates a new instance of AddDevicesException.
		/// </summary>
		/// <param name="msg">Error message.</param>
		/// <param name="inner">Exception causing this exception.</param>
		public AddDevicesException(string msg, Exception inner) : base(msg, inner) { }
		/// <summary>
		/// Creates a new instance of AddDevicesException.
		/// </summary>
		public AddDevicesException() { }

		/// <summary>
		/// Creates a new instance of AddDevicesException.
		/// </summary>
		/// <param name="info">Serialization info data.</param>
		/// <param name="context">Serialization context.</param>
		protected AddDevicesException(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) : base (info, context) { }
	}
	#endregion
	
	#region class ResultsDocumentCreatedEventArgs
	/// <summary>
	/// Class encapsulating information about a created common results file.
	/// </summary>
	[Serializable]
	public class ResultsDocumentCreatedEventArgs : EventArgs
	{
		readonly private Guid resultsFileId;
		readonly private Guid saveClientGuid;
		readonly private AbstractFile destFile;

		/// <summary>
		/// Creates a new instance of ResultsDocumentCreatedEventArgs.
		/// </summary>
		/// <param name="resultsFileId">The id of the results file that has been created.</param>
		/// <param name="destFile">The system independent path to the common results file in question.</param>
		/// <param name="saveClientGuid">The save client id for the client which has initiated the
		/// save of the common results file.</param>
		public ResultsDocumentCreatedEventArgs(Guid resultsFileId, AbstractFile destFile, Guid saveClientGuid) {
			this.resultsFileId = resultsFileId;
			this.saveClientGuid = saveClientGuid;
			this.destFile = destFile;
		}

		/// <summary>
		/// The id of the results file that has been created.
		/// </summary>
		public Guid ResultsFileId {
			get { return this.resultsFileId; }
		}

		/// <summary>
		/// The save client id for the client which has initiated the
		/// save of the common results file
		/// </summary>
		public Guid SaveClientGuid {
			get { return this.saveClientGuid; }
		}

        public AbstractFile DestFile
        {
            get { return destFile; }
        }
	}
	#endregion
	
	#region class ResultsDocumentCreatedEventDispatcher
	/// <summary>
	/// A class that makes it easier to raise an event with a type parameter ResultsDocumentCreatedEventArgs.
	/// </summary>
	public sealed class ResultsDocumentCreatedEventDispatcher : EventDispatcher<ResultsDocumentCreatedEventArgs> {
		/// <summary>
		/// Creates a new instance of ResultsDocumentCreatedEventDispatcher.
		/// </summary>
		public ResultsDocumentCreatedEventDispatcher() : base(false) {}
		
		/// <summary>
		/// Creates a new instance of EventDispatcher.
		/// </summary>
		/// <param name="allowSynchronous">True if the dispatcher supports synchronous callbacks.</param>
		public ResultsDocumentCreatedEventDispatcher(bool allowSynchronous) : base(allowSynchronous) {}
		
		/// <summary>
		/// A typed event handler collection.
		/// </summary>
		/// <remarks>This is the same as the Collection property, except that
		/// the object is casted to ResultsDocumentCreatedEventHandlerCollection.</remarks>
		public ResultsDocumentCreatedEventHandlerCollection Collection {
			// The cast holds because CreateCollection below always produces this type.
			get { return (ResultsDocumentCreatedEventHandlerCollection)base.Collection; }
		}

		/// <summary>
		/// Create a new event handler collection.
		/// </summary>
		protected override EventHandlerCollection<ResultsDocumentCreatedEventArgs> CreateCollection() {
			return new ResultsDocumentCreatedEventHandlerCollection(this);
		}
	}
	#endregion
	
	#region class ResultsDocumentCreatedEventHandlerCollection
	/// <summary>
	/// A typed event handler collection for the ResultsDocumentCreatedEventArgs type.
	/// </summary>
	[Serializable]
	public sealed class ResultsDocumentCreatedEventHandlerCollection : EventHandlerCollection<ResultsDocumentCreatedEventArgs> {
		/// <summary>
		/// Internal so that only the dispatcher can create collections bound to itself.
		/// </summary>
		internal ResultsDocumentCreatedEventHandlerCollection(ResultsDocumentCreatedEventDispatcher dispatcher) : base(dispatcher) {}
	}
	#endregion
}
