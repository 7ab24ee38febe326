/*
 * Pairs a list viewer with a second view context that shows a viewer for whichever element is
 * selected. A private Listener receives selection events from the list viewer and activation
 * events from the element context. It keeps CurrentElement in step and caches one viewer per
 * element in a hashtable, so reselecting an element reuses its viewer. Subclasses wire everything
 * up by calling setElementViewContext and setListViewContext from their showIn or attachTo. detach
 * clears both contexts and disposes the optional disposable.
 */
using System;
using System.Collections;
using System.Text;

using GaltaVan.Util;

namespace GaltaVan.Viewers
{
    public abstract class ListExplorer : Viewer
	{
		protected object[] elements;
		protected MulticastingVector multicastingVector;
		internal IViewerDatabase elementViewDatabase;
		internal ListViewer listViewer;
		protected System.IDisposable disposable;

		/// <summary>
		/// Maps each element to its viewer. Null elements are never stored because Hashtable
		/// rejects null keys, and entries are dropped only when the element context reports their
		/// viewer destroyed.
		/// </summary>
		private System.Collections.Hashtable viewers = new System.Collections.Hashtable();
		private AttachedViewContext listViewContext;

		internal ContainedViewContext elementViewContext;
		private object currentElement;
        private Listener listener;

        /// <summary>
        /// The first two constructors build their own list viewer through GUIFactory, so a factory
        /// must already be registered. All three register the same Listener on the list viewer.
        /// </summary>
        protected ListExplorer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase, System.IDisposable disposable)
        {
            this.listViewer = GUIFactory.createListViewer(elements, stringDatabase, imageDatabase, itemViewDatabase, commandDatabase);
            this.elementViewDatabase = elementViewDatabase;
            this.disposable = disposable;
            
            this.listener = new Listener( this );
            listViewer.addListener(listener);
        }
        protected ListExplorer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase, System.IDisposable disposable)
        {
            this.listViewer = GUIFactory.createListViewer(vector, stringDatabase, imageDatabase, itemViewDatabase, commandDatabase);
            this.elementViewDatabase = elementViewDatabase;
            this.disposable = disposable;
            
            this.listener = new Listener( this );
            listViewer.addListener(listener);
        }
        protected ListExplorer(IViewerDatabase elementViewDatabase, ListViewer listViewer, System.IDisposable disposable)
        {
            this.elementViewDatabase = elementViewDatabase;
            this.listViewer = listViewer;
            this.disposable = disposable;
            
            this.listener = new Listener( this );
            listViewer.addListener(listener);
        }
        
        internal object CurrentElement
        {
            get
            {
                return currentElement;
            }
            set
            {
                currentElement = value;
            }
        }
        protected void viewElement(object element)
		{
		}

		protected void setListViewContext(AttachedViewContext listViewContext)
		{
            this.listViewContext = listViewContext;
            listViewContext.attachViewer(listViewer);
		}
		
		/// <summary>
		/// Also registers the shared Listener with the element context; this is how viewer
		/// activation and destruction in that context feed back into the selection.
		/// </summary>
		protected void setElementViewContext(ContainedViewContext elementViewContext)
		{
			this.elementViewContext = elementViewContext;
            elementViewContext.addListener(listener);
        }
		
		/// <summary>
		/// Requires both contexts to have been set by showIn or attachTo. If a context refuses the
		/// reset, that is ignored so the disposable is still released. Clearing the field
		/// afterwards makes a second detach skip disposal.
		/// </summary>
		protected internal override void detach()
		{
			try
			{
				listViewContext.attachViewer(null);
				elementViewContext.showViewer(null);
			}
			catch (IllegalViewContextException)
			{}
            if (disposable != null)
            {
                disposable.Dispose();
                disposable = null;
            }
        }

        public ListViewer getListViewer()
        {
            return this.listViewer;
        }
        #region Nested type: Listener
        private sealed class Listener : IListViewListener, IViewContextListener
        {
            private ListExplorer owner;

            internal Listener( ListExplorer owner )
            {
                this.owner = owner;
            }

            #region IListViewListener Members

            public void viewerAttached(ViewContext source, Viewer viewer)
            {
            }

            public void viewerDetached(ViewContext source, Viewer viewer)
            {
            }

            public void viewerActivated(ViewContext source, Viewer viewer)
            {
                // The lookup compares each cached value with the activated viewer by reference.
                // The matching key becomes the current element and is selected in the list.
                foreach (object element in owner.viewers.Keys)
                {
                    if (owner.viewers[element] == viewer)
                    {
                        owner.CurrentElement = element;
                        owner.listViewer.setSelectedElement(element);
                        break;
                    }
                }
            }
            public void viewerDeactivated(ViewContext source, Viewer viewer)
            {
                foreach (object element in owner.viewers.Keys)
                {
                    if (owner.viewers[element] == viewer)
                    {
                        // Only the current element is cleared, so deactivating a viewer for
                        // another element leaves the selection alone.
                        if (element == owner.CurrentElement)
                        {
                            owner.CurrentElement = null;
                            owner.listViewer.setSelectedElement(null);
                        }
                        break;
                    }
                }
            }
            public void viewerDestroyed(ViewContext source, Viewer viewer)
            {
                foreach (object element in owner.viewers.Keys)
                {
                    if (owner.viewers[element] == viewer)
                    {
                        // Breaking right after Remove is required, because continuing to enumerate
                        // Keys after changing the hashtable would throw.
                        owner.viewers.Remove(element);
                        if (element == owner.CurrentElement)
                        {
                            owner.CurrentElement = null;
                        }
                        break;
                    }
                }
            }
            public void elementSelected(object element, int index)
            {
                // The reference comparison makes reselecting the current element a no-op. Example:
                // selecting A asks elementViewDatabase, caches the result and shows it; selecting
                // B and then A again reuses A's cached viewer. A null element bypasses the cache
                // and is passed to the database as it is.
                if (element != owner.CurrentElement)
                {
                    Viewer viewer = (element != null) ? (Viewer)owner.viewers[element] : null;
                    if (viewer == null)
                    {
                        viewer = owner.elementViewDatabase.getObjectViewer(element);
                        if (element != null)
                        {
                            owner.viewers[element] = viewer;
                        }
                    }
                    // CurrentElement changes only if showing succeeded; a context that rejects the
                    // viewer leaves the previous element current.
                    try
                    {
                        owner.elementViewContext.showViewer(viewer);
                        owner.CurrentElement = element;
                    }
                    catch (IllegalViewContextException)
                    {
                    }
                }
            }
            public void elementAdded(object element, int index)
            {
            }
            public void elementChanged(object element, int index)
            {
                if (owner.CurrentElement == element)
                {
                    this.elementSelected(element, index);
                }
            }
            public void elementRemoved(object element, int index)
            {
                if (owner.CurrentElement == element)
                {
                    System.Text.StringBuilder error = new System.Text.StringBuilder();
                    error.Append(owner.listViewer.getTextForElement(element) + " has been removed and can no longer be viewed.");
                    // Unlike the other handlers, this one reports a failure through
                    // Unexpected.exception, and it clears the current element whatever happens.
                    try
                    {
                        owner.elementViewContext.showViewer( null );
                    }
                    catch (IllegalViewContextException e)
                    {
                        GaltaVan.Util.Unexpected.exception(e);
                    }
                    owner.CurrentElement = null;
                }
            }
            #endregion
        }
        #endregion
    }
}
