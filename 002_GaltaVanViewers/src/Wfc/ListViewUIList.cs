/*
 * Presents a Windows Forms ListView as an IUIList whose items are ListViewItem objects. Only the
 * text and small image of each item are used; large and overlay images, viewers and command data
 * are ignored. Small images go into an image list built on first use. Click and key-up events tell
 * the registered listeners about the selection, always with index -1.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;


namespace GaltaVan.Viewers.Wfc
{
	internal class ListViewUIList : IUIList
	{
		private ListView listView;
		private EventHandler listView_clickHandler;
		private KeyEventHandler listView_keyDownHandler;

		private ArrayList listeners = new ArrayList();

		private ImageListBuilder smallImageListBuilder;

		internal ListViewUIList(ListView listView) 
		{
			this.listView = listView;
			// Add listeners
        		listView_clickHandler = new System.EventHandler(this.listView_click);
			listView_keyDownHandler = new System.Windows.Forms.KeyEventHandler(this.listView_keyDown);
			listView.Click += listView_clickHandler;
			// The key handler is attached to KeyUp, so listeners hear about a key only after it is
			// released.
			listView.KeyUp += listView_keyDownHandler;
		}

		private void listView_click(object source, EventArgs e)
		{
			// A click reports the item only when exactly one is selected; with none or several
			// selected it reports null.
			ListViewItem[] items = new ListViewItem[listView.SelectedItems.Count];
			listView.SelectedItems.CopyTo(items, 0);
			for(int ii = 0; ii < listeners.Count; ii++) 
			{
				((IListViewListener)listeners[ii]).elementSelected((items.Length == 1) ? items[0] : null, -1);
			}
		}

		private void listView_keyDown(object source, KeyEventArgs e)
		{
			// A key release reports the first selected item even when several are selected.
			for(int ii = 0; ii < listeners.Count; ii++) 
			{
				((IListViewListener)listeners[ii]).elementSelected((listView.SelectedItems.Count > 0) ? listView.SelectedItems[0] : null, -1);
			}
		}

		/// <summary>
		/// A null image maps to -1, meaning no image. The first non-null image creates the 16 by 16
		/// builder and hands its list to the ListView, so later indices refer to that list.
		/// </summary>
		private int getSmallImageIndex(Image image)
		{
			int imageIndex = -1;
			if (image != null) 
			{
				if (smallImageListBuilder == null) 
				{
					smallImageListBuilder = new ImageListBuilder(16, 16, SystemColors.Window);
					listView.SmallImageList = smallImageListBuilder.getImageList();
				}
				imageIndex = smallImageListBuilder.addImage(image);
			}

			return imageIndex;
		}

		public object getItem(int index)
		{
			return listView.Items[index];
		}

		public void removeItem(int index)
		{
			listView.Items.RemoveAt(index);
		}

		public int getItemCount()
		{
			return listView.Items.Count;
		}

		public object insertItem(int index, string text, 
			Image smallImage, Image largeImage,
			Image smallOverlayImage, Image largeOverlayImage,
			Viewer viewer, ViewerCommandData cmdData)
		{
			ListViewItem item = new ListViewItem();
			item.Text = text;
			item.ImageIndex = getSmallImageIndex(smallImage);
			listView.Items.Insert(index, item);
			return item;
		}

		public object setItem(int index, string text, 
			Image smallImage, Image largeImage,
			Image smallOverlayImage, Image largeOverlayImage,
			Viewer viewer, ViewerCommandData cmdData)
		{
			ListViewItem item = listView.Items[index];
			item.Text = text;
			item.ImageIndex = getSmallImageIndex(smallImage);
			return item;
		}


		public object addItem(string text, 
			Image smallImage, Image largeImage,
			Image smallOverlayImage, Image largeOverlayImage,
			Viewer viewer, ViewerCommandData cmdData)
		{
			ListViewItem item = new ListViewItem();
			item.Text = text;
			item.ImageIndex = getSmallImageIndex(smallImage);
			listView.Items.Add(item);
			return item;
		}

		public object[] getSelectedItems()
		{
			object[] items = new object[listView.SelectedItems.Count];
			listView.SelectedItems.CopyTo(items, 0);
			return items;
		}

		public void setSelectedItems(object[] items)
		{
			for (int ii = 0; ii<items.Length; ii++) 
			{
				// Every element must be a ListViewItem; anything else makes the cast throw.
				ListViewItem item = (ListViewItem)items[ii];
				item.Selected = true;
			}
		}

		public int IndexOf(object item)
		{
			// Index is -1 for an item that is not in a ListView.
			return ((ListViewItem)item).Index;
		}

		public void addListener(IListViewListener listener)
		{
			listeners.Add(listener);
		}

		public void removeListener(IListViewListener listener)
		{
			listeners.Remove(listener);
		}
	}
}
