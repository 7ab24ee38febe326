/*
 * Lets a user pick one or more calorimeter channels of a TAMAir device and turns those picks into
 * device interfaces. The constructor fetches the device's cache once, and
 * GetSelectableInterfacesInfo and CreateDeviceInterface read channel lock states and permissions
 * from it. The selection is held in selectedIndices as zero-based channel indices.
 * setSelectionData can restore it from stored data before any UI exists, and show later builds the
 * form lazily and copies that selection into it. From then on, user changes arrive through
 * calorimeterSelector_selectionChanged, which updates selectedIndices and notifies each registered
 * listener, who can then call getSelectedInterfaces or getSelectionData.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    using system = System;
    using System.Collections;
    using System.Windows.Forms;

    using GaltaVan.DataSets;
    using GaltaVan.UI;
    using GaltaVan.Util;
    using GaltaVan.LabAssistant.Devices;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;
    using GaltaVan.Viewers;
    using GaltaVan.Viewers.Wfc;
    using GaltaVan.LabAssistant.Security;

    /// <summary>
    /// Interface selector for a TAMAir calorimeter.
    /// </summary>
    public class TAMAirCalorimeterDeviceSelector : IDeviceInterfaceSelector, system.IDisposable
    {
        private ServerConnection connection;
        private TAMAirDevice device;
        /// <summary>
        /// Looked up once in the constructor and cast to TAMAirDeviceCache, so the cast throws
        /// InvalidCastException if the manager returns another cache type. All lock state and
        /// permission queries in this class go through it.
        /// </summary>
        private TAMAirDeviceCache deviceCache;
        /// <summary>
        /// Stays null until the first show call, as does viewer; viewer being non-null is what
        /// tells show that the form was already built.
        /// </summary>
        private TAMAirCalorimeterSelectorForm form;
        private Viewer viewer;
        /// <summary>
        /// Untyped list of IDeviceInterfaceSelectorListener objects, notified in the order they
        /// were added.
        /// </summary>
        private ArrayList listeners = new ArrayList();
        private bool multiSelect;
        private DeviceInterfaceLockType wantedLock;
        /// <summary>
        /// Zero-based channel indices of the current selection. Null means nothing is selected yet,
        /// and getSelectedInterfaces and getSelectionData then return null as well.
        /// </summary>
        private int[] selectedIndices;
        private int[] excludeChannels;
        /// <summary>
        /// Same object as form.calorimeterSelector, set in show where its mode and SelectionChanged
        /// handler are wired.
        /// </summary>
        private TAMAirCalorimeterSelector selector;

        /// <summary>
        /// Creates a new TAMAir calorimeter device interface selector.
        /// </summary>
        /// <param name="connection">The connection to the device.</param>
        /// <param name="device">The monitored device.</param>
        /// <param name="multiSelect">Whether to enable multi-select or not.</param>
        /// <param name="wantedLock">The wanted lock status of the calorimeters.</param>
        /// <param name="excludeChannels">The calorimeter channels which cannot be selected.</param>
        public TAMAirCalorimeterDeviceSelector(ServerConnection connection, TAMAirDevice device, bool multiSelect, DeviceInterfaceLockType wantedLock, int[] excludeChannels)
        {
            this.connection = connection;
            this.device = device;
            this.deviceCache = (TAMAirDeviceCache)GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(device);
            this.multiSelect = multiSelect;
            this.wantedLock = wantedLock;
            // Stored as given rather than copied, so later changes to the caller's array show up
            // in the form and in Equals.
            this.excludeChannels = excludeChannels;
        }

        /// <summary>
        /// Get the information about all calorimeter channels.
        /// </summary>
        public SelectableTAMAirCalInterfaceInfo[] GetSelectableInterfacesInfo()
        {
            // The channel count comes from the lock state array. The permission array is indexed
            // with the same i, so it must be at least as long.
            ReaderWriterLockState[] states = deviceCache.GetChannelLockStates();
            // A write lock requires permission to change channel settings; any other wanted lock
            // type only requires view permission.
            bool[] available = (wantedLock == DeviceInterfaceLockType.write) ? deviceCache.GetCanChangeChannelSettings() : deviceCache.GetCanViewChannels();
        
            SelectableTAMAirCalInterfaceInfo[] infoSet = new SelectableTAMAirCalInterfaceInfo[states.Length];
            for (int i = 0; i < states.Length; i++)
            {
                SelectableTAMAirCalInterfaceInfo info = new SelectableTAMAirCalInterfaceInfo();
                info.Disabled = !available[i];
                info.Index = i;
                // Locked is true for any state other than Writeable, while WriteLocked is true
                // only for the Locked state, so a channel can be Locked without being WriteLocked.
                info.Locked = states[i] != ReaderWriterLockState.Writeable;
                info.WriteLocked = states[i] == ReaderWriterLockState.Locked;
                // Names are one-based: channel index 0 of a device with short name X becomes X:1.
                info.ShortName = this.device.ShortName + ":" + (i + 1);
                info.FullName = this.device.FullName + ":" + (i + 1);
                infoSet[i] = info;
            }

            return infoSet;
        }

        /// <summary>
        /// Returns a new interface only when the channel's cached lock state is Writeable. Every
        /// other state yields null, so callers must check the result.
        /// </summary>
        public DeviceInterface CreateDeviceInterface(int index)
        {
            if (deviceCache.GetChannelLockState(index) == ReaderWriterLockState.Writeable)
                return new TAMAirCalorimeterInterface(this.connection, this.device, index);

            return null;
        }

        #region IDeviceInterfaceSelector Members
        //---------------------IDeviceInterfaceSelector------------------------

        public DeviceInterface[] getSelectedInterfaces()
        {
            // Each call builds fresh interface objects from the stored indices; unlike
            // CreateDeviceInterface, there is no lock state check here.
            if (selectedIndices != null)
            {
                DeviceInterface[] interfaces = new DeviceInterface[selectedIndices.Length];
                for (int i = 0; i < selectedIndices.Length; i++)
                {
                    interfaces[i] = new TAMAirCalorimeterInterface(this.connection, this.device, selectedIndices[i]);
                }
                return interfaces;
            }

            return null;
        }

        public GaltaVan.DataSets.Value getSelectionData()
        {
            if (selectedIndices != null)
            {
                // Wraps the indices in an IntegerVectorValue, the only type setSelectionData
                // accepts, so the two calls round-trip.
                return new GaltaVan.DataSets.IntegerVectorValue(selectedIndices);
            }

            return null;
        }

        public void setSelectionData(GaltaVan.DataSets.Value selectionData, string[] allowedDeviceInterfaces)
        {
            // Values of any other type, including null, are ignored and leave the selection
            // unchanged.
            if (selectionData is GaltaVan.DataSets.IntegerVectorValue)
            {
                IntVector newSelectedIndices = new IntVector();
                GaltaVan.DataSets.IntegerVectorValue v = (GaltaVan.DataSets.IntegerVectorValue)selectionData;
                for (int i = 0; i < v.Count; i++)
                {
                    int index = v[i];
                    // A null allowed list keeps every index. Otherwise an index is kept only if
                    // its interface identifier exactly matches an entry by string Equals. Example:
                    // indices [0, 2] with a list that holds only channel 2's identifier give [2].
                    if (allowedDeviceInterfaces != null)
                    {
                        // A throwaway interface is built just to obtain this channel's identifier
                        // string.
                        DeviceInterface di = new TAMAirCalorimeterInterface(this.connection, this.device, index);
                        bool allowed = false;
                        string interfaceIdentifier = di.getIdentifier();
                        for (int j = 0; j < allowedDeviceInterfaces.Length; j++)
                        {
                            if (allowedDeviceInterfaces[j].Equals(interfaceIdentifier)) 
                            {
                                allowed = true;
                                break;
                            }
                        }
                        if (allowed)
                        {
                            newSelectedIndices.Add(index);
                        }
                    }
                    else
                    {
                        newSelectedIndices.Add(index);
                    }
                }

                // Once the form exists, the new indices go to the on-screen selector and
                // selectedIndices is not touched here; in this class it then changes only through
                // calorimeterSelector_selectionChanged.
                if (form != null)
                {
                    form.calorimeterSelector.setSelectedIndices(newSelectedIndices.ToArray());
                }
                else
                {
                    selectedIndices = newSelectedIndices.ToArray();
                }
            }
        }

        public GaltaVan.LabAssistant.Devices.Device[] getSelectorDevices()
        {
            // Always null: this selector reports no devices of its own.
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

        /// <summary>
        /// Handler connected to the selector's SelectionChanged event.
        /// </summary>
        /// <param name="source">The calorimeter selector.</param>
        /// <param name="e">Event arguments.</param>
        private void calorimeterSelector_selectionChanged(object source, system.EventArgs e)
        {
            // The source must be an ImageElementSelector or the cast throws. selectedIndices is
            // replaced before any listener runs, so listeners can read the new state back from
            // this object.
            ImageElementSelector calorimeterSelector = (ImageElementSelector)source;
            selectedIndices = calorimeterSelector.getSelectedElements();
            for (int i = 0; i < listeners.Count; i++)
            {
                IDeviceInterfaceSelectorListener listener = (IDeviceInterfaceSelectorListener)listeners[i];
                listener.selectionChanged(this);
            }
        }

        public void show(ContainedViewContext viewContext)
        {
            try
            {
                if (viewer == null)
                {
                    form = new TAMAirCalorimeterSelectorForm(device, multiSelect, wantedLock, excludeChannels);
                    selector = form.calorimeterSelector;
                    selector.SelectionMode = multiSelect ? ElementSelectionMode.Multi : ElementSelectionMode.Single;

                    // The handler is attached before a stored selection is restored, so a
                    // SelectionChanged raised while restoring is also handled.
                    selector.SelectionChanged +=
                        new system.EventHandler(calorimeterSelector_selectionChanged);
                    if (selectedIndices != null)
                    {
                        selector.setSelectedIndices(selectedIndices);
                    }

                    // Setting viewer marks the form as built, so later show calls only redisplay
                    // it.
                    viewer = new ControlViewerWFC(form);

                }

                viewContext.showViewer(viewer);
            }
            catch (IllegalViewContextException ex)
            {
                // An unusable view context is reported through Unexpected instead of being thrown
                // to the caller.
                Unexpected.exception(ex);
            }
        }

        public void hide()
        {
        }

        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // Drops the viewer and disposes the form if show ever built it.
            this.viewer = null;
            if (this.form != null)
            {
                this.form.Dispose();
            }
        }
        #endregion


        #region Code maintained my Solution Assistant
        // Hidden methods

        public bool IsUsingSelector(IDeviceInterfaceSelector other)
        {
            // This method and IsUsingFactory always return false for this selector.
            return false;
        }

        public bool IsUsingFactory(IDeviceInterfaceFactory factory, Device device)
        {
            return false;
        }
        #endregion
        //---------IEquals ------------------------

        /// <summary>
        /// Check whether two device interface selectors are equal. This method
        /// is used for example when removing device interface selectors to avoid
        /// duplicate members.
        /// 
        /// <para>
        /// Note that this method only handles relatively simple device selectors.
        /// For more complex ones, many possible errors may occur, especially
        /// if the complex selectors also implement the factory.
        /// </para>
        /// 
        /// </summary>
        /// <param name="other">The other device interface selector.</param>
        /// <returns>
        /// True if the specifed device interface selector is equal to this one.
        /// </returns>
        public bool Equals(IDeviceInterfaceSelector other)
        {
            TAMAirCalorimeterDeviceSelector tamAirCalorimeterDeviceSelector =
                other as TAMAirCalorimeterDeviceSelector;
            // Selectors differ if the other one is not this class, or if device (compared with
            // ==), multiSelect or wantedLock differ. The current selection is not part of the
            // comparison.
            if ((tamAirCalorimeterDeviceSelector == null) ||
                !(device == tamAirCalorimeterDeviceSelector.device) ||
                (multiSelect != tamAirCalorimeterDeviceSelector.multiSelect) ||
                (wantedLock != tamAirCalorimeterDeviceSelector.wantedLock))
                return false;

            // Arrays of equal length are compared element by element, and any mismatch returns
            // false; matching contents return true. Otherwise the final check uses reference
            // equality, so only both null or the same array returns true.
            if (excludeChannels != null &&
                tamAirCalorimeterDeviceSelector.excludeChannels != null &&
                excludeChannels.Length == tamAirCalorimeterDeviceSelector.excludeChannels.Length )
            {
                // The comparison is order-sensitive: {1, 3} matches {1, 3}, but {1, 3} does not
                // match {3, 1}.
                for (int i = 0; i < excludeChannels.Length; i++)
                {
                    if (excludeChannels[i] !=
                        tamAirCalorimeterDeviceSelector.excludeChannels[i] )
                        return false; 
                }
                return true;
            }
            return excludeChannels == tamAirCalorimeterDeviceSelector.excludeChannels;
        }
    }

    /// <summary>
    /// Plain data row for one channel, filled by GetSelectableInterfacesInfo. Index is zero-based,
    /// while ShortName and FullName carry the one-based channel number.
    /// </summary>
    public class SelectableTAMAirCalInterfaceInfo
    {
        public int Index;
        public string ShortName;
        public string FullName;
        public bool Locked;
        public bool WriteLocked;
        public bool Disabled;
    }
}
