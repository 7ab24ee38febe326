using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Remoting.Lifetime;

using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.Util;
using GaltaVan.Diagnostics;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// 
	/// </summary>
	/// <remarks>
	/// I can see at least three types of contexts in which the experiment (controller)
	/// can be used. 1. The experiment client can wish to view and/or update information
	/// about an experiment that is running (or has just recently done so) in another
	/// process. 2. A process can be "hosting" an experiment, displaying information
	/// as the experiment says it, but not controlling the experiment. 3. A process
	/// can "host an experiment" and also control it (presumably by communicating with
	/// local physical devices). An experiment can, typically, only run in one of the
	/// latter two contexts. In the current implementation the second type would
	/// typically be a Reducer and the third an Operator. I've seen the possibilities
	/// for two types of controller classes; those that have controllers implementing
	/// both type2 and type3 interfaces (we can live with some dodgy calls), and a
	/// I-see-nothing-and-can-control-nothing one representing type 1 controllers. The
	/// current experiment controller interface concept has not been designed in
	/// detail, but should fall into this category. Further, the implementation should
	/// probably not be based on .NET remoting for type1 controllers. I think that it
	/// could be implemented as an RPC-like communication interface to provide dynamic
	/// information from the experiment controller and as a publish-subscribe scheme
	/// providing (static) data from the experiment itself. While a dynamic constraint
	/// should not be hard to implement it will likely be more work to implement a
	/// dynamic information service that conforms to the publisobe scheme. Another
	/// issue is whether the transfer of experiments should be controlled by type2
	/// controllers or managed (universally?) in the experiment controller, but with
	/// contraints from the controllers.
	/// </remarks>
	abstract public class ExperimentController : MarshalByRefObject
	{
        /// <summary>
        /// Header text that identifies controller files.
        /// </summary>
        public const string controllerFileHeader = "Lab Assistant Controller"; 

        /// <summary>
        /// Dynamic groups all carry this Id, so lookups by Id are ambiguous for them and return the
        /// first match.
        /// </summary>
        internal const int DynamicDeviceGroupId = -1;
        internal const int AdditionalDevicesGroupId = 0;

        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ExperimentController));

		public override Object InitializeLifetimeService()
		{
			ILease lease = (ILease)base.InitializeLifetimeService();
			// A sponsor is registered only for a lease still in its initial state, so one
			// controller is not sponsored twice.
			if (lease.CurrentState == LeaseState.Initial)
			{
				ExperimentManager.Local.SponsorExperimentController(this, lease);
			}

			return lease;
		}

		#region Transfer handling [Experiment context]

		EventDispatcher transferStarted = new EventDispatcher();
		EventDispatcher transferDone = new EventDispatcher();
		EventDispatcher transferFailed = new EventDispatcher();

		public EventHandlerCollection TransferStarted
		{
			get { return transferStarted.Collection; }
		}
		public EventHandlerCollection TransferDone
		{
			get { return transferDone.Collection; }
		}
		public EventHandlerCollection TransferFailed
		{
			get { return transferFailed.Collection; }
		}



		#endregion

		Experiment experiment;
		SequenceExecutorSet m_sequenceExecutorSet = null;
		ExperimentController remoteController;

		private TimerEx m_runSequenceTimer = null;
		/// <summary>
		/// Interval between run sequence polls.
		/// </summary>
		private static readonly TimeSpan RunSequenceTimerInterval = TimeSpan.FromSeconds(1);

		[Flags]
		enum ControllerState
		{
			Normal = 0,
			Resuming = 0x0001,
			/// <summary>
			/// Bit values 1, 2 and 8 can be combined. InitNew, InitResumed and Resume assign a
			/// whole value, which clears every other flag.
			/// </summary>
			Transferred = 0x002,
			Customizing = 0x0008
		}
		ControllerState controllerState;


		protected ExperimentController()
		{
            devInterfaceGroups.Add(new DeviceInterfaceGroup());
        }

		#region Security [experiment context]
		/// <summary>
		/// Register that the current thread (may not be the thread that is running the experiment.
		/// </summary>
		protected void RegisterChangeUser()
		{
			experiment.RegisterChangeUser();
		}
		public bool CanView()
		{
			return experiment.CanView();
		}
		protected void DemandView()
		{
			experiment.DemandView();
		}

		public bool CanChange()
		{
			return experiment.CanChange();
		}
		protected void DemandChange()
		{
			experiment.DemandChange();
		}
		protected IDisposable BeginChangeInternal()
		{
			return Experiment.BeginChangeInternal();
		}

		protected IDisposable BeginChange(bool lockSyncRoot)
		{
			return Experiment.BeginChange(lockSyncRoot);
		}

		protected IDisposable BeginChange()
		{
			return Experiment.BeginChange();
		}

		protected IContextSwitcher ChangeContextSwitcher
		{
			get	{return Experiment.ChangeContextSwitcher;}
		}
		protected IDisposable BeginView(bool lockSyncRoot)
		{
			return Experiment.BeginView(lockSyncRoot);
		}

		protected IDisposable BeginView()
		{
			return Experiment.BeginView();
		}

		protected IContextSwitcher ViewContextSwitcher
		{
			get	{return Experiment.ViewContextSwitcher;}
		}
		#endregion

		#region Simple properties [experiment context]

		public Guid ExperimentId
		{
			get
			{
				DemandView();
				return Experiment.ExperimentId;
			}
		}

        private GaltaVan.DataSets.DataSet controllerData;

        public GaltaVan.DataSets.DataSet ControllerData
        {
            get
            {
                DemandView();
                return controllerData;
            }
        }

		public bool IsCustomizing
		{
			get
			{
				DemandView();
				// These are flag tests. Any state that includes the bit reports true, whatever
				// other bits are set.
				return ((controllerState & ControllerState.Customizing) != ControllerState.Normal);
			}
		}

		public bool IsResuming
		{
			get
			{
				DemandView();
				return ((controllerState & ControllerState.Resuming) != ControllerState.Normal);
			}
		}

		public bool IsTransferred
		{
			get
			{
				DemandView();
				return ((controllerState & ControllerState.Transferred) != ControllerState.Normal);
			}
		}

		internal void SetIsTransferred(bool value)
		{
			// The Transferred flag can only be set. Asking to clear it throws, and setting it
			// again is a no-op.
			if(value!=IsTransferred)
			{
				if(!value) throw new InvalidOperationException("A controller cannot become \"untransferred\".");
				controllerState |= ControllerState.Transferred;
			}
		
		}

		public Experiment Experiment
		{
			get
			{
				if(experiment==null)
				{
					throw new InvalidOperationException("The experiment controller has not yet been initialized.");
				}
				return experiment;
			}
		}

		public ExperimentInfo ExperimentInfo
		{
			get
			{
				DemandView();
				return experiment.ExperimentInfo;
			}
		}

		public ExperimentState ExperimentState
		{
			get
			{
				DemandView();
                return experiment.ExperimentState;
			}
		}

		protected IDetailedLogger StandardLogger
		{
			get 
			{
				return experiment.StandardLogger;
			}
		}

		protected IDetailedLogger SecurityLogger
		{
			get 
			{
				return experiment.SecurityLogger;
			}
		}

		public bool IsDeviceInterfacesRecreated
		{
			get
			{
				DemandView();
				return experiment.IsDeviceInterfacesRecreated;
			}
		}

		protected virtual string ExperimentInfoType
		{
			get
			{
				return null;
			}
		}
		
		/// <summary>
		/// 
		/// </summary>
		/// <remarks>
		/// Implemented by subclasses and called by experiment controller
		/// base-class. Needed also by experiment.
		/// <c>experiment.ChangeDevicesAllowed</c>
		/// </remarks>
		public virtual bool AllowChangeDeviceInterfaceGroups
		{
			get
			{
			    bool rv;
				using(BeginView())
				{
				    // Groups can change only before the experiment is set up or while customizing.
				    // Every other state refuses adds and removes.
				    rv= ExperimentState == ExperimentState.Initialising ||
				        ExperimentState == ExperimentState.Customizing;
				}
				return rv;
			}
		}
		#endregion
				
		#region Controller access [experiment context]
		
		public ExperimentController RemoteController
		{
			get
			{
				DemandView();
				return remoteController;
			}
		}

		protected void PublishValue(Value value)
		{
			Experiment.PublishValue(value);
		}

		#endregion

		#region Experiment run sequences [experiment context]
		public SequenceExecutorSet SequenceExecutorSet
		{
			get { return m_sequenceExecutorSet; }
		}

		public object SyncRoot
		{
			get { return experiment.SyncRoot; }
		}

		#endregion

		#region State variables and controller data [experiment context]

		protected virtual void initControllerData(GaltaVan.DataSets.DataSet controllerData)
		{
			if (!controllerData.exists("settings"))
			{
				controllerData.addDataSet(null, "settings");
			}
		}

		#endregion

		#region Controller State publishing and updating [experiment context]
		#endregion

		#region Experiment info publishing and updating [experiment context]
		protected virtual InfoCollection GeneralInfoCollection
		{
			get
			{
				return null;
			}
		}

		protected internal virtual void InitExperimentInfo(ExperimentInfo experimentInfo)
		{
            InfoCollection ic = GeneralInfoCollection;
            if (ic != null) {
                experimentInfo.AddGeneralInfo(ic);
            }
		}

		bool allowExperimentStartChange;

		/// <summary>
		/// Indicates whether the operator should be allowed to edit the experiment start.
		/// </summary>
		public bool AllowExperimentStartChange
		{
			get
			{
				DemandView();
				return allowExperimentStartChange;
			}
		}

		/// <summary>
		/// Sets wether the operator should be allowed to edit
		/// the experiment start. Typically this is false when
		/// resuming.
		/// </summary>
		/// <param name="value"></param>
		protected void SetAllowExperimentStartChange(bool value)
		{
			allowExperimentStartChange = value;
		}

		bool allowInitGeneralExpInfo;
		/// <summary>
		/// Indicates wether the controller allows the operator to change
		/// the general experiment info. (Simple property that may be
        /// retrieved in any contexts.)
		/// </summary>
		public bool AllowInitGeneralExperimentInfo
		{
			get
			{
				DemandView();
				return allowInitGeneralExpInfo;
			}
		}

		/// <summary>
		/// This function should be called (by subclasses that support it) to
		/// indicate that the operator should be allowed to change the general
		/// experiment info.
		/// </summary>
		/// <param name="value">Whether changes should be allowed</param>
		protected void SetAllowInitGeneralExperimentInfo(bool value)
		{
			allowInitGeneralExpInfo = value;
		}

		bool allowAddSamples;

		/// <summary>
		/// True if the Lab Assistant should allow the operator to add samples for
		/// selected device interfaces.
		/// </summary>
		public bool AllowAddSamples
		{
			get
			{
				DemandView();
				return allowAddSamples;
			}
		}

		/// <summary>
		/// This function should be called (by subclasses that support it) to
		/// indicate that the operator should be allowed to add samples for the
		/// selected device interfaces.
		/// </summary>
		/// <param name="value">Whether changes should be allowed</param>
		protected void SetAllowAddSamples(bool value)
		{
			allowAddSamples = value;
		}
		#endregion

		#region Device interface group handling

        private EventDispatcher m_deviceInterfaceGroupsChanged = new EventDispatcher();
        internal IList<DeviceInterfaceGroup> DeviceInterfaceGroups
        {
            get { return devInterfaceGroups; }
        }

        public EventHandlerCollection DeviceInterfaceGroupsChanged
        {
            get { return m_deviceInterfaceGroupsChanged.Collection; }
        }

        public DeviceInterfaceGroup[] GetDeviceInterfaceGroups()
        {
            DemandView();
            // Index 0 holds the group the constructor always adds, so it is left out of the
            // result. Count is at least 1, so the array length is never negative. With three
            // groups, two are returned.
            DeviceInterfaceGroup[] result = new DeviceInterfaceGroup[devInterfaceGroups.Count - 1];
            devInterfaceGroups.CopyTo(1, result, 0, devInterfaceGroups.Count - 1);
            return result;
        }

        internal bool HasRunSequenceDeviceGroup
        {
            get
            {
                foreach (DeviceInterfaceGroup dig in devInterfaceGroups)
                {
                    if (dig.GroupType == DeviceInterfaceGroupType.RunSequence)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #region Dynamic device groups

        /// <summary>
        /// Adds dynamic device groups from a data set. The devInterfaceGroups data set must
        /// contain only data sets containing dynamic device group descriptions.
        /// </summary>
        /// <param name="devInterfaceGroupsData"></param>
        private void AddDynamicDeviceInterfaceGroups(DataSet devInterfaceGroupsData)
        {
            using (BeginChangeInternal())
            {
                string[] keys = devInterfaceGroupsData.getKeys();

                foreach (string key in keys)
                {
                    if (GetDevInterfaceGroup(key) == null)
                    {
                        try
                        {
                            DataSet dataSet = devInterfaceGroupsData.getDataSet(key);

                            DeviceInterfaceGroup dig = new DeviceInterfaceGroup(dataSet);
                            InternalAddDeviceInterfaceGroup(dig);
                        }
                        catch (DataSetException)
                        {
                            // Ignore data sets that do not contain the necessary information
                        }
                    }
                }
            }
        }

        private class DevInterfaceGroupData
        {
            internal DevInterfaceGroupData(DataSet groupData)
            {
                this.groupData = groupData;
            }

            DataSet groupData;
            internal DataSet GroupData
            {
                get { return groupData; }
            }

            internal int nExpectedInterfaces = 0;

            internal DeviceInterface[] pendingInterfaces = new DeviceInterface[0];

            private Value selectionData;
            internal Value SelectionData
            {
                get
                {
                    if (selectionData == null)
                    {
                        // With no selection set in memory, the value last persisted in the group
                        // data is used.
                        return groupData.getValueWeak("selectionData");
                    }
                    return selectionData;
                }
                set { selectionData = value; }
            }
            internal IDeviceInterfaceDataAccessor[] selectedAccessors = new IDeviceInterfaceDataAccessor[0];

            /// <summary>
            /// A null selection removes the stored value, so persisted data always matches the
            /// in-memory state.
            /// </summary>
            internal void PersistSelectionData()
            {
                if (selectionData != null)
                {
                    groupData.replaceValue(
                        selectionData, "selectionData");
                }
                else if (groupData.exists("selectionData"))
                {
                    groupData.removeValue("selectionData");
                }
            }
        }

        private Dictionary<string, DevInterfaceGroupData> devInterfaceGroupsData = new Dictionary<string, DevInterfaceGroupData>();

        private List<DeviceInterfaceGroup> devInterfaceGroups = new List<DeviceInterfaceGroup>();
        private DataSet devGroupsDataSet;

        private DevInterfaceGroupData GetDevInterfaceGroupData(string groupKey)
        {
            DevInterfaceGroupData devInterfaceGroupData = devInterfaceGroupsData[groupKey];
            return devInterfaceGroupData;
        }

        private DevInterfaceGroupData GetDevInterfaceGroupData(DeviceInterfaceGroup dig)
        {
            return GetDevInterfaceGroupData(dig.GroupKey);
        }
        #endregion
        #endregion

        #region Experiment transfer handling

        protected virtual void OnTransferStarted(EventArgs e)
        {
            transferStarted.Invoke(this, e);
        }

        protected virtual void OnTransferred(ExperimentController remoteController)
        {
            this.remoteController = remoteController;
            experiment.ExperimentTransferred();
            transferDone.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method should be called when the interface groups are changed.
        /// If overriden, this method must call the base method.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnDeviceInterfaceGroupsChanged(EventArgs e)
        {
            m_deviceInterfaceGroupsChanged.Invoke(this, e);
        }

        protected bool TransferExperiment()
        {
            // remoteController is set only by OnTransferred, so a controller transfers at most
            // once.
            if (remoteController != null)
                throw new InvalidOperationException("This experiment controller has already been transferred.");

            // The Experiment.Name will only be valid before the experiment has been
            // transferred. (The experiment info has been transferred). This issue has to
            // be taken into account when the logging from the experiment controller is
            // implemented. As an alternative, could we give the experiment information a unique
            // path/file name already here and use this when the experiment is transfered? (v2.0)

            SerializedValidationErrors validationErrors = Experiment.RunSequenceSet.Validate();
            if (validationErrors.HasAnyError)
            {
                //Error messages have already been logged by Validate().
                return false;
            }

            OnTransferStarted(EventArgs.Empty);

            // A null result means the transfer failed. Only then do the error log and
            // TransferFailed run, and remoteController stays null, so another attempt is allowed.
            Experiment transferredExperiment = ExperimentManager.Local.TransferExperiment(experiment);

            if (transferredExperiment != null)
            {
                OnTransferred(transferredExperiment.getController());
                return true;
            }

            dbgLogger.Error("Failed to transfer experiment");
            transferFailed.Invoke(this, EventArgs.Empty);
            return false;
        }
        #endregion

        #region Various controller events

        private void UpdateDeviceInterfaceGroupsData()
        {
            if (devGroupsDataSet == null)
            {
                return;
            }
            foreach (DeviceInterfaceGroup dig in devInterfaceGroups)
            {
                // A group whose key already exists in the persisted data set keeps that stored
                // data. Only groups missing from it are serialized with ToDataSet.
                DataSet groupKeyData = (devGroupsDataSet.getValueWeak(dig.GroupKey) as DataSet);
                if (groupKeyData == null)
                {
                    groupKeyData = dig.ToDataSet();
                    devGroupsDataSet.addValue(groupKeyData, dig.GroupKey);
                }
                // A new data entry is created only for groups without one bound to the stored
                // data. Existing groups keep their in-memory state when the group list changes.
                DevInterfaceGroupData existingData;
                if (!devInterfaceGroupsData.TryGetValue(dig.GroupKey, out existingData) || existingData.GroupData != groupKeyData)
                {
                    devInterfaceGroupsData[dig.GroupKey] = new DevInterfaceGroupData(groupKeyData);
                }
            }
        }

		protected internal virtual void InitNew(DataSet defaultData, GaltaVan.LabAssistant.Devices.DeviceInterface[] startupInterfaces, bool isCustomizing)
		{
			if(isCustomizing)
				controllerState = ControllerState.Customizing;
			else
				controllerState = ControllerState.Normal;

			this.startupInterfaces = startupInterfaces;
			// The experiment must exist before the group steps below, because they open change
			// scopes on it.
			experiment = new Experiment(this, isCustomizing);
			experiment.InitNew(ExperimentInfoType, defaultData);
			controllerData = experiment.ControllerData;

            // Groups saved in the controller data are recreated as dynamic groups before the group
            // table is built. Without saved groups, an empty data set is created so later group
            // changes have a place to be stored.
            devGroupsDataSet = controllerData.getValueWeak("deviceInterfaceGroups") as DataSet;
            if (devGroupsDataSet != null)
            {
                AddDynamicDeviceInterfaceGroups(devGroupsDataSet);
            }
            else
            {
                devGroupsDataSet = controllerData.addDataSet(null, "deviceInterfaceGroups");
            }
            UpdateDeviceInterfaceGroupsData();


            // The assembly-qualified type name is stored so the controller type can be identified
            // from the saved data.
            controllerData.setString("controllerName", this.GetType().AssemblyQualifiedName);

			initControllerData(controllerData);

            DeviceInterface[] result = new DeviceInterface[startupInterfaces.Length];
            Array.Copy(getStartupInterfaces(), 0, result, 0, startupInterfaces.Length);
		}

        protected internal virtual RunSequenceSet CreateRunSequenceSet()
        {
            GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentRunSequenceSet sequenceSet = new
                GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentRunSequenceSet(Experiment);
            GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentRunSequence sequence =
                new GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentRunSequence(Experiment, "experiment", "Experiment");
            sequence.AutoStart = true;
            sequenceSet.AddSequence(sequence);
            return sequenceSet;
        }

		protected internal virtual void InitResumed(DataSet experimentStateData, Experiment.TransferData transferData)
		{
			controllerState = ControllerState.Resuming;

			// This check comes after the state is set to Resuming, so a null argument leaves the
			// controller marked as resuming.
			if(experimentStateData == null) {
				throw new ArgumentNullException("experimentStateData may no be null");
			}

			experiment = new Experiment(this, false);
			experiment.InitResumed(experimentStateData, transferData);
			controllerData = experiment.ControllerData;

            devGroupsDataSet = controllerData.getValueWeak("deviceInterfaceGroups") as DataSet;
            if (devGroupsDataSet != null)
            {
                AddDynamicDeviceInterfaceGroups(devGroupsDataSet);
            }
            else
            {
                devGroupsDataSet = controllerData.addDataSet(null, "deviceInterfaceGroups");
            }
            UpdateDeviceInterfaceGroupsData();

			initControllerData(controllerData);
		}

		protected internal virtual void InitDone()
		{
			// The experiment is published only when no flag is set. A resuming or customizing
			// controller is not published here; Resume publishes once it has cleared the state.
			if(controllerState == ControllerState.Normal && !experiment.IsDiscarded)
			{
				experiment.Publish();
			}
		}
		#endregion


		#region Device interface group handling [experiment context]
		/// <summary>
		/// 
		/// </summary>
		/// <remarks>
		/// <para>
		/// This method is only called from LAClient.
		/// </para>
		/// </remarks>
		/// <param name="item"></param>
        public void AddDeviceInterfaceGroup(DeviceInterfaceGroup item)
        {
            using (BeginChange())
            {
                if (!AllowChangeDeviceInterfaceGroups)
                {
                    throw new InvalidOperationException("Cannot add a device group after the experiment has beeen initialized.");
                }
                InternalAddDeviceInterfaceGroup(item);
                StandardLogger.Info(string.Format("Device group '{0}' added.", item.Description));
            }
		}

        protected void InternalAddDeviceInterfaceGroup(DeviceInterfaceGroup item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            foreach (DeviceInterfaceGroup dig in devInterfaceGroups)
            {
                // GroupKey must always be unique. Id must be unique too, except that an existing
                // dynamic group (Id -1) does not block another group with the same Id, so several
                // dynamic groups can share -1.
                if (dig.GroupKey == item.GroupKey || (dig.Id != DynamicDeviceGroupId && dig.Id == item.Id))
                {
                    throw new ArgumentException("Cannot add a group with the same Id or GroupKey as a previously added group.");
                }
            }
            devInterfaceGroups.Add(item);
            UpdateDeviceInterfaceGroupsData();
            OnDeviceInterfaceGroupsChanged(EventArgs.Empty);
        }
		#endregion

        #region Pending device interface group handling
        public void RemoveDeviceInterfaceGroup(string groupKey)
        {
            using (BeginChange())
            {
                DeviceInterfaceGroup dig = GetDevInterfaceGroup(groupKey);
                if (dig != null)
                {
                    InternalRemoveDeviceInterfaceGroup(groupKey);
                    StandardLogger.Info(string.Format("Device group '{0}' removed.", dig.Description));
                }
            }
        }

        public bool CanRemoveDeviceInterfaceGroup(string groupKey)
        {
            using (BeginView())
            {
                if (!AllowChangeDeviceInterfaceGroups)
                {
                    return false;
                }
                DeviceInterfaceGroup dig = GetDevInterfaceGroup(groupKey);
                // Only run-sequence groups are removable. A group referenced by any run sequence
                // operand through its selector key must stay.
                if (dig.GroupType != DeviceInterfaceGroupType.RunSequence)
                {
                    return false;
                }
                foreach (RunSequence sequence in experiment.RunSequenceSet.GetSequences())
                {
                    IRunSequenceOperand[] operands = sequence.GetAllOperands();
                    foreach(IRunSequenceOperand operand in operands)
                    {
                        AbstractDeviceInterfaceOperand devOp = operand as AbstractDeviceInterfaceOperand;
                        if (devOp != null && devOp.IdDevInterfacesSelector == groupKey)
                        {
                            // Cannot remove group, used by an operand
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Internal method that removes a device interface group
        /// without performing any validations.
        /// </summary>
        /// <param name="groupKey">The device interface group to remove</param>
        private void InternalRemoveDeviceInterfaceGroup(string groupKey)
        {
            // The same rule is checked again because this method runs outside the public entry
            // points too.
            if (!AllowChangeDeviceInterfaceGroups)
            {
                throw new InvalidOperationException("Cannot add a device group after the experiment has beeen initialized.");
            }

            for (int i = 0; i < devInterfaceGroups.Count; i++)
            {
                if (devInterfaceGroups[i].GroupKey == groupKey)
                {
                    if(devInterfaceGroups[i].GroupType != DeviceInterfaceGroupType.RunSequence)
                    {
                        throw new InvalidOperationException("Can only remove device interface groups used by run sequences.");
                    }
                    devInterfaceGroups.RemoveAt(i);
                    // The persisted copy is removed along with the in-memory group, so a later
                    // resume does not recreate it.
                    devGroupsDataSet.removeValue(groupKey);
                }
            }
            UpdateDeviceInterfaceGroupsData();
            OnDeviceInterfaceGroupsChanged(EventArgs.Empty);
        }

		protected DeviceInterfaceGroup GetDevInterfaceGroup(string groupKey)
		{
            for (int i = 0; i < devInterfaceGroups.Count; i++)
            {
                DeviceInterfaceGroup gr = devInterfaceGroups[i];
                if (gr.GroupKey == groupKey)
                {
                    return gr;
                }
            }
            return null;
        }

        private DeviceInterfaceGroup GetDevInterfaceGroup(int id)
        {
            for (int i = 0; i < devInterfaceGroups.Count; i++)
            {
                DeviceInterfaceGroup gr = devInterfaceGroups[i];
                if (gr.Id == id)
                {
                    return gr;
                }
            }
            return null;
        }

        protected bool GetMultiSelect(string groupKey)
		{
            DeviceInterfaceGroup gr = GetDevInterfaceGroup(groupKey);
            return gr.MultiSelect;
		}

		protected void setWantedCapabilities(string groupKey, DeviceCapabilityId[] capabilities)
		{
            DeviceInterfaceGroup gr = GetDevInterfaceGroup(groupKey);
            gr.SetWantedCapabilities(capabilities);
		}

		protected DeviceCapabilityId[] getWantedCapabilities(string groupKey)
		{
            DeviceInterfaceGroup gr = GetDevInterfaceGroup(groupKey);
            return gr.GetWantedCapabilities();
		}
        #endregion

        #region Device interface handling [experiment context]

		protected void TrigInitDeviceInterface(Experiment.DeviceInterfaceEntry entry)
		{
			Experiment.TrigInitDeviceInterface(entry);
		}

		protected void TrigInitAllDeviceInterfaces()
		{
			Experiment.TrigInitAllDeviceInterfaces();
		}
		#endregion

		#region Device interface group selection handling [experiment context]
		
		public IDeviceInterfaceDataAccessor getAccessor(int id)
		{
			using(BeginView())
			{
                DeviceInterfaceGroup dig = GetDevInterfaceGroup(id);
                DevInterfaceGroupData dge = GetDevInterfaceGroupData(dig);
                // A single accessor is returned only when exactly one is selected. Zero or several
                // give null.
                if (dge.selectedAccessors.Length == 1)
                {
                    return dge.selectedAccessors[0];
                }
                return null;
            }
		}

        public IDeviceInterfaceDataAccessor[] getAccessors(int id)
		{
			using(BeginView())
			{
                for (int i = 0; i < devInterfaceGroups.Count; i++)
                {
                    DeviceInterfaceGroup dig = devInterfaceGroups[i];
                    if (dig.Id == id)
                    {
                        return GetDevInterfaceGroupData(dig).selectedAccessors;
                    }
                }
                return null;
            }
		}
		#region Selected/expected device interfaces [experiment context]

		public bool isDeviceInterfaceSelected(int id)
		{
			using(BeginView())
			{
                for (int i = 0; i < devInterfaceGroups.Count; i++)
                {
                    DeviceInterfaceGroup dig = devInterfaceGroups[i];
                    DevInterfaceGroupData dge = GetDevInterfaceGroupData(dig);
                    if (dig.Id == id)
                    {
                        DeviceInterface[] pendingInterfaces = dge.pendingInterfaces;
                        // A group counts as selected if it has either pending or added interfaces.
                        return pendingInterfaces.Length > 0 || dge.selectedAccessors.Length > 0;
                    }
                }
                return false;
            }
		}

		protected virtual bool isShowingSelector(int id)
		{
			return false;
		}

		public int getNumExpectedInterfaces(int id)
		{
			using(BeginView())
			{
                for (int i = 0; i < devInterfaceGroups.Count; i++)
                {
                    DeviceInterfaceGroup dig = devInterfaceGroups[i];
                    if (dig.Id == id)
                    {
                        DevInterfaceGroupData dge = GetDevInterfaceGroupData(dig);
                        // While a selector is shown, the count comes from the pending choice
                        // rather than the stored expected count.
                        if (isShowingSelector(id))
                        {
                            DeviceInterface[] pendingInterfaces = dge.pendingInterfaces;
                            return pendingInterfaces != null ? pendingInterfaces.Length : 0;
                        }
                        return dge.nExpectedInterfaces;
                    }
                }
                return 0;
            }
		}

		public int GetNumInterfaces(int id)
		{
			using(BeginView())
			{
                for (int i = 0; i < devInterfaceGroups.Count; i++)
                {
                    DeviceInterfaceGroup dig = devInterfaceGroups[i];
                    if (dig.Id == id)
                    {
                        DevInterfaceGroupData data = GetDevInterfaceGroupData(dig);
                        return data.selectedAccessors.Length;
                    }
                }
                return 0;
            }
		}
		#endregion

		protected TimeValue ExtractedSignalTimeOriginValue
		{
			get { return experiment.ExtractedSignalTimeOriginValue; }
		}

		#region Selector handling

		private void removeSelectorInterfaces(DeviceInterfaceGroup dig)
		{
			DevInterfaceGroupData deg = GetDevInterfaceGroupData(dig);
            if (deg.selectedAccessors != null)
            {
                IDeviceInterfaceDataAccessor[] accessors = deg.selectedAccessors;
                // This array only matches the accessor count and is passed unchanged to both
                // remove hooks.
                DeviceInterface[] devInterfaces = new DeviceInterface[accessors.Length];
                // The selection is cleared before the interfaces are removed from the experiment.
                // Removal callbacks that arrive during the loop then find an empty array to remove
                // from.
                deg.selectedAccessors = new IDeviceInterfaceDataAccessor[0];

                using (Experiment.BeginExperimentUpdate())
                {
                    OnDeviceInterfaceSetRemoveStarted(devInterfaces, dig.GroupKey);
                    for (int i = 0; i < accessors.Length; i++)
                    {
                        Experiment.RemoveDeviceInterface(accessors[i]);
                    }
                    OnDeviceInterfaceSetRemoveDone(devInterfaces, dig.GroupKey);
                }
            }
        }

		internal void removeSelectorInterfaces(int id)
		{
			// SyncRoot is locked here rather than opening a change scope, so this internal path
			// does not go through DemandChange.
			lock (SyncRoot)
            {
                for (int i = 0; i < devInterfaceGroups.Count; i++)
                {
                    DeviceInterfaceGroup dig = devInterfaceGroups[i];
                    DevInterfaceGroupData deg = GetDevInterfaceGroupData(dig);
                    // Removal only runs when the group has pending interfaces. Only the first
                    // matching group is handled, and its expected count is then reset to 0.
                    if (dig.Id == id && deg.pendingInterfaces != null && deg.pendingInterfaces.Length > 0)
                    {
                        removeSelectorInterfaces(dig);
                        deg.nExpectedInterfaces = 0;
                        break;
                    }
                }
            }
        }

		public void RemoveSelectorInterfaces(string groupKey)
		{
			lock (SyncRoot)
            {
                for (int i = 0; i < devInterfaceGroups.Count; i++)
                {
                    DeviceInterfaceGroup dig = devInterfaceGroups[i];
                    DevInterfaceGroupData deg = GetDevInterfaceGroupData(dig);
                    if (dig.GroupKey == groupKey && deg.pendingInterfaces != null && deg.pendingInterfaces.Length > 0)
                    {
                        removeSelectorInterfaces(dig);
                        deg.nExpectedInterfaces = 0;
                        break;
                    }
                }
            }
		}

		protected virtual void OnDeviceInterfaceSetAddStarted(DeviceInterface[] devInterfaces, string groupKey)
		{
		}

		protected virtual void OnDeviceInterfaceSetAddFailed(DeviceInterface[] devInterfaces, string groupKey)
		{
		}

		protected virtual void OnDeviceInterfaceSetAddDone(DeviceInterface[] devInterfaces, string groupKey)
		{}

		protected virtual void OnDeviceInterfaceSetRemoveStarted(DeviceInterface[] devInterfaces, string groupKey)
		{
		}

		protected virtual void OnDeviceInterfaceSetRemoveDone(DeviceInterface[] devInterfaces, string groupKey)
		{}

		public void AddPendingDeviceInterfaceGroupInterfaces(string groupKey)
		{
            using (BeginChange())
            {
                for (int i = 0; i < devInterfaceGroups.Count; i++)
                {
                    DeviceInterfaceGroup dig = devInterfaceGroups[i];
                    if (dig.GroupKey == groupKey)
                    {
                        DevInterfaceGroupData deg = GetDevInterfaceGroupData(dig);
                        // Interfaces are only added while the group has no selected accessors. A
                        // second call for a group that is already populated does nothing.
                        if (deg.selectedAccessors.Length == 0)
                        {
                            DeviceInterface[] devInterfaces = deg.pendingInterfaces;
                            if (devInterfaces != null)
                            {
                                Experiment.UpdateLock updateLock = null;
                                try
                                {
                                    // While customizing, no device interfaces are added and no
                                    // update lock is taken. The selection data is still persisted
                                    // and the done hook still runs.
                                    if (!IsCustomizing)
                                    {
                                        updateLock = Experiment.BeginExperimentUpdate();
                                        // The expected count is set before adding, so
                                        // getNumExpectedInterfaces reports the target while
                                        // accessors arrive one by one.
                                        deg.nExpectedInterfaces = devInterfaces.Length;
                                        try
                                        {
                                            OnDeviceInterfaceSetAddStarted(devInterfaces, groupKey);
                                        }
                                        catch
                                        {
                                            OnDeviceInterfaceSetAddFailed(devInterfaces, groupKey);
                                            throw;
                                        }

                                        for (int j = 0; j < devInterfaces.Length; j++)
                                        {
                                            DeviceInterface devInterface = devInterfaces[j];
                                            // Note that if isCustomizer has been specified, the device interface data accessor will not
                                            // be the same as the original device interface and cannot be use to call methods on the device interface.
                                            IDeviceInterfaceDataAccessor accessor = Experiment.AddDeviceInterface(devInterface, AllowRemove(dig.GroupKey)
                                                , false, dig.RequestLock, dig.GroupKey);
                                            // A null accessor means the add was refused. Accessors
                                            // already added for this group are removed before the
                                            // failed hook runs and the exception is thrown, so the
                                            // group ends up empty.
                                            if (accessor == null)
                                            {
                                                // The attempt to add the interface failed. (This should only happen if we have requested the experiment to 
                                                // lock and use exclusive access of devices.) We will remove the pending interfaces that have already
                                                // been added. Note that we do not use NotfiDevInterfaceSetAdd[Done|Start] for this event, because it
                                                // would be confusing for subclasses to get many DevInterfaceSetAdds with different missing
                                                // selections.
                                                removeSelectorInterfaces(dig);
                                                OnDeviceInterfaceSetAddFailed(devInterfaces, groupKey);

                                                // Add failed
                                                throw new InvalidOperationException(string.Format(LabAssistantResources.GetDefaultString("ec_FailedToAddDevInterface"), devInterface.FullName));
                                            }
                                        }
                                    }
                                    deg.PersistSelectionData();
                                    experiment.clearRemovedExperimentInfo();

                                    OnDeviceInterfaceSetAddDone(devInterfaces, groupKey);
                                }
                                catch (DataSetException dse)
                                {
                                    // An interesting DataSet (one we do not know how to handle)
                                    Unexpected.exception(dse);
                                }
                                finally
                                {
                                    // The update lock is released on every path, including the
                                    // rethrows above.
                                    if (updateLock != null)
                                    {
                                        updateLock.Release();
                                    }
                                }
                            }
                        }
                    }
                }
            }
		}

        internal void AddPendingDeviceInterfaceGroupInterfaces(Int32 id)
        {
            lock (SyncRoot)
            {
                for (int i = 0; i < devInterfaceGroups.Count; i++)
                {
                    DeviceInterfaceGroup dig = devInterfaceGroups[i];
                    if (dig.Id == id)
                    {
                        AddPendingDeviceInterfaceGroupInterfaces(dig.GroupKey);
                    }
                }
            }
        }

		public void SetPendingInterfaces(string groupKey, DeviceInterface[] deviceInterfaces, Value selectionData)
		{
			using( BeginChange() )
			{
                DevInterfaceGroupData deg = GetDevInterfaceGroupData(groupKey);
                deg.pendingInterfaces = deviceInterfaces;
                deg.SelectionData = selectionData;
			}
		}

		protected DeviceInterface[] GetPendingDeviceInterfaces(string groupKey)
		{
            DevInterfaceGroupData devInterfaceGroupData = GetDevInterfaceGroupData(groupKey);

            if (devInterfaceGroupData == null || devInterfaceGroupData.pendingInterfaces == null)
			{
				return new DeviceInterface[0];
			}
            // A copy is returned, so callers cannot change the pending array. A missing group or
            // null array gives an empty array.
            return (DeviceInterface[])devInterfaceGroupData.pendingInterfaces.Clone();
		}

        public Value GetSelectionData(string groupKey)
        {
            using (BeginView())
            {
                DevInterfaceGroupData devInterfaceGroupData = GetDevInterfaceGroupData(groupKey);
                return devInterfaceGroupData.SelectionData;
            }
        }
		#endregion
		#endregion

		#region Startup processing [experiment context]

		DeviceInterface[] startupInterfaces;

		protected GaltaVan.LabAssistant.Devices.DeviceInterface[] getStartupInterfaces()
		{
			return startupInterfaces;
		}

		#endregion

		#region Resume processing [experiment context]

		/// <summary>
		/// Custom resume options. Only the Restart option is currently supported as the standard resume option.
		/// </summary>
		/// <returns>Original or transfered resume options. This should typically be an array containing either one or both
		/// of the standard resume options. The options are shown in the ExperimentResumePane in the Lab Assistant Client.</returns>
		public virtual ExperimentResumeOption[] GetResumeOptions()
		{
			DemandView();
			return null;
		}

		protected virtual void DoResume(ExperimentResumeOption resumeOption)
		{
		}

        internal virtual void ResumeWizard()
        {
        }

		public void Resume(ExperimentResumeOption resumeOption, string restartFileName)
		{
			using (BeginChange(false))
			{
				experiment.CurrentAutosaveName = restartFileName;
				DoResume(resumeOption);
                ResumeWizard();
				// Assigning Normal clears every flag, including Transferred and Customizing,
				// before the experiment is published.
				controllerState = ControllerState.Normal;
				experiment.Publish();
			}
		}

		protected Value SuppliedResumeData
		{
			get {
				return experiment.SuppliedControllerResumeData;
			}

		}

		protected internal virtual Value CreateResumeData()
		{
			return null;
		}

		public virtual bool IsResumeOptionAvailable(ExperimentResumeOption resumeOption)
		{
			DemandView();
			return false;
		}

		#endregion


		public DataSet CreateCustomizerData(string description)
		{
			DataSet result = experiment.CreateExperimentData(false);
			result.setString("controllerData.description", description);
			return result;
		}

        public string getExperimentName()
        {
            DemandView();
            return experiment.Name;
        }

		public virtual string getExperimentTitle()
		{
			DemandView();
			// The name is wrapped in an RTF bold group.
			return "{\\b " + getExperimentName() + "}";
		}

		public virtual bool canCreateOnlineReport()
		{
			DemandView();
			return false;
		}

		#region Events overridable by subclasses [experiment context]

		protected virtual void OnExperimentInitialised()
		{
		}

		internal void InvokeOnExperimentInitialised()
		{
			OnExperimentInitialised();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <remarks>
		/// It is assumed that someone scans the operator for onNewDevices being provided. Something to
		/// support this in the operator UI exists (not tested properly), and something to scan in the
		/// operator should probably exist, although not completed.
		/// </remarks>
		protected virtual void OnExperimentAboutToStart()
		{
		}

		internal void InvokeOnExperimentAboutToStart()
		{
			OnExperimentAboutToStart();
		}

		protected internal virtual void OnExperimentStarted()
		{
            if (experiment.RunSequenceSet != null)
            {
                m_sequenceExecutorSet = new StandardSequenceExecutorSet(experiment.RunSequenceSet);
                m_sequenceExecutorSet.AddSponsor();
                m_sequenceExecutorSet.Start();

                // The timer is one-shot: its period is -1 and the callback reschedules it each
                // time. A poll that runs long therefore delays the next one instead of overlapping
                // it. For example, a poll taking 3 s means the next poll starts about 1 s after
                // that one finishes, not 2 s into it.
                m_runSequenceTimer = new TimerEx(new TimerCallback(RunSequenceTimerCallback), null, RunSequenceTimerInterval, TimeSpan.FromMilliseconds(-1));
            }
		}

        protected void PumpRunSequence()
        {
            using (BeginChangeInternal())
            {
                lock (SyncRoot)
                {
                    // Polling happens only while running. After the executor set is cleared by
                    // OnExperimentEnded, calls here do nothing.
                    if (ExperimentState == ExperimentState.Running && m_sequenceExecutorSet != null)
                    {
                        m_sequenceExecutorSet.Poll();
                    }
                }
            }
        }

        private void RunSequenceTimerCallback(object state)
        {
            using (BeginChangeInternal())
            {
                lock (SyncRoot)
                {
                    // OnExperimentEnded sets the field to null before it disposes the timer. A
                    // callback that is already queued sees null here and returns without
                    // rescheduling, which stops the chain.
                    if (m_runSequenceTimer != null) //Timer has been Dispose, exit by not starting the timer again.
                    {
                        if (ExperimentState == ExperimentState.Running && m_sequenceExecutorSet != null)
                        {
                            m_sequenceExecutorSet.Poll();
                        }
                        //Change StartTime instead of multiple Timer instances (otherwise faster than task switch
                        //that system was overloaded).
                        m_runSequenceTimer.Change(RunSequenceTimerInterval, TimeSpan.FromMilliseconds(-1));
                    }
                }
            }
        }

        protected virtual void EndExperiment(bool forceEnd)
		{
            if (!forceEnd)
            {
                // A normal end polls the run sequences once more so pending steps can run before
                // the experiment ends. A forced end skips this.
                PumpRunSequence();
            }

            Experiment.EndExperiment(forceEnd);
        }

        protected internal virtual void OnExperimentEnded(bool forcedEnd)
        {
            // The timer is taken into a local and the field cleared before Dispose. A callback
            // running at the same time then sees null and does not call Change on a disposed
            // timer.
            TimerEx runSequenceTimer = m_runSequenceTimer;
            m_runSequenceTimer = null;
            if (runSequenceTimer != null)
            {
                runSequenceTimer.Dispose();
            }
            if (m_sequenceExecutorSet != null)
            {
                m_sequenceExecutorSet.Stop();
                m_sequenceExecutorSet.RemoveSponsor();
                m_sequenceExecutorSet = null;
            }
        }

        protected internal virtual void OnExperimentDiscarded()
        {
            // Clearing the field makes any pending callback exit without rescheduling.
            m_runSequenceTimer = null;
        }

		protected virtual void OnReductionStarted()
        {
		}

        internal void InvokeOnReductionStarted()
		{
			OnReductionStarted();
		}

		protected virtual void OnReductionComplete()
        {
		}

		internal void InvokeOnReductionComplete()
		{
			OnReductionComplete();
		}
        #endregion

		#region Customizable Methods

		#region AddRemove

		protected internal virtual void OnExperimentAdded()
		{
		}

		protected internal virtual void OnExperimentRemoved()
		{
		}

		protected virtual bool AllowRemove(string groupKey)
		{
			return false;
		}

		#endregion

		#region Device init

		private static bool Contains(string[] array, String val)
		{
			if (array == null) return false;


			for (int i = 0; i < array.Length; i++)
			{
				if (string.Equals(array[i], val)) return true;
			}

			return false;
		}

		protected internal virtual void InitDeviceInterface(Experiment.DeviceInterfaceEntry entry)
		{
			string gr = entry.GroupKey;
			if (gr == null) return;

			// Get the interface data accessor.
			IDeviceInterfaceDataAccessor devIntf = entry.Accessor;

			DeviceInterfaceGroup groupInfo = GetDevInterfaceGroup(gr);

			// Explicit histories from the group take priority. Without them, the device's
			// interesting histories are used. With no matching group, nothing is extracted.
			string[] wis = groupInfo != null ? groupInfo.GetHistories() : null;

			// If no wis attribute, use all.
			if (wis == null && groupInfo != null) {
				wis = entry.DeviceInterface.getInterestingHistories();
			}

			if (wis != null)
			{
				// wis is non-null here only when groupInfo was found, since both assignments above
				// require it.
				string[] excluded = groupInfo.ExcludedHistories;
				for (int i = 0; i < wis.Length; i++)
				{
					string key = wis[i];
					// Histories listed as excluded for the group are never extracted.
					if (excluded == null || !Contains(excluded, key))
					{
						string heritage = entry.DeviceInterface.GetHistoryHeritage(key);
						devIntf.AddExtractedHistory(key, null, new ColumnExtractionSpecifier(key), heritage, AbsTime.Undefined, false, false, true);
					}
				}
			}
		}

		/// <summary>
		/// This function is invoked on the experiment controller when a new device
		/// interface is added to the experiment.
		/// </summary>
		/// <remarks>
		/// If overloading this method, the base-class method must be invoked at the
		/// start of the overloaded method, so that the device interface gets registered with
		/// the experiment.
		/// </remarks>
		/// <param name="entry"></param>
		protected internal virtual void OnDeviceInterfaceAdded(Experiment.DeviceInterfaceEntry entry)
		{
			string gr = entry.GroupKey;
			if (gr != null)
			{
				// Get the interface data accessor.
				IDeviceInterfaceDataAccessor devIntf = entry.Accessor;

                DeviceInterfaceGroup groupInfo = GetDevInterfaceGroup(gr);
                if (groupInfo != null)
				{
					DevInterfaceGroupData deg = GetDevInterfaceGroupData(gr);
                    // Each added interface is appended to its group's selection. Entries without a
                    // group key, or whose group is unknown, are not tracked.
                    deg.selectedAccessors = ArrayUtilities.Add(deg.selectedAccessors, devIntf);
				}
			}
		}

		protected internal virtual void DeInitDeviceInterface(Experiment.DeviceInterfaceEntry entry)
		{
		}


		protected internal virtual void OnDeviceInterfaceRemoved(Experiment.DeviceInterfaceEntry entry)
		{
			string gr = entry.GroupKey;
			if (gr != null)
			{
				// Get the interface data accessor.
                IDeviceInterfaceDataAccessor devIntf = entry.Accessor;

                DeviceInterfaceGroup groupInfo = GetDevInterfaceGroup(gr);
                if (groupInfo != null)
                {
                    DevInterfaceGroupData deg = GetDevInterfaceGroupData(gr);
                    // The accessor is removed from the group's selection array.
                    deg.selectedAccessors = ArrayUtilities.Remove(deg.selectedAccessors, devIntf, true);
                }
			}
		}

		protected internal virtual void OnDeviceInterfacesRecreated()
		{
			Experiment.DeviceInterfaceEntry[] entries = experiment.GetDeviceInterfaceEntries();

			foreach(Experiment.DeviceInterfaceEntry entry in entries) {
				String gr = entry.GroupKey;
				if(gr != null) {
					DeviceInterfaceGroup groupInfo =
						GetDevInterfaceGroup(gr);
					if(groupInfo != null) {
                        DevInterfaceGroupData deg = GetDevInterfaceGroupData(gr);
						deg.selectedAccessors = ArrayUtilities.Add(deg.selectedAccessors, entry.Accessor);
						// After recreation the expected count equals the number of interfaces
						// actually found, so the group reads as complete.
						deg.nExpectedInterfaces = deg.selectedAccessors.Length;
					}
				}
			}
		}

		#endregion

		#region Customizable Experiment Report

		protected internal virtual void OnResultsChanged()
		{
		}

		#endregion

		#region Online Reports

		protected internal virtual void OnDeviceInterfacesChanged()
		{
		}

		protected internal virtual void OnResultsDocumentCreated()
		{
		}

		#endregion
		#endregion



		#region additions after movement to an other computer [experiment context]

		internal void AddAdditionalDevices(AdditionalDevicesData add)
        {
            using (BeginChange())
            {
                // The recreation values are unwrapped into the plain array that
                // RecreateDeviceInterfaces takes.
                Value[] devInterfaceRecreationDatas = new Value[add.DeviceInterfaceRecreationDatas.Length];
                for (int i = 0; i < devInterfaceRecreationDatas.Length; i++)
                {
                    devInterfaceRecreationDatas[i] = add.DeviceInterfaceRecreationDatas[i].Value;
                }

                DeviceInterface[] devInterfaces = DeviceInterfaceManager.RecreateDeviceInterfaces(devInterfaceRecreationDatas,
                    ExperimentManager.RecreationTimeOut, null);

                IDeviceInterfaceDataAccessor[] accessors = 
                    new IDeviceInterfaceDataAccessor[devInterfaces.Length];

                using (experiment.BeginExperimentUpdate())
                {
                    try
                    {
                        // Samples are added only when the controller allows it and sample info was
                        // supplied.
                        if (this.allowAddSamples && add.SampleInfoCollection != null)
                        {
                            for (int i = 0; i < devInterfaces.Length; i++)
                            {
                                string sampleName = devInterfaces[i].ShortName;
                                if (sampleName == null || sampleName.Length == 0)
                                {
                                    // Should not happen normally
                                    sampleName = devInterfaces[i].Name;
                                }
                                this.ExperimentInfo.AddSample("sample", devInterfaces[i], true,
                                    LabAssistantResources.GetDefaultString("cw_sampleWithName"), add.SampleInfoCollection, false);
                            }
                        }

                        for (int i = 0; i < devInterfaces.Length; i++)
                        {
                            // These devices have no group key, so the group callbacks above do not
                            // track them.
                            accessors[i] = this.Experiment.AddDeviceInterface(devInterfaces[i], true, true,
                                    add.WantedLock, null);
                            if (accessors[i] == null)
                            {
                                throw new AddDevicesException("Failed to add device, maybe it has been locked by another experiment");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Undo
                        if (accessors != null)
                        {
                            for (int i = 0; i < accessors.Length; i++)
                            {
                                if (accessors[i] != null)
                                {
                                    experiment.RemoveDeviceInterface(accessors[i]);
                                }
                            }
                        }

                        throw e;
                    }
                }
            }
        }
        #region Device interface content adder [experiment context]
        public DeviceInterfaceAdder GetDeviceInterfaceAdder()
        {
            DemandChange();
            return new DeviceInterfaceAdder(this, experiment.SessionId);
        }
        #endregion

        #endregion

        public bool canEndExperiment()
        {
            DemandChange();
            // Ending is refused only while reducing.
            return ExperimentState != ExperimentState.Reducing;
        }

        /// <summary>
        /// Updates controller data related to interaction with user.
        /// Should be called prior to saving of the experiment.
        /// Normally there is no need to call this method explicitly 
        /// because it is called invokedy by the experiment.
        /// </summary>
        protected internal virtual void UpdateControllerSettings()
        {
            // nothing to do here
        }

    } // class ExperimentController
} // namespace
