/*
 * Base class for viewers that wrap a TreeViewer, which GUIFactory builds from the tree, the
 * databases, the filter and the root flag. It also keeps a node view database and an IDisposable
 * for subclasses.
 */
using System;
using GaltaVan.Util.Trees;

namespace GaltaVan.Viewers
{
	public abstract class TreeExplorer: Viewer
	{
		protected ITree tree;
		protected IViewerDatabase nodeViewDatabase;
		protected TreeViewer treeViewer;
		protected IDisposable disposable;

		protected TreeExplorer(
			ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase,
			INodeFilter nodeFilter, IViewerDatabase nodeViewDatabase, bool showRoot,
			IDisposable disposable)
		{
			this.treeViewer = GUIFactory.createTreeViewer(tree, stringDatabase, imageDatabase, nodeFilter, showRoot);

			this.nodeViewDatabase = nodeViewDatabase;

			this.disposable = disposable;
		}

		public TreeViewer getTreeViewer()
		{
			return this.treeViewer;
		}
	}
}
