/*
 * WinForms version of the tree explorer, which listens to its own tree viewer. Selecting a node
 * shows a viewer for the node's object in a separate node context, with viewers cached per object
 * in a hashtable. showIn builds a TreeView and content panel inside a contained context, while
 * attachTo reuses the tree and object contexts of an ExplorerViewContext; both then register the
 * explorer as a listener. detach undoes the attachment and disposes the optional disposable.
 */
using System.Windows.Forms;

using GaltaVan.Util.Event;
using GaltaVan.Util.Trees;
using System.Collections;

namespace GaltaVan.Viewers.Wfc
{
    public class TreeExplorerWFC : TreeExplorer, ITreeViewListener
    {
        protected AttachedViewContextWFC treeViewContext;
        protected ContainedViewContextWFC nodeViewContext;

        /// <summary>
        /// Keyed by the node's object rather than the node, so two nodes wrapping the same object
        /// share one viewer. The object must be non-null because Hashtable rejects null keys.
        /// </summary>
        private Hashtable viewers = new Hashtable();

        protected ITreeNode currentNode;

        #region ITreeViewListener Members
        /// <summary>
        /// There is no guard against reselecting the current node; nodeChanged relies on this to
        /// rebuild the viewer. If the database returns null, null is cached and the database is
        /// asked again next time.
        /// </summary>
        public void nodeSelected(ITreeNode node)
        {
            Viewer viewer = (Viewer)viewers[node.getObject()];
            if (viewer == null)
            {
                viewer = nodeViewDatabase.getObjectViewer(node.getObject());
                viewers[node.getObject()] = viewer;
            }
            try
            {
                nodeViewContext.showViewer(viewer);
                // currentNode moves only when the context has accepted the viewer.
                currentNode = node;
            }
            catch (IllegalViewContextException)
            {
            }
        }

        public void keyDown(ITreeNode node, int keyCode)
        {
        }

        public void keyPressed(ITreeNode node, char keyChar)
        {
        }

        public void nodeCreated(ITreeNode node)
        {
        }

        public void nodeChanged(ITreeNode node)
        {
            // Dropping the cached viewer first forces nodeSelected to ask the database again, so
            // the current node's display is rebuilt from the changed object.
            viewers.Remove(node.getObject());
            if (currentNode == node)
            {
                nodeSelected(node);
            }
        }

        public void nodeRemoved(ITreeNode node, ITreeNode fromParent)
        {
            if (currentNode == node)
            {
                System.Text.StringBuilder error = new System.Text.StringBuilder();
                error.Append(treeViewer.getTextForNode(node) + " has been removed and can no longer be viewed.");
                // The user is told through a modal message box before the node context is emptied;
                // failures while emptying it are reported through Unexpected.exception.
                MessageBox.Show(error.ToString(), "TAM2", MessageBoxButtons.OK);
                try
                {
                    nodeViewContext.showViewer( null );
                }
                catch (IllegalViewContextException e)
                {
                    GaltaVan.Util.Unexpected.exception(e);
                }
                currentNode = null;
            }
        }

        public void nodeMoved(ITreeNode node, ITreeNode fromParent)
        {
        }
        #endregion

        #region Viewer-methods
        internal TreeExplorerWFC(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, INodeFilter nodeFilter, IViewerDatabase nodeViewDatabase, bool showRoot, System.IDisposable disposable)
            : base(tree, stringDatabase, imageDatabase, nodeFilter, nodeViewDatabase, showRoot, disposable)
        {
        }

        protected internal override void showIn(ContainedViewContext context)
        {
            try
            {
                ContainedViewContextWFC context1 = (ContainedViewContextWFC)context;
                Panel panel = new Panel();
                TreeView view = new TreeView();
                Panel panel2 = new Panel();
                
                view.Dock = DockStyle.Left;
                view.Width = 100;
                panel2.Dock = DockStyle.Fill;
                // WinForms docks children starting from the last in the collection. The TreeView
                // therefore takes the left edge first, the splitter sits against it, and panel2
                // fills what remains.
                panel.Controls.AddRange(new Control[] { panel2, new Splitter(), view });
                context1.showChild( this, panel );
                nodeViewContext = new PanelViewContext(panel2);
                treeViewContext = new AttachedViewContextWFC(view);
                treeViewContext.attachViewer(treeViewer);
            }
            catch (System.InvalidCastException )
            {
                throw new IllegalViewContextException();
            }
            // Listeners are added only after the context setup has succeeded, so a rejected
            // context leaves nothing registered.
            treeViewer.addListener(this);
            if (tree is MulticastingTree)
            {
                ((MulticastingTree)tree).addListener( new MainThreadListener( this ) );
            }
        }

        protected internal override void attachTo(AttachedViewContext context)
        {
            try
            {
                ExplorerViewContext explorerViewContext = (ExplorerViewContext)context;

                // The ExplorerViewContext must have a tree context; one built from only a ListView
                // or a toolbar leaves it null.
                this.treeViewContext = explorerViewContext.getTreeViewContext();
                this.nodeViewContext = explorerViewContext.getObjectViewContext();
                treeViewContext.attachViewer(treeViewer);
            }
            catch (System.InvalidCastException)
            {
                throw new IllegalViewContextException("Tried to view TreeExplorer in illegal viewcontext");
            }
            treeViewer.addListener(this);
            if (tree is MulticastingTree)
            {
                ((MulticastingTree)tree).addListener(new MainThreadListener(this));
            }
        }

        protected internal override void detach()
        {
            try
            {
                // If a context rejects the reset, that is ignored so that listener removal and
                // disposal still run. The disposable is cleared so a second detach does not
                // dispose it again.
                treeViewContext.attachViewer(null);
                nodeViewContext.showViewer(null);
            }
            catch (IllegalViewContextException)
            {
            }
            treeViewer.removeListener(this);
            if (tree is MulticastingTree)
            {
                ((MulticastingTree)tree).removeListener(this);
            }
            if (disposable != null)
            {
                disposable.Dispose();
                disposable = null;
            }
        }
        #endregion
    }
}
