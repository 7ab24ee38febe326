/*
 * WinForms version of the list explorer. It either builds its own split layout, a ListView beside
 * a content panel, inside a contained context, or reuses the list and object contexts of an
 * ExplorerViewContext. In both cases a context of the wrong type surfaces as
 * IllegalViewContextException.
 */
using System.Windows.Forms;

using GaltaVan.Util;

namespace GaltaVan.Viewers.Wfc
{
    public class ListExplorerWFC : ListExplorer
    {
        protected internal override void showIn(ContainedViewContext context)
        {
            try
            {
                // Only a ContainedViewContextWFC can host the new controls; any other context
                // fails this cast.
                ContainedViewContextWFC context1 = (ContainedViewContextWFC)context;
                Panel panel = new Panel();
                ListView view = new ListView();
                Panel panel2 = new Panel();

                view.Dock = DockStyle.Left;
                view.Width = 100;
                panel2.Dock = DockStyle.Fill;
                panel.Controls.AddRange(new Control[] { view, panel2, new Splitter() });
                context1.showChild(this, panel);
                // The element context is set before the list context, so a selection reported once
                // the list viewer is attached already finds a context to show the element in.
                setElementViewContext(new PanelViewContext(panel2));
                setListViewContext(new AttachedViewContextWFC(view));
            }
            catch (System.InvalidCastException)
            {
                throw new IllegalViewContextException();
            }
        }

        protected internal override void attachTo(AttachedViewContext context)
        {
            try
            {
                ExplorerViewContext explorerViewContext = (ExplorerViewContext)context;

                setElementViewContext(explorerViewContext.getObjectViewContext());
                // The ExplorerViewContext must provide a list context; one built only from a
                // TreeView has none.
                setListViewContext(explorerViewContext.getListViewContext());
            }
            catch (System.InvalidCastException)
            {
                throw new IllegalViewContextException("Tried to view ListExplorer in illegal viewcontext");
            }
        }

        internal ListExplorerWFC(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase, System.IDisposable disposable)
            : base(elements, stringDatabase, imageDatabase, itemViewDatabase, elementViewDatabase, commandDatabase, disposable )
        {
        }

        internal ListExplorerWFC(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase, System.IDisposable disposable)
            : base(vector, stringDatabase, imageDatabase, itemViewDatabase, elementViewDatabase, commandDatabase, disposable)
        {
        }

        /// <summary>
        /// Wraps an existing list viewer and passes no disposable.
        /// </summary>
        internal ListExplorerWFC(IViewerDatabase elementViewDatabase, ListViewer listViewer)
            : base(elementViewDatabase, listViewer, null)
        {
        }
    }
} 
