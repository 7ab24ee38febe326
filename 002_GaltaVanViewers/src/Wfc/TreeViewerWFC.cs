/*
 * Mirrors an ITree in a Windows Forms TreeView. The visible tree is built once when the viewer is
 * shown or attached. After that it is kept in step through the ITreeListener callbacks, which lock
 * this object and, for creation and removal, then the tree, in the same order buildEntireTree
 * uses. Two hashtables map model nodes to TreeNodes and back. The reverse map turns TreeView
 * selection, key and label-edit events back into model nodes for tree events and the string
 * database.
 */
using System;
using System.Collections;

using GaltaVan.Util;
using GaltaVan.Util.Trees;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.Util.Event;

namespace GaltaVan.Viewers.Wfc
{
	public class TreeViewerWFC : TreeViewer, ITreeListener
	{
		/// <summary>
		/// Model node to TreeNode, and TreeNode to model node. Only displayed nodes get entries, so
		/// a null lookup means the node is filtered out or was never built.
		/// </summary>
		private Hashtable wfcNodeHashtable = new Hashtable();
		private Hashtable treeNodeHashtable = new Hashtable();

		private TreeView wfcTreeView;

		private ImageListBuilder imageListBuilder;

		internal TreeViewerWFC(ITree tree, IStringDatabase stringDatabase, 
			IImageDatabase imageDatabase, INodeFilter nodeFilter, bool showRoot)
			: base(tree, stringDatabase, imageDatabase, nodeFilter, showRoot) 
		{
		}

		private int getImageIndex(Image image)
		{
			int imageIndex = -1;
			return imageIndex;
		}

		/// <summary>
		/// A null state image gives -1. The first non-null image creates the builder and sets it as
		/// the TreeView's image list. The returned index serves as both the normal and the selected
		/// image.
		/// </summary>
		private int getStateImageIndex(Image stateImage)
		{
			// Special handling of state images
			int stateImageIndex = -1;
			if (stateImage != null) 
			{
				if (imageListBuilder == null) 
				{
					imageListBuilder = new ImageListBuilder(16, 16, SystemColors.Window);
					wfcTreeView.ImageList = imageListBuilder.getImageList();
				}
				stateImageIndex = imageListBuilder.addImage(stateImage);
			}
			return stateImageIndex;
		}

		/// <summary>
		/// Adds a TreeNode under wfcTreeParent, or at top level when that is null, then recurses
		/// into the children. With showRoot false the root gets no TreeNode, so its children land
		/// at top level. A node the filter hides takes its whole subtree with it. showChildren
		/// returning false keeps the node but drops its children. Returns the new TreeNode, or
		/// null.
		/// </summary>
		protected TreeNode buildNode(TreeNode wfcTreeParent, ITreeNode treeNode)
		{
			TreeNode wfcNode = null;
			bool skipNode = false;
			bool skipChildren = false;
			if (treeNode.getParent() != null || showRoot) 
			{
				if (nodeFilter == null || nodeFilter.showNode(treeNode)) 
				{
					string text = getTextForNode(treeNode);
					int imageIndex = getImageIndex(getImageForNode(treeNode));
					int stateImageIndex = getStateImageIndex(getStateImageForNode(treeNode));
					wfcNode = new TreeNode(text, stateImageIndex, stateImageIndex);

					if (wfcTreeParent != null) 
					{
						wfcTreeParent.Nodes.Add(wfcNode);
					}
					else 
					{
						wfcTreeView.Nodes.Add(wfcNode);
					}
					if (wfcNode != null) 
					{
						wfcNodeHashtable[treeNode] = wfcNode;
						treeNodeHashtable[wfcNode] = treeNode;
					}
				}
				else 
				{
					skipChildren = true;
				}
			}
			else 
				skipNode = true;
			
			if (!skipChildren) 
			{
				// The hidden root's children are always built, whatever showChildren would say for
				// the root.
				if (skipNode || nodeFilter == null || nodeFilter.showChildren(treeNode)) 
				{
					// Add all children
					IEnumeration childEnum = treeNode.getChildren();
					while(childEnum.hasMoreElements()) 
					{
						buildNode(wfcNode, (ITreeNode)childEnum.nextElement());
					}
				}
			}

			return wfcNode;
		}

		protected void buildEntireTree()
		{
			// Nothing is built before a TreeView exists. The tree is locked while it is walked.
			lock(this) 
			{
				if (wfcTreeView == null) 
					return;

				lock (tree) 
				{
					buildNode(null, tree.getRoot());
				}
			}
		}

