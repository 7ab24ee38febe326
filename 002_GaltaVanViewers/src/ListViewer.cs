/*
 * Keeps a UI list in step with elements that come from a fixed array or from a MulticastingVector
 * whose add, remove and change notices it handles. Optional databases supply each element's text,
 * images, viewer and commands; a missing database gives fallback text or null. Two hashtables map
 * UI items to elements and back, and are updated whenever items are inserted, removed or rebuilt.
 * Changes are queued and applied in one pass when the main-thread listener queue empties.
 * Selections are forwarded to IListViewListener objects through a shared event object. setUIList
 * must run before any method that touches uiList.
 */
using System;
using System.Drawing;
using System.Collections;

using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.Viewers
{
	public abstract class ListViewer: Viewer, IVectorListener, IListViewListener
	{

		#region Event helpers
		/// <summary>
		/// sendListEvent reuses one instance of this class for every event. The multicaster unpacks
		/// its fields, so listeners never receive the object itself.
		/// </summary>
		protected class ListViewEvent
		{
			public const int ELEMENT_SELECTED = 0;

			public int idEvent;
			public int index;
			public object element;

			public ListViewEvent()
			{
			}

			public ListViewEvent(int idEvent, int index, object element)
			{
				this.idEvent = idEvent;
				this.index = index;
				this.element = element;
			}
		}
		#endregion Event helpers

		#region ListViewer member variables

		/// <summary>
		/// This is the element source when no vector is given; buildList uses it only when
		/// multicastingVector is null.
		/// </summary>
		protected object[] elements;
		protected MulticastingVector multicastingVector;
		protected IStringDatabase stringDatabase;
		protected IImageDatabase imageDatabase;
		protected IViewerDatabase viewerDatabase;
		protected ICommandDatabase commandDatabase;

		Multicaster multicaster = new Multicaster();
		ListViewEvent _event = new ListViewEvent();

		/// <summary>
		/// The two maps must stay inverse to each other. A null element is kept only in
		/// itemToElement, because a Hashtable key cannot be null.
		/// </summary>
		Hashtable itemToElement = new Hashtable(); // <Item, Element>
		Hashtable elementToItem = new Hashtable(); // <Element, Item>

		Listener listener;

		// These changed elements are put in the queue.
		ArrayList changedElements = new ArrayList();

		#endregion ListViewer member variables

		/// <summary>
		/// Both constructors only store their arguments. No UI exists until setUIList is called,
		/// which also builds the list.
		/// </summary>
		protected ListViewer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase,
			IViewerDatabase viewerDatabase, ICommandDatabase commandDatabase)
		{
			this.elements = elements;
			this.stringDatabase = stringDatabase;
			this.imageDatabase = imageDatabase;
			this.viewerDatabase = viewerDatabase;
			this.commandDatabase = commandDatabase;

			this.listener = new Listener(this);
		}

		protected ListViewer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase,
			IViewerDatabase viewerDatabase, ICommandDatabase commandDatabase)
		{
			this.multicastingVector = vector;
			this.stringDatabase = stringDatabase;
			this.imageDatabase = imageDatabase;
			this.viewerDatabase = viewerDatabase;
			this.commandDatabase = commandDatabase;

			this.listener = new Listener(this);
		}

		#region Element Support Functions
		/// <summary>
		/// Falls back to ToString when no string database is set, and to the literal "(null)" when
		/// the element is null.
		/// </summary>
		public string getTextForElement(object element)
		{
			if (element != null)
			{
				if (stringDatabase != null)
					return stringDatabase.getStringForObject(element);
				else
					return element.ToString();
			}
			else
				return "(null)";
		}

		public Viewer getViewerForElement(object element)
		{
			if (element != null &&
				viewerDatabase != null)
			{
				return viewerDatabase.getObjectViewer(element);
			}
			else
				return null;
		}

		public string[] getSubItemsForElement(object element)
		{
			return null;
		}

		public Image getSmallImageForElement(object element)
		{
			if (element != null &&
				imageDatabase != null)
			{
				return imageDatabase.getSmallImageForObject(element);
			}
			else
				return null;
		}

		public Image getLargeImageForElement(object element)
		{
			if (element != null &&
				imageDatabase != null)
			{
				return imageDatabase.getLargeImageForObject(element);
			}
			else
				return null;
		}

		/// <summary>
		/// Overlay images are available only when the image database also implements
		/// IOverlayImageDatabase; otherwise the result is null.
		/// </summary>
		public Image getSmallOverlayImageForElement(object element)
		{
			if (element != null &&
				imageDatabase is IOverlayImageDatabase)
			{
				return ((IOverlayImageDatabase)imageDatabase).getSmallOverlayImageForObject(element);
			}
			else
				return null;
		}
		public Image getLargeOverlayImageForElement(object element)
		{
			if (element != null &&
				imageDatabase is IOverlayImageDatabase)
			{
				return ((IOverlayImageDatabase)imageDatabase).getLargeOverlayImageForObject(element);
			}
			else
				return null;
		}

		public ViewerCommandData getCommandsForElement(object element)
		{
			if (element != null &&
				commandDatabase != null)
				return commandDatabase.getCommandsForObject(element);
			else
				return null;
		}
		#endregion Element Support Functions

		/// <summary>
		/// Maps each selected UI item back to its element. An item with no entry gives a null slot,
		/// because the Hashtable indexer returns null for a missing key.
		/// </summary>
		public object[] getSelectedElements()
		{
			object[] items = uiList.getSelectedItems();
			object[] itemObjects = new object[items.Length];

			for (int i = 0; i < items.Length; i++)
				itemObjects[i] = itemToElement[items[i]];

			return itemObjects;
		}

		/// <summary>
		/// Overwrites the shared event object before multicasting, so its fields hold this event's
		/// values only during the callListeners call.
		/// </summary>
		protected void sendListEvent(int idEvent, object element, int index)
		{
			this._event.idEvent = idEvent;
			this._event.element = element;
			this._event.index = index;

			this.multicaster.callListeners(_event);

		}

		/// <summary>
		/// Inserts the UI item at the element's index in the vector, then records the mapping in
		/// both directions, except that a null element is recorded only from its item.
		/// </summary>
		public virtual void elementAdded(object element, int index)
		{
			string elementText = getTextForElement(element);
			object item =
				uiList.insertItem(index, elementText,
				getSmallImageForElement(element), getLargeImageForElement(element),
				getSmallOverlayImageForElement(element), getLargeOverlayImageForElement(element),
				getViewerForElement(element), getCommandsForElement(element));

			itemToElement[item] = element;
			if (element != null)
				elementToItem[element] = item;
		}

		/// <summary>
		/// Drops any pending change for the element first, so updateChangedElements does not later
		/// refresh an item that is gone. The item is looked up by index before the UI removes it.
		/// </summary>
		public void elementRemoved(object element, int index)
		{
			changedElements.Remove(element);

			object item = uiList.getItem(index);

			itemToElement.Remove(item);
			if (element != null)
				elementToItem.Remove(element);

			uiList.removeItem(index);
		}

		/// <summary>
		/// Only queues the element, at most once; updateChangedElements refreshes the UI later. The
		/// index argument is not used.
		/// </summary>
		public void elementChanged(object element, int index)
		{
			if (!changedElements.Contains(element))
				changedElements.Add(element);
		}

		/// <summary>
		/// Rebuilds the UI item of each queued element at that element's current vector index, then
		/// empties the queue. For example, if elements A and B were both changed, both items are
		/// rebuilt in one pass and the queue ends empty.
		/// </summary>
		void updateChangedElements()
		{
			for (int i = 0; i < changedElements.Count; i++)
			{
				object element = changedElements[i];
				object item = elementToItem[element];
				int index = multicastingVector.IndexOf(element);

				// Skips only this element; the rest of the pass continues and the queue is cleared.
				if (item == null || index < 0)
					continue;	// Not a valid element... Very strange but may happen.

				// Can't just use setText() because f.ex. the images may also have changed.
				elementToItem.Remove(element);
				itemToElement.Remove(item);

				// Remember that setItem may call eventhandlers... (ListView.setItemText for ex.)
				item = uiList.setItem(index, getTextForElement(element),
					getSmallImageForElement(element), getLargeImageForElement(element),
					getSmallOverlayImageForElement(element), getLargeOverlayImageForElement(element),
					getViewerForElement(element), getCommandsForElement(element));

				// The mapping is registered again under the item that setItem returns, which may
				// be a different object from the old item.
				elementToItem[element] = item;
				itemToElement[item] = element;
			}

			changedElements.Clear();
		}

		/// <summary>
		/// The UI list calls this method. It turns the UI item into its element before forwarding.
		/// The lock keeps concurrent elementSelected calls from overlapping on the shared event
		/// object.
		/// </summary>
		public void elementSelected(object item, int index)
		{
			lock (this)
			{
				sendListEvent(ListViewEvent.ELEMENT_SELECTED, item != null ? itemToElement[item] : null, index);
			}
		}

		/// <summary>
		/// Returns at once if no UI list is set. Each element gets one appended item, under the
		/// same mapping rules as elementAdded.
		/// </summary>
		protected void buildList()
		{
			if (uiList == null) return;

			object[] elements = this.elements;
			if (this.multicastingVector != null)
			{
				// We need to copy the elements because otherwise the del
				// eventhandlers might be called while processing it in the loop
				// below... This might crash the app (because of the threading).
				lock (multicastingVector)
				{
					elements = new object[multicastingVector.Count];
					multicastingVector.CopyTo(elements);
				}
			}

			for (int i = 0; i < elements.Length; i++)
			{
				string element = getTextForElement(elements[i]);
				object treeItem = uiList.addItem(element,
					getSmallImageForElement(elements[i]), getLargeImageForElement(elements[i]),
					getSmallOverlayImageForElement(elements[i]), getLargeOverlayImageForElement(elements[i]),
					getViewerForElement(elements[i]), getCommandsForElement(elements[i]));
				itemToElement[treeItem] = elements[i];
				if (elements[i] != null)
					elementToItem[elements[i]] = treeItem;
			}
		}

		/// <summary>
		/// Selecting null clears the selection. Listeners are then notified directly with index -1,
		/// because the element's position is not looked up here.
		/// </summary>
		public void setSelectedElement(object element)
		{
			uiList.setSelectedItems(element == null ?
				new object[0] : new object[1] { elementToItem[element] });
			sendListEvent(ListViewEvent.ELEMENT_SELECTED, element, -1);
		}

		/// <summary>
		/// Listeners are registered before buildList fills the list, so later vector changes reach
		/// this viewer through MainThreadListener. QueueEmpty is reached through the type, so this
		/// handler is called whenever that shared queue empties and then flushes this viewer's
		/// changes.
		/// </summary>
		protected void setUIList(IUIList uiList)
		{
			this.uiList = uiList;
			this.uiList.addListener(this);

			if (multicastingVector != null)
			{
				multicastingVector.addListener(new MainThreadListener(this));
				MainThreadListener.QueueEmpty += new EventHandler(mainThread_queueEmpty);
			}

			if (this.viewerDatabase != null)
				this.viewerDatabase.addChangeListener(listener);

			this.buildList();
		}

		public void addListener(IListViewListener listener)
		{
			multicaster.addListener(listener);
		}

		public void removeListener(IListViewListener listener)
		{
			multicaster.removeListener(listener);
		}

		protected IUIList uiList = null;

		/// <summary>
		/// Unhooks from the queue-empty event, from the vector and from the viewer database. The UI
		/// list and both maps are left as they are.
		/// </summary>
		protected internal override void detach()
		{
			if (multicastingVector != null)
			{
				MainThreadListener.QueueEmpty -= new EventHandler(mainThread_queueEmpty);
				multicastingVector.removeListener(this);
			}

			if (this.viewerDatabase != null)
				this.viewerDatabase.removeChangeListener(listener);
		}

		private void mainThread_queueEmpty(object source, EventArgs e)
		{
			updateChangedElements();
		}


		/// <summary>
		/// Calls the listener method that matches the event id; unknown ids are ignored and the
		/// result is always null.
		/// </summary>
		private class Multicaster: EventMulticaster
		{
			protected override object callListener(IEventListener listener, object _object)
			{
				ListViewEvent listViewEvent = (ListViewEvent)_object;

				switch (listViewEvent.idEvent)
				{
					case ListViewEvent.ELEMENT_SELECTED:
						((IListViewListener)listener).elementSelected(listViewEvent.element, listViewEvent.index);
						break;
				}

				return null;
			}

			/// <summary>
			/// Makes the base callListeners callable from the enclosing ListViewer.
			/// </summary>
			internal new void callListeners(object obj)
			{
				base.callListeners(obj);
			}
		}

		/// <summary>
		/// Forwards a database change notice for an element into the change queue, passing the
		/// element's current item position in the UI list.
		/// </summary>
		sealed class Listener: IDatabaseChangeListener
		{
			private ListViewer owner;

			internal Listener(ListViewer owner)
			{
				this.owner = owner;
			}

			public void dataChangedForObject(object element)
			{
				owner.elementChanged(element, owner.uiList.IndexOf(owner.elementToItem[element]));
			}
		}
	}

}
