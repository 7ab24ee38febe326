/*
 * Lets a user pick channels of one multi-calorimeter device, and caches the per-channel data that
 * this needs from the device. The selector builds one info record per channel from the cache's
 * enables, lock states and permissions. It shows a form whose selector reports changes back into
 * selectedIndices, and it passes each change on to registered listeners. The cache fetches each
 * device array or value on first request and keeps it until a device event or an access-control
 * change clears it, so the next read fetches it again.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using GaltaVan.Collections;
using GaltaVan.Plots;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Plots.Drawing;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Ui;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

using GaltaVan.Viewers;
using Viewer = GaltaVan.Viewers.Viewer;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	public class MulticalorimeterDeviceSelector : IDeviceInterfaceSelector, IDisposable
	{
		#region Public methods

		public MulticalorimeterDeviceSelector(ServerConnection connection,
		                                      MultiCalorimeterDevice device, bool multiSelect,
		                                      DeviceInterfaceLockType wantedLock, int[] excludeChannels)
		{
			this.connection = connection;
			this.device = device;
			// The cast throws if the manager's cache for this device is of another type.
			this.deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			this.multiSelect = multiSelect;
			this.wantedLock = wantedLock;
			this.excludeChannels = excludeChannels;
		}

		public SelectableMulticalInterfaceInfo[] GetSelectableInterfacesInfo()
		{
			// The three arrays may be shorter than the group size; the loop below bounds-checks
			// each one instead of assuming equal lengths.
			ReaderWriterLockState[] states = deviceCache.GetChannelLockStates();
			bool[] enableds = deviceCache.GetCalorimeterEnables();
			bool[] canChange;
			// A write lock needs edit permission per channel, while any other lock needs only view
			// permission.
			if (wantedLock == DeviceInterfaceLockType.WRITE_LOCK)
			{
				canChange = deviceCache.GetCanChangeChannelSettings();
			}
			else
			{
				canChange = deviceCache.GetCanViewChannels();
			}

			// No group size for the config type means no selectable channels, so an empty array is
			// returned rather than null.
			int? groupSize = MiniCalDeviceConfig.GetGroupSize(deviceCache.ConfigType);
			if (groupSize == null)
			{
				return new SelectableMulticalInterfaceInfo[0];
			}

			SelectableMulticalInterfaceInfo[] infos = new SelectableMulticalInterfaceInfo[(int)groupSize];
			for (int calIndex = 0; calIndex < (int)groupSize; ++calIndex)
			{
				SelectableMulticalInterfaceInfo info = new SelectableMulticalInterfaceInfo();
				// A channel beyond either array counts as disabled. Example: group size 8 with 6
				// enables gives channels 6 and 7 Disabled = true.
				info.Disabled = calIndex >= enableds.Length ||
					calIndex >= canChange.Length ||
					!enableds[calIndex] ||
					!canChange[calIndex];
				info.Index = calIndex;
				// Locked is true for any state other than UNLOCKED, while WriteLocked is true only
				// for WRITE_LOCK. A channel with no state entry is neither.
				info.Locked = calIndex < states.Length &&
					states[calIndex] != ReaderWriterLockState.UNLOCKED;
				info.WriteLocked = calIndex < states.Length &&
					states[calIndex] == ReaderWriterLockState.WRITE_LOCK;
				// Names carry a one-based suffix while Index stays zero-based, so index 0 becomes
				// "name:1".
				info.ShortName = device.ShortName + ":" + (calIndex + 1);
				info.FullName = device.FullName + ":" + (calIndex + 1);
				infos[calIndex] = info;
			}

			return infos;
		}

		public DeviceInterface CreateDeviceInterface(int index)
		{
			// Returns null unless the channel is enabled and has no lock of either kind. The
			// enable check returns false for out-of-range indices.
			if (deviceCache.GetCalorimeterEnabled(index))
			{
				if (deviceCache.GetChannelLockState(index) == ReaderWriterLockState.UNLOCKED)
				{
					return new MultiCalorimeterInterface(connection, device, index);
				}
			}
			return null;
		}

		// Implementation of IDeviceInterfaceSelector

		public DeviceInterface[] getSelectedInterfaces()
		{
			// Null means no selection has been made or restored yet. Each call builds new
			// interface objects for the stored indices.
			if (selectedIndices != null)
			{
				DeviceInterface[] interfaces = new DeviceInterface[selectedIndices.Length];
				for (int i = 0; i < selectedIndices.Length; i++)
				{
					interfaces[i] = new MultiCalorimeterInterface(connection, device, selectedIndices[i]);
				}
				return interfaces;
			}
			else
				return null;
		}

		public Value getSelectionData()
		{
			if (selectedIndices != null)
			{
				return new IntegerVectorValue(selectedIndices);
			}
			else
				return null;
		}

		public void setSelectionData(Value selectionData, string[] allowedDeviceInterfaces)
		{
			// Data of any other type is ignored and leaves the current selection unchanged.
			if (selectionData is IntegerVectorValue)
			{
				IntVector ints = new IntVector();
				IntegerVectorValue values = (IntegerVectorValue)selectionData;
				for (int i = 0; i < values.Count; i++)
				{
					int index = values[i];

					// With an allowed list, an index is kept only if its interface identifier
					// matches an entry exactly. With a null list, every index is kept.
					if (allowedDeviceInterfaces != null)
					{
						DeviceInterface interfac = new MultiCalorimeterInterface(connection, device, index);
						bool containsInterface = false;
						string ifIdentifier = interfac.getIdentifier();
						for (int j = 0; j < allowedDeviceInterfaces.Length; j++)
						{
							if (allowedDeviceInterfaces[j].Equals(ifIdentifier))
							{
								containsInterface = true;
								break;
							}
						}
						if (containsInterface)
							ints.Add(index);
					}
					else
					{
						ints.Add(index);
					}
				}
				// Once the form exists, the indices go to the on-screen selector and
				// selectedIndices is not assigned here; it changes only through the selector's
				// SelectionChanged handler. Before that, they are stored so show can apply them.
				if (form != null)
				{
					form.calorimeterSelector.setSelectedIndices(ints.ToArray());
				}
				else
				{
					this.selectedIndices = ints.ToArray();
				}
			}
		}

		public Device[] getSelectorDevices()
		{
			return null;
		}

		public void addListener(IDeviceInterfaceSelectorListener listener)
		{
			listeners.Add(listener);
		}

		public void removeListener(IDeviceInterfaceSelectorListener listener)
		{
			listeners.Remove(listener);
		}

		private void calorimeterSelector_selectionChanged(object source, EventArgs e)
		{
			// The source must be an ImageElementSelector, or the cast throws.
			ImageElementSelector selector = (ImageElementSelector)source;
			selectedIndices = selector.getSelectedElements();
			// Listeners are notified in the order they were added, each with this selector as the
			// argument.
			for (int i = 0; i < listeners.Count; i++)
			{
				IDeviceInterfaceSelectorListener listener =
					(IDeviceInterfaceSelectorListener)listeners[i];
				listener.selectionChanged(this);
			}
		}

		public void show(ContainedViewContext viewContext)
		{
			try
			{
				// The form and viewer are built only on the first call. Later calls show the same
				// viewer again, so the constructor arguments apply only to that first form.
				if (this.viewer == null)
				{
					form = new MultiCalorimeterSelectorForm(device, multiSelect, wantedLock, excludeChannels);
					selector = form.calorimeterSelector;
					selector.SelectionMode =
						multiSelect ? ElementSelectionMode.MULTI : ElementSelectionMode.SINGLE;
					selector.SelectionChanged += new EventHandler(calorimeterSelector_selectionChanged);
					// Restores a selection that arrived through setSelectionData before the form
					// existed.
					if (selectedIndices != null)
					{
						selector.setSelectedIndices(selectedIndices);
					}
					this.viewer = new GaltaVan.Viewers.Wfc.ControlViewerWFC(form);
				}
				viewContext.showViewer(viewer);
			}
			catch (IllegalViewContextException e)
			{
				// A view context that rejects the viewer is reported and not rethrown.
				GaltaVan.Util.Unexpected.exception(e);
			}
		}

		public void hide()
		{
		}

		public void Dispose()
		{
			// Clearing the viewer means a later show builds a new form.
			this.viewer = null;
			if (this.form != null)
				this.form.Dispose();
		}

		public bool IsUsingSelector(IDeviceInterfaceSelector other)
		{
			return false;
		}

		public bool IsUsingFactory(IDeviceInterfaceFactory factory, Device device)
		{
			return false;
		}

		public bool Equals(IDeviceInterfaceSelector other)
		{
			MulticalorimeterDeviceSelector o = other as MulticalorimeterDeviceSelector;
			// Two selectors are equal when they use the same device object, the same mode and
			// lock, and equal exclusion lists. The current selection is not compared.
			if (o != null &&
				device == o.device &&
				multiSelect == o.multiSelect &&
				wantedLock == o.wantedLock)
			{
				bool thisExcludes = excludeChannels != null;
				bool otherExcludes = o.excludeChannels != null;
				// A null exclusion list never equals a non-null one, even an empty one.
				if (thisExcludes != otherExcludes)
				{
					return false;
				}
				if (thisExcludes)
				{
					if (excludeChannels.Length != o.excludeChannels.Length)
					{
						return false;
					}
					// Lists are compared element by element in order, so the same channels in
					// another order are not equal.
					for (int channel = 0; channel < excludeChannels.Length; ++channel)
					{
						if (excludeChannels[channel] != o.excludeChannels[channel])
						{
							return false;
						}
					}
				}
				return true;
			}
			return false;
		}
		#endregion

		private ServerConnection connection;
		private MultiCalorimeterDevice device;
		private MultiCalorimeterDeviceCache deviceCache;
		private MultiCalorimeterSelectorForm form;
		private Viewer viewer;
		private ArrayList listeners = new ArrayList();
		private bool multiSelect;
		private DeviceInterfaceLockType wantedLock;
		/// <summary>
		/// Zero-based channel indices, or null until a selection exists.
		/// </summary>
		private int[] selectedIndices;
		private int[] excludeChannels;
		/// <summary>
		/// Assigned in show from the form's selector.
		/// </summary>
		private MultiCalSelector selector;
	}

	/// <summary>
	/// Display and state data for one selectable channel; Index is zero-based.
	/// </summary>
	public class SelectableMulticalInterfaceInfo
	{
		public int Index;
		public string ShortName;
		public string FullName;
		public bool Locked;
		public bool WriteLocked;
		public bool Disabled;
	}

	public class MultiCalorimeterDeviceCache : DeviceCache
	{
		/// <summary>
		/// Wraps a string so that a null result from the device can still be stored. A Hashtable
		/// lookup or array slot holding null then means "not yet fetched" and not "device returned
		/// null".
		/// </summary>
		private class CString
		{
			private string str;

			public CString(string str)
			{
				this.str = str;
			}

			public string String
			{
				get
				{
					return str;
				}
			}
		}

		private MultiCalorimeterDevice device;
		private Hashtable indexCalorimeters = new Hashtable();
		private int numCalorimeters;
		private bool knowNumCalorimeters;
		private MiniCalGrouping m_configType;
		private Hashtable cachedHasValues = new Hashtable();
		private ValueCache cachedValues = new ValueCache();
		private ValueCache cachedHistories = new ValueCache();
		private Hashtable cachedHistoryLocNames = new Hashtable();
		private int[] indexRPCs;
		private int[] indexBoards;
		private MultiMeasurementType[] measurementTypes;
		private bool[] knowMeasurementTypes;
		private bool[] calorimeterEnables;
		private int[] enabledCalorimeters;
		private ReaderWriterLockState[] lockStates;
		private bool[] canChangeChannelSettings;
		private bool[] canViewChannels;
		private bool[] m_hasAmpoulePressureSensors;
		private CString[] cachedPublicADHardwareDataPaths;
		private AcoId[] channelAcoIds;

		public MultiCalorimeterDeviceCache(Device device) : base(device)
		{
			this.device = (MultiCalorimeterDevice)device;
			channelAcoIds = ((MultiCalorimeterDevice)device).GetChannelAcoIds();
			m_configType = ((MultiCalorimeterDevice)device).ConfigType;
		}

		protected override void Start()
		{
			base.Start();
			// Subscribes to the device events that clear or replace cached data. Stop removes the
			// same four handlers.
			device.CalorimeterEnablesChanged.AddMainThread(new CalorimeterEnablesEventHandler(Device_CalorimeterEnablesChanged));
			device.ChannelLockStateChanged.AddMainThread(new EventHandler(Device_ChannelLockStateChanged));
			device.CalorimeterAssigned.AddMainThread(new CalorimeterAssignmentEventHandler(Device_CalorimeterAssigned));
			device.HasAmpoulePressureSensorsChanged.AddMainThread(new EventHandler(Device_HasPressureSensorChanged));
		}

		protected override void Stop()
		{
			base.Stop();
			device.CalorimeterEnablesChanged.Remove(new CalorimeterEnablesEventHandler(Device_CalorimeterEnablesChanged));
			device.ChannelLockStateChanged.Remove(new EventHandler(Device_ChannelLockStateChanged));
			device.CalorimeterAssigned.Remove(new CalorimeterAssignmentEventHandler(Device_CalorimeterAssigned));
			device.HasAmpoulePressureSensorsChanged.Remove(new EventHandler(Device_HasPressureSensorChanged));
		}

		public MultiCalorimeterDevice Device
		{
			get
			{
				return device;
			}
		}

		public MiniCalGrouping ConfigType
		{
			get
			{
				return m_configType;
			}
		}

		protected override bool IsDeviceAcoId(AcoId acoId)
		{
			if (base.IsDeviceAcoId(acoId))
			{
				return true;
			}
			// Channel-level ids also count as belonging to this device. Empty ids are skipped so
			// they never match.
			for (int channel = 0; channel < channelAcoIds.Length; ++channel)
			{
				if (channelAcoIds[channel] != AcoId.Empty &&
					acoId == channelAcoIds[channel])
				{
					return true;
				}
			}
			return false;
		}

		protected override void OnAccessControlChanged(EventArgs e)
		{
			// Permissions are cleared so the next query fetches them again under the new access
			// control.
			this.canViewChannels = null;
			this.canChangeChannelSettings = null;
			base.OnAccessControlChanged(e);
		}

		public ReaderWriterLockState GetChannelLockState(int indexChannel)
		{
			lock (this)
			{
				if (lockStates == null)
				{
					// Fills lockStates through the array method; the lock is re-entrant, so this
					// nested call is allowed.
					GetChannelLockStates();
				}
				return lockStates[indexChannel];
			}
		}

		public ReaderWriterLockState[] GetChannelLockStates()
		{
			lock (this)
			{
				if (lockStates == null)
				{
					lockStates = device.GetChannelLockStates();
				}
				return lockStates;
			}
		}

		public bool[] GetCanChangeChannelSettings()
		{
			if (canChangeChannelSettings == null)
			{
				canChangeChannelSettings = device.GetCanChangeChannelSettings();
			}
			return canChangeChannelSettings;
		}

		public bool CanChangeChannelSetting(int index)
		{
			if (canChangeChannelSettings == null)
			{
				canChangeChannelSettings = device.GetCanChangeChannelSettings();
			}
			return canChangeChannelSettings[index];
		}

		public bool[] GetCanViewChannels()
		{
			if (canViewChannels == null)
			{
				canViewChannels = device.GetCanViewChannels();
			}
			return canViewChannels;
		}

		public bool CanViewChannel(int index)
		{
			if (canViewChannels == null)
			{
				canViewChannels = device.GetCanViewChannels();
			}
			return canViewChannels[index];
		}

		public  event EventHandler ChannelLockStateChanged;

		public event CalorimeterAssignmentEventHandler CalorimeterAssigned;

		public  int GetNumCalorimeters()
		{
			lock (this)
			{
				if (!knowNumCalorimeters)
				{
					numCalorimeters = device.GetNumCalorimeters();
					knowNumCalorimeters = true;
				}
				return numCalorimeters;
			}
		}


		public int GetIndexRPC(int indexCalorimeter)
		{
			lock (this)
			{
				if (indexRPCs == null)
				{
					indexRPCs = device.GetIndexRPCs();
				}
				// An index outside the cached array yields -1 instead of throwing.
				if (indexCalorimeter < 0 || indexCalorimeter >= indexRPCs.Length)
				{
					return -1;
				}
				return indexRPCs[indexCalorimeter];
			}
		}


		public int GetBoard(int indexCalorimeter)
		{
			lock (this)
			{
				if (indexBoards == null)
				{
					indexBoards = device.GetBoards();
				}
				// Unlike GetIndexRPC, an out-of-range index yields board 0.
				if (indexCalorimeter < 0 || indexCalorimeter >= indexBoards.Length)
				{
					return 0;
				}
				return indexBoards[indexCalorimeter];
			}
		}


		public int GetIndexCalorimeter(int indexRPC, int indexAD)
		{
			lock (this)
			{
				// Packs both indices into one long, with the RPC index in the upper 32 bits.
				// Example: RPC 2, AD 5 gives 2·2^32 + 5 = 8589934597.
				long key = ((long)indexRPC << 32) + indexAD;
				CInteger indexCalorimeter = (CInteger)indexCalorimeters[key];
				if (indexCalorimeter == null)
				{
					// The device answer is stored for the pair until a calorimeter assignment
					// clears the table.
					indexCalorimeter = new CInteger(device.GetIndexCalorimeter(indexRPC, indexAD));
					indexCalorimeters.Add(key, indexCalorimeter);
				}
				return indexCalorimeter.intValue();
			}
		}

		public MultiMeasurementType GetMeasurementType(int indexCalorimeter)
		{
			lock (this)
			{
				if (measurementTypes == null)
				{
					// Both arrays are sized from the calorimeter count. Each type is then fetched
					// once per index, and the flag array marks which slots hold a fetched value.
					measurementTypes = new MultiMeasurementType[GetNumCalorimeters()];
					knowMeasurementTypes = new bool[GetNumCalorimeters()];
				}
				if (!knowMeasurementTypes[indexCalorimeter])
				{
					measurementTypes[indexCalorimeter] = device.GetMeasurementType(indexCalorimeter);
					knowMeasurementTypes[indexCalorimeter] = true;
				}
				return measurementTypes[indexCalorimeter];
			}
		}

		public event CalorimeterEnablesEventHandler CalorimeterEnablesChanged;

		public bool GetCalorimeterEnabled(int index)
		{
			lock (this)
			{
				if (calorimeterEnables == null)
				{
					GetCalorimeterEnables();
				}
				// Out-of-range indices count as not enabled, which CreateDeviceInterface relies
				// on.
				if (index < 0 || index >= calorimeterEnables.Length)
				{
					return false;
				}
				return calorimeterEnables[index];
			}
		}

		public bool[] GetCalorimeterEnables()
		{
			lock (this)
			{
				if (calorimeterEnables == null)
				{
					calorimeterEnables = device.GetCalorimeterEnables();
				}
				return calorimeterEnables;
			}
		}

		public int[] GetEnabledCalorimeters()
		{
			lock (this)
			{
				if (enabledCalorimeters == null)
				{
					enabledCalorimeters = device.GetEnabledCalorimeters();
				}
				return enabledCalorimeters;
			}
		}

		public bool HasAmpoulePressureSensor(int indexCalorimeter)
		{
			lock (this)
			{
				if (m_hasAmpoulePressureSensors == null)
				{
					m_hasAmpoulePressureSensors = device.GetHasAmpoulePressureSensors();
				}
				// No bounds check here, so an index beyond the device array throws.
				return m_hasAmpoulePressureSensors[indexCalorimeter];
			}
		}

		private void Device_HasPressureSensorChanged(object sender, EventArgs e)
		{
			lock (this)
			{
				m_hasAmpoulePressureSensors = null;
			}
		}

		public string GetPathPublicADHardwareData(int indexCalorimeter)
		{
			lock (this)
			{
				if (cachedPublicADHardwareDataPaths == null)
				{
					cachedPublicADHardwareDataPaths = new CString[GetNumCalorimeters()];
				}
				// Checked against the calorimeter count because the array is sized from it.
				if (indexCalorimeter < 0 || indexCalorimeter >= cachedPublicADHardwareDataPaths.Length)
				{
					throw new ArgumentException(string.Format("Illegal channel - {0}", indexCalorimeter));
				}
				if (cachedPublicADHardwareDataPaths[indexCalorimeter] == null)
				{
					cachedPublicADHardwareDataPaths[indexCalorimeter] =
						new CString(device.GetPathPublicADHardwareData(indexCalorimeter));
				}
				return cachedPublicADHardwareDataPaths[indexCalorimeter].String;
			}
		}



		public bool HasValue(string path)
		{
			lock (this)
			{
				// A path whose value is already cached is known to exist without asking the
				// device.
				if (cachedValues.HasCachedValue(path))
				{

					return true;
				}
				CBoolean hasValue = (CBoolean)cachedHasValues[path];
				if (hasValue != null)
				{
					return hasValue.booleanValue();
				}
				bool hasValue2 = device.HasValue(path);
				// The device answer is stored, so later calls for the same path return it without
				// a device call.
				cachedHasValues.Add(path, hasValue2 ? CBoolean.TRUE : CBoolean.FALSE);
				return hasValue2;
			}
		}



		public Value GetValue(string path)
		{
			// These two methods take no lock; each ValueCacheEntry decides through ShouldDownload
			// whether the device is queried.
			ValueCacheEntry entry = cachedValues[path];
			if (entry.ShouldDownload)
			{
				entry.Value = device.GetValue(path);
			}
			return entry.Value;
		}



		public TableValue GetHistory(string historyName)
		{
			ValueCacheEntry entry = cachedHistories[historyName];
			if (entry.ShouldDownload)
			{
				entry.Value = device.GetHistory(historyName);
			}
			return (TableValue)entry.Value;
		}


		public string GetHistoryLocalizedName(string historyName)
		{
			lock (this)
			{
				CString locName = (CString)cachedHistoryLocNames[historyName];
				if (locName == null)
				{
					string locName2 = device.GetHistoryLocalizedName(historyName);
					locName = new CString(locName2);
					cachedHistoryLocNames.Add(historyName, locName);
				}
				return locName.String;
			}
		}

		/// <summary>
		/// These wrappers discard the result; they exist so the getters fit the pre-cache job
		/// callback and fill the cache as a side effect.
		/// </summary>
		private void PreGetHistory(string path)
		{
			GetHistory(path);
		}

		private void PreGetValue(string path)
		{
			GetValue(path);
		}

		protected override void PreCache()
		{
			int numCals = GetNumCalorimeters();


			// The value downloads are queued only outside the login domain. Signal histories are
			// queued in both cases.
			if (!LabAssistantCore.IsLoginDomain)
			{
				QueuePreCacheJob(new StringProcessorCallback(PreGetValue), "persistentData.publicData.calorimeterHardwareDatas");
				QueuePreCacheJob(new StringProcessorCallback(PreGetValue), "persistentData.publicData.settings");
				QueuePreCacheJob(new StringProcessorCallback(PreGetValue), "persistentData.publicData.calibrationData");
				QueuePreCacheJob(new StringProcessorCallback(PreGetValue), "volatileData.publicData.stateData");

				QueuePreCacheJob(new StringProcessorCallback(PreGetValue), "volatileData.publicData.channels");
			}
			// One job per channel. Example: 3 calorimeters queue "channels[0].signal" to
			// "channels[2].signal".
			for (int index = 0; index < numCals; ++index)
			{
				QueuePreCacheJob(new StringProcessorCallback(PreGetHistory), "channels[" + index + "].signal");
			}
			// Returns only after every queued job has finished.
			AwaitJobsInProgress();
		}

		private void Device_CalorimeterEnablesChanged(object source, CalorimeterEnablesEventArgs e)
		{
			lock (this)
			{
				// The new enables come from the event arguments and are not fetched again. The
				// list of enabled indices is cleared so it is fetched from the device on next use.
				calorimeterEnables = e.CalorimeterEnables;
				enabledCalorimeters = null;
			}
			// Channel ids are refreshed after the enables change, outside the lock.
			channelAcoIds = device.GetChannelAcoIds();
			// Subscribers receive this cache as the sender, with the device's event arguments.
			if (CalorimeterEnablesChanged != null)
				CalorimeterEnablesChanged(this, e);
		}

		private void Device_ChannelLockStateChanged(object source, EventArgs e)
		{
			lock (this)
			{
				// Lock states and edit permissions are both cleared and fetched again on next use;
				// view permissions are kept.
				lockStates = null;
				canChangeChannelSettings = null;
			}
			if (ChannelLockStateChanged != null)
				ChannelLockStateChanged(this, e);
		}

		private void Device_CalorimeterAssigned(object source, CalorimeterAssignmentEventArgs e)
		{
			lock (this)
			{
				// Assignment clears the RPC and board lists and every cached (RPC, AD) lookup.
				indexRPCs = null;
				indexBoards = null;
				indexCalorimeters.Clear();
			}
			if (CalorimeterAssigned != null)
				CalorimeterAssigned(this, e);
		}
	}
}
