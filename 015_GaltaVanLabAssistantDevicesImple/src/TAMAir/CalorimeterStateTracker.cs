using System;
using System.Text;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir {

	/// <summary>
	/// Tracks state of calorimeter globally (for all calorimeters) and per calorimeter, and
	/// provides a method for determining if the state is in a subset of interest.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The CalorimeterStateTracker determines state by examining the state of the device,
	/// the state of all calorimeters and the state of calorimeters in a specified subset
	/// of calorimeters. It is then possible to ask about each of these (this should be
	/// avoided) or it is possible to ask if the state of the specified subset is in any
	/// of a specified subset of states (this is the preferred method). This allows for
	/// quick and efficient interpretation of the state of the calorimeter set.
	/// </para>
	/// </remarks>
	internal class CalorimeterStateTracker : IDisposable {
		private readonly TAMAirDevice m_device;
		private readonly TAMAirDeviceCache m_deviceCache;
		private readonly TAMAirCalControl m_calorimeterSelector;

		private TAMAirCalStateBits m_trackedBits;

		private class CalorimeterStateValues {
			internal BooleanValue isPerformingHeaterPulse;
			internal BooleanValue isCalibratingGain;
			internal BooleanValue isCalibratingRawDyn;
			internal BooleanValue isVacant;
		}
		private CalorimeterStateValues[] m_calorimeterStateValues;

		private bool m_isEnabled;

		/// <summary>
		/// Event indicating that one of the states has changed.
		/// </summary>
		/// <remarks>
		/// <para>
		/// States that may be tracked are (in ascending order of significance):
		/// <list type="bullet">
		/// <item><term>Vacant</term><description>A specified calorimeter is vacant.</description></item>
		/// <item><term>Performing Heater Pulse</term><description>The device is performing a heater pulse calibration</description></item>
		/// <item><term>Calibrating Gain or raw dyn</term><description>The device is performing a gain or raw dyn calibration (may be passive).</description></item>
		/// <item><term>Doing Something</term><description>Catch-all for active tasks that aren't listed above. Only detected by elimination.</description></item>
		/// </list>
		/// </para>
		/// </remarks>
		internal event EventHandler StateChanged;

		internal CalorimeterStateTracker(TAMAirDevice device, TAMAirCalControl calorimeterSelector,
		  TAMAirCalStateBits trackedBits)
			: base() {
			m_device = device;
			m_deviceCache = (TAMAirDeviceCache)DeviceCacheManager.GetDeviceCache(device);

			m_calorimeterSelector = calorimeterSelector;
			m_trackedBits = trackedBits;

			calorimeterSelector.SelectionChanged += new EventHandler(calorimeterSelector_SelectionChanged);
			m_deviceCache.PermissionsChanged += new EventHandler(deviceCache_PermissionsChanged);

			// If the data set lookup throws, the array and the global flag values may stay null,
			// and later calls to Enabled or GetCalorimeterSetState would fail on them.
			try {
				VectorValue calorimeterStateValues = (VectorValue)m_deviceCache.GetValue("volatileData.publicData.stateData.calorimeters");
				int count = calorimeterStateValues.Count;
				m_calorimeterStateValues = new CalorimeterStateValues[count];
				for (int i = 0; i < count; ++i) {
					DataSet calorimeterState = (DataSet)calorimeterStateValues[i];
					CalorimeterStateValues csv = new CalorimeterStateValues();
					// Per-calorimeter values are looked up only for tracked bits. Untracked ones
					// stay null, and GetCalorimeterSetState skips them.
					if ((trackedBits & TAMAirCalStateBits.BitPerformingHeaterPulse) != 0) {
						csv.isPerformingHeaterPulse = (BooleanValue)calorimeterState.getValueWeak("isPerformingHeaterPulse");
					}
					if ((trackedBits & TAMAirCalStateBits.BitCalibratingGain) != 0) {
						csv.isCalibratingGain = (BooleanValue)calorimeterState.getValueWeak("isCalibratingGain");
					}
					if ((trackedBits & TAMAirCalStateBits.BitCalibratingRawDyn) != 0) {
						csv.isCalibratingRawDyn = (BooleanValue)calorimeterState.getValueWeak("isCalibratingRawDyn");
					}
					// Vacancy is always looked up, because it decides whether an idle channel is
					// reported as doing other work.
					csv.isVacant = (BooleanValue)calorimeterState.getValueWeak("isVacant");
					m_calorimeterStateValues[i] = csv;
				}
				// Cache passive calibration state values.
				m_isCalibratingGainValue = (BooleanValue)m_deviceCache.GetValue("volatileData.publicData.stateData.isCalibratingGain");
				m_isCalibratingRawDynValue = (BooleanValue)m_deviceCache.GetValue("volatileData.publicData.stateData.isCalibratingRawDyn");

			} catch (DataSetException e) {
				GaltaVan.Util.Unexpected.exception(e);
			}
		}

		private void deviceCache_PermissionsChanged(object sender, EventArgs e) {
			m_areCachedStateBitsValid = false;
			OnStateChanged();
		}

		internal bool Enabled {
			get {
				return m_isEnabled;
			}
			set {
				if (m_isEnabled == value) {
					return;
				}
				m_isEnabled = value;
				if (m_isEnabled) {
					// Subscribing to the whole stateData value and to the two global flags lets
					// any state change invalidate the cache and raise StateChanged.
					m_deviceCache.GetValue("volatileData.publicData.stateData").ValueChanged.AddMainThread(new ValueChangedEventHandler(state_ValueChanged));
					m_isCalibratingGainValue.ValueChanged.AddMainThread(new ValueChangedEventHandler(state_ValueChanged));
					m_isCalibratingRawDynValue.ValueChanged.AddMainThread(new ValueChangedEventHandler(state_ValueChanged));
				} else {
					m_deviceCache.GetValue("volatileData.publicData.stateData").ValueChanged.Remove(new ValueChangedEventHandler(state_ValueChanged));
					m_isCalibratingGainValue.ValueChanged.Remove(new ValueChangedEventHandler(state_ValueChanged));
					m_isCalibratingRawDynValue.ValueChanged.Remove(new ValueChangedEventHandler(state_ValueChanged));
				}
				// The cache is cleared on both transitions, because no change notifications arrive
				// while disabled.
				m_areCachedStateBitsValid = false;
			}
		}

		internal int CalorimeterArrayLength {
			get {
				return m_calorimeterStateValues.Length;
			}
		}

		/// <summary>
		/// Treats a missing value and an unset value as false.
		/// </summary>
		private bool IsStateTrue(BooleanValue boolValue) {
			if (boolValue == null)
				return false;
			CBoolean value = boolValue.Get();
			if (value == null)
				return false;
			return value.booleanValue();
		}

		// Cached readonly values.
		private TAMAirCalStateBits m_cachedStateBits;
		private string m_cachedReadonlyMessage;
		private bool m_areCachedStateBitsValid;
		private BooleanValue m_isCalibratingGainValue;
		private BooleanValue m_isCalibratingRawDynValue;

		/// <summary>
		/// Answers from the cache while it is valid. The cache is cleared by selection, permission
		/// and state changes, and by toggling Enabled; it is only filled while enabled, because
		/// only then are the state change handlers attached.
		/// </summary>
		internal TAMAirCalStateBits GetCalorimeterSetState(out string readonlyMessage) {
			if (m_areCachedStateBitsValid) {
				readonlyMessage = m_cachedReadonlyMessage;
				return m_cachedStateBits;
			}
			TAMAirCalStateBits stateBits = TAMAirCalStateBits.None;
			int[] calorimeters = m_calorimeterSelector.getSelectedIndices();
			// With no selection reported the result is None and no message, and nothing is cached.
			if (calorimeters == null) {
				readonlyMessage = null;
				return stateBits;
			}
			StringBuilder builder = null;
			for (int i = 0; i < calorimeters.Length; ++i) {
				int calIndex = calorimeters[i];
				// Indices outside the cached calorimeter array are skipped, so they contribute
				// neither state bits nor a readonly entry.
				if (calIndex >= 0 && calIndex < m_calorimeterStateValues.Length) {
					if (!m_deviceCache.CanChangeChannelSetting(calIndex)) {
						stateBits |= TAMAirCalStateBits.BitReadonly;
						if (builder == null) {
							builder = new StringBuilder();
							builder.Append("You are not allowed to make changes to the following selected channel(s):\n");
						} else {
							builder.Append(", ");
						}
						// Channel numbers are shown one-based, so index 0 is formatted as channel
						// 1.
						builder.Append(String.Format(LabAssistantResources.GetDefaultString("mc_ch#"), (calIndex + 1)));
					}
					CalorimeterStateValues calorimeterState = m_calorimeterStateValues[calIndex];
					TAMAirCalStateBits stateBitsForCalorimeter = TAMAirCalStateBits.None;
					if (calorimeterState.isPerformingHeaterPulse != null &&
						  IsStateTrue(calorimeterState.isPerformingHeaterPulse)) {
						stateBitsForCalorimeter |= TAMAirCalStateBits.BitPerformingHeaterPulse;
					}
					if (calorimeterState.isCalibratingGain != null &&
						  IsStateTrue(calorimeterState.isCalibratingGain)) {
						stateBitsForCalorimeter |= TAMAirCalStateBits.BitCalibratingGain;
					}
					if(calorimeterState.isCalibratingRawDyn != null &&
						IsStateTrue(calorimeterState.isCalibratingRawDyn)) {
						stateBitsForCalorimeter |= TAMAirCalStateBits.BitCalibratingRawDyn;
					}
					// A tracked calorimeter bit on its own marks an active calibration on this
					// channel. Any other combination, including no bits at all, counts the global
					// flag as a passive calibration for this channel.
					if (m_isCalibratingGainValue.GetRaw() && stateBitsForCalorimeter != TAMAirCalStateBits.BitCalibratingGain) {
						// passive gain calibration
						stateBitsForCalorimeter |= TAMAirCalStateBits.BitPassiveActive;
					}
					if (m_isCalibratingRawDynValue.GetRaw() && stateBitsForCalorimeter != TAMAirCalStateBits.BitCalibratingRawDyn) {
						// passive raw dyn calibration
						stateBitsForCalorimeter |= TAMAirCalStateBits.BitPassiveActive;
					}
					// Only an occupied channel showing no known activity is reported as doing
					// something else. A vacant, idle channel adds no bits.
					if (stateBitsForCalorimeter == TAMAirCalStateBits.None &&
						  !IsStateTrue(calorimeterState.isVacant)) {
						// Something is going on and we don't know what it is.
						stateBitsForCalorimeter |= TAMAirCalStateBits.BitDoingOtherStuff;
					}
					stateBits |= stateBitsForCalorimeter;
				}
			}
			// The message is null when every selected channel can be edited. Callers can test for
			// null rather than for BitReadonly alone.
			if (builder != null) {
				readonlyMessage = builder.ToString();
			} else {
				readonlyMessage = null;
			}
			if (m_isEnabled) {
				m_cachedReadonlyMessage = readonlyMessage;
				m_cachedStateBits = stateBits;
				m_areCachedStateBitsValid = true;
			}
			return stateBits;
		}

		protected virtual void OnStateChanged() {
			EventHandler eh = StateChanged;
			if (eh != null)
				eh(this, EventArgs.Empty);
		}

		private void state_ValueChanged(object sender, ValueChangedEventArgs e) {
			m_areCachedStateBitsValid = false;
			OnStateChanged();
		}

		private void calorimeterSelector_SelectionChanged(object sender, EventArgs e) {
			m_areCachedStateBitsValid = false;
			OnStateChanged();
		}

		#region IDisposable Members

		/// <summary>
		/// Detaches the value handlers (through Enabled = false), the selector and the permissions
		/// handler.
		/// </summary>
		public void Dispose() {
			Enabled = false;
			m_calorimeterSelector.SelectionChanged -= new EventHandler(calorimeterSelector_SelectionChanged);
			m_deviceCache.PermissionsChanged -= new EventHandler(deviceCache_PermissionsChanged);
		}
		#endregion
	}
}
