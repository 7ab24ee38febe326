using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
    //-------------------------------------------------------------------------
    /// <summary>
    /// This is a utility class for  
    /// MultiCalorimeterDevice for observing and 
    /// tracking the calorimeters states.
    /// It was originally created to track the busy states.
    /// Later it was modified to track the "Vacant" state also.  
    /// </summary>
    //-------------------------------------------------------------------------
    internal class CalorimeterStateTracker : IDisposable
    {
        private MultiCalorimeterDevice device;
        private MultiCalorimeterDeviceCache deviceCache;
        private MultiCalControl calorimeterSelector;
        /// <summary>
        /// The bits to track, specified as an ORed set of MultiCalStates values.
        /// </summary>
        private MultiCalStateBits trackedBits;
        /// <summary>
        /// Internal array that hold the bits for each channel.
        /// </summary>
        private CalorimeterStateValues[] calorimeterStateValues;
        /// <summary>
        /// Whether the tracker is is currently enabled.
        /// </summary>
        private bool isEnabled;
        /// <summary>
        /// Event handler for the StateChanged event.
        /// </summary>
        private EventHandler stateChangedEvent;

        /// <summary>
        /// The cached state calculated for the last channel selection.
        /// </summary>
        private MultiCalStateBits cachedStateBits;
        /// <summary>
        /// Cached read only message string.
        /// </summary>
        private string cachedReadonlyMessage;
        /// <summary>
        /// A boolean indicating knowing whether the cach
        /// state above is valid or not. Ie knowing if the 
        /// selection has been changed agter the last 
        /// updating of cachedState.
        /// </summary>
        private bool areCachedStateBitsValid;

        //-----------------------------------------------------------------
        // State changed event
        //-----------------------------------------------------------------
        internal event EventHandler StateChanged
        {
            // The add accessor uses a compare-exchange loop. If another thread changes the
            // delegate between the read and the swap, the loop retries, so concurrent
            // subscriptions are not lost and no lock is needed.
            add
            {
                EventHandler origEventHandler;
                EventHandler newEventHandler;

                do
                {
                    origEventHandler = stateChangedEvent;
                    newEventHandler = (EventHandler)Delegate.Combine(origEventHandler, value);
                } while (origEventHandler != System.Threading.Interlocked.CompareExchange(ref stateChangedEvent, newEventHandler, origEventHandler));

            }
            // The same retry loop as in add, so concurrent removals cannot overwrite each other.
            remove
            {
                EventHandler origEventHandler;
                EventHandler newEventHandler;

                do
                {
                    origEventHandler = stateChangedEvent;
                    newEventHandler = (EventHandler)Delegate.Remove(origEventHandler, value);
                } while (origEventHandler != System.Threading.Interlocked.CompareExchange(ref stateChangedEvent, newEventHandler, origEventHandler));

            }
        }

        //--------------------------------------------------------
        /// <summary>
        /// Constructor with the target device, and
        /// the bits to track, specified as an ORed set 
        /// of MultiCalStates values. 
        /// </summary>
        //--------------------------------------------------------
        internal CalorimeterStateTracker(MultiCalorimeterDevice device, MultiCalControl calorimeterSelector, MultiCalStateBits trackedBits)
        {
            this.device = device;

            // This cast assumes the cache registered for this device is a
            // MultiCalorimeterDeviceCache; any other type throws InvalidCastException here.
            deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
            this.calorimeterSelector = calorimeterSelector;
            this.trackedBits = trackedBits;
            // Selection and permission handlers are attached for the whole lifetime, whatever
            // Enabled is. Only the stateData subscription depends on Enabled.
            calorimeterSelector.SelectionChanged += new EventHandler(calorimeterSelector_SelectionChanged);
            deviceCache.PermissionsChanged += new EventHandler(deviceCache_PermissionsChanged);
            try
            {
                VectorValue calorimeters = (VectorValue)deviceCache.GetValue("volatileData.publicData.stateData.calorimeters");
                // The channel count is fixed here, at construction. GetCalorimeterSetState later
                // ignores any selected index at or beyond this length.
                int calorimeterCount = calorimeters.Count;
                calorimeterStateValues = new CalorimeterStateValues[calorimeterCount];

                for (int channel = 0; channel < calorimeterCount; channel++)
                {
                    DataSet state = (DataSet)calorimeters[channel];
                    CalorimeterStateValues csv = new CalorimeterStateValues();
                    // Only the tracked bits get a BooleanValue. The untracked fields stay null, so
                    // they can never add a bit to the result.
                    if ((trackedBits & MultiCalStateBits.BitPerformingHeaterPulse) != 0)
                        csv.isPerformingHeaterPulse = (BooleanValue)state.getValueWeak("isPerformingHeaterPulse");
                    if ((trackedBits & MultiCalStateBits.BitCalibratingGain) != 0)
                        csv.isCalibratingGain = (BooleanValue)state.getValueWeak("isCalibratingGain");
                    if ((trackedBits & MultiCalStateBits.BitCalibratingHeaterGain) != 0)
                        csv.isCalibratingHeaterGain = (BooleanValue)state.getValueWeak("isCalibratingHeaterGain");
                    if ((trackedBits & MultiCalStateBits.BitCalibratingRawDyn) != 0)
                        csv.isCalibratingRawDyn = (BooleanValue)state.getValueWeak("isCalibratingRawDyn");
                    // isVacant is read for every channel, whatever trackedBits holds, because it
                    // decides whether BitDoingOtherStuff is set.
                    csv.isVacant = (BooleanValue)state.getValueWeak("isVacant");

                    calorimeterStateValues[channel] = csv;
                }
            }
            catch (DataSetException e)
            {
                // If the read fails, calorimeterStateValues may stay null or keep entries that
                // were never filled.
                Unexpected.exception(e);
            }
        }

        //---------------------------------------------------
        //
        /// <summary>
        /// An event handler for the PermissionsChanged event 
        /// of the device cache.  
        /// It discards the cashed state so that the new state
        /// is recalculated when the StateChanged event is fired, and
        /// calls the OnStateChanged() so that the host 
        /// observed the change of the state. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        //---------------------------------------------------
        private void deviceCache_PermissionsChanged(object sender, EventArgs e)
        {
            // A permission change can alter the read-only part of the result, so the cache is
            // dropped before listeners are told.
            areCachedStateBitsValid = false;
            OnStateChanged();
        }



        //----------------------------------------
        /// <summary>
        /// Gets or sets whether the tracker is enabled.
        /// </summary>
        //----------------------------------------
        internal bool Enabled
        {
            get { return isEnabled; }
            set
            {
                // Setting the same value twice does nothing, so the stateData handler is never
                // attached twice.
                if (isEnabled == value) return;

                isEnabled = value;
                if (isEnabled)
                {
                    // Enabling subscribes to state changes for the whole stateData region, so a
                    // change on any channel invalidates the cache.
                    deviceCache.GetValue("volatileData.publicData.stateData").ValueChanged.AddMainThread(state_ValueChanged);
                }
                else
                {
                    deviceCache.GetValue("volatileData.publicData.stateData").ValueChanged.Remove(state_ValueChanged);
                }
                // The cache is dropped on both transitions. While disabled, no state event would
                // have invalidated it.
                areCachedStateBitsValid = false;
            }
        }

        //----------------------------------------
        /// <summary>
        ///  Assuming that the number of channels to track
        ///   is equal to calorimeterStateValues.Length. 
        /// </summary>
        /// <returns></returns>
        //----------------------------------------
        internal int CalorimeterArrayLength
        {
            get { return calorimeterStateValues.Length; }
        }

        //----------------------------------------
        /// <summary>
        /// Returns whether the specified state variable is 
        /// defined and has a value of true, and return
        /// false otherwise.
        /// </summary>
        /// <param name="boolValue"></param>
        /// <returns></returns>
        //----------------------------------------
        private bool IsStateTrue(BooleanValue boolValue)
        {
            // A null value means the bit is not tracked or the variable was not found. An
            // undefined value, where Get returns null, also counts as false.
            if (boolValue == null) return false;
            CBoolean state = boolValue.Get();
            if (state == null) return false;
            return state.booleanValue();
        }

        //----------------------------------------
        /// <summary>
        /// Returns the combined bit flags from the states of the 
        /// calorimeters that are currently selected in the host control.
        /// </summary>
        /// <param name="readonlyMessage"></param>
        /// <returns></returns>
        //----------------------------------------
        internal MultiCalStateBits GetCalorimeterSetState(out string readonlyMessage)
        {
            // The cache can only be valid while enabled, because it is stored only when isEnabled
            // is true.
            if (areCachedStateBitsValid)
            {
                readonlyMessage = cachedReadonlyMessage;
                return cachedStateBits;
            }
            MultiCalStateBits all = MultiCalStateBits.None;
            int[] selected = calorimeterSelector.getSelectedIndices();
            // With no selection the result is None with no message, and it is not cached.
            if (selected == null)
            {
                readonlyMessage = null;
                return all;
            }

            StringBuilder readonlyMessageStr = null;
            for (int i = 0; i < selected.Length; i++)
            {
                int channel = selected[i];
                // Indices outside the tracked channel range are skipped without error.
                if (channel >= 0 && channel < calorimeterStateValues.Length)
                {
                    // A read-only channel still adds its busy bits below. BitReadonly is added on
                    // top of them.
                    if (!deviceCache.CanChangeChannelSetting(channel))
                    {
                        all |= MultiCalStateBits.BitReadonly;
                        // The header is written once, then channel numbers follow, separated by ",
                        // " and shown 1-based. For example, channels 0 and 2 give the header, then
                        // the "mc_ch#" text for 1, ", ", then the text for 3.
                        if (readonlyMessageStr == null)
                        {
                            readonlyMessageStr = new StringBuilder();
                            readonlyMessageStr.Append("You are not allowed to make changes to the following selected channel(s):\n");
                        }
                        else
                        {
                            readonlyMessageStr.Append(", ");
                        }
                        readonlyMessageStr.Append(string.Format(LabAssistantResources.GetDefaultString("mc_ch#"), channel + 1));
                    }
                    CalorimeterStateValues csv = calorimeterStateValues[channel];
                    MultiCalStateBits current = MultiCalStateBits.None;
                    if (csv.isPerformingHeaterPulse != null && IsStateTrue(csv.isPerformingHeaterPulse))
                        current |= MultiCalStateBits.BitPerformingHeaterPulse;
                    if (csv.isCalibratingGain != null && IsStateTrue(csv.isCalibratingGain))
                        current |= MultiCalStateBits.BitCalibratingGain;
                    if (csv.isCalibratingHeaterGain != null && IsStateTrue(csv.isCalibratingHeaterGain))
                        current |= MultiCalStateBits.BitCalibratingHeaterGain;
                    if (csv.isCalibratingRawDyn != null && IsStateTrue(csv.isCalibratingRawDyn))
                        current |= MultiCalStateBits.BitCalibratingRawDyn;
                    // BitDoingOtherStuff is set only when no tracked busy bit is set and the
                    // channel is not known to be vacant. A null or undefined isVacant counts as
                    // not vacant.
                    if (current == 0 && !IsStateTrue(csv.isVacant)) // Checking if the channel is vacant
                        current |= MultiCalStateBits.BitDoingOtherStuff;
                    // Bits are ORed across channels, so one selected channel with a bit sets that
                    // bit for the whole selection.
                    all |= current;
                }
            }
            if (readonlyMessageStr != null)
            {
                readonlyMessage = readonlyMessageStr.ToString();
            }
            else
            {
                readonlyMessage = null;
            }
            // The result is cached only while enabled. When disabled, each call recomputes, since
            // nothing would invalidate a cached value.
            if (isEnabled)
            {
                cachedReadonlyMessage = readonlyMessage;
                cachedStateBits = all;
                areCachedStateBitsValid = true;
            }
            return all;
        }

        //----------------------------------------
        /// <summary>
        /// An internal class that contains a value for each channel of 
        /// the state tracked variables.
        /// </summary>
        //----------------------------------------
        private class CalorimeterStateValues
        {
            internal BooleanValue isPerformingHeaterPulse;
            internal BooleanValue isCalibratingGain;
            internal BooleanValue isCalibratingHeaterGain;
            internal BooleanValue isCalibratingRawDyn;
            internal BooleanValue isVacant;
        }

        //----------------------------------------
        /// <summary>
        /// Raises the StateChanged event for the tracker.
        /// </summary>
        //----------------------------------------
        protected virtual void OnStateChanged()
        {
            // Copying the delegate to a local means a concurrent remove cannot null it between the
            // check and the call.
            EventHandler handler = stateChangedEvent;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        //----------------------------------------
        /// <summary>
        /// An event handler for the ValueChanged event of the 'state' subregion of the measurement set
        /// for each of the calorimeters.  It discards the cashed state and calls the
        /// OnStateChanged() so that the host message control will update the stop and pause buttons
        /// if a change has occurred.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        //----------------------------------------
        private void state_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Any change in stateData may change a busy or vacant flag, so the cached result is
            // dropped before listeners query again.
            areCachedStateBitsValid = false;
            OnStateChanged();
        }

        //---------------------------------------------------
        //
        /// <summary>
        /// An event handler for the SelectionChanged event 
        /// of the calorimeter selector.  
        /// It discards the cashed state so that the new state
        /// is recalculated when the StateChanged event is fired, and
        /// calls the OnStateChanged() so that the host 
        /// observed the change of the state. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        //---------------------------------------------------
        private void calorimeterSelector_SelectionChanged(object sender, EventArgs e)
        {
            // A new selection covers different channels, so the cached result no longer applies.
            areCachedStateBitsValid = false;
            OnStateChanged();
        }


        //----------------------------------------
        /// <summary>
        /// Handles cleaning up of event handlers when an instance 
        /// is being destroyed.
        /// </summary>
        //----------------------------------------
        public void Dispose()
        {
            Enabled = false;
            calorimeterSelector.SelectionChanged -= calorimeterSelector_SelectionChanged;
            deviceCache.PermissionsChanged -= deviceCache_PermissionsChanged;
        }
    }
}
