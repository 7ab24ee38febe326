/*
 * Lists the visible devices as explorer entries, each with an icon, lock overlay, optional mini
 * viewer and context menu. The constructor subscribes to device-set changes and viewer-state
 * changes. It then builds the sorted list through GetDevices, which also moves the per-device name
 * and lock subscriptions onto the new set. The event handlers refresh only the affected entry's
 * text, overlay or mini viewer, or rebuild the whole list. Opening an entry first checks the
 * device file, and Dispose removes every subscription.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Command identities shared by the menu arrays below and DeviceCommandListener, which tells
	/// commands apart with ==.
	/// </summary>
	public class DeviceCommand
	{
		public static readonly UICommand MINIMIZE = new UICommand("minimizeDevice");
		public static readonly UICommand MAXIMIZE = new UICommand("maximizeDevice");
		public static readonly UICommand RENAME = new UICommand("renameDevice");
		public static readonly UICommand PROPERTIES = new UICommand("propertiesDevice");
		public static readonly UICommand DISCONNECT = new UICommand("disconnectDevice");
		public static readonly UICommand IMPORT_CALIBRATION = new UICommand("importCalibration");
	}

	public class DeviceExplorer : ControlToolBarExplorerBase<DeviceCache> 
	{
		/// <summary>
		/// When null, GetDevices asks the tracker for all devices instead of filtering by this
		/// connection.
		/// </summary>
		readonly GaltaVan.LabAssistant.Security.ServerConnectionInfo connectionInfo;
		/// <summary>
		/// The caches whose LockStateChanged and NameChanged events this explorer is subscribed to.
		/// GetDevices replaces the array and UnsubscribeDevices empties it.
		/// </summary>
		DeviceCache[] currentDeviceSet = new DeviceCache[0];
		/// <summary>
		/// Set once the constructor has subscribed, so Dispose removes the handlers once and only
		/// after they were added.
		/// </summary>
		bool areListenersAdded;

		/// <summary>
		/// Default menu, used for any device not matched by a type check in GetContextMenu.
		/// </summary>
		private static readonly UICommand[] commands =
		{
			 DeviceCommand.MINIMIZE,
			 DeviceCommand.MAXIMIZE,
			 UICommand.SEPARATOR,
			 DeviceCommand.RENAME,
			 DeviceCommand.PROPERTIES
		};

		private static readonly UICommand[] commandsTAMAirThermostat =
		{
			 DeviceCommand.MINIMIZE,
			 DeviceCommand.MAXIMIZE,
			 UICommand.SEPARATOR,
			 DeviceCommand.RENAME,
			 DeviceCommand.PROPERTIES
		};

		/// <summary>
		/// Adds Disconnect and Import Calibration after a second separator.
		/// </summary>
		private static readonly UICommand[] commandsTAM4Thermostat =
		{
			 DeviceCommand.MINIMIZE,
			 DeviceCommand.MAXIMIZE,
			 UICommand.SEPARATOR,
			 DeviceCommand.RENAME,
			 DeviceCommand.PROPERTIES,
			 UICommand.SEPARATOR,
			 DeviceCommand.DISCONNECT,
			 DeviceCommand.IMPORT_CALIBRATION
		};

		/// <summary>
		/// Like the thermostat menu but without Import Calibration.
		/// </summary>
		private static readonly UICommand[] commandsTAM4Calorimeter =
		{
			 DeviceCommand.MINIMIZE,
			 DeviceCommand.MAXIMIZE,
			 UICommand.SEPARATOR,
			 DeviceCommand.RENAME,
			 DeviceCommand.PROPERTIES,
			 UICommand.SEPARATOR,
			 DeviceCommand.DISCONNECT
		};

		#region Constructor/Destructor

		public DeviceExplorer(ControlToolBar toolBar, IDocumentFormShower documentShower, ServerConnectionInfo connectionInfo) : 
			base(toolBar, documentShower)
		{
			this.connectionInfo = connectionInfo;

			// Listen to the device tracker,
			DeviceTracker.Current.DeviceSetChanged += new EventHandler(DeviceTracker_DeviceSetChanged);

			// Initialize the toolbar
			UpdateToolBar(GetDevices());

			// Listen to the device viewers:
			DeviceUIManager.DeviceViewerStateChanged += new DeviceEventHandler(DeviceUIManager_DeviceViewerStateChanged);

			// Set last, after all three subscriptions are in place.
			areListenersAdded = true;
		}
		#endregion

		/// <summary>
		/// No lock means no overlay. Both read-only states show the full lock image, and any other
		/// lock state shows the partial lock image.
		/// </summary>
		protected override Image GetOverlayImage(DeviceCache entry)
		{
			DeviceLockState lockState = entry.LockState;
			switch(lockState)
			{
				case DeviceLockState.None:
					return null;
				case DeviceLockState.ReadOnlyForUser:
				case DeviceLockState.ReadOnlyForOthers:
					return DeviceUIManager.SmallFullLockImage;
				default:
					return DeviceUIManager.SmallPartialLockImage;
			}
		}

		/// <summary>
		/// Removal works with fresh delegate instances because delegates compare equal by target
		/// and method. Emptying the array makes a second call do nothing. The lock is re-entrant,
		/// so calling this from inside GetDevices's lock does not block.
		/// </summary>
		private void UnsubscribeDevices()
		{
			lock (this)
			{
				int i;
				// Unsubscribe to device events
				for (i = 0; i < currentDeviceSet.Length; i++)
				{
					currentDeviceSet[i].LockStateChanged -= new DeviceLockStateEventHandler(Device_LockStateChanged);
					currentDeviceSet[i].NameChanged -= new DeviceNameEventHandler(Device_NameChanged);
				}
				currentDeviceSet = new DeviceCache[0];
			}
		}

		/// <summary>
		/// Unsubscribes before fetching, so repeated refreshes never add duplicate handlers to a
		/// device. The sorted array becomes currentDeviceSet and is also the return value, so the
		/// toolbar and the subscriptions always cover the same set.
		/// </summary>
		private DeviceCache[] GetDevices()
		{
			lock (this)
			{
				Device[] dvs;
				UnsubscribeDevices();
				if (connectionInfo != null)
					dvs = DeviceTracker.Current.GetDevices(connectionInfo);
				else
					dvs = DeviceTracker.Current.GetDevices();
				DeviceCache[] cached = new DeviceCache[dvs.Length];

				for (int i=0; i < dvs.Length; i++)
				{
					cached[i] = DeviceCacheManager.GetDeviceCache(dvs[i]);
				}
				// DeviceCacheComparer groups contained devices after their containers.
				Array.Sort(cached, new DeviceCacheComparer());
				currentDeviceSet = cached;

				// Subscribe to device events
				for (int i = 0; i < currentDeviceSet.Length; i++)
				{
					currentDeviceSet[i].LockStateChanged += new DeviceLockStateEventHandler(Device_LockStateChanged);
					currentDeviceSet[i].NameChanged += new DeviceNameEventHandler(Device_NameChanged);
				}
				return cached;
			}
		}


		/// <summary>
		/// Returning null means no document form is opened. A device whose file read without error
		/// goes straight to the control form. Otherwise advanced users may be offered to create a
		/// missing file, while lower user levels only see an error.
		/// </summary>
		protected override Form CreateDocumentForm(DeviceCache entry)
		{
			DeviceFileReadError fileError = entry.Device.DeviceFileReadError;
			if (fileError != DeviceFileReadError.NONE)
			{
				Form mainForm = UICommandManager.MainForm;
				if (LabAssistantSettings.UserLevel>=UserLevel.ADVANCED)
				{
					if (fileError == DeviceFileReadError.FILE_NOT_FOUND)
					{
						string msg = string.Format("No device file for the device \"{0}\" could be found. Device files contain calibration data and settings. Would you like to create an empty file?", entry.Device.IdDevice);
						if (entry.Device is TAMAirThermostatDevice)
						{				
							// A three-button dialog: the first button imports a calibration file,
							// the second creates an empty file, and any other result, such as
							// cancel, returns null.
							MessageBoxEx.DlgResult result = 
								MessageBoxEx.Show(mainForm, "Message Box",
								string.Format("No device file for the TAM Air thermostat device '{0}' could be found. Device files contain calibration data"
								+" and settings. You can create a new thermostat device file by importing from an existing one or you can create"
								+" an empty thermostat file which is typically done for factory purposes."
								+"\r\n\r\nWhat would you like to do?", entry.Device.IdDevice),
								MessageBoxEx.MB_ICONS.Question, MessageBoxEx.MB_BTNS.eOK_Cancel,
								null, null, 10,
								"&Import Thermostat Calibration File",
								"Create &Empty Thermostat File", 
								"");
							switch (result)
							{
								case MessageBoxEx.DlgResult.eButton1:
									// Cancelling the import aborts. Any other result continues to
									// PermitFileCreation.
									using (var importForm = new ImportThermostatCalibrationPage(mainForm, entry.Device))
									{
										DialogResult dr = BaseUIProvider.ShowDialog(importForm);
										if (dr==DialogResult.Cancel)
											return null;
									}
									break;
								case MessageBoxEx.DlgResult.eButton2:
									// The empty-file choice only sets a default name before file
									// creation is permitted.
									entry.Device.Name = "TAM Air Thermostat";
									break;
								default:
									return null;
							}
						} 
						else if (entry.Device is TAMAirDevice)
						{				
							// A calorimeter file cannot be set up until at least one thermostat
							// node exists, so the user is told and nothing opens.
							DeviceMapTamAir.Init();
							TamAirNode[] tps = DeviceMapTamAir.GetThermostatNodes("","","", false);
							if (tps.Length == 0)
							{
								MessageBoxEx.Show(mainForm, "No Thermostats Found",
												"Before you can load this calorimeter device, you must first"
												+" create or import a thermostat calibration device file by clicking on the thermostat device."
												, MessageBoxEx.MB_ICONS.Information, MessageBoxEx.MB_BTNS.eOK);
								return null;
							}

							MessageBoxEx.DlgResult result = 
								MessageBoxEx.Show(mainForm, "Message Box",
								string.Format("No device file for the TAM Air thermostat device '{0}' could be found. Device files contain calibration data"
								+" and settings. You can create a new calorimeter device file by importing from an existing one or you can create"
								+" an empty calorimeter file which is typically done for factory purposes."
								+"\r\n\r\nWhat would you like to do?", entry.Device.IdDevice),
								MessageBoxEx.MB_ICONS.Question, MessageBoxEx.MB_BTNS.eOK_Cancel,
								null, null, 10,
								"&Import Calorimeter Calibration File",
								"Create &Empty Calorimeter File", 
								"");
							switch (result)
							{
								case MessageBoxEx.DlgResult.eButton1:
									using (var importForm = new ImportCalorimeterCalibrationPage(mainForm, entry))
									{
										DialogResult dr = BaseUIProvider.ShowDialog(importForm);
										if (dr==DialogResult.Cancel)
											return null;
									}
									break;
								case MessageBoxEx.DlgResult.eButton2:
									// Only a device with an empty serial number gets the new-file
									// settings dialog. Cancelling it aborts; confirming pauses two
									// seconds. An exception here is caught, and flow still goes on
									// to PermitFileCreation.
									try
									{
										Device dev = entry.Device;
										if (dev is TAMAirDevice && dev.SerialNumber.Length == 0)
										{
											TAMAirNewFileSettings tnfs = new TAMAirNewFileSettings(mainForm, entry);
											if (tnfs.ShowDialog() == DialogResult.Cancel)
												return null;
											else
												System.Threading.Thread.Sleep(2000);
										}
									}
									catch (Exception)
									{
									}
									break;
								default:
									return null;
							}
						}
						else
						{
							// Any other device type gets a plain Yes/No question; anything but Yes
							// aborts.
							msg = string.Format("No device file for the device \"{0}\" could be found. Device files contain calibration data and settings. Would you like to create an empty file?", entry.Device.IdDevice);
							DialogResult dr = MessageBox.Show(mainForm, msg, "TAM Assistant", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
							if (dr != DialogResult.Yes)
								return null;
						}

						// User wants to create new file.
						entry.Device.PermitFileCreation();
					}
					else
					{
						// The file exists but could not be read, so no creation is offered.
						string msg = string.Format("No device file for the device \"{0}\" could be read. Please contact your local distributor or Examplecorp for support.", entry.Device.IdDevice);
						MessageBox.Show(mainForm, msg, "TAM Assistant", MessageBoxButtons.OK, MessageBoxIcon.Error);
						return null;
					}
				} 
				else
				{
					// Below the advanced level, the message only distinguishes "not found" from
					// "could not be read".
					string msg = fileError == DeviceFileReadError.FILE_NOT_FOUND ? "The device file could not be found. Please contact your local distributor or Examplecorp for support." : "The device file could not be read. Please contact your local distributor or Examplecorp for support.";
					MessageBox.Show(mainForm, msg, "TAM Assistant", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return null;
				}
			}

			// Reached when the file read cleanly or after file creation was permitted above.
			return DeviceUIManager.CreateDeviceControlForm(entry);
		}

		/// <summary>
		/// Uses the same condition as HasMiniViewer, so the two must change together.
		/// </summary>
		protected override Control CreateMiniViewer(DeviceCache entry)
		{
			Control viewer = null;

			if (!DeviceUIManager.IsMiniViewerMinimized(entry) && entry.CanViewDevice())
				viewer = DeviceUIManager.CreateDeviceMiniViewer(entry);

			return viewer;         
		}

		protected override bool HasMiniViewer(DeviceCache entry)
		{
			return !DeviceUIManager.IsMiniViewerMinimized(entry) && entry.CanViewDevice();
		}

		protected override string GetEntryText(DeviceCache entry)
		{
			return entry.FullName; 
		}

		protected override Image GetSmallImage(DeviceCache entry)
		{
			return DeviceUIManager.GetSmallImage(entry);
		}

		/// <summary>
		/// Each menu gets its own listener bound to this entry. The type checks run in order. If
		/// none matches, or a check throws, the default command set is used.
		/// </summary>
		protected override CommandSet GetContextMenu(DeviceCache entry, out IUICommandListener listener)
		{
			listener = new DeviceCommandListener(entry);
			Device dev = entry.Device;
			try
			{
				if (dev is TAMAirThermostatDevice)
					return new StaticCommandSet(commandsTAMAirThermostat);
				if (dev is TAM4ThermostatDevice)
					return new StaticCommandSet(commandsTAM4Thermostat);
				if (dev is TAM4CalorimeterDevice)
					return new StaticCommandSet(commandsTAM4Calorimeter);
			}
			catch (Exception)
			{
			}

			return new StaticCommandSet(commands);
		}

        protected override bool GetEnabled(DeviceCache entry)
        {
            return entry.CanViewDevice();
        }

		#region Device events
		/// <summary>
		/// Maps the device back to its cache so that only that entry's mini viewer is rebuilt.
		/// </summary>
		private void DeviceUIManager_DeviceViewerStateChanged(object source, DeviceEventArgs e)
		{
			DeviceCache entry = DeviceCacheManager.GetDeviceCache(e.Device);
			UpdateMiniViewer(entry);
		}

		/// <summary>
		/// Any change to the device set rebuilds and re-sorts the whole list and its subscriptions.
		/// </summary>
		private void DeviceTracker_DeviceSetChanged(object src, EventArgs e)
		{
			UpdateToolBar(GetDevices());
		}

		/// <summary>
		/// The sender is the DeviceCache, since GetDevices subscribes on the cache objects.
		/// </summary>
		private void Device_LockStateChanged(object src, DeviceLockStateEventArgs e)
		{
			UpdateOverlay((DeviceCache)src);
		}

		private void Device_NameChanged(object src, DeviceNameEventArgs e)
		{
			UpdateText((DeviceCache)src);
		}
		#endregion

		/// <summary>
		/// Removes the tracker and viewer handlers, which would otherwise keep referencing this
		/// explorer, and then the per-device handlers.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (areListenersAdded && disposing)
			{
				DeviceUIManager.DeviceViewerStateChanged -= new DeviceEventHandler(DeviceUIManager_DeviceViewerStateChanged);
				DeviceTracker.Current.DeviceSetChanged -= new EventHandler(DeviceTracker_DeviceSetChanged);
				UnsubscribeDevices();
				areListenersAdded = false;
			}
			base.Dispose (disposing);
		}

		#region Command listener
		/// <summary>
		/// Runs the menu commands for the single device cache it was created with.
		/// </summary>
		private class DeviceCommandListener : IUICommandListener
		{
			private DeviceCache deviceCache;

			public DeviceCommandListener(DeviceCache deviceCache)
			{
				this.deviceCache = deviceCache;
			}

			/// <summary>
			/// Returns true when the command was handled here.
			/// </summary>
			public bool processCommand(UICommand cmd, CommandState cmdState)
			{
				if (cmd == DeviceCommand.MINIMIZE)
				{
					DeviceUIManager.MinimizeMiniViewer(deviceCache);
					return true;
				}
				else if (cmd == DeviceCommand.MAXIMIZE)
				{
					DeviceUIManager.MaximizeMiniViewer(deviceCache);
					return true;
				}
				else if (cmd == DeviceCommand.RENAME) 
				{
					using (EnterDeviceNameForm f = new EnterDeviceNameForm(deviceCache.Device))
						BaseUIProvider.ShowDialog(f);
					return true;
				}
				else if (cmd == DeviceCommand.PROPERTIES) 
				{
					try
					{
						string props = deviceCache.Device.GetPersistentDataString();
						Form mainForm = UICommandManager.MainForm;
						TextViewerForm.Show(mainForm, props, "Properties for '" + deviceCache.Device.Name + "'");
					}
					catch (Exception ex) 
					{
						DeviceExceptionManager.ActionFailed(ex);						
					}
				}
				else if (cmd == DeviceCommand.DISCONNECT)
				{
					try
					{
						// Polls once a second, at most five times (about five seconds), and shows
						// an error if the device is still connected. The cursor is reset after the
						// try/catch, so it is restored even when an exception is reported.
						Cursor.Current = Cursors.WaitCursor;
						Device device = deviceCache.Device;
						int disconnectTestCount = 0;
						device.Disconnect();
						while (device.IsConnected())
						{
							System.Threading.Thread.Sleep(1000);
							disconnectTestCount++;
							if (disconnectTestCount == 5)
								break;
						}
						if (device.IsConnected())
							MessageBox.Show(null, "Could not disconnect device.", "TAM Assistant", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch (Exception ex) 
					{
						DeviceExceptionManager.ActionFailed(ex);						
					}
					Cursor.Current = Cursors.Default;
				}
				else if (cmd == DeviceCommand.IMPORT_CALIBRATION)
				{
					Form mainForm = UICommandManager.MainForm;
					using (ImportThermostatCalibrationPage importForm = new ImportThermostatCalibrationPage(mainForm, deviceCache.Device))
						BaseUIProvider.ShowDialog(importForm);
					return true;
				}

				return false;
			}

			/// <summary>
			/// Minimize and Maximize show opposite check marks from the same minimized state.
			/// Disconnect is enabled only while connected, and Import Calibration only when the
			/// device file was read without error. Returns false for commands it does not know.
			/// </summary>
			public bool updateCommand(UICommand cmd, CommandUpdater cu)
			{
				if (cmd == DeviceCommand.MINIMIZE)
				{
					cu.Checked = DeviceUIManager.IsMiniViewerMinimized(deviceCache);
					cu.Enabled = true;
					return true;
				}
				else if (cmd == DeviceCommand.MAXIMIZE)
				{
					cu.Checked = !DeviceUIManager.IsMiniViewerMinimized(deviceCache);
					cu.Enabled = true;
					return true;
				}
				else if (cmd == DeviceCommand.RENAME) 
				{
					cu.Enabled = true;
					return true;
				}
				else if (cmd == DeviceCommand.PROPERTIES) 
				{
					cu.Enabled = true;
					return true;
				}
				else if (cmd == DeviceCommand.DISCONNECT)
				{
					cu.Enabled = deviceCache.Device.IsConnected();
					return true;
				}
				else if (cmd == DeviceCommand.IMPORT_CALIBRATION)
				{
					DeviceFileReadError fileError = deviceCache.Device.DeviceFileReadError;
					cu.Enabled = fileError == DeviceFileReadError.NONE;
					return true;
				}

				cmd = cu.getCommand();
				return false;
			}
		}
		#endregion
	}
}
