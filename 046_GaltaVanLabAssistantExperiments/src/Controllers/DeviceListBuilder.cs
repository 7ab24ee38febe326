/*
 * Fills a ListView with one item per device interface entry. Each interface's small image is
 * fetched at most once and kept in an ImageList shared across refreshes. The constructor attaches
 * that ImageList and a resize handler to the view. UpdateListView rebuilds every item and uses
 * FindImageIndex to look up the cached index by reference before asking DeviceInterfaceUIManager
 * for an image.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	internal class DeviceListBuilder
	{
		private class ImageEntry
		{
			internal DeviceInterface m_deviceInterface;
			internal int m_imageIndex;
			internal ImageEntry(DeviceInterface deviceInterface, int imageIndex)
			{
				m_deviceInterface = deviceInterface;
				m_imageIndex = imageIndex;
			}
		}
		#region Members
		private System.Windows.Forms.ListView m_listView;
		private System.Windows.Forms.ImageList imageList = new ImageList();
		/// <summary>
		/// Pairs each interface seen so far with its image index. An index of -1 records an
		/// interface that had no image, so it is not looked up again on later updates.
		/// </summary>
		private List<ImageEntry> m_devInterfaceImageIndices = new List<ImageEntry>();
		#endregion

		#region Constructors

		internal DeviceListBuilder(ListView listView)
		{
			m_listView = listView;
			m_listView.SmallImageList = imageList;
			m_listView.Resize += new EventHandler(listView_Resize);
		}

		private void listView_Resize(object sender, EventArgs e)
		{
			// Only a single-column view is stretched to the full client width; with zero or
			// several columns the widths stay as they are.
			if (m_listView.Columns.Count == 1) {
				m_listView.Columns[0].Width = m_listView.ClientSize.Width;
			}
		}

		#endregion

		#region Operations

		internal void UpdateListView(Experiment.DeviceInterfaceEntry[] entries)
		{
			if (m_listView == null) {
				return;
			}
			m_listView.Items.Clear();
			// A null array is handled as empty, so the view is just cleared.
			if (entries == null) {
				entries = new Experiment.DeviceInterfaceEntry[0];
			}
			ListViewItem[] items = new ListViewItem[entries.Length];
			for (int i = 0; i < items.Length; i++) {
				Experiment.DeviceInterfaceEntry entry = entries[i];
				int? imageIndex = FindImageIndex(entry.DeviceInterface);
				if (imageIndex == null) {
					System.Drawing.Image img = DeviceInterfaceUIManager.GetSmallBaseInterfaceImage(entry.DeviceInterface);
					if (img != null) {
						// The new image's index is the count before adding; for example, with 3
						// images already cached it lands at index 3.
						imageIndex = imageList.Images.Count;
						imageList.Images.Add(img);
					} else {
						imageIndex = -1;
					}
					m_devInterfaceImageIndices.Add(new ImageEntry(entry.DeviceInterface, imageIndex.Value));
				}
				items[i] = new ListViewItem(entry.DeviceInterface.FullName, imageIndex.Value);
				items[i].Tag = entry;
			}
			m_listView.Items.AddRange(items);
			m_listView.MultiSelect = true; 
		}

		private int? FindImageIndex(DeviceInterface devInterface)
		{
			for (int i = 0; i < m_devInterfaceImageIndices.Count; i++) {
				ImageEntry entry = m_devInterfaceImageIndices[i];
				// Matching is by reference, so two distinct interface objects get separate cache
				// entries even if they are equal.
				if (Object.ReferenceEquals(entry.m_deviceInterface, devInterface)) { 
					return entry.m_imageIndex;
				}

			}
			return null;
		}
		#endregion
	}
}
