/*
 * Routes every viewer and explorer construction in the library through one platform-specific
 * factory. A concrete subclass registers itself in a static field when it is constructed. Each
 * public static create method then forwards to that instance's matching protected abstract
 * do-method, filling the arguments an overload omits with null. Overloads that take an ArrayList
 * first copy it into a new object array and use the array form. A concrete factory must be
 * constructed before any create method is called, and the most recently constructed one serves all
 * later calls.
 */
using System.Collections;

using GaltaVan.Util;
using GaltaVan.Util.Trees;

using GaltaVan.Viewers.Wfc;

namespace GaltaVan.Viewers
{
    public abstract class GUIFactory
    {
        /// <summary>
        /// The single instance that all static create methods forward to. It stays null until a
        /// subclass is constructed, and each new subclass instance replaces the previous one.
        /// </summary>
        private static GUIFactory guiFactory;

        /// <summary>
        /// Registering in the base constructor means a subclass needs no extra setup call:
        /// constructing it is enough to make it the active factory. The assignment runs before the
        /// subclass constructor body, so the factory is already reachable through the static
        /// methods while it is still being initialised.
        /// </summary>
        protected GUIFactory()
        {
            guiFactory = this;
        }

        /// <summary>
        /// Returns the container that PageViewerDatabase fills with one page per matching viewer.
        /// </summary>
        protected abstract PageViewer doCreatePageViewer();

        public static PageViewer createPageViewer()
        {
            return guiFactory.doCreatePageViewer();
        }
        
        /// <summary>
        /// Receives the full argument set. Each database and the filter may be null when a public
        /// overload left them out, so implementations must accept null for those three.
        /// </summary>
        protected abstract TreeViewer doCreateTreeViewer(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, INodeFilter nodeFilter, bool showRoot);

        /// <summary>
        /// The four createTreeViewer overloads differ only in how many optional collaborators they
        /// pass. Every missing one reaches doCreateTreeViewer as null, in the fixed order string
        /// database, image database, node filter.
        /// </summary>
        public static TreeViewer createTreeViewer(ITree tree, bool showRoot)
        {
            return guiFactory.doCreateTreeViewer(tree, null, null, null, showRoot);
        }
        public static TreeViewer createTreeViewer(ITree tree, IStringDatabase stringDatabase, bool showRoot)
        {
            return guiFactory.doCreateTreeViewer(tree, stringDatabase, null, null, showRoot);
        }
        public static TreeViewer createTreeViewer(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, bool showRoot)
        {
            return guiFactory.doCreateTreeViewer(tree, stringDatabase, imageDatabase, null, showRoot);
        }
        public static TreeViewer createTreeViewer(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, INodeFilter nodeFilter, bool showRoot)
        {
            return guiFactory.doCreateTreeViewer(tree, stringDatabase, imageDatabase, nodeFilter, showRoot);
        }

        /// <summary>
        /// The disposable is handed to the explorer, which disposes it on detach; overloads without
        /// one pass null.
        /// </summary>
        protected abstract TreeExplorer doCreateTreeExplorer(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, INodeFilter nodeFilter, IViewerDatabase nodeViewDatabase, bool showRoot, System.IDisposable disposable);