		/// <summary>
		/// The two overloads clear one map each. This one removes a model node and all its
		/// descendants from the forward map; the next removes a TreeNode subtree from the reverse
		/// map.
		/// </summary>
		private void removeFromHashtable(ITreeNode node)
		{
			wfcNodeHashtable.Remove(node);
			IEnumeration enumerator = node.getChildren();
			while(enumerator.hasMoreElements()) 
			{
				this.removeFromHashtable((ITreeNode)enumerator.nextElement());
			}
		}
		
		private void removeFromHashtable(TreeNode node)
		{
			treeNodeHashtable.Remove(node);
			for(int ii = 0; ii<node.Nodes.Count; ii++) 
			{
				this.removeFromHashtable(node.Nodes[ii]);
			}
		}

		/// <summary>
		/// True when the node belongs at the top level of the TreeView: the root itself if it is
		/// shown, or a child of the root if the root is hidden.
		/// </summary>
		private bool isViewRoot(ITreeNode node) 
		{
			ITreeNode parentNode = node.getParent();
			if (parentNode == null)
				return showRoot;
			else 
				return parentNode.getParent() == null && !showRoot;
		}

		public void nodeCreated(ITreeNode node)
		{
			lock (this) 
			{
				lock (tree) 
				{
					if (node.getParent() == null) 
					{
						return;
					}
					TreeNode wfcParentNode = (TreeNode)wfcNodeHashtable[node.getParent()];
					// The node is added only when its parent is displayed or it belongs at top
					// level. Its own children are not built here.
					if (wfcParentNode != null || isViewRoot(node)) 
					{
						if (nodeFilter == null || nodeFilter.showNode(node)) 
						{
							string text = getTextForNode(node);
							int imageIndex = getImageIndex(getImageForNode(node));
							int stateImageIndex = getStateImageIndex(getStateImageForNode(node));
							TreeNode wfcNode = new TreeNode(text, stateImageIndex, stateImageIndex);
							
							int insertIndex = -1;
							// Without a filter, model and display positions match, so the node
							// goes in at its model index. With a filter, hidden siblings can shift
							// positions, so the node is appended instead.
							if (nodeFilter == null)
								insertIndex = node.getIndex();
							if (wfcParentNode != null) 
							{
								if (insertIndex >= 0)
									wfcParentNode.Nodes.Insert(insertIndex, wfcNode);
								else
									wfcParentNode.Nodes.Add(wfcNode);
							}
							else 
							{
								if (insertIndex >= 0)
									wfcTreeView.Nodes.Insert(insertIndex, wfcNode);
								else
									wfcTreeView.Nodes.Add(wfcNode);
							}
							wfcNodeHashtable[node] = wfcNode;
							treeNodeHashtable[wfcNode] = node;
						}
					}
				}
			}
		}
        
		/// <summary>
		/// Removing the TreeNode takes its displayed subtree with it, and both maps are cleared for
		/// that subtree. The model-side entries are cleared even when the node had no TreeNode.
		/// </summary>
		public void nodeRemoved(ITreeNode node, ITreeNode fromParent)
		{
			lock (this) 
			{
				lock (tree) 
				{
					// First, the gui node needs to be removed.
					TreeNode wfcNode = (TreeNode)wfcNodeHashtable[node];
					if (wfcNode != null) 
					{
						wfcNode.Remove();
						this.removeFromHashtable(wfcNode);
					}
					// Second, the nodes needs to be removed from the map
					this.removeFromHashtable(node);
				}
			}
		}

		public void nodeMoved(ITreeNode node, ITreeNode fromParent)
		{
			lock (this) 
			{
				ITreeNode toParent = fromParent;
				ITreeNode newParent = node.getParent();
			}
		}

		public void nodeChanged(ITreeNode node)
		{
			lock (this) 
			{
				TreeNode wfcNode = (TreeNode)wfcNodeHashtable[node];
				if (wfcNode == null)
					return;
				wfcNode.Text = getTextForNode(node);
				int imageIndex = getImageIndex(getImageForNode(node));
				int stateImageIndex = getStateImageIndex(getStateImageForNode(node));
				wfcNode.ImageIndex = stateImageIndex;
				wfcNode.SelectedImageIndex = stateImageIndex;
			}
		}
        
