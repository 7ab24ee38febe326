using System.Collections;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using GaltaVan.Viewers;
using GaltaVan.Viewers.Wfc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices;
using InvalidOperationException = System.InvalidOperationException;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{


	/// <summary>
	/// Summary description for Tam3ChannelSelector.
	/// </summary>
	public class Tam3ChannelSelector : IDeviceInterfaceSelector
	{
		// - local vars
		private Tam3ChannelSelectorForm form = null;
		private Viewer viewer ;
		private TAM3ThermostatDevice thermostatDevice;
		/// <summary>
		/// Kept parallel to selectedInterfaces: entry i is the channel/sub-channel that produced
		/// interface i, and selectionChanged compares against it to skip unchanged selections.
		/// </summary>
		private DeviceInterface [] selectedInterfaces = new DeviceInterface[0];
		private Tam3ChannelIndex [] selectedDeviceIndices = new Tam3ChannelIndex[0];
		// the properties on which we chose these device interfaces
		private string interfaceTypeId;
		private DeviceCapabilityId[] capabilities;
		private DeviceInterface[] excludeInterfaces;
		private DeviceInterfaceLockType wantedLock;
		private bool multiSelect;

		// the current selection data for this selector. Gets set from 
		// outside to indicate what this selector should reselect (if any, and whether it is still valid)
		// this should contain VectorValue
		private Value selectionData = null;

		// - data members
		Device[] containedDevices;
		/// <summary>
		/// factories and selectors are indexed like containedDevices; for a given device at most
		/// one of the two is set, and both stay null when nothing can serve it.
		/// </summary>
		IDeviceInterfaceFactory[] factories;
		MulticalorimeterDeviceSelector[] selectors;

		ArrayList listeners = new ArrayList();

		/// <param name="multiSelect">Whether or not this ChannelSelector should allow multiselect of 
		/// the channels on the device.
		/// </param>
		public Tam3ChannelSelector( ServerConnection connection, 
			TAM3ThermostatDevice device, string interfaceTypeId, 
			DeviceCapabilityId[] capabilities, 
			DeviceInterface[] excludeInterfaces, 
			DeviceInterfaceLockType wantedLock, bool multiSelect)
		{
			this.thermostatDevice = device;
			// save parameters that we check in getSelectorDevices
			this.interfaceTypeId = interfaceTypeId;
			this.capabilities = capabilities;
			this.excludeInterfaces = excludeInterfaces;
			this.wantedLock = wantedLock;
			this.multiSelect = multiSelect;

			// only a MULTI should have a thermostat device, in which case we 
			// should have at least one (but at most 4) calorimeters as contained devices. If we 
			// don't have the MULTI type, which is a TypedValue, we must have exactly
			// one contained device 
			containedDevices = thermostatDevice.getContainedDevices();
			// Allocated before the count check, so a rejected device count still throws below
			// rather than indexing past the arrays.
			this.selectors = new MulticalorimeterDeviceSelector[containedDevices.Length];
			this.factories = new IDeviceInterfaceFactory[containedDevices.Length];

			// Only a single calorimeter or a full set of four is accepted; any other count throws
			// InvalidOperationException.
			if ( containedDevices.Length != 1 && containedDevices.Length != 4 )
			{
				throw new InvalidOperationException( "Can only have 1 or 4 contained devices in a TAM3ChannelSelector");
			}
			// initialize the device interface factories list
			IDeviceInterfaceFactory[] tempFactories = DeviceInterfaceManager.getInterfaceFactories();
			IDeviceInterfaceSelectorFactory[] tempSelectorFactories = DeviceInterfaceUIManager.getInterfaceSelectorFactories();

			// go through all the cartridge devices, see if we can create an interface from them
			// if we can, create the factory and break because we're done
			// if we can't, check to see if the device has any selectors, and if so,
			// see if it has one capable of selecting for this driver,
			// if so, then create that selector and break because we're done
			for( int i = 0 ; i < containedDevices.Length ; ++i )
			{
				// first, try to create a factory for the device.
				foreach ( IDeviceInterfaceFactory factory in tempFactories )
				{
					// A factory wins over a selector: the selector factories are only consulted
					// when no factory reports at least one creatable interface.
					SubIdDeviceInterfaceCollection interfaceIds = factory.CanCreateInterface( containedDevices[i], interfaceTypeId, capabilities, excludeInterfaces, wantedLock );
					if ( interfaceIds.Count > 0 )
					{
						factories[i] = factory;
						break;
					}
				}
				// if no factory exists, try to select a device
				if ( factories[i] == null )
				{
					foreach ( IDeviceInterfaceSelectorFactory factory in tempSelectorFactories )
					{
						if ( factory.CanSelectInterface( containedDevices[i], interfaceTypeId, capabilities, excludeInterfaces, wantedLock) )
						{
							IDeviceInterfaceSelector selector = factory.GetSelector( connection, containedDevices[i], interfaceTypeId, capabilities, excludeInterfaces, wantedLock, multiSelect );
							// The first selector factory that can select ends the search either
							// way, so a non-multical selector leaves selectors[i] null and later
							// factories are not tried.
							if ( !(selector is MulticalorimeterDeviceSelector) )
							{
								// if the selector isn't a multical selector, we stop.
								break;
							}
							selectors[i] = ( MulticalorimeterDeviceSelector ) selector;
							break;
						}
					}
				}
			}
		}// end constructor

		private Device[] getContainedDevices()
		{
			return containedDevices;
		}

		public DeviceInterface getSelectedInterface()
		{
			if ( selectedInterfaces != null && selectedInterfaces.Length == 1 )
			{
				return selectedInterfaces[0];
			}
			return null;
		}

		public DeviceInterface[] getSelectedInterfaces()
		{
			return selectedInterfaces;
		}

		public Value getSelectionData()
		{
			return selectionData;
		}

		public void setSelectionData( Value selectionData, string[] allowedDeviceInterfaces )
		{
			ArrayList selectOptions = new ArrayList();
			// Anything other than a VectorValue, including null, yields an empty selection and so
			// clears the current one.
			if ( selectionData is VectorValue )
			{
				// we have a vector value. iterate through all the options, and if they are
				// valid for our current instrument, add the device and subindex to the selectOptions list
				VectorValue options = (VectorValue)selectionData;
				int numOptions = options.Count;
				for ( int i = 0 ; i < numOptions ; ++i )
				{
					// Entries that are not DataSets, name unknown devices, or name devices not
					// contained here are dropped silently, so a stale stored selection shrinks
					// rather than fails.
					if ( options[i] is DataSet )
					{
						DataSet opt = (DataSet)options[i];
						string deviceId = opt.getString("deviceId");
						int index = opt.getRawInteger( "subIndex" );
						Device d = DeviceTracker.Current.GetDeviceWithId( deviceId );
						if ( d != null )
						{
							int indexOnServer = ArrayUtilities.IndexOf( this.containedDevices, d );
							if ( indexOnServer >= 0 )
							{
								// we contain the device on this server. validate the sub device, and if it's valid, add
								// the device and subchannel indexes of the above value.
								bool useIndex = true;
								// With no allowed list every contained device is accepted; with a
								// list, a factory-backed device must produce an interface id found
								// in it, while a selector-backed device is always accepted.
								if (allowedDeviceInterfaces != null)
								{
									useIndex = false;
									// if the factory exists, we can get the id of the interface we created.  
									if ( this.factories[indexOnServer] != null ) 
									{
										// if we've used the factory to create the interface, then the interface has the
										// id of the factory used to create that interface. this id might be the id we need.
										ISubIdDeviceInterface idInterface = IdPrimaryDeviceInterface.Id;
										string id = factories[indexOnServer].GetInterfaceId(this.containedDevices[indexOnServer], idInterface, this.interfaceTypeId);
										if ( id != null )
										{
											for (int k = 0; k < allowedDeviceInterfaces.Length && !useIndex; k++)
											{
												if (id.Equals(allowedDeviceInterfaces[k]))
												{
													useIndex = true;
												}
											}
										}
									}
										// if the selector exists, we are using one of the simple TAM3 calorimeter selectors
										// for a particular TAM3 calorimeter.
									else if ( this.selectors[indexOnServer] != null )
									{
										useIndex = true;
									}
								}
								if ( useIndex )
								{
									selectOptions.Add( new Tam3ChannelIndex( indexOnServer, index ) );
								}
							}
						}
					}
				}
			}
			// call the reselect function
			if ( form != null )
			{
				// With a form open the form's selection is driven and it reports back through
				// selectionChanged; without one the selection is applied directly.
				this.form.setSelectedDevices( (Tam3ChannelIndex[]) selectOptions.ToArray(typeof(Tam3ChannelIndex)) );
			}
			else
			{
				this.selectionChanged((Tam3ChannelIndex[])selectOptions.ToArray(typeof(Tam3ChannelIndex)));
			}
		}

		internal bool getMultiSelect()
		{
			return this.multiSelect;
		}

		/// <summary>
		/// Repeats the constructor's matching against the current factory lists, but a
		/// selector-backed device counts only when it is a MultiCalorimeterDevice served by a
		/// MultiCalorimeterInterfaceSelectorFactory.
		/// </summary>
		public Device[] getSelectorDevices()
		{
			IDeviceInterfaceFactory[] tempFactories = DeviceInterfaceManager.getInterfaceFactories();
			IDeviceInterfaceSelectorFactory[] tempSelectorFactories = DeviceInterfaceUIManager.getInterfaceSelectorFactories();

			ArrayList devices = new ArrayList();
			for ( int i = 0 ; i < containedDevices.Length ; ++i )
			{
				bool factoryFound = false;
				// check devices against factories
				for ( int j = 0 ; j < tempFactories.Length ; ++j )
				{
					SubIdDeviceInterfaceCollection interfaceIds = tempFactories[j].CanCreateInterface(containedDevices[i], this.interfaceTypeId, this.capabilities, this.excludeInterfaces, this.wantedLock);
					if ( interfaceIds.Count > 0 )
					{
						devices.Add( containedDevices[i] );
						factoryFound = true;
						break;
					}
				}
				if ( !factoryFound )
				{
					// check devices against dev ui factories
					for ( int j = 0 ; j < tempSelectorFactories.Length ; ++j )
					{
						if ( tempSelectorFactories[j].CanSelectInterface( containedDevices[i], this.interfaceTypeId, this.capabilities, this.excludeInterfaces, this.wantedLock ) )
						{
							// see if this device is a multical device and thus is a multical selector factory.
							if ( this.containedDevices[i] is MultiCalorimeterDevice && tempSelectorFactories[j] is MultiCalorimeterInterfaceSelectorFactory )
							{
								// add the device
								devices.Add( containedDevices[i] );
								break;
							}
						}
					}
				}
			}
			Device[] returnArray = new Device[devices.Count];
			devices.CopyTo(returnArray);
			return returnArray;
		}

		public void addListener( IDeviceInterfaceSelectorListener listener)
		{
			this.listeners.Add( listener );
		}

		public void removeListener( IDeviceInterfaceSelectorListener listener)
		{
			this.listeners.Remove( listener );
		}

		// after the form is done, it calls this method.
		// also called from setSelectionData if there's no form
		internal void selectionChanged( Tam3ChannelIndex[] indices )
		{
			// Comparison is order-sensitive: the same channels in another order count as a change
			// and fire listeners.
			if ( indices.Length == this.selectedDeviceIndices.Length )
			{
				// indices and the current selection are the same length, see if the indices are all the same.
				bool same = true;
				for ( int i = 0 ; i < indices.Length ; ++i )
				{
					if ( !indices[i].Equals( this.selectedDeviceIndices[i] ) )
					{
						same = false;
						break;
					}
				}
				// if all the indices are the same, then encompass selection hasn't changed,
				// no need to fire an event
				if ( same )
				{
					return;
				}
			}
				// our selection sent us here, or our selection has changed, it's time to act.
				this.selectedInterfaces = new DeviceInterface[indices.Length];
				this.selectedDeviceIndices = new Tam3ChannelIndex[indices.Length];
				this.selectionData = new VectorValue();
				for ( int i = 0 ; i < indices.Length ; ++i )
				{
					Device device = null;
					Tam3ChannelIndex index = indices[i];
					// index.Channel is the position in containedDevices, as stored by
					// setSelectionData and the form.
					device = this.containedDevices[index.Channel];

					DeviceInterface deviceInterface = null;
					if ( factories[ index.Channel ] != null )
					{
						Device containedDevice = this.containedDevices[index.Channel];
						ServerConnection deviceConnection = DeviceTracker.Current.GetConnection( containedDevice );
						if ( containedDevice != null && deviceConnection != null )
						{
							ISubIdDeviceInterface idInterface = IdPrimaryDeviceInterface.Id;
							deviceInterface = factories[ index.Channel ].GetInterface( deviceConnection, this.containedDevices[ index.Channel ], idInterface, this.interfaceTypeId );
						}
					}
					else if ( selectors[ index.Channel ] != null )
					{
						deviceInterface = selectors[ index.Channel ].CreateDeviceInterface( index.SubChannel );
					}
					// If any channel cannot produce an interface the whole selection is discarded,
					// leaving empty arrays and null selectionData, and listeners are still
					// notified.
					if ( deviceInterface != null )
					{
						this.selectedInterfaces[i] = deviceInterface;
						this.selectedDeviceIndices[i] = index;
						DataSet thisValue = new DataSet();
						thisValue.setString("deviceId", device.IdDevice );
						thisValue.setInteger("subIndex", index.SubChannel );
						((VectorValue)selectionData).Add( thisValue );
					}
					else
					{
						// we must have no argument; it's nulled already up there.
						// break from the infernal loop.
						this.selectedInterfaces = new DeviceInterface[0];
						this.selectionData = null;
						this.selectedDeviceIndices = new Tam3ChannelIndex[0];
						break;
					}
				}
				foreach ( IDeviceInterfaceSelectorListener listener in this.listeners )
				{
					listener.selectionChanged( this );
				}
		}

		// - view-related

		public void show( ContainedViewContext viewContext )
		{
			try
			{
				if (form == null)
				{
					// The form is built once and reused; later calls only re-show the same viewer,
					// so the current selection is pushed to it only at creation.
					form = new Tam3ChannelSelectorForm( this, wantedLock );
					viewer = new ControlViewerWFC( form );
					// initialize the form's selector stuff
					form.initSelector( containedDevices, selectors, factories );
					form.setSelectedDevices(selectedDeviceIndices);
				}
				viewContext.showViewer( viewer );
			}
			catch (IllegalViewContextException e)
			{
				Unexpected.exception(e);
			}
		}

		public void hide()
		{}

		public bool IsUsingSelector(IDeviceInterfaceSelector other)
		{
			// Compared by Equals on each multical selector, so only selector-backed channels can
			// match.
			for ( int i = 0 ; i < this.selectors.Length ; ++i )
			{
				if ( this.selectors[i] != null && this.selectors[i].Equals( other ) )
				{
					return true;
				}
			}
			return false;
		}

		public bool IsUsingFactory(IDeviceInterfaceFactory factory, Device device)
		{
			for ( int i = 0 ; i < this.factories.Length ; ++i )
			{
				// A factory counts as used only together with the device it was chosen for, since
				// one factory can serve several channels.
				if ( this.factories[i] == factory && device == this.containedDevices[i] )
				{
					return true;
				}
			}
			return false;
		}

		public bool Equals(IDeviceInterfaceSelector other)
		{
			// weird circular dependency.. CalorimeterDevices want to get TAM3ChannelSelectors, and vice versa
			return false;
		}
	}
}
