/*
 * Supplies the Windows Forms implementations for GUIFactory's creation hooks. Each override builds
 * the matching WFC viewer or explorer and passes its arguments through unchanged. The class is
 * sealed, so these are the final versions of the hooks.
 */
using System;

namespace GaltaVan.Viewers.Wfc
{
	public sealed class GUIFactoryWFC : GUIFactory
	{
		/// <summary>
		/// Returns a page viewer without controls; its TabControl is only created once it is shown.
		/// </summary>
		protected override PageViewer doCreatePageViewer() 
		{
			return new PageViewerWFC();
		}

		/// <summary>
		/// Unlike the tree viewer, the explorer also receives a viewer database for nodes and a
		/// disposable.
		/// </summary>
		protected override TreeExplorer doCreateTreeExplorer(GaltaVan.Util.Trees.ITree tree, 
			IStringDatabase stringDatabase, 
			IImageDatabase imageDatabase, 
			INodeFilter nodeFilter,
			IViewerDatabase nodeViewDatabase,
			bool showRoot,
			System.IDisposable disposable) 
		{
			return new TreeExplorerWFC(tree, stringDatabase, imageDatabase, 
				nodeFilter, nodeViewDatabase, showRoot, disposable);
		}
		/// <summary>
		/// The tree viewer takes no viewer database; it only needs text, images, the filter and
		/// whether to show the root.
		/// </summary>
		protected override TreeViewer doCreateTreeViewer(GaltaVan.Util.Trees.ITree tree, 
			IStringDatabase stringDatabase, 
			IImageDatabase imageDatabase, 
			INodeFilter nodeFilter,
			bool showRoot) 
		{
			return new TreeViewerWFC(tree, stringDatabase, imageDatabase, 
				nodeFilter, showRoot);
		}


		/// <summary>
		/// The two list viewer overloads differ only in their source, a MulticastingVector or a
		/// fixed array of elements.
		/// </summary>
		protected override ListViewer doCreateListViewer(GaltaVan.Util.MulticastingVector vector, 
			IStringDatabase stringDatabase, 
			IImageDatabase imageDatabase, 
			IViewerDatabase viewerDatabase,
			ICommandDatabase commandDatabase)
		{
			return new ListViewerWFC(vector, stringDatabase, 
				imageDatabase, viewerDatabase, commandDatabase);
		}

		protected override ListViewer doCreateListViewer(object[] elements, 
			IStringDatabase stringDatabase, 
			IImageDatabase imageDatabase, 
			IViewerDatabase viewerDatabase,
			ICommandDatabase commandDatabase)
		{
			return new ListViewerWFC(elements, stringDatabase, 
				imageDatabase, viewerDatabase, commandDatabase);
		}

		/// <summary>
		/// List explorers take two viewer databases, one for items and one for elements, plus a
		/// disposable. They can be built from an array or, in the next overload, from a
		/// MulticastingVector.
		/// </summary>
		protected override ListExplorer doCreateListExplorer(object[] elements,
			IStringDatabase stringDatabase,
			IImageDatabase imageDatabase,
			IViewerDatabase itemViewDatabase, 
			IViewerDatabase elementViewDatabase, 
			ICommandDatabase commandDatabase,
			System.IDisposable disposable)
		{
			return new ListExplorerWFC(
				elements, stringDatabase, imageDatabase, 
				itemViewDatabase, elementViewDatabase, 
				commandDatabase, disposable);
		}

		protected override ListExplorer doCreateListExplorer(GaltaVan.Util.MulticastingVector vector,
			IStringDatabase stringDatabase,
			IImageDatabase imageDatabase,
			IViewerDatabase itemViewDatabase,
			IViewerDatabase elementViewDatabase,
			ICommandDatabase commandDatabase,
			System.IDisposable disposable)
		{
			return new ListExplorerWFC(
				vector, stringDatabase, imageDatabase,
				itemViewDatabase, elementViewDatabase, 
				commandDatabase, disposable);
		}

	}
}
