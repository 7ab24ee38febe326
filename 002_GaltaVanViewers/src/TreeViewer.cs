/*
 * Provides the shared parts of a tree viewer: node text and image lookups through optional
 * databases, the selected node, and a multicaster that delivers node selection and key events to
 * ITreeViewListener objects. Subclasses supply setSelectedNode and raise events through
 * sendTreeEvent, which reuses a single TreeViewEvent instance.
 */
using GaltaVan.Util;
using GaltaVan.Util.Trees;
using GaltaVan.Util.Event;

namespace GaltaVan.Viewers
{
	/// <summary>
	/// Carries an event id, a node and an integer payload. The payload is the key code for KEY_DOWN
	/// and the character code for KEY_PRESSED.
	/// </summary>
	public class TreeViewEvent
	{
		public const int NODE_SELECTED = 0;
		public const int KEY_DOWN = 1;
		public const int KEY_PRESSED = 2;

		internal int idEvent;
		internal ITreeNode node;
		internal int intData;

		public TreeViewEvent()
		{
		}

		public TreeViewEvent(int idEvent, ITreeNode node)
		{
			this.idEvent = idEvent;
			this.node = node;
		}

		public TreeViewEvent(int idEvent, ITreeNode node, int intData)
		{
			this.idEvent = idEvent;
			this.node = node;
			this.intData = intData;
		}
	}

	public abstract class TreeViewer: Viewer
	{
		protected ITree tree;
		protected ITreeNode selectedNode;

		protected IStringDatabase stringDatabase;
		protected IImageDatabase imageDatabase;
		protected INodeFilter nodeFilter;

		protected bool showRoot;

		public abstract void setSelectedNode(ITreeNode node);

		protected class Multicaster: EventMulticaster
		{
			/// <summary>
			/// Unpacks the event and calls the matching listener method. For KEY_PRESSED the int
			/// payload is cast back to a char, so 65 becomes 'A'. Unknown ids are ignored.
			/// </summary>
			protected override object callListener(IEventListener listener, object _object)
			{
				TreeViewEvent treeViewEvent = (TreeViewEvent)_object;

				switch (treeViewEvent.idEvent)
				{
					case TreeViewEvent.NODE_SELECTED:
						((ITreeViewListener)listener).nodeSelected(treeViewEvent.node);
						break;
					case TreeViewEvent.KEY_DOWN:
						((ITreeViewListener)listener).keyDown(treeViewEvent.node, treeViewEvent.intData);
						break;
					case TreeViewEvent.KEY_PRESSED:
						((ITreeViewListener)listener).keyPressed(treeViewEvent.node, (char)treeViewEvent.intData);
						break;
				}

				return null;
			}

			internal new void callListeners(object _object)
			{
				base.callListeners(_object);
			}
		}

		TreeViewEvent _event = new TreeViewEvent();
		protected Multicaster multicaster = new Multicaster();

		protected TreeViewer(ITree tree, IStringDatabase stringDatabase, IImageDatabase imageDatabase, INodeFilter nodeFilter, bool showRoot)
		{
			this.tree = tree;
			this.stringDatabase = stringDatabase;
			this.imageDatabase = imageDatabase;
			this.nodeFilter = nodeFilter;
			this.showRoot = showRoot;
		}

		/// <summary>
		/// Works on the node's object, not on the node. It uses the database string if a database
		/// is set, else ToString, and gives "(null)" when the object is null.
		/// </summary>
		public string getTextForNode(ITreeNode node)
		{
			if (node.getObject() != null)
			{
				if (stringDatabase != null)
					return stringDatabase.getStringForObject(node.getObject());
				else
					return node.getObject().ToString();
			}
			else
				return "(null)";
		}

		public System.Drawing.Image getImageForNode(ITreeNode node)
		{
			if (node.getObject() != null &&
				imageDatabase != null)
			{
				return imageDatabase.getSmallImageForObject(node.getObject());
			}
			else
				return null;
		}

		/// <summary>
		/// State images require the image database to implement IStateImageDatabase; otherwise the
		/// result is null.
		/// </summary>
		public System.Drawing.Image getStateImageForNode(ITreeNode node)
		{
			if (node.getObject() != null &&
				imageDatabase is IStateImageDatabase)
			{
				return ((IStateImageDatabase)imageDatabase).getStateImageForObject(node.getObject());
			}
			else
				return null;
		}

		public ITreeNode getSelectedNode()
		{
			return selectedNode;
		}

		/// <summary>
		/// Fills the reused event object with the id and node, then multicasts it to the registered
		/// listeners.
		/// </summary>
		protected void sendTreeEvent(int idEvent, ITreeNode node)
		{
			_event.idEvent = idEvent;
			_event.node = node;
			this.multicaster.callListeners(_event);
		}

		public ITree getTree()
		{
			return tree;
		}

		public void addListener(ITreeViewListener listener)
		{
			multicaster.addListener(listener);
		}

		/// <summary>
		/// This overload lets ImmediateListener objects register with the same multicaster. Removal
		/// accepts any IEventListener.
		/// </summary>
		public void addListener(ImmediateListener listener)
		{
			multicaster.addListener(listener);
		}

		public void removeListener(IEventListener listener)
		{
			multicaster.removeListener(listener);
		}
	}
}
