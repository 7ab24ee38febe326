/*
 * Runs a two-page wizard step: the user picks a device interface type, then a device that can
 * supply it, either straight from an interface factory or through a device-specific selector.
 * buildDeviceList asks every interface factory and selector factory what each tracked device can
 * offer for the wanted type, capabilities, lock and exclusions. It then prunes entries that a
 * selector already covers and restores the stored selection or auto-selects one. Choices arrive
 * through deviceSelected, or from the active selector via Subscriber, and funnel into
 * interfacesSelected. That method stores the interfaces, packs the device id and selector data
 * into a DataSet and notifies the listener. Builds are deferred while suspended or not started,
 * and device-set and lock-state events trigger rebuilds until UndoStart, Finish or Dispose
 * unsubscribe them.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	public class DeviceInterfaceSelectorWizard : SubWizardForm
	{
		/// <summary>
		/// Entries shown on the device page, mixing DeviceInterfaceFactoryData and
		/// DeviceInterfaceSelectorData; selectedDeviceIndex indexes this list, so every rebuild
		/// resets that index.
		/// </summary>
		private List<UsableSelectorDevice> usableSelectorDevices = new List<UsableSelectorDevice>() ;
		/// <summary>
		/// Kept non-null by interfacesSelected; an empty array means nothing is chosen, which
		/// FinishEnabled checks.
		/// </summary>
		private DeviceInterface[] selectedInterfaces = new DeviceInterface[0] ;
		private int selectedDeviceIndex = -1;
		/// <summary>
		/// Holds SELECTING_INTERFACE (0) or SELECTING_DEVICE (1); parts of the code compare it with
		/// the literals 0 and 1 instead of the constants.
		/// </summary>
		private int currPage;
		/// <summary>
		/// Type being searched for; while null, buildDeviceList builds nothing and Next stays
		/// disabled.
		/// </summary>
		private string interfaceTypeId;

		private DeviceInterface[] excludeInterfaces = new DeviceInterface[0] ;
		private DeviceCapabilityId[] wantedCapabilities = new DeviceCapabilityId[0] ;

		private string m_description;

		private const int SELECTING_INTERFACE = 0;
		private const int SELECTING_DEVICE = 1;

		public event EventHandler DeviceInterfaceTypeIdSelected ;

		/// <summary>
		/// Set when some device offers the type at all, probed with no capabilities and ANY lock,
		/// and passed to the device page alongside the filtered list.
		/// </summary>
		private bool requestedDeviceInterfaceTypeAvailable ;

		/// <summary>
		/// Normally a DataSet holding "deviceId" and an optional nested "selectionData" from a
		/// selector; buildDeviceList uses it to restore the choice after a rebuild.
		/// </summary>
		private Value selectionData = null ;

		/// <summary>
		/// Handed to a selector when a stored selection is restored; dropped as soon as the
		/// selection changes inside this wizard.
		/// </summary>
		private string[] allowedDeviceInterfaces = null ;

		private IDeviceInterfaceSelector selector ;
		/// <summary>
		/// Registered only with the current selector; setSelector moves it between selectors.
		/// </summary>
		private Subscriber subscriber ;

		private IDeviceInterfaceSelectorWizardListener listener ;

		private DeviceInterfaceTypeSelectorForm typeSelectorForm ;
		private DeviceInterfaceSelectorForm interfaceSelectorForm;

		private bool autoSelect = false;

		private DeviceInterfaceLockType wantedLock = DeviceInterfaceLockType.ANY;
		private bool userSelectLock = false;

		/// <summary>
		/// True when the caller fixed the type, which makes the device page the first page and
		/// disables Previous.
		/// </summary>
		private bool wantedInterfaceSet;
		/// <summary>
		/// Set by Start and Reanimate, cleared by UndoStart and Finish; while false, builds are
		/// postponed and pages are not shown.
		/// </summary>
		private bool started ;

		/// <summary>
		/// Nesting count from suspendBuild/resumeBuild; shouldRebuild records that a build was
		/// asked for while deferred.
		/// </summary>
		private int suspendBuildCount ;
		private bool shouldRebuild;

		private bool multiSelect = false;
		private bool setOkWhenFinished = false;

		/// <summary>
		/// Devices whose LockStateChanged event is subscribed; kept as a private copy so
		/// unsubscribing targets exactly the devices that were added.
		/// </summary>
		private Device[] monitoredDevices = new Device[0];

		private string groupKey;

		private bool m_allowEmptySelection = false ;

		public DeviceInterfaceSelectorWizard(IDeviceInterfaceSelectorWizardListener listener) : base()
		{
			InitializeComponent();
			this.listener = listener;
			this.subscriber = new Subscriber(this);
		}

		public DeviceInterfaceSelectorWizard() : base()
		{
			InitializeComponent();
			this.subscriber = new Subscriber(this);
		}

		/// <summary>
		/// Throws before any setup on null capabilities; the type is assigned while not started, so
		/// setCurrentPage only records page 1 without showing it.
		/// </summary>
		public DeviceInterfaceSelectorWizard(IDeviceInterfaceSelectorWizardListener listener, string wantedInterfaceTypeId, DeviceCapabilityId[] wantedCapabilities) : base()
		{
			if(wantedCapabilities == null)
				throw new ArgumentNullException("wantedCapabilities");

			this.InitializeComponent();

			this.listener = listener;
			this.wantedCapabilities = wantedCapabilities;

			WantedInterfaceTypeId = wantedInterfaceTypeId;
			this.subscriber = new Subscriber(this);
		}

		public string GroupKey
		{
			get { return this.groupKey; }
			set { this.groupKey = value; }
		}

		public bool SetOkWhenFinished
		{
			get { return this.setOkWhenFinished; }
			set { this.setOkWhenFinished = value; }
		}

		/// <summary>
		/// The subscriber is detached from the old selector before being attached to the new one,
		/// so only the current selector's changes reach interfacesSelected; the device page, if
		/// created, is told of the switch too.
		/// </summary>
		private void setSelector(IDeviceInterfaceSelector selector)
		{
			if(this.selector != null)
				this.selector.removeListener(this.subscriber);

			this.selector = selector;
			if(selector != null)
				selector.addListener(this.subscriber);

			if(this.interfaceSelectorForm != null)
				this.interfaceSelectorForm.setSelector(selector);
		}

		/// <summary>
		/// Reacts to a choice on the device page; a negative index clears both the selection and
		/// the selector.
		/// </summary>
		internal void deviceSelected(int index)
		{
			this.selectedDeviceIndex = index;
			if(index >= 0)
			{
				UsableSelectorDevice usd = usableSelectorDevices[index];
				if(usd is DeviceInterfaceSelectorData)
				{
					// The old interfaces are cleared before the selector is attached, since the
					// selector reports its own choice later through Subscriber.
					this.interfacesSelected(null, null);
					this.setSelector(((DeviceInterfaceSelectorData)usd).Selector);
				}
				else
				{
					DeviceInterfaceFactoryData deviceDataSelected = (DeviceInterfaceFactoryData) usd;

					this.setSelector(null);
					// A factory entry yields at most one interface; a null result leaves the
					// selection empty.
					DeviceInterface deviceInterface = deviceDataSelected.Factory.GetInterface(usd.Connection, usd.Device, deviceDataSelected.SubIdDeviceInterface, this.interfaceTypeId);
					if(deviceInterface != null)
						this.interfacesSelected(new DeviceInterface[] {deviceInterface}, null);
					else
						this.interfacesSelected(null, null);
				}
			}
			else
			{
				this.interfacesSelected(null, null);
				this.setSelector(null);
			}
		}

		protected virtual void OnDeviceInterfaceTypeIdSelected(EventArgs e)
		{
			if(DeviceInterfaceTypeIdSelected != null)
				DeviceInterfaceTypeIdSelected(this, e);
		}

		/// <summary>
		/// Only a real change of type drops the selected interfaces and selection data, since they
		/// belong to the old type; the list is rebuilt later by Next.
		/// </summary>
		internal void interfaceIdSelected(string id)
		{
			if(id != this.interfaceTypeId)
			{
				this.selectedInterfaces = new DeviceInterface[0];
				this.selectionData = null;
				this.interfaceTypeId = id;
				base.UpdateWizardButtons();
				this.OnDeviceInterfaceTypeIdSelected(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Arrays are compared by reference, so a null argument always differs from the stored
		/// array and clearing always reaches the listener.
		/// </summary>
		private void interfacesSelected(DeviceInterface[] deviceInterfaces, Value innerSelectionData)
		{
			if(deviceInterfaces != this.selectedInterfaces)
			{
				this.selectedInterfaces = deviceInterfaces;
				if(this.selectedInterfaces == null)
					this.selectedInterfaces = new DeviceInterface[0] ;

				// If no device interface has been selected then the selection data is cleared.
				if(this.selectedInterfaces.Length > 0)
				{
					DataSet sdata = new DataSet();

					// Relies on callers having set selectedDeviceIndex to the entry the interfaces
					// came from before a non-empty selection arrives.
					UsableSelectorDevice usd = usableSelectorDevices[selectedDeviceIndex];

					sdata.setString("deviceId", usd.Device.IdDevice);
					if(innerSelectionData != null)
						sdata.addValue(innerSelectionData, "selectionData");
					
					// For example, device "D1" chosen through a selector gives a DataSet with
					// deviceId "D1" and the selector's data under "selectionData".
					this.selectionData = sdata;
				}
				else
					selectionData = null;

				// If the selection is changed as a result of a call of this method, then the device interface id should
				// come from this.selectedInterfaces!
				this.allowedDeviceInterfaces = null;

				if(listener != null)
					listener.SelectionChanged(this);

				base.UpdateWizardButtons();
			}
		}

		/// <summary>
		/// Compares device references and returns the first matching entry; a device listed once
		/// per factory sub-interface resolves to its first entry.
		/// </summary>
		private int findDevice(Device device)
		{
			for(int i=0 ; i < this.usableSelectorDevices.Count ; i++)
			{
				if(this.usableSelectorDevices[i].Device == device)
					return i ;
			}
			return -1 ;
		}

		/// <summary>
		/// Removes the handler from the previously monitored devices before cloning and subscribing
		/// to the new set; an empty array simply unsubscribes everything.
		/// </summary>
		private void MonitorDevices(Device[] deviceSet)
		{
			for(int devi = 0 ; devi < this.monitoredDevices.Length ; devi++)
				this.monitoredDevices[devi].LockStateChanged.Remove(new DeviceLockStateEventHandler(this.Device_LockStateChanged));

			this.monitoredDevices = (Device[]) deviceSet.Clone();
			
			for(int devi = 0 ; devi < this.monitoredDevices.Length ; devi++)
				this.monitoredDevices[devi].LockStateChanged.AddMainThread(new DeviceLockStateEventHandler(this.Device_LockStateChanged));
		}

		/// <summary>
		/// Rebuilds usableSelectorDevices for the current type, refreshes lock monitoring, restores
		/// or auto-selects a choice, and shows the current page.
		/// </summary>
		private void buildDeviceList()
		{
			if(suspendBuildCount > 0 || ! started)
			{
				shouldRebuild = true ;
				return ;
			}

			shouldRebuild = false;

			if(this.interfaceTypeId == null)
				return ;

			//Go through all devices and find lock usable factories and selectors
			Device[] devices = DeviceTracker.Current.GetDevices();
			devices = DeviceSorter.sortDevices(devices);
			// Monitoring is refreshed on each build so that lock changes on newly tracked devices
			// also trigger a rebuild.
			this.MonitorDevices(devices);

			IDeviceInterfaceFactory[] interfaceFactories = DeviceInterfaceManager.getInterfaceFactories();
			IDeviceInterfaceSelectorFactory[] selectorFactories = DeviceInterfaceUIManager.getInterfaceSelectorFactories();
				
			this.usableSelectorDevices.Clear();

			requestedDeviceInterfaceTypeAvailable = false;

			selectedDeviceIndex = -1 ;
			DeviceTracker tracker = DeviceTracker.Current;
			for(int devi = 0 ; devi < devices.Length ; devi++)
			{
				Device device = devices[devi];
				DeviceCache devCache = DeviceCacheManager.GetDeviceCache(device);

				// Once one device has proved the type exists, this probe is skipped for the
				// remaining devices.
				if(!requestedDeviceInterfaceTypeAvailable)
				{
					for(int facti = 0 ; facti < interfaceFactories.Length ; facti++)
					{
						ReadOnlyCollection<ISubIdDeviceInterface> interfaces = interfaceFactories[facti].CanCreateInterface
							(devices[devi], this.interfaceTypeId, new DeviceCapabilityId[0], excludeInterfaces, DeviceInterfaceLockType.ANY) ;
						if(interfaces.Count > 0)
						{
							requestedDeviceInterfaceTypeAvailable = true ;
							break;
						}
					}
				}
					
				if(!requestedDeviceInterfaceTypeAvailable)
				{
					for(int selfacti=0 ; selfacti < selectorFactories.Length ; selfacti++)
					{
						if(selectorFactories[selfacti].CanSelectInterface(devices[devi], this.interfaceTypeId, new DeviceCapabilityId[0],
							excludeInterfaces, DeviceInterfaceLockType.ANY))
						{
							requestedDeviceInterfaceTypeAvailable = true ;
							break;
						}
					}
				}

				//Factory interfaces are only listed for devices that can be viewed.
				if(devCache.CanViewDevice())
				{
					// A LOCKED request lists factory interfaces only for devices whose settings
					// may be changed.
					if(this.wantedLock != DeviceInterfaceLockType.LOCKED || devCache.CanChangeSettings())
					{
						for(int facti = 0 ; facti < interfaceFactories.Length ; facti++)
						{
							IDeviceInterfaceFactory interfaceFactory = interfaceFactories[facti];

							ReadOnlyCollection<ISubIdDeviceInterface> interfaces = interfaceFactory.CanCreateInterface
								(device, this.interfaceTypeId, this.wantedCapabilities, excludeInterfaces, wantedLock) ;

							if(interfaces.Count > 0)
							{
								// One entry is added per sub-interface, so a single device can
								// appear several times.
								for(int intfIdx = 0 ; intfIdx < interfaces.Count ; intfIdx++)
								{
									ISubIdDeviceInterface interfaceType = interfaces[intfIdx];
									this.usableSelectorDevices.Add(new DeviceInterfaceFactoryData (tracker.GetConnection(device), device, interfaceType, interfaceFactory)) ;
								}
							}
						}
					}
				}

				// At most one selector entry per device: the first selector factory that accepts
				// wins.
				for(int selfacti=0 ; selfacti < selectorFactories.Length ; selfacti++)
				{
					if(selectorFactories[selfacti].CanSelectInterface(device, this.interfaceTypeId, this.wantedCapabilities,
						excludeInterfaces, wantedLock))
					{
						IDeviceInterfaceSelector selector = selectorFactories[selfacti].GetSelector
							(tracker.GetConnection(device), device, this.interfaceTypeId, this.wantedCapabilities, excludeInterfaces,
							wantedLock, multiSelect);

						this.usableSelectorDevices.Add(new DeviceInterfaceSelectorData (tracker.GetConnection(device), device, selector)) ;
					
						break;
					}
				}
			}

			// Removes every other entry a selector already uses; walking backwards keeps indices
			// valid. With [F0, S1] where S1 uses F0's factory, F0 is removed, dix drops from 1 to
			// 0, and S1 remains alone.
			for(int dix=this.usableSelectorDevices.Count-1 ; dix>=0 ; dix--)
			{
				DeviceInterfaceSelectorData sd1 = this.usableSelectorDevices[dix] as DeviceInterfaceSelectorData ;
				if(sd1 != null)
				{
					for(int diy=this.usableSelectorDevices.Count-1 ; diy>=0 ; diy--)
					{
						if(dix != diy)
						{
							UsableSelectorDevice usd = this.usableSelectorDevices[diy];
							bool remove = false;
							if(usd is DeviceInterfaceSelectorData)
							{
								DeviceInterfaceSelectorData sd2 = (DeviceInterfaceSelectorData)usd;

								if(sd1.Selector.IsUsingSelector(sd2.Selector))
									remove = true;
							}
							else
							{
								DeviceInterfaceFactoryData fd = (DeviceInterfaceFactoryData) usd;
								if(sd1.Selector.IsUsingFactory(fd.Factory, fd.Device))
									remove = true;
							}

							if(remove)
							{
								this.usableSelectorDevices.RemoveAt(diy);
								// A removal below dix shifts sd1 down one slot, so dix follows it.
								if(dix > diy)
									dix--;
							}
						}
					}
				}
			}

			if(this.usableSelectorDevices.Count > 0)
			{
				// Stored selection data takes precedence over auto-selection; a value that is not
				// a DataSet restores nothing.
				if(selectionData != null)
				{
					if(selectionData is DataSet)
					{
						DataSet data = (DataSet)selectionData;
						try
						{
							string deviceId = data.getString("deviceId");
							if(deviceId != null)
							{
								// The stored device id is looked up again, because the rebuilt
								// list holds new entries.
								Device device = DeviceTracker.Current.GetDeviceWithId(deviceId);
								ServerConnection conn = DeviceTracker.Current.GetConnection(device);
								int index = this.findDevice(device);
								if(index >= 0)
								{
									selectedDeviceIndex = index;
									UsableSelectorDevice usd = this.usableSelectorDevices[index];
									if(usd is DeviceInterfaceSelectorData)
									{
										DeviceInterfaceSelectorData sDeviceDataSelected = (DeviceInterfaceSelectorData)usd;
										this.setSelector(sDeviceDataSelected.Selector);
										// The selector receives its own nested data and the
										// allowed interfaces, and reports the restored choice back
										// through Subscriber.
										sDeviceDataSelected.Selector.setSelectionData(data.getValueWeak("selectionData"), this.allowedDeviceInterfaces);									
									}
									else
									{
										DeviceInterfaceFactoryData deviceDataSelected = (DeviceInterfaceFactoryData)usd;

										this.setSelector(null);

										// A factory entry is restored by asking the factory for
										// the interface again, not from stored data.
										DeviceInterface deviceInterface = deviceDataSelected.Factory.GetInterface(conn, device,
											deviceDataSelected.SubIdDeviceInterface, this.interfaceTypeId);

										if(deviceInterface != null)
											this.interfacesSelected(new DeviceInterface[] {deviceInterface}, null);
										else
											this.interfacesSelected(null, null);
									}
								}
							}
						}
						catch(DataSetException e)
						{
							// A malformed stored DataSet is reported and the selection is left
							// unrestored, so the block below clears it.
							Unexpected.exception(e);
						}
					}

				}
				else if(this.autoSelect && this.usableSelectorDevices.Count > 0)
				{
					UsableSelectorDevice usd = this.usableSelectorDevices[0];
					selectedDeviceIndex = 0;
					if(usd is DeviceInterfaceFactoryData)
					{
						DeviceInterfaceFactoryData deviceDataSelected = (DeviceInterfaceFactoryData)usd;
						this.setSelector(null);
						
						DeviceInterface deviceInterface = deviceDataSelected.Factory.GetInterface(usd.Connection, usd.Device,
							deviceDataSelected.SubIdDeviceInterface, this.interfaceTypeId);

						if(deviceInterface != null)
							this.interfacesSelected(new DeviceInterface[] {deviceInterface}, null);
						else
							this.interfacesSelected(null, null);
					}
					else
					{
						DeviceInterfaceSelectorData sDeviceDataSelected = (DeviceInterfaceSelectorData)usd;
						this.setSelector(sDeviceDataSelected.Selector);

						this.interfacesSelected(null, null);
					}
				}
			}

			// Nothing could be chosen: a lone selector entry is still attached and marked as
			// selected so the user can pick inside it. Clearing the interfaces here also discards
			// any stored selection data that could not be restored.
			if(selectedDeviceIndex < 0)
			{
				IDeviceInterfaceSelector selector = null;

				if(this.usableSelectorDevices.Count == 1)
				{
					UsableSelectorDevice usd = this.usableSelectorDevices[0];
				
					if(usd is DeviceInterfaceSelectorData)
					{
						DeviceInterfaceSelectorData sDeviceDataSelected = (DeviceInterfaceSelectorData)usd;
						selector = sDeviceDataSelected.Selector;
						selectedDeviceIndex = 0;
					}
				}
				
				this.setSelector(selector);
				this.interfacesSelected(null, null);
			}

			if(started)
				this.showCurrentPage() ;
		}

		/// <summary>
		/// Pages are created lazily; the device page receives the freshly built list and index each
		/// time it is shown.
		/// </summary>
		private void showCurrentPage()
		{
			if(currPage == SELECTING_INTERFACE)
			{
				if(this.typeSelectorForm == null)
					this.typeSelectorForm = new DeviceInterfaceTypeSelectorForm(this);
	 
				ShowPage(typeSelectorForm, false);
			}
			else 
			{ 
				if(this.interfaceSelectorForm == null)
					this.interfaceSelectorForm = new DeviceInterfaceSelectorForm(this, userSelectLock);

				this.interfaceSelectorForm.showDeviceList(this.usableSelectorDevices, requestedDeviceInterfaceTypeAvailable, selectedDeviceIndex);
				ShowPage(this.interfaceSelectorForm, false);
			}
		}

		/// <summary>
		/// Before the wizard has started, only the page number is recorded.
		/// </summary>
		private void setCurrentPage(int page)
		{
			if(page != currPage)
			{
				currPage = page;
				
				if(started)
					this.showCurrentPage() ;
			}
		}

		public void suspendBuild()
		{
			this.suspendBuildCount++;
		}

		/// <summary>
		/// Calls past zero are ignored; a missed build runs here, but while the count is still
		/// above zero buildDeviceList defers again, so it effectively happens at the last resume.
		/// </summary>
		public void resumeBuild()
		{
			if(suspendBuildCount > 0)
				this.suspendBuildCount--;
			if(shouldRebuild)
				buildDeviceList(); 
		}

		/// <summary>
		/// The getter reports "" unless the caller fixed the type, even when the user picked one on
		/// the first page. The setter jumps between pages but does not rebuild the list itself.
		/// </summary>
		public string WantedInterfaceTypeId
		{
			get
			{
				return this.wantedInterfaceSet ? this.interfaceTypeId : "";
			}
			set
			{
				if(value == null || value.Length == 0)
				{
					if(this.wantedInterfaceSet)
					{
						this.wantedInterfaceSet = false;
						this.interfaceTypeId = "";
						if(currPage == 1)
							setCurrentPage(0);
					}
				}
				else if(!this.wantedInterfaceSet || (this.interfaceTypeId != value))
				{
					this.interfaceTypeId = value;
					this.wantedInterfaceSet = true;
					
					if(currPage == 0)
						setCurrentPage(1);
				}
			}
		}

		/// <summary>
		/// An explicit description wins; otherwise the type's display name, or "&lt;unknown&gt;"
		/// when no type is set.
		/// </summary>
		public string DeviceInterfaceDescription
		{
			get
			{
				if(!string.IsNullOrEmpty(m_description))
					return m_description;
				else if(!string.IsNullOrEmpty(this.interfaceTypeId))
					return DeviceInterfaceUIManager.getNameOfInterfaceType(this.interfaceTypeId);
				else
					return "<unknown>";
			}

			set
			{
				m_description = value;
			}
		}

		/// <summary>
		/// Returns the id for the wanted device interface type.
		/// </summary>
		/// <returns></returns>
		public string getInterfaceType()
		{
			return this.interfaceTypeId;
		}

		/// <summary>
		/// Gets the array of capability ids that is allowed for this device interface
		/// </summary>
		/// <returns></returns>
		public DeviceCapabilityId[] getWantedCapabilities()
		{
			return this.wantedCapabilities;
		}

		/// <summary>
		/// Sets wanted capabilities for this DeviceInterfaceSelectorWizard.
		/// Normally the wantedCapabilities are defined in the constructor. This
		/// method should only be used in very special cases!
		/// </summary>
		public void setWantedCapabilities(DeviceCapabilityId[] wantedCapabilies)
		{
			this.wantedCapabilities = wantedCapabilies;

			buildDeviceList();
		}

		public bool MultiSelect
		{
			get { return this.multiSelect; }
			set { this.multiSelect = value; }
		}

		public bool AllowEmptySelection
		{
			get { return this.m_allowEmptySelection; }
			set { this.m_allowEmptySelection = value; }
		}

		/// <summary>
		/// Returns the device interface that has been selected by the user or created by factory.
		/// </summary>
		/// <returns></returns>
		public DeviceInterface getSelectedInterface()
		{
			if(this.selectedInterfaces.Length == 1)
				return this.selectedInterfaces[0];
			else
				return null;
		}

		public DeviceInterface[] getSelectedInterfaces()
		{
			return this.selectedInterfaces;
		}

		/// <summary>
		/// The selection is restored by the rebuild, or at Start when called earlier.
		/// </summary>
		public void setSelectionData(Value selectionData, string[] allowedDeviceInterfaces)
		{
			this.selectionData = selectionData;
			this.allowedDeviceInterfaces = allowedDeviceInterfaces;

			buildDeviceList();
		}

		public Value getSelectionData()
		{
			return selectionData;
		}

		public void setAutoSelect(bool value)
		{
			this.autoSelect = value;
			this.buildDeviceList();
		}

		/// <summary>
		/// Rebuilds only when the lock type really changes.
		/// </summary>
		public DeviceInterfaceLockType WantedLock
		{
			set
			{
				if(this.wantedLock != value)
				{
					this.wantedLock = value ;
					this.buildDeviceList();
				}
			}

			get
			{
				return this.wantedLock;
			}
		}


		/// <summary>
		/// Read only when the device page is first created, so later changes do not reach an
		/// existing page.
		/// </summary>
		public bool UserSelectLock
		{
			get { return userSelectLock; }
			set { userSelectLock = value; }
		}

		/// <summary>
		/// Null is stored as an empty array so the factory calls never receive null.
		/// </summary>
		public void setExcludeInterfaces(DeviceInterface[] excludeInterfaces)
		{
			if(excludeInterfaces == null)
				this.excludeInterfaces = new DeviceInterface[0];
			else
				this.excludeInterfaces = excludeInterfaces;

			this.buildDeviceList();
		}
		
		/// <summary>
		/// Subscribes to device-set changes and marks the wizard started before building, so any
		/// build deferred earlier now runs.
		/// </summary>
		public override void Start()
		{
			DeviceTracker.Current.DeviceSetChanged += new EventHandler(DeviceTracker_DeviceSetChanged);
			started = true;
			buildDeviceList();
			showCurrentPage();
		}

		/// <summary>
		/// Does the same as Start when the step is shown again.
		/// </summary>
		public override void Reanimate()
		{
			DeviceTracker.Current.DeviceSetChanged += new EventHandler(DeviceTracker_DeviceSetChanged);
			started = true;
			buildDeviceList();
			showCurrentPage();
		}
		
		/// <summary>
		/// Unsubscribes from tracker and lock events and stops building, mirroring Start.
		/// </summary>
		public override void UndoStart()
		{
			DeviceTracker.Current.DeviceSetChanged -= new EventHandler(DeviceTracker_DeviceSetChanged);
			this.MonitorDevices(new Device[0]);
			started = false;
		}

		/// <summary>
		/// Rebuilds before switching, because choosing a type on the first page does not rebuild
		/// the list.
		/// </summary>
		public override void Next()
		{
			if(currPage == 0 && this.interfaceTypeId != null)
			{
				buildDeviceList();
				setCurrentPage(1);
			}
		}

		/// <summary>
		/// The type page is unreachable when the caller fixed the type.
		/// </summary>
		public override void Previous()
		{
			if(currPage == 1)
			{
				if(!wantedInterfaceSet)
					setCurrentPage(0);
			}
		}

		/// <summary>
		/// Event subscriptions are removed only on explicit disposal, so the tracker no longer
		/// calls into this form.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing)
			{
				DeviceTracker.Current.DeviceSetChanged -= new EventHandler(DeviceTracker_DeviceSetChanged);
				this.MonitorDevices(new Device[0]);
			}

			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// DeviceInterfaceSelectorWizard
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(706, 406);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DeviceInterfaceSelectorWizard";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Sets DialogResult to OK only when SetOkWhenFinished is set.
		/// </summary>
		public override void Finish()
		{
			DeviceTracker.Current.DeviceSetChanged -= new EventHandler(DeviceTracker_DeviceSetChanged);
			this.MonitorDevices(new Device[0]);
			started = false;

			if(this.setOkWhenFinished)
				this.DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// With a fixed type the device page counts as first, since no earlier page can be reached.
		/// </summary>
		public override bool IsFirstPage
		{
			get
			{
				return currPage == SELECTING_INTERFACE || wantedInterfaceSet;
			}
		}

		public override bool IsLastPage
		{
			get
			{
				return currPage == SELECTING_DEVICE;
			}
		}

		public override bool NextEnabled
		{
			get
			{
				return (currPage == SELECTING_INTERFACE && this.interfaceTypeId != null);
			}
		}

		public override bool PreviousEnabled
		{
			get
			{
				return currPage == SELECTING_DEVICE && !this.wantedInterfaceSet;
			}
		}

		/// <summary>
		/// AllowEmptySelection lets the user finish with zero interfaces chosen.
		/// </summary>
		public override bool FinishEnabled
		{
			get
			{
				return this.selectedInterfaces.Length > 0 || m_allowEmptySelection;
			}
		}

		public override string NextConfirmationMessage
		{
			get
			{
				return null;
			}
		}

		public override string NextDescription
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Rebuilds are deferred like any other while suspended or not started.
		/// </summary>
		private void DeviceTracker_DeviceSetChanged(Object source, EventArgs e)
		{
			buildDeviceList();
		}

		private void Device_LockStateChanged(Object source, DeviceLockStateEventArgs e)
		{
			buildDeviceList();
		}

		#region Subscriber Util Class
		/// <summary>
		/// Util class to hide event methods.
		/// </summary>
		private sealed class Subscriber : IDeviceInterfaceSelectorListener
		{
			internal Subscriber(DeviceInterfaceSelectorWizard owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Passes the selector's interfaces and its own selection data to the wizard, which
			/// nests that data under "selectionData".
			/// </summary>
			public void selectionChanged(IDeviceInterfaceSelector source)
			{
				owner.interfacesSelected(source.getSelectedInterfaces(), source.getSelectionData());
			}

			#region Private data
			private DeviceInterfaceSelectorWizard owner;
			#endregion
		} 
		#endregion
	}
}