        public static TreeExplorer createTreeExplorer(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, INodeFilter nodeFilter, IViewerDatabase nodeViewDatabase, bool showRoot)
        {
            return guiFactory.doCreateTreeExplorer(tree, stringDatabase, imageDatabase, nodeFilter, nodeViewDatabase, showRoot, null );
        }
        public static TreeExplorer createTreeExplorer(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, INodeFilter nodeFilter, IViewerDatabase nodeViewDatabase, bool showRoot, System.IDisposable disposable)
        {
            return guiFactory.doCreateTreeExplorer(tree, stringDatabase, imageDatabase, nodeFilter, nodeViewDatabase, showRoot, disposable );
        }
        /// <summary>
        /// Unlike the other two overloads, this one has no filter parameter. The image database is
        /// followed directly by the node view database, and null is passed for both the filter and
        /// the disposable.
        /// </summary>
        public static TreeExplorer createTreeExplorer(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase nodeViewDatabase, bool showRoot)
        {
            return guiFactory.doCreateTreeExplorer(tree, stringDatabase, imageDatabase, null, nodeViewDatabase, showRoot, null);
        }
        /// <summary>
        /// There are two forms of list viewer, one over a MulticastingVector and one over a fixed
        /// object array. The public overloads choose the form by the static type of their first
        /// argument.
        /// </summary>
        protected abstract ListViewer doCreateListViewer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewerDatabase, ICommandDatabase commandDatabase);
        protected abstract ListViewer doCreateListViewer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, ICommandDatabase commandDatabase);
        
        public static ListViewer createListViewer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase)
        {
            return guiFactory.doCreateListViewer(vector, stringDatabase, imageDatabase, null, null);
        }
        public static ListViewer createListViewer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase)
        {
            return guiFactory.doCreateListViewer(vector, stringDatabase, imageDatabase, itemViewDatabase, null);
        }
        public static ListViewer createListViewer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase)
        {
            return guiFactory.doCreateListViewer(elements, stringDatabase, imageDatabase, null, null);
        }
        public static ListViewer createListViewer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase)
        {
            return guiFactory.doCreateListViewer(elements, stringDatabase, imageDatabase, itemViewDatabase, null);
        }
        /// <summary>
        /// The ArrayList is copied into a new array of exactly Count slots, so the viewer sees the
        /// elements as they were at this call and later additions or removals do not reach it. An
        /// empty list gives a zero-length array, and a null list throws when Count is read.
        /// </summary>
        public static ListViewer createListViewer(ArrayList vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase)
        {
            object[] elements = new object[vector.Count];
            vector.CopyTo(elements);
            return guiFactory.doCreateListViewer(elements, stringDatabase, imageDatabase, null, null);
        }
        public static ListViewer createListViewer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, ICommandDatabase commandDatabase)
        {
            return guiFactory.doCreateListViewer(vector, stringDatabase, imageDatabase, null, commandDatabase);
        }
        public static ListViewer createListViewer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, ICommandDatabase commandDatabase)
        {
            return guiFactory.doCreateListViewer(vector, stringDatabase, imageDatabase, itemViewDatabase, commandDatabase);
        }
        public static ListViewer createListViewer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, ICommandDatabase commandDatabase)
        {
            return guiFactory.doCreateListViewer(elements, stringDatabase, imageDatabase, null, commandDatabase);
        }
        public static ListViewer createListViewer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, ICommandDatabase commandDatabase)
        {
            return guiFactory.doCreateListViewer(elements, stringDatabase, imageDatabase, itemViewDatabase, commandDatabase);
        }
        /// <summary>
        /// Makes the same snapshot copy as above and passes a command database through, with no
        /// item view database.
        /// </summary>
        public static ListViewer createListViewer(ArrayList vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, ICommandDatabase commandDatabase)
        {
            object[] elements = new object[vector.Count];
            vector.CopyTo(elements);
            return guiFactory.doCreateListViewer(elements, stringDatabase, imageDatabase, null, commandDatabase);
        }

        /// <summary>
        /// Two IViewerDatabase parameters sit side by side. The first goes to the inner list
        /// viewer; the second is used to build the viewer for the selected element. Swapping them
        /// still compiles but changes behaviour.
        /// </summary>
        protected abstract ListExplorer doCreateListExplorer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewerDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase, System.IDisposable disposable);
        protected abstract ListExplorer doCreateListExplorer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewerDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase, System.IDisposable disposable);
        
        /// <summary>
        /// Most createListExplorer overloads pass null for the item view database. Only the two
        /// MulticastingVector overloads that take an itemViewDatabase parameter set it.
        /// </summary>
        public static ListExplorer createListExplorer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase elementViewDatabase)
        {
            return guiFactory.doCreateListExplorer(elements, stringDatabase, imageDatabase, null, elementViewDatabase, null, null);
        }
        public static ListExplorer createListExplorer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase elementViewDatabase)
        {
            return guiFactory.doCreateListExplorer(vector, stringDatabase, imageDatabase, null, elementViewDatabase, null, null);
        }
        public static ListExplorer createListExplorer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, IViewerDatabase elementViewDatabase)
        {
            return guiFactory.doCreateListExplorer(vector, stringDatabase, imageDatabase, itemViewDatabase, elementViewDatabase, null, null);
        }
        public static ListExplorer createListExplorer(ArrayList vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase elementViewDatabase)
        {
            object[] elements = new object[vector.Count];
            vector.CopyTo(elements);
            return guiFactory.doCreateListExplorer(elements, stringDatabase, imageDatabase, null, elementViewDatabase, null, null);
        }
        public static ListExplorer createListExplorer(object[] elements, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase)
        {
            return guiFactory.doCreateListExplorer(elements, stringDatabase, imageDatabase, null, elementViewDatabase, commandDatabase, null);
        }
        public static ListExplorer createListExplorer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase)
        {
            return guiFactory.doCreateListExplorer(vector, stringDatabase, imageDatabase, null, elementViewDatabase, commandDatabase, null);
        }
        /// <summary>
        /// Forwards all seven arguments unchanged. The ArrayList overload below is the only other
        /// one that passes a disposable.
        /// </summary>
        public static ListExplorer createListExplorer(MulticastingVector vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase itemViewDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase, System.IDisposable disposable)
        {
            return guiFactory.doCreateListExplorer(vector, stringDatabase, imageDatabase, itemViewDatabase, elementViewDatabase, commandDatabase, disposable );
        }
        public static ListExplorer createListExplorer(ArrayList vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase)
        {
            object[] elements = new object[vector.Count];
            vector.CopyTo(elements);
            return guiFactory.doCreateListExplorer(elements, stringDatabase, imageDatabase, null, elementViewDatabase, commandDatabase, null);
        }
        /// <summary>
        /// After the snapshot copy, the disposable is forwarded so the explorer can dispose it on
        /// detach; the item view database is always null here.
        /// </summary>
        public static ListExplorer createListExplorer(ArrayList vector, IStringDatabase stringDatabase, IImageDatabase imageDatabase, IViewerDatabase elementViewDatabase, ICommandDatabase commandDatabase, System.IDisposable disposable)
        {
            object[] elements = new object[vector.Count];
            vector.CopyTo(elements);
            return guiFactory.doCreateListExplorer(elements, stringDatabase, imageDatabase, null, elementViewDatabase, commandDatabase, disposable );
        }
    }
}
