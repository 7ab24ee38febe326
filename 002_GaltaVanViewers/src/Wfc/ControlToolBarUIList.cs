/*
 * Presents a ControlToolBar as an IUIList. Each item is a ControlToolBarButton in the toolbar's
 * Controls collection, so item indices are child-control indices and selection is the buttons'
 * Pushed state. Every button carries a ButtonViewContext as its data, which embeds a viewer in the
 * button's contents panel and lets setItem reach that context later. Clicks arrive through
 * ButtonClick, update the pushed states and then notify the registered listeners. The casts
 * throughout assume the toolbar holds only ControlToolBarButton children.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;

namespace GaltaVan.Viewers.Wfc
{
	internal class ControlToolBarUIList : IUIList
	{
		/// <summary>
		/// View context for one button: it docks the viewer's control inside the button's contents
		/// panel and remembers the current viewer so it can be detached when replaced or disposed.
		/// </summary>
		private class ButtonViewContext : ContainedViewContextWFC 
		{
			private ControlToolBarButton button;
			private Viewer viewer;

			public ButtonViewContext(ControlToolBarButton button) 
			{
				this.button = button;
			}

			// From ContainedViewContext
			public override void showChild(Viewer viewer, Control control)
			{
				// Clearing first keeps at most one control in the panel, and a null control leaves
				// the panel empty.
				button.contents.Controls.Clear();
				// control may be null
				if (control != null) 
				{
					if (control is Form) 
					{
						// A form must stop being top level before it can be nested. Its client
						// size is saved before the border is removed and restored afterwards, so
						// the content area keeps its size.
						Form f = (Form)control;
						f.TopLevel = false;
						Size clientSize = f.ClientSize;
						f.FormBorderStyle = FormBorderStyle.None;
						f.ClientSize = clientSize;
					}
					control.BackColor = System.Drawing.SystemColors.ControlDark;
					control.Dock = DockStyle.Fill;
					// The control's size, read before the control joins the panel, sets the size
					// of the button's contents area.
					button.ButtonContentsSize = control.Size;
					button.contents.Controls.Add(control);
				}
			}

			// Overriden from ContainedViewContext
			public override void showViewer(Viewer viewer)
			{
				// Showing the viewer already held does nothing; otherwise the old viewer is
				// detached before the new one is shown.
				if (this.viewer != viewer) 
				{
					ContainedViewContext.detachViewer(this.viewer);
					this.viewer = viewer;
					doShowViewer(viewer);
				}
			}

			public override object getContainer()
			{
				return button;
			}

			public override void Dispose()
			{
				ContainedViewContext.detachViewer(viewer);
			}
		}

		private ControlToolBar toolBar;
		
		private ArrayList listeners = new ArrayList();

		private bool allowMultiSelect = false;

		private EventHandler menu_popupEventHandler;

		internal ControlToolBarUIList(ControlToolBar toolBar) 
		{
			this.toolBar = toolBar;
			menu_popupEventHandler = new EventHandler(this.menu_popup);
			toolBar.ButtonClick += new ControlToolBarButtonClickEventHandler(this.toolBar_buttonClick);
		}

		internal bool AllowMultiSelect
		{
			get { return allowMultiSelect; }
			set { allowMultiSelect = value; }
		}

		public object getItem(int index)
		{
			return toolBar.Controls[index];
		}

		public void removeItem(int index)
		{
			toolBar.Controls.RemoveAt(index);
		}

		public int getItemCount()
		{
			return toolBar.Controls.Count;
		}

		/// <summary>
		/// The large image is not used. With a viewer, the button is expanded and the viewer is
		/// shown in it. If the viewer rejects this context with IllegalViewContextException, the
		/// button stays expanded and empty. Without a viewer, the button is minimized.
		/// </summary>
		public object addItem(string text, 
			Image smallImage, Image largeImage,
			Image smallOverlayImage, Image largeOverlayImage,
			Viewer viewer, ViewerCommandData cmdData)
		{
			ControlToolBarButton button = new ControlToolBarButton();
			button.Text = text;
			button.setMinimizedImage(smallImage);

			ButtonViewContext viewContext = new ButtonViewContext(button);
			button.setData(viewContext);

			button.setLargeOverlayImage(largeOverlayImage);
			button.setSmallOverlayImage(smallOverlayImage);

			if (viewer != null) 
			{
				button.Minimized = false;
				try 
				{
					viewContext.showViewer(viewer);
				} 
				catch (IllegalViewContextException)
				{}
			}
			else 
				button.Minimized = true;

			// Add the context menu
			if (cmdData != null) 
			{
				UICommandManager.AssignContextMenu(
					button, cmdData.getCommandSet(), cmdData.getCommandListener());
			}

			toolBar.Controls.Add(button);
			return button;

		}

		public object insertItem(int index, string text, 
			Image smallImage, Image largeImage,
			Image smallOverlayImage, Image largeOverlayImage,
			Viewer viewer, ViewerCommandData cmdData)
		{
			ControlToolBarButton button = new ControlToolBarButton();
			button.Text = text;
			button.setMinimizedImage(smallImage);

			ButtonViewContext viewContext = new ButtonViewContext(button);
			button.setData(viewContext);

			button.setLargeOverlayImage(largeOverlayImage);
			button.setSmallOverlayImage(smallOverlayImage);

			if (viewer != null) 
			{
				button.Minimized = false;
				try 
				{
					viewContext.showViewer(viewer);
				} 
				catch (IllegalViewContextException)
				{}
			}
			else 
				button.Minimized = true;

			// Add the context menu
			if (cmdData != null) 
			{
				UICommandManager.AssignContextMenu(
					button, cmdData.getCommandSet(), cmdData.getCommandListener());
			}

			// The button is appended first and then moved to the requested position, since the
			// control collection has no insert operation.
			toolBar.Controls.Add(button);
			toolBar.Controls.SetChildIndex(button, index);
			return button;

		}

		public object setItem(int index, string text, 
			Image smallImage, Image largeImage,
			Image smallOverlayImage, Image largeOverlayImage,
			Viewer viewer, ViewerCommandData cmdData)
		{
			// Updates the existing button in place and reuses the ButtonViewContext stored when
			// the item was added. Null command data removes any context menu assigned before.
			ControlToolBarButton button = (ControlToolBarButton)toolBar.Controls[index];
			button.Text = text;
			button.setMinimizedImage(smallImage);
			button.setLargeOverlayImage(largeOverlayImage);
			button.setSmallOverlayImage(smallOverlayImage);
			if (viewer != null) 
			{
				button.Minimized = false;
				ButtonViewContext viewContext = (ButtonViewContext)button.getData();
				try 
				{
					viewContext.showViewer(viewer);
				} 
				catch (IllegalViewContextException)
				{}
			}
			else 
				button.Minimized = true;

			// Add the context menu
			if (cmdData != null) 
			{
				UICommandManager.AssignContextMenu(
					button, cmdData.getCommandSet(), cmdData.getCommandListener());
			}
			else 
			{
				UICommandManager.AssignContextMenu(
					button, null);
			}
			return button;
		}

		public object[] getSelectedItems()
		{
			// Two passes: the first counts pushed buttons to size the array, the second fills it
			// in order. With buttons A, B and C and only B pushed, the result is [B].
			int nrOfSelectedItems = 0;
			for (int ii = 0; ii < toolBar.Controls.Count; ii++) 
			{
				if (((ControlToolBarButton)toolBar.Controls[ii]).Pushed)
					nrOfSelectedItems++;
			}
			object[] items = new ControlToolBarButton[nrOfSelectedItems];

			int index = 0;
			for (int ii = 0; ii < toolBar.Controls.Count; ii++) 
			{
				ControlToolBarButton button = (ControlToolBarButton)toolBar.Controls[ii];
				if (button.Pushed)
					items[index++] = button;
			}
			return items;
		}

		/// <summary>
		/// Each button ends up pushed exactly when it appears in items, compared by reference. An
		/// empty array releases every button.
		/// </summary>
		public void setSelectedItems(object[] items)
		{
			// Deselect all currently selected buttons
			for (int ii = 0; ii < toolBar.Controls.Count; ii++) 
			{
				ControlToolBarButton button = (ControlToolBarButton)toolBar.Controls[ii];
				bool selected = false;
				for (int jj = 0; jj < items.Length; jj++) 
				{
					if (button == items[jj])
					{
						button.Pushed = true;
						selected = true;
						break;
					}
				}
				if (!selected)
					button.Pushed = false;
			}
		}


		public int IndexOf(object item)
		{
			return toolBar.Controls.IndexOf((Control)item);
		}

		public void addListener(IListViewListener listener)
		{
			listeners.Add(listener);
		}

		public void removeListener(IListViewListener listener)
		{
			listeners.Remove(listener);
		}

		private void menu_popup(object source, EventArgs e)
		{
		}


		/// <summary>
		/// In single-select mode the clicked button becomes the only pushed one, and listeners get
		/// it with its index; clicking the third button sends index 2. In multi-select mode the
		/// clicked button just toggles.
		/// </summary>
		private void toolBar_buttonClick(object source, ControlToolBarButtonClickEventArgs e)
		{
			object newElement = null;
			int index = 0;

			if (!allowMultiSelect) 
			{
				// First clear all previously selected buttons
				for (int ii = 0; ii < toolBar.Controls.Count; ii++) 
				{
					ControlToolBarButton button = (ControlToolBarButton)getItem(ii);

					if (button == e.button) 
					{
						button.Pushed = true;
						newElement = button;
						index = ii;
					}
					else 
						button.Pushed = false;
				}
			}
			else 
			{
				// Multiple selections are allowed.
				// Just toggle the pushed state
				e.button.Pushed = !e.button.Pushed;
			}

			// Listeners are called after the pushed states change, so getSelectedItems called from
			// a listener sees the new selection.
			for(int ii = 0; ii<listeners.Count; ii++) 
			{
				((IListViewListener)listeners[ii]).elementSelected(newElement, index);
			}
		}

	}
}
