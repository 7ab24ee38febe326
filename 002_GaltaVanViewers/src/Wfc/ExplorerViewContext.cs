/*
 * Bundles up to three WinForms view contexts for explorers: a tree context, a list context, and an
 * object context in which the selected item's viewer is shown. Explorers cast their attach context
 * to this type and pick the parts they need through the internal getters. The constructors either
 * take the controls explicitly or find them among a parent control's children. All but the last
 * throw IllegalViewContextException when a required control is missing.
 */
using System.Windows.Forms;

using GaltaVan.UI;

namespace GaltaVan.Viewers.Wfc
{
    public class ExplorerViewContext : AttachedViewContext
    {
        private AttachedViewContextWFC treeViewContext;
        private AttachedViewContextWFC listViewContext;
        private ContainedViewContextWFC objectViewContext;

        internal AttachedViewContextWFC getTreeViewContext()
        {
            return treeViewContext;
        }
        internal AttachedViewContextWFC getListViewContext()
        {
            return listViewContext;
        }
        internal ContainedViewContextWFC getObjectViewContext()
        {
            return objectViewContext;
        }

        /// <summary>
        /// The tree and list contexts are optional and null-checked. The object context is disposed
        /// without a check, so it must be non-null.
        /// </summary>
        public override void Dispose()
        {
            if (treeViewContext != null)
            {
                treeViewContext.Dispose();
            }
            if (listViewContext != null)
            {
                listViewContext.Dispose();
            }
            objectViewContext.Dispose();
            base.Dispose();
        }

        public ExplorerViewContext(Control control)
        {
            TreeView tView = null;
            ListView lView = null;
            ControlToolBar tbar = null;
            Panel oView = null;

            // Only direct children are examined. The else-if chain lets each child fill at most
            // one slot, and for each kind the first matching child wins.
            for (int i = 0; i < control.Controls.Count; i++)
            {
                Control c = control.Controls[i];
                if (c is TreeView && tView == null)
                {
                    tView = (TreeView) c;
                }
                else if (c is ListView && lView == null)
                {
                    lView = (ListView) c;
                }
                else if (c is ControlToolBar && tbar == null)
                {
                    tbar = (ControlToolBar) c;
                }
                else if (c is Panel && oView == null)
                {
                    oView = (Panel) c;
                }
            }
            // Needs a Panel plus at least one of TreeView, ListView or ControlToolBar, and a
            // ListView takes the list slot in preference to a toolbar. Example: children Panel,
            // TreeView and ControlToolBar give a tree context on the TreeView, a list context on
            // the toolbar and an object context on the Panel.
            if ((lView != null || tView != null || tbar != null) && oView != null)
            {
                if (tView != null)
                {
                    this.treeViewContext = new AttachedViewContextWFC(tView);
                }
                if (lView != null)
                {
                    this.listViewContext = new AttachedViewContextWFC(lView);
                }
                else if (tbar != null)
                {
                    this.listViewContext = new AttachedViewContextWFC(tbar);
                }
                this.objectViewContext = new PanelViewContext(oView);
            }
            else
            {
                throw new IllegalViewContextException("ExplorerViewContext needs a TreeView or ListView and a Panel");
            }
        }
        public ExplorerViewContext(TreeView treeView, Panel panel)
        {
            if (treeView != null && panel != null)
            {
                this.treeViewContext = new AttachedViewContextWFC(treeView);
                this.objectViewContext = new PanelViewContext(panel);
            }
            else
            {
                throw new IllegalViewContextException("ExplorerViewContext needs a TreeView or ListView and a Panel");
            }
        }
        public ExplorerViewContext(ListView listView, Panel panel)
        {
            if (listView != null && panel != null)
            {
                this.listViewContext = new AttachedViewContextWFC(listView);
                this.objectViewContext = new PanelViewContext(panel);
            }
            else
            {
                throw new IllegalViewContextException("ExplorerViewContext needs a TreeView or ListView and a Panel");
            }
        }
        /// <summary>
        /// Here the content area may be any Control, not only a Panel; it is still wrapped in a
        /// PanelViewContext.
        /// </summary>
        public ExplorerViewContext(ControlToolBar toolBar, Control control)
        {
            if (toolBar != null && control != null)
            {
                this.listViewContext = new AttachedViewContextWFC(toolBar);
                this.objectViewContext = new PanelViewContext(control);
            }
            else
            {
                throw new IllegalViewContextException("ExplorerViewContext needs a TreeView or ListView and a Panel");
            }
        }
        /// <summary>
        /// Performs no checks. The same context fills both the tree and the list slot, so a tree
        /// explorer or a list explorer attaching here uses it.
        /// </summary>
        public ExplorerViewContext(AttachedViewContextWFC listViewContext, ContainedViewContextWFC objectViewContext)
        {
            this.listViewContext = listViewContext;
            this.treeViewContext = listViewContext;
            this.objectViewContext = objectViewContext;
        }
    }
}
