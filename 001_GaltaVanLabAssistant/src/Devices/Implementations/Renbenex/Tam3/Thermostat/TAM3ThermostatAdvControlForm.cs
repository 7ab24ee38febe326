/*
 * Embeds per-topic settings forms for a thermostat device and lets the user assign other devices
 * from the same server connection to its channels. On the first tab a list box picks a topic, and
 * a timer defers building the matching settings form, which is created once, cached in a field,
 * docked into a panel and disposed with this form. The second tab has four channel combo boxes and
 * one single-container combo box, all filled from the device list of the server connection that
 * holds this device. User edits flow through transferContainedDevices into the device, and device
 * or tracker events flow back through updateDeviceLists. A counter mutes the combo-box handlers
 * while the code changes selections itself, and DisplayStateChanged must get visible and hidden
 * calls in pairs so event subscriptions are added and removed together.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	using System;
	using System.Xml.Serialization;
	using GaltaVan.DataSets;

	public class TAM3ThermostatAdvControlForm : System.Windows.Forms.Form, GaltaVan.DataSets.IValueProvider
	{
		private const double TIME_AXIS_RANGE = 3600.0;

		/// <summary>
		/// Each settings form below stays null until its topic is first selected, and is then
		/// reused on later selections.
		/// </summary>
		internal FineHeaterSettingsForm fineHeaterSettingsForm;
		internal BathRTSettingsForm bathRTSettingsForm;
		internal CouplerSettingsForm couplerSettingsForm;
		internal PlatinumSettingsForm platinumSettingsForm;
		internal BoxNtcSettingsForm boxNtcSettingsForm;
		internal HarmonicForm harmonicForm;
		private DriftModePage driftModePage;
		internal SupervisorSettingsForm supervisorSettingsForm;
		internal OverflowPumpForm overflowPumpForm;
		internal PumpForm pumpForm;
		internal VacuumPumpPage vacuumPumpPage;
		internal PressureSensorSettingsPage pressureSensorPage;
		internal PreThermostatForm prethermostatForm;
		private TemperatureRangeCalibrationPage3 temperatureRangePage;
		internal RegulationParsForm regulationParametersForm;

		internal ManageHeatflowCalibrationsForm manageHeatflowCalibrationsForm;
		internal FlashSetupForm flashSetupForm;
		/// <summary>
		/// Each m_index field holds the list-box position that Items.Add returned for its topic;
		/// updateAdvSettingsSubForm compares the selected index against these fields.
		/// </summary>
		private int m_indexFineHeaterSettings;
		private int m_indexBathRTSettings;
		private int m_indexCouplerSettings;
		private int m_indexPlatinumSettings;
		private int m_indexBoxNTCSettings;
		private int m_indexHarmonic;
		private int m_indexDriftMode;
		private int m_indexSupervisorSettings;
		private int m_indexOverflowPump;
		private int m_indexCirculationPump;
		private int m_indexVacuumPump;
		private int m_indexPressureSensor;
		private int m_indexPrethermostat;
		private int m_indexTemperatureRangeCalibration;
		private int m_indexRegulationParameters;
		private int m_indexHeatflowCalibration;
		private int m_indexFlash;
		protected TAM3ThermostatDevice device;
		/// <summary>
		/// Cache for this device; GetValue reads from it.
		/// </summary>
		private ThermostatDeviceCache deviceCache;

		/// <summary>
		/// Order matters: the first four entries are channels 1 to 4 and transferContainedDevices
		/// reads only those, and the fifth is the single-container box.
		/// </summary>
		private System.Windows.Forms.ComboBox[] deviceLists;

		private bool m_transferringDevices = false;

		private GaltaVan.LabAssistant.Devices.Device[] devices;
		public GaltaVan.LabAssistant.Devices.Device[] selectedDevices;

		private System.Windows.Forms.Panel advSettingsContainer;
		private System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

		
		/// <summary>
		/// Nesting counter, not a flag: updateDeviceLists raises it and then calls
		/// updateDeviceSelection, which raises it again. While it is above zero,
		/// transferContainedDevices returns at once, so selections set by code are not written back
		/// to the device.
		/// </summary>
		private int updatingDevices = 0;

		/// <summary>
		/// Devices whose NameChanged event this form is subscribed to; MonitorDevices swaps the
		/// set.
		/// </summary>
		private GaltaVan.LabAssistant.Devices.Device[] monitoredDevices = new GaltaVan.LabAssistant.Devices.Device[0];
		/// <summary>
		/// Last list of ListEntry items loaded into the combo boxes, with the no-device entry at
		/// index 0; used to skip reloading when nothing changed.
		/// </summary>
		private System.Collections.ArrayList currentDeviceSet = new System.Collections.ArrayList();


		public TAM3ThermostatAdvControlForm(GaltaVan.LabAssistant.Devices.Device device)
		{
			// The cast fails at once for any device that is not a TAM3ThermostatDevice.
			this.device = (TAM3ThermostatDevice)device;
			deviceCache = (ThermostatDeviceCache)GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(device);


			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Must run after InitializeComponent has created the combo boxes and before
			// updateDeviceLists, which fills every box in this array.
			deviceLists = new System.Windows.Forms.ComboBox[] {ch1Device, ch2Device, ch3Device, ch4Device, singleDevice };
			selectedDevices = new GaltaVan.LabAssistant.Devices.Device[deviceLists.Length];
			updateDeviceLists();
			updateDeviceSelection();
			// The designer already adds the same topic names; they are cleared and added again
			// here so that each position is captured in its index field.
			advSettingSelector.Items.Clear();
			m_indexFineHeaterSettings = advSettingSelector.Items.Add("Fine heater");
			m_indexBathRTSettings = advSettingSelector.Items.Add("Bath rT");
			m_indexCouplerSettings = advSettingSelector.Items.Add("Coupler");
			m_indexPlatinumSettings = advSettingSelector.Items.Add("Platinum");
			m_indexBoxNTCSettings = advSettingSelector.Items.Add("Box Ntc");
			m_indexHarmonic = advSettingSelector.Items.Add("Harmonic");
			m_indexDriftMode = advSettingSelector.Items.Add("Drift Mode");
			m_indexSupervisorSettings = advSettingSelector.Items.Add("Supervisor");
			m_indexOverflowPump = advSettingSelector.Items.Add("Overflow pump");
			m_indexCirculationPump = advSettingSelector.Items.Add("Circulation pump");
			m_indexVacuumPump = advSettingSelector.Items.Add("Vacuum pump");
			m_indexPressureSensor = advSettingSelector.Items.Add("Pressure sensor");
			m_indexPrethermostat = advSettingSelector.Items.Add("Prethermostat");
			m_indexTemperatureRangeCalibration = advSettingSelector.Items.Add("Full system calibration");
			m_indexRegulationParameters = advSettingSelector.Items.Add("Regulation parameters");
			m_indexHeatflowCalibration = advSettingSelector.Items.Add("Heatflow calibration");
			m_indexFlash = advSettingSelector.Items.Add("Flash");
			advSettingSelector.SelectedIndex = m_indexFineHeaterSettings;



			updateAdvSettingsSubForm();

		}

		/// <summary>
		/// Maps the selected topic to its cached form, creating it on first use, and swaps it into
		/// the panel. The index comparisons are separate ifs, but the index fields are distinct, so
		/// at most one branch matches. Any failure is reported through DeviceExceptionManager
		/// instead of being thrown.
		/// </summary>
		private void updateAdvSettingsSubForm()
		{
			try
			{
				using (GaltaVan.UI.LengthyOperation lengthyOp = GaltaVan.UI.LengthyOperation.Begin(this))
				{
					System.Windows.Forms.Form newSubForm = null;
					int selectedIndex = advSettingSelector.SelectedIndex;
					if (selectedIndex == m_indexFineHeaterSettings)
					{
						if (fineHeaterSettingsForm == null)
						{
							fineHeaterSettingsForm = new FineHeaterSettingsForm(device);
						}
						newSubForm = fineHeaterSettingsForm;
					}
					if (selectedIndex == m_indexBathRTSettings)
					{
						if (bathRTSettingsForm == null)
						{
							bathRTSettingsForm = new BathRTSettingsForm(device);
						}
						newSubForm = bathRTSettingsForm;
					}
					if (selectedIndex == m_indexCouplerSettings)
					{
						if (couplerSettingsForm == null)
						{
							couplerSettingsForm = new CouplerSettingsForm(device);
						}
						newSubForm = couplerSettingsForm;
					}
					if (selectedIndex == m_indexPlatinumSettings)
					{
						if (platinumSettingsForm == null)
						{
							platinumSettingsForm = new PlatinumSettingsForm(device);
						}
						newSubForm = platinumSettingsForm;
					}
					if (selectedIndex == m_indexBoxNTCSettings)
					{
						if (boxNtcSettingsForm == null)
						{
							boxNtcSettingsForm = new BoxNtcSettingsForm(device);
						}
						newSubForm = boxNtcSettingsForm;
					}
					if (selectedIndex == m_indexHarmonic)
					{
						if (harmonicForm == null)
						{
							harmonicForm = new HarmonicForm(device);
						}
						newSubForm = harmonicForm;
					}

					if (selectedIndex == m_indexDriftMode)
					{
						if (driftModePage == null)
						{
							driftModePage = new DriftModePage(device);
						}
						newSubForm = driftModePage;
					}

					if (selectedIndex == m_indexSupervisorSettings)
					{
						if (supervisorSettingsForm == null)
						{
							supervisorSettingsForm = new SupervisorSettingsForm(device);
						}
						newSubForm = supervisorSettingsForm;
					}

					if (selectedIndex == m_indexOverflowPump)
					{
						if (overflowPumpForm == null)
						{
							overflowPumpForm = new OverflowPumpForm(device);
						}
						newSubForm = overflowPumpForm;
					}

					if (selectedIndex == m_indexCirculationPump)
					{
						if (pumpForm == null)
						{
							pumpForm = new PumpForm(device);
						}
						newSubForm = pumpForm;
					}

					if (selectedIndex == m_indexVacuumPump)
					{
						if (vacuumPumpPage == null)
						{
							vacuumPumpPage = new VacuumPumpPage(device);
						}
						newSubForm = vacuumPumpPage;
					}

					if (selectedIndex == m_indexPressureSensor)
					{
						if (pressureSensorPage == null)
						{
							pressureSensorPage = new PressureSensorSettingsPage(device);
						}
						newSubForm = pressureSensorPage;
					}

					if (selectedIndex == m_indexPrethermostat)
					{
						if (prethermostatForm == null)
						{
							prethermostatForm = new PreThermostatForm(device);
						}
						newSubForm = prethermostatForm;
					}

					if (selectedIndex == m_indexTemperatureRangeCalibration)
					{
						if (temperatureRangePage == null)
						{
							temperatureRangePage = new TemperatureRangeCalibrationPage3(device);
						}
						newSubForm = temperatureRangePage;
					}

					if (selectedIndex == m_indexRegulationParameters)
					{
						if (regulationParametersForm == null)
						{
							regulationParametersForm = new RegulationParsForm(device);
						}
						newSubForm = regulationParametersForm;
					}

					if (selectedIndex == m_indexHeatflowCalibration)
					{
						if (manageHeatflowCalibrationsForm == null)
						{
							manageHeatflowCalibrationsForm = new ManageHeatflowCalibrationsForm(device);
						}
						newSubForm = manageHeatflowCalibrationsForm;
					}

					if (selectedIndex == m_indexFlash)
					{
						if (flashSetupForm == null)
						{
							flashSetupForm = new FlashSetupForm(device);
						}
						newSubForm = flashSetupForm;
					}

					// Detaches the previous form from the panel without disposing it, so its
					// cached field can show it again later.
					for (int i = 0; i < advSettingsContainer.Controls.Count; i++)
					{
						System.Windows.Forms.Control control = advSettingsContainer.Controls[i];
						advSettingsContainer.Controls.Remove(control);
					}

					if (newSubForm != null)
					{
						// A Form can be placed inside another control only when it is not
						// top-level; removing the border and docking it to Fill makes it fill the
						// panel.
						newSubForm.TopLevel = false;
						newSubForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;

						newSubForm.Dock = System.Windows.Forms.DockStyle.Fill;
						advSettingsContainer.Controls.Add(newSubForm);
						newSubForm.Visible = true;
					}
				}

			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.UpdateFailed(ex);
			}
		}

		/// <summary>
		/// A mouse click asks for the form after a 10 ms delay; see UpdateAdvSettingsSubForm.
		/// </summary>
		private void advSettingsSelector_click(object sender, System.EventArgs e)
		{
			UpdateAdvSettingsSubForm(true);
		}




		/// <summary>
		/// Index 0 is the no-device entry, so the search starts at 1. A null device, or one not
		/// found in the list, leaves the current selection as it is, which updateDeviceSelection
		/// has already reset to 0.
		/// </summary>
		private void setSelectedDevice(System.Windows.Forms.ComboBox deviceList, GaltaVan.LabAssistant.Devices.Device device)
		{
			if (device != null)
			{
				for (int i = 1; i < deviceList.Items.Count; i++)
				{
					if (((ListEntry)deviceList.Items[i]).device == device)
					{
						deviceList.SelectedIndex = i;
						return;
					}
				}
			}
		}
		/// <summary>
		/// Mirrors the device's current channel assignment in the controls. Every box is first
		/// reset to no device; a count of exactly one selects single-container mode, and any other
		/// count selects four-channel mode and reads entries 0 to 3. The counter is raised so that
		/// these selection changes do not call transferContainedDevices.
		/// </summary>
		private void updateDeviceSelection()
		{
			updatingDevices++;
			try
			{
				GaltaVan.LabAssistant.Devices.Device[] containedDevices = device.getContainedDevices();
				// Starts watching the contained devices for name changes, so a rename reloads the
				// lists and their display names.
				MonitorDevices(containedDevices);
				for (int i = 0; i < deviceLists.Length; i++)
				{
					deviceLists[i].SelectedIndex = 0;
				}
				if (containedDevices.Length == 1)
				{
					GaltaVan.UI.UIUtil.setEnabledRecursive(fourChGroup, false);
					GaltaVan.UI.UIUtil.setEnabledRecursive(singleGroup, true);
					singleButton.Checked = true;
					fourChannelButton.Checked = false;
					setSelectedDevice(singleDevice, containedDevices[0]);
				}
				else
				{
					GaltaVan.UI.UIUtil.setEnabledRecursive(fourChGroup, true);
					GaltaVan.UI.UIUtil.setEnabledRecursive(singleGroup, false);
					singleButton.Checked = false;
					fourChannelButton.Checked = true;
					setSelectedDevice(ch1Device, containedDevices[0]);
					setSelectedDevice(ch2Device, containedDevices[1]);
					setSelectedDevice(ch3Device, containedDevices[2]);
					setSelectedDevice(ch4Device, containedDevices[3]);
				}
			}
			catch (UnauthorizedAccessException)
			{
				// User has no access to the device, this should be no problem
			}
			// Placed after the try/catch, so the counter also drops when access is denied.
			updatingDevices--;
		}

		/// <summary>
		/// Looks through each connected server for a device list containing this device and returns
		/// the first such list whole, this device included. When no server lists it, the result is
		/// an empty array. Denied access and communication errors skip that server, and other
		/// errors are reported before going on to the next one.
		/// </summary>
		private GaltaVan.LabAssistant.Devices.Device[] GetFriendDevices(GaltaVan.LabAssistant.Devices.Device device)
		{
			GaltaVan.LabAssistant.Security.ServerConnection[] connections = GaltaVan.LabAssistant.Devices.ServerConnectionTracker.Current.GetConnectedServers();
			for (int i = 0; i < connections.Length; i++)
			{
				try
				{
					GaltaVan.LabAssistant.Devices.DeviceManager devManager = GaltaVan.LabAssistant.Devices.DeviceManager.GetDeviceManager(connections[i].ConnectionInfo);
					GaltaVan.LabAssistant.Devices.Device[] connDevices = devManager.GetDevices();
					for (int j = 0; j < connDevices.Length; j++)
					{
						if (connDevices[j] == device)
						{
							return connDevices;
						}
					}
				}
				catch (UnauthorizedAccessException)
				{
					// User has no access to the device, this should be no problem
				}
				catch (Exception ex)
				{
					if (GaltaVan.Util.ExceptionManager.IsCommunicationException(ex))
						// Ignore communication errors
					{
					}
					else
					{
						GaltaVan.Util.ExceptionManager.UnexpectedException(ex, true);
					}
				}
			}
			return new GaltaVan.LabAssistant.Devices.Device[0];
		}

		/// <summary>
		/// Compares two lists item by item with Equals. For ListEntry items that means the same
		/// device reference and the same display name, so a renamed device counts as a change.
		/// </summary>
		private static bool ArrayEquals(System.Collections.ArrayList op1, System.Collections.ArrayList op2)
		{
			if (op1.Count != op2.Count)
			{
				return false;
			}
			for (int i = 0; i < op1.Count; i++)
			{
				if (!op1[i].Equals(op2[i]))
				{
					return false;
				}
			}
			return true;
		}


		/// <summary>
		/// Rebuilds the combo-box contents from the server's device list, leaving out this
		/// thermostat itself, with the no-device entry first. Boxes are cleared and reloaded only
		/// when the new list differs from currentDeviceSet. For example, a server with this device
		/// plus devices A and B gives the entries no device, A and B. The selection is always
		/// refreshed afterwards, because clearing the items drops it.
		/// </summary>
		private void updateDeviceLists()
		{
			updatingDevices++;
			devices = GetFriendDevices(device);

			System.Collections.ArrayList newDeviceSet = new System.Collections.ArrayList();
			newDeviceSet.Add(new ListEntry(null));
			for (int i = 0; i < devices.Length; i++)
			{
				GaltaVan.LabAssistant.Devices.Device curDevice = devices[i];
				if (curDevice != device)
				{
					newDeviceSet.Add(new ListEntry(curDevice));
				}
			}
			if (ArrayEquals(newDeviceSet, currentDeviceSet) == false)
			{
				currentDeviceSet = newDeviceSet;
				for (int i = 0; i < deviceLists.Length; i++)
				{
					deviceLists[i].Items.Clear();
					for (int j = 0; j < newDeviceSet.Count; j++)
					{
						deviceLists[i].Items.Add(newDeviceSet[j]);
					}
				}
			}
			updateDeviceSelection();
			updatingDevices--;
		}




		#region IValueProvider Members

		/// <summary>
		/// Returns null when the cache has no value for the path, instead of asking the cache for a
		/// missing entry.
		/// </summary>
		public GaltaVan.DataSets.Value GetValue(string path)
		{
			if (deviceCache.HasValue(path) == false)
			{
				return null;
			}
			else
			{
				return deviceCache.GetValue(path);
			}
		}

		#endregion

		/// <summary>
		/// On show, subscribes to contained-set changes on the main thread and to tracker
		/// device-set changes, then reloads the lists. On hide, it removes both handlers and passes
		/// an empty set to MonitorDevices to drop the name-change subscription. Failures go to
		/// DeviceExceptionManager's show or hide handlers.
		/// </summary>
		internal void DisplayStateChanged(object source, GaltaVan.UI.DisplayStateEventArgs e)
		{
			if (e.Visible)
			{
				try
				{
					device.ContainedDeviceSetChanged.AddMainThread(new GaltaVan.LabAssistant.Devices.DeviceSetEventHandler(Device_ContainedDeviceSetChanged));
					GaltaVan.LabAssistant.Devices.DeviceTracker.Current.DeviceSetChanged += new System.EventHandler(DeviceTracker_DeviceSetChanged);
					updateDeviceLists();
				}
				catch (Exception ex)
				{
					GaltaVan.LabAssistant.Devices.DeviceExceptionManager.OnShowFailed(ex);
				}

			}
			else
			{
				try
				{
					GaltaVan.LabAssistant.Devices.DeviceTracker.Current.DeviceSetChanged -= new System.EventHandler(DeviceTracker_DeviceSetChanged);
					device.ContainedDeviceSetChanged.Remove(new GaltaVan.LabAssistant.Devices.DeviceSetEventHandler(Device_ContainedDeviceSetChanged));

					MonitorDevices(new GaltaVan.LabAssistant.Devices.Device[0]);
				}
				catch (Exception ex)
				{
					GaltaVan.LabAssistant.Devices.DeviceExceptionManager.OnHideFailed(ex);
				}
			}

		}

		/// <summary>
		/// The cached settings forms are disposed one by one, because the one not in the panel at
		/// that moment is not a child control here. Errors are reported, and base.Dispose still
		/// runs.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (fineHeaterSettingsForm != null)
					{
						fineHeaterSettingsForm.Dispose();
					}
					if (bathRTSettingsForm != null)
					{
						bathRTSettingsForm.Dispose();
					}
					if (couplerSettingsForm != null)
					{
						couplerSettingsForm.Dispose();
					}
					if (platinumSettingsForm != null)
					{
						platinumSettingsForm.Dispose();
					}
					if (boxNtcSettingsForm != null)
					{
						boxNtcSettingsForm.Dispose();
					}
					if (harmonicForm != null)
					{
						harmonicForm.Dispose();
					}
					if (driftModePage != null)
					{
						driftModePage.Dispose();
					}
					if (supervisorSettingsForm != null)
					{
						supervisorSettingsForm.Dispose();
					}
					if (overflowPumpForm != null)
					{
						overflowPumpForm.Dispose();
					}
					if (pumpForm != null)
					{
						pumpForm.Dispose();
					}
					if (vacuumPumpPage != null)
					{
						vacuumPumpPage.Dispose();
					}
					if (pressureSensorPage != null)
					{
						pressureSensorPage.Dispose();
					}
					if (prethermostatForm != null)
					{
						prethermostatForm.Dispose();
					}
					if (temperatureRangePage != null)
					{
						temperatureRangePage.Dispose();
					}
					if (regulationParametersForm != null)
					{
						regulationParametersForm.Dispose();
					}
					if (manageHeatflowCalibrationsForm != null)
					{
						manageHeatflowCalibrationsForm.Dispose();
					}
					if (flashSetupForm != null)
					{
						flashSetupForm.Dispose();
					}

					if (components != null)
					{
						components.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.DisposeFailed(ex);
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Unsubscribes Device_NameChanged from the old set and subscribes it to the new one.
		/// Because of Math.Min(1, length), each loop covers only index 0, so at most the first
		/// device in a set is watched. The clone keeps later changes to the caller's array from
		/// affecting the set that gets unsubscribed next time.
		/// </summary>
		private void MonitorDevices(GaltaVan.LabAssistant.Devices.Device[] deviceSet)
		{
			for (int i = 0; i < Math.Min(1, monitoredDevices.Length); i++)
			{
				if (monitoredDevices[i] != null)
				{
					monitoredDevices[i].NameChanged.Remove(new GaltaVan.LabAssistant.Devices.DeviceNameEventHandler(Device_NameChanged));
				}
			}
			monitoredDevices = (GaltaVan.LabAssistant.Devices.Device[])deviceSet.Clone();
			for (int i = 0; i < Math.Min(1, monitoredDevices.Length); i++)
			{
				if (monitoredDevices[i] != null)
				{
					monitoredDevices[i].NameChanged.AddMainThread(new GaltaVan.LabAssistant.Devices.DeviceNameEventHandler(Device_NameChanged));
				}
			}
		}


		/// <summary>
		/// Reads the combo boxes into a new contained-device array and stores it on the device.
		/// Index 0 or a missing selection gives a null slot.
		/// </summary>
		private void transferContainedDevices(System.Windows.Forms.ComboBox triggedControl)
		{
			if (updatingDevices > 0)
			{
				// We are working on it already...
				return;
			}
			GaltaVan.LabAssistant.Devices.Device[] containedDevices;
			if (fourChannelButton.Checked)
			{
				containedDevices = new GaltaVan.LabAssistant.Devices.Device[4];
				for (int i = 0; i < 4; i++)
				{
					System.Windows.Forms.ComboBox deviceList = deviceLists[i];
					if (deviceList.SelectedIndex > 0)
					{
						containedDevices[i] = ((ListEntry)deviceList.SelectedItem).device;
					}
				}


				// Check for duplicates:
				for (int i = 0; i < 4; i++)
				{
					System.Windows.Forms.ComboBox deviceList = deviceLists[i];
					if (deviceList != triggedControl)
					{
						GaltaVan.LabAssistant.Devices.Device curDevice = containedDevices[i];
						if (containedDevices != null)
						{
							for (int j = 0; j < 4; j++)
							{
								if ((i != j) && (curDevice == containedDevices[j]))
								{
									containedDevices[i] = null;
									curDevice = null;
									break;
								}
							}
						}
					}
				}
			}
			else
			{
				containedDevices = new GaltaVan.LabAssistant.Devices.Device[1];
				if (singleDevice.SelectedIndex > 0)
				{
					containedDevices[0] = ((ListEntry)singleDevice.SelectedItem).device;
				}
			}
			try
			{
				GaltaVan.LabAssistant.Devices.Device[] oldDevices = device.getContainedDevices();
				// The old and new assignments are passed together with the channel short-name
				// resource before the new set is stored on the device.
				string shortName = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("tt_ch#");
				GaltaVan.LabAssistant.Devices.DeviceContaineeUtil.SetContaineeShortNames(oldDevices, containedDevices, shortName);

				device.setContainedDevices(containedDevices);
			}
			catch (UnauthorizedAccessException accessEx)
			{
				GaltaVan.LabAssistant.Security.SecurityMessage.UnauthorizedAccess(accessEx);
			}
		}

		private void tabPage1_paint(object source, System.Windows.Forms.PaintEventArgs e)
		{

		}

		/// <summary>
		/// Shared by all five combo boxes; the sender tells the duplicate check which choice to
		/// keep.
		/// </summary>
		private void deviceList_selectedIndexChanged(object source, System.EventArgs e)
		{
			transferContainedDevices((System.Windows.Forms.ComboBox)source);
		}

		/// <summary>
		/// Only fourChannelButton is wired to this handler, but unchecking it also fires the event,
		/// so switching either way gets here. The controls are then redrawn from the device's
		/// stored set.
		/// </summary>
		private void numDevicesButton_checkedChanged(object source, System.EventArgs e)
		{
			transferContainedDevices(null);
			updateDeviceSelection();
		}
		private void InitializeComponent()
		{
			this.ch4Device = new System.Windows.Forms.ComboBox();
			this.ch3Device = new System.Windows.Forms.ComboBox();
			this.ch2Device = new System.Windows.Forms.ComboBox();
			this.singleDevice = new System.Windows.Forms.ComboBox();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.advSettingsContainer = new System.Windows.Forms.Panel();
			this.advSettingSelector = new System.Windows.Forms.ListBox();
			this.channelDefPage = new System.Windows.Forms.TabPage();
			this.singleButton = new System.Windows.Forms.RadioButton();
			this.singleGroup = new System.Windows.Forms.GroupBox();
			this.label5 = new System.Windows.Forms.Label();
			this.fourChannelButton = new System.Windows.Forms.RadioButton();
			this.fourChGroup = new System.Windows.Forms.GroupBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.ch1Device = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.tabControl.SuspendLayout();
			this.tabPage3.SuspendLayout();
			this.channelDefPage.SuspendLayout();
			this.singleGroup.SuspendLayout();
			this.fourChGroup.SuspendLayout();
			this.SuspendLayout();
			this.ch4Device.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ch4Device.DropDownWidth = 408;
			this.ch4Device.Location = new System.Drawing.Point(152, 104);
			this.ch4Device.Name = "ch4Device";
			this.ch4Device.Size = new System.Drawing.Size(408, 21);
			this.ch4Device.TabIndex = 7;
			this.ch4Device.SelectedIndexChanged += new System.EventHandler(this.deviceList_selectedIndexChanged);
			this.ch3Device.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ch3Device.DropDownWidth = 408;
			this.ch3Device.Location = new System.Drawing.Point(152, 78);
			this.ch3Device.Name = "ch3Device";
			this.ch3Device.Size = new System.Drawing.Size(408, 21);
			this.ch3Device.TabIndex = 3;
			this.ch3Device.SelectedIndexChanged += new System.EventHandler(this.deviceList_selectedIndexChanged);
			this.ch2Device.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ch2Device.DropDownWidth = 408;
			this.ch2Device.Location = new System.Drawing.Point(152, 52);
			this.ch2Device.Name = "ch2Device";
			this.ch2Device.Size = new System.Drawing.Size(408, 21);
			this.ch2Device.TabIndex = 5;
			this.ch2Device.SelectedIndexChanged += new System.EventHandler(this.deviceList_selectedIndexChanged);
			this.singleDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.singleDevice.DropDownWidth = 406;
			this.singleDevice.Location = new System.Drawing.Point(150, 24);
			this.singleDevice.Name = "singleDevice";
			this.singleDevice.Size = new System.Drawing.Size(406, 21);
			this.singleDevice.TabIndex = 1;
			this.singleDevice.SelectedIndexChanged += new System.EventHandler(this.deviceList_selectedIndexChanged);
			this.tabControl.Controls.Add(this.tabPage3);
			this.tabControl.Controls.Add(this.channelDefPage);
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Multiline = true;
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(702, 461);
			this.tabControl.TabIndex = 0;
			this.tabPage3.Controls.Add(this.advSettingsContainer);
			this.tabPage3.Controls.Add(this.advSettingSelector);
			this.tabPage3.Location = new System.Drawing.Point(4, 22);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Size = new System.Drawing.Size(694, 435);
			this.tabPage3.TabIndex = 0;
			this.tabPage3.Text = "Advanced settings";
			this.tabPage3.UseVisualStyleBackColor = true;
			this.advSettingsContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.advSettingsContainer.Location = new System.Drawing.Point(110, 0);
			this.advSettingsContainer.Name = "advSettingsContainer";
			this.advSettingsContainer.Size = new System.Drawing.Size(584, 435);
			this.advSettingsContainer.TabIndex = 1;
			this.advSettingSelector.Dock = System.Windows.Forms.DockStyle.Left;
			this.advSettingSelector.Items.AddRange(new object[] { "Fine heater", "Bath rT", "Coupler", "Platinum", "Box Ntc", "Harmonic", "Drift Mode", "Supervisor", "Overflow pump", "Circulation pump", "Vacuum pump", "Pressure sensor", "Prethermostat", "Full system calibration", "Regulation parameters", "Heatflow calibration", "Flash" });
			this.advSettingSelector.Location = new System.Drawing.Point(0, 0);
			this.advSettingSelector.Name = "advSettingSelector";
			this.advSettingSelector.Size = new System.Drawing.Size(110, 433);
			this.advSettingSelector.TabIndex = 0;
			this.advSettingSelector.Leave += new System.EventHandler(this.advSettingSelector_Leave);
			this.advSettingSelector.Enter += new System.EventHandler(this.advSettingSelector_Enter);
			this.advSettingSelector.KeyDown += new System.Windows.Forms.KeyEventHandler(this.advSettingSelector_KeyDown);
			this.advSettingSelector.Click += new System.EventHandler(this.advSettingsSelector_click);
			this.channelDefPage.Controls.Add(this.singleButton);
			this.channelDefPage.Controls.Add(this.singleGroup);
			this.channelDefPage.Controls.Add(this.fourChannelButton);
			this.channelDefPage.Controls.Add(this.fourChGroup);
			this.channelDefPage.Location = new System.Drawing.Point(4, 22);
			this.channelDefPage.Name = "channelDefPage";
			this.channelDefPage.Size = new System.Drawing.Size(694, 435);
			this.channelDefPage.TabIndex = 1;
			this.channelDefPage.Text = "Channel definitions";
			this.channelDefPage.UseVisualStyleBackColor = true;
			this.channelDefPage.Paint += new System.Windows.Forms.PaintEventHandler(this.tabPage1_paint);
			this.singleButton.Location = new System.Drawing.Point(26, 168);
			this.singleButton.Name = "singleButton";
			this.singleButton.Size = new System.Drawing.Size(264, 20);
			this.singleButton.TabIndex = 0;
			this.singleButton.Text = "Thermostat is a single container";
			this.singleGroup.Controls.Add(this.singleDevice);
			this.singleGroup.Controls.Add(this.label5);
			this.singleGroup.Location = new System.Drawing.Point(16, 170);
			this.singleGroup.Name = "singleGroup";
			this.singleGroup.Size = new System.Drawing.Size(576, 60);
			this.singleGroup.TabIndex = 2;
			this.singleGroup.TabStop = false;
			this.label5.Location = new System.Drawing.Point(10, 28);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(120, 14);
			this.label5.TabIndex = 0;
			this.label5.Text = "Device in thermostat:";
			this.fourChannelButton.Checked = true;
			this.fourChannelButton.Location = new System.Drawing.Point(24, 12);
			this.fourChannelButton.Name = "fourChannelButton";
			this.fourChannelButton.Size = new System.Drawing.Size(250, 20);
			this.fourChannelButton.TabIndex = 1;
			this.fourChannelButton.TabStop = true;
			this.fourChannelButton.Text = "Thermostat is a four channel container";
			this.fourChannelButton.CheckedChanged += new System.EventHandler(this.numDevicesButton_checkedChanged);
			this.fourChGroup.Controls.Add(this.label4);
			this.fourChGroup.Controls.Add(this.ch3Device);
			this.fourChGroup.Controls.Add(this.label3);
			this.fourChGroup.Controls.Add(this.ch4Device);
			this.fourChGroup.Controls.Add(this.label2);
			this.fourChGroup.Controls.Add(this.ch2Device);
			this.fourChGroup.Controls.Add(this.ch1Device);
			this.fourChGroup.Controls.Add(this.label1);
			this.fourChGroup.Location = new System.Drawing.Point(14, 14);
			this.fourChGroup.Name = "fourChGroup";
			this.fourChGroup.Size = new System.Drawing.Size(576, 146);
			this.fourChGroup.TabIndex = 3;
			this.fourChGroup.TabStop = false;
			this.label4.Location = new System.Drawing.Point(14, 82);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(122, 14);
			this.label4.TabIndex = 0;
			this.label4.Text = "Device in channel 3:";
			this.label3.Location = new System.Drawing.Point(14, 108);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(122, 14);
			this.label3.TabIndex = 2;
			this.label3.Text = "Device in channel 4:";
			this.label2.Location = new System.Drawing.Point(14, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(122, 14);
			this.label2.TabIndex = 6;
			this.label2.Text = "Device in channel 2:";
			this.ch1Device.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ch1Device.DropDownWidth = 408;
			this.ch1Device.Location = new System.Drawing.Point(152, 24);
			this.ch1Device.Name = "ch1Device";
			this.ch1Device.Size = new System.Drawing.Size(408, 21);
			this.ch1Device.TabIndex = 4;
			this.ch1Device.SelectedIndexChanged += new System.EventHandler(this.deviceList_selectedIndexChanged);
			this.label1.Location = new System.Drawing.Point(14, 28);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(122, 14);
			this.label1.TabIndex = 1;
			this.label1.Text = "Device in channel 1:";
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(702, 461);
			this.ControlBox = false;
			this.Controls.Add(this.tabControl);
			this.Name = "TAM3ThermostatAdvControlForm";
			ShowInTaskbar = false;
			this.Text = "TAM3ThermostatControlForm";
			this.tabControl.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			this.channelDefPage.ResumeLayout(false);
			this.singleGroup.ResumeLayout(false);
			this.fourChGroup.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Each of these three handlers only reloads the lists and the selection.
		/// </summary>
		private void Device_ContainedDeviceSetChanged(object source, GaltaVan.LabAssistant.Devices.DeviceSetEventArgs e)
		{
			updateDeviceLists();
		}

		private void DeviceTracker_DeviceSetChanged(object source, System.EventArgs e)
		{
			updateDeviceLists();
		}
		private void Device_NameChanged(object source, GaltaVan.LabAssistant.Devices.DeviceNameEventArgs e)
		{
			updateDeviceLists();
		}

		/// <summary>
		/// Restarting the timer means only the last of several quick requests builds a form. Arrow
		/// keys wait 300 ms, so scrolling through the list skips the topics passed over, while a
		/// click waits only 10 ms.
		/// </summary>
		private void UpdateAdvSettingsSubForm(bool bSelectedByMouseClick)
		{
			_timer.Stop();
			_timer.Interval = bSelectedByMouseClick? 10 : 300;
			_timer.Start();
		}

		/// <summary>
		/// Runs once per request: the timer stops before the form is built.
		/// </summary>
		private void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
		{
			_timer.Stop();
			updateAdvSettingsSubForm();
		}

		/// <summary>
		/// The Tick handler is attached only while the list box has focus and detached when it
		/// loses focus, so building the form on a tick requires that focus.
		/// </summary>
		private void advSettingSelector_Enter(object sender, System.EventArgs e)
		{
			_timer.Tick += new EventHandler(TimerEventProcessor);
		}

		private void advSettingSelector_Leave(object sender, System.EventArgs e)
		{
			_timer.Tick -= new EventHandler(TimerEventProcessor);
		}

		/// <summary>
		/// Only Up and Down keys change the topic with a delay; other keys are ignored here.
		/// </summary>
		private void advSettingSelector_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode != System.Windows.Forms.Keys.Up && e.KeyCode != System.Windows.Forms.Keys.Down)
			{
				return;
			}
			UpdateAdvSettingsSubForm(false);
		}

		/// <summary>
		/// Combo-box item pairing a device with the display name it had when the item was built; a
		/// null device is the no-device entry.
		/// </summary>
		private sealed class ListEntry
		{
			internal GaltaVan.LabAssistant.Devices.Device device;
			internal string name;

			internal ListEntry(GaltaVan.LabAssistant.Devices.Device device)
			{
				this.device = device;
				// The cached name is preferred; the device's own Name is read only when the device
				// has no cache.
				if (this.device != null)
				{
					GaltaVan.LabAssistant.Devices.DeviceCache cache = GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(device);
					if (cache != null)
					{
						name = cache.Name;
					}
					else
					{
						name = device.Name;
					}
				}
				else
				{
					name = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("t2cf_noDevice");
				}
			}

			public override string ToString()
			{
				return name;
			}

			#region Standard object overrides

			/// <summary>
			/// Serves as a hash function for a particular type.
			/// </summary>
			/// <returns>A hash code for the current <see cref="T:System.Object"></see>.</returns>
			/// <filterpriority>2</filterpriority>
			public override int GetHashCode()
			{
				// Hashes the name only, which agrees with Equals because equal entries always have
				// equal names.
				return name.GetHashCode();
			}

      /// <summary>
      /// Two entries are equal only when they have the same exact type, the same name and the same
      /// device reference; ArrayEquals relies on this.
      /// </summary>
      public override bool Equals(object obj)
      {
        if (obj == null)
		{
          return false;
		}
        if (obj.GetType() != GetType())
		{
          return false;
		}
        ListEntry entry = (ListEntry)obj;
        if (string.Equals(entry.name, name) == false)
		{
          return false;
		}
        if (entry.device != device)
		{
          return false;
		}
        return true;
      }
			#endregion
		}


		internal System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabPage3;

		private System.Windows.Forms.ListBox advSettingSelector;

		private System.Windows.Forms.TabPage channelDefPage;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox ch3Device;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ComboBox ch4Device;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox ch2Device;
		private System.Windows.Forms.ComboBox ch1Device;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RadioButton fourChannelButton;
		private System.Windows.Forms.GroupBox fourChGroup;
		private System.Windows.Forms.GroupBox singleGroup;
		private System.Windows.Forms.ComboBox singleDevice;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.RadioButton singleButton;
		private System.ComponentModel.Container components;
	}
}