		/// <summary>
		/// Remembers the model node for later key events and sends a tree event with code 0.
		/// </summary>
		private void treeView_selected(object sender, TreeViewEventArgs e)
		{
			ITreeNode node = (ITreeNode)treeNodeHashtable[e.Node];
			selectedNode = node;
			sendTreeEvent(0, node);
		}
        
		/// <summary>
		/// Editing starts only when startEdit accepts the node's object. The cast holds because
		/// these handlers are attached only for an IModifiableStringDatabase.
		/// </summary>
		private void treeView_beforeLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			ITreeNode node = (ITreeNode)treeNodeHashtable[e.Node];
			if (node != null) 
			{
				e.CancelEdit = !((IModifiableStringDatabase)stringDatabase).startEdit(node.getObject());
			}
			else 
			{
				e.CancelEdit = true;
			}
		}

		/// <summary>
		/// e.Label is null when the edit is cancelled or leaves the text unchanged, and it is
		/// passed on as it is.
		/// </summary>
		private void treeView_afterLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			ITreeNode node = (ITreeNode)treeNodeHashtable[e.Node];
			if (node != null) 
			{
				((IModifiableStringDatabase)stringDatabase).endEdit(node.getObject(), e.Label);
			}
		}

		private void treeView_keyDown(object sender, KeyEventArgs e)
		{
			multicaster.callListeners(new TreeViewEvent(1, selectedNode, (int)e.KeyCode));
		}
		private void treeView_keyPress(object sender, KeyPressEventArgs e)
		{
			multicaster.callListeners(new TreeViewEvent(2, selectedNode, e.KeyChar));
		}

		private void treeView_createHandle(object sender, EventArgs e)
		{
			// Once the control has a handle, only the top-level nodes are expanded, and the top
			// visible node is selected.
			foreach (TreeNode node in wfcTreeView.Nodes) 
			{
				node.Expand();
			}
			TreeNode topNode = wfcTreeView.TopNode;
			wfcTreeView.SelectedNode = topNode;
		}

		public override void setSelectedNode(ITreeNode node)
		{
			// Nodes without a TreeNode are ignored. Setting SelectedNode raises AfterSelect, so
			// treeView_selected then updates selectedNode and notifies listeners.
			TreeNode wfcNode = (TreeNode)wfcNodeHashtable[node];
			if (wfcNode != null)
				wfcTreeView.SelectedNode = wfcNode;
		}

		protected internal override void showIn(ContainedViewContext viewContext)
		{
			try 
			{
				// A context that is not a ContainedViewContextWFC fails the cast and is reported
				// as IllegalViewContextException. Unlike attachTo, this path attaches no key or
				// label-edit handlers.
				ContainedViewContextWFC viewContextWfc = (ContainedViewContextWFC)viewContext;
				this.wfcTreeView = new TreeView();
				viewContextWfc.showChild(this, wfcTreeView);
				buildEntireTree();
				if (tree is MulticastingTree) 
					((MulticastingTree)tree).addListener(new MainThreadListener(this));

				wfcTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_selected);
				wfcTreeView.HandleCreated += new EventHandler(this.treeView_createHandle);
			}
			catch (System.InvalidCastException)
			{
				throw new IllegalViewContextException();
			}
		}

		protected internal override void attachTo(AttachedViewContext viewContext)
		{
			try 
			{
				// Uses the TreeView supplied by the context. A context or control of the wrong
				// type is reported as IllegalViewContextException.
				AttachedViewContextWFC viewContextWfc = (AttachedViewContextWFC)viewContext;
				this.wfcTreeView = (TreeView)viewContextWfc.getControl();
				buildEntireTree();
				if (tree is MulticastingTree) 
					((MulticastingTree)tree).addListener(new MainThreadListener(this));

				wfcTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_selected);
				wfcTreeView.HandleCreated += new EventHandler(this.treeView_createHandle);
					
				wfcTreeView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.treeView_keyDown);
				wfcTreeView.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.treeView_keyPress);
				if (stringDatabase is IModifiableStringDatabase) 
				{
					wfcTreeView.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.treeView_beforeLabelEdit);
					wfcTreeView.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.treeView_afterLabelEdit);
				}
			}
			catch (System.InvalidCastException)
			{
				throw new IllegalViewContextException();
			}
		}

		protected internal override void detach()
		{
			if (tree is MulticastingTree) 
				((MulticastingTree)tree).removeListener(this);
		}

	}
}
