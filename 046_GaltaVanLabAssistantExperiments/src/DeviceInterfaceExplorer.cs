/*
 * Links a device list view, a group selector and a detail host control for one experiment cache.
 * The list shows the experiment's device interface entries with icons, and selecting entries fills
 * destControl with a control built for them, or with an empty-state message. Cache events reload
 * the entries, and list selection or focus sets a flag that the static idle handler consumes.
 * DevicesPanelActive decides whether the device details or the DeviceGroupsControl is in front,
 * and which of the two lists shows its selection; picking a group switches to the groups panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.Contexts;

using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Experiments {
	/// <summary>
	/// Holds event subscriptions on the cache, the list view and the static Idle event, so Dispose
	/// must be called to release them.
	/// </summary>
	class DeviceInterfaceExplorer : IDisposable {

		Experiment.DeviceInterfaceEntry[] currentEntries;
		ExperimentControllerClientCache controllerCache;
		ListView listView;
		ImageList imageList = new ImageList();
		DeviceGroupsSelector m_groupSelector;

		/// <summary>
		/// Maps each device interface object to its index in imageList, or -1 when it has no image.
		/// RefComparer makes keys match by reference, and entries are never removed, so icons are
		/// reused across list rebuilds.
		/// </summary>
		ListDictionary devInterfaceImageIndices =
			new ListDictionary(new RefComparer());
		Control destControl;
		DeviceGroupsControl m_deviceGroupsControl;

		public DeviceInterfaceExplorer(ExperimentControllerClientCache controllerCache, ListView listView,
			DeviceGroupsSelector groupSelector, Control destControl,
			DeviceGroupsControl deviceGroupsControl) {
			this.controllerCache = controllerCache;
			this.listView = listView;
			this.destControl = destControl;
			m_groupSelector = groupSelector;

			m_deviceGroupsControl = deviceGroupsControl;

			// The entries are loaded whether or not a list view is given.
			this.currentEntries = controllerCache.GetDeviceInterfaceEntries();

			controllerCache.DeviceInterfacesChanged += new EventHandler(controllerCache_DeviceInterfacesChanged);
			controllerCache.ExperimentTransferred += new EventHandler(controllerCache_ExperimentTransferred);

			if (listView != null) {
				// Setting DevicesPanelActive to true puts the groups control behind the device
				// details; with no list view the groups control is brought to the front instead
				// and the flag stays false.
				DevicesPanelActive = true;
				listView.SmallImageList = imageList;
				listView.SelectedIndexChanged += new EventHandler(listView_SelectedIndexChanged);
				listView.Enter += new EventHandler(listView_Enter);

				UpdateListView();
			} else {
				m_deviceGroupsControl.BringToFront();
			}

			if (m_groupSelector != null) {
				m_groupSelector.ExperimentCache = controllerCache;

				m_groupSelector.SelectedDeviceGroupChanged += new EventHandler(groupSelector_SelectedDeviceGroupChanged);
			}

			SafeApplication.Idle += new EventHandler(Application_Idle);			
		}

		/// <summary>
		/// A group selection always switches to the groups panel; when the selection is null, the
		/// groups control keeps the group it already shows.
		/// </summary>
		private void groupSelector_SelectedDeviceGroupChanged(object sender, EventArgs e) {
			this.DevicesPanelActive = false;

			if (m_groupSelector.SelectedDeviceGroup != null) {
				m_deviceGroupsControl.SelectedDeviceGroup = m_groupSelector.SelectedDeviceGroup;
			}
		}

		/// <summary>
		/// Example of icon indices: the first interface with an image gets 0, the next new one 1,
		/// one without an image -1 (no icon), and repeated interfaces reuse their cached index.
		/// </summary>
		private void UpdateListView() {
			if (listView == null) {
				return;
			}

			listView.Items.Clear();
			ListViewItem[] newItems = new ListViewItem[currentEntries.Length];
			for (int i = 0; i < newItems.Length; i++) {
				Experiment.DeviceInterfaceEntry currEntry = currentEntries[i];
				int imageIndex;
				if (devInterfaceImageIndices.Contains(currEntry.DeviceInterface)) {
					imageIndex = (int)devInterfaceImageIndices[currEntry.DeviceInterface];
				}
				else {
					Image image = DeviceInterfaceUIManager.GetSmallBaseInterfaceImage(currEntry.DeviceInterface);
					if (image != null) {
						imageIndex = imageList.Images.Count;
						imageList.Images.Add(image);
					}
					else {
						imageIndex = -1;
					}
					devInterfaceImageIndices[currEntry.DeviceInterface] = imageIndex;
				}
				newItems[i] = new ListViewItem(currEntry.DeviceInterface.FullName, imageIndex);
				newItems[i].Tag = currEntry;
			}
			listView.Items.AddRange(newItems);
			listView.MultiSelect = true;

			// Every rebuild resets the detail area to an empty control whose message depends on
			// whether any devices are listed.
			EmptyDeviceControl emptyControl = new EmptyDeviceControl();

			if (listView.Items.Count > 0) {
				emptyControl.Message = LabAssistantResources.GetDefaultString("diExplorer_NoDeviceSelected");
			} else {
				emptyControl.Message = LabAssistantResources.GetDefaultString("diExplorer_NoDevices");
			}
			UIUtil.SetFilledChild(destControl, emptyControl);
		}

		/// <summary>
		/// Requires a list view; entries come back in SelectedItems order.
		/// </summary>
		public Experiment.DeviceInterfaceEntry[] GetSelectedDevices() {
			ListView.SelectedListViewItemCollection selectedItems = listView.SelectedItems;
			Experiment.DeviceInterfaceEntry[] entries = new Experiment.DeviceInterfaceEntry[selectedItems.Count];
			for (int i = 0; i < selectedItems.Count; i++) {
				entries[i] = (Experiment.DeviceInterfaceEntry)selectedItems[i].Tag;
			}

			return entries;
		}

		void controllerCache_DeviceInterfacesChanged(
			object source, EventArgs e) {
			currentEntries = controllerCache.GetDeviceInterfaceEntries();
			UpdateListView();
		}

		/// <summary>
		/// Set by selection or focus and consumed in Application_Idle, so several list events lead
		/// to one rebuild of the detail control.
		/// </summary>
		bool selectedIndexChanged = false;

		void listView_SelectedIndexChanged(object source, EventArgs e) {
			selectedIndexChanged = true;
			DevicesPanelActive = true;
		}

		void listView_Enter(object sender, EventArgs e) {
			selectedIndexChanged = true;
			DevicesPanelActive = true;
		}


		/// <summary>
		/// Builds parallel arrays, devices[i] and providers[i], for the selected entries; a null
		/// result from the factory falls back to an empty control. With nothing selected, an empty
		/// control with a message is shown.
		/// </summary>
		void Application_Idle(object source, EventArgs e) {
			if (selectedIndexChanged) {
				DevicesPanelActive = true;
				selectedIndexChanged = false;

				if (listView.SelectedItems.Count > 0) {
					DeviceInterface[] devices = new DeviceInterface[listView.SelectedItems.Count];
					IExtractedHistoriesProvider[] providers = new IExtractedHistoriesProvider[listView.SelectedItems.Count];
					for (int i = 0; i < listView.SelectedItems.Count; i++) {
						Experiment.DeviceInterfaceEntry entry = (Experiment.DeviceInterfaceEntry)listView.SelectedItems[i].Tag;

						devices[i] = entry.DeviceInterface;
						providers[i] = controllerCache.GetExtractedHistoriesProvider(entry.DeviceInterface);
					}

					Control val = DeviceInterfaceUIManager.CreateDeviceInterfaceControl(devices, providers, null);
					if (val == null) {
						val = new EmptyDeviceControl();
					}
					if (val != null) {
						UIUtil.SetFilledChild(destControl, val);
						return;
					}
				}

				EmptyDeviceControl emptyControl = new EmptyDeviceControl();
				if (listView.Items.Count > 0) {
					emptyControl.Message = LabAssistantResources.GetDefaultString("diExplorer_NoDeviceSelected");
				} else {
					emptyControl.Message = LabAssistantResources.GetDefaultString("diExplorer_NoDevices");
				}
				UIUtil.SetFilledChild(destControl, emptyControl);
			}
		}

		/// <summary>
		/// Detaches from the list view's selection event, from both cache events and from Idle.
		/// </summary>
		public void Dispose() {
			if (listView != null) {
				listView.SelectedIndexChanged -= new EventHandler(listView_SelectedIndexChanged);
			}

			controllerCache.DeviceInterfacesChanged -= new EventHandler(controllerCache_DeviceInterfacesChanged);
			controllerCache.ExperimentTransferred -= new EventHandler(controllerCache_ExperimentTransferred);

			SafeApplication.Idle -= new EventHandler(Application_Idle);
		}

		/// <summary>
		/// A transferred experiment is reloaded the same way as a change in its device interfaces.
		/// </summary>
		void controllerCache_ExperimentTransferred(object sender, System.EventArgs e) {
			currentEntries = controllerCache.GetDeviceInterfaceEntries();
			UpdateListView();
		}

		bool m_devicesPanelActive;
		/// <summary>
		/// Acts only on a change. True puts the groups control behind the device details, shows the
		/// device list's selection and hides the group selector's; false does the reverse.
		/// </summary>
		private bool DevicesPanelActive {
			get {
				return m_devicesPanelActive;
			}
			set {
				if (m_devicesPanelActive != value) {
					m_devicesPanelActive = value;

					if (value) {
						this.m_deviceGroupsControl.SendToBack();
					} else {
						this.m_deviceGroupsControl.BringToFront();
					}

					if (m_groupSelector != null) {
						m_groupSelector.HideSelection = m_devicesPanelActive;
					}
					listView.HideSelection = !m_devicesPanelActive;
				}
			}
		}
	}

	/// <summary>
	/// Returns 0 only for the same reference and 1 otherwise; ListDictionary only tests for 0, so
	/// lookups match by identity whatever Equals does, and the ordering carries no meaning.
	/// </summary>
	class RefComparer : IComparer {
		public int Compare(object x, object y) {
			if (x == y) {
				return 0;
			}

			return 1;
		}
	}
}
